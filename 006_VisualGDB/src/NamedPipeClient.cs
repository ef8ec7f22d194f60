using System;
using System.IO;
using System.IO.Pipes;

/// <summary>
/// Client end of a named pipe on this machine. A pipe opened for reading and writing runs in
/// message mode: each Write sends one message and each Read returns at most one message.
/// </summary>
public sealed class NamedPipeClient : IDisposable
{
	readonly NamedPipeClientStream _Stream;

	NamedPipeClient(NamedPipeClientStream stream)
	{
		_Stream = stream;
	}

	/// <summary>
	/// Waits up to timeout milliseconds for the server; a TimeoutException tells that no server
	/// took the connection.
	/// </summary>
	public static NamedPipeClient Connect(string name, FileAccess access, int timeout)
	{
		PipeDirection direction = access == FileAccess.Read ? PipeDirection.In : access == FileAccess.Write ? PipeDirection.Out : PipeDirection.InOut;
		var stream = new NamedPipeClientStream(".", name, direction);
		try
		{
			stream.Connect(timeout);
			if (direction == PipeDirection.InOut)
				stream.ReadMode = PipeTransmissionMode.Message;
			return new NamedPipeClient(stream);
		}
		catch
		{
			stream.Dispose();
			throw;
		}
	}

	public void Write(byte[] data, int count)
	{
		_Stream.Write(data, 0, count);
		_Stream.Flush();
	}

	/// <summary>
	/// Returns the length of the message read into buffer. A pipe that the server has closed throws
	/// rather than reading as an empty message.
	/// </summary>
	public int Read(byte[] buffer, int count)
	{
		int done = _Stream.Read(buffer, 0, count);
		if (done == 0 && count > 0)
			throw new EndOfStreamException("The pipe was closed by the other side");
		return done;
	}

	public void Dispose()
	{
		_Stream.Dispose();
	}
}
