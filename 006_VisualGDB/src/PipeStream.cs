/*
 * Adapts an IBytePipe to a forward-only System.IO.Stream so that stream-based code can read from
 * and write to the pipe. Reads and writes go straight to the pipe. Because the pipe calls take no
 * offset, any nonzero offset is handled by copying through a temporary array. Length, Position,
 * Seek and SetLength are not supported, and Flush does nothing.
 */
using System;
using System.IO;

public class PipeStream : Stream
{
	readonly IBytePipe pipe;

	public PipeStream(IBytePipe pipe)
	{
		this.pipe = pipe;
	}

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return true; }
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

	/// <summary>
	/// The pipe always fills from index 0, so with a nonzero offset the data lands in a temporary
	/// array of count bytes and only the bytes actually read are copied to buffer[offset].
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if(offset == 0)
			return (int)pipe.Read(buffer, count);

		byte[] temp = new byte[count];
		int read = (int)pipe.Read(temp, count);
		Array.Copy(temp, 0, buffer, offset, read);
		return read;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Loops until every byte is accepted, because the pipe may take fewer than count. For example,
	/// writing 10 bytes where the first call takes 4 leaves offset 4 and count 6. The next pass
	/// copies buffer[4..9] into the temporary array and sends those.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
	{
		byte[] temp = null;
		while(count > 0)
		{
			int written;
			if(offset == 0)
				written = (int)pipe.Write(buffer, count);
			else
			{
				if(temp == null)
					temp = new byte[count];
				Array.Copy(buffer, offset, temp, 0, count);
				written = (int)pipe.Write(temp, count);
			}

			// A zero-byte write would otherwise leave count unchanged and spin forever.
			if(written == 0)
				throw new IOException("Failed to write to a named pipe");

			offset += written;
			count -= written;
		}
	}

	public override void Close()
	{
		pipe.Close();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		pipe.Dispose();
	}
}
