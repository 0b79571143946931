/*
 * Abstract base for a network client: subclasses implement connecting, closing, reconnecting and
 * sending, and report back through six events that they fire with the protected Raise methods.
 * Connection state (provider, address, port, stream, reconnect flag) sits in protected fields for
 * subclasses to set and use. A 20-second heartbeat timer works as a watchdog: each StartHeartbeat
 * call restarts the countdown, and if it runs out while reconnectEnabled is set, Reconnect is
 * called on a timer thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using IntPtr = System.IntPtr;
using System.Security.Permissions;
using aTTPM895ck6fWf0IsM;
namespace DanmuClient;

internal abstract class LiveClientBase
{
	[Serializable]
	public delegate void ConnectedHandler();

	[Serializable]
	public delegate void ErrorMessageHandler(SelneDex.ErrorMsg errorMsg);

	[Serializable]
	public delegate void ClosedHandler();

	[Serializable]
	public delegate void DataHandler(byte[] dataBuff);

	[Serializable]
	public delegate void ExceptionHandler(Exception ex);

	[Serializable]
	public delegate void TimeoutHandler();

	private ConnectedHandler connectedHandler;

	private ErrorMessageHandler errorMessageHandler;

	private ClosedHandler closedHandler;

	private DataHandler dataHandler;

	private ExceptionHandler exceptionHandler;

	private TimeoutHandler timeoutHandler;

	/// <summary>
	/// Stored and returned as is; nothing in this class changes it apart from SetRetryCount.
	/// </summary>
	private int retryCount;

	protected ClientProvider options;

	protected IPAddress remoteAddress;

	protected int remotePort;

	protected NetworkStream stream;

	/// <summary>
	/// Read on each heartbeat expiry to decide whether Reconnect is called.
	/// </summary>
	protected bool reconnectEnabled;

	/// <summary>
	/// Created on the first StartHeartbeat call and reused by every later call.
	/// </summary>
	private global::System.Timers.Timer heartbeatTimer;

	public event ConnectedHandler Connected
	{
		add
		{
			// Lock-free subscription: read the current list, build a combined copy, and store it
			// only if the field still holds what was read; otherwise retry with the newer value,
			// so concurrent adds or removes on other threads are never lost. Every add and remove
			// accessor below uses the same loop.
			ConnectedHandler current = connectedHandler;
			ConnectedHandler previous;
			do
			{
				previous = current;
				ConnectedHandler updated = (ConnectedHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref connectedHandler, updated, previous);
			}
			while ((object)current != previous);
		}
		remove
		{
			ConnectedHandler current = connectedHandler;
			ConnectedHandler previous;
			do
			{
				previous = current;
				ConnectedHandler updated = (ConnectedHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref connectedHandler, updated, previous);
			}
			while ((object)current != previous);
		}
	}

	/// <summary>
	/// Invokes all subscribed handlers synchronously on the calling thread, in subscription order;
	/// each Raise method below works the same way.
	/// </summary>
	protected void RaiseConnected()
	{
		connectedHandler();
	}

	public event ErrorMessageHandler ErrorOccurred
	{
		add
		{
			ErrorMessageHandler current = errorMessageHandler;
			ErrorMessageHandler previous;
			do
			{
				previous = current;
				ErrorMessageHandler updated = (ErrorMessageHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref errorMessageHandler, updated, previous);
			}
			while ((object)current != previous);
		}
		remove
		{
			ErrorMessageHandler current = errorMessageHandler;
			ErrorMessageHandler previous;
			do
			{
				previous = current;
				ErrorMessageHandler updated = (ErrorMessageHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref errorMessageHandler, updated, previous);
			}
			while ((object)current != previous);
		}
	}

	protected void RaiseErrorMessage(SelneDex.ErrorMsg e)
	{
		errorMessageHandler(e);
	}

	public event ClosedHandler Closed
	{
		add
		{
			ClosedHandler current = closedHandler;
			ClosedHandler previous;
			do
			{
				previous = current;
				ClosedHandler updated = (ClosedHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref closedHandler, updated, previous);
			}
			while ((object)current != previous);
		}
		remove
		{
			ClosedHandler current = closedHandler;
			ClosedHandler previous;
			do
			{
				previous = current;
				ClosedHandler updated = (ClosedHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref closedHandler, updated, previous);
			}
			while ((object)current != previous);
		}
	}

	protected void RaiseClosed()
	{
		closedHandler();
	}

	public event DataHandler DataReceived
	{
		add
		{
			DataHandler current = dataHandler;
			DataHandler previous;
			do
			{
				previous = current;
				DataHandler updated = (DataHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref dataHandler, updated, previous);
			}
			while ((object)current != previous);
		}
		remove
		{
			DataHandler current = dataHandler;
			DataHandler previous;
			do
			{
				previous = current;
				DataHandler updated = (DataHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref dataHandler, updated, previous);
			}
			while ((object)current != previous);
		}
	}

	protected void RaiseDataReceived(byte[] e)
	{
		dataHandler(e);
	}

	public event ExceptionHandler ExceptionOccurred
	{
		add
		{
			ExceptionHandler current = exceptionHandler;
			ExceptionHandler previous;
			do
			{
				previous = current;
				ExceptionHandler updated = (ExceptionHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref exceptionHandler, updated, previous);
			}
			while ((object)current != previous);
		}
		remove
		{
			ExceptionHandler current = exceptionHandler;
			ExceptionHandler previous;
			do
			{
				previous = current;
				ExceptionHandler updated = (ExceptionHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref exceptionHandler, updated, previous);
			}
			while ((object)current != previous);
		}
	}

	protected void RaiseException(Exception e)
	{
		exceptionHandler(e);
	}

	public event TimeoutHandler Timeout
	{
		add
		{
			TimeoutHandler current = timeoutHandler;
			TimeoutHandler previous;
			do
			{
				previous = current;
				TimeoutHandler updated = (TimeoutHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref timeoutHandler, updated, previous);
			}
			while ((object)current != previous);
		}
		remove
		{
			TimeoutHandler current = timeoutHandler;
			TimeoutHandler previous;
			do
			{
				previous = current;
				TimeoutHandler updated = (TimeoutHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange(ref timeoutHandler, updated, previous);
			}
			while ((object)current != previous);
		}
	}

	protected void RaiseTimeout()
	{
		timeoutHandler();
	}

	public int RetryCount()
	{
		return retryCount;
	}

	public void SetRetryCount(int count)
	{
		retryCount = count;
	}

	public abstract LiveClientBase Create(int index);

	public abstract void Connect(IPAddress address, int port, bool reconnect, ClientProvider provider, int option = -1);

	public abstract void Close(bool force = false);

	public abstract void Reconnect();

	public abstract void SendBytes(byte[] buffer, int offset, int count);

	public abstract void SendText(string text);

	/// <summary>
	/// Restarts the 20-second countdown, since stopping an enabled timer and starting it again
	/// resets the interval, so calls arriving less than 20 s apart keep the expiry handler from
	/// running. Any exception is passed to ExceptionOccurred instead of being thrown.
	/// </summary>
	protected void StartHeartbeat()
	{
		try
		{
			if (heartbeatTimer == null)
			{
				// The interval is in milliseconds: 20000.0 ms is 20 s.
				heartbeatTimer = new global::System.Timers.Timer(20000.0);
				heartbeatTimer.Elapsed += OnHeartbeatElapsed;
				heartbeatTimer.Start();
				return;
			}
			// Locking on the timer serialises restarts from different threads, so one call's Stop
			// and Start are not interleaved with another's.
			lock (heartbeatTimer)
			{
				if (heartbeatTimer.Enabled)
				{
					heartbeatTimer.Stop();
				}
				heartbeatTimer.Start();
			}
		}
		catch (Exception e)
		{
			RaiseException(e);
		}
	}

	/// <summary>
	/// Does nothing if the timer was never created; the timer object is kept, so a later
	/// StartHeartbeat reuses it.
	/// </summary>
	protected void StopHeartbeat()
	{
		if (heartbeatTimer != null)
		{
			heartbeatTimer.Stop();
		}
	}

	/// <summary>
	/// Runs on a thread-pool thread, so Reconnect may execute concurrently with other client code.
	/// </summary>
	private void OnHeartbeatElapsed(object sender, global::System.Timers.ElapsedEventArgs e)
	{
		if (reconnectEnabled)
		{
			Reconnect();
		}
		// Disabling after each expiry makes the timer fire once per start: with StartHeartbeat at
		// 0 s and no later call, the handler runs at 20 s and not again at 40 s until
		// StartHeartbeat is called again.
		heartbeatTimer.Enabled = false;
	}

	protected LiveClientBase()
	{
	}
}
