/*
 * Forwards Stream calls to an inner stream that may be null. With no inner stream, CanRead and
 * CanWrite are true, Length and Position are 0, and Flush, SetLength and Write do nothing. Seeking
 * and setting Position always throw, even if the inner stream supports them. Disposing releases
 * the inner stream only when it is owned, and clears the reference.
 */
using System;
using System.IO;

public class WrappedStream : Stream
{
	public WrappedStream(Stream stream, bool ownsStream)
	{
		client = stream;
		m_OwnsStream = ownsStream;
	}
	public override bool CanRead
	{
		get { return client?.CanRead ?? true; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return client?.CanWrite ?? true; }
	}

	public override void Flush()
	{
		client?.Flush();
	}

	public override long Length
	{
		get
		{
			return client?.Length ?? 0L;
		}
	}

	/// <summary>
	/// The position can be read from the inner stream but not set.
	/// </summary>
	public override long Position
	{
		get
		{
			return client?.Position ?? 0L;
		}
		set
		{
			throw new NotSupportedException();
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		return client.Read(buffer, offset, count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		client?.SetLength(value);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		client?.Write(buffer, offset, count);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// Clearing the reference makes the null fallbacks above apply after disposal.
		if (m_OwnsStream)
			ActionDisposable.DisposeAndClear(ref client);
	}

	private Stream client;
	private readonly bool m_OwnsStream;
}
