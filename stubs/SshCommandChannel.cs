// Part of the stand-in SSH session wrapper (see RemoteFileSystem.cs): a remote command's
// channel over SSH.NET. Output is read on threads of their own from the moment the first
// DataReceived handler is added (or WaitForExit is called); until then SSH.NET keeps it, so
// ErrorDataReceived and Closed handlers added before that see all of it.
using System;
using System.IO;
using System.Threading;
using Renci.SshNet;

public class SshCommandChannel : ISshChannel
{
	readonly SshCommand command;
	readonly IAsyncResult running;
	Stream input;
	readonly ManualResetEvent exited = new ManualResetEvent(false);
	int exitCode = -1;

	DataReceivedHandler dataReceived;
	int pumping;
	int released;

	/// <summary>Called once when the channel is disposed (the session counts its open channels by it).</summary>
	internal Action Released;

	public event DataReceivedHandler DataReceived
	{
		add
		{
			dataReceived += value;
			StartPumping();
		}
		remove { dataReceived -= value; }
	}

	/// <summary>Setting it starts passing the command's output to the handlers (attaching a DataReceived handler does too).</summary>
	public bool IsListening
	{
		get => pumping != 0;
		set
		{
			if (value)
				StartPumping();
		}
	}

	public event DataReceivedHandler ErrorDataReceived;
	public event EventCallback Closed;
	public bool RedirectStderr { get; set; }

	public SshCommandChannel(SshCommand command)
	{
		this.command = command;
		running = command.BeginExecute();
	}

	void StartPumping()
	{
		if (Interlocked.Exchange(ref pumping, 1) != 0)
			return;
		var stderr = new Thread(() => Pump(command.ExtendedOutputStream, true)) { IsBackground = true };
		stderr.Start();
		new Thread(() =>
		{
			Pump(command.OutputStream, false);
			stderr.Join();
			try
			{
				command.EndExecute(running);
				exitCode = command.ExitStatus ?? -1;
			}
			catch
			{
				exitCode = -1;
			}
			exited.Set();
			Closed?.Invoke(this);
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Standard error goes to ErrorDataReceived with RedirectStderr set, otherwise to
	/// DataReceived with stream index 1.
	/// </summary>
	void Pump(Stream stream, bool isStderr)
	{
		var buffer = new byte[65536];
		try
		{
			for (int done; (done = stream.Read(buffer, 0, buffer.Length)) > 0;)
			{
				if (isStderr && RedirectStderr)
					ErrorDataReceived?.Invoke(this, buffer, 0, done, 1);
				else
					dataReceived?.Invoke(this, buffer, 0, done, isStderr ? 1 : 0);
			}
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// Opened on first use; a command that has already completed gets an empty stream.
	/// </summary>
	public Stream InputStream
	{
		get
		{
			lock (command)
			{
				if (input == null)
				{
					try
					{
						input = command.CreateInputStream();
					}
					catch (InvalidOperationException)
					{
						input = Stream.Null;
					}
				}
				return input;
			}
		}
	}

	public void CloseInput() => InputStream.Dispose();

	ChannelDataStream dataStream;

	public ChannelDataStream DataStream
	{
		get
		{
			lock (command)
				return dataStream ?? (dataStream = new ChannelDataStream(this));
		}
	}

	/// <summary>
	/// The command's standard output for a caller that reads it itself instead of through
	/// DataReceived (the two do not mix). The end of the command is then watched on a thread of
	/// its own, so that HasExited and ExitCode follow it.
	/// </summary>
	public Stream OutputStream
	{
		get
		{
			if (Interlocked.Exchange(ref pumping, 1) == 0)
			{
				new Thread(() =>
				{
					try
					{
						command.EndExecute(running);
						exitCode = command.ExitStatus ?? -1;
					}
					catch
					{
						exitCode = -1;
					}
					exited.Set();
					Closed?.Invoke(this);
				}) { IsBackground = true }.Start();
			}
			return command.OutputStream;
		}
	}

	public void WaitForExit()
	{
		StartPumping();
		exited.WaitOne();
	}

	/// <summary>-1 until the command has exited, or when it reported no exit status.</summary>
	public int ExitCode => exitCode;

	/// <summary>
	/// Asks the remote side to end the command (SSH.NET can send it SIGTERM, not SIGINT). False
	/// when it has already exited.
	/// </summary>
	public bool Interrupt()
	{
		if (exited.WaitOne(0))
			return false;
		try
		{
			command.CancelAsync(false, 500);
			return true;
		}
		catch (InvalidOperationException)
		{
			// The command has already completed.
			return false;
		}
	}

	public bool HasExited => exited.WaitOne(0);

	/// <summary>
	/// Kept for callers of the native channel, which numbered the blocks it handed over; SSH.NET
	/// hands them over in order without numbers, so the setting changes nothing here.
	/// </summary>
	public bool AutoIncSequence { get; set; }

	/// <summary>The terminal size last given; a command run without a terminal only keeps it.</summary>
	public System.Drawing.Size TerminalSize { get; private set; }

	/// <summary>
	/// Gives the size of the terminal that shows the command's output. SSH.NET runs commands
	/// without a pseudo-terminal, so the size is only kept (the native channel told the server).
	/// </summary>
	public void ResizeWindow(int columns, int rows, int width, int height)
	{
		TerminalSize = new System.Drawing.Size(columns, rows);
	}

	public void Dispose()
	{
		Interrupt();
		command.Dispose();
		if (Interlocked.Exchange(ref released, 1) == 0)
			Released?.Invoke();
	}
}
