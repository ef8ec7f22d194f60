using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VisualTTY;

/// <summary>
/// What the terminal program does with a session: shells and command channels, one-off commands
/// with their output lines, keep-alives, counts of the bytes that went through its channels, and
/// notice of a lost connection.
/// </summary>
public partial class SshConnectionWorker
{
	/// <summary>Bytes sent and received through the session's channels.</summary>
	public struct ByteCounts
	{
		public long BytesSent;
		public long BytesReceived;
	}

	long _BytesSent, _BytesReceived;
	int _ClosedReported;
	bool _LossWatched;
	SetenvSyntaxType? _SetenvSyntax;

	internal void CountSent(long count) => Interlocked.Add(ref _BytesSent, count);

	internal void CountReceived(long count) => Interlocked.Add(ref _BytesReceived, count);

	public ByteCounts GetTransferredByteCounts() => new ByteCounts { BytesSent = Interlocked.Read(ref _BytesSent), BytesReceived = Interlocked.Read(ref _BytesReceived) };

	/// <summary>Makes X11 connections for the session's X11 forwarding; the same as ConnectionFactory.</summary>
	public TcpClientFactory X11ConnectionCreationHandler
	{
		get => ConnectionFactory;
		set => ConnectionFactory = value;
	}

	EventHandler _SessionClosed;

	/// <summary>Raised once when the connection is lost (not when the session is disposed).</summary>
	public event EventHandler SessionClosed
	{
		add
		{
			lock (this)
			{
				_SessionClosed += value;
				if (!_LossWatched)
				{
					_LossWatched = true;
					ConnectionLost += (s, e) => ReportSessionClosed();
				}
			}
		}
		remove
		{
			lock (this)
				_SessionClosed -= value;
		}
	}

