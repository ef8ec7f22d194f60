using System;
using System.IO.Pipes;
using System.Threading;

/// <summary>
/// A named pipe that clients connect to ("\\.\pipe\name"): it waits for connections on a
/// background thread and hands each one, as a DataChannel, to the handler. A synchronous server
/// runs the handler on the waiting thread (one client at a time); otherwise every connection is
/// served on a worker thread while the next one is awaited. A connection ends when the handler
/// returns.
/// </summary>
public class NamedPipeServer : IDisposable
{
	readonly string _PipeName;
	readonly Action<DataChannel> _Handler;
	readonly bool _Synchronous;
	readonly Thread _Thread;
	volatile bool _Disposed;
	NamedPipeServerStream _Waiting;

	public NamedPipeServer(string name, Action<DataChannel> handler, bool synchronous)
	{
		_PipeName = NativePipe.GetShortName(name);
		_Handler = handler ?? throw new ArgumentNullException(nameof(handler));
		_Synchronous = synchronous;
		_Thread = new Thread(Run) { IsBackground = true, Name = "Pipe server " + _PipeName };
		_Thread.Start();
	}

	public string PipeName => _PipeName;

	void Run()
	{
		while (!_Disposed)
		{
			NamedPipeServerStream server;
			try
			{
				server = new NamedPipeServerStream(_PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
				_Waiting = server;
				server.WaitForConnection();
				_Waiting = null;
			}
			catch (Exception ex)
			{
				if (!_Disposed)
					Logger.Instance.LogException(ex, "pipe server " + _PipeName + " failed");
				return;
			}

			if (_Disposed)
			{
				server.Dispose();
				return;
			}

			if (_Synchronous)
				Serve(server);
			else
				ThreadPool.QueueUserWorkItem(s => Serve((NamedPipeServerStream)s), server);
		}
	}

	void Serve(NamedPipeServerStream server)
	{
		using (server)
		using (var channel = new DataChannel(server))
		{
			try
			{
				_Handler(channel);
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex, "pipe server " + _PipeName + " handler failed");
			}
		}
	}

	/// <summary>Stops accepting connections; connections being served end when their handlers return.</summary>
	public void Dispose()
	{
		_Disposed = true;
		try
		{
			_Waiting?.Dispose();
		}
		catch (Exception)
		{
		}
	}
}
