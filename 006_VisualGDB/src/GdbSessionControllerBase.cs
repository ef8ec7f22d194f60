using System;
using System.Threading;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// The core of a gdb session controller: the project context it debugs, the gdb session once gdb
/// has been launched, and the gdb server (or stub) it started. It stops the server when the
/// controller is disposed, as the server's settings ask.
/// </summary>
internal abstract class GdbSessionControllerBase : IDisposable
{
    /// <summary>
    /// The project context of the session: variables, hosts, toolchain and consoles.
    /// </summary>
    protected readonly ProjectContext4 CurrentSession;

    /// <summary>
    /// The gdb session; null until gdb is launched.
    /// </summary>
    protected DebuggerSession CurrentDriver;

    /// <summary>
    /// The gdb server started for the session with its console and settings; null when none was
    /// started.
    /// </summary>
    protected LaunchResult DebuggerProcess { get; private set; }

    /// <summary>
    /// Where the output of the gdb server comes from (the server itself or a debug stub).
    /// </summary>
    protected ConsoleManager.MessageSource DebuggerProcessSource { get; private set; }

    protected GdbSessionControllerBase(ProjectContext4 session)
    {
        CurrentSession = session;
    }

    /// <summary>
    /// Takes the gdb server that was just started as the session's server; the source tells where
    /// its output comes from.
    /// </summary>
    protected void SetGdbServer(LaunchResult server, ConsoleManager.MessageSource source)
    {
        DebuggerProcess = server;
        DebuggerProcessSource = source;
    }

    /// <summary>
    /// The stop handler for a break mode chosen in the debug customization: a custom break command
    /// runs that command; Ctrl+C is sent to gdb otherwise. Default keeps the session's handler
    /// (null).
    /// </summary>
    protected AsyncStopHandler CreateStopHandler(InferiorBreakMode mode, CommandLineAction customBreakCommand)
    {
        if (!string.IsNullOrEmpty(customBreakCommand?.Command))
            return new CustomCommandStopHandler(CurrentSession, CurrentSession.CommandTransformer.ExpandVariables(customBreakCommand, true));
        if (mode == InferiorBreakMode.CtrlC)
            return new GdbServerTargetStub();
        return null;
    }

    /// <summary>
    /// Shows a console of the session (the program's output, a message console...) in the
    /// session's console list.
    /// </summary>
    protected void NotifyTextReceived(ITerminalSession console, ConsoleManager.MessageSource source)
    {
        if (console == null)
            return;
        CurrentSession.Consoles.RegisterConsole(ConsoleManager.ConsoleType.ProgramOutput, source, console, null);
    }

    /// <summary>
    /// Runs the remote console command of the debug customization (already expanded) in place of
    /// the program console that the controller would create: its console becomes the session's
    /// program output.
    /// </summary>
    protected void NotifySessionConfigured(CommandLineAction remoteConsoleCommand)
    {
        var host = CurrentSession.GetRemoteHost(remoteConsoleCommand.RemoteHost, true);
        ITerminalSession console = host.OpenConsole(remoteConsoleCommand, VisualGDBExtensibility.CommandFlags.EnableTerminalEmulation);
        if (console == null)
            throw new Exception("Cannot start " + remoteConsoleCommand.Command);
        NotifyTextReceived(console, ConsoleManager.MessageSource.Debugger);
    }

    /// <summary>
    /// Whether the program's console stays open after the debugged program exits.
    /// </summary>
    public virtual bool KeepConsoleAfterExit => false;

    /// <summary>
    /// Runs the program without debugging. Controllers that know how to start the program on
    /// their target override it.
    /// </summary>
    public virtual void RunLaunchCommand(GdbConsoleLog log)
    {
        throw new NotSupportedException("This debug configuration cannot start the program without debugging");
    }

    /// <summary>
    /// Stops the gdb server when its settings ask for it: it gets ExitTimeout msec to exit on its
    /// own after gdb has gone, then it is terminated.
    /// </summary>
    public virtual void Dispose()
    {
        var server = DebuggerProcess;
        DebuggerProcess = null;
        if (server?.tool == null)
            return;
        var settings = server.settings ?? new CommonGDBServerSettings();
        if (!settings.TerminateGDBServerOnExit)
            return;
        DateTime start = DateTime.Now;
        while (server.tool.IsRunning && (DateTime.Now - start).TotalMilliseconds < settings.ExitTimeout)
            Thread.Sleep(50);
        if (server.tool.IsRunning)
            server.tool.TerminateProgram();
        server.tool.Dispose();
    }

    /// <summary>
    /// Breaks in by running the user's break command on the machine it names (the local one when
    /// it names none).
    /// </summary>
    class CustomCommandStopHandler : AsyncStopHandler
    {
        readonly ProjectContext4 _Session;
        readonly CommandLineAction _Command;

        public CustomCommandStopHandler(ProjectContext4 session, CommandLineAction command)
        {
            _Session = session;
            _Command = command;
        }

        public bool IsEnabled => true;

        public bool Execute(IConnection connection, bool flag)
        {
            var host = _Session.GetRemoteHost(_Command.RemoteHost, true);
            return host.Succeeds(_Command.Command, _Command.Arguments, _Command.WorkingDirectory, _Command.Environment, null, -1, VisualGDBExtensibility.CommandFlags.None);
        }
    }
}
