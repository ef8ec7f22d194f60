using System;
using System.IO;
using System.IO.Pipes;

/// <summary>
/// One end of a local named pipe. The server end is created by Open and waits in Connect until
/// the other side (e.g. the program under test) opens the pipe; the client end connects to a
/// pipe that another process created. Reads return 0 once the other side closed the pipe.
/// </summary>
public class NativePipeFile : IDisposable
{
	readonly System.IO.Pipes.PipeStream _Stream;
	readonly bool _IsClient;
	bool _Connected;

	NativePipeFile(System.IO.Pipes.PipeStream stream, bool isClient)
	{
		_Stream = stream;
		_IsClient = isClient;
	}

	/// <summary>
	/// Creates the server end of the pipe (or, with connectAsClient set, opens the client end of
	/// an existing one). The pipe may be given with or without the "\\.\pipe\" prefix.
	/// </summary>
	public static NativePipeFile Open(string pipe, NativePipe.AccessMode mode, bool connectAsClient)
	{
		string name = NativePipe.GetShortName(pipe);
		if (connectAsClient)
		{
			PipeDirection direction = mode == NativePipe.AccessMode.Read ? PipeDirection.In : mode == NativePipe.AccessMode.Write ? PipeDirection.Out : PipeDirection.InOut;
			return new NativePipeFile(new NamedPipeClientStream(".", name, direction), true);
		}
		else
		{
			PipeDirection direction = mode == NativePipe.AccessMode.Read ? PipeDirection.In : mode == NativePipe.AccessMode.Write ? PipeDirection.Out : PipeDirection.InOut;
			return new NativePipeFile(new NamedPipeServerStream(name, direction, 1, PipeTransmissionMode.Byte), false);
		}
	}

	/// <summary>Blocks until the other side has opened the pipe (or, for a client end, until it is connected).</summary>
	public void Connect()
	{
		if (_Connected)
			return;
		if (_IsClient)
			((NamedPipeClientStream)_Stream).Connect();
		else
			((NamedPipeServerStream)_Stream).WaitForConnection();
		_Connected = true;
	}

	/// <summary>Reads up to count bytes to the start of buffer; 0 means the other side closed the pipe.</summary>
	public int Read(byte[] buffer, int count)
	{
		try
		{
			return _Stream.Read(buffer, 0, Math.Min(count, buffer.Length));
		}
		catch (IOException)
		{
			// A broken pipe means the other side went away.
			return 0;
		}
	}

	/// <summary>Writes count bytes from the start of buffer and returns how many were written.</summary>
	public int Write(byte[] buffer, int count)
	{
		_Stream.Write(buffer, 0, count);
		_Stream.Flush();
		return count;
	}

	public void Close()
	{
		_Stream.Dispose();
	}

	public void Dispose() => Close();
}
