/*
 * Keeps one TCP connection for a live-comment client. Connect stores the target and options,
 * replaces the socket and starts an asynchronous connect. OnConnected then hands the stream to the
 * options object and starts a chain of asynchronous reads. Each OnRead copies the bytes out,
 * raises them and queues the next read, so reading goes on until an error or a zero-byte read.
 * Failures become error messages and can lead to RestartConnection, which waits two seconds and
 * calls Connect directly, or to Reconnect, which sets a pending flag so that Close reconnects
 * after closing.
 */
using SelneDex;
using DanmuClient;
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using aTTPM895ck6fWf0IsM;

namespace DanmuConnection
{
    class TcpDanmuConnection : LiveClientBase
    {
        TcpClient tcpClient;
        /// <summary>
        /// Read buffer of 4096 bytes; OnRead replaces it with a new array of the same size after
        /// every successful read.
        /// </summary>
        byte[] buffer;
        /// <summary>
        /// -1 means no receive timeout; Connect applies the value to the socket only when it is
        /// above zero.
        /// </summary>
        int receiveTimeout;
        /// <summary>
        /// Set by Reconnect and consumed by Close, which reconnects only when this flag is set at
        /// the moment it closes a connected socket.
        /// </summary>
        bool reconnectPending;
        public TcpDanmuConnection()
        {
            buffer = new byte[4096];
            receiveTimeout = -1;
            tcpClient = new TcpClient();
            // The retry counter starts at zero, and both Reconnect and RestartConnection add one
            // to it per attempt.
            SetRetryCount(0);
        }

        public override void Connect(IPAddress address, int port, bool reconnect, ClientProvider provider, int timeout = -1)
        {
            try
            {
                // An already connected client makes the call return at once, without storing the
                // new address, port, flag or options.
                if (tcpClient.Connected)
                    return;
                // A null provider keeps the options stored by an earlier call; the options object
                // is used again in OnConnected.
                if (provider != null)
                {
                    options = provider;
                }
                remoteAddress = address;
                remotePort = port;
                reconnectEnabled = reconnect;
                receiveTimeout = timeout;
                lock (tcpClient)
                {
                    // Each attempt gets a new TcpClient, because a socket that has failed or
                    // closed cannot connect again; the old one is closed.
                    tcpClient.Close();
                    tcpClient = new TcpClient();
                    // Zero and -1 both leave the socket's default receive timeout in place.
                    if (timeout > 0)
                        tcpClient.ReceiveTimeout = timeout;
                    tcpClient.BeginConnect(remoteAddress, port, OnConnected, tcpClient);
                }
                // The heartbeat runs while the connect is pending; OnConnected stops it once the
                // connection is up.
                StartHeartbeat();
            }
            catch (Exception ex)
            {
                RaiseException(ex);
            }
        }

        void OnConnected(IAsyncResult result)
        {
            try
            {
                tcpClient.EndConnect(result);
                stream = tcpClient.GetStream();
                // The stream is passed to options.HjceARrtKZ before the first read is queued, so
                // that call sees the stream before any data is read.
                options.HjceARrtKZ(stream);
                stream.BeginRead(buffer, 0, buffer.Length, OnRead, stream);
                StopHeartbeat();
                RaiseConnected();
            }
            catch (SocketException ex)
            {
                // Four error codes become user-facing messages and any other code is raised as an
                // exception; in every case a reconnect follows only when reconnection is enabled.
                switch (ex.SocketErrorCode)
                {
                    case SocketError.AddressAlreadyInUse:
                        RaiseErrorMessage(ErrorMsg.VisitDenied);
                        break;
                    case SocketError.AddressNotAvailable:
                        RaiseErrorMessage(ErrorMsg.IpNotExists);
                        break;
                    case SocketError.TimedOut:
                        RaiseErrorMessage(ErrorMsg.ConnectTimeOut);
                        break;
                    case SocketError.HostNotFound:
                        RaiseErrorMessage(ErrorMsg.IpNotExists);
                        break;
                    default:
                        this.RaiseException(ex);
                        break;
                }
                if (reconnectEnabled)
                    RestartConnection();
            }
            catch (Exception ex)
            {
                RaiseException(ex);
            }
        }

