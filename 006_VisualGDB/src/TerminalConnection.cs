/*
 * Runs a device connection on background threads and reports its progress through a WPF
 * Dispatcher. Connect starts a thread that retries device.Save(profile) every 100 ms until it
 * succeeds, connect_timeout elapses or the object is disposed. On success that thread starts a
 * writer thread and then reads the device stream in 1 KB chunks until closing is set or the stream
 * ends. Write2 queues buffers under a lock and releases a semaphore once per buffer, so the writer
 * handles one buffer per signal. Worker threads post every event to the dispatcher, and each
 * handler is skipped once disposed is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;

using VisualTTY.DeviceTerminal;

internal class TerminalConnection : IDisposable
{
	private readonly IContentSource device;

	private readonly Dispatcher dispatcher;

	private readonly int connect_timeout;

	private readonly IStringFormatter profile;

	/// <summary>
	/// Set once and never cleared, so Connect starts the worker at most once per instance.
	/// </summary>
	private bool connecting;

	private bool closing;

	private bool disposed;

	private Thread worker2;

	private Thread write_thread;

	private ConnectionState state;

	/// <summary>
	/// True while the writer waits on write_event; IsWriterIdle returns it.
	/// </summary>
	private bool write_event_sent;

	private Queue<TerminalConnection.PendingWrite> queue_send_buffer = new Queue<TerminalConnection.PendingWrite>();

	/// <summary>
	/// Its count matches the queued buffers, plus one extra release from Dispose.
	/// </summary>
	private Semaphore write_event = new Semaphore(0, int.MaxValue);

	public TerminalConnection(IContentSource device, Dispatcher dispatcher, int connect_timeout = 0, IStringFormatter profile = null)
	{
		this.device = device;
		this.dispatcher = dispatcher;
		this.connect_timeout = connect_timeout;
		this.profile = profile;
	}

	public bool IsWriterIdle
	{
		get
		{
			return this.write_event_sent;
		}
	}

	public SerialPortStream Descriptor
	{
		get
		{
			SerialConnection serial = this.device as SerialConnection;
			return serial != null ? serial.PortStream : null;
		}
	}

	public event EventHandler WriteQueueChanged;

	public event TerminalConnection.DataReceivedHandler DataReceived;

	public event TerminalConnection.ConnectionStateHandler StateChanged;

	/// <summary>
	/// BeginInvoke queues the action without waiting, and any exception it throws is swallowed so
	/// the worker thread keeps running.
	/// </summary>
	private void post_to_ui(ThreadStart action)
	{
		try
		{
			this.dispatcher.BeginInvoke(action, new object[0]);
		}
		catch
		{
		}
	}

	private void worker_connect()
	{
		try
		{
			this.state = ConnectionState.Connecting;
			this.post_to_ui(new ThreadStart(this.OnConnecting));
			// The connect attempt repeats while less than connect_timeout ms have passed since
			// this moment. With the default of 0, the first failure is rethrown; with 500, retries
			// come about every 100 ms for half a second.
			DateTime now = DateTime.Now;
			while (true)
			{
				try
				{
					this.device.Save(this.profile);
					break;
				}
				catch
				{
					if ((DateTime.Now - now).TotalMilliseconds >= this.connect_timeout || this.disposed)
					{
						throw;
					}
					Thread.Sleep(100);
				}
			}
			this.state = ConnectionState.Connected;
			this.post_to_ui(new ThreadStart(this.OnConnected));
		}
		catch (Exception ex)
		{
			// Keeps the exception so the UI callback can report its Message after this thread has
			// moved on.
			TerminalConnection.ConnectionFailure failure = new TerminalConnection.ConnectionFailure();
			failure.Owner = this;
			failure.Error = ex;
			this.state = ConnectionState.Failed;
			this.post_to_ui(new ThreadStart(failure.NotifyFailed));
			return;
		}
		// The writer thread starts only after a successful connect, so Write2 calls made earlier
		// stay queued until then.
		this.write_thread = new Thread(new ThreadStart(this.worker_write));
		this.write_thread.Start();
		try
		{
			Stream stream = this.device.Open();
			byte[] buffer = new byte[1024];
			while (!this.closing)
			{
				// Each read gets its own copy because buffer is overwritten by the next Read
				// before the posted Deliver may run.
				TerminalConnection.ReceivedChunk chunk = new TerminalConnection.ReceivedChunk();
				chunk.Owner = this;
				chunk.Count = stream.Read(buffer, 0, buffer.Length);
				// A count of zero means the stream has ended, which ends the loop.
				if (chunk.Count <= 0)
				{
					break;
				}
				chunk.Data = new byte[chunk.Count];
				for (int i = 0; i < chunk.Count; i++)
				{
					chunk.Data[i] = buffer[i];
				}
				this.post_to_ui(new ThreadStart(chunk.Deliver));
			}
		}
		catch
		{
		}
		try
		{
			this.device.Close();
		}
		catch
		{
		}
		// Disconnected is reached whether the read loop ended normally or by an exception.
		this.state = ConnectionState.Disconnected;
		this.post_to_ui(new ThreadStart(this.OnDisconnected));
	}

	private void worker_write()
	{
		while (!this.closing)
		{
			this.write_event_sent = true;
			this.post_to_ui(new ThreadStart(this.OnWriteEvent));
			this.write_event.WaitOne();
			// The release from Dispose wakes this wait, and this check stops the dequeue of a
			// buffer that is not there.
			if (!this.closing)
			{
				this.write_event_sent = false;
				this.post_to_ui(new ThreadStart(this.OnWritting));
				try
				{
					TerminalConnection.PendingWrite k;
					lock (this.queue_send_buffer)
					{
						k = this.queue_send_buffer.Dequeue();
					}
					// A failed write is swallowed, and its buffer has already been dequeued, so it
					// is not retried.
					this.device.Open().Write(k.Data, 0, k.Length);
				}
				catch
				{
				}
			}
		}
	}

	public void Connect()
	{
		if (this.connecting)
		{
			return;
		}
		// This Connecting notice is raised on the caller's thread, before the worker posts its own
		// Connecting with the device name.
		if (this.StateChanged != null)
		{
			this.StateChanged(this, ConnectionState.Connecting, null);
		}
		this.connecting = true;
		this.worker2 = new Thread(new ThreadStart(this.worker_connect));
		this.worker2.Start();
	}

	public void Dispose()
	{
		// closing ends both worker loops, and the Release wakes the writer if it is blocked on the
		// semaphore.
		this.closing = true;
		this.write_event.Release();
		try
		{
			this.device.Close();
			this.device.Dispose();
		}
		catch
		{
		}
		this.disposed = true;
	}

	public void Write2(byte[] data, int data_len)
	{
		lock (this.queue_send_buffer)
		{
			this.queue_send_buffer.Enqueue(new TerminalConnection.PendingWrite
			{
				Data = data,
				Length = data_len
			});
		}
		this.write_event.Release();
	}

	/// <summary>
	/// Returns the device text unchanged when formatter is null or when its Format returns null.
	/// </summary>
	public string ResolveText(bool flag, IStringFormatter formatter)
	{
		string text = this.device.ReadText(flag);
		string result = formatter != null ? formatter.Format(text) : null;
		if (result == null)
		{
			result = text;
		}
		return result;
	}

	/// <summary>
	/// An empty or null name matches any device; otherwise only a serial connection whose PortName
	/// equals name matches.
	/// </summary>
	public bool MatchesName(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return true;
		}
		SerialConnection serial = this.device as SerialConnection;
		return serial != null && serial.PortName == name;
	}

	private void OnConnecting()
	{
		if (this.StateChanged != null && !this.disposed)
		{
			this.StateChanged(this, this.state, this.device.Name);
		}
	}

	private void OnConnected()
	{
		if (this.StateChanged != null && !this.disposed)
		{
			this.StateChanged(this, this.state, null);
		}
	}

	private void OnDisconnected()
	{
		if (this.StateChanged != null && !this.disposed)
		{
			this.StateChanged(this, this.state, null);
		}
	}

	private void OnWriteEvent()
	{
		if (this.WriteQueueChanged != null && !this.disposed)
		{
			this.WriteQueueChanged(this, EventArgs.Empty);
		}
	}

	private void OnWritting()
	{
		if (this.WriteQueueChanged != null && !this.disposed)
		{
			this.WriteQueueChanged(this, EventArgs.Empty);
		}
	}

	private class PendingWrite
	{
		public byte[] Data;

		public int Length;
	}

	private sealed class ConnectionFailure
	{
		public Exception Error;

		public TerminalConnection Owner;

		internal void NotifyFailed()
		{
			if (this.Owner.StateChanged != null && !this.Owner.disposed)
			{
				this.Owner.StateChanged(this.Owner, this.Owner.state, this.Error.Message);
			}
		}
	}

	private sealed class ReceivedChunk
	{
		public byte[] Data;

		public int Count;

		public TerminalConnection Owner;

		internal void Deliver()
		{
			if (this.Owner.DataReceived != null && !this.Owner.disposed)
			{
				this.Owner.DataReceived(this.Owner, this.Data, this.Count);
			}
		}
	}

	public delegate void ConnectionStateHandler(object sender, ConnectionState state, string info);

	public delegate void DataReceivedHandler(object sender, byte[] data, int length);
}
