/*
 * Runs one embedded debugging session around a GDB stub. It starts the stub for a configured debug
 * method, exposes the stub's output as a console, and sends GDB commands through it, asking the
 * user to retry, ignore or abort when a connection command fails. The expected order is: the
 * constructor builds the remote context, LaunchGdbServer starts the stub and waits for it,
 * ConnectToStub attaches GDB through a SimpleGdbSession and may start instruction tracing, and
 * StartDebugging then runs or resumes the target. Stub code drives the nested SimpleGdbSession and
 * can ask it for a temporary initial breakpoint, which is deleted on the first stop. A .progstat
 * file next to the target records its timestamp and size, so IsUpToDate can tell whether the file
 * changed since RecordBuildStamp last ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDBProjectHelpers;

internal partial class GdbDebugSession : IDisposable
{
    /// <summary>
    /// Holds the stored CheckInterfaceDrivers stamp, which LaunchGdbServer compares and updates
    /// after the interface driver check.
    /// </summary>
    ISettingsObjectWithDriverCheckSetting driverSettings;
    public ProjectContext4 project;
    public readonly LoadedBSP.ConfiguredMCU mcu;
    public readonly Dictionary<string, string> variables;
    public readonly RemoteContext remoteContext;
    public EmbeddedDebugMode DebugMode;
    public bool SkipStartup;
    /// <summary>
    /// Temporary breakpoint requested through RequestInitialBreakpoint. It is cleared either by
    /// RemoveBreakpointWhenStarting on the first stop or by StartDebugging when the target runs out
    /// of hardware breakpoints.
    /// </summary>
    private DebuggerSession.BreakpointManager.Breakpoint2 autoHardwareBreakPoint;
    /// <summary>
    /// Assigned only by AddAutomaticHardwareBreakpoint, so it is null unless an initial breakpoint
    /// was requested. StartDebugging uses it only while autoHardwareBreakPoint is set.
    /// </summary>
    private DebuggerSession gdb;
    private readonly IAdvancedProjectDebugService advancedProjectDebugService;
    /// <summary>
    /// Optional text that replaces $(COMPUTERNAME) in commands; when it is null the macro is left
    /// for the command transformer.
    /// </summary>
    private string myAddress;
    /// <summary>
    /// Entry-point function name taken from the debug method. IgnoreExceptionWhileWaiting clears it
    /// after the first stop inside that function.
    /// </summary>
    private string mainStopFuncName;

    public GdbDebugSession(ProjectContext4 project, ISettingsObjectWithDriverCheckSetting driverSettings, LoadedBSP.ConfiguredMCU mcu, Dictionary<string, string> variables, ConfiguredDebugMethod method, string customAddr = null)
    {
        this.project = project;
        this.driverSettings = driverSettings;
        this.mcu = mcu;
        this.variables = variables;
        remoteContext = new RemoteContext(variables, this.mcu, method, this, project);
        // Null when the project backend does not implement IAdvancedDebugHost.
        advancedProjectDebugService = project.GetBackendAs<IAdvancedDebugHost>()?.GetDebugService(this);
        myAddress = customAddr;
    }

    BSPEngine.IGDBStubInstance gdbStub;
    public BSPEngine.IGDBStubInstance StubInstance { get { return gdbStub; } private set { gdbStub = value; } }

    DebugStartContext debugStartConfig;
    internal DebugStartContext StartContext { get => debugStartConfig; private set => debugStartConfig = value; }

    public LaunchResult LaunchGdbServer(ConfiguredDebugMethod method)
    {
        Logger.Log3.WriteLine("Launching gdbserver...");

        // The stored timestamp goes into the check state. The check may replace it, and settings
        // are saved only when the value actually changed.
        var checkState = new DebugStateHelper.DriverCheckState { Timestamp = driverSettings.CheckInterfaceDrivers };
        var resolvedDevices = DebugStateHelper.CheckAndFixResolvedInterfaceDevices(method, checkState, true);
        if (checkState.Timestamp != driverSettings.CheckInterfaceDrivers)
        {
            driverSettings.CheckInterfaceDrivers = checkState.Timestamp;
            project.ProjectSettings2.SaveOrThrow();
        }

        var config = method.LoadConfigurationObject(method.Context.Configuration);
        // Legacy configurations stored as a plain string dictionary are offered to the controller
        // for conversion. If the controller returns null, the dictionary is kept as it is.
        if (config is Dictionary<string, string>)
            config = method.Controller.TryConvertLegacyConfiguration(new DebugMethodHost(mcu, null, null, null), method.Directory, config as Dictionary<string, string>) ?? config;

        var startContext = new DebugStartContext() { Configuration = config, Method = method, ResolvedDevices = resolvedDevices, RemoteContext = remoteContext?.RemoteContext };
        // StartContext is stored before the stub starts, so it is set even when StartGDBStub
        // returns null.
        StartContext = startContext;
        var stub = method.Controller.StartGDBStub(remoteContext, startContext);
        StubInstance = stub;

        // A null stub, or a stub without a tool, gives a null LaunchResult. StubInstance may still
        // be non-null in that case.
        if (stub?.Tool == null)
            return null;

        var tool = stub.Tool as ITerminalSession;
        // Tools that are not terminal sessions are wrapped so the console manager can attach
        // listeners to them.
        if (tool == null)
            tool = new GdbStubToolAdapter(stub.Tool);

        // Terminating the server on exit is always requested; the timing and the success regex
        // come from the method definition.
        var settings = new CommonGDBServerSettings()
        {
            StartTimeout = method.Method.GDBServerDelay,
            SendCtrlCToGDBServer = method.Method.SendCtrlCToGDBServer,
            TerminateGDBServerOnExit = true,
            SuccessfullyStartedRegex = method.Method.SuccessfullyStartedRegex,
        };

        var res = new LaunchResult(null)
        {
            tool = tool,
            settings = settings,
            classifier = stub.OutputClassifier
        };

        project.Consoles.RegisterConsole(ConsoleManager.ConsoleType.GdbServer, ConsoleManager.MessageSource.GdbStub, res.tool, res.classifier);
        // Registers the console first, so stub output is visible while the code blocks here until
        // the stub starts.
        WaitForStubStart(stub, res, true);
        return res;
    }

    public bool IsUpToDate()
    {
        try
        {
            // The stamp file sits beside the target with its extension swapped; for example fw.elf
            // becomes fw.progstat. Line one holds the last write time and line two the size in
            // bytes.
            string info = Path.ChangeExtension(project.BuildInfo.TargetPath, ".progstat");
            if (File.Exists(info))
            {
                string[] timeSizePair = File.ReadAllLines(info);
                FileInfo fi = new FileInfo(project.BuildInfo.TargetPath);

                // Both strings must match RecordBuildStamp's output exactly. DateTime.ToString
                // uses the current culture, so a culture change makes the target look out of date.
                if (timeSizePair.Length >= 2 && timeSizePair[0] == fi.LastWriteTime.ToString() && timeSizePair[1] == fi.Length.ToString())
                    return true;
            }
        }
        catch { }

        return false;
    }

    public void RecordBuildStamp()
    {
        try
        {
            FileInfo fi = new FileInfo(project.BuildInfo.TargetPath);
            var lines = new string[] { fi.LastWriteTime.ToString(), fi.Length.ToString() };
            // Overwrites the previous stamp. Failures are swallowed, which leaves the old stamp or
            // no stamp at all.
            File.WriteAllLines(Path.ChangeExtension(project.BuildInfo.TargetPath, ".progstat"), lines);
        }
        catch { }
    }

    /// <summary>
    /// Set when the user picks Ignore in the stub error dialog. StartDebugging then falls back to
    /// continuing instead of throwing when the start fails.
    /// </summary>
    public bool IgnoreStubErrors { get; private set; }

    public static void WaitForStubStart(BSPEngine.IGDBStubInstance stub, LaunchResult res, bool waitSynchronously = true)
    {
        if (stub == null)
            return;
        bool success = true;

        var ctx = new OperationWaitContext() { Text = "Waiting for GDB stub to start" };
        // finishedEvent also serves as the cancel signal. Cancel and abort handlers set it, and it
        // is passed to WaitForToolToStart, so a set event afterwards means the wait was cancelled.
        var finishedEvent = new ManualResetEvent(false);
        ctx.CancelHandler = () => finishedEvent.Set();
        ctx.Operation = () => success = stub.WaitForToolToStart(finishedEvent);

        IGdbSessionHost host = HostHelpers.DefaultContext.ProjectRegistry;
        // The toolchain's progress operation is tried first. With no host or toolchain, or a
        // result other than true, the wait runs either on this thread or in a build task whose
        // abort sets the event.
        if (host?.ActiveToolchain?.RunIndefiniteProgressOp(ctx) != true)
        {
            if (waitSynchronously)
                success = stub.WaitForToolToStart(finishedEvent);
            else
                success = HostHelpers.DefaultContext.ExecuteSafe<bool>(delegate (IBuildTask t)
                {
                    t.Aborted += () => finishedEvent.Set();
                    return stub.WaitForToolToStart(finishedEvent);
                }, "Waiting for debug method to start", 1000, new string[] { "Starting debug method" });
        }

        // Falls back to GdbDebugSession2.WaitForServerStart only when the start failed and was not
        // cancelled.
        if (!success && !finishedEvent.WaitOne(0))
            GdbDebugSession2.WaitForServerStart(res);
    }

    public MiResponse ExecuteCommand(DebuggerSession gdb, LaunchResult launch, string command, IBuildTask task, bool allowNoResponse = false)
    {
        // The replacement happens before expansion, so the transformer never sees $(COMPUTERNAME)
        // when an address was given.
        if (myAddress != null)
            command = command.Replace("$(COMPUTERNAME)", myAddress);
        command = project.CommandTransformer.Expand(command);

        // Stepping and continue commands go through a hidden step. This method returns null once
        // the target has stopped again, not the MI response.
        if (command.StartsWith("-exec-next") || command.StartsWith("-exec-step") || command.StartsWith("-exec-continue"))
        {
            using (var finished = gdb.BeginHiddenStep())
            {
                gdb.ResumeTarget(command, !command.StartsWith("-exec-continue"), out string error);

                // With a task, it polls every 500 ms and throws OperationCanceledException on
                // abort. Without a task, a cancellable progress window appears only when the stop
                // takes longer than 500 ms.
                if (task != null)
                {
                    while (!finished.WaitOne(500, false))
                    {
                        if (task.IsAborted)
                            throw new OperationCanceledException();
                    }
                }
                else if (!finished.WaitOne(500, false))
                {
                    using (var ctx = new OperationWaitContext() { Text = "Waiting for initial step", Title = "Waiting for initial step", IsCancellable = true, Operation = () => finished.WaitOne() })
                        HostHelpers.ShowOperationProgress(ctx);
                }
                return null;
            }
        }

        // Connection commands with a launch get a temporary timeout callback. If the stub tool is
        // no longer running, the decision is None; otherwise the command is aborted. The callback
        // is removed in the finally block. Without a launch, the command runs as a plain user
        // command.
        if (command.StartsWith("target ") || command.StartsWith("-target-select "))
        {
            if (launch != null)
            {
                try
                {
                    gdb.TimeoutCallback = delegate (GdbSession.TimeoutEventArgs ctx) { ctx.Decision = (launch?.tool?.IsRunning == false) ? GDBController.GDBTimeoutDecision.None : GDBController.GDBTimeoutDecision.AbortCommand; };
                    return RunDebuggerCommandWithInfo(gdb, launch, command, allowNoResponse);
                }
                finally
                {
                    gdb.TimeoutCallback = null;
                }
            }
        }

        return gdb.ExecuteUserCommand(command);
    }

    private MiResponse RunDebuggerCommandWithInfo(DebuggerSession gdb, LaunchResult launch, string command, bool allowNoResponse = false)
    {
        // Used as a lazy detail provider, so the full stub log is read only when the user asks for
        // it.
        string GetAllStubMessages() => launch.tool.AllText;

        // Loops until success, Ignore, a default dialog result, or cancellation. Retry sends the
        // same command again.
        while (true)
        {
            MiResponse ret;
            // With allowNoResponse the command is sent through TryResumeTarget. ret may then be
            // null, and the stub error text is discarded.
            if (allowNoResponse)
                gdb.TryResumeTarget(command, false, out string stubError, out ret);
            else
                ret = gdb.ExecuteUserCommand(command);

            // Success means a response whose raw output exists and does not start with ^error.
            // When a stub tool exists, a null response or null output counts as a failure.
            if (launch?.tool == null || (ret != null && ret.RawOutput?.StartsWith("^error") == false))
                return ret;

            // Asks the stub for a specific error message first, and uses the generic text only
            // when there is none.
            var allMessages = StubInstance.TryGetMeaningfulErrorMessageFromStubOutput();

            if (allMessages == null)
                allMessages = "Failed to connect to the debug stub. Please click \"view gdb stub log\" to see the detailed gdb stub output.";

            // Checked before the dialog, so a dead GDB raises GdbExitedException instead of
            // prompting the user.
            if (gdb.HasGdbExited)
                throw new DebugSession.GdbExitedException();

            var dr = HostHelpers.InvokeWithResult<DialogResult>(delegate
            {
                AdvancedMessageBox box = new AdvancedMessageBox(allMessages, "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Error, null, new AdvancedMessageBox.ButtonDescription[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore });
                box.SetDetailProvider("view gdb stub log", GetAllStubMessages);
                HostHelpers.ShowWindowDialog(box);

                // Closing the dialog without pressing a button maps to Cancel, which aborts like
                // Abort does.
                return box.PressedButtonResult as DialogResult? ?? DialogResult.Cancel;
            });

            switch (dr)
            {
                case DialogResult.Cancel:
                case DialogResult.Abort:
                    throw new OperationCanceledException();

                case DialogResult.Retry:
                    // Reconnects only when the tool has stopped and supports IExtendedTerminal;
                    // otherwise Retry just sends the command again.
                    if (!launch.tool.IsRunning)
                        if (launch.tool is IExtendedTerminal terminal)
                        {
                            terminal.Reconnect();
                            WaitForStubStart(StubInstance, launch, true);
                        }
                    break;

                case DialogResult.Ignore:
                    // Returns the failed response and remembers the choice for StartDebugging.
                    IgnoreStubErrors = true;
                    return ret;

                default:
                    return ret;
            }
        }
    }

    public void Dispose()
    {
        // A tracer failure is only logged, so the stub and remote context are still disposed
        // afterwards.
        try
        {
            InstructionTracer?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Log3.ReportException(ex, "failed to stop instruction tracer");
        }
        InstructionTracer = null;

        StubInstance?.Dispose();
        StubInstance = null;

        remoteContext?.Dispose();
    }

    public ILoadProgressReporter CreateProgressReporter(string header, string[] tasks, DebuggerSession attachedSession = null)
    {
        ILoadProgressReporter reporter;

        // Reporter sources are tried in order: the project's active build task, then the
        // toolchain's scoped reporter, then the bulk progress adapter. If all three give nothing,
        // this throws.
        IBuildTask buildTask = project?.ActiveBuildTask;
        if (buildTask != null)
            reporter = new LoadProgressReporter2(buildTask);
        else
            reporter = HostHelpers.DefaultContext.ProjectRegistry?.ActiveToolchain?.CreateScopedProgressReporter(header, tasks);

        if (reporter == null)
            reporter = LoadProgressReporter2.Create((HostHelpers.DefaultContext as IBulkProgressHost)?.GetBulkOperationProgressAdapter(tasks));

        if (reporter == null)
            throw new Exception("Cannot create a scoped progress reporter outside the gdb session start context");

        // Copies every raw GDB output line into the reporter's log while the session is attached.
        LogEntryHandler outputHandler = (sender, state, kind, line, data, time) => reporter.AppendLogLine(line);

        if (attachedSession != null)
        {
            attachedSession.RawOutputReceived += outputHandler;
            // On abort, GDB is put back into MI mode and execution resumes. Disposing the reporter
            // removes the output subscription.
            reporter.Aborted += delegate { attachedSession.EnterMIModeIfNeeded(); attachedSession.ResumeExecution(); };
            reporter.Disposed += delegate { attachedSession.RawOutputReceived -= outputHandler; };
        }

        return reporter;
    }

    public IAdvancedProjectDebugService AdvancedDebugService
    {
        get { return advancedProjectDebugService; }
    }

    InstructionTraceSession instructionTracer;
    public InstructionTraceSession InstructionTracer { get { return instructionTracer; } private set { instructionTracer = value; } }

    void AddAutomaticHardwareBreakpoint(DebuggerSession gdb, string mainBreakpoint)
    {
        this.gdb = gdb;
        // The expression is expanded with the session variables first. If creation fails, the
        // error is ignored and no stop handler is attached.
        autoHardwareBreakPoint = this.gdb.Options.TryCreateBreakpoint(VariableHelper.ExpandVariables(mainBreakpoint, variables), out string error, true);
        if (autoHardwareBreakPoint != null)
            this.gdb.AfterStop += RemoveBreakpointWhenStarting;
    }

    private void RemoveBreakpointWhenStarting(GdbSession sender, StopEvent stopEvent)
    {
        // The atomic swap lets the handler take the breakpoint at most once.
        var breakpoint = Interlocked.Exchange(ref autoHardwareBreakPoint, null);

        if (breakpoint != null)
        {
            // Passed to the frame's Begin, and the resulting scope stays open until the deletion
            // finishes.
            bool hitThisBreakpoint = stopEvent.StopReason == GDBController.KnownStopReason.Breakpoint && stopEvent.Index == breakpoint.Number;
            var scope = stopEvent.Frame.Begin(hitThisBreakpoint);
            // The deletion runs on a new thread, so the stop handler returns without waiting for
            // the GDB command to finish.
            new System.Threading.Thread(() =>
            {
                gdb.Options.DeleteBreakpoint(breakpoint);
                scope.Dispose();
            }).Start();
        }

        // Unsubscribes after the first stop, whether or not that stop hit the breakpoint.
        gdb.AfterStop -= RemoveBreakpointWhenStarting;
    }

    public ISimpleGDBSession CreateSimpleSession(DebuggerSession gdb, LaunchResult launch)
    {
        return new SimpleGdbSession(gdb, launch, this);
    }

    public bool ConnectToStub(DebuggerSession gdb, LaunchResult launch, ProjectContext4 context, EmbeddedSoftwareTracingSettings traceSettings = null)
    {
        if (StubInstance == null)
            return false;
        // The stub gets its own SimpleGdbSession, so its commands pass through ExecuteCommand.
        StubInstance.ConnectGDBToStub(remoteContext, CreateSimpleSession(gdb, launch));

        if (gdb.CurrentFrameFunction == "DravidorWaitForDebugger")
            gdb.SetGdbVariableInt("DravidorDebuggerAttached", 1);

        var fullElf = context.CommandTransformer.Expand("$(TargetPath)");

        if (traceSettings != null && traceSettings.TraceWhileDebugging)
        {
            Logger.Log3.WriteLine("Embedded tracing is enabled. Starting tracing client.");
            // Only stubs implementing IGDBStubInstance3 can supply a tracer. When none is
            // available this is logged and debugging goes on without tracing.
            IInstructionTracer t = (StubInstance as IGDBStubInstance3)?.TryCreateInstructionTracer();

            if (t != null)
            {
                // Logs each traced line, marked >>> when outgoing and <<< when incoming.
                if (t is IInstructionTracer2 t2)
                    t2.LineTransferred += (line, outgoing) => Logger.Log3.WriteLine((outgoing ? ">>>" : "<<<") + line);

                InstructionTracer = new InstructionTraceSession(fullElf, gdb, t, traceSettings.Expand(context.CommandTransformer), context.GdbPath);
            }
            else
                Logger.Log3.WriteLine("Embedded tracing client could not be created.");
        }

        return true;
    }

    internal void StartDebugging(DebuggerSession gdb, ConfiguredDebugMethod cfg, bool runInBackground, bool asyncAttach)
    {
        string error;

        // An override replaces the whole normal start. It is expanded with the variables and
        // method parameters, and an empty result means a plain continue. Tracing and entry-point
        // handling are skipped on this path.
        if (cfg.Method.StartCommandOverride != null)
        {
            var start = VariableHelper.ExpandVariables(cfg.Method.StartCommandOverride, variables, cfg.Parameters);
            if (!string.IsNullOrEmpty(start))
            {
                gdb.ExecuteUserCommand(start);
                return;
            }
            gdb.ContinueExecution(null);
            return;
        }

        // Tracing starts before the target is resumed, so it covers startup.
        InstructionTracer?.StartTracing();

        if (!string.IsNullOrEmpty(cfg.Method.EntryPointBreakFunction))
        {
            mainStopFuncName = cfg.Method.EntryPointBreakFunction;
            // The handler stays subscribed, but it acts only until mainStopFuncName is cleared.
            gdb.BeforeStop += IgnoreExceptionWhileWaiting;
        }

        bool res;

        if (cfg.Method.UseContinueToStart)
        {
            // Background, attach and skip-startup modes simply continue and do not check a result.
            if (runInBackground || DebugMode == EmbeddedDebugMode.Attach || SkipStartup)
            {
                gdb.ContinueExecution(null);
                return;
            }

            if (asyncAttach)
            {
                gdb.InterruptAndContinueAsynchronously();
                return;
            }

            res = gdb.ResumeContinue(out error);

            // A hardware breakpoint error is recovered once: the automatic initial breakpoint is
            // deleted, the user is warned, and the start is treated as a success.
            if (!res && error != null && error.Contains("hardware breakpoint") && autoHardwareBreakPoint != null)
            {
                this.gdb.Options.DeleteBreakpoint(autoHardwareBreakPoint);
                autoHardwareBreakPoint = null;
                MessageDialogs.ShowWarning("Too many hardware breakpoints detected. VisualKernel has removed the initial breakpoint to free some of them. You can try to resume debugging now. If this does not help, disable some breakpoints and try again.");
                res = true;
            }
        }
        else
            res = gdb.Run(out error);

        if (!res)
        {
            // After Ignore was chosen in the stub error dialog, a failed start falls back to
            // continuing.
            if (IgnoreStubErrors)
            {
                gdb.ContinueExecution(null);
                return;
            }

            if (gdb.HasGdbExited)
                throw new DebugSession.GdbExitedException();

            throw new Exception("Cannot start debugging: " + error);
        }
    }

    private void IgnoreExceptionWhileWaiting(GdbSession sender, StopEvent stopEvent)
    {
        // Reads frame.func from the raw MI stop record; a missing field gives null.
        var whileWaiting = stopEvent.Origin?.GetResult("frame.func")?.AsString();

        if (whileWaiting == mainStopFuncName)
        {
            // A stop in the expected function is reported as an entry-point stop. The name is then
            // cleared, so later stops there keep their real reason.
            stopEvent.StopReason = GDBController.KnownStopReason.EntryPoint;
            mainStopFuncName = null;
        }
    }

    /// <summary>
    /// Adapts an external tool to ITerminalSession. Received lines go to every listener with CRLF
    /// appended, and control calls pass straight through to the tool.
    /// </summary>
    class GdbStubToolAdapter : ITerminalSession, IDisposable
    {
        IExternalToolInstance tool;
        int outputLimit;

        HashSet<IConsoleListener> outputListeners = new HashSet<IConsoleListener>();

        public GdbStubToolAdapter(IExternalToolInstance tool)
        {
            this.tool = tool;
            this.tool.LineReceived += OnLineReceived;
        }

        private void OnLineReceived(object sender, LineReceivedEventArgs e)
        {
            IConsoleListener[] lc;
            // Listeners are copied under the lock, so the set can change during callbacks without
            // breaking the enumeration.
            lock (outputListeners) lc = outputListeners.ToArray<IConsoleListener>();
            foreach (var l in lc)
                l.ConsoleTextUpdated(this, e.Line + "\r\n");
        }

        public string OutputText => "GDB Stub";
        public bool HasInput => true;

        public bool IsRunning => tool.IsRunning;

        public string AllText => tool.AllText;

        public int ExitCode => tool.ExitCode;

        /// <summary>
        /// The value is only stored; the adapter never applies it to the output.
        /// </summary>
        public int OutputLimit { get => outputLimit; set => outputLimit = value; }

        public void AddListener(IConsoleListener l)
        {
            lock (outputListeners) outputListeners.Add(l);
            // A new listener first receives all text accumulated so far.
            l.ConsoleTextUpdated(this, AllText);
        }

        public void RemoveListener(IConsoleListener l)
        {
            lock (outputListeners) outputListeners.Remove(l);
        }

        public void Dispose()
        {
        }

        public bool SendBreak()
        {
            return tool.SendBreak();
        }

        public void SendText(string data)
        {
            tool.SendText(data);
        }

        public void TerminateProgram()
        {
            tool.TerminateProgram();
        }
    }

    /// <summary>
    /// Narrow session interface handed to stub code. Commands go through the owner's
    /// ExecuteCommand, so they get the same macro expansion and connection error handling.
    /// </summary>
    class SimpleGdbSession : ISimpleGDBSession
    {
        readonly DebuggerSession gdb;
        readonly GdbDebugSession tab;
        readonly LaunchResult launch;
        /// <summary>
        /// The last reporter made by CreateScopedProgressReporter. StepAndWaitForStop watches its
        /// Aborted event to cancel waits.
        /// </summary>
        ILoadProgressReporter progressReporter;
        /// <summary>
        /// The original stop handler is saved the first time confirmation is disabled and restored
        /// when it is enabled again.
        /// </summary>
        AsyncStopHandler pauseToken;

        public SimpleGdbSession(DebuggerSession gdb, LaunchResult launch, GdbDebugSession dbd)
        {
            this.gdb = gdb;
            this.tab = dbd;
            this.launch = launch;
        }

        public string EvaluateExpression(string expression)
        {
            return gdb.EvaluateExpression(expression, -1, -1, true);
        }

        public void RequestInitialBreakpoint(string initialSymbol)
        {
            this.tab.AddAutomaticHardwareBreakpoint(gdb, initialSymbol);
        }

        public SimpleGDBCommandResult RunGDBCommand(string gdbCommand, bool performVariableExpansion = true)
        {
            // An inactive session returns a default result without running anything; an exited GDB
            // throws instead.
            if (!gdb.IsSessionActive)
                return default(SimpleGDBCommandResult);

            if (gdb.HasGdbExited)
                throw new DebugSession.GdbExitedException();

            if (performVariableExpansion)
                gdbCommand = VariableHelper.ExpandVariables(gdbCommand, this.tab.variables);

            // Step and continue commands make ExecuteCommand return null, so they yield a default
            // result here.
            var res = this.tab.ExecuteCommand(this.gdb, this.launch, gdbCommand, null, false);
            if (res == null)
                return default(SimpleGDBCommandResult);

            return new SimpleGDBCommandResult()
            {
                MainStatus = res.RawOutput,
                AdditionalOutput = res.OutputLines?.ToArray(),
                StubOutput = res.ErrorLines?.ToArray(),
            };
        }

        public void SendInformationalOutput(string line)
        {
            gdb.LogInfo(line);
        }

        public ILoadProgressReporter CreateScopedProgressReporter(string header, string[] tasks)
        {
            return progressReporter = tab.CreateProgressReporter(header, tasks, gdb);
        }

        public void ResumeAndWaitForStop(int maxWaitTimeMs)
        {
            var handler = gdb.BeginHiddenStep();
            if (!this.gdb.ResumeContinue(out string error))
                throw new Exception("Failed to resume session: " + error);
            // On timeout, execution is resumed before TimeoutException is thrown.
            if (!handler.WaitOne(maxWaitTimeMs))
            {
                this.gdb.ResumeExecution();
                throw new TimeoutException("Timed out waiting for the session to stop");
            }
        }

        public void StepAndWaitForStop(StepKind step, int maxWaitTimeMs)
        {
            var handler = this.gdb.BeginHiddenStep();
            string error;

            switch (step)
            {
                case StepKind.StepInstruction:
                    if (!gdb.ExecuteStep(MiSession.StepKind2.StepInstruction, -1, false, out error))
                        throw new Exception("Failed to resume session: " + error);

                    break;
                case StepKind.ResumeUnconditionally:
                    if (!this.gdb.ResumeContinue(out error))
                        throw new Exception("Failed to resume session: " + error);

                    break;
                // Only instruction stepping and unconditional resume are supported; any other kind
                // throws before waiting.
                default: throw new Exception("Unsupported step mode: " + step.ToString());
            }

            var currentProgressReporter = this.progressReporter;

            bool success;

            // Without a reporter this is a plain timed wait. With one, WaitAny returns 0 for the
            // stop, 1 for an abort, and WaitTimeout otherwise.
            if (currentProgressReporter == null)
                success = handler.WaitOne(maxWaitTimeMs);
            else
            {
                var abortEvent = new ManualResetEvent(false);
                ThreadStart onAborted = () => abortEvent.Set();
                currentProgressReporter.Aborted += onAborted;
                int res = WaitHandle.WaitAny(new WaitHandle[] { handler, abortEvent }, maxWaitTimeMs);
                success = (res == 0);

                currentProgressReporter.Aborted -= onAborted;

                // An abort restores MI mode and throws cancellation. A timeout falls through,
                // resumes execution and throws TimeoutException.
                if (res == 1)
                {
                    this.gdb.EnterMIModeIfNeeded();
                    throw new OperationCanceledException();
                }
            }

            if (!success)
            {
                this.gdb.ResumeExecution();
                throw new TimeoutException("Timed out waiting for the session to stop");
            }
        }

        public void EnableAsyncMode(GDBAsyncMode mode, bool promptSafety, bool disableConfirmation)
        {
            // Any non-default mode turns async on; temporary breaks are used only for
            // AsyncWithTemporaryBreaks.
            gdb.ConfigureAsyncMode(mode != default(GDBAsyncMode), promptSafety, mode == GDBAsyncMode.AsyncWithTemporaryBreaks);

            if (disableConfirmation)
            {
                // ReplaceStopHandler returns the previous handler. Only the first one is kept, so
                // repeated calls keep the original.
                var curPauseToken = gdb.ReplaceStopHandler(new InterruptCommand(gdb));
                if (pauseToken == null)
                    pauseToken = curPauseToken;
            }
            else
                gdb.ReplaceStopHandler(pauseToken);
        }

        public void ConnectToExtendedRemote(string host, int port, bool tempBreaks)
        {
            // For example, host localhost and port 2331 give -target-select extended-remote
            // localhost:2331. tempBreaks is passed as allowNoResponse.
            string cmdline = $"-target-select extended-remote {host}:{port}";
            var result = this.tab.ExecuteCommand(gdb, launch, cmdline, null, tempBreaks);
            // Only an exact ^connected response counts as success.
            if (result.RawOutput != "^connected")
                throw new Exception($"Failed to connect to {host}:{port}");
        }

        public IHiddenStopAwaiter InterceptFirstStoppedEvent()
        {
            return new StopAwaiter(gdb);
        }

        /// <summary>
        /// Starts a hidden step when constructed. Dispose ends it once; later calls do nothing
        /// because gdb is cleared.
        /// </summary>
        class StopAwaiter : IHiddenStopAwaiter, IDisposable
        {
            readonly ManualResetEvent ev;
            DebuggerSession gdb;

            public StopAwaiter(DebuggerSession gdb)
            {
                this.ev = gdb.BeginHiddenStep();
                this.gdb = gdb;
            }

            public bool WaitForStop(int timeoutMs)
            {
                return ev.WaitOne(timeoutMs);
            }

            public void Dispose()
            {
                this.gdb?.EndHiddenStep();
                gdb = null;
            }
        }
    }

    /// <summary>
    /// Wraps a build task as a load progress reporter. Creating one sets ThrowIfCanceled on the
    /// task and relays its Aborted event.
    /// </summary>
    class LoadProgressReporter2 : ILoadProgressReporter, IDisposable
    {
        IBuildTask task;

        public LoadProgressReporter2(IBuildTask task)
        {
            this.task = task;
            this.task.Aborted += OnAborted;
            this.task.ThrowIfCanceled = true;
        }

        public bool IsAborted => task.IsAborted;

        public event ThreadStart Aborted;
        public event ThreadStart Disposed;

        public void AppendLogLine(string line)
        {
            task.AppendLogLine(line);
        }

        public void Dispose()
        {
            // Raises Disposed so attached sessions can unsubscribe; the subscription to the task's
            // Aborted event stays in place.
            Disposed?.Invoke();
        }

        public void ReportException(Exception ex)
        {
            // Shows the exception in a message dialog and blocks until it has been handled.
            HostHelpers.InvokeBlocking(() => MessageDialogs.HandleException(ex));
        }

        public void ReportTaskCompletion(bool success)
        {
        }

        public void ReportTaskProgress(long done, long total, string text = null)
        {
            task.ReportTaskProgress(done, total, text);
        }

        internal static ILoadProgressReporter Create(IBuildTask task)
        {
            // Returns null for a null task, so CreateProgressReporter can tell there is no bulk
            // adapter.
            if (task == null)
                return null;
            return new LoadProgressReporter2(task);
        }

        private void OnAborted()
        {
            Aborted?.Invoke();
        }
    }
}
