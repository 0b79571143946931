/*
 * Receives live-room chat for one room over a TCP client and turns it into DanmuInfo entries for
 * subscribers of AddDMLOG. Start connects to a server endpoint picked by the room id's length.
 * OnConnected looks up the room's real id, sends a join packet and starts a check timer. The first
 * packet after each connect triggers the heartbeat, and every packet is then parsed on its own
 * thread by exqJson into danmu, gift and welcome entries. On a connection error a one-second HTTP
 * polling loop takes over until the next successful connect; DanmuList is shared by all these
 * threads under a lock.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Netios;
using static SelneDex.Public;
using Danmu.Client;
using DanmuClient;
using App.Streaming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SelneDex.BiliBili {
    /// <summary>
    /// Members run on several threads: the client's callbacks, a new thread for each packet, the
    /// poll thread and the timer's thread pool thread.
    /// </summary>
    public class DanmuClient2 : IDanMu {
        private string roomId;

        private int roomPeopleCount;

        /// <summary>
        /// Cap used by PollLoop before it empties DanmuList; the constructor leaves it at 300.
        /// </summary>
        private int maxListSize;

        private List<DanmuInfo> danmuList;

        /// <summary>
        /// Raw body of the latest poll response, replaced on every PollLoop round.
        /// </summary>
        private string lastPollJson;

        /// <summary>
        /// Set by Start and cleared by Stop; PollLoop runs while it is true, and GetRoomFans
        /// returns -1 while it is false.
        /// </summary>
        private bool inProcess;

        private Thread pollThread;

        private MyDelegate addDmLogHandler;

        private RoomPeopleChangedHandler peopleChangedHandler;

        private MyDeExceptionlegate exceptionLogHandler;

        /// <summary>
        /// When true, a connection error does not start the polling engine, and StartFallbackEngine
        /// only logs a notice.
        /// </summary>
        private bool forbiddenWay2;

        private ILog externalLogger;

        private readonly ILog dmLog;

        /// <summary>
        /// Used by ConnectToServer for 4-character room ids; the long endpoint below serves every
        /// other length.
        /// </summary>
        private IPEndPoint shortRoomEndPoint;

        private IPEndPoint longRoomEndPoint;

        /// <summary>
        /// True from StartFallbackEngine until StopFallbackEngine, which checks it before aborting
        /// the poll thread.
        /// </summary>
        private bool pollingActive;

        private ClientBase client;

        /// <summary>
        /// Set true only after a join packet is sent; ConnectToServer returns early while it is
        /// set, and every disconnect path clears it.
        /// </summary>
        public bool isConnected;

        private IPEndPoint defaultShortRoomEndPoint;

        private IPEndPoint defaultLongRoomEndPoint;

        /// <summary>
        /// Sent once by actInit and then handed to the periodic sender for repeated sending.
        /// </summary>
        private byte[] heartbeatPacket;

        private byte[] packetHeaderA;

        private byte[] joinHeader46;

        /// <summary>
        /// IamHere picks one of these join headers by the room id's length and overwrites byte 3
        /// with the finished packet's length.
        /// </summary>
        private byte[] joinHeader47;

        private byte[] joinHeader53;

        private byte[] joinHeader54;

        private byte[] joinHeader48;

        private byte[] joinHeader49;

        /// <summary>
        /// Fires 2 seconds after a join; OnCheckTimerElapsed stops it after its first tick.
        /// </summary>
        private Timer checkTimer;

        /// <summary>
        /// Cleared on every connect so the next received packet sends the heartbeat again.
        /// </summary>
        private bool initialized;

        private byte[] receiveBuffer;

        public string RoomID {
            get {
                return roomId;
            }
            set {
                roomId = value;
            }
        }

        public int RoomPeopleCount {
            get {
                return roomPeopleCount;
            }
            set {
                roomPeopleCount = value;
            }
        }

        public List<DanmuInfo> DanmuList {
            get {
                return danmuList;
            }
            set {
                danmuList = value;
            }
        }

        public bool InProcess {
            get {
                return inProcess;
            }
            set {
                inProcess = value;
            }
        }

        /// <summary>
        /// Lock-free add and remove: the combined delegate is stored only if the field still holds
        /// the value that was read, otherwise the loop retries with the newer value, so concurrent
        /// subscriptions are not lost.
        /// </summary>
        public event MyDelegate AddDMLOG {
            add {
                MyDelegate myDelegate = addDmLogHandler;
                MyDelegate myDelegate2;
                do {
                    myDelegate2 = myDelegate;
                    MyDelegate value2 = (MyDelegate)Delegate.Combine(myDelegate2, value);
                    myDelegate = Interlocked.CompareExchange(ref addDmLogHandler, value2, myDelegate2);
                }
                while (myDelegate != myDelegate2);
            }
            remove {
                MyDelegate myDelegate = addDmLogHandler;
                MyDelegate myDelegate2;
                do {
                    myDelegate2 = myDelegate;
                    MyDelegate value2 = (MyDelegate)Delegate.Remove(myDelegate2, value);
                    myDelegate = Interlocked.CompareExchange(ref addDmLogHandler, value2, myDelegate2);
                }
                while (myDelegate != myDelegate2);
            }
        }

        /// <summary>
        /// Same compare-and-retry pattern as AddDMLOG; UpdatePeopleCount and StartFallbackEngine
        /// raise this event.
        /// </summary>
        public event RoomPeopleChangedHandler RPCHasChanged {
            add {
                RoomPeopleChangedHandler roomPeopleChangedHandler = peopleChangedHandler;
                RoomPeopleChangedHandler roomPeopleChangedHandler2;
                do {
                    roomPeopleChangedHandler2 = roomPeopleChangedHandler;
                    RoomPeopleChangedHandler value2 = (RoomPeopleChangedHandler)Delegate.Combine(roomPeopleChangedHandler2, value);
                    roomPeopleChangedHandler = Interlocked.CompareExchange(ref peopleChangedHandler, value2, roomPeopleChangedHandler2);
                }
                while (roomPeopleChangedHandler != roomPeopleChangedHandler2);
            }
            remove {
                RoomPeopleChangedHandler roomPeopleChangedHandler = peopleChangedHandler;
                RoomPeopleChangedHandler roomPeopleChangedHandler2;
                do {
                    roomPeopleChangedHandler2 = roomPeopleChangedHandler;
                    RoomPeopleChangedHandler value2 = (RoomPeopleChangedHandler)Delegate.Remove(roomPeopleChangedHandler2, value);
                    roomPeopleChangedHandler = Interlocked.CompareExchange(ref peopleChangedHandler, value2, roomPeopleChangedHandler2);
                }
                while (roomPeopleChangedHandler != roomPeopleChangedHandler2);
            }
        }

        /// <summary>
        /// Same compare-and-retry pattern; raised by AddNewExceptionLog and OnException.
        /// </summary>
        public event MyDeExceptionlegate Add_Exception_Log {
            add {
                MyDeExceptionlegate myDeExceptionlegate = exceptionLogHandler;
                MyDeExceptionlegate myDeExceptionlegate2;
                do {
                    myDeExceptionlegate2 = myDeExceptionlegate;
                    MyDeExceptionlegate value2 = (MyDeExceptionlegate)Delegate.Combine(myDeExceptionlegate2, value);
                    myDeExceptionlegate = Interlocked.CompareExchange(ref exceptionLogHandler, value2, myDeExceptionlegate2);
                }
                while (myDeExceptionlegate != myDeExceptionlegate2);
            }
            remove {
                MyDeExceptionlegate myDeExceptionlegate = exceptionLogHandler;
                MyDeExceptionlegate myDeExceptionlegate2;
                do {
                    myDeExceptionlegate2 = myDeExceptionlegate;
                    MyDeExceptionlegate value2 = (MyDeExceptionlegate)Delegate.Remove(myDeExceptionlegate2, value);
                    myDeExceptionlegate = Interlocked.CompareExchange(ref exceptionLogHandler, value2, myDeExceptionlegate2);
                }
                while (myDeExceptionlegate != myDeExceptionlegate2);
            }
        }

        public bool forbidden_way2 {
            get {
                return forbiddenWay2;
            }
            set {
                forbiddenWay2 = value;
            }
        }

        public ILog logger {
            get {
                return externalLogger;
            }
            set {
                externalLogger = value;
            }
        }

        /// <summary>
        /// ResolveEndPoint calls client.GetTimeout, so the client must be created before the
        /// endpoints are resolved at the end; both DNS lookups run here, inside the constructor.
        /// </summary>
        public DanmuClient2() {
            client = new TcpDanmuClient();
            maxListSize = 30000;
            lastPollJson = "";
            dmLog = LogManager.GetLogger("dmlog");
            defaultShortRoomEndPoint = new IPEndPoint(IPAddress.Parse("113.113.80.14"), 788);
            defaultLongRoomEndPoint = new IPEndPoint(IPAddress.Parse("58.220.29.83"), 788);
            heartbeatPacket = new byte[16]
            {
            0,
            0,
            0,
            16,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            2,
            0,
            0,
            0,
            1
            };
            packetHeaderA = new byte[16]
            {
            0,
            0,
            0,
            0,
            0,
            0,
            1,
            0,
            0,
            0,
            1,
            2,
            0,
            0,
            0,
            1
            };
            joinHeader46 = new byte[16]
            {
            0,
            0,
            0,
            46,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            7,
            0,
            0,
            0,
            1
            };
            joinHeader47 = new byte[16]
            {
            0,
            0,
            0,
            47,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            7,
            0,
            0,
            0,
            1
            };
            joinHeader53 = new byte[16]
            {
            0,
            0,
            0,
            53,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            7,
            0,
            0,
            0,
            1
            };
            joinHeader54 = new byte[16]
            {
            0,
            0,
            0,
            54,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            7,
            0,
            0,
            0,
            1
            };
            joinHeader48 = new byte[16]
            {
            0,
            0,
            0,
            48,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            7,
            0,
            0,
            0,
            1
            };
            joinHeader49 = new byte[16]
            {
            0,
            0,
            0,
            49,
            0,
            16,
            0,
            1,
            0,
            0,
            0,
            7,
            0,
            0,
            0,
            1
            };
            checkTimer = new Timer(2000.0);
            receiveBuffer = new byte[2048];
            DanmuList = new List<DanmuInfo>();
            // This overrides the 30000 set above, so PollLoop empties the list once it holds 300
            // entries.
            maxListSize = 300;
            checkTimer.Elapsed += new ElapsedEventHandler(OnCheckTimerElapsed);
            // Each instance has its own client, so it hears only its own connection.
            client.Connected += new ClientBase.ConnectedHandler(OnConnected);
            client.Error += new ClientBase.ErrorHandler(OnError);
            client.DataReceived += new ClientBase.DataHandler(OnDataReceived);
            client.Disconnected += new ClientBase.DisconnectedHandler(OnDisconnected);
            client.Closed += new ClientBase.ClosedHandler(OnClosed);
            client.ExceptionRaised += new ClientBase.ExceptionHandler(OnException);
            shortRoomEndPoint = ResolveEndPoint(defaultShortRoomEndPoint);
            longRoomEndPoint = ResolveEndPoint(defaultLongRoomEndPoint);
            // -1 means no count has arrived yet; OnCheckTimerElapsed reconnects while it is still
            // -1.
            RoomPeopleCount = -1;
        }

        private void ReconnectClient() {
            if (client != null) {
                client.Reconnect();
            }
        }

        /// <summary>
        /// A null RoomName throws at Trim. ConnectToServer only starts the connection; joining the
        /// room happens later in OnConnected.
        /// </summary>
        public void Start(string RoomName) {
            RoomID = RoomName.Trim();
            ConnectToServer();
            InProcess = true;
        }

        /// <summary>
        /// InProcess is cleared first so PollLoop's condition fails, then the poll thread is
        /// aborted and the TCP client disconnected.
        /// </summary>
        public void Stop() {
            InProcess = false;
            if (pollThread != null) {
                pollThread.Abort();
            }
            clientStop();
        }

        /// <summary>
        /// An empty response or any failure, from the request or from a body that is not a JSON
        /// object, gives null.
        /// </summary>
        public JObject GetRoomInfo() {
            string value = "";
            try {
                value = new NetHTTP().pub_doGET("http://live.bilibili.com/live/getInfo?roomid=" + RoomID, Encoding.Default);
                if (string.IsNullOrEmpty(value)) {
                    return null;
                }
                return (JObject)JsonConvert.DeserializeObject(value);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when the info request fails or FANS_COUNT is missing or not an integer; the
        /// data field is turned back into text and parsed a second time.
        /// </summary>
        public int GetRoomFans() {
            if (!InProcess) {
                return -1;
            }
            JObject roomInfo = GetRoomInfo();
            int result = 0;
            try {
                if (roomInfo != null) {
                    int.TryParse(((JObject)JsonConvert.DeserializeObject(roomInfo["data"].ToString()))["FANS_COUNT"].ToString(), out result);
                }
            } catch (Exception) {
            }
            return result;
        }

        /// <summary>
        /// Each round resets the people count to unknown, fetches recent messages over HTTP and
        /// logs only those not yet in DanmuList, matched by datetime and logtext. Subscribers are
        /// called while the lock on DanmuList is held.
        /// </summary>
        private void PollLoop() {
            while (InProcess) {
                RoomPeopleCount = -1;
                lastPollJson = FetchMessages();
                DanmuInfo[] messages = parse(lastPollJson);
                if (messages != null) {
                    // Packets are parsed on their own threads and log through AddNewLog, which
                    // takes the same lock.
                    lock (DanmuList) {
                        // Once the list reaches maxListSize it is emptied rather than trimmed. The
                        // duplicate check below then forgets everything seen, so the next poll can
                        // log again any message still inside parse's 10-second window.
                        if (DanmuList.Count >= maxListSize) {
                            DanmuList.Clear();
                        }
                        foreach (DanmuInfo item in messages) {
                            if (DanmuList.Find((DanmuInfo s) => s.datetime == item.datetime && s.logtext == item.logtext) == null) {
                                DanmuList.Add(item);
                                addDmLogHandler(item);
                            }
                        }
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The uid argument is stored in the type field, and an empty bilibiliuid becomes the
        /// string "null". The default datetime is the marker that the other overload replaces with
        /// the current time.
        /// </summary>
        public void AddNewLog(string logtext, string uid = "system", string nickname = "系统消息", string datetime = "未记录", int admin = 0, int member = 0, int vip = 0, string bilibiliuid = "null") {
            DanmuInfo item = new DanmuInfo {
                logtext = logtext,
                type = uid,
                bilibiliuid = (string.IsNullOrEmpty(bilibiliuid) ? "null" : bilibiliuid),
                nickname = nickname,
                datetime = datetime,
                admin = admin,
                member = member,
                vip = vip,
                roomid = RoomID
            };
            AddNewLog(item);
        }

        /// <summary>
        /// Messages from ParseMessage have no datetime, so they are stamped here with DateTime.Now
        /// in the current culture's format. The event is raised after the lock is released.
        /// </summary>
        public void AddNewLog(DanmuInfo di) {
            if (di.datetime == null || di.datetime == "未记录") {
                di.datetime = DateTime.Now.ToString();
            }
            lock (DanmuList) {
                DanmuList.Add(di);
            }
            addDmLogHandler(di);
        }

        public void AddNewExceptionLog(Exception ex) {
            exceptionLogHandler(ex);
        }

        /// <summary>
        /// Any failure gives an empty string, which parse turns into an empty array.
        /// </summary>
        private string FetchMessages() {
            string result = "";
            try {
                result = new NetHTTP().pub_doPOST("http://live.bilibili.com/ajax/msg", "roomid=" + RoomID, Encoding.Default);
            } catch (Exception) {
            }
            return result;
        }

        /// <summary>
        /// Keeps only messages whose timeline is less than 10 seconds before the local clock: a
        /// timeline of 12:00:00 read at 12:00:07 is kept, at 12:00:12 it is dropped. The first
        /// message that fails to convert, such as a non-numeric isadmin, ends the loop, and what
        /// was collected so far is returned. The result is never null.
        /// </summary>
        public DanmuInfo[] parse(string psjson) {
            List<DanmuInfo> list = new List<DanmuInfo>();
            try {
                JObject data = (JObject)JsonConvert.DeserializeObject(((JObject)JsonConvert.DeserializeObject(psjson))["data"].ToString());
                foreach (JToken current in data["room"]) {
                    JObject message = (JObject)current;
                    DanmuInfo di = new DanmuInfo {
                        logtext = "弹幕：" + message["text"].ToString(),
                        type = "danmu",
                        bilibiliuid = message["uid"].ToString(),
                        nickname = "昵称：" + message["nickname"].ToString(),
                        datetime = message["timeline"].ToString(),
                        admin = int.Parse(message["isadmin"].ToString()),
                        vip = int.Parse(message["vip"].ToString()),
                        roomid = RoomID
                    };
                    // The timeline is parsed with the current culture; a timeline ahead of the
                    // local clock gives a negative age and is kept.
                    if ((DateTime.Now - Convert.ToDateTime(di.datetime)).TotalSeconds < 10.0) {
                        list.Add(di);
                    }
                }
            } catch (Exception) {
            }
            return list.ToArray();
        }

        /// <summary>
        /// Any earlier poll thread is aborted first, so at most one thread runs PollLoop. The
        /// people-changed event is raised at once with the current count.
        /// </summary>
        private void StartFallbackEngine() {
            if (pollThread != null) {
                pollThread.Abort();
            }
            if (forbidden_way2) {
                AddNewLog("2号引擎被禁止，您可以在设置中打开！");
                return;
            }
            pollThread = new Thread(PollLoop);
            pollThread.Start();
            AddNewLog("2号弹幕引擎继续为您接收纯弹幕（不含礼物信息）");
            pollingActive = true;
            peopleChangedHandler(RoomPeopleCount);
        }

        /// <summary>
        /// Does nothing unless the polling engine was started.
        /// </summary>
        private void StopFallbackEngine() {
            if (pollingActive) {
                if (pollThread != null) {
                    pollThread.Abort();
                }
                pollingActive = false;
            }
        }

        /// <summary>
        /// Stops the periodic heartbeat before logging the disconnect.
        /// </summary>
        private void OnDisconnected() {
            isConnected = false;
            PeriodicStreamWriter.GetInstance().StopSending();
            AddNewLog("连接已断开");
        }

        /// <summary>
        /// The first packet after a connect sends the heartbeat. Each packet gets a new thread, so
        /// packets may be parsed at the same time and logged out of order.
        /// </summary>
        private void OnDataReceived(byte[] e) {
            if (!initialized) {
                actInit();
            }
            Thread thread = new Thread(exqJson);
            thread.Start(e);
        }

        /// <summary>
        /// Both error kinds stop the heartbeat and mark the client disconnected; they differ only
        /// in the logged text before the polling engine is started.
        /// </summary>
        private void OnError(ErrorMsg e) {
            isConnected = false;
            PeriodicStreamWriter.GetInstance().StopSending();
            if (e == ErrorMsg.ClientDrop) {
                AddNewLog("连线中断...");
            } else {
                AddNewLog("连线异常断开");
            }
            if (!forbidden_way2) {
                StartFallbackEngine();
            }
        }

        /// <summary>
        /// The real room id is fetched over HTTP before the join packet, so the join uses the
        /// resolved id. The check timer then gives the server 2 seconds to report a people count
        /// before OnCheckTimerElapsed reconnects.
        /// </summary>
        private void OnConnected() {
            initialized = false;
            ResolveRealRoomId();
            AddNewLog("已经连接服务器，正在连接房间...");
            if (IamHere(RoomID)) {
                checkTimer.Start();
                isConnected = true;
                if (!forbidden_way2 && pollingActive) {
                    AddNewLog("2号引擎置为待命...");
                    StopFallbackEngine();
                }
            }
        }

        /// <summary>
        /// Exceptions thrown by subscribers, or by calling the handler with no subscribers, are
        /// swallowed here.
        /// </summary>
        private void OnException(Exception e) {
            try {
                exceptionLogHandler(e);
            } catch (Exception) {
            }
        }

        private void OnClosed() {
            AddNewLog("正在重新连接...");
        }

        /// <summary>
        /// The endpoint is chosen by the id as given to Start, before ResolveRealRoomId runs:
        /// "1234" uses the short endpoint, "12345" the long one.
        /// </summary>
        private void ConnectToServer() {
            if (isConnected) {
                return;
            }
            AddNewLog("正在连接到服务器并载入验证房间：" + RoomID);
            switch (RoomID.Length) {
                case 4:
                    client.Connect(shortRoomEndPoint.Address, shortRoomEndPoint.Port, true, PeriodicStreamWriter.GetInstance(), 25000);
                    break;
                default:
                    client.Connect(longRoomEndPoint.Address, longRoomEndPoint.Port, true, PeriodicStreamWriter.GetInstance(), 25000);
                    break;
            }
        }

        private void ResolveRealRoomId() {
            string text = GetRealRoomId(RoomID);
            if (text != RoomID) {
                RoomID = text;
            }
        }

        /// <summary>
        /// Both lookups run before any check, so a failure in either returns the fallback.
        /// Otherwise the first address of the first host wins; if it has none, the second host is
        /// used (when its list is empty, a timeout above 10 makes the lookup throw and the fallback
        /// is returned). The port argument applies only to resolved addresses, never to the
        /// fallback.
        /// </summary>
        private IPEndPoint ResolveEndPoint(IPEndPoint fallback, int port = 788) {
            try {
                IPHostEntry hostEntry = Dns.GetHostEntry("livecmt-2.bilibili.com");
                IPHostEntry hostEntry2 = Dns.GetHostEntry("livecmt-1.bilibili.com");
                if (hostEntry.AddressList.Length != 0) {
                    return new IPEndPoint(hostEntry.AddressList[0], port);
                }
                if (client.GetTimeout() > 10) {
                    return new IPEndPoint(hostEntry2.AddressList[0], port);
                }
                if (hostEntry2.AddressList.Length != 0) {
                    return new IPEndPoint(hostEntry2.AddressList[0], port);
                }
                return fallback;
            } catch (Exception) {
                return fallback;
            }
        }

        /// <summary>
        /// RoomPeopleCount leaves -1 only when a people-count packet arrives, so a join with no
        /// such packet within 2 seconds leads to a reconnect.
        /// </summary>
        private void OnCheckTimerElapsed(object sender, ElapsedEventArgs e) {
            if (RoomPeopleCount == -1) {
                client.Reconnect();
            }
            checkTimer.Stop();
        }

        /// <summary>
        /// Stops the heartbeat and the check timer before disconnecting.
        /// </summary>
        public void clientStop() {
            PeriodicStreamWriter.GetInstance().StopSending();
            checkTimer.Stop();
            isConnected = false;
            client.Disconnect(true);
        }

        /// <summary>
        /// Builds the join packet from a header chosen by the id's length plus a JSON body holding
        /// the room id and a random uid. Returns true whenever Send returns; a failing Send throws
        /// to the caller.
        /// </summary>
        public bool IamHere(string roomid) {
            string uid = string.Empty;
            Random random = new Random();
            // These 15 random digits are the uid only for lengths the switch sends to its default
            // case.
            for (int i = 0; i < 15; i++) {
                int num = random.Next();
                char c = (char)(48 + (num % 10));
                uid += c.ToString();
            }
            List<byte> list = joinHeader54.ToList();
            switch (roomid.Length) {
                case 4:
                    list = joinHeader53.ToList();
                    // A uid from 100000000000000 up to, but not including, 300000000000000.
                    uid = ((long)(1E+14 + 2E+14 * random.NextDouble())).ToString();
                    break;
                case 5:
                    list = joinHeader54.ToList();
                    uid = ((long)(1E+14 + 2E+14 * random.NextDouble())).ToString();
                    break;
                case 6:
                    list = joinHeader48.ToList();
                    // Random.Next excludes its upper bound, so the uid lies between 17000000 and
                    // 17999998.
                    uid = random.Next(17000000, 17999999).ToString();
                    break;
                case 7:
                    list = joinHeader49.ToList();
                    uid = random.Next(17000000, 17999999).ToString();
                    break;
                default:
                    list = joinHeader54.ToList();
                    break;
            }
            // The room id is inserted unquoted, so it must be all digits for the body to be valid
            // JSON: "12345" with uid 123456789012345 gives {"roomid":12345,"uid":123456789012345}.
            string s = "{\"roomid\":" + roomid + ",\"uid\":" + uid + "}";
            list.AddRange(Encoding.ASCII.GetBytes(s));
            byte[] packet = list.ToArray();
            // The header's length field is set to the packet's own length, whatever the id's.
            packet[3] = (byte)packet.Length;
            client.Send(packet, 0, packet.Length);
            AddNewLog("连接房间成功...");
            return true;
        }

        /// <summary>
        /// Sends the heartbeat once now and then hands it to the periodic sender. If sending fails,
        /// both flags are cleared so the next packet tries again.
        /// </summary>
        public void actInit() {
            try {
                client.Send(heartbeatPacket, 0, heartbeatPacket.Length);
                initialized = true;
                PeriodicStreamWriter.GetInstance().SetPacket(heartbeatPacket, 0, heartbeatPacket.Length).StartSending(50000);
            } catch (Exception) {
                isConnected = false;
                initialized = false;
            }
        }

        /// <summary>
        /// The lazy pattern takes the text from "&lt;head" to the first "head&gt;". Inside it,
        /// "ROOMID = 5440" yields "5440"; only runs of 4 to 7 digits match.
        /// </summary>
        private string GetRealRoomId(string roomID) {
            string text = new NetHTTP().pub_doGET("http://live.bilibili.com/" + roomID, Encoding.Default);
            // Only the page's head section is searched; a page without one, or without the id in
            // it, leaves the given id unchanged.
            Regex regex = new Regex("<head(|/)(.|\\n)*?head>");
            if (regex.IsMatch(text)) {
                text = regex.Match(text).Value;
                try {
                    Match match = Regex.Match(text, "ROOMID = (\\d{4,7})");
                    text = roomID;
                    if (match.Success) {
                        text = match.Groups[1].Value;
                        AddNewLog("获取到真实房间ID：" + text);
                    }
                } catch (Exception ex) {
                    dmLog.Info("匹配真实房间ID出错", ex);
                }
            } else {
                text = roomID;
            }
            return text;
        }

        /// <summary>
        /// Byte 3 is formatted as hex, so "14" means the value 0x14, which marks a people-count
        /// packet. Bytes 16 to 19 are read as a big-endian number: 00 00 01 2C gives "0000012C",
        /// which is 300. Subscribers are notified for every packet, even one that carries no count.
        /// </summary>
        private void UpdatePeopleCount(byte[] data) {
            try {
                string s = BitConverter.ToString(data, 3, 1);
                string value = BitConverter.ToString(data, 16, 4);
                value = value.Replace("-", "");
                if (s == "14") {
                    // Read as an Int32, so a count above 32767 comes through whole. A packet
                    // shorter than 20 bytes ends up at -1.
                    RoomPeopleCount = Convert.ToInt32(value, 16);
                }
            } catch (Exception) {
                RoomPeopleCount = -1;
            } finally {
                peopleChangedHandler(RoomPeopleCount);
            }
        }

        /// <summary>
        /// Splitting on "}{" would eat the braces, so each "}{" is first doubled to "}}{{"; the
        /// split then leaves every piece whole: {"a":1}{"b":2} gives {"a":1} and {"b":2}. Any
        /// exception is swallowed.
        /// </summary>
        public void exqJson(object ex_data) {
            byte[] data = (byte[])ex_data;
            UpdatePeopleCount(data);
            string input = ExtractJson(data);
            try {
                Regex regex = new Regex("\\}\\{");
                input = regex.Replace(input, "}}{{");
                if (regex.Split(input).Length > 1) {
                    foreach (string text in regex.Split(input)) {
                        if (text != null || text.Length > 6) {
                            ParseMessage(text);
                        }
                    }
                } else if (input != null || input.Length > 6) {
                    ParseMessage(input);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// The first key is read at index 1: an "info" message becomes a danmu entry and a "cmd"
        /// message is handled by its cmd value. A string shorter than the compared part makes
        /// Substring throw, which is swallowed.
        /// </summary>
        private void ParseMessage(string text) {
            try {
                if (text.Substring(1, 6) == "\"info\"") {
                    JObject json = (JObject)JsonConvert.DeserializeObject(text);
                    string message = json["info"][1].ToString();
                    string uid = json["info"][2][0].ToString();
                    string nickname = json["info"][2][1].ToString();
                    int admin = int.Parse(json["info"][2][2].ToString());
                    // An admin flag of 1 adds a prefix to the displayed nickname; the flag is also
                    // stored unchanged.
                    if (admin == 1) {
                        nickname = "[管]" + nickname;
                    }
                    AddNewLog(new DanmuInfo {
                        logtext = message,
                        type = "danmu",
                        nickname = nickname,
                        admin = admin,
                        bilibiliuid = uid,
                        roomid = RoomID
                    });
                }
                if (text.Substring(1, 5) == "\"cmd\"") {
                    JObject command = (JObject)JsonConvert.DeserializeObject(text);
                    JObject data = (JObject)JsonConvert.DeserializeObject(command["data"].ToString());
                    string giftText = string.Empty;
                    string bilibiliuid = string.Empty;
                    string uname = string.Empty;
                    int admin = 0;
                    // Only SEND_GIFT and WELCOME produce entries; other commands are ignored. Both
                    // set bilibiliuid to an empty string.
                    switch (command["cmd"].ToString()) {
                        case "SEND_GIFT":
                            uname = data["uname"].ToString();
                            giftText = "收到 " + uname + " 赠送了" + data["num"].ToString() + "个" + data["giftName"].ToString() + "，谢谢！";
                            AddNewLog(new DanmuInfo {
                                logtext = giftText,
                                type = "gift",
                                nickname = "道具娘",
                                admin = 0,
                                bilibiliuid = bilibiliuid,
                                roomid = RoomID
                            });
                            break;
                        case "WELCOME":
                            uname = data["uname"].ToString();
                            admin = int.Parse(data["isadmin"].ToString());
                            AddNewLog(new DanmuInfo {
                                logtext = "欢迎老爷：" + uname + "进入直播间！",
                                type = "wellcom",
                                nickname = uname,
                                admin = admin,
                                member = 1,
                                bilibiliuid = bilibiliuid,
                                roomid = RoomID
                            });
                            break;
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Every zero byte is dropped before UTF-8 decoding, including those inside the binary
        /// header. Then the text before the first brace is cut, and any brace-free text after a
        /// closing brace is removed, which leaves the back-to-back objects that exqJson splits.
        /// </summary>
        private string ExtractJson(byte[] data) {
            List<byte> list = new List<byte>();
            foreach (byte b in data) {
                if (b != 0) {
                    list.Add(b);
                }
            }
            string text = Encoding.UTF8.GetString(list.ToArray());
            Regex regex = new Regex("^([^\\{\\}]*)\\{");
            text = regex.Replace(text, "{");
            Regex regex2 = new Regex("\\}([^\\{\\}]*)");
            text = regex2.Replace(text, "}");
            Regex regex3 = new Regex("\\}([^\\{\\}]*)\\{");
            return regex3.Replace(text, "}{");
        }
    }
}
