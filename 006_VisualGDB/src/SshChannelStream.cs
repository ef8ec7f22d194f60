/*
 * A one-way Stream over a libssh2 channel with a fixed known length and no seeking. Read never
 * goes past the declared length and, unless partial reads are allowed, loops until the full count
 * arrives. Close and Dispose both call CloseChannel, which closes the native channel only the
 * first time, then frees the handle while it is still non-zero.
 */
using System;
using System.IO;
using System.Threading;

public class SshChannelStream : Stream
{
	protected readonly RemoteFileSystem _Session;
	protected IntPtr _Channel;
	readonly bool _IsReadStream;
	readonly long _Length;
	/// <summary>
	/// Bytes moved so far. It caps reads against _Length and is updated with Interlocked.
	/// </summary>
	long _Transferred;
	bool _PartialReadAllowed;
	bool _Closed;

	public SshChannelStream(RemoteFileSystem session, IntPtr channel, bool isReadStream, long length)
	{
		_Session = session;
		_Channel = channel;
		_IsReadStream = isReadStream;
		_Length = length;
	}

	public override bool CanRead
	{
		get
		{
			return _IsReadStream;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return !_IsReadStream;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override void Flush()
	{
	}

	public override long Length
	{
		get
		{
			return _Length;
		}
	}

	public override long Position
	{
		get
		{
			throw new NotSupportedException();
		}
		set
		{
			throw new NotSupportedException();
		}
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public bool IsPartialReadAllowed
	{
		get
		{
			return _PartialReadAllowed;
		}
		set
		{
			_PartialReadAllowed = value;
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!_IsReadStream)
			throw new NotSupportedException();

		// For example, with length 100, 90 already read and a request of 50, only 10 are
		// requested.
		if (count > _Length - _Transferred)
			count = (int)(_Length - _Transferred);

		int total = 0;
		while (total < count)
		{
			int done = _Session.ChannelRead(_Channel, 0, buffer, offset + total, count - total);
			if (done > 0)
				Interlocked.Add(ref _Transferred, done);

			// On zero, a negative result or partial mode, the loop stops. If nothing was read yet,
			// the raw result, possibly zero or negative, is returned; otherwise the bytes gathered
			// so far are returned.
			if (done <= 0 || IsPartialReadAllowed)
			{
				if (total != 0)
					break;
				return done;
			}
			total += done;
		}
		return total;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (_IsReadStream)
			throw new NotSupportedException();

		_Session.ChannelWrite(_Channel, 0, buffer, offset, count);
		// The full count is recorded as transferred once ChannelWrite returns.
		Interlocked.Add(ref _Transferred, count);
	}

	private void CloseChannel()
	{
		if (!_Closed)
		{
			_Closed = true;
			// The native close runs through the session's Execute, at most once per stream.
			_Session.Execute(new RemoteFileSystem.LIBSSH2Action<int>(CloseNativeChannel));
		}

		if (_Channel != IntPtr.Zero)
			_Session.FreeChannel(ref _Channel);
	}

	public override void Close()
	{
		base.Close();
		CloseChannel();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		CloseChannel();
	}

	private int CloseNativeChannel()
	{
		return LibSsh2.ChannelClose(_Channel);
	}
}
