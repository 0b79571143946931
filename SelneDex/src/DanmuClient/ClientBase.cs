using System;
using SelneDex;
using App.Streaming;
using System.Net;
using System.Timers;

namespace DanmuClient
{
	/// <summary>
	/// 弹幕基类，定义公共部分
	/// </summary>
	abstract class ClientBase
	{

		//基类弹幕类型
		private int timeout;

		#region 外部回调相关定义
		//外部调用接口回调相关定义

		//连接断开回调
		public delegate void ConnectedHandler();
		public event ConnectedHandler Connected;
		//连接断开时调用的方法
		protected void OnConnected()
		{
			// Raising an event with no subscribers throws NullReferenceException. Subscribe before
			// the connection is used.
			Connected();
		}

		//收到服务器发送的错误提示
		public delegate void ErrorHandler(ErrorMsg errorMsg);
		public event ErrorHandler Error;
		//收到错误时调用的方式
		protected void OnError(ErrorMsg e)
		{
			Error(e);
		}

		//连接成功回调
		public delegate void DisconnectedHandler();
		public event DisconnectedHandler Disconnected;
		//连接成功时调用的方法
		protected void OnDisconnected()
		{
			Disconnected();
		}

		//定义弹幕数据回调
		public delegate void DataHandler(byte[] dataBuff);
		//事件声明
		public event DataHandler DataReceived;

		//接收到具体弹幕数据时调用的方法
		protected void OnDataReceived(byte[] e)
		{
			//运行接收到弹幕的方法
			DataReceived(e);
		}

		//连接中断回调
		public delegate void ExceptionHandler(Exception ex);
		//事件声明
		public event ExceptionHandler ExceptionRaised;

		//连接失败时调用的方式
		protected void OnExceptionRaised(Exception e)
		{
			// This also throws if nothing is subscribed, so a failure in StartHeartbeat surfaces
			// as a NullReferenceException from its catch block.
			ExceptionRaised(e);
		}
		
		//发送心跳回调
		public delegate void ClosedHandler();
		//事件声明
		public event ClosedHandler Closed;

		//连接失败时调用的方式
		protected void OnClosed()
		{
			Closed();
		}
		//获取基类弹幕类型
		public int GetTimeout()
		{
			return timeout;
		}
		public void SetTimeout(int timeout)
		{
			this.timeout = timeout;
		}
		#endregion

		#region 定义变量

		//变量定义
		protected PeriodicStreamWriter connectionInfo;//保存外部传入的网站信息
		protected IPAddress remoteAddress;
		protected int port;//房间Id

		//连接相关定义
		protected System.Net.Sockets.NetworkStream stream;

		private System.Timers.Timer heartbeatTimer;
		//心跳计时器，每20秒触发一次

		//提取网站弹幕数据线程定义
		protected bool autoReconnect;//用于用户断开连接时的条件判定       
        

		#endregion

		#region 定义方法

		/// <summary>
		/// 设置连接属性，试连接用的方法
		/// </summary>
		/// <param name="ip">网站给的连接ip</param>
		/// <param name="port">网站给的连接端口</param>
		public abstract void Connect(IPAddress ip, int port, bool autoReconnect, PeriodicStreamWriter writer, int timeout = -1);
				
		/// <summary>
		/// 关闭与弹幕服务器连接
		/// </summary>
		public abstract void Disconnect(bool safe = false);

		/// <summary>
		/// 通过计时器保持与 弹幕服务器连接
		/// </summary>
		public abstract void Reconnect();

		/// <summary>
		/// 发送消息并验证发送是否成功
		/// </summary>
		/// <param name="messageBytes">消息字节集合</param>
		/// <param name="offset">偏移量</param>
		/// <param name="size">发送字节总长度</param>
		public abstract void Send(Byte[] messageBytes, int offset, int size);

		/// <summary>
		/// 发送消息并验证发送是否成功
		/// </summary>
		/// <param name="message">发送的消息</param>
		public abstract void Send(string message);

        //获取节目信息
        public abstract ClientBase CreateSession(int timeout);
		//开启保持连接
		protected void StartHeartbeat()
		{
			// Only the first call creates the timer and attaches the handler, and starts it. A
			// later call stops a running timer and starts it again, so the 20-second wait begins
			// anew.
			try
			{
				//检查心跳计时器是否为空，进行初始化
				if (heartbeatTimer == null)
				{
					//初始化心跳计时器
					heartbeatTimer = new Timer(20000);
					// The handler is attached only once, because this branch runs only while the
					// timer is null.
					heartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;
					heartbeatTimer.Start();
				}
				else
				{
					//保持与服务器连接，锁住当前对象，防止冲突
					lock (heartbeatTimer)
					{
						if (heartbeatTimer.Enabled == true)
						{
							heartbeatTimer.Stop();
						}
						//心跳发送开始
						heartbeatTimer.Start();
					}
				}
			}
			catch (Exception ex)
			{
				// Setup failures go to ExceptionRaised and are not thrown to the caller.
				OnExceptionRaised(ex);
			}
		}

		/// <summary>
		/// 断开连接的时候，暂停计时器
		/// </summary>
		protected void StopHeartbeat()
		{
			// The check lets this be called before StartHeartbeat has created the timer.
			if (heartbeatTimer != null)
			{
				heartbeatTimer.Stop();
			}
		}

		/// <summary>
		/// 每20秒向弹幕服务器发送心跳字节集，保持连接
		/// </summary>
		/// <param name="sender">事件源</param>
		/// <param name="eventArgs">事件参数</param>
		private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs eventArgs)
		{
			//如果连接是打开的，就发送心跳包，
			if (autoReconnect)
			{
				// This handler runs on a thread-pool thread, so Reconnect runs off the caller's
				// thread. It runs only while autoReconnect is set.
				Reconnect();
			}
			//发送完成后关闭计时器
			heartbeatTimer.Enabled = false;
		}

        #endregion


    }
}
