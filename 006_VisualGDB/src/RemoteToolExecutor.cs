/*
 * Runs commands on a remote target and collects their output for build tooling, behind one shared
 * interface with two implementations. LinuxTargetAccessor echoes each command and its live output
 * into a terminal control. It keeps the running session so Cancel can reach it, and parses
 * optional progress into events. BackgroundRunner runs the same calls silently through the
 * controller and sends lines to an optional handler. CompileCommandParser turns compile, archive
 * and link command lines into a BuildGraph. It matches each link or group input to the compile
 * command whose output it is, and adds only the commands no node consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using VisualGDBExtensibility;
using System.Collections;
using MeldeTia.Tools;

/// <summary>
/// Progress is meant as a fraction from 0 to 1; ReportProgress drops values outside that range.
/// </summary>
internal class ProgressInfo2
{
    public bool IsCompleted;
    public double Progress = 0;
}
/// <summary>
/// A default-constructed value has both flags false; only the static Default field sets both to
/// true.
/// </summary>
internal struct ProgressOptions
{
    public bool ShowProgress;
    public bool ShowErrors;

    static public ProgressOptions Default = new ProgressOptions
    {
        ShowProgress = true, ShowErrors = true
    };
}

/// <summary>
/// Every command call goes through the controller, and all user interface work goes through the
/// terminal control's Invoke and BeginInvoke.
/// </summary>
internal class LinuxTargetAccessor : IBuildSettingsAccess, IGuiDispatcher
{
    private TargetController controller;
    private TerminalEmulatorControl2 terminal;
    private EventHandler completedHandler;
    private Action<double?> progressChanged;
    /// <summary>
    /// Set only while CreateTask waits for an exit, and always under syncRoot, so Cancel sees
    /// either the running session or null.
    /// </summary>
    private ISession activeSession;
    public LinuxTargetAccessor(TargetController controller, TerminalEmulatorControl2 terminal, EventHandler completedHandler)
    {
        this.controller = controller; this.terminal = terminal; this.completedHandler = completedHandler;
    }
    /// <summary>
    /// Each step of the chain may be null, and then the property returns default(RemoteSession)
    /// instead of throwing.
    /// </summary>
    public RemoteSession Logger { get { return (controller?.Backend as IHostConnectionInfo)?.HostName?.Provider ?? default(RemoteSession); } }

    public string ReadSetting(string path)
    {
        return controller.DownloadText(path);
    }

    public void WriteSetting(string path, string text)
    {
        // The path is split into directory and file name for the upload, and a false result
        // becomes an exception. BackgroundRunner ignores the same result.
        if (!controller.UploadTextFile(PathHelper.GetDirectoryName(path), PathHelper.GetFileName(path), text))
            throw new Exception("Failed to upload " + path);
    }


    public int RunCommand(string command, string arguments, string directory = null)
    {
        return controller.ExecuteCommand(command, arguments, directory, null, null, -1, VisualGDBExtensibility.CommandFlags.None);
    }

    /// <summary>
    /// Handlers are combined without a lock. If another thread replaced the field between the read
    /// and CompareExchange, the loop retries with the new value, so no concurrent add or remove is
    /// lost.
    /// </summary>
    public event Action<double?> ProgressChanged
    {
        add
        {
            Action<double?> current, updated;
            do
            {
                current = progressChanged;
                updated = (Action<double?>)Delegate.Combine(current, value);
            } while (current != Interlocked.CompareExchange(ref progressChanged, updated, current));
        }
        remove
        {
            Action<double?> current, updated;
            do
            {
                current = progressChanged;
                updated = (Action<double?>)Delegate.Remove(current, value);
            } while (current != Interlocked.CompareExchange(ref progressChanged, updated, current));
        }
    }

    /// <summary>
    /// On completion it sends null to progress listeners first and then raises completedHandler.
    /// Otherwise it forwards only values in [0, 1], so 0.4 is reported while -1 or 1.5 is dropped
    /// silently.
    /// </summary>
    void ReportProgress(ProgressInfo2 info)
    {
        if (info.IsCompleted)
        {
            progressChanged?.Invoke(null);
            completedHandler?.Invoke(this, EventArgs.Empty);
        }
        else if (info.Progress >= 0 && info.Progress <= 1)
            progressChanged?.Invoke(info.Progress);
    }
    /// <summary>
    /// The assignment is queued onto the terminal's thread with BeginInvoke, so it runs after this
    /// setter returns rather than inline.
    /// </summary>
    bool TerminalEmulation
    {
        set
        {
            terminal.BeginInvoke(new ThreadStart(delegate { ((ITerminalOptions)this.terminal).z = value; }));
        }
    }

    public ProgressOptions Configuration
    {
        // Always returns default, so both ShowProgress and ShowErrors are false for this accessor.
        get { return default(ProgressOptions); }
    }
    private object syncRoot = new object();

    /// <summary>
    /// The command line is echoed to the terminal in colour first. The session is stored where
    /// Cancel can reach it, the method blocks until the capture reports an exit, and it returns the
    /// exit code with the collected text. The progressParser is applied to each received chunk.
    /// </summary>
    public CommandResult2 CreateTask(string command, string arguments, string directory, bool terminalEmulation = false, bool useSudo = false, IDescriptorFactory progressParser = null)
    {
        terminal.EnqueueOutput(TerminalEmulatorControl2.Colorize(command + " " + arguments + "\r\n", 3));
        TerminalEmulation = terminalEmulation;
        VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None;
        if (terminalEmulation)
            flags |= VisualGDBExtensibility.CommandFlags.EnableTerminalEmulation;
        if (useSudo)
            flags |= VisualGDBExtensibility.CommandFlags.UseSUDO;
        ISession session;
        int exitCode;
        // The capture subscribes to terminal events in its constructor, and disposing it detaches
        // them even when the command throws.
        using (var capture = new OutputCapture(terminal, terminalEmulation, this, progressParser))
        {
            session = controller.StartCapturedAction(capture, new ZalmeZa.Commands.CommandLineAction { Command = command, Arguments = arguments, WorkingDirectory = directory }, flags);
            using (session)
            {
                lock (syncRoot)
                {
                    activeSession = session;
                }
                // Blocks until PipeClosed sets the event; a session that never closes keeps this
                // call waiting.
                exitCode = capture.WaitForExit();
                lock (syncRoot)
                {
                    activeSession = null;
                }
                CommandResult2 result = default(CommandResult2);
                result.a = exitCode;
                result.d = capture.GetOutput();
                return result;
            }
        }
    }

    public void Remove(string text)
    {
        terminal.EnqueueOutput(text + "\r\n");
    }


    /// <summary>
    /// The cancelled flag is set before the session is touched, so a later Reset throws even if
    /// TryConnect fails. The empty catch also covers the case where no command is running and
    /// activeSession is null.
    /// </summary>
    internal void Cancel()
    {
        cancelled = true;
        try
        {
            lock (syncRoot)
            {
                activeSession.TryConnect();
            }
        }
        catch { }
    }

    /// <summary>
    /// Once set by Cancel it stays true for this object, so every later Reset call throws
    /// OperationCanceledException.
    /// </summary>
    bool cancelled;

    public delegate void StageCompletedHandler(bool completed);
    private StageCompletedHandler stageCompleted;

    /// <summary>
    /// Uses the same retrying CompareExchange pattern as ProgressChanged; SetEnabled raises it with
    /// its argument.
    /// </summary>
    public event StageCompletedHandler Exited
    {
        add
        {
            StageCompletedHandler current, updated;
            do
            {
                current = stageCompleted;
                updated = (StageCompletedHandler)Delegate.Combine(current, value);
            } while (current != Interlocked.CompareExchange(ref stageCompleted, updated, current));
        }
        remove
        {
            StageCompletedHandler current, updated;
            do
            {
                current = stageCompleted;
                updated = (StageCompletedHandler)Delegate.Remove(current, value);
            } while (current != Interlocked.CompareExchange(ref stageCompleted, updated, current));
        }
    }

    public void SetEnabled(bool enabled)
    {
        if (stageCompleted != null)
            stageCompleted(enabled);
    }

    /// <summary>
    /// Receives a session's pipe callbacks on behalf of CreateTask. It mirrors text into the
    /// terminal and forwards keystrokes typed in the terminal to the session. Output is buffered
    /// per source until GetOutput is called.
    /// </summary>
    private class OutputCapture : IPipeEventListener, IDisposable
    {
        TerminalEmulatorControl2 terminal;
        ISession session;
        int exitCode;
        bool terminalEmulation;
        LinuxTargetAccessor owner;
        IDescriptorFactory progressParser;

        StringBuilder secondaryOutput = new StringBuilder(), mainOutput = new StringBuilder();
        object outputLock = new object();
        /// <summary>
        /// Starts unset; PipeClosed sets it and WaitForExit blocks on it.
        /// </summary>
        ManualResetEvent exited = new ManualResetEvent(false);
        public OutputCapture(TerminalEmulatorControl2 terminal, bool terminalEmulation, LinuxTargetAccessor owner, IDescriptorFactory progressParser)
        {
            this.terminal = terminal; this.terminalEmulation = terminalEmulation; this.owner = owner; this.progressParser = progressParser;
            this.terminal.DataSent += OnDataSent;
            this.terminal.Resize += OnResize;
        }
        /// <summary>
        /// Sends the terminal's screen size to the remote channel. This happens only with terminal
        /// emulation and only when the session is a CommandPipe whose Channel is an
        /// SshCommandChannel. Any failure is swallowed.
        /// </summary>
        void OnResize(object sender, EventArgs e)
        {
            if (!terminalEmulation)
                return;

            try
            {
                if (session is ConnectedTarget.CommandPipe && terminalEmulation)
                {
                    var channel = (session as ConnectedTarget.CommandPipe).Channel as SshCommandChannel;
                    var size = ((ITerminalOptions)this.terminal).ScreenSize;
                    channel.ResizeWindow(size.Width, size.Height, 0, 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// After the session is stored, a resize is queued on the terminal's thread so the remote
        /// side receives the starting window size.
        /// </summary>
        public void PipeCreated(ISession session)
        {
            this.session = session;
            try
            {
                if (terminalEmulation)
                    terminal.BeginInvoke(new EventHandler(OnResize), new object[] { terminal, EventArgs.Empty });
            }
            catch { }
        }

        public void TextReceived(string text, ReceiveSource source)
        {
            // Read into a local because Dispose may set the field to null from another thread
            // between the check and the call.
            TerminalEmulatorControl2 currentTerminal = terminal;
            if (currentTerminal != null)
            {
                // Without emulation a bare "\n" is widened to "\r\n" so each line starts at column
                // 0, for example "a\nb" becomes "a\r\nb".
                if (!terminalEmulation)
                    currentTerminal.EnqueueOutput(text.Replace("\n", "\r\n"));
                else
                    currentTerminal.EnqueueOutput(text);
            }
            if (progressParser != null && owner != null)
            {
                var progress = progressParser.Create(text);
                if (progress != null)
                    owner.ReportProgress(progress);
            }
            lock (outputLock)
            {
                // Source 0 goes to mainOutput and every other source goes to secondaryOutput.
                if (source == 0)
                    mainOutput.Append(text);
                else
                    secondaryOutput.Append(text);
            }
        }

        public void PipeClosed(int? code)
        {
            // A missing exit code is recorded as -1.
            if (code.HasValue)
                exitCode = code.Value;
            else
                exitCode = -1;
            this.exited.Set();
        }

        public int WaitForExit()
        {
            this.exited.WaitOne();
            return exitCode;
        }

        /// <summary>
        /// Returns whichever buffer is non-empty. When both hold text, the secondary buffer comes
        /// first, separated by a space, so "warn" and "ok" give "warn ok".
        /// </summary>
        public string GetOutput()
        {
            lock (outputLock)
            {
                if (secondaryOutput.Length == 0)
                    return mainOutput.ToString();
                if (mainOutput.Length == 0)
                    return secondaryOutput.ToString();
                return secondaryOutput.ToString() + " " + mainOutput.ToString();
            }
        }

        public void Dispose()
        {
            terminal.DataSent -= OnDataSent;
            terminal.Resize -= OnResize;
            // Cleared so that TextReceived stops writing to the terminal after disposal.
            terminal = null;
        }

        /// <summary>
        /// The typed bytes are decoded as UTF-8 and passed to the session's Configure. The session
        /// field stays null until PipeCreated runs.
        /// </summary>
        void OnDataSent(object sender, byte[] data, TerminalEmulatorControl2.DataEventArgs args)
        {
            session.Configure(Encoding.UTF8.GetString(data));
        }
    }

    public void QueueGUIAction(Action action)
    {
        terminal.BeginInvoke(action);
    }

    public _Result InvokeGUIAction<_Result>(ValueFactory<_Result> factory)
    {
        return (_Result)terminal.Invoke(factory);
    }

    public void Reset()
    {
        if (cancelled)
            throw new OperationCanceledException();
    }
}

/// <summary>
/// Same operations as LinuxTargetAccessor but without a terminal. Output goes to the optional line
/// handler, and GUI callbacks run inline unless useGuiThread is set.
/// </summary>
internal class BackgroundRunner : IBuildSettingsAccess, IGuiDispatcher
{
    private TargetController controller;
    private OutputLineHandler2 outputHandler;
    private bool useGuiThread;

    private readonly ProgressOptions options;

    public ProgressOptions Configuration { get { return this.options; } }
    public RemoteSession Logger { get { return (controller?.Backend as IHostConnectionInfo)?.HostName?.Provider ?? default(RemoteSession); } }

    public BackgroundRunner(TargetController controller, OutputLineHandler2 outputHandler, ProgressOptions options, bool useGuiThread = false)
    {
        this.controller = controller; this.outputHandler = outputHandler; this.useGuiThread = useGuiThread;
        this.options = options;
    }
    public string ReadSetting(string path)
    {
        return controller.DownloadText(path);
    }

    public void WriteSetting(string path, string text)
    {
        // The upload's result is not checked, so a failed write raises no error here.
        controller.UploadTextFile(PathHelper.GetDirectoryName(path), PathHelper.GetFileName(path), text);
    }

    public int RunCommand(string command, string arguments, string directory = null)
    {
        return controller.ExecuteCommand(command, arguments, directory, null, null, -1, VisualGDBExtensibility.CommandFlags.None);
    }
    /// <summary>
    /// The progressParser is accepted but not used. The captured lines are joined with "\n", and a
    /// null result becomes "".
    /// </summary>
    public CommandResult2 CreateTask(string command, string arguments, string directory = null, bool terminalEmulation = false, bool useSudo = false, IDescriptorFactory progressParser = null)
    {
        VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None;
        if (terminalEmulation)
            flags |= VisualGDBExtensibility.CommandFlags.EnableTerminalEmulation;
        if (useSudo)
            flags |= VisualGDBExtensibility.CommandFlags.UseSUDO;
        int exitCode;
        var result = this.controller.ExecuteCapture(out exitCode, command, arguments, directory, null, -1, false, flags, outputHandler);
        CommandResult2 commandResult = default(CommandResult2);
        commandResult.a = exitCode;
        commandResult.d = result == null ? "" : string.Join("\n", result.ToArray());
        return commandResult;
    }
    public void Remove(string text)
    {
        this.outputHandler?.Invoke(text, VisualGDB.Backend.OutputLineType.Raw);
    }

    public void SetEnabled(bool enabled)
    {
    }

    /// <summary>
    /// With useGuiThread the action is posted through HostHelpers.TryBeginInvoke and may run later;
    /// otherwise it runs synchronously on the caller's thread.
    /// </summary>
    public void QueueGUIAction(Action action)
    {
        if (useGuiThread)
            HostHelpers.TryBeginInvoke(action, false);
        else
            action();
    }

    public _Result InvokeGUIAction<_Result>(ValueFactory<_Result> factory)
    {
        if (useGuiThread)
            return HostHelpers.InvokeWithResult<_Result>(() => factory());
        else
            return factory();
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Log lines are written without their type, and the title is logged as "title...". The action
    /// then runs synchronously with a runner that sends GUI calls to the GUI thread. The default
    /// options are new ProgressOptions(), with both flags false, not ProgressOptions.Default.
    /// </summary>
    public static _ResultType RunScoped<_ResultType>(TargetController controller, Func<IBuildSettingsAccess, _ResultType> action, string title = null, IScopedLog log = null, ProgressOptions options = new ProgressOptions())
    {
        OutputLineHandler2 handler = null;
        if (log != null)
            handler = new OutputLineHandler2((line, type) => log.Write(line));
        if (title != null)
            log?.Write(title + "...");
        BackgroundRunner runner = new BackgroundRunner(controller, handler, options, useGuiThread: true);
        return action.Invoke(runner);
    }
}

/// <summary>
/// Holds compile commands until a group or link entry consumes their outputs. CopyEntriesTo then
/// adds only the commands still unconsumed to the graph.
/// </summary>
internal abstract class CompileCommandParser
{
    /// <summary>
    /// Keyed by output file; a later command with the same output replaces the earlier mapping.
    /// </summary>
    private Dictionary<ChildItemNode, BuildGraph.BuildCommand> commandsByOutput = new Dictionary<ChildItemNode, BuildGraph.BuildCommand>();

    private HashSet<BuildGraph.BuildCommand> pendingCommands = new HashSet<BuildGraph.BuildCommand>();

    /// <summary>
    /// When true, link and output entries are kept even when none of their inputs matched a known
    /// command.
    /// </summary>
    protected bool keepUnmatched;

    /// <summary>
    /// These flags take the following argument as their value, so in "-I inc" the word "inc" is not
    /// treated as an input file.
    /// </summary>
    public static bool IsFlagWithValue(string flag)
    {
        if (flag == "-I" || flag == "-D" || flag == "-MF" || flag == "-include" || flag == "-isystem" || flag == "-T") { return true; }

        return false;
    }

    /// <summary>
    /// Returns a node only for group, output or link entries that were added to the graph. Object
    /// and library entries register a command and return null, and so do invalid lines and
    /// EntryKind.None.
    /// </summary>
    protected BuildGraph.BuildNode ParseEntry(EntryKind kind, @ResponseFile.CommandLine commandLine, BuildGraph graph, DebugContext context)
    {
        if (!commandLine.IsValid) { return null; }
        if (kind == EntryKind.Object || kind == EntryKind.Library)
        {
            // Input and output start as null and are filled from the arguments. The command lines
            // are resolved against variantsById.
            var command = new BuildGraph.BuildCommand((ChildItemNode)null, (ChildItemNode)null, commandLine.ResolveCommands(variantsById));
            FindInputAndOutput(command, commandLine, context);
            // A command is kept only when both an input and an output were found.
            if (command.Input != null && command.Output != null) { (this.commandsByOutput)[command.Output] = command; this.pendingCommands.Add(command); }
        }
        else if (kind == EntryKind.Group)
        {
            string[] arguments = commandLine.Arguments.ToArray();
            if (arguments.Length >= 2)
            {
                // arguments[1] is the output, and inputs are read from the same position onward.
                // For {"tool","out","a.o","b.o"}, "out" is the output and a.o and b.o become
                // inputs if commands produced them.
                var node = new BuildGraph.BuildNode { Arguments = arguments, IsVisited = true, Output = context.GetChild(arguments[1]) };
                foreach (string argument in arguments.Skip(1))
                {
                    var input = new BuildGraph.BuildInput { Input = context.GetChild(argument) };
                    if (commandsByOutput.TryGetValue(input.Input, out input.Rule)) { node.Inputs.Add(input); }
                }
                // Needs an output and at least one matched input. The consumed commands leave
                // pendingCommands so CopyEntriesTo does not add them again.
                if (node.Output != null && node.Inputs.Count > 0) { graph.Nodes[node.Output] = node; foreach (var nodeInput in node.Inputs) { if (nodeInput.Rule != null) { this.pendingCommands.Remove(nodeInput.Rule); } } return node; }
            }
        }
        else if (kind == EntryKind.Output || kind == EntryKind.Link)
        {
            string[] arguments = commandLine.Arguments.ToArray();
            var node = new BuildGraph.BuildNode { Arguments = arguments };
            for (int k = 0; k < arguments.Length; k++)
            {
                // "-o" takes the next argument as output, and the assignment also advances k past
                // it. In "gcc -o app main.o", app is the output and main.o is an input if a
                // command produced it.
                if (arguments[k] == "-o" && k < arguments.Length - 1)
                {
                    node.Output = context.GetChild(arguments[k = k + 1]);
                }
                else if (!arguments[k].StartsWith("-"))
                {
                    // Any argument not starting with "-" is looked up, but only one matching a
                    // registered command's output becomes an input.
                    var input = new BuildGraph.BuildInput { Input = context.GetChild(arguments[k]) };
                    if (commandsByOutput.TryGetValue(input.Input, out input.Rule)) { node.Inputs.Add(input); }
                }
            }
            // An output is required; with keepUnmatched set, the node is added even with no
            // matched input.
            if (node.Output != null && (node.Inputs.Count > 0 || keepUnmatched)) { graph.Nodes[node.Output] = node; foreach (var nodeInput in node.Inputs) { if (nodeInput.Rule != null) { this.pendingCommands.Remove(nodeInput.Rule); } } return node; }
        }
        return null;
    }

    /// <summary>
    /// Makes up to two passes, with EnumerateArguments given true and then false. The second pass
    /// runs only when the first leaves input or output null, and values from the first pass persist
    /// unless overwritten.
    /// </summary>
    private void FindInputAndOutput(BuildGraph.BuildCommand command, @ResponseFile.CommandLine commandLine, DebugContext context)
    {
        for (int t = 0; t < 2; t++)
        {
            IEnumerable<string> arguments = commandLine.EnumerateArguments(t == 0);
            string previous = null;
            foreach (string argument in arguments)
            {
                // Arguments after ">" are ignored.
                if (argument == ">") { break; }
                // The last plain argument wins as input. In "gcc -c -I inc foo.c -o foo.o", "gcc"
                // is replaced by foo.c, "inc" is skipped after -I, and foo.o becomes the output.
                if (previous == "-o") { command.Output = context.GetChild(argument); } else if (!argument.StartsWith("-")) { if (previous == null || !CompileCommandParser.IsFlagWithValue(previous)) { command.Input = context.GetChild(argument); } }
                previous = argument;
            }
            if (command.Input != null && command.Output != null) { break; }
        }
    }

    protected void CopyEntriesTo(BuildGraph graph)
    {
        graph.Commands.AddRange(this.pendingCommands);
    }

    /// <summary>
    /// Passed to ResolveCommands for each object or library entry; derived parsers can fill it.
    /// </summary>
    protected Dictionary<int, BuildGraph.CommandArgumentSet> variantsById = new Dictionary<int, BuildGraph.CommandArgumentSet>();

    protected CompileCommandParser()
    {
    }

    protected enum EntryKind
    {
        None = 0,
        Object = 1,
        Library = 2,
        Group = 3,
        Output = 4,
        Link = 5
    }
}
