/*
 * Wraps a raw libssh2 handle as a Stream, doing all I/O through the parent RemoteFileSystem. In
 * file mode it is read-only with a known length; otherwise it is write-only. m_LoadedData counts
 * the bytes transferred so far and limits reads to what remains of the length. Close and Dispose
 * both close the handle through the parent and then release the raw stream.
 */
using System;
using System.IO;
using System.Threading;

public class SshChannelStream : Stream
{
	public SshChannelStream(RemoteFileSystem parent, IntPtr rawStream, bool isFile, long size)
	{
		m_Length = size;
		m_RawStream = rawStream;
		this.isFile = isFile;
		this.parent = parent;
	}
	public override bool CanRead
	{
		get { return isFile; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return !isFile; }
	}

	public override void Flush()
	{
		
	}

	public override long Length
	{
		get
		{
			return m_Length;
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

	public bool NonBlocking
	{
		get { return m_NonBlocking; }
		set { m_NonBlocking = value; }
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!isFile)
			throw new System.NotSupportedException();

		// Reads are clamped to the remaining length, e.g. length 1000 with 900 loaded turns a
		// 4096-byte request into 100.
		if (count > m_Length - this.m_LoadedData)
			count = (int)(m_Length - this.m_LoadedData);

		int res = 0;
		// In blocking mode this loops until count bytes arrive; in non-blocking mode it returns
		// after the first chunk.
		while(res < count)
		{
			int nbytes = parent.ReadFromStream(m_RawStream, 0, buffer, offset + res, count - res);
			if (nbytes > 0)
				Interlocked.Add(ref m_LoadedData, nbytes);

			if (nbytes <= 0 || NonBlocking)
			{
				// A zero or negative first result is returned as is; after some data has arrived,
				// the bytes read so far are returned instead.
				if (res == 0)
					return nbytes;
				else
					break;
			}

			res += nbytes;
		}
		return res;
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
		if (isFile)
			throw new NotSupportedException();
		parent.WriteToStream(m_RawStream, 0, buffer, offset, count);
		// The full count is added once the parent's write returns.
		Interlocked.Add(ref m_LoadedData, count);
	}

	private void Cleanup()
	{
		// m_IsClosed makes the handle close happen once, even when both Close and Dispose run.
		if (!m_IsClosed)
		{
			m_IsClosed = true;
			parent.Invoke(CloseStreamHelper);
		}
		if (m_RawStream != IntPtr.Zero)
			parent.CloseStream(ref m_RawStream);
	}

	public override void Close()
	{
		base.Close();
		Cleanup();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		Cleanup();
	}

	private int CloseStreamHelper()
	{
		return LibSsh2Native.CloseHandle(m_RawStream);
	}

	protected readonly RemoteFileSystem parent;
	protected IntPtr m_RawStream;
	private readonly bool isFile;
	private readonly long m_Length;
	private long m_LoadedData;
	private bool m_NonBlocking;
	private bool m_IsClosed;
}
