/*
 * Adds event-driven reading to an SSH channel stream. Setting IsActive registers the stream with
 * the session as a listener, under a lock. The session then calls Process, which polls the channel
 * without blocking, raises StateChanged with the data read, and raises ModeChanged once when the
 * channel reaches EOF. Dispose deactivates the listener.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public partial class SshChannelEvents : SshChannelStream, IThreadWorkQueue, IToggleNotifier
{
	readonly object _SyncRoot = new object();
	object _Registration;
	bool _EofReported;

	public SshChannelEvents(RemoteFileSystem session, IntPtr channel, bool isReadStream, long length)
		: base(session, channel, isReadStream, length)
	{
	}

	public event DataReceivedHandler StateChanged;
	public event EventCallback ModeChanged;

	public bool IsActive
	{
		get
		{
			return _Registration != null;
		}
		set
		{
			lock (_SyncRoot)
			{
				if (IsActive == value)
					return;

				if (value)
				{
					_Registration = _Session.RegisterListener(this);
					return;
				}

				_Session.UnregisterListener(_Registration);
				_Registration = null;
			}
		}
	}

	/// <summary>
	/// count grows by the number of bytes read, plus one when EOF is first reported.
	/// </summary>
	void IThreadWorkQueue.Process(ref byte[] buffer, ref bool closed, ref int count, List<ThreadStart> deferredActions)
	{
		int done = _Session.ChannelReadNonBlocking(_Channel, 0, buffer);
		if (done == -43)
			closed = true;

		if (done > 0)
			count = count + done;

		// Exceptions from StateChanged handlers are swallowed, so one faulty handler cannot stop
		// polling.
		if (done >= 0 && StateChanged != null)
		{
			try
			{
				StateChanged(this, buffer, 0, done, 0);
			}
			catch (Exception)
			{
			}
		}

		if (LibSsh2.ChannelEof(_Channel) > 0 && !_EofReported)
		{
			if (ModeChanged != null)
			{
				// When the caller passes a list, ModeChanged is queued to run later instead of
				// inside this call.
				if (deferredActions != null)
					deferredActions.Add(RaiseModeChanged);
				else
					ModeChanged(this);
			}
			// Ensures ModeChanged is raised at most once per stream.
			_EofReported = true;
			count = count + 1;
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		IsActive = false;
	}

	private void RaiseModeChanged()
	{
		ModeChanged(this);
	}
}