        /// <summary>
        /// Completes one read and, if bytes arrived, queues the next one, so each callback keeps
        /// the read chain going.
        /// </summary>
        void OnRead(IAsyncResult result)
        {
            try
            {
                // A stream that can no longer read ends the chain quietly: EndRead is skipped and
                // no new read is queued.
                if (stream.CanRead)
                {
                    int i = stream.EndRead(result);
                    if (i > 0)
                    {
                        // The i bytes read go to the receivers and a new array is allocated, so
                        // the next read never overwrites data already handed out.
                        byte[] data = new byte[i];
                        Array.Copy(buffer, data, i);
                        RaiseDataReceived(data);
                        buffer = new byte[buffer.Length];
                        stream.BeginRead(buffer, 0, buffer.Length, OnRead, stream);
                    }
                    // A zero-byte read means the peer closed the connection.
                    else
                        throw new SocketException();
                }
                else
                    return;
            }
            catch (SocketException ex)
            {
                RaiseErrorMessage(ErrorMsg.ClientDrop);
                // NetworkDown always goes to RestartConnection, even with reconnection disabled;
                // other socket errors, including a zero-byte read, go through TryReconnect, which
                // depends on reconnectEnabled.
                if (ex.SocketErrorCode == SocketError.NetworkDown)
                {
                    RestartConnection();
                }
                else
                {
                    TryReconnect();
                }
                // The exception is raised only after ClientDrop and any reconnect attempt, so
                // listeners see it last.
                RaiseException(ex);
            }
            catch (IOException ex)
            {
                RaiseErrorMessage(ErrorMsg.ClientDrop);
                if (reconnectEnabled)
                    RestartConnection();
                RaiseException(ex);
            }
            catch (Exception ex)
            {
                RaiseException(ex);
                if (tcpClient == null)
                {
                    RaiseErrorMessage(ErrorMsg.ClientNotExists);
                }
            }
        }

        /// <summary>
        /// Reconnects when reconnection is enabled, or when force is set and a stream has been
        /// opened.
        /// </summary>
        void TryReconnect(bool force = false)
        {
            if ((force && stream != null) || reconnectEnabled)
            {
                Reconnect();
            }
        }

        public override void Close(bool stopReconnect = false)
        {
            try
            {
                if (stopReconnect)
                {
                    reconnectEnabled = false;
                    reconnectPending = false;
                }
                // Without a connected socket, nothing is closed and no Closed event is raised; a
                // pending reconnect then stays set.
                if (tcpClient != null && tcpClient.Connected)
                {
                    stream.Close();
                    stream.Dispose();
                    RaiseClosed();
                    if (reconnectPending)
                    {
                        reconnectPending = false;
                        // No timeout is passed here, so Connect resets receiveTimeout to -1, and a
                        // timeout given to the first Connect is not reapplied.
                        Connect(remoteAddress, remotePort, reconnectEnabled, options);
                    }
                }
            }
            catch (Exception ex)
            {
                RaiseException(ex);
            }
        }

        /// <summary>
        /// Sets the pending flag and lets Close perform the reconnect. The timeout event and the
        /// retry count increment therefore come after the new connect has already started.
        /// </summary>
        public override void Reconnect()
        {
            try
            {
                if (tcpClient != null)
                {
                    reconnectPending = true;
                    Close();
                    RaiseTimeout();

                    SetRetryCount(RetryCount() + 1);
                }
            }
            catch (Exception ex)
            {
                RaiseException(ex);
            }
        }

        /// <summary>
        /// Closes the stream if it is still connected, counts a retry and then blocks the calling
        /// thread for 2000 ms before connecting again with the stored settings.
        /// </summary>
        void RestartConnection()
        {
            if (tcpClient != null)
            {
                if (tcpClient.Connected)
                {
                    stream.Close();
                    stream.Dispose();
                    RaiseClosed();
                }
                RaiseTimeout();
                SetRetryCount(RetryCount() + 1);
                System.Threading.Thread.Sleep(2000);
                Connect(remoteAddress, remotePort, reconnectEnabled, options);
            }
        }
        public override void SendText(string text)
        {
            try
            {
                // ASCII encoding replaces each non-ASCII character with '?', so one byte is sent
                // per character.
                byte[] byteArray = new ASCIIEncoding().GetBytes(text);
                SendBytes(byteArray, 0, byteArray.Length);
            }
            catch (Exception ex)
            {
                RaiseException(ex);
            }
        }

        public override void SendBytes(byte[] data, int offset, int count)
        {
            try
            {
                // Before the first successful connect the stream is null; the resulting exception
                // is caught and raised instead of being thrown to the caller.
                stream.BeginWrite(data, offset, count, OnWritten, stream);
            }
            catch (Exception ex)
            {
                RaiseException(ex);
            }
        }

        void OnWritten(IAsyncResult result)
        {
            try
            {
                stream.EndWrite(result);
                stream.Flush();
            }
            catch (Exception ex)
            {
                // A failed write triggers a reconnect (if enabled) before the exception is raised.
                TryReconnect();
                RaiseException(ex);
            }
        }

        /// <summary>
        /// Returns this same instance and only records the timeout; a later Connect overwrites it
        /// with its own timeout argument.
        /// </summary>
        public override LiveClientBase Create(int timeout)
        {
            receiveTimeout = timeout;
            return this;
        }
    }
}
