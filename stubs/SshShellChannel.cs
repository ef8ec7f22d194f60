// Stand-in for the interactive shell channel of the SSH library (the native session's pty shell),
// over an SSH.NET shell stream: what the shell prints comes through DataReceived once the channel
// listens; InputStream is what is typed into it.
using System;
using System.IO;
using System.Threading;
using Renci.SshNet;

public class SshShellChannel : ISshChannel
{
	readonly ShellStream shell;
	readonly ManualResetEvent exited = new ManualResetEvent(false);
	int listening;
	ChannelDataStream dataStream;

	public event DataReceivedHandler DataReceived;
	public event DataReceivedHandler ErrorDataReceived;
	public event EventCallback Closed;

	/// <summary>A pty merges the shell's standard error into its output, so this changes nothing.</summary>
	public bool RedirectStderr { get; set; }

	public SshShellChannel(ShellStream shell)
	{
		this.shell = shell;
	}

	/// <summary>Setting it starts passing the shell's output to DataReceived (handlers are attached first).</summary>
	public bool IsListening
	{
		get => listening != 0;
		set
		{
			if (!value || Interlocked.Exchange(ref listening, 1) != 0)
				return;
			new Thread(Pump) { IsBackground = true }.Start();
		}
	}

	void Pump()
	{
		var buffer = new byte[65536];
		try
		{
			for (int done; (done = shell.Read(buffer, 0, buffer.Length)) > 0;)
				DataReceived?.Invoke(this, buffer, 0, done, 0);
		}
		catch (ObjectDisposedException)
		{
		}
		exited.Set();
		Closed?.Invoke(this);
	}

	public Stream InputStream => shell;

	public ChannelDataStream DataStream
	{
		get
		{
			lock (exited)
				return dataStream ?? (dataStream = new ChannelDataStream(this));
		}
	}

	/// <summary>A shell ends its input with "exit": it then closes the channel.</summary>
	public void CloseInput() => shell.WriteLine("exit");

	public void WaitForExit()
	{
		IsListening = true;
		exited.WaitOne();
	}

	/// <summary>An interactive shell reports no exit status.</summary>
	public int ExitCode => -1;

	public void Dispose()
	{
		shell.Dispose();
	}
}
