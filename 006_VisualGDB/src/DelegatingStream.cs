/*
 * Exposes an IDataChannel as a forward-only Stream. Read and Write pass straight through to the
 * channel, and Seek, SetLength, Length and Position throw. CanRead and CanWrite report the
 * constructor flags as given. Disposing the stream disposes the channel only when the stream owns
 * it.
 */
using System;
using System.IO;

public class DelegatingStream : Stream
{
	public DelegatingStream(IDataChannel channel, bool ownsChannel, bool canRead, bool canWrite)
	{
		m_Channel = channel;
		m_CanRead = canRead;
		m_CanWrite = canWrite;
		m_OwnsChannel = ownsChannel;
	}

	public override bool CanRead
	{
		get { return m_CanRead; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return m_CanWrite; }
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override void Flush()
	{
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		return m_Channel.ReadData(buffer, offset, count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		m_Channel.WriteData(buffer, offset, count);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// The channel is released only when ownership was passed in, so a shared channel stays
		// open.
		if (m_OwnsChannel)
			m_Channel.Dispose();
	}

	private readonly IDataChannel m_Channel;
	private readonly bool m_CanRead;
	private readonly bool m_CanWrite;
	private readonly bool m_OwnsChannel;
}
