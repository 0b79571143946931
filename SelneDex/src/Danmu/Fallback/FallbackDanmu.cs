/*
 * Implements IDanMu with properties that only store room state in private fields, and a Start that
 * opens a blocking TCP connection. Every logging, room-query and Stop call throws
 * NotImplementedException, so callers can only use the properties and Start. The class declares
 * its three events but never raises them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using SelneDex;
using static SelneDex.Public;
using log4net;
using Newtonsoft.Json.Linq;

namespace Danmu.Fallback
{
	/// <summary>
	/// Room source that only stores state. Apart from Start, its methods and the logger throw
	/// NotImplementedException.
	/// </summary>
	internal class FallbackDanmu : IDanMu
	{
		public FallbackDanmu()
		{
		}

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
		/// Setting the count only stores it and raises no RPCHasChanged.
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
		/// The list starts out null because the constructor sets nothing, and the setter stores
		/// whatever reference it is given.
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

		/// <summary>
		/// Reading or setting logger always throws.
		/// </summary>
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
		/// Connects to a fixed address and port 443.
		/// </summary>
		public void Start(string RoomName)
		{
			// Each call makes a new TcpClient and overwrites the field, so calling Start twice
			// opens two connections.
			this.tcpClient = new TcpClient();
			// Connect blocks the calling thread until it is connected, and a SocketException it
			// throws passes straight out of Start.
			this.tcpClient.Connect("203.0.113.20", 443);
		}

		public void Stop()
		{
			throw new NotImplementedException();
		}

		public void AddNewExceptionLog(Exception e)
		{
			throw new NotImplementedException();
		}

		private bool forbidden;

		private bool inProcess;

		private string roomId;

		private int roomPeopleCount;

		private List<DanmuInfo> danmuList;

		private TcpClient tcpClient;

		private NetworkStream stream;
	}
}
