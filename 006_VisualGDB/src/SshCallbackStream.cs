/*
 * Extends the SSH channel stream to push incoming data to subscribers. Setting IsWatching
 * registers the stream with the parent session as a data receiver, or closes that channel. The
 * session then calls ReadData, which reads output, raises DataReceived, and raises Ready once when
 * the channel reaches end of file. Ready is deferred through the caller's delayed-call list when
 * one is given.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class SshCallbackStream : SshChannelStream, IDataReceiver, ISshChannel
{
	/// <summary>
	/// A read result equal to this value is treated as end of stream.
	/// </summary>
	private const int LIBSSH2_ERROR_SOCKET_RECV = -43;

	public SshCallbackStream(RemoteFileSystem parent, IntPtr rawStream, bool isFile, long size)
		: base(parent, rawStream, isFile, size)
	{
	}

	public bool IsWatching
	{
		get
		{
			return m_Channel != null;
		}
		set
		{
			// The lock makes the check and the open/close one step, so two callers cannot open two
			// channels.
			lock (m_Lock)
			{
				if (IsWatching == value)
					return;

				if (value)
					m_Channel = parent.OpenChannelFromSession(this);
				else
				{
					parent.CloseChannel(m_Channel);
					m_Channel = null;
				}
			}
		}
	}

	void IDataReceiver.ReadData(ref byte[] input, ref bool eof, ref int nsignals, List<ThreadStart> delayedCalls)
	{
		// Other negative results neither mark end of stream nor raise DataReceived.
		int res = parent.ChannelReadOutput(m_RawStream, 0, input);

		if (res == LIBSSH2_ERROR_SOCKET_RECV)
			eof = true;

		// nsignals counts bytes received, plus one for end of file.
		if (res > 0)
			nsignals += res;

		// A zero-length read still raises DataReceived; exceptions thrown by handlers are
		// swallowed, so they cannot break the receive loop.
		if (res >= 0 && DataReceived != null)
		{
			try
			{
				DataReceived(this, input, 0, res, 0);
			}
			catch (Exception)
			{
			}
		}

		// m_EOFSignaled makes sure Ready and the extra signal happen only once per stream.
		if (LibSsh2Native.ChannelEof(m_RawStream) > 0 && !m_EOFSignaled)
		{
			if (Ready != null)
			{
				if (delayedCalls != null)
					delayedCalls.Add(new ThreadStart(OnReadyHelper));
				else
					Ready(this);
			}

			m_EOFSignaled = true;
			nsignals++;
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// Watching stops after the base stream has been disposed.
		IsWatching = false;
	}

	public event DataReceivedHandler DataReceived;
	public event ReadyHandler Ready;
	void OnReadyHelper()
	{
		Ready(this);
	}

	private object m_Channel;
	private readonly object m_Lock = new object();
	private bool m_EOFSignaled;
}