	void ReportSessionClosed()
	{
		if (Interlocked.Exchange(ref _ClosedReported, 1) == 0)
			_SessionClosed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Sends a keep-alive message; a connection found broken is reported through SessionClosed.</summary>
	public void SendKeepAlive()
	{
		try
		{
			SendKeepalive();
		}
		catch (Exception ex) when (!(ex is ObjectDisposedException))
		{
			ReportSessionClosed();
			throw;
		}
	}

	/// <summary>
	/// Opens an interactive shell on a pseudo-terminal of the type (such as xterm); with a command,
	/// the shell runs it in its place. The channel is started by ExchangeStreamsOnChannel.
	/// </summary>
	public SSH.Channel OpenShellChannel(string command, string terminalType, TerminalColorMode colorMode)
	{
		var shell = StartShell(terminalType, 80, 24);
		var channel = new SSH.Channel(this, shell);
		channel.SetColorMode(colorMode);
		if (!string.IsNullOrEmpty(command))
		{
			var line = Encoding.UTF8.GetBytes("exec " + command + "\n");
			channel.In.Write(line, 0, line.Length);
		}
		return channel;
	}

	/// <summary>The same as OpenShellChannel.</summary>
	public SSH.Channel OpenPtyCommandChannel(string command, string terminalType, TerminalColorMode colorMode) => OpenShellChannel(command, terminalType, colorMode);

	/// <summary>A channel that runs the command; it starts when its output is asked for (ConnectChannel).</summary>
	public SSH.Channel OpenCommandExecutionChannel(string command) => new SSH.Channel(this, CreateCommand(command), false);

	/// <summary>Starts the command; its output is read through Stdout, or through the handlers once connected.</summary>
	public SSH.Channel RunCommand(string command) => new SSH.Channel(this, CreateCommand(command), true);

	/// <summary>
	/// Runs the command to completion and returns its output lines (with its error output after
	/// them when includeStderr is set); null when it could not be run. input, when given, is
	/// written to the command's standard input.
	/// </summary>
	public List<string> RunCmd(string command, bool includeStderr, string input)
	{
		return Execute(command, out _, input, includeStderr);
	}

	/// <summary>The same as RunCmd.</summary>
	public List<string> SendCommand(string command, bool includeStderr, string input) => RunCmd(command, includeStderr, input);

	/// <summary>Runs the command to completion and returns its output and error lines and its exit code.</summary>
	public List<string> Execute(string command, out int? exitCode, string input) => Execute(command, out exitCode, input, true);

	List<string> Execute(string command, out int? exitCode, string input, bool includeStderr)
	{
		exitCode = null;
		try
		{
			using (var cmd = CreateCommand(command))
			{
				var running = cmd.BeginExecute();
				if (input != null)
				{
					using (var stdin = cmd.CreateInputStream())
					{
						var bytes = Encoding.UTF8.GetBytes(input);
						stdin.Write(bytes, 0, bytes.Length);
					}
				}
				string output, errors;
				using (var reader = new StreamReader(cmd.OutputStream, Encoding.UTF8))
					output = reader.ReadToEnd();
				cmd.EndExecute(running);
				errors = cmd.Error;
				exitCode = cmd.ExitStatus;
				CountReceived(Encoding.UTF8.GetByteCount(output) + Encoding.UTF8.GetByteCount(errors ?? ""));
				var lines = SplitLines(output);
				if (includeStderr)
					lines.AddRange(SplitLines(errors));
				return lines;
			}
		}
		catch (Exception ex) when (!(ex is ObjectDisposedException))
		{
			return null;
		}
	}

	static List<string> SplitLines(string text)
	{
		if (string.IsNullOrEmpty(text))
			return new List<string>();
		var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
		if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
			lines.RemoveAt(lines.Count - 1);
		return lines;
	}

	/// <summary>How a command of OpenChannel is run.</summary>
	public enum ChannelKind
	{
		/// <summary>Run as it is.</summary>
		Command,
		/// <summary>Run by the user's login shell, so that the shell's start-up files (paths, aliases) apply.</summary>
		Shell,
	}

	/// <summary>
	/// Starts the command on a channel of its own. With Unsorted output its errors come through
	/// DataReceived (as stream 1) as they arrive; otherwise through ErrorDataReceived.
	/// </summary>
	public SshCommandChannel OpenChannel(string command, ChannelKind kind, SortOrder2 outputOrder)
	{
		string text = kind == ChannelKind.Shell ? "exec \"${SHELL:-/bin/sh}\" -l -c '" + command.Replace("'", "'\\''") + "'" : command;
		var channel = StartCommand(text);
		channel.RedirectStderr = outputOrder != SortOrder2.Unsorted;
		return channel;
	}

	/// <summary>
	/// Opens a channel: with a terminal type (such as "xterm"), an interactive shell on a
	/// pseudo-terminal of that type that runs the command in its place when one is given, its
	/// output passed on as it is for a terminal to show (it starts once the channel listens); without one, the command on a channel of its own, whose errors come through
	/// DataReceived (as stream 1) with Unsorted output and through ErrorDataReceived otherwise.
	/// </summary>
	public ISshChannel OpenChannel(string command, string terminalType, SortOrder2 outputOrder)
	{
		if (string.IsNullOrEmpty(terminalType))
			return StartCommand(command, null, outputOrder);
		var shell = OpenShellChannel(command, terminalType, TerminalColorMode.TrueColor);
		shell.RedirectStderr = outputOrder != SortOrder2.Unsorted;
		return shell;
	}

	/// <summary>How the remote login shell sets environment variables (csh-style shells use setenv).</summary>
	public SetenvSyntaxType SetenvSyntax
	{
		get
		{
			if (_SetenvSyntax == null)
			{
				var shell = RunCmd("echo $SHELL", false, null)?.FirstOrDefault() ?? "";
				string name = shell.Trim().Split('/').Last();
				_SetenvSyntax = name == "csh" || name == "tcsh" ? SetenvSyntaxType.Setenv : SetenvSyntaxType.Export;
			}
			return _SetenvSyntax.Value;
		}
	}
}
