/*
 * Shared fixtures and unit tests. Room holds the single DanmuClient2 used for the whole run; its
 * events fill the Lines and Counts lists, and it builds raw packets. Wait polls a condition and
 * calls the local control endpoint. The tests here feed packets and poll answers straight into the
 * client's parsers, and check PeriodicStreamWriter over a loopback socket. Test parallelization is
 * turned off because every test shares the one client and its lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Streaming;
using SelneDex;
using SelneDex.BiliBili;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One DanmuClient2 for the whole run, as in the Host.</summary>
    public static class Room
    {
        /// <summary>
        /// Tests start, stop and reuse this one client rather than making their own.
        /// </summary>
        public static readonly DanmuClient2 Client = new DanmuClient2();
        /// <summary>
        /// Filled from the client's event thread, so clears and snapshots take a lock on the list
        /// itself.
        /// </summary>
        public static readonly List<DanmuInfo> Lines = new List<DanmuInfo>();
        public static readonly List<int> Counts = new List<int>();
        /// <summary>Where the room's lines go on to, as the Host hands them to controller.SendDMLog.</summary>
        public static Action<DanmuInfo> Forward;

        /// <summary>
        /// The static constructor runs once, before Room is first used, so each handler is attached
        /// exactly once for the run.
        /// </summary>
        static Room()
        {
            Client.AddDMLOG += d =>
            {
                lock (Lines) Lines.Add(d);
                // Forward is read afresh for every line, so it can be set or cleared at any time;
                // while it is null, lines go no further.
                Forward?.Invoke(d);
            };
            Client.RPCHasChanged += c => { lock (Counts) Counts.Add(c); };
            // Exceptions are logged to a handler that discards them.
            Client.Add_Exception_Log += e => { };
        }

        public static string[] Texts()
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new lines
            // keep arriving.
            lock (Lines) return Lines.Select(l => l.logtext).ToArray();
        }

        /// <summary>Joins the room on the stand-in unless it is joined already.</summary>
        public static void Join(string id = "1234")
        {
            // Skips the join only when the client is both in process and connected. Otherwise
            // Start runs again with the given id.
            if (Client.InProcess && Client.isConnected)
                return;
            Client.Start(id);
            Wait.For(() => Client.isConnected && Client.RoomPeopleCount > 0);
        }

        /// <summary>
        /// Builds a 16-byte header followed by the UTF-8 JSON body, with op written into byte 11.
        /// </summary>
        public static byte[] Packet(string json, byte op = 5)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var header = new byte[] { 0, 0, 0, 0, 0, 16, 0, 1, 0, 0, 0, op, 0, 0, 0, 0 };
            // The total length is header plus body: a 10-byte body gives 26. Reversing turns
            // little-endian bytes into big-endian 00 00 00 1A, which are copied into the first
            // four header bytes.
            var length = BitConverter.GetBytes(16 + body.Length);
            Array.Reverse(length);
            Array.Copy(length, header, 4);
            return header.Concat(body).ToArray();
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Checks the condition every 100 ms and fails with "timed out" once the deadline passes
        /// while it is still false. A condition that is already true returns at once.
        /// </summary>
        public static void For(Func<bool> done, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>Drives the site's stand-in (stubs/bilibili): push or drop.</summary>
        public static void Standin(string verb, string query)
        {
            // Blocks until the server answers. The verb and query are sent as given, without
            // escaping.
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                web.DownloadString("http://127.0.0.1/_standin/" + verb + "?" + query);
        }
    }

    public class DanmuClient2Tests
    {
        [Fact]
        public void TwoMessagesInOnePacketAreBothParsed()
        {
            lock (Room.Lines) Room.Lines.Clear();
            // Two JSON objects sit back to back with no separator in one packet, and each must
            // yield its own line, in order.
            Room.Client.exqJson(Room.Packet("{\"cmd\":\"WELCOME\",\"data\":{\"uname\":\"丙\",\"isadmin\":0}}{\"cmd\":\"WELCOME\",\"data\":{\"uname\":\"丁\",\"isadmin\":1}}"));
            Assert.Equal(new[] { "欢迎老爷：丙进入直播间！", "欢迎老爷：丁进入直播间！" }, Room.Lines.Select(l => l.logtext));
        }

        [Fact]
        public void PollAnswerKeepsOnlyLinesOfTheLastTenSeconds()
        {
            // The timeline is written in local time, as the parser compares it against the current
            // time.
            string Line(string text, DateTime at) =>
                "{\"text\":\"" + text + "\",\"uid\":7,\"nickname\":\"n\",\"timeline\":\"" + at.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"isadmin\":0,\"vip\":1}";
            // Only the second entry falls within the last ten seconds; the first is 60 s old.
            var json = "{\"data\":{\"room\":[" + Line("old", DateTime.Now.AddSeconds(-60)) + "," + Line("new", DateTime.Now) + "]}}";

            var lines = Room.Client.parse(json);

            var line = Assert.Single(lines);
            Assert.Equal("弹幕：new", line.logtext);
            Assert.Equal("danmu", line.type);
            Assert.Equal(1, line.vip);
        }
    }

    public class PeriodicStreamWriterTests
    {
        [Fact]
        public void WritesThePacketEachPeriodAndStopsWhenTold()
        {
            // Port 0 lets the system choose a free port, which is read back when connecting.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var sender = new TcpClient())
            {
                sender.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var receiver = listener.AcceptTcpClient())
                {
                    // GetInstance returns the writer the room tests also use, so this test points
                    // it at its own stream.
                    var writer = PeriodicStreamWriter.GetInstance();
                    writer.SetStream(sender.GetStream());
                    // Offset 1, count 3 sends bytes 1, 2, 3 every 100 ms. Over 550 ms that is
                    // about five writes, and the range of 3 to 6 allows for timing jitter.
                    writer.SetPacket(new byte[] { 9, 1, 2, 3, 9 }, 1, 3).StartSending(100);
                    Thread.Sleep(550);
                    writer.StopSending();
                    Thread.Sleep(300);

                    var stream = receiver.GetStream();
                    var buffer = new byte[1024];
                    int got = 0;
                    // Reads whatever has arrived; the 300 ms pause before this lets the last write
                    // land.
                    while (stream.DataAvailable)
                        got += stream.Read(buffer, got, buffer.Length - got);
                    Assert.InRange(got / 3, 3, 6);
                    Assert.Equal(0, got % 3);
                    Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take(3));
                    Thread.Sleep(300);
                    // Nothing new after another 300 ms shows that StopSending halted the writes.
                    Assert.False(stream.DataAvailable);
                }
            }
            listener.Stop();
        }
    }
}
