/*
 * Drives a GDB/MI debugger session over an IConnection: it sends commands under a lock, reads
 * every output line, and turns asynchronous records into thread, breakpoint and stop events.
 * OnTextReceived classifies each incoming line by its first character and hands it to the active
 * CommandChannel so that a waiting ExecuteRawCommand can finish. It also routes '*stopped' records
 * through HandleStoppedRecord, ReportStop and FinishStop to PublishStop. The nested ExecutionState
 * tracks whether the target is running, analysing a stop, held by stop leases, stopped or
 * resuming, and decides whether a queued resume command or the pending stop notification comes
 * next. StopLock leases keep the target stopped while callers issue commands, and releasing the
 * last one lets ExecutionState resume or finish the stop. AttachTransport must be called first,
 * because it stores the connection and runs feature detection, which sets the async, non-stop and
 * shared-library options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;

public partial class GdbSession : ControllerBase, IDisposable {
    /// <summary>
    /// Set once by AttachTransport, which refuses a second transport; null until then.
    /// </summary>
    private IConnection connection;
    /// <summary>
    /// Run to interrupt a running target by ResumeExecution and StopWaitQueue.CreateWaiter;
    /// ReplaceStopHandler swaps it, and a null handler makes both give up instead of interrupting.
    /// </summary>
    private AsyncStopHandler stopHandler;
    /// <summary>
    /// Set by an exit stop reason or MarkTargetExited; IsTerminated is true only when gdb exited
    /// while this is still false.
    /// </summary>
    private bool targetExited;
    /// <summary>
    /// Resume command queued by ExecutionState.RequestContinue; ExecuteRawCommand replaces exactly
    /// this text with a signal command when a pending signal is set, so ' -a' variants are not
    /// replaced.
    /// </summary>
    private const string ContinueCommand = "-exec-continue";
    /// <summary>
    /// When non-null, thread ids come from this plugin: stops go through ReportVirtualThreadStop,
    /// explicit thread selection is done by the plugin, and frame commands skip the
    /// --thread/--frame form.
    /// </summary>
    public ThreadPluginBase VirtualThreads;

    /// <summary>
    /// Channel collecting output for the command in flight; read and replaced under channelLock,
    /// reused through Restart by the next ExecuteRawCommand and cleared after parallel commands.
    /// </summary>
    private CommandChannel activeChannel;
    /// <summary>
    /// Id from the first thread-group-added record; later groups do not replace it.
    /// </summary>
    private string threadGroupId;
    private StopLockProvider stopLockProvider;
    private StopWaitQueue stopWaitQueue;
    private SettingsChangedHandler2 sessionReady;
    private SemanticVersion version;
    /// <summary>
    /// Together with firstLineEvent, lets AttachTransport wait for gdb's first output line; only
    /// the first line sets the event.
    /// </summary>
    private bool firstLineReceived;
    /// <summary>
    /// Set when an echoed -file-exec-and-symbols line arrives before the version is known;
    /// OnTextReceived then drops lines up to and including the next one starting with '^'.
    /// </summary>
    private bool skippingFileLoadOutput;
    /// <summary>
    /// Incremented for every '*stopped' record, including ones dropped as spurious.
    /// </summary>
    private int stopCount;
    /// <summary>
    /// Start time and thread name taken from a console line matching OutputPatterns.d; the next
    /// console line reports the elapsed time through ConsoleTimingReported and clears the name.
    /// </summary>
    private DateTime consoleStreamStart;
    private string consoleStreamThread;
    private EventHandler<BreakpointEventArgs> breakpointChanged;
    /// <summary>
    /// Holds gdb-result-var from the latest stop, or the default value when that stop had none.
    /// </summary>
    private ResultVariable2 resultVariable;
    private string currentFrameFunction;
    /// <summary>
    /// Set by FinishStop for an EntryPoint stop; ReportEntryPoint publishes directly and does not
    /// set it.
    /// </summary>
    private bool entryPointReached;
    /// <summary>
    /// Thread id the plugin reported for the latest virtual-thread stop; cleared at the start of
    /// every FinishStop.
    /// </summary>
    protected int? virtualStopThreadId;

    /// <summary>
    /// Interrupts requested but not yet consumed; each TryResumeTarget that finds a non-zero count
    /// takes one and reports a forced stop instead of sending its command.
    /// </summary>
    private int interruptRequests;
    /// <summary>
    /// Non-null while a hidden step is pending; the first stop that finishes takes it with
    /// Interlocked.Exchange and sets it instead of publishing, so stop listeners never see that
    /// stop.
    /// </summary>
    private ManualResetEvent hiddenStepEvent;
    private CommandSendingHandler commandSending;
    private PipeDataHandler stopReported;
    private PipeDataHandler stopPublished;
    private GdbStopHandler beforeStop;
    private GdbStopHandler afterStop;
    private GdbStopHandler stopFinalizing;
    private ThreadEventHandler threadCreated;
    private ThreadEventHandler threadExited;
    private ProjectLoadedHandler targetPaused;
    private CommandInterceptHandler commandIntercepted;
    private PipeMessageHandler waitCheck;
    private PendingCommandHandler pendingCommandHandled;
    private LogEntryHandler rawOutputReceived;
    private LogEntryHandler outputReceived;

    private Action<string> logMessageReceived;
    /// <summary>
    /// True while a command waits for its reply; both waiting methods hold commandLock throughout,
    /// so this only turns away reentrant calls on the same thread, such as from
    /// PendingCommandHandled or WaitCheck handlers, which get null.
    /// </summary>
    private bool commandRunning;
    /// <summary>
    /// Process-wide count of ExecuteRawCommand calls in progress, including those that return
    /// early, kept balanced by a try/finally.
    /// </summary>
    public static int ActiveCommands;

    /// <summary>
    /// Sent by EvaluateProbe straight over the connection, without a channel and without waiting
    /// for a reply.
    /// </summary>
    public const string EvaluateProbeCommand = "000-data-evaluate-expression 0";

    /// <summary>
    /// Set by ResumeExecution before interrupting; HandleStoppedRecord turns a SIGINT or SIGTRAP
    /// stop into BreakInCompleted while it is set, and every stop record, forced stop and
    /// entry-point report clears it.
    /// </summary>
    private bool breakInRequested;
    /// <summary>
    /// Returns the previous handler so the caller can put it back later.
    /// </summary>
    public AsyncStopHandler ReplaceStopHandler(AsyncStopHandler handler) {
        AsyncStopHandler previous = this.stopHandler;
        this.stopHandler = handler;
        return previous;
    }

    /// <summary>
    /// Asked before a stop is delivered: true makes ReleaseStopLease continue the target instead of
    /// finishing the stop, and makes ResumeExecution interrupt even when the state says the target
    /// is already stopped.
    /// </summary>
    public Func<bool> AutoResumeCheck;

    public string ThreadGroupId {
        get {
            return this.threadGroupId;
        }
    }
    /// <summary>
    /// Number of open BeginCommandScope scopes; ResumeExecution tells the stop handler whether it
    /// is non-zero.
    /// </summary>
    private int commandScopeCount;
    /// <summary>
    /// Set on '*running' and reset on '*stopped'; WaitForTargetStop waits on it for up to 500 ms
    /// before a break-in.
    /// </summary>
    private ManualResetEvent runningEvent = new ManualResetEvent(false);
    /// <summary>
    /// Background thread started by StartPolling; Dispose aborts it.
    /// </summary>
    private Thread pollingThread;

    protected VisualGDBProjectHelpers.GDBSettings Settings = new VisualGDBProjectHelpers.GDBSettings();
    private bool sessionEnded;
    /// <summary>
    /// Thread ids already announced through ThreadCreated, used as its own lock;
    /// ReportVirtualThreadStop stores true and UpdateThreadIds stores false, and only the keys are
    /// compared.
    /// </summary>
    private Dictionary<int, bool> knownThreads = new Dictionary<int, bool>();
    /// <summary>
    /// Guards activeChannel and gdbExited between the output thread, command senders and
    /// OnPipeClosed, so a command is not started on a pipe that has just closed.
    /// </summary>
    private object channelLock = new object();
    /// <summary>
    /// Token for the next parallel command; each sent command takes one, and the parallel channel
    /// gets the first token and the count to match replies.
    /// </summary>
    private ulong nextToken = 1000;
    /// <summary>
    /// Serialises sending commands and waiting for their replies; held for the whole wait in
    /// ExecuteRawCommand and ExecuteParallelCommands.
    /// </summary>
    private object commandLock = new object();
    protected MiResultParser Parser = new MiResultParser();
    /// <summary>
    /// Feature names from -list-features; HasFeature only checks that a key exists.
    /// </summary>
    private Dictionary<string, bool> features = new Dictionary<string, bool>();
    private ManualResetEvent firstLineEvent = new ManualResetEvent(false);
    /// <summary>
    /// thread-exited records held back while a tagged-version session is resuming; a thread-created
    /// with the same id and group removes its entry and raises nothing, and the rest are raised at
    /// the next '*stopped'.
    /// </summary>
    private HashSet<KeyValuePair<int, string>> deferredThreadExits = new HashSet<KeyValuePair<int, string>>();
    private bool gdbExited;
    private DateTime lastRunningTime;
    private int? exitCode;
    /// <summary>
    /// Thread of the latest stop record, starting at 1; forced stops and resume failures report on
    /// it.
    /// </summary>
    private int currentThreadId = 1;
    /// <summary>
    /// Set by ConfigureAsyncMode; when true, RequestStopLease interrupts the target even in async
    /// mode instead of returning a NullLease.
    /// </summary>
    private bool stopRequiredInAsyncMode;
    /// <summary>
    /// Filters that PublishStop asks in order; the first that accepts a stop consumes it and no
    /// stop events are raised. Used as its own lock.
    /// </summary>
    private List<IFilterMatcher> stopListeners = new List<IFilterMatcher>();
    /// <summary>
    /// Starts true and is cleared whenever a stop is published; derived classes read it through
    /// CanNotifyStop.
    /// </summary>
    private bool canNotifyStop = true;

    /// <summary>
    /// Signal name for the next plain continue; ExecuteRawCommand takes and clears it with
    /// Interlocked.Exchange.
    /// </summary>
    private string pendingSignal;
    public TimeoutHandler TimeoutCallback;
    /// <summary>
    /// Pattern set given to the constructor and matched against version output and console lines.
    /// </summary>
    protected readonly MiPatterns OutputPatterns;
    private readonly ExecutionState state = new ExecutionState();
    /// <summary>
    /// Set when gdb's log stream mentions too many hardware breakpoints; picks the specific message
    /// when a resume is aborted, and cleared on each '^running' and each command sent through
    /// ExecuteRawCommand.
    /// </summary>
    private bool hardwareBreakpointError;
    private EventHandler<ConsoleTimingEventArgs> consoleTiming;
    private object interruptLock = new object();
    /// <summary>
    /// True while module events are being handled; UpdateSolibSettings then stops asking gdb to
    /// stop on solib events.
    /// </summary>
    private bool handleModuleEvents;
    private SharedLibrarySymbolPolicy solibFilter;
    /// <summary>
    /// Thread and frame last selected in gdb, -1 meaning unknown; used as its own lock, and each
    /// stop resets the thread to -1 so the next thread-sensitive command selects again.
    /// </summary>
    private SelectionState selection = new SelectionState();
    /// <summary>
    /// Last values sent for auto-solib-add and stop-on-solib-events, assumed on and off at start,
    /// so UpdateSolibSettings sends only changes.
    /// </summary>
    private bool autoSolibAdd = true;
    private bool stopOnSolibEvents;

    /// <summary>
    /// Links the stop-lock provider and wait queue back to this session; the wait queue subscribes
    /// to AfterStop, and resume requests built by the consolidation timer come back through
    /// OnResumeReady.
    /// </summary>
    public GdbSession(MiPatterns patterns) {
        OutputPatterns = patterns;
        stopLockProvider = new StopLockProvider();

        stopLockProvider.Owner = this;
        stopWaitQueue = new StopWaitQueue(this);

        state.ResumeReady += this.OnResumeReady;
    }
    /// <summary>
    /// Receives every output line while it is active; ProcessOutput may rewrite the text that
    /// OnTextReceived then classifies, and WaitFor and CompletionHandle tell the waiting command
    /// that its reply is complete.
    /// </summary>
    private abstract class CommandChannel : IOutputChannel {
        public object Context;
        public abstract void ProcessOutput(string line, ref string text);
        public abstract bool WaitFor(int timeout);
        public abstract string[] OutputLines {
            get;
        }
        public abstract EventWaitHandle CompletionHandle {
            get;
        }
        public abstract void Cancel();
        public abstract void Complete();
        public abstract void WriteCommand(string command);
    }
    /// <summary>
    /// Filled from the 'bkpt' tuple of a breakpoint notify record; Record keeps the whole record
    /// for fields not copied here.
    /// </summary>
    public class BreakpointEventArgs : EventArgs {
        public BreakpointChange Kind;
        public int Number;
        public string Type;
        public string OriginalLocation;
        public MiResultParser.MiRecord Record;
    }
    /// <summary>
    /// Lock-free subscription: the compare-exchange loop retries until no other thread changed the
    /// delegate between reading and writing it; every event accessor in this class uses the same
    /// loop.
    /// </summary>
    public event SettingsChangedHandler2 SessionReady {
        add {
            SettingsChangedHandler2 current = this.sessionReady;
            SettingsChangedHandler2 original;
            do {
                original = current;
                SettingsChangedHandler2 updated = (SettingsChangedHandler2)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref this.sessionReady, updated, original);
            } while ((object)current != (object)original);
        }
        remove {
            SettingsChangedHandler2 current = this.sessionReady;
            SettingsChangedHandler2 original;
            do {
                original = current;
                SettingsChangedHandler2 updated = (SettingsChangedHandler2)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref this.sessionReady, updated, original);
            } while ((object)current != (object)original);
        }
    }
    public SemanticVersion Version {
        get {
            return this.version;
        }
    }
    /// <summary>
    /// Runs once from AttachTransport before other commands. The version comes from -gdb-version,
    /// matching OutputPatterns.e and then c, or failing that from the CLI 'version' command matched
    /// with g, which yields a tagged version. It then sets feature defaults and warnings, reads
    /// -list-features, raises SessionReady, and applies the requested async, non-stop, verbose and
    /// pretty-printing modes.
    /// </summary>
    protected virtual void DetectGdbFeatures() {
        MiResponse response = this.ExecuteCommandWithToken("-gdb-version");
        // The first line that matches either pattern wins, and group 2 holds the version text.
        if (response != null && response.Succeeded && response.OutputLines.Count > 0) {
            foreach (string line in response.OutputLines) {
                RegexMatch match = this.OutputPatterns.e.Match(line);
                if (!match.Success) {
                    match = this.OutputPatterns.c.Match(line);
                }

                if (match.Success) {
                    this.version = new SemanticVersion(match.Groups[2].ToString(), false);
                    break;
                }
            }
        }

        // Runs only when the MI output gave no version; int.Parse throws if any of the three
        // groups is not an integer.
        if (!this.version.HasVersion) {
            response = this.ExecuteCliCommand("version");
            if (response?.Succeeded == true) {
                if (response?.OutputLines != null) {
                    foreach (string line in response.OutputLines) {
                        RegexMatch match = this.OutputPatterns.g.Match(line);
                        if (match.Success) {
                            this.version = new SemanticVersion(int.Parse(match.Groups[1].a), int.Parse(match.Groups[2].a), int.Parse(match.Groups[3].a), true);
                            break;
                        }
                    }
                }
            }
        }
        if (this.version.HasVersion) {
            // Replaces the whole feature object from the version unless auto-detection is off, so
            // UpdateFeatureFlags must run after this to add the listed features.
            if (!this.Settings.Features.DisableAutoDetection) {
                this.Settings.Features = new VisualGDBProjectHelpers.GDBFeatures(this.version.VersionText, this.version.IsTagged);
            }
            // Untagged versions below 7.2 get a warning in the output log; for example 7.1
            // compares below 7.2 and 7.12 does not.
            if (!this.version.IsTagged && VersionComparer.Compare(this.version.VersionText, "7.2", false) < 0) {
                this.HandleAsyncRecord("Warning: you are using an old GDB (" + this.version.ToString() + ") that has known issues. Please update to a newer version.", true, TokenKind.EndOfInput, null, default(DateTime));
            }
        }
        // Tagged versions are reported in the log and switch async execution on, so the
        // target-async step below runs for them too.
        if (this.version.IsTagged) {
            if (VersionComparer.Compare(this.version.VersionText, "3.7", false) < 0) {
                this.HandleAsyncRecord("LLDB " + this.version.VersionText + " is not supported. Please update to LLDB 3.7 or later", true, TokenKind.Literal, null, DateTime.Now);
            } else {
                this.HandleAsyncRecord("Detected LLDB " + this.version.VersionText, true, TokenKind.Whitespace, null, DateTime.Now);
            }
            this.Settings.EnableAsyncExecutionMode = true;
        }

        // Each string under 'features' becomes a key; entries that are not strings are skipped.
        MiResultParser.MiRecord featureRecord = this.ExecuteDoneCommand("-list-features");
        if (featureRecord?.Results != null) {
            IEnumerable<MiResultParser.MiValue> featureValues = featureRecord.Results.GetItemsByPath("features");
            if (featureValues != null) {
                foreach (MiResultParser.MiValue featureValue in featureValues) {
                    string feature = featureValue.AsString();
                    if (feature != null) {
                        this.features[feature] = true;
                    }
                }
            }
        }

        this.UpdateFeatureFlags();

        // Raised before the mode settings below, so handlers see the detected version and features
        // but not yet whether gdb accepted async or non-stop mode.
        if (this.sessionReady != null) {
            this.sessionReady(this);
        }

        // When gdb rejects async or non-stop mode, the setting is turned off again so
        // CanAcceptCommands, RequestStopLease and ResumeContinue follow what gdb actually
        // accepted.
        if (this.Settings.EnableAsyncExecutionMode) {
            response = this.ExecuteCommand("-gdb-set target-async on");
            if (response == null || !response.Succeeded) {
                this.Settings.EnableAsyncExecutionMode = false;
                this.LogError("Cannot enable asynchronous mode. Reverting back to synchronous mode.");
            }
        }

        if (this.Settings.EnableNonStopMode) {
            response = this.ExecuteCommand("-gdb-set non-stop on");
            if (response == null || !response.Succeeded) {
                this.Settings.EnableNonStopMode = false;
                this.LogError("Cannot enable non-stop mode. Reverting back to all-stop mode.");
            }
        }

        if (this.Settings.EnableVerboseMode) {
            this.ExecuteCommand("-gdb-set verbose on");
        }

        if (this.Settings.EnablePrettyPrinters) {
            this.ExecuteCommand("-enable-pretty-printing");
        }
        // Comes last so the shared-library settings use the final feature flags.
        this.UpdateSolibSettings();
    }

    /// <summary>
    /// Only ever sets flags to true; a feature gdb does not list keeps whatever the version-based
    /// defaults chose.
    /// </summary>
    private void UpdateFeatureFlags() {
        if (this.HasFeature("thread-info")) {
            this.Settings.Features.ThreadInfoSupported = true;
        }

        if (this.HasFeature("data-read-memory-bytes")) {
            this.Settings.Features.ByteLevelMemoryCommandsAvailable = true;
        }
    }

    public bool HasFeature(string feature)
    {
        return this.features.ContainsKey(feature);
    }

    /// <summary>
    /// Returns false and changes nothing if a transport is already attached. With waitForFirstLine
    /// it waits up to 5 seconds for any output line and then detects features even if none arrived.
    /// </summary>
    public bool AttachTransport(IConnection transport, bool waitForFirstLine = false) {
        if (this.connection != null) {
            return false;
        }

        this.connection = transport;
        if (waitForFirstLine) {
            this.firstLineEvent.WaitOne(5000, false);
        }
        this.DetectGdbFeatures();
        return true;
    }

    /// <summary>
    /// True when gdb's pipe closed while the debugged program had not exited.
    /// </summary>
    public bool IsTerminated {
        get {
            return this.gdbExited && !this.targetExited;
        }
    }
    /// <summary>
    /// Ends the session first so new commands are refused, then completes the active channel under
    /// channelLock so a command waiting in ExecuteRawCommand wakes up, and finally raises
    /// TargetPaused.
    /// </summary>
    public void OnPipeClosed(IConnection transport, int? exitCode) {
        this.EndSession();

        lock (this.channelLock) {
            this.activeChannel?.Complete();
            this.exitCode = exitCode;
            this.gdbExited = true;
        }

        if (this.targetPaused != null) {
            this.targetPaused(this);
        }
    }

    public bool IsSessionActive {
        get {
            return !this.sessionEnded;
        }
    }

    /// <summary>
    /// Parses the C string that starts at the first double quote; null for null input or text
    /// without a quote. For example 'value="abc"' passes '"abc"' to the parser.
    /// </summary>
    public static string ExtractCString(string text) {
        if (text == null) {
            return null;
        }
        int quoteIndex = text.IndexOf('"');
        if (quoteIndex != -1)
        {
            return SizeFormatter.ParseCString(text.Substring(quoteIndex));
        }
        return null;
    }

    /// <summary>
    /// The log helpers differ only in token kind and timestamp; each sends its text to
    /// OutputReceived as received output with no command context.
    /// </summary>
    public void LogInfo(string message) {
        this.HandleAsyncRecord(message, true, TokenKind.Whitespace, null, default(DateTime));
    }
    public void LogDebug(string message) {
        this.HandleAsyncRecord(message, true, TokenKind.Unknown, null, DateTime.Now);
    }
    public void LogError(string message) {
        this.HandleAsyncRecord(message, true, TokenKind.Literal, null, default(DateTime));
    }
    /// <summary>
    /// Sets the event only for the first line, so AttachTransport's wait ends as soon as gdb says
    /// anything.
    /// </summary>
    private void SignalFirstLine() {
        if (!this.firstLineReceived) {
            this.firstLineEvent.Set();
            this.firstLineReceived = true;
        }
    }
    public int StopCount {
        get {
            return this.stopCount;
        }
        private set {
            this.stopCount = value;
        }
    }
    /// <summary>
    /// Called for each line from the transport. Every non-empty line reaches RawOutputReceived;
    /// then the active channel may consume or rewrite it, and the first character of the result
    /// picks the MI record class: '^' result, '@' target, '~' console, '=' notify, '*' exec,
    /// '&amp;' log, anything else plain output.
    /// </summary>
    public void OnTextReceived(IConnection transport, ReceiveSource source, string line) {
        if (string.IsNullOrEmpty(line)) {
            return;
        }
        // Before the version is known, an echoed -file-exec-and-symbols starts a skip; skipped
        // lines still reach RawOutputReceived but not the channel or the output log.
        if (!version.HasVersion && line != null && line.StartsWith("-file-exec-and-symbols"))
        {
            this.skippingFileLoadOutput = true;
        }
        this.SignalFirstLine();
        if (this.rawOutputReceived != null)
        {
            this.rawOutputReceived(this, ToggleState.Off, TokenKind.Unknown, line, null, DateTime.Now);
        }

        string text = line;
        object context = null;

        if (this.skippingFileLoadOutput) {
            if (line.StartsWith("^"))
            {
                this.skippingFileLoadOutput = false;
            }
            return;
        }

        // The channel's context is kept so the log entries below can be tied to the command that
        // caused them.
        lock (this.channelLock) {
            if (this.activeChannel != null) {
                context = this.activeChannel.Context;
                this.activeChannel.ProcessOutput(line, ref text);
            }
        }

        // The switch looks at the possibly rewritten text, while the log calls below still pass
        // the original line.
        char prefix = text[0];
        switch (prefix)
        {
        case '^':
            // Leaves the state alone because SetRunning(false) does nothing; the state becomes
            // Running only on '*running'.
            if (text.StartsWith("^running"))
            {
                this.state.SetRunning(false);
                this.hardwareBreakpointError = false;
            }
            // A 'Command aborted' error while running or resuming means the resume failed, so a
            // signal stop with an explanation is reported on the current thread in place of a
            // '*stopped' record.
            if (this.state.IsRunningOrResuming && text.StartsWith("^error") && text.Contains("Command aborted"))
            {
                string message;
                if (this.hardwareBreakpointError)
                {
                    message = "Failed to resume debugging.\nYou may have requested too many hardware breakpoints.\nPlease try disabling some of them and try resuming your session again.";
                }
                else
                {
                    message = "GDB Failed to resume the session. Please check the GDB Session window for errors.";
                }
                this.ReportStop(new StopRecord
                {
                    StoppedThreadId = this.CurrentThreadId,
                    StopReason = GDBController.KnownStopReason.SignalReceived,
                    Message = message
                });
            }
            this.HandleAsyncRecord(line, true, TokenKind.Number, context, DateTime.Now);
            return;
        case '@':
            this.HandleAsyncRecord(line, true, TokenKind.Operator, context, DateTime.Now);
            return;
        case '~':
            // Any console line closes a pending timing measurement, and a line matching
            // OutputPatterns.d starts a new one on the thread named in group 2.
            if (this.consoleStreamThread != null)
            {
                if (this.consoleTiming != null)
                    this.consoleTiming(this, new ConsoleTimingEventArgs
                    {
                        Duration = new TimeSpan?(DateTime.Now - this.consoleStreamStart),
                        ThreadName = this.consoleStreamThread
                    });
                this.consoleStreamThread = null;
            }
            RegexMatch match;
            if ((match = this.OutputPatterns.d.Match(line)).Success)
            {
                this.consoleStreamThread = match.Groups[2].a;
                this.consoleStreamStart = DateTime.Now;
            }
            this.HandleAsyncRecord(line, true, TokenKind.String, context, DateTime.Now);
            return;
        case '=':
            this.HandleAsyncRecord(line, true, TokenKind.Comment, context, DateTime.Now);
            // Notify records are handled only when they parse; an unparsable line is echoed as
            // plain output by ParseOutputRecord.
            MiResultParser.MiRecord notifyRecord = this.ParseOutputRecord(line, true, false);
            if (notifyRecord != null)
            {
                this.HandleAsyncRecord(notifyRecord);
                return;
            }
            break;
        case '*':
            this.HandleAsyncRecord(line, true, TokenKind.Punctuation, context, DateTime.Now);
            MiResultParser.MiRecord execRecord = this.ParseOutputRecord(line, true, false);
            if (execRecord == null)
            {
                return;
            }
            // Records the time for WaitForTargetStop's delay, moves the state to Running and wakes
            // anything waiting on runningEvent.
            if (execRecord.Payload == "running")
            {
                this.lastRunningTime = DateTime.Now;
                this.state.SetRunning(true);
                this.runningEvent.Set();
                return;
            }
            // Flushes thread exits deferred while resuming, then normally hands the record to
            // HandleStoppedRecord; with FilterSpuriousStoppedNotifications a stop arriving while
            // still Resuming is dropped, after StopCount and runningEvent were already updated.
            if (execRecord.Payload == "stopped")
            {
                this.consoleStreamThread = null;
                this.StopCount++;
                foreach (KeyValuePair<int, string> exitedThread in this.deferredThreadExits)
                {
                    if (this.threadExited != null)
                        this.threadExited(this, exitedThread.Key, exitedThread.Value);
                }
                this.deferredThreadExits.Clear();
                this.runningEvent.Reset();
                bool filtered = false;
                if (this.Settings.FilterSpuriousStoppedNotifications && this.state.IsResuming)
                {
                    filtered = true;
                }
                if (!filtered)
                {
                    this.HandleStoppedRecord(execRecord);
                    return;
                }
            }
            break;
        case '&':
            // This exact log line while running means gdb stopped without an exec record, so a
            // signal stop with an explanation is reported in its place.
            if (line == "&\"Quit (expect signal SIGINT when the program is resumed)\\n\"" && this.state.IsRunningOrResuming)
            {
                this.ReportStop(new StopRecord
                {
                    StoppedThreadId = this.CurrentThreadId,
                    StopReason = GDBController.KnownStopReason.SignalReceived,
                    Message = "GDB has stopped without reporting a stop reason. Please check the GDB Session window for details."
                });
            }
            // Remembers the hardware-breakpoint failure for the '^error' branch above and logs the
            // message as an error after decoding it from its C-string form.
            if (line.Contains("You may have requested too many hardware breakpoints"))
            {
                this.hardwareBreakpointError = true;
                this.HandleAsyncRecord(SizeFormatter.ParseCString(line.Trim(new char[]
                {
                    '&',
                    ' '
                })), true, TokenKind.Literal, null, DateTime.Now);
            }
            this.HandleAsyncRecord(line, true, TokenKind.Keyword, context, DateTime.Now);
            return;
        default:
            // The '(gdb)' prompt is not logged; for tagged versions the 'error:' and 'warning:'
            // prefixes pick the error and warning kinds, other lines the console kind.
            if (!line.StartsWith("(gdb)"))
            {
                TokenKind kind = TokenKind.Identifier;
                if (this.version.IsTagged)
                {
                    if (line.StartsWith("error:"))
                    {
                        kind = TokenKind.Literal;
                    }
                    else if (line.StartsWith("warning:"))
                    {
                        kind = TokenKind.EndOfInput;
                    }
                    else
                    {
                        kind = TokenKind.String;
                    }
                }
                this.HandleAsyncRecord(line, true, kind, context, DateTime.Now);
            }
            break;
        }
    }
    /// <summary>
    /// Handles parsed notify records; records without results and unknown payloads are ignored.
    /// Thread records read 'id' and 'group-id', and records without a numeric id are dropped.
    /// </summary>
    protected virtual void HandleAsyncRecord(MiResultParser.MiRecord record) {
        if (record == null || record.Results == null) {
            return;
        }
        // A thread-created matching a deferred exit with the same id and group cancels that exit,
        // so a thread id that exits and reappears within one resume raises neither event.
        if (record.Payload == "thread-created") {
            int threadId = record.Results.GetIntOrDefault("id", -1);
            if (threadId == -1) {
                return;
            }
            string groupId = record.Results.GetValueText("group-id");
            if (!this.deferredThreadExits.Remove(new KeyValuePair<int, string>(threadId, groupId)) && this.threadCreated != null)
            {
                this.threadCreated(this, threadId, groupId);
                return;
            }
            return;
        } else {
            if (record.Payload == "thread-exited") {
                int threadId = record.Results.GetIntOrDefault("id", -1);
                if (threadId == -1) {
                    return;
                }
                string groupId = record.Results.GetValueText("group-id");
                // For tagged versions, exits seen while resuming are held until the next
                // '*stopped'.
                if (this.Version.IsTagged && this.state.IsResuming) {
                    this.deferredThreadExits.Add(new KeyValuePair<int, string>(threadId, groupId));
                    return;
                }
                if (this.threadExited != null)
                    this.threadExited(this, threadId, groupId);
                return;
            } else if (record.Payload == "thread-group-added") {
                string groupId = record.Results.GetValueText("id");
                // Only the first thread group is kept.
                if (this.threadGroupId == null) {
                    this.threadGroupId = groupId;
                    return;
                }
                return;
            } else if (record.Payload == "thread-group-started") {
                // The program gdb launched (or attached to) is running now; its process ID comes
                // with the record.
                int pid = record.Results.GetIntOrDefault("pid", 0);
                // A record without 'pid' raises the event with 0.
                this.OnLaunchedTargetProcess?.Invoke(this, pid);
                return;
            } else if (record.Payload == "breakpoint-created" || record.Payload == "breakpoint-deleted" || record.Payload == "breakpoint-modified") {
                if (record.Results != null)
                {
                    BreakpointEventArgs bkptEvent = new BreakpointEventArgs {
                        Record = record
                    };
                    switch (record.Payload)
                    {
                        case "breakpoint-created":
                            bkptEvent.Kind = BreakpointChange.Created;
                            break;
                        case "breakpoint-deleted":
                            bkptEvent.Kind = BreakpointChange.Deleted;
                            break;
                        case "breakpoint-modified":
                            bkptEvent.Kind = BreakpointChange.Modified;
                            break;
                    }
                    bkptEvent.Number = record.Results.GetIntOrDefault("bkpt.number", 0);
                    bkptEvent.Type = record.Results.GetValueText("bkpt.type");
                    bkptEvent.OriginalLocation = record.Results.GetValueText("bkpt.original-location");
                    // Raised only with a positive number and both type and original location
                    // present, so a record lacking any of these fields raises nothing.
                    if (bkptEvent.Number > 0 && bkptEvent.Type != null && bkptEvent.OriginalLocation != null && this.breakpointChanged != null)
                    {
                        this.breakpointChanged(this, bkptEvent);
                    }
                }

            }
            return;
        }
    }
    /// <summary>
    /// Raised with the process ID when gdb reports that the debugged program started.
    /// </summary>
    public event Action<GdbSession, int> OnLaunchedTargetProcess;

    public event EventHandler<BreakpointEventArgs> BreakpointChanged {
        add {
            EventHandler<BreakpointEventArgs> current = this.breakpointChanged;
            EventHandler<BreakpointEventArgs> original;
            do
            {
                original = current;
                EventHandler<BreakpointEventArgs> updated = (EventHandler<BreakpointEventArgs>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<BreakpointEventArgs>>(ref this.breakpointChanged, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            EventHandler<BreakpointEventArgs> current = this.breakpointChanged;
            EventHandler<BreakpointEventArgs> original;
            do
            {
                original = current;
                EventHandler<BreakpointEventArgs> updated = (EventHandler<BreakpointEventArgs>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<BreakpointEventArgs>>(ref this.breakpointChanged, updated, original);
            }
            while ((object)current != (object)original);
        }
    }

    public int CurrentThreadId {
        get {
            return this.currentThreadId;
        }
        private set {
            this.currentThreadId = value;
        }
    }

    protected void MarkTargetExited() {
        this.targetExited = true;
    }
    public ResultVariable2 ResultVariable {
        get {
            return this.resultVariable;
        }
        private set {
            this.resultVariable = value;
        }
    }

    /// <summary>
    /// Turns a '*stopped' record into a StopRecord: the 'reason' string maps to a KnownStopReason,
    /// some reasons add a message, the thread id becomes CurrentThreadId, and the result goes to
    /// ReportStop. An unknown or missing reason gives Other.
    /// </summary>
    private void HandleStoppedRecord(MiResultParser.MiRecord record) {
        lock (this.selection)
        {
            // Forgetting the selected thread makes the next thread-sensitive command send
            // -thread-select again after the stop.
            this.selection.ThreadId = -1;
        }
        MiResultParser.MiValue reasonValue = record.GetResult("reason");
        string reason = null;
        string message = null;
        if (reasonValue != null)
        {
            reason = reasonValue.AsString();
        }
        GDBController.KnownStopReason stopReason = GDBController.KnownStopReason.Other;
        // The result variable is kept with its thread id, 0 when that id is missing or not a
        // number, and reset to the default on stops without one.
        string resultVariableName = record.GetResult("gdb-result-var")?.AsString();
        if (resultVariableName != null)
        {
            this.ResultVariable = new ResultVariable2(resultVariableName, record.GetResult("thread-id")?.AsString());
        }
        else
        {
            this.ResultVariable = default(ResultVariable2);
        }

        if (reason == "breakpoint-hit")
        {
            stopReason = GDBController.KnownStopReason.Breakpoint;
            if (record.Results != null)
            {
                message = record.Results.GetValueText("frame.addr");
            }
        }
        else if (reason == "exited" || reason == "exited-signalled" || reason == "exited-normally")
        {
            this.targetExited = true;
            stopReason = GDBController.KnownStopReason.Exited;
        }
        else if (reason?.EndsWith("watchpoint-trigger") == true)
        {
            stopReason = GDBController.KnownStopReason.DataBreakpoint;
        }
        else if (reason == "end-stepping-range" || reason == "function-finished")
        {
            stopReason = GDBController.KnownStopReason.StepComplete;
        }
        else if (reason == "shlib-event" || reason == "solib-event")
        {
            stopReason = GDBController.KnownStopReason.SharedLibraryEvent;
        }
        else if (reason == "signal-received")
        {
            stopReason = GDBController.KnownStopReason.SignalReceived;
            string signalName = record.Results.GetValueText("signal-name");
            string signalMeaning = record.Results.GetValueText("signal-meaning");
            // For example name SIGSEGV with meaning 'Segmentation fault' gives 'Received a
            // SIGSEGV: Segmentation fault'; without a name there is no message.
            if (signalName != null)
            {
                if (signalMeaning != null)
                {
                    message = string.Format("Received a {0}: {1}", signalName, signalMeaning);
                }
                else
                {
                    message = string.Format("Received a {0}", signalName);
                }
            }
            // After a requested break-in, SIGINT or SIGTRAP counts as the break-in finishing
            // rather than a signal the program received.
            if (this.breakInRequested && (signalName == "SIGINT" || signalName == "SIGTRAP"))
            {
                stopReason = GDBController.KnownStopReason.BreakInCompleted;
            }
        }
        else if (reason == "syscall-entry" || reason == "syscall-return")
        {
            string syscallName = record.Results.GetValueText("syscall-name");
            if (syscallName == null)
            {
                message = "Syscall catchpoint triggered";
            }
            else
            {
                message = "Syscall catchpoint triggered:  " + syscallName;
            }
            stopReason = GDBController.KnownStopReason.Catchpoint;
        }

        // Cleared for every stop whatever its reason, so one break-in request affects at most the
        // next stop.
        breakInRequested = false;
        int threadId = -1;
        // A missing or non-constant thread-id leaves -1; a constant that does not parse gives 0,
        // because TryParse writes 0 on failure.
        MiResultParser.MiValue threadValue = record.GetResult("thread-id");
        if (threadValue is MiResultParser.MiConstant)
        {
            int.TryParse(threadValue.AsString(), out threadId);
        }
        this.CurrentThreadId = threadId;

        StopRecord stop = new StopRecord
        {
            Record = record,
            StopReason = stopReason,
            StoppedThreadId = threadId,
            Message = message,
            ReasonText = reason,
            FunctionName = record.Results?.GetValueText("frame.func")
        };
        this.ReportStop(stop);
    }
    public string CurrentFrameFunction {
        get {
            return this.currentFrameFunction;
        }
        private set {
            this.currentFrameFunction = value;
        }
    }

    /// <summary>
    /// Entry for every stop: marks the state as analysing, lets BeforeStop, AfterStop and
    /// StopFinalizing handlers inspect and change the stop, then asks ExecutionState what comes
    /// next. While a handler holds a stop lease nothing more happens here, and ReleaseStopLease
    /// takes over when the last lease ends.
    /// </summary>
    internal void ReportStop(StopRecord stop) {
        this.CurrentFrameFunction = ((stop != null) ? stop.FunctionName : null);

        this.state.BeginStopAnalysis(stop);
        StopEvent stopEvent = new StopEvent(stop.StopReason, stop.Record, ThreadId.FromId(stop.StoppedThreadId), stopLockProvider, stop.StopBreakpoint);
        // The breakpoint number from 'bkptno', or -1 when the record has none.
        stopEvent.Index = stop.Record?.Results?.GetIntOrDefault("bkptno", -1) ?? -1;
        this.PopulateStopInfo(stop, stopEvent);
        ExecutionState.ResumeRequest request = this.state.TakeNextStop();
        if (request == null) {
            return;
        }
        // A resume command queued during analysis is sent on a new thread, so the caller, which
        // can be the output thread through OnTextReceived, is not blocked waiting for the reply.
        if (request.Command != null) {
            new Thread(() => {
                string output;
                this.ResumeTarget(request.Command, request.IsAsync, out output);
            }).Start();
            return;
        }
        this.FinishStop(request.StopRecord, false);
    }

    public bool EntryPointReached {
        get {
            return this.entryPointReached;
        }
        private set {
            this.entryPointReached = value;
        }
    }

    /// <summary>
    /// Delivers a finished stop only after some resume was requested, unless force is set. A record
    /// without results is finished on a worker thread that asks gdb for the current thread, and
    /// virtual threads ask the plugin on a worker thread. Otherwise a pending hidden step takes the
    /// stop, or it is published.
    /// </summary>
    private void FinishStop(StopRecord stop, bool force = false) {
        if (stop == null)
        {
            // A null stop becomes a stop on thread 1.
            stop = new StopRecord(){StoppedThreadId = 1};
        }
        if (stop.StopReason == GDBController.KnownStopReason.EntryPoint)
        {
            this.EntryPointReached = true;
        }

        this.virtualStopThreadId = null;

        bool noCommandReceived;
        this.state.NoCommandReceived(out noCommandReceived);
        if (!noCommandReceived | force)
        {
            // The thread query sends a gdb command and waits for it, so it runs on its own thread
            // instead of the caller's.
            if (stop.Record != null && stop.Record.Results == null)
            {
                new Thread(() => this.ReportThreadInfoStop(stop)).Start();
                return;
            }
            if (this.VirtualThreads != null)
            {
                this.LogMessage("Sending virtual thread events...");
                this.VirtualThreads?.InvalidateThreads();

                new Thread(() => this.ReportVirtualThreadStop(stop)).Start();
                return;
            }

            // The exchange lets exactly one stop claim the hidden step; any exception from Set,
            // such as on an event already disposed by the stepper, is ignored.
            ManualResetEvent hiddenStep = Interlocked.Exchange<ManualResetEvent>(ref this.hiddenStepEvent, null);
            if (hiddenStep != null)
            {
                try {
                    hiddenStep.Set();
                }
                catch
                {
                }
            } else {
                this.canNotifyStop = false;
                this.PublishStop(stop);
            }
        }
    }

    /// <summary>
    /// Listeners are copied under the lock so they can add or remove listeners while being called.
    /// The first whose Deliver returns true consumes the stop; otherwise StopReported fires and
    /// then StopPublished.
    /// </summary>
    private void PublishStop(StopRecord stop) {
        IFilterMatcher[] listeners;
        lock (stopListeners) {
            listeners = stopListeners.ToArray();
        }
        foreach (IFilterMatcher listener in listeners) {
            if (listener.Deliver(stop)) {
                return;
            }
        }

        stopReported?.Invoke(this, stop);
        stopPublished?.Invoke(this, stop);
    }

    public void AddStopListener(IFilterMatcher listener) {
        lock (this.stopListeners)
        {
            this.stopListeners.Add(listener);
        }
    }

    public void RemoveStopListener(IFilterMatcher listener) {
        lock (this.stopListeners)
        {
            this.stopListeners.Remove(listener);
        }
    }

    /// <summary>
    /// Replaces the stopped thread with the plugin's current thread and announces that thread
    /// through ThreadCreated with group 'i1' the first time it is seen, then handles the hidden
    /// step or publishes as FinishStop does.
    /// </summary>
    private void ReportVirtualThreadStop(StopRecord stop) {
        ThreadPluginBase plugin = this.VirtualThreads;
        if (plugin != null) {
            stop.StoppedThreadId = plugin.GetCurrentThreadId();
            this.virtualStopThreadId = new int?(stop.StoppedThreadId);
            lock (this.knownThreads)
            {
                if (!this.knownThreads.ContainsKey(stop.StoppedThreadId))
                {
                    this.knownThreads[stop.StoppedThreadId] = true;

                    if (this.threadCreated != null) {
                        threadCreated(this, stop.StoppedThreadId, "i1");
                    }
                }
            }
        }

        ManualResetEvent hiddenStep = Interlocked.Exchange<ManualResetEvent>(ref this.hiddenStepEvent, null);
        if (hiddenStep != null)
        {
            hiddenStep.Set();
        }
        else {
            this.canNotifyStop = false;
            this.PublishStop(stop);
        }
    }

    /// <summary>
    /// With a plugin the argument is ignored and the plugin's current thread is returned.
    /// </summary>
    public int GetThreadId(ThreadId thread) {
        ThreadPluginBase plugin = this.VirtualThreads;
        if (plugin != null)
        {
            return plugin.GetCurrentThreadId();
        }
        return thread.Id;
    }

    /// <summary>
    /// Replaces the known set with threadIds and then, outside the lock, raises ThreadCreated for
    /// new ids and ThreadExited for vanished ones, both with group 'i1'. For example known {1, 2}
    /// and new [2, 3] raise created 3 and exited 1; duplicate ids are reported once.
    /// </summary>
    protected void UpdateThreadIds(int[] threadIds) {
        int[] added;
        int[] removed;
        lock (this.knownThreads) {
            added = threadIds.Except(this.knownThreads.Keys).ToArray();
            removed = this.knownThreads.Keys.Except(threadIds).ToArray();
            this.knownThreads.Clear();
            foreach (int threadId in threadIds) {
                this.knownThreads[threadId] = false;
            }
        }
        foreach (int threadId in added)
        {
            threadCreated?.Invoke(this, threadId, "i1");
        }
        foreach (int threadId in removed)
        {
            threadExited?.Invoke(this, threadId, "i1");
        }
    }

    /// <summary>
    /// Whether a break-in (interrupt) of the target has been asked for and its stop has not been
    /// reported yet.
    /// </summary>
    public bool IsInInterruptContext {
        get {
            return this.breakInRequested;
        }
    }

    protected bool HiddenStepPending {
        get {
            return this.hiddenStepEvent != null;
        }
    }

    /// <summary>
    /// Uses -thread-info when supported, else -thread-list-ids, and takes current-thread-id, -1
    /// when the reply lacks it; if the command fails, the stop keeps its thread id.
    /// </summary>
    private void ReportThreadInfoStop(StopRecord stop) {
        MiResultParser.MiRecord record = this.ExecuteDoneCommand(this.Settings.Features.ThreadInfoSupported ? "-thread-info" : "-thread-list-ids");

        if (record != null && record.Results != null)
        {
            stop.StoppedThreadId = record.Results.GetIntOrDefault("current-thread-id", -1);
        }

        ManualResetEvent hiddenStep = Interlocked.Exchange<ManualResetEvent>(ref this.hiddenStepEvent, null);
        if (hiddenStep != null)
        {
            hiddenStep.Set();
        }
        else {
            this.canNotifyStop = false;
            this.PublishStop(stop);
        }
    }

    protected bool CanNotifyStop {
        get {
            return this.canNotifyStop;
        }
    }

    /// <summary>
    /// The three handler sets run in a fixed order on the same StopEvent, and whatever they leave
    /// in its reason and context is copied back; a null message keeps the original. The provider
    /// remembers the stop so leases taken by handlers can return it.
    /// </summary>
    protected virtual void PopulateStopInfo(StopRecord stop, StopEvent stopEvent) {
        this.stopLockProvider.Stop = stop;
        if (this.beforeStop != null) {
            this.beforeStop(this, stopEvent);
        }
        if (this.afterStop != null) {
            this.afterStop(this, stopEvent);
        }
        if (this.stopFinalizing != null)
        {
            this.stopFinalizing(this, stopEvent);
        }

        stop.StopReason = stopEvent.StopReason;
        stop.StopBreakpoint = stopEvent.Context;
        if (stopEvent.Message != null) {
            stop.Message = stopEvent.Message;
        }
    }

    /// <summary>
    /// Called when a StopLock is disposed. Only the release that drops the hold count to zero acts:
    /// it sends a queued resume command, or continues when AutoResumeCheck says so, or finishes the
    /// held stop. With a consolidation timeout the decision can be postponed to ExecutionState's
    /// timer, which calls OnResumeReady.
    /// </summary>
    private void ReleaseStopLease(global::CommandScope lease) {
        ExecutionState.ResumeRequest request = this.state.ReleaseHold(this.Settings.TemporaryBreakConsolidationTimeout);

        if (request == null) {
            return;
        }
        string output;
        if (request.Command != null) {
            this.ResumeTarget(request.Command, request.IsAsync, out output);
        } else if (this.AutoResumeCheck?.Invoke() ?? false) {
            this.ResumeContinue(out output);
            this.ResumeExecution();
        } else {
            this.FinishStop(request.StopRecord, false);
        }
    }

    public void IncrementInterruptRequests() {
        Interlocked.Increment(ref interruptRequests);
    }
    /// <summary>
    /// Only one hidden step may be pending; a second call before the first is consumed or ended
    /// throws. The caller waits on the returned event, which the next finished stop sets instead of
    /// publishing.
    /// </summary>
    public ManualResetEvent BeginHiddenStep() {
        this.LogMessage("Performing hidden step...");
        ManualResetEvent stepEvent = new ManualResetEvent(false);
        if (Interlocked.CompareExchange<ManualResetEvent>(ref this.hiddenStepEvent, stepEvent, null) != null) {
            throw new Exception("Hidden step already initiated");
        }
        return stepEvent;
    }
    /// <summary>
    /// Drops the pending step without setting its event, so the next stop is published normally.
    /// </summary>
    public void EndHiddenStep() {
        this.hiddenStepEvent = null;
    }
    public event CommandSendingHandler CommandSending {
        add {
            CommandSendingHandler current = this.commandSending;
            CommandSendingHandler original;
            do
            {
                original = current;
                CommandSendingHandler updated = (CommandSendingHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<CommandSendingHandler>(ref this.commandSending, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            CommandSendingHandler current = this.commandSending;
            CommandSendingHandler original;
            do
            {
                original = current;
                CommandSendingHandler updated = (CommandSendingHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<CommandSendingHandler>(ref this.commandSending, updated, original);
            }
            while ((object)current != (object)original);
        }
    }

    #region SendCommand functions and requests

    public bool ResumeTarget(string command, bool isStep, out string error)
    {
        MiResponse response;
        return this.TryResumeTarget(command, isStep, out error, out response);
    }

    /// <summary>
    /// Sends a resume command after CommandSending handlers may rewrite the command and step flag.
    /// A pending interrupt request consumes the resume: nothing is sent, a forced stop is reported
    /// and true returned. Otherwise interceptors may cancel; any failure forces the state to
    /// Stopped and reports a forced stop, with error holding gdb's reply or a default text.
    /// </summary>
    public bool TryResumeTarget(string command, bool isStep, out string error, out MiResponse response) {

        if (this.commandSending != null) {
            this.commandSending(this, ref command, ref isStep);
        }
        bool interrupted = false;
        // The lock keeps the check and decrement together, so when two resumes race for one
        // request only one of them sees it.
        lock (this.interruptLock) {
            if (this.interruptRequests != 0) {
                interrupted = true;
                Interlocked.Decrement(ref this.interruptRequests);
            }
        }

        error = null;
        response = null;

        if (interrupted) {
            this.ReportForcedStop(null);
            return true;
        }

        bool cancelled = false;
        this.CheckResumeInterceptors(ref cancelled, isStep);

        bool succeeded;
        if (!cancelled) {
            response = this.ExecuteRawCommand(command, (isStep ? CommandKind.ResumeStep : CommandKind.Resume), null);
            if (response?.RawOutput == null) {
                succeeded = false;
            } else {
                // '^running', '^done' and '^connected' count as success, including the '^running'
                // that ExecuteRawCommand returns for a queued resume; any other reply, or none, is
                // a failure.
                succeeded = (response.RawOutput.StartsWith("^running") || response.RawOutput.StartsWith("^done") || response.RawOutput.StartsWith("^connected"));
            }
        } else {
            succeeded = false;
        }
        if (!succeeded) {
            error = ((response != null) ? response.RawOutput : null) ?? "Failed to resume session";
            this.state.ForceStopped();
            this.ReportForcedStop(null);
        }

        return succeeded;
    }

    /// <summary>
    /// Interceptors are skipped while a hidden step is pending; each is invoked with (session,
    /// isStep) and any exception is rethrown wrapped with the handler's type and method. A plugin
    /// whose ResetThreadState returns false cancels the resume.
    /// </summary>
    protected virtual void CheckResumeInterceptors(ref bool cancel, bool isStep) {
        if (this.commandIntercepted != null && this.hiddenStepEvent == null)
        {
            Delegate[] invocationList = this.commandIntercepted?.GetInvocationList();
            foreach (Delegate handler in invocationList ?? new Delegate[0])
            {
                try
                {
                    handler.DynamicInvoke(new object[]
                    {
                        this,
                        isStep
                    });
                }
                catch (Exception innerException)
                {
                    throw new System.Reflection.TargetInvocationException(string.Format("Exception while invoking {0}.{1}", handler.Method.DeclaringType, handler.Method), innerException);
                }
            }
        }
        if (this.VirtualThreads != null && !this.VirtualThreads.ResetThreadState())
        {
            cancel = true;
        }
    }

    protected MiResultParser.MiRecord ParseCommandResult(MiResponse response, bool logErrors = true, bool forceFull = false) {
        return response == null ? null : this.ParseOutputRecord(response.RawOutput, logErrors, forceFull);
    }

    /// <summary>
    /// Full parsing is requested for untagged versions or when forceFull is set; text that does not
    /// parse is echoed to the log as plain output and null is returned.
    /// </summary>
    protected MiResultParser.MiRecord ParseOutputRecord(string text, bool logErrors = true, bool forceFull = false) {
        if (text == null) {
            return null;
        }
        MiResultParser.MiRecord record = this.Parser.ParseRecord(text, logErrors, !this.version.IsTagged | forceFull);
        if (record == null) {
            this.HandleAsyncRecord(text, true, TokenKind.Identifier, null, DateTime.Now);
        }
        return record;
    }
    /// <summary>
    /// Returns the record only for a 'done' result with results; otherwise null, with error set to
    /// the 'msg' of an 'error' record or to an empty string.
    /// </summary>
    protected MiResultParser.MiRecord ExtractDoneRecord(MiResponse response, out string error, bool forceFull = false) {
        error = "";
        if (response == null) {
            return null;
        }
        MiResultParser.MiRecord record = this.ParseOutputRecord(response.RawOutput, true, forceFull);
        if (record == null || record.Payload != "done" || record.Results == null) {
            if (record != null && record.Payload == "error" && record.Results != null) {
                error = record.Results.GetValueText("msg");
            }
            if (error == null) {
                error = "";
            }
            return null;
        }
        return record;
    }
    protected MiResultParser.MiRecord ExecuteDoneCommand(string format, params object[] args) {
        MiResponse response = this.ExecuteCommand(format, args);
        MiResultParser.MiRecord record = this.ParseCommandResult(response);
        if (record == null || record.Payload != "done" || record.Results == null) {
            return null;
        }
        return record;
    }
    /// <summary>
    /// Like ExecuteDoneCommand but passes logErrors false to the parser; an unparsable reply is
    /// still echoed as plain output.
    /// </summary>
    protected MiResultParser.MiRecord ExecuteDoneCommandOnce(string format, params object[] args) {
        MiResponse response = this.ExecuteCommand(format, args);
        MiResultParser.MiRecord record = this.ParseCommandResult(response, false, false);
        if (record == null || record.Payload != "done" || record.Results == null) {
            return null;
        }
        return record;
    }
    /// <summary>
    /// Same checks as ExtractDoneRecord, but sends the command itself.
    /// </summary>
    protected MiResultParser.MiRecord ExecuteDoneCommandWithError(string format, out string error, params object[] args) {
        MiResultParser.MiRecord record = this.ParseCommandResult(this.ExecuteCommand(format, args));
        if (record == null || record.Payload != "done" || record.Results == null) {
            error = "";
            if (record != null && record.Payload == "error" && record.Results != null) {
                error = record.Results.GetValueText("msg");
            }
            if (error == null) {
                error = "";
            }
            return null;
        }
        error = "";
        return record;
    }

    /// <summary>
    /// True whenever the target is neither Running nor Resuming, or when gdb is set up to take
    /// commands while running or in async mode.
    /// </summary>
    public bool CanAcceptCommands {
        get {
            return this.state.IsStopPending || this.Settings.CanAcceptCommandsWhileRunning || this.Settings.EnableAsyncExecutionMode;
        }
    }
    /// <summary>
    /// Raised by PublishStop just before StopPublished, and only when no stop listener consumed the
    /// stop.
    /// </summary>
    public event PipeDataHandler StopReported {
        add {
            PipeDataHandler current = this.stopReported;
            PipeDataHandler original;
            do
            {
                original = current;
                PipeDataHandler updated = (PipeDataHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<PipeDataHandler>(ref this.stopReported, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            PipeDataHandler current = this.stopReported;
            PipeDataHandler original;
            do
            {
                original = current;
                PipeDataHandler updated = (PipeDataHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<PipeDataHandler>(ref this.stopReported, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    public event PipeDataHandler StopPublished {
        add {
            PipeDataHandler current = this.stopPublished;
            PipeDataHandler original;
            do
            {
                original = current;
                PipeDataHandler updated = (PipeDataHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<PipeDataHandler>(ref this.stopPublished, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            PipeDataHandler current = this.stopPublished;
            PipeDataHandler original;
            do
            {
                original = current;
                PipeDataHandler updated = (PipeDataHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<PipeDataHandler>(ref this.stopPublished, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// First of the three handler sets PopulateStopInfo runs for every stop, before ExecutionState
    /// decides what follows.
    /// </summary>
    public event GdbStopHandler BeforeStop {
        add {
            GdbStopHandler current = this.beforeStop;
            GdbStopHandler original;
            do
            {
                original = current;
                GdbStopHandler updated = (GdbStopHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<GdbStopHandler>(ref this.beforeStop, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            GdbStopHandler current = this.beforeStop;
            GdbStopHandler original;
            do
            {
                original = current;
                GdbStopHandler updated = (GdbStopHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<GdbStopHandler>(ref this.beforeStop, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// StopWaitQueue subscribes here in the constructor, so waiters receive their leases during
    /// this phase.
    /// </summary>
    public event GdbStopHandler AfterStop {
        add {
            GdbStopHandler current = this.afterStop;
            GdbStopHandler original;
            do
            {
                original = current;
                GdbStopHandler updated = (GdbStopHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<GdbStopHandler>(ref this.afterStop, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            GdbStopHandler current = this.afterStop;
            GdbStopHandler original;
            do
            {
                original = current;
                GdbStopHandler updated = (GdbStopHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<GdbStopHandler>(ref this.afterStop, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Runs last, so its changes to the StopEvent are the ones copied back into the stop.
    /// </summary>
    public event GdbStopHandler StopFinalizing {
        add {
            GdbStopHandler current = this.stopFinalizing;
            GdbStopHandler original;
            do
            {
                original = current;
                GdbStopHandler updated = (GdbStopHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<GdbStopHandler>(ref this.stopFinalizing, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            GdbStopHandler current = this.stopFinalizing;
            GdbStopHandler original;
            do
            {
                original = current;
                GdbStopHandler updated = (GdbStopHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<GdbStopHandler>(ref this.stopFinalizing, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Arguments are the thread id and group id, from notify records, UpdateThreadIds or
    /// virtual-thread stops.
    /// </summary>
    public event ThreadEventHandler ThreadCreated {
        add {
            ThreadEventHandler current = this.threadCreated;
            ThreadEventHandler original;
            do
            {
                original = current;
                ThreadEventHandler updated = (ThreadEventHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<ThreadEventHandler>(ref this.threadCreated, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            ThreadEventHandler current = this.threadCreated;
            ThreadEventHandler original;
            do
            {
                original = current;
                ThreadEventHandler updated = (ThreadEventHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<ThreadEventHandler>(ref this.threadCreated, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    public event ThreadEventHandler ThreadExited {
        add {
            ThreadEventHandler current = this.threadExited;
            ThreadEventHandler original;
            do
            {
                original = current;
                ThreadEventHandler updated = (ThreadEventHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<ThreadEventHandler>(ref this.threadExited, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            ThreadEventHandler current = this.threadExited;
            ThreadEventHandler original;
            do
            {
                original = current;
                ThreadEventHandler updated = (ThreadEventHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<ThreadEventHandler>(ref this.threadExited, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Raised by OnPipeClosed after the session has ended and the pipe closed.
    /// </summary>
    public event ProjectLoadedHandler TargetPaused {
        add {
            ProjectLoadedHandler current = this.targetPaused;
            ProjectLoadedHandler original;
            do
            {
                original = current;
                ProjectLoadedHandler updated = (ProjectLoadedHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<ProjectLoadedHandler>(ref this.targetPaused, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            ProjectLoadedHandler current = this.targetPaused;
            ProjectLoadedHandler original;
            do
            {
                original = current;
                ProjectLoadedHandler updated = (ProjectLoadedHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<ProjectLoadedHandler>(ref this.targetPaused, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Called by CheckResumeInterceptors before each resume that is not part of a hidden step.
    /// </summary>
    public event CommandInterceptHandler CommandIntercepted {
        add {
            CommandInterceptHandler current = this.commandIntercepted;
            CommandInterceptHandler original;
            do
            {
                original = current;
                CommandInterceptHandler updated = (CommandInterceptHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<CommandInterceptHandler>(ref this.commandIntercepted, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            CommandInterceptHandler current = this.commandIntercepted;
            CommandInterceptHandler original;
            do
            {
                original = current;
                CommandInterceptHandler updated = (CommandInterceptHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<CommandInterceptHandler>(ref this.commandIntercepted, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Called by CheckCommandTimeout on each 100 ms wait slice; a handler that sets its ref flag
    /// ends the wait as a timeout.
    /// </summary>
    public event PipeMessageHandler WaitCheck {
        add {
            PipeMessageHandler current = waitCheck;
            PipeMessageHandler original;
            do
            {
                original = current;
                PipeMessageHandler updated = (PipeMessageHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<PipeMessageHandler>(ref waitCheck, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            PipeMessageHandler current = waitCheck;
            PipeMessageHandler original;
            do
            {
                original = current;
                PipeMessageHandler updated = (PipeMessageHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<PipeMessageHandler>(ref waitCheck, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Raised once per interactive command when a '&gt;' line shows gdb waiting for more input; the
    /// handler gets the command and the active channel.
    /// </summary>
    public event PendingCommandHandler PendingCommandHandled {
        add {
            PendingCommandHandler current = this.pendingCommandHandled;
            PendingCommandHandler original;
            do
            {
                original = current;
                PendingCommandHandler updated = (PendingCommandHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<PendingCommandHandler>(ref this.pendingCommandHandled, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            PendingCommandHandler current = this.pendingCommandHandled;
            PendingCommandHandler original;
            do
            {
                original = current;
                PendingCommandHandler updated = (PendingCommandHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<PendingCommandHandler>(ref this.pendingCommandHandled, updated, original);
            }
            while ((object)current != (object)original);
        }
    }

    /// <summary>
    /// Receives every non-empty incoming line before skipping and channel processing.
    /// </summary>
    public event LogEntryHandler RawOutputReceived {
        add {
            LogEntryHandler current = this.rawOutputReceived;
            LogEntryHandler original;
            do
            {
                original = current;
                LogEntryHandler updated = (LogEntryHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<LogEntryHandler>(ref this.rawOutputReceived, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            LogEntryHandler current = this.rawOutputReceived;
            LogEntryHandler original;
            do
            {
                original = current;
                LogEntryHandler updated = (LogEntryHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<LogEntryHandler>(ref this.rawOutputReceived, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    /// <summary>
    /// Receives log entries for both directions from HandleAsyncRecord, with the command context
    /// when there is one.
    /// </summary>
    public event LogEntryHandler OutputReceived {
        add {
            LogEntryHandler current = outputReceived;
            LogEntryHandler original;
            do
            {
                original = current;
                LogEntryHandler updated = (LogEntryHandler)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<LogEntryHandler>(ref outputReceived, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            LogEntryHandler current = outputReceived;
            LogEntryHandler original;
            do
            {
                original = current;
                LogEntryHandler updated = (LogEntryHandler)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<LogEntryHandler>(ref outputReceived, updated, original);
            }
            while ((object)current != (object)original);
        }
    }

    #endregion
    #region Log redirects
    public event Action<string> LogMessageReceived {
        add {
            Action<string> current = this.logMessageReceived;
            Action<string> original;
            do
            {
                original = current;
                Action<string> updated = (Action<string>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<Action<string>>(ref this.logMessageReceived, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            Action<string> current = this.logMessageReceived;
            Action<string> original;
            do
            {
                original = current;
                Action<string> updated = (Action<string>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<Action<string>>(ref this.logMessageReceived, updated, original);
            }
            while ((object)current != (object)original);
        }
    }
    protected void LogMessage(string message) {
        if (this.logMessageReceived != null) {
            this.logMessageReceived(message);
        }
    }
    protected virtual void HandleAsyncRecord(string text, bool isOutput, TokenKind kind, object context, DateTime time) {
        if (this.outputReceived != null) {
            this.outputReceived(this, (ToggleState)(isOutput ? 0 : 1), kind, text, context, time);
        }
    }
    protected void LogWithKind(TokenKind kind, string text) {
        this.HandleAsyncRecord(text, true, kind, null, default(DateTime));
    }
    #endregion
    #region General Communications
    /// <summary>
    /// Without a stop, one is built for the current thread with a reason chosen by whether a
    /// break-in was requested. It is finished with force, so it is delivered even before any resume
    /// was sent, and the break-in flag is then cleared.
    /// </summary>
    public void ReportForcedStop(StopRecord stop = null) {
        StopRecord record = stop;
        if (stop == null) {
            record = StopRecord.ForThread(this.CurrentThreadId, (GDBController.KnownStopReason)(this.breakInRequested ? 7 : 9));
        }
        this.FinishStop(record, true);
        this.breakInRequested = false;
    }
    /// <summary>
    /// Publishes an entry-point stop directly, bypassing FinishStop, so EntryPointReached is not
    /// set here; nothing is published while a hidden step is pending.
    /// </summary>
    public void ReportEntryPoint() {
        if (this.hiddenStepEvent == null) {
            this.PublishStop(StopRecord.ForThread(this.CurrentThreadId, GDBController.KnownStopReason.EntryPoint));
        }

        this.breakInRequested = false;
    }
    /// <summary>
    /// A null stop is ignored.
    /// </summary>
    protected void SetPendingStop(StopRecord stop) {
        this.state.SetPendingStop(stop);
    }

    /// <summary>
    /// Writes the command straight to the connection and logs it as sent, without a channel or
    /// waiting for a reply. Unless force is set it is dropped while commands are not accepted;
    /// alreadyLocked skips taking commandLock.
    /// </summary>
    public bool SendCommandWhenReady(string command, bool force, bool alreadyLocked = false) {
        Func<bool> func = delegate () {
            if (!this.CanAcceptCommands && !force) {
                return false;
            }
            this.HandleAsyncRecord(command, false, TokenKind.Newline, null, DateTime.Now);
            this.connection.Send(command);
            return true;
        };
        if (!alreadyLocked) {
            lock (this.commandLock) {
                return func();
            }
        }
        return func();
    }

    #endregion
    #region Return values

    /// <summary>
    /// With virtual threads an explicit id is selected in the plugin and answered with a made-up
    /// '^done'; otherwise the plugin is reset and gdb is skipped when it is already on that thread.
    /// Plugin exceptions become a made-up '^error' carrying the message. Without a thread null is
    /// returned; else -thread-select is sent and the selection recorded only on success.
    /// </summary>
    internal MiResponse SelectThread(ThreadContext thread) {

        if (this.VirtualThreads != null) {
            try {
                if (thread.IsExplicit) {
                    this.VirtualThreads.SelectThread(thread.Id);
                    return new MiResponse(){RawOutput="^done"};
                }
                else {
                    this.VirtualThreads.ResetThreadState();
                    lock (this.selection) {
                        if (this.selection.ThreadId == thread.Id) {
                            return new MiResponse(){RawOutput="^done"};
                        }
                    }
                }

            } catch (Exception ex)
            {
                return new MiResponse(){RawOutput="^error,msg=\"" + ex.Message + "\""};
            }

        }
        if (!thread.HasThread) {
            return null;
        }
        lock (this.selection) {
            MiResponse response = this.ExecuteCommand("-thread-select "+thread.ToString());
            if (response != null && response.Succeeded) {
                this.selection.ThreadId = thread.Id;
            }
            return response;
        }
    }


    #endregion
    #region Frame and thread sensitive commands

    internal MiResultParser.MiRecord ExecuteFrameCommand(string command, ThreadContext thread, int frame, bool withToken = false, bool forceFull = false) {
        string error;
        return this.ExecuteFrameSensitiveCommand2(command, thread, frame, out error, withToken, forceFull);
    }

    /// <summary>
    /// Runs command in the given thread and frame. When gdb takes --thread and --frame and no
    /// plugin is active, they go after the command name: '-stack-list-locals 1' on thread 3 frame 2
    /// becomes '-stack-list-locals --frame 2 --thread 3 1', retried without --thread on 'Invalid
    /// thread id'. Otherwise thread and frame are selected first.
    /// </summary>
    internal MiResultParser.MiRecord ExecuteFrameSensitiveCommand2(string command, ThreadContext thread, int frame, out string error, bool withToken = false, bool forceFull = false) {
        LogMessage(string.Format("ExecuteFrameSensitiveCommand({0}, {1}, {2})", command, thread, frame));

        // A frame without a thread is ignored.
        if (frame != -1 && !thread.HasThread)
        {
            frame = -1;
        }
        if (this.Settings.Features.UseFrameParameter && this.VirtualThreads==null)
        {
            int spaceIndex = command.IndexOf(' ');
            string text = command;
            string arguments = "";
            if (spaceIndex != -1)
            {
                text = command.Substring(0, spaceIndex);
                arguments = command.Substring(spaceIndex);
            }

            if (frame != -1)
            {
                text = text + " --frame " + frame.ToString();
            }
            string backup = text;
            if (thread.HasThread)
            {
                text = text + " --thread " + thread.Id.ToString();
            }
            object context = withToken ? TokenContext : null;
            MiResponse response = this.ExecuteRawCommand(text + arguments, CommandKind.Standard, context);

            if (response != null && response.RawOutput != null && response.RawOutput.StartsWith("^error") && response.RawOutput.Contains("Invalid thread id"))
            {
                text = backup;

                response = this.ExecuteRawCommand(text + arguments, CommandKind.Standard, context);
            }

            // A null response falls through to the selection path below and the command is tried
            // again there.
            if (response != null)
            {
                return this.ExtractDoneRecord(response, out error, forceFull);
            }
        }

        // Holding the selection lock keeps the thread switch, frame switch and command together
        // against other callers.
        lock (selection) {
            bool threadChanged = NeedsThreadSwitch(thread);
            if (threadChanged) {
                MiResponse response = this.SelectThread(thread);
                bool unknownThreadZero = false;
                // When gdb does not know thread 0, the session switches to single-threaded mode
                // for good and runs the command without selecting a thread.
                if (response != null && thread.Id == 0 && response.RawOutput.Contains("Thread ID 0 not known")) {
                    this.Settings.ForceSingleThreadedMode = true;
                    unknownThreadZero = true;
                }
                if (response == null || !response.Succeeded) {
                    if (!unknownThreadZero) {
                        error = "";
                        return null;
                    }
                }
                threadChanged = true;
            }
            // The frame is selected again when it differs from the remembered one or the thread
            // just changed, because the remembered frame belonged to the old thread.
            if (frame != -1 && (frame != this.selection.FrameLevel || threadChanged))
            {
                if (ExecuteCommand("-stack-select-frame "+frame.ToString())?.Succeeded != true)
                {
                    error = "";
                    return null;
                }
                this.selection.FrameLevel = frame;
            }
            MiResponse result;
            if (withToken) {
                result = this.ExecuteCommandWithToken(command);
            } else {
                result = this.ExecuteCommand(command);
            }
            return this.ExtractDoneRecord(result, out error, false);
        }

    }
    /// <summary>
    /// With a plugin every given thread is selected again through SelectThread; in forced
    /// single-threaded mode no switch happens.
    /// </summary>
    private bool NeedsThreadSwitch(ThreadContext thread) {
        if (!thread.HasThread) {
            return false;
        }
        if (this.VirtualThreads != null) {
            return true;
        }
        return (thread.Id != this.selection.ThreadId && !this.Settings.ForceSingleThreadedMode);
    }

    /// <summary>
    /// Sends one command and blocks until its reply is complete. Returns null when the session
    /// ended, gdb exited, commands are not accepted, another command is in flight on this thread,
    /// sending fails or the wait times out. Resume commands first go through ExecutionState: while
    /// a lease is held or a stop is analysed, the command is queued and a made-up '^running' is
    /// returned.
    /// </summary>
    private MiResponse ExecuteRawCommand(string command, CommandKind kind, object context)
    {
        this.LogMessage(string.Format("ExecuteRawCommand({0}, {1})", command, kind));

        try
        {
            Interlocked.Increment(ref ActiveCommands);
            // Checked before taking the lock; gdbExited is checked again under channelLock just
            // before sending.
            if (this.sessionEnded || command == null || this.gdbExited)
            {
                this.LogMessage(string.Format("Aborting commands: ({0}/{1})", this.sessionEnded, this.gdbExited));
                return null;
            }
            // Target-selection commands give derived classes a chance to prepare first.
            if (command.StartsWith("target ") || command.StartsWith("-target-select "))
            {
                this.PrepareCommandTarget();
            }
            DateTime now = DateTime.Now;
            lock (this.commandLock)
            {
                if (!this.CanAcceptCommands)
                {
                    this.LogMessage("Cannot accept command: target is not ready (" + this.state.StateName + ")");
                    return null;
                }
                if (this.commandRunning)
                {
                    this.LogMessage("Cannot accept command: another command is already running");
                    this.ReportBusy();
                    return null;
                }
                bool isResume = kind == CommandKind.Resume || kind == CommandKind.ResumeStep;
                this.hardwareBreakpointError = false;
                if (isResume) {
                    // A pending signal turns a plain continue into 'signal <name>' once; the
                    // exchange clears it.
                    if (this.pendingSignal != null && command == ContinueCommand) {
                        command = "signal " + Interlocked.Exchange<string>(ref this.pendingSignal, null);
                    }
                    bool resumeStarted;
                    ExecutionState.ModuleEventChange moduleEventChange;
                    this.state.TryBeginResume(command, kind == CommandKind.ResumeStep, out resumeStarted, out moduleEventChange);

                    // The queued command is sent later, when the hold ends, so the caller sees
                    // success now.
                    if (!resumeStarted)
                    {
                        return new MiResponse{RawOutput="^running"};
                    }
                    // When gdb's breakpoint notifications are not reliable, switching between
                    // stepping and other resumes turns module event handling on or off, which
                    // updates stop-on-solib-events.
                    if (this.Settings.IgnoreModuleEventsWhileStepping && !this.Settings.Features.ReliableBreakpointNotifications)
                    {
                        switch (moduleEventChange)
                        {
                        case ExecutionState.ModuleEventChange.EnableModuleSkip:
                            this.HandleModuleEvents = true;
                            break;
                        case ExecutionState.ModuleEventChange.DisableModuleSkip:
                            this.HandleModuleEvents = false;
                            break;
                        }
                    }
                }
                this.HandleAsyncRecord(command, false, TokenKind.Keyword, context, DateTime.Now);
                lock (this.channelLock)
                {
                    if (this.gdbExited)
                    {
                        this.LogMessage("Cannot accept command: gdb exited");
                        return null;
                    }

                    if (this.activeChannel is CommandResponseChannel)
                    {
                        ((CommandResponseChannel)this.activeChannel).Restart(context, this.version.IsTagged);
                    }
                    else {
                        this.activeChannel = new CommandResponseChannel(context, this.version.IsTagged, this.connection);
                    }
                }

                try
                {
                    if (this.connection != null) {
                        this.connection.Send(command);
                    }
                }
                catch
                {
                    this.LogMessage("Cannot send gdb line");
                    return null;
                }

                // Waits in 100 ms slices so the loop can notice a session end, answer an
                // interactive prompt and consult the timeout handlers.
                int timeout = 100;
                bool promptHandled = false;
                try
                {
                    this.commandRunning = true;
                    while (!this.activeChannel.WaitFor(timeout))
                    {
                        if (this.sessionEnded)
                        {
                            this.LogMessage("Cannot accept command: session ended");
                            return null;
                        }
                        if (kind == CommandKind.Interactive)
                        {
                            string[] lines = this.activeChannel.OutputLines;
                            // A line that is exactly '>' means gdb wants more input; handlers may
                            // feed it through the channel, and the loop stops if that completes
                            // the reply.
                            string prompt = (lines == null) ? null : lines.FirstOrDefault(outputLine => outputLine == ">");
                            if (prompt != null && !promptHandled)
                            {
                                promptHandled = true;
                                pendingCommandHandled?.Invoke(this, command, this.activeChannel);
                                if (this.activeChannel.WaitFor(0)) {
                                    break;
                                }
                            }
                        }
                        if (!this.CheckCommandTimeout(command, false, this.activeChannel.CompletionHandle, DateTime.Now - now))
                        {
                            this.LogMessage("GDB command timed out");
                            return null;
                        }
                    }
                }
                finally
                {
                    this.commandRunning = false;
                }
                lock (this.channelLock)
                {
                    // activeChannel stays in place after the reply and is restarted by the next
                    // command.
                    MiResponse result = (this.activeChannel as CommandResponseChannel).TakeResponse();
                    if (result == null)
                    {
                        this.LogMessage("GDB command: no result");
                    }
                    else {
                        this.LogMessage("GDB command result:"+result.RawOutput);
                    }
                    return result;
                }
            }
        }
        finally
        {
            Interlocked.Decrement(ref ActiveCommands);
        }
    }
    /// <summary>
    /// Empty hook for derived classes, run before 'target' and '-target-select' commands are sent.
    /// </summary>
    protected internal virtual void PrepareCommandTarget()
    {
    }

    private void ReportBusy() {
    }

    /// <summary>
    /// Sends several MI commands at once, each with its own numeric token, and waits for all
    /// replies from the parallel channel. Non-MI and -exec commands throw before anything is sent.
    /// With nextToken 1000 and commands '-a' and '-b', '1000-a' and '1001-b' go out and nextToken
    /// becomes 1002. Returns null when refused or timed out.
    /// </summary>
    public MiResponse[] ExecuteParallelCommands(string[] commands) {
        if (commands.Length == 0) {
            return new MiResponse[0];
        }
        DateTime now = DateTime.Now;
        foreach (string text in commands)
        {
            if (!text.StartsWith("-") || text.StartsWith("-exec"))
            {
                throw new ArgumentException("Cannot execute " + text + " in parallel mode");
            }

        }

        lock (commandLock) {
            if (!this.CanAcceptCommands) {
                return null;
            }
            if (this.commandRunning) {
                this.ReportBusy();
                return null;
            }
            try {
                this.commandRunning = true;
                lock (channelLock) {
                    if (this.gdbExited) {
                        this.LogMessage("Cannot accept command: gdb exited");
                        return null;
                    }
                    activeChannel = new ParallelResponseChannel(this.nextToken, (uint)commands.Length);
                }

                foreach (string text in commands) {
                    string tokenized = nextToken++.ToString()+text;

                    HandleAsyncRecord(tokenized, false, TokenKind.Keyword, null, DateTime.Now);
                    connection.Send(tokenized);
                }
                int timeout = 100;
                while (!activeChannel.WaitFor(timeout)) {
                    if (!this.CheckCommandTimeout(null, false, this.activeChannel.CompletionHandle, DateTime.Now - now))
                    {
                        return null;
                    }
                }
                lock (channelLock) {
                    MiResponse[] results = (activeChannel as ParallelResponseChannel).TakeResponses();
                    activeChannel = null;
                    return results;
                }
            } finally {
                commandRunning = false;
            }
        }

    }

    #endregion
    #region Direct mi API

    /// <summary>
    /// Uses the '-gdb-set name value' form, while SetGdbVariable puts '=' between name and value.
    /// </summary>
    public MiResponse SetGdbSetting(string name, string value) {
        return this.ExecuteCommand("-gdb-set {0} {1}", new object[] {
            name,
            value});
    }

    public string GetGdbSetting(string name) {
        return this.ExecuteDoneCommand("-gdb-show {0}", new object[]{name})?.Results?.GetValueText("value");
    }
    public MiResponse ExecuteCommand(string format, params object[] args) {
        return this.ExecuteRawCommand(string.Format(format, args), CommandKind.Standard, null);
    }
    public MiResponse ExecuteCommandWithToken(string format, params object[] args) {
        return this.ExecuteRawCommand(string.Format(format, args), CommandKind.Standard, TokenContext);
    }
    public bool EvaluateProbe(bool force) {
        return this.SendCommandWhenReady(EvaluateProbeCommand, force, true);
    }
    /// <summary>
    /// Gets a lease keeping the target stopped: at once when it is stopped or a stop is being
    /// handled, otherwise after the stop handler interrupts it and the next AfterStop hands one
    /// over. Timeout -1 waits until the timeout handlers give up; giving up marks the waiter
    /// abandoned but still returns a lease granted by then. Null when interrupting fails.
    /// </summary>
    public global::CommandScope AwaitStopLease(int timeout) {
        StopWaitQueue.StopWaiter waiter = this.stopWaitQueue.CreateWaiter(this.stopHandler, this.state, this.stopLockProvider, this.connection, this);
        if (waiter == null) {
            return null;
        }
        if (waiter.Lease != null) {
            return waiter.Lease;
        }
        if (timeout == -1) {
            DateTime start = DateTime.Now;
            while (!waiter.Signal.WaitOne(100, false)) {
                if (!this.CheckCommandTimeout("(break-in request)", true, waiter.Signal, DateTime.Now - start)) {
                    return waiter.GetCompletedLease();
                }
            }
        } else if (!waiter.Signal.WaitOne(timeout, false)) {
            return waiter.GetCompletedLease();
        }
        return waiter.Lease;
    }
    public MiResponse SetGdbVariable(string name, string value) {
        return this.ExecuteCommand("-gdb-set {0} = {1}", new object[] {
            name,
            value});
    }
    public MiResponse SetGdbVariableInt(string name, int value) {
        return this.SetGdbVariable(name, value.ToString());
    }
    /// <summary>
    /// In async mode, unless ConfigureAsyncMode demanded a stop, commands may run while the target
    /// runs, so a lease that holds nothing is returned. Throws OperationCanceledException once the
    /// session ended, returns null after gdb exited, and otherwise waits with no fixed timeout.
    /// </summary>
    public global::CommandScope RequestStopLease(bool allowAsync) {
        if (allowAsync && this.Settings.EnableAsyncExecutionMode && !this.stopRequiredInAsyncMode) {
            return new NullLease();
        }
        if (this.sessionEnded) {
            throw new OperationCanceledException();
        }
        if (this.gdbExited) {
            return null;
        }
        return this.AwaitStopLease(-1);
    }
    public IDisposable BeginCommandScope() {
        return new CommandScope(this);
    }
    /// <summary>
    /// Interrupts the target unless that is not needed: during stop analysis or delayed handling
    /// the stop is marked deferred and true returned; an already stopped target just gets a forced
    /// stop report, unless AutoResumeCheck asks for an interrupt. Otherwise it waits as
    /// WaitForTargetStop does and returns the stop handler's result.
    /// </summary>
    public bool ResumeExecution() {
        ExecutionState.ResumeDecision decision = this.state.ClassifyStop();
        // Set before classifying, so both the forced stop below and the coming stop record count
        // as a break-in.
        this.breakInRequested = true;
        if (decision == ExecutionState.ResumeDecision.AlreadyStopped) {
            if (this.AutoResumeCheck?.Invoke() ?? false) {
                decision = ExecutionState.ResumeDecision.Proceed;
            }
        }
        switch (decision) {
        case ExecutionState.ResumeDecision.Deferred:
            return true;
        case ExecutionState.ResumeDecision.AlreadyStopped:
            this.ReportForcedStop(null);
            return true;
        default:
            if (this.stopHandler == null) {
                return false;
            }
            this.WaitForTargetStop();
            return this.stopHandler.Execute(this.connection, this.commandScopeCount > 0);
        }
    }
    /// <summary>
    /// Without immediate it first waits as WaitForTargetStop does; returns the connection's TryOpen
    /// result, or false without a connection.
    /// </summary>
    public bool RequestBreakIn(bool immediate = false) {
        if (this.connection == null) {
            return false;
        }
        if (!immediate) {
            this.WaitForTargetStop();
        }
        return this.connection.TryOpen();
    }
    /// <summary>
    /// Disposing the lease after the command may resume the target or finish a held stop.
    /// </summary>
    protected MiResponse ExecuteWithStopLease(bool allowAsync, string format, params object[] args) {
        using (global::CommandScope lease = this.RequestStopLease(allowAsync)) {
            if (lease == null) {
                return null;
            }
            return this.ExecuteCommand(format, args);
        }
    }
    public MiResponse ExecuteCliCommand(string format, params object[] args) {
        return this.ExecuteRawCommand(string.Format(format, args), CommandKind.Cli, null);
    }
    public MiResponse ExecuteCliCommandWithToken(string format, params object[] args) {
        return this.ExecuteRawCommand(string.Format(format, args), CommandKind.Cli, TokenContext);
    }
    public MiResponse ExecuteConsoleCommand(object context, string command) {
        return this.ExecuteRawCommand(command, CommandKind.Interactive, context);
    }
    /// <summary>
    /// Routes user input: empty lines and '#' comments are ignored, -exec- commands other than
    /// -exec-interrupt go through TryResumeTarget so the state machine sees them, other '-' lines
    /// run as MI commands and the rest as CLI. For example '-exec-next' resumes and 'info threads'
    /// runs as CLI.
    /// </summary>
    public MiResponse ExecuteUserCommand(string command) {
        if (string.IsNullOrEmpty(command) || command.StartsWith("#")) {
            return null;
        }
        if (command.Length > 0 && command[0] == '-') {
            if (command.StartsWith("-exec-") && !command.StartsWith("-exec-interrupt")) {
                string error;
                MiResponse response;
                this.TryResumeTarget(command, false, out error, out response);
                return response;
            }
            return this.ExecuteCommand("{0}", new object[] {
                command});
        }
        return this.ExecuteCliCommand("{0}", new object[] {
            command});
    }
    /// <summary>
    /// Null unless the command succeeded and produced output lines.
    /// </summary>
    public MiResponse ExecuteCliCommandChecked(string format, params object[] args)
    {
        MiResponse response = this.ExecuteCliCommand(format, args);
        if (response?.Succeeded != true) {
            return null;
        }
        if (response.OutputLines == null) {
            return null;
        }
        return response;
    }
    public MiResponse ExecuteCliCommandCheckedWithToken(string format, params object[] args) {
        MiResponse response = this.ExecuteCliCommandWithToken(format, args);
        if (response?.Succeeded != true) {
            return null;
        }
        if (response.OutputLines == null) {
            return null;
        }
        return response;
    }

    #endregion
    #region Execution control

    /// <summary>
    /// Starts at most one poller; a second call returns false.
    /// </summary>
    protected bool StartPolling(int interval) {
        if (this.pollingThread != null) {
            return false;
        }
        this.pollingThread = new Thread(new ParameterizedThreadStart(PollLoop));
        this.pollingThread.Start(interval);
        return true;
    }
    /// <summary>
    /// Every interval, when the target has been running at two consecutive checks, sends the probe
    /// command with force. For example with checks running, running, running, stopped, running: the
    /// first arms, the second and third send, the stopped check disarms, and the last arms again.
    /// Loops until the thread is aborted.
    /// </summary>
    private void PollLoop(object parameter) {
        int interval = (int)parameter;
        bool stoppedBefore = false;
        for (;;) {
            Thread.Sleep(interval);
            if (!this.state.IsStopPending)
            {
                if (stoppedBefore)
                {
                    this.EvaluateProbe(true);
                }
                stoppedBefore = true;
            }
            else {
                stoppedBefore = false;
            }
        }
    }
    /// <summary>
    /// Returns true to keep waiting; any WaitCheck handler that sets its ref flag ends the wait,
    /// and the elapsed time lets handlers decide when.
    /// </summary>
    protected virtual bool CheckCommandTimeout(string command, bool isBreakIn, EventWaitHandle handle, TimeSpan elapsed) {
        bool needsExtending = false;
        this.waitCheck?.Invoke(this, command, isBreakIn, handle, elapsed, ref needsExtending);
        return !needsExtending;
    }
    #endregion
    #region Connection and disconnection control

    public virtual void Dispose()
    {
        if (this.pollingThread != null) {
            this.pollingThread.Abort();
            this.pollingThread = null;
        }
        if (this.connection != null) {
            this.connection.Dispose();
        }
    }
    public bool HasGdbExited {
        get {
            return this.gdbExited;
        }
    }
    public void EndSession() {
        this.sessionEnded = true;
    }
    /// <summary>
    /// Gives up on a gdb that no longer answers: the session ends, the waiting command gets no
    /// response and gdb's process is let go.
    /// </summary>
    public void Terminate() {
        this.EndSession();
        this.CancelPendingCommands();
        this.DisposeProcess();
    }
    /// <summary>
    /// Stops waiting for the command in progress, so its caller gets no response and the session
    /// can go on shutting down.
    /// </summary>
    public void CancelPendingCommands() {
        lock (this.channelLock) {
            this.activeChannel?.Cancel();
        }
    }
    /// <summary>Lets go of the debugger's process once it was told to exit.</summary>
    protected void DisposeProcess() {
        this.connection?.Dispose();
    }
    /// <summary>The thread last selected in the debugger; null when none is.</summary>
    public int? SelectedThreadId {
        get {
            int threadId = this.selection.ThreadId;
            return threadId == -1 ? (int?)null : threadId;
        }
    }
    public bool IsTargetRunning {
        get {
            return this.state.IsRunningOrResuming;
        }
    }
    public bool HasDeferredStop {
        get {
            return this.state.HasDeferredWork;
        }
    }

    public bool IsResuming {
        get {
            return this.state.IsResuming;
        }
    }
    protected global::CommandScope CreateStopLease(bool requestContinue) {
        return this.stopLockProvider.Begin(requestContinue);
    }
    public bool IsTransportReady {
        get {
            return this.connection.IsOpen;
        }
    }
    public bool IsAsyncMode {
        get {
            return this.Settings.EnableAsyncExecutionMode;
        }
    }
    public bool AsyncSupportsBreakpoints {
        get {
            return this.Settings.AsyncModeSupportsBreakpoints;
        }
    }
    public bool IsNonStopMode {
        get {
            return this.Settings.EnableNonStopMode;
        }
    }
    /// <summary>
    /// Each setting is stored only after gdb accepts it, so when the second command fails the async
    /// mode is already changed and non-stop is not.
    /// </summary>
    public void ConfigureAsyncMode(bool asyncMode, bool nonStop, bool stopRequired)
    {
        if (!this.ExecuteCommand("-gdb-set target-async " + (asyncMode ? "on" : "off")).Succeeded)
        {
            throw new Exception("Failed to change async mode");
        }
        this.Settings.EnableAsyncExecutionMode = asyncMode;
        if (!this.ExecuteCommand("-gdb-set non-stop " + (nonStop ? "on" : "off")).Succeeded)
        {
            throw new Exception("Failed to change async mode");
        }
        this.Settings.EnableNonStopMode = nonStop;
        stopRequiredInAsyncMode = stopRequired;
    }


    public static readonly object TokenContext = new object();

    /// <summary>
    /// Waits up to 500 ms for the target to report running, logging a warning if it does not, then
    /// makes sure at least BreakInDelay ms passed since the last '*running'. For example running
    /// seen 120 ms ago with the default 300 sleeps 180 ms; a negative elapsed time skips the sleep.
    /// </summary>
    internal void WaitForTargetStop() {
        if (!runningEvent.WaitOne(500, false)) {
            HandleAsyncRecord("Sending a break-in request to a session that is already stopped. This may cause strange GDB behavior.", true, TokenKind.EndOfInput, null, default(DateTime));
        }
        DateTime lastRunning = lastRunningTime;
        TimeSpan elapsed = DateTime.Now - lastRunning;
        int elapsedMs = (int)elapsed.TotalMilliseconds;
        if (elapsedMs >= 0 && elapsedMs < BreakInDelay) {
            Thread.Sleep(BreakInDelay - elapsedMs);
        }
    }

    #endregion
    #region Resume control

    /// <summary>
    /// Appends ' -a' in non-stop mode and resumes through ResumeTarget as a non-step command.
    /// </summary>
    public bool ResumeContinue(out string error)
    {
        string text = ContinueCommand;
        if (this.Settings.EnableNonStopMode)
        {
            text += " -a";
        }
        return this.ResumeTarget(text, false, out error);
    }
    private void RequestContinue()
    {
        this.state.RequestContinue();
    }
    protected bool HasQueuedContinue()
    {
        return this.state.HasContinueRequest();
    }
    /// <summary>
    /// For tagged versions only, feeds an empty stopped record through HandleStoppedRecord,
    /// producing a stop with no reason text and no message.
    /// </summary>
    protected void EmitSyntheticStop()
    {
        if (this.version.IsTagged)
        {
            this.HandleStoppedRecord(new MiResultParser.MiRecord
            {
                Results = new MiResultParser.MiTuple()
            });
        }
    }
    /// <summary>
    /// Used by the next plain continue, once.
    /// </summary>
    public void SetPendingSignal(string signal)
    {
        this.pendingSignal = signal;
    }

    public event EventHandler<ConsoleTimingEventArgs> ConsoleTimingReported
    {
        add {
            EventHandler<ConsoleTimingEventArgs> current = this.consoleTiming;
            EventHandler<ConsoleTimingEventArgs> original;
            do
            {
                original = current;
                EventHandler<ConsoleTimingEventArgs> updated = (EventHandler<ConsoleTimingEventArgs>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange<EventHandler<ConsoleTimingEventArgs>>(ref this.consoleTiming, updated, original);
            }
            while ((object)current != (object)original);
        }
        remove {
            EventHandler<ConsoleTimingEventArgs> current = this.consoleTiming;
            EventHandler<ConsoleTimingEventArgs> original;
            do
            {
                original = current;
                EventHandler<ConsoleTimingEventArgs> updated = (EventHandler<ConsoleTimingEventArgs>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange<EventHandler<ConsoleTimingEventArgs>>(ref this.consoleTiming, updated, original);
            }
            while ((object)current != (object)original);
        }
    }

    /// <summary>
    /// Setting a different value re-evaluates the shared-library settings; setting the same value
    /// sends nothing.
    /// </summary>
    private bool HandleModuleEvents {
        get {
            return this.handleModuleEvents;
        }
        set {
            if (value == this.handleModuleEvents) {
                return;
            }
            this.handleModuleEvents = value;
            this.UpdateSolibSettings();
        }
    }

    /// <summary>
    /// A non-null filter turns auto-solib-add off and asks gdb to stop on solib events.
    /// </summary>
    public SharedLibrarySymbolPolicy SolibFilter {
        get {
            return this.solibFilter;
        }
        set {
            this.solibFilter = value;
            this.UpdateSolibSettings();
        }
    }

    /// <summary>
    /// Stops on solib events when a filter is set or breakpoint notifications are not reliable,
    /// except while module events are handled; auto-solib-add is on only without a filter. Only
    /// changed values are sent, straight on the connection without waiting for a reply.
    /// </summary>
    private void UpdateSolibSettings() {
        bool stopOnEvents = this.SolibFilter != null || !this.Settings.Features.ReliableBreakpointNotifications;
        if (this.handleModuleEvents)
        {
            stopOnEvents = false;
        }
        if (stopOnEvents != this.stopOnSolibEvents)
        {
            this.connection.Send("001-gdb-set stop-on-solib-events " + (stopOnEvents ? "1" : "0"));
            this.stopOnSolibEvents = stopOnEvents;
        }
        bool addSymbols = this.solibFilter == null;
        if (addSymbols != this.autoSolibAdd)
        {
            this.connection.Send("001-gdb-set auto-solib-add " + (addSymbols ? "on" : "off"));
            this.autoSolibAdd = addSymbols;
        }
    }
    /// <summary>
    /// Runs on the consolidation thread; exceptions are logged so they do not end that thread
    /// unreported.
    /// </summary>
    private void OnResumeReady(ExecutionState.ResumeRequest request) {
        try
        {
            if (request.Command != null)
            {
                string output;
                this.ResumeTarget(request.Command, request.IsAsync, out output);
                return;
            }
            this.FinishStop(request.StopRecord, false);
        }
        catch (Exception ex)
        {
            this.HandleAsyncRecord(ex.Message, false, TokenKind.Literal, null, DateTime.Now);
        }
    }

    public static int BreakInDelay = 300;

    #endregion

    /// <summary>
    /// Creates stop leases for the session; Complete and a lease's Release queue a continue, so the
    /// target resumes once the last lease is released.
    /// </summary>
    private class StopLockProvider : IAsyncOperation {
        public StopRecord Stop;
        public GdbSession Owner;

        /// <summary>
        /// With requestContinue a continue is queued before the hold is taken.
        /// </summary>
        public global::CommandScope Begin(bool requestContinue) {
            if (requestContinue)
            {
                this.Owner.RequestContinue();
            }
            return new StopLockProvider.StopLock(this.Owner, this.Stop);
        }

        public void Complete() {
            Owner.RequestContinue();
        }

        /// <summary>
        /// Holds the target stopped from construction until Dispose; every lease, including each
        /// Copy, adds one to the hold count, and Dispose clears owner, so each lease is disposed
        /// once.
        /// </summary>
        private class StopLock : global::CommandScope, IDisposable {
            private GdbSession owner;
            private readonly StopRecord stop;

            public StopLock(GdbSession owner, StopRecord stop) {
                this.owner = owner;
                this.stop = stop;
                owner.state.AcquireHold();
            }

            public void Dispose() {
                this.owner.ReleaseStopLease(this);
                this.owner = null;
            }

            public global::CommandScope Copy() {
                return new StopLockProvider.StopLock(this.owner, stop);
            }

            public void Release()
            {
                this.owner.RequestContinue();
            }

            public StopRecord GetStopInfo() {
                return stop;
            }
        }
    }

    /// <summary>
    /// ThreadId is 0 when the text is null or not a number.
    /// </summary>
    public struct ResultVariable2 {
        public int ThreadId;
        public string Variable;

        public ResultVariable2(string variable, string threadId) {
            int.TryParse(threadId, out this.ThreadId);
            this.Variable = variable;
        }
    }
    /// <summary>
    /// State machine shared by output handling, command senders and leases, guarded by locking
    /// itself. A stop enters AnalyzingStopEvent and, with leases held,
    /// PerformingDelayedStopHandling; the last release or the consolidation timer builds a
    /// ResumeRequest that either resumes with the queued command (PreparingToResume, then Resuming
    /// on send) or delivers the pending stop (Stopped). '*running' sets Running.
    /// </summary>
    private class ExecutionState
    {
        /// <summary>
        /// Either Command is set, with IsAsync carrying the queued step flag that is passed on as
        /// isStep, or StopRecord is.
        /// </summary>
        public class ResumeRequest
        {
            public StopRecord StopRecord;
            public string Command;
            public bool IsAsync;
        }
        private enum MainState
        {
            Running,
            AnalyzingStopEvent,
            PerformingDelayedStopHandling,
            Stopped,
            PreparingToResume,
            Resuming
        }
        public enum ResumeDecision
        {
            AlreadyStopped,
            Deferred,
            Proceed
        }
        public enum ModuleEventChange
        {
            EnableModuleSkip,
            DisableModuleSkip,
            Unchanged
        }
        /// <summary>
        /// consolidationDeadline is MinValue whenever no consolidation thread is running.
        /// </summary>
        private MainState current = MainState.Stopped;
        private DateTime consolidationDeadline = DateTime.MinValue;
        /// <summary>
        /// Open stop leases, changed with Interlocked and read under the lock.
        /// </summary>
        private int holdCount;
        /// <summary>
        /// Set by the first resume attempt and never cleared; FinishStop delivers unforced stops
        /// only after that.
        /// </summary>
        private bool commandReceived;
        private string queuedCommand;
        private bool queuedIsStep;
        private bool stepping;
        private bool lastWasStep;
        /// <summary>
        /// Set when ResumeExecution arrives during stop handling; while set, a queued command is
        /// not sent and the stop is delivered instead.
        /// </summary>
        private bool stopDeferred;
        private bool leaseTaken;
        private StopRecord pendingStop;
        private int consolidatedHolds;

        private Action<ResumeRequest> resumeReady;

        public string StateName {
            get {
                return this.current.ToString();
            }
        }

        public bool IsResuming {
            get {
                return (current == MainState.Resuming);
            }
        }

        /// <summary>
        /// True in every state except Running and Resuming, including PreparingToResume.
        /// </summary>
        public bool IsStopPending {
            get {
                return (current != MainState.Running && current != MainState.Resuming);
            }
        }

        public void SetRunning(bool running) {
            if (running) {
                this.current = MainState.Running;
            }
        }

        /// <summary>
        /// Starts a resume only with no lease held and no stop under analysis, then clears stop
        /// bookkeeping and reports whether module skipping should change; a step after a continue
        /// gives EnableModuleSkip. Otherwise the command replaces any queued one and is sent when
        /// the hold ends.
        /// </summary>
        public void TryBeginResume(string command, bool isStep, out bool started, out ModuleEventChange change) {

            lock (this) {
                this.commandReceived = true;
                if (this.holdCount == 0 && current != MainState.AnalyzingStopEvent)
                {
                    started = true;
                    this.current = MainState.Resuming;
                    if (this.lastWasStep && !isStep)
                    {
                        change = ModuleEventChange.DisableModuleSkip;
                    }
                    else if (isStep && !this.lastWasStep)
                    {
                        change = ModuleEventChange.EnableModuleSkip;
                    }
                    else
                    {
                        change = ModuleEventChange.Unchanged;
                    }
                    this.stepping = isStep;
                    this.lastWasStep = false;
                    this.pendingStop = null;
                    this.stopDeferred = false;
                    this.leaseTaken = false;

                    return;
                }
                started = false;
                change = ModuleEventChange.Unchanged;
                this.queuedCommand = command;
                this.queuedIsStep = isStep;
            }

        }

        public void AcquireHold() {
            Interlocked.Increment(ref this.holdCount);
        }
        /// <summary>
        /// Called after the stop handlers ran: if any handler holds a lease the stop waits in
        /// PerformingDelayedStopHandling and null is returned.
        /// </summary>
        public ResumeRequest TakeNextStop() {
            lock (this) {
                if (this.holdCount != 0)
                {
                    current = MainState.PerformingDelayedStopHandling;
                    return null;
                }
                return this.BuildRequest();
            }
        }

        /// <summary>
        /// Only the last release proceeds, and not during analysis, since ReportStop calls
        /// TakeNextStop afterwards. With a queued command and positive timeout the resume is
        /// postponed: the first release starts the consolidation thread and each one moves the
        /// deadline timeout ms ahead. With timeout 50 and releases at 0 and 30 ms, the resume comes
        /// at about 80 ms.
        /// </summary>
        public ResumeRequest ReleaseHold(int consolidationTimeout) {
            lock (this) {
                if (Interlocked.Decrement(ref this.holdCount) != 0)
                {
                    return null;
                }
                if (current == MainState.AnalyzingStopEvent)
                {
                    return null;
                }
                if (this.queuedCommand != null && !this.stopDeferred && consolidationTimeout > 0)
                {
                    if (this.consolidationDeadline == DateTime.MinValue)
                    {
                        this.consolidatedHolds = 0;
                        new Thread(new ThreadStart(ConsolidationLoop)).Start();
                    }
                    this.consolidationDeadline = DateTime.Now.AddMilliseconds((double)consolidationTimeout);
                    return null;
                }
                return this.BuildRequest();
            }

        }

        public bool HasDeferredWork {
            get {
                return (this.stopDeferred || this.leaseTaken);
            }
        }

        /// <summary>
        /// Called under the lock. A queued command wins unless a stop was deferred; when already
        /// Stopped with nothing queued, null. Otherwise the pending stop, or an Other stop on
        /// thread 1, is delivered and the state becomes Stopped. Each returned request clears the
        /// queued command and the pending stop.
        /// </summary>
        private ResumeRequest BuildRequest() {
            ResumeRequest request;
            if (this.queuedCommand != null && !this.stopDeferred) {
                request = new ResumeRequest {
                    Command = this.queuedCommand,
                    IsAsync = this.queuedIsStep
                };
                this.current = MainState.PreparingToResume;
            } else if (current == MainState.Stopped) {
                return null;
            } else {
                request = new ResumeRequest {
                    StopRecord = this.pendingStop
                };
                if (request.StopRecord == null)
                {
                    request.StopRecord = new StopRecord
                    {
                        StoppedThreadId = 1,
                        StopReason = GDBController.KnownStopReason.Other
                    };
                }
                current = MainState.Stopped;
                this.stopDeferred = false;
                this.leaseTaken = false;
            }
            this.queuedCommand = null;
            this.pendingStop = null;

            return request;
        }

        /// <summary>
        /// Remembers whether this stop ended a step, for TryBeginResume, and drops any command
        /// queued before the stop.
        /// </summary>
        public void BeginStopAnalysis(StopRecord stop) {
            lock (this) {
                current = MainState.AnalyzingStopEvent;
                this.lastWasStep = this.stepping;
                this.stepping = false;
                this.pendingStop = stop;
                this.queuedCommand = null;
            }

        }
        public void NoCommandReceived(out bool result) {
            lock (this) {
                if (!this.commandReceived) {
                    result = true;
                    return;
                }
                result = false;
            }
        }

        /// <summary>
        /// Running and Resuming need an interrupt; a stop in progress marks the stop deferred;
        /// Stopped needs nothing.
        /// </summary>
        public ResumeDecision ClassifyStop() {
            lock (this) {
                switch (this.current)
                {
                case MainState.Running:
                case MainState.Resuming:
                    break;
                case MainState.AnalyzingStopEvent:
                case MainState.PerformingDelayedStopHandling:
                    this.stopDeferred = true;
                    return ResumeDecision.Deferred;
                case MainState.Stopped:
                    return ResumeDecision.AlreadyStopped;
                default:
                    break;
                }
                return ResumeDecision.Proceed;
            }
        }

        /// <summary>
        /// A lease is granted at once only when the target is stopped or a stop is being handled;
        /// while running, null tells the caller to interrupt first.
        /// </summary>
        public void TryGetLease(StopLockProvider provider, out global::CommandScope lease) {
            lock (this) {
                if (this.current == MainState.PerformingDelayedStopHandling || this.current == MainState.AnalyzingStopEvent || this.current == MainState.Stopped) {
                    if (this.current == MainState.PerformingDelayedStopHandling && this.consolidationDeadline != DateTime.MinValue) {
                        this.consolidatedHolds++;
                    }
                    this.leaseTaken = true;
                    lease = provider.Begin(false);
                    return;
                }
                lease = null;
            }
        }
        public void ForceStopped() {
            lock (this) {
                this.current = MainState.Stopped;
                this.stepping = false;
            }
        }
        internal bool IsRunningOrResuming {
            get {
                return (current == MainState.Running || current == MainState.Resuming);
            }
        }

        internal void SetPendingStop(StopRecord stop) {
            lock (this) {
                if (stop == null) {
                    return;
                }
                this.pendingStop = stop;
            }

        }

        /// <summary>
        /// Keeps an already queued command, such as a step, instead of replacing it with a
        /// continue.
        /// </summary>
        internal void RequestContinue() {
            lock (this) {
                if (this.queuedCommand == null) {
                    this.queuedCommand = GdbSession.ContinueCommand;
                }
            }
        }

        internal bool HasContinueRequest() {
            lock (this) {
                return this.queuedCommand != null;
            }
        }

        public event Action<ResumeRequest> ResumeReady {
            add {
                Action<ResumeRequest> currentHandler = this.resumeReady;
                Action<ResumeRequest> original;
                do {
                    original = currentHandler;
                    Action<ResumeRequest> updated = (Action<ResumeRequest>)Delegate.Combine(original, value);
                    currentHandler = Interlocked.CompareExchange<Action<ResumeRequest>>(ref this.resumeReady, updated, original);
                } while ((object)currentHandler != (object)original);
            }
            remove {
                Action<ResumeRequest> currentHandler = this.resumeReady;
                Action<ResumeRequest> original;
                do {
                    original = currentHandler;
                    Action<ResumeRequest> updated = (Action<ResumeRequest>)Delegate.Remove(original, value);
                    currentHandler = Interlocked.CompareExchange<Action<ResumeRequest>>(ref this.resumeReady, updated, original);
                } while ((object)currentHandler != (object)original);
            }
        }
        /// <summary>
        /// Sleeps until the deadline, then polls every 100 ms while leases are held; when none are,
        /// it clears the deadline, builds the request under the lock, raises ResumeReady outside it
        /// and exits. A deadline moved during a sleep is seen on the next pass.
        /// </summary>
        private void ConsolidationLoop() {
            while (true) {
                int delay = 0;
                ResumeRequest request = null;
                lock (this) {
                    DateTime now = DateTime.Now;
                    if (consolidationDeadline > now) {
                        delay = (int)(consolidationDeadline - now).TotalMilliseconds;
                    }
                    else {
                        if (this.holdCount > 0) {
                            delay = 100;
                        }
                        else {
                            consolidationDeadline = DateTime.MinValue;
                            request = BuildRequest();
                        }
                    }
                }
                if (request != null) {
                    this.resumeReady?.Invoke(request);
                    break;
                }
                Thread.Sleep(delay);
            }
        }
    }
    /// <summary>
    /// Callers waiting for the target to stop; the AfterStop handling of the next stop hands them
    /// their leases.
    /// </summary>
    private class StopWaitQueue {
        private List<StopWaitQueue.StopWaiter> waiters = new List<StopWaitQueue.StopWaiter>();

        public StopWaitQueue(GdbSession owner) {
            owner.AfterStop += OnAfterStop;
        }

        /// <summary>
        /// Takes all current waiters at once; each one not abandoned gets a lease, and every one is
        /// signalled. The per-waiter lock pairs with GetCompletedLease, so a waiter either receives
        /// its lease before giving up and returns it, or gives up first and gets none.
        /// Frame.Complete follows when the stop reason is not the enum's zero value.
        /// </summary>
        private void OnAfterStop(GdbSession session, StopEvent stopEvent) {
            List<StopWaitQueue.StopWaiter> pending = new List<StopWaitQueue.StopWaiter>();
            lock (this.waiters) {
                if (this.waiters.Count == 0) {
                    return;
                }
                pending.AddRange(this.waiters);
                this.waiters.Clear();
            }
            foreach (StopWaitQueue.StopWaiter waiter in pending) {
                lock (waiter) {
                    if (!waiter.Abandoned) {
                        waiter.Lease = stopEvent.Frame.Begin(false);
                    }
                    waiter.Signal.Set();
                }
            }
            if (stopEvent.StopReason != 0) {
                stopEvent.Frame.Complete();
            }
        }
        public class StopWaiter {
            public global::CommandScope Lease;
            public bool Abandoned;
            public global::CommandScope GetCompletedLease() {
                lock (this) {
                    Abandoned = true;
                    return Lease;
                }
            }
            public EventWaitHandle Signal = new ManualResetEvent(false);
        }
        /// <summary>
        /// Returns an already signalled waiter when a lease is available now; otherwise it queues
        /// the waiter, waits as WaitForTargetStop does and runs the stop handler, removing the
        /// waiter and returning null when there is no handler or it fails.
        /// </summary>
        public StopWaiter CreateWaiter(AsyncStopHandler handler, ExecutionState state, StopLockProvider provider, IConnection connection, GdbSession owner) {
            StopWaiter waiter = new StopWaiter();
            state.TryGetLease(provider, out waiter.Lease);
            if (waiter.Lease != null) {
                waiter.Signal.Set();
            }
            else {
                lock (this.waiters) {
                    this.waiters.Add(waiter);
                }
                owner.WaitForTargetStop();
                if (handler == null || !handler.Execute(connection, true)) {
                    lock (this.waiters) {
                        this.waiters.Remove(waiter);
                    }
                    return null;
                }
            }
            return waiter;
        }
    }
    private class SelectionState {
        public int ThreadId = -1;
        public int FrameLevel = -1;
        public SelectionState() {

        }
    }

    /// <summary>
    /// Stores id plus one, so the default struct value has Id -1, meaning no thread; HasThread is
    /// true for ids 0 and up. For example default(ThreadContext).Id is -1 and FromExplicitId(0).Id
    /// is 0.
    /// </summary>
    public struct ThreadContext
    {
        private readonly int idPlusOne;
        public readonly bool IsExplicit;
        public int Id {
            get {
                return this.idPlusOne - 1;
            }
        }
        private ThreadContext(int id, bool isExplicit) {
            this.idPlusOne = id + 1;
            this.IsExplicit = isExplicit;
        }
        public bool HasThread {
            get {
                return this.Id >= 0;
            }
        }
        public static ThreadContext FromThreadRef(ThreadId thread) {
            return new ThreadContext(thread.Id, false);
        }
        public static ThreadContext FromExplicitId(int id) {
            return new ThreadContext(id, true);
        }
        public override string ToString() {
            return string.Format("{0}", this.Id);
        }
    }

    /// <summary>
    /// Lease that holds nothing; its Release and Dispose do nothing and it carries no stop.
    /// </summary>
    private class NullLease : global::CommandScope, IDisposable {
        public global::CommandScope Copy() {
            return new NullLease();
        }
        void global::CommandScope.Release() {
        }
        public void Dispose() {

        }
        public StopRecord GetStopInfo() {
            return null;
        }
    }
    /// <summary>
    /// Counts open command scopes for ResumeExecution's stop handler call; each scope is disposed
    /// once to keep the count balanced.
    /// </summary>
    private class CommandScope : IDisposable {
        private GdbSession owner;
        public void Dispose() {
            Interlocked.Decrement(ref this.owner.commandScopeCount);
        }
        public CommandScope(GdbSession owner) {
            this.owner = owner;
            Interlocked.Increment(ref this.owner.commandScopeCount);
        }
    }
    public class TimeoutEventArgs {
        public string Message;
        public GDBController.GDBTimeoutDecision Decision;
    }

    public static class GdbFeatureNames {
        public const string FrozenVarobjs = "frozen-varobjs";
        public const string PendingBreakpoints = "pending-breakpoints";
        public const string ThreadInfo = "thread-info";
        public const string DataReadMemoryBytes = "data-read-memory-bytes";
        public const string BreakpointNotifications = "breakpoint-notifications";
    }
    public enum BreakpointChange {
        Created,
        Modified,
        Deleted
    }
    /// <summary>
    /// ExecuteRawCommand sends Resume and ResumeStep through ExecutionState, watches for a '&gt;'
    /// prompt only for Interactive, and treats Cli like Standard.
    /// </summary>
    private enum CommandKind {
        Standard,
        Resume,
        ResumeStep,
        Cli,
        Interactive
    }
    public delegate void TimeoutHandler(TimeoutEventArgs args);
    public delegate void CommandSendingHandler(GdbSession session, ref string command, ref bool isStep);
}
