/*
 * Wraps a TcpClient as a reconnecting client. Connect stores the target and starts an asynchronous
 * connect, and ConnectCallback then hands the stream to the writer and starts a read loop that
 * passes each chunk to OnDataReceived. Socket and IO failures are turned into ErrorMsg values and
 * may lead to a reconnect. Reconnect and Disconnect pass control through the reconnectPending
 * flag, and the shared tcpClient, stream and buffer fields are replaced on each attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Streaming;
using SelneDex;
using DanmuClient;

namespace Danmu.Client
{
	internal class TcpDanmuClient : ClientBase
	{
		public TcpDanmuClient()
		{
			// Each read takes at most 2048 bytes, so a longer message arrives across several
			// ReadCallback calls.
			this.buffer = new byte[2048];
			this.receiveTimeout = -1;
			this.tcpClient = new TcpClient();
			this.SetTimeout(0);
		}

		/// <summary>
		/// Does nothing while the client is connected. A null writer keeps the earlier
		/// connectionInfo. The timeout is stored, but it is applied to the socket only when it is
		/// positive. Errors go to OnExceptionRaised and are not thrown to the caller.
		/// </summary>
		public override void Connect(IPAddress address, int port, bool autoReconnect, PeriodicStreamWriter writer, int timeout = -1)
		{
			try
			{
				if (!this.tcpClient.Connected)
				{
					if (writer != null)
					{
						this.connectionInfo = writer;
					}
					this.remoteAddress = address;
					this.port = port;
					this.autoReconnect = autoReconnect;
					this.receiveTimeout = timeout;
					TcpClient client = this.tcpClient;
					// Locks the old client object while it is closed and swapped for a new one.
					lock (client)
					{
						// A fresh TcpClient is needed for every attempt because a closed TcpClient
						// cannot connect again; the old one is closed.
						client.Close();
						this.tcpClient = new TcpClient();
						if (timeout > 0)
						{
							this.tcpClient.ReceiveTimeout = timeout;
						}
						// BeginConnect returns at once, so the heartbeat below starts before the
						// connection finishes, and ConnectCallback stops it on success.
						this.tcpClient.BeginConnect(this.remoteAddress, port, new AsyncCallback(this.ConnectCallback), this.tcpClient);
					}
					this.StartHeartbeat();
				}
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
			}
		}

		private void ConnectCallback(IAsyncResult result)
		{
			try
			{
				this.tcpClient.EndConnect(result);
				this.stream = this.tcpClient.GetStream();
				// Points the writer at the new stream so that its output goes to the current
				// connection.
				this.connectionInfo.SetStream(this.stream);
				this.stream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(this.ReadCallback), this.stream);
				this.StopHeartbeat();
				this.OnConnected();
			}
			catch (SocketException ex)
			{
				// HostNotFound and AddressNotAvailable both map to IpNotExists, and any unlisted
				// code goes to OnExceptionRaised.
				switch (ex.SocketErrorCode)
				{
					case SocketError.AddressAlreadyInUse:
						this.OnError(ErrorMsg.VisitDenied);
						break;
					case SocketError.AddressNotAvailable:
						this.OnError(ErrorMsg.IpNotExists);
						break;
					case SocketError.TimedOut:
						this.OnError(ErrorMsg.ConnectTimeOut);
						break;
					case SocketError.HostNotFound:
						this.OnError(ErrorMsg.IpNotExists);
						break;
					default:
						this.OnExceptionRaised(ex);
						break;
				}
				if (this.autoReconnect)
				{
					this.ReconnectAfterDrop();
				}
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
			}
		}

		private void ReadCallback(IAsyncResult result)
		{
			try
			{
				if (this.stream.CanRead)
				{
					// EndRead returns 0 when the peer has closed the stream. For example, a
					// 300-byte read passes on a 300-byte copy, and the next read uses a new
					// 2048-byte buffer.
					int num = this.stream.EndRead(result);
					if (num > 0)
					{
						// Only the num bytes read are passed on.
						byte[] data = new byte[num];
						Array.Copy(this.buffer, data, num);
						this.OnDataReceived(data);
						this.buffer = new byte[this.buffer.Length];
						this.stream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(this.ReadCallback), this.stream);
					}
					else
					{
						// The SocketException handler below treats a zero-byte read as a dropped
						// connection.
						throw new SocketException();
					}
				}
			}
			catch (SocketException ex)
			{
				this.OnError(ErrorMsg.ClientDrop);
				// NetworkDown reconnects even when autoReconnect is false, after a 2-second pause.
				// Other codes go through TryReconnect(false), which reconnects only when
				// autoReconnect is set.
				if (ex.SocketErrorCode == SocketError.NetworkDown)
				{
					this.ReconnectAfterDrop();
				}
				else
				{
					this.TryReconnect(false);
				}
				this.OnExceptionRaised(ex);
			}
			catch (IOException ex)
			{
				this.OnError(ErrorMsg.ClientDrop);
				if (this.autoReconnect)
				{
					this.ReconnectAfterDrop();
				}
				this.OnExceptionRaised(ex);
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
				if (this.tcpClient == null)
				{
					this.OnError(ErrorMsg.ClientNotExists);
				}
			}
		}

		private void TryReconnect(bool force = false)
		{
			// force counts only when a stream exists, and autoReconnect on its own is enough.
			if ((force && this.stream != null) || this.autoReconnect)
			{
				this.Reconnect();
			}
		}

		public override void Disconnect(bool stopReconnect = false)
		{
			try
			{
				// Clearing both flags keeps a pending reconnect from starting the connection
				// again.
				if (stopReconnect)
				{
					this.autoReconnect = false;
					this.reconnectPending = false;
				}
				if (this.tcpClient != null && this.tcpClient.Connected)
				{
					this.stream.Close();
					this.stream.Dispose();
					this.OnDisconnected();
					// Reconnect sets this flag, so a reconnect runs here with the stored target
					// and no receive timeout.
					if (this.reconnectPending)
					{
						this.reconnectPending = false;
						this.Connect(this.remoteAddress, this.port, this.autoReconnect, this.connectionInfo, -1);
					}
				}
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
			}
		}

		public override void Reconnect()
		{
			try
			{
				if (this.tcpClient != null)
				{
					// Set before Disconnect so that Disconnect reconnects. If the client is not
					// connected, the flag stays set until a later Disconnect.
					this.reconnectPending = true;
					this.Disconnect(false);
					this.OnClosed();
					// Each attempt raises the value from GetTimeout by one.
					this.SetTimeout(this.GetTimeout() + 1);
				}
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
			}
		}

		private void ReconnectAfterDrop()
		{
			if (this.tcpClient != null)
			{
				if (this.tcpClient.Connected)
				{
					this.stream.Close();
					this.stream.Dispose();
					this.OnDisconnected();
				}
				this.OnClosed();
				this.SetTimeout(this.GetTimeout() + 1);
				// Blocks the calling callback thread for 2000 ms before it connects again.
				Thread.Sleep(2000);
				this.Connect(this.remoteAddress, this.port, this.autoReconnect, this.connectionInfo, -1);
			}
		}

		public override void Send(string message)
		{
			try
			{
				// ASCIIEncoding replaces characters outside ASCII with '?'.
				byte[] bytes = new ASCIIEncoding().GetBytes(message);
				this.Send(bytes, 0, bytes.Length);
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
			}
		}

		public override void Send(byte[] data, int offset, int count)
		{
			try
			{
				this.stream.BeginWrite(data, offset, count, new AsyncCallback(this.WriteCallback), this.stream);
			}
			catch (Exception ex)
			{
				this.OnExceptionRaised(ex);
			}
		}

		private void WriteCallback(IAsyncResult result)
		{
			try
			{
				this.stream.EndWrite(result);
				this.stream.Flush();
			}
			catch (Exception ex)
			{
				// A failed write reconnects only when autoReconnect is set.
				this.TryReconnect(false);
				this.OnExceptionRaised(ex);
			}
		}

		public override ClientBase CreateSession(int timeout)
		{
			this.receiveTimeout = timeout;
			// Returns this same instance with a new receive timeout, not a separate session.
			return this;
		}

		private TcpClient tcpClient;

		private byte[] buffer;

		private int receiveTimeout;

		private bool reconnectPending = false;
	}
}
