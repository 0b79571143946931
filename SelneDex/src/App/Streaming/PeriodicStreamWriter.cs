/*
 * Keeps one process-wide repeating write: a packet and a network stream are set independently, and
 * a timer writes the packet to whichever stream is current every period. One lock guards every
 * field. A stream swapped in after a reconnect is therefore used from the next tick on, and
 * StopSending makes any later tick return without writing.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace App.Streaming
{
	/// <summary>
	/// 按固定周期把同一个数据包写入当前连接（弹幕服务器的心跳），每个进程一个实例
	/// </summary>
	public class PeriodicStreamWriter
	{
		private static readonly PeriodicStreamWriter instance = new PeriodicStreamWriter();

		private readonly object sync = new object();
		private NetworkStream stream;
		private byte[] packet;
		private int offset;
		private int count;
		private Timer timer;

		private PeriodicStreamWriter()
		{
		}

		public static PeriodicStreamWriter GetInstance()
		{
			return instance;
		}

		//连接建立后换上新的流，之后的发送都走这个连接
		public void SetStream(NetworkStream networkStream)
		{
			lock (sync)
			{
				stream = networkStream;
			}
		}

		public PeriodicStreamWriter SetPacket(byte[] bytes, int offset, int count)
		{
			lock (sync)
			{
				packet = bytes;
				this.offset = offset;
				this.count = count;
			}
			return this;
		}

		//每 period 毫秒发送一次，再次调用时按新的周期重新计时
		public void StartSending(int period)
		{
			lock (sync)
			{
				timer?.Dispose();
				timer = new Timer(Send, null, period, period);
			}
		}

		public void StopSending()
		{
			lock (sync)
			{
				timer?.Dispose();
				timer = null;
			}
		}

		private void Send(object state)
		{
			lock (sync)
			{
				// A callback already queued when the timer was disposed still runs; finding timer
				// null under the lock turns it into a no-op.
				if (timer == null || stream == null || packet == null)
				{
					return;
				}
				try
				{
					stream.Write(packet, offset, count);
				}
				catch (Exception)
				{
					//连接已断开：断线由读取端处理，这里等待新的流
				}
			}
		}
	}
}
