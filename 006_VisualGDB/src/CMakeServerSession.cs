using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The CMake server session of a CMake project: a CMakeServerProject whose replies and failures
/// come out as events. The code model of each configure run arrives through CodeModelReceived,
/// a failure of the connection through ConnectionFailed (with the session, so that the CMake
/// version it saw can be told), the server's signals through FileChanged and the end of the
/// server loop through Stopped.
/// </summary>
internal class CMakeServerSession : CMakeServerProject
{
	/// <summary>A signal the CMake server sent (a file it watches has changed, the project is dirty...).</summary>
	public class SignalEventArgs : EventArgs
	{
		public readonly Message.Signal Signal;

		public SignalEventArgs(Message.Signal signal)
		{
			Signal = signal;
		}
	}

	/// <summary>
	/// Receives what the server loop reports and hands it on as the session's events. The session
	/// is set right after it is made; reports that come before are dropped.
	/// </summary>
	class Replies : IReplyHandler
	{
		public CMakeServerSession Session;

		public void HandleReply(Message.Reply.CodeModel codeModel, Message.Reply.BuildFiles buildFiles, Message.Reply.Cache cache, object context)
		{
			var session = Session;
			if (session == null || codeModel == null)
				return;
			session.CodeModelReceived?.Invoke(session, new ConfigureReport(codeModel, buildFiles, cache));
		}

		/// <summary>A server session writes no report files: the code model comes as a reply.</summary>
		public IReportWriter GetSnapshot() => null;

		/// <summary>
		/// A failure of the server loop or of its connection. The project may retry once (after
		/// uploading the sources), so the handlers are told that a retry is possible, except for a
		/// configure the session cancelled itself (a CMake without the debugging extensions).
		/// </summary>
		public void LogError(Exception exception, string version, bool hasAvailableCommands)
		{
			var session = Session;
			if (session == null)
				return;
			session.ConnectionFailed?.Invoke(session, exception, !(exception is OperationCanceledException));
		}
	}

	/// <summary>The code model, build files and cache of a configure run.</summary>
	public event EventHandler<ConfigureReport> CodeModelReceived;

	/// <summary>The server could not be reached or failed; the flag tells whether a retry may help.</summary>
	public event ConnectionErrorHandler ConnectionFailed;

	/// <summary>A signal of the server (fileChange, dirty...).</summary>
	public event EventHandler<SignalEventArgs> FileChanged;

	/// <summary>The server loop has ended (the session was disposed or the server stopped).</summary>
	public event EventHandler Stopped;

	/// <summary>
	/// One line the server printed, offered to be read as a CMake error or warning: Line is the line,
	/// a handler puts the message it read into ParsedMessage and sets Handled when it took the line.
	/// </summary>
	public class OutputLineEventArgs : EventArgs
	{
		public readonly string Line;
		public VisualGDB.Builder.ParsedBuildMessage ParsedMessage;
		public bool Handled;

		public OutputLineEventArgs(string line)
		{
			Line = line;
		}
	}

	/// <summary>Raised for each line the server prints, so that CMake messages can be read out of it.</summary>
	public event EventHandler<OutputLineEventArgs> OutputLineReceived;

	readonly List<VisualGDB.Builder.ParsedBuildMessage> _Messages = new List<VisualGDB.Builder.ParsedBuildMessage>();

	/// <summary>The CMake errors and warnings the handlers of h2 read out of the server's output so far.</summary>
	public VisualGDB.Builder.ParsedBuildMessage[] Messages
	{
		get
		{
			lock (_Messages)
				return _Messages.ToArray();
		}
	}

	void OnOutputLine(string line, bool isError, ZalmeZa.Commands.CommandLineAction action)
	{
		var handler = OutputLineReceived;
		if (handler == null || line == null)
			return;
		var args = new OutputLineEventArgs(line);
		handler(this, args);
		if (args.Handled && args.ParsedMessage.Type != VisualGDB.Builder.BuildMessageType.Invalid)
		{
			lock (_Messages)
				_Messages.Add(args.ParsedMessage);
		}
	}

	public CMakeServerSession(ServerClientBase connection, ConfigureOptions options, bool isCustomCMake)
		: this(connection, options, isCustomCMake, new Replies())
	{
	}

	CMakeServerSession(ServerClientBase connection, ConfigureOptions options, bool isCustomCMake, Replies replies)
		: base(connection, options, isCustomCMake, replies)
	{
		replies.Session = this;
		OutputReceived += OnOutputLine;
	}

	protected override void OnSignal(Message.Signal s)
	{
		base.OnSignal(s);
		if (s != null)
			FileChanged?.Invoke(this, new SignalEventArgs(s));
	}

	protected override void HandleHello(Message.Hello hello)
	{
		try
		{
			base.HandleHello(hello);
		}
		finally
		{
			Stopped?.Invoke(this, EventArgs.Empty);
		}
	}
}
