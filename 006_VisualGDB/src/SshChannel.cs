/*
 * Wraps an SSH channel handle that is registered while IsOpen is true and released when it is set
 * to false or the channel is disposed. A poller calls Poll to pull available data, raise
 * DataReceived, and raise ChannelClosed once when end-of-file is first seen. Poll also reports
 * socket errors and activity counts back through its ref arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public partial class SshChannel : SshChannelStream, IChannelReader, ISshChannel
{
	public bool IsOpen
	{
		get { return handle != null; }
		set
		{
			// The lock makes the check and the register or release one step, so concurrent setters
			// cannot register twice or release twice.
			lock(lockObject)
			{
				if(IsOpen == value)
					return;

				if(value)
				{
					handle = boj.s3(this);
					return;
				}

				boj.k2(handle);
				handle = null;
			}
		}
	}

	void IChannelReader.Poll(ref byte[] buffer, ref bool socketError, ref int activity, List<ThreadStart> deferredActions)
	{
		int read = boj.y(bok, 0, buffer);
		// This particular return value is reported to the caller as a socket error.
		if(read == -43)
			socketError = true;
		if(read > 0)
			activity += read;

		// Handlers also receive zero-length reads. Exceptions they throw are discarded so that
		// polling continues.
		if(read >= 0 && DataReceived != null)
		{
			try
			{
				DataReceived(this, buffer, 0, read, 0);
			}
			catch(Exception)
			{
			}
		}

		if(m32.libssh2_channel_eof(bok) > 0 && !eofReached)
		{
			if(ChannelClosed != null)
			{
				// When the caller passes a list, the close event is queued for the caller to run
				// later instead of being raised inside the poll.
				if(deferredActions != null)
					deferredActions.Add(new ThreadStart(RaiseChannelClosed));
				else
					ChannelClosed(this);
			}
			// Setting this flag stops ChannelClosed from firing again on later polls.
			eofReached = true;
			activity += 1;
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		IsOpen = false;
	}

	public event g DataReceived;

	public event EventCallback ChannelClosed;

	void RaiseChannelClosed()
	{
		ChannelClosed(this);
	}
}
