using System;
using System.IO;

/// <summary>
/// One connection of a pipe server (or any other duplex stream) that a client talks to: packets
/// are read from it and replies written back; a forwarding session completes it when its output
/// has all been sent.
/// </summary>
public class DataChannel : IDisposable
{
	readonly Stream _Stream;
	bool _Completed;

	public DataChannel(Stream stream)
	{
		_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
	}

	public bool IsCompleted => _Completed;

	/// <summary>
	/// Reads up to <paramref name="count"/> bytes; 0 when the other side has closed the channel.
	/// </summary>
	public int Read(byte[] buffer, int offset, int count)
	{
		if (_Completed)
			return 0;
		try
		{
			return _Stream.Read(buffer, offset, count);
		}
		catch (IOException)
		{
			return 0;
		}
		catch (ObjectDisposedException)
		{
			return 0;
		}
	}

	/// <summary>
	/// Sends the first <paramref name="count"/> bytes of <paramref name="data"/> and returns how
	/// many were sent: all of them, or 0 when the channel is closed or broken.
	/// </summary>
	public int Write(byte[] data, int count)
	{
		if (_Completed || count < 0 || count > data.Length)
			return 0;
		try
		{
			_Stream.Write(data, 0, count);
			_Stream.Flush();
			return count;
		}
		catch (IOException)
		{
			return 0;
		}
		catch (ObjectDisposedException)
		{
			return 0;
		}
	}

	/// <summary>
	/// Forwards program output to the client; see <see cref="Write"/>.
	/// </summary>
	public int WriteOutputBytes(byte[] data, int count) => Write(data, count);

	/// <summary>
	/// Ends the channel once everything written has reached the other side; later writes send
	/// nothing.
	/// </summary>
	public void Complete()
	{
		if (_Completed)
			return;
		_Completed = true;
		try
		{
			_Stream.Flush();
			if (_Stream is System.IO.Pipes.PipeStream pipe && pipe.IsConnected && Environment.OSVersion.Platform == PlatformID.Win32NT)
				pipe.WaitForPipeDrain();
		}
		catch (IOException)
		{
		}
		finally
		{
			_Stream.Dispose();
		}
	}

	public void Dispose()
	{
		_Completed = true;
		_Stream.Dispose();
	}
}
