using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

/// <summary>
/// The pipe a test host connects to: it is created under the given path, waits for the host on a
/// background thread and hands each connection's data to the read handler. With AcceptFurtherConnections set it waits for
/// the next connection after one ends; otherwise it serves one connection.
/// </summary>
public class TestHostPipe : IDisposable
{
	public delegate void ReadHandler(ByteReader reader);

	/// <summary>Accept further connections after the first one ends.</summary>
	public bool AcceptFurtherConnections = true;

	private readonly string _PipeName;
	private readonly ReadHandler _Handler;
	private readonly Thread _Thread;
	private volatile bool _Disposed;
	private NamedPipeServerStream _Server;

	/// <summary>
	/// path is the pipe's path ("\\.\pipe\name" or just the name); a synchronous pipe serves the
	/// handler on the waiting thread, otherwise each connection is handled on a worker thread.
	/// </summary>
	public TestHostPipe(string path, ReadHandler handler, bool synchronous)
	{
		_PipeName = NativePipe.GetShortName(path);
		_Handler = handler;
		_Synchronous = synchronous;
		_Thread = new Thread(Run) { IsBackground = true, Name = "Test host pipe " + _PipeName };
		_Thread.Start();
	}

	private readonly bool _Synchronous;

	private void Run()
	{
		while (!_Disposed)
		{
			NamedPipeServerStream server;
			try
			{
				server = new NamedPipeServerStream(_PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				_Server = server;
				server.WaitForConnection();
			}
			catch (Exception ex)
			{
				if (!_Disposed)
					Diagnostics2.DebugLog.LogException(ex, "test host pipe " + _PipeName + " failed");
				return;
			}

			if (_Synchronous)
				Serve(server);
			else
				ThreadPool.QueueUserWorkItem(s => Serve((NamedPipeServerStream)s), server);

			if (!AcceptFurtherConnections)
				return;
		}
	}

	private void Serve(NamedPipeServerStream server)
	{
		try
		{
			_Handler(new StreamReader(server));
		}
		catch (Exception ex)
		{
			Diagnostics2.DebugLog.LogException(ex, "test host pipe handler failed");
		}
	}

	public void Dispose()
	{
		_Disposed = true;
		try
		{
			_Server?.Dispose();
		}
		catch (Exception)
		{
		}
	}

	private class StreamReader : ByteReader
	{
		private readonly Stream _Stream;

		public StreamReader(Stream stream)
		{
			_Stream = stream;
		}

		public int c(byte[] buffer, int count)
		{
			return _Stream.Read(buffer, 0, Math.Min(count, buffer.Length));
		}
	}
}
