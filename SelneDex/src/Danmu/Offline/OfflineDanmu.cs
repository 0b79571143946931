/*
 * Implements IDanMu around a TCP client aimed at a host and port that the constructor fixes. The
 * room properties read and write their backing fields with no further logic, and Start opens a
 * blocking connection on a new TcpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using SelneDex;
using static SelneDex.Public;
using log4net;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace Danmu.Offline
{
	internal class OfflineDanmu : IDanMu
	{
		public OfflineDanmu()
		{
			this.host = "203.0.113.10";
			this.port = 9098;
		}

		/// <summary>
		/// Reads and writes the forbidden field directly.
		/// </summary>
		public bool forbidden_way2
		{
			get
			{
				return this.forbidden;
			}
			set
			{
				this.forbidden = value;
			}
		}

		public bool InProcess
		{
			get
			{
				return this.inProcess;
			}
			set
			{
				this.inProcess = value;
			}
		}

		public string RoomID
		{
			get
			{
				return this.roomId;
			}
			set
			{
				this.roomId = value;
			}
		}

		/// <summary>
		/// Setting this does not raise RPCHasChanged.
		/// </summary>
		public int RoomPeopleCount
		{
			get
			{
				return this.roomPeopleCount;
			}
			set
			{
				this.roomPeopleCount = value;
			}
		}

		/// <summary>
		/// The list is null until a caller assigns one, because the constructor does not create it.
		/// </summary>
		public List<DanmuInfo> DanmuList
		{
			get
			{
				return this.danmuList;
			}
			set
			{
				this.danmuList = value;
			}
		}

		public ILog logger
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public event MyDelegate AddDMLOG;

		public event RoomPeopleChangedHandler RPCHasChanged;

		public event MyDeExceptionlegate Add_Exception_Log;

		public void AddNewLog(string logtext, string uid = "system", string nickname = "系统消息", string datetime = "未记录", int admin = 0, int member = 0, int vip = 0, string bilibiliuid = "null")
		{
			throw new NotImplementedException();
		}

		public int GetRoomFans()
		{
			throw new NotImplementedException();
		}

		public JObject GetRoomInfo()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Connects to the fixed host and port; the exception below always follows.
		/// </summary>
		public void Start(string RoomName)
		{
			this.tcpClient = new TcpClient();
			// This call blocks until the connection succeeds. A failure throws a SocketException
			// to the caller of Start, since nothing here catches it.
			this.tcpClient.Connect(this.host, this.port);
			throw new NotImplementedException();
		}

		public void Stop()
		{
			throw new NotImplementedException();
		}

		public void AddNewExceptionLog(Exception e)
		{
			throw new NotImplementedException();
		}

		private string host;

		private int port;

		private bool forbidden;

		private bool inProcess;

		private string roomId;

		private int roomPeopleCount;

		private List<DanmuInfo> danmuList;

		private TcpClient tcpClient;

		private NetworkStream stream;
	}
}
