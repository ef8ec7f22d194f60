/*
 * Runs a set of test cases under a GDB debug session and turns the target's output into a stream
 * of test-report packets. PrepareDebugSession must run first: it rewrites the launch settings with
 * per-test arguments or a pipe/socket name, and may start an external runner. CreateReportStream
 * then places the breakpoints for hooks and test selection and picks the matching reader class. It
 * wires debugger stop events and console output into that reader, which is held in m_stream. Every
 * reader shares PipeReaderBase, which splits raw bytes into length-prefixed frames that the base
 * runner consumes through Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;
using ToolchainType = BSPEngine.ToolchainType;
using GDBLaunchParametersNewInstance = VisualGDBProjectHelpers.GDBLaunchParametersNewInstance;
using GDBWorkaroundDatabase = GDBController.GDBWorkaroundDatabase;
using KnownStopReason = GDBController.KnownStopReason;
using TestPlatform = VisualGDB.TestEngine.TestFrameworkDefinition.TestPlatform;
using IBasicStream = VisualGDB.TestEngine.TestReportingProtocolReader.IBasicStream;
using TestMessageSeverity = VisualGDB.TestEngine.TestReportingProtocolReader.TestMessageSeverity;
using TestMessagePacket = VisualGDB.TestEngine.TestReportingProtocolReader.TestMessagePacket;
using TestFailedPacket = VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket;
using SemihostingBasedTestChannel = VisualGDB.TestEngine.TestReportChannelBase.SemihostingBasedTestChannel;
using PipeBasedTestChannelBase = VisualGDB.TestEngine.TestReportChannelBase.PipeBasedTestChannelBase;
using PipeBasedTestChannelWithEnv = VisualGDB.TestEngine.TestReportChannelBase.PipeBasedTestChannelWithEnv;
using LocalSocketTestChannelWithEnv = VisualGDB.TestEngine.TestReportChannelBase.LocalSocketTestChannelWithEnv;
using LocalSocketTestChannelWithHook = VisualGDB.TestEngine.TestReportChannelBase.LocalSocketTestChannelWithHook;
using TestSelectionModeBase = VisualGDB.TestEngine.TestSelectionModeBase;
using ArgumentBasedTestSelection = VisualGDB.TestEngine.TestSelectionModeBase.ArgumentBasedTestSelection;
using HookBasedTestSelection = VisualGDB.TestEngine.TestSelectionModeBase.HookBasedTestSelection;
using HookBasedTestSelectionViaNames = VisualGDB.TestEngine.TestSelectionModeBase.HookBasedTestSelectionViaNames;
using TestIDType = VisualGDB.TestEngine.TestSelectionModeBase.TestIDType;
using MeldeTia.Tools;

internal class GdbTestSession : TestRunnerBase, IConsoleListener, IDisposable
{
    /// <summary>
    /// The report stream returned by CreateReportStream; hook handlers, console listeners and the
    /// stop handler all write into it, so they are no-ops while it is null.
    /// </summary>
    ITestReportStream m_stream;

    /// <summary>
    /// The console currently being listened to; ChangeConsole swaps it whenever the program-output
    /// console is replaced.
    /// </summary>
    ITerminalSession m_console;

    /// <summary>
    /// When set, a reported failure leaves the target stopped with a descriptive stop reason
    /// instead of letting the run continue.
    /// </summary>
    bool m_stopOnFailure;

    /// <summary>
    /// Test framework platform definition; its TestSelection and TestReportChannel types decide
    /// every branch in PrepareDebugSession and CreateReportStream.
    /// </summary>
    readonly TestPlatform m_test;

    /// <summary>
    /// The name of the pipe used for reporting test outputs
    /// </summary>
    string m_PipeName, m_genericTempFileName;

    /// <summary>
    /// Optional backend-provided runner; when present, CreateReportStream takes the report stream
    /// from it instead of a pipe.
    /// </summary>
    IProgressReporter m_externalTestRunner;

    /// <summary>
    /// Reads the timeout in seconds from the framework variables, falling back to the platform's
    /// default property values, and returns milliseconds. For example, "30" gives 30000. A missing
    /// or non-numeric value in both places gives null, which the constructor turns into 0.
    /// </summary>
    static int? GetConfiguredTimeout(TestFrameworkInfo a)
    {
        // Shared out-variable for both lookups; the second lookup overwrites it.
        string xs = null;

        if (a?.Variables?.TryGetValue("com.dravidor.testsettings.timeout", out xs) == true && int.TryParse(xs, out var xi))
            return xi * 1000;

        if (a?.Platform?.ConfigurableProperties != null)
        {
            // Only reached when the framework variables lack a parseable value.
            var defaults = a.Platform.ConfigurableProperties.GetDefaultPropertyValues();
            if (defaults.TryGetValue("com.dravidor.testsettings.timeout", out xs) && int.TryParse(xs, out var xi2))
                return xi2 * 1000;
        }

        return null;
    }

    /// <summary>
    /// Passes the configured timeout and the test list to TestRunnerBase; all session setup is
    /// deferred to PrepareDebugSession and CreateReportStream.
    /// </summary>
    public GdbTestSession(ProjectContext4 context, TestFrameworkInfo framework, IEnumerable<TestCaseInfo> tests, bool stopOnFailure)
    : base(context, GetConfiguredTimeout(framework).GetValueOrDefault(), tests)
    {
        m_test = framework.Platform;
        m_stopOnFailure = stopOnFailure;
    }

    /// <summary>
    /// Pre-processes all tests before executing any of them.
    /// </summary>
    public override void PrepareDebugSession()
    {
        // For semihosting reports, the debug subsystem is asked to notify on the handler before
        // the session starts, so report writes reach SemihostingReader.
        if (m_test.TestReportChannel is SemihostingBasedTestChannel)
        {
            (m_Context.DebugSubsystem as EspIdfDebugSettings)?.SetAngelHandlerToNotify();
        }

        // Sets the x-command memory option on the project's debug settings before launch.
        m_Context.ProjectConfiguration.Debug.AdditionalGDBSettings.ExamineMemoryWithXCommand = true;

        // Only argument-based selection is resolved here; hook-based selection is wired up later
        // in CreateReportStream because it needs a live session for breakpoints.
        TestSelectionModeBase ca = m_test.TestSelection;

        var argumentSelection = ca as ArgumentBasedTestSelection;
        if (argumentSelection != null)
        {
            var dcq = m_Context.ProjectConfiguration.Debug as DirectDebugSubsystemSettingsBase;
            if (dcq == null)
                throw new Exception("Argument-based test selection only works with debug subsystems based on DirectDebugSubsystemSettingsBase");
            // A single resolver is reused: BuildTestArguments overwrites TestID, TestAddress and
            // the regex group variables for each test, and PerTestArguments is set afterwards for
            // the global template.
            var argumentBuilder = new BuildVariableResolver();

            // Each selected test is expanded with the per-test template and the results are
            // joined, by default with a space. For tests A and B with template "--run $(TestID)",
            // this yields "--run A --run B".
            string srz = string.Join(argumentSelection.PerTestArgumentSeparator ?? " ",
                              m_tests.Where(IsTestSelected).Select((t) => BuildTestArguments(argumentSelection, argumentBuilder, t)).ToArray());

            argumentBuilder.SetVariable("PerTestArguments", srz);

            var dcr = dcq.LaunchGDBSettings as GDBLaunchParametersNewInstance;

            // A null result from the global template becomes an empty argument string.
            var dcs = argumentBuilder.Transform(argumentSelection.GlobalArgumentTemplate) ?? "";

            // A response file is only considered when a format is given, a positive limit is set
            // and the line exceeds it. For example, with a limit of 100 and a 150-character line,
            // the text is uploaded and replaced by the formatted file reference.
            if (argumentSelection.ResponseFileFormat != null && argumentSelection.CommandLineLengthLimit > 0 && dcs.Length > argumentSelection.CommandLineLengthLimit)
            {
                //The command line is too long - use a response file
                var dcu = m_Context.AlternateHostContext ?? m_Context.DefaultHostContext;
                // The upload only happens on a non-local host; on a local host the long command
                // line is kept unchanged.
                if (dcu?.IsLocal == false)
                {
                    // The temp file name is remembered so Dispose can reach it later.
                    m_genericTempFileName = dcu.TempDirectory + "/vgdb-" + Guid.NewGuid().ToString() + ".args";
                    dcu.UploadText(m_genericTempFileName, dcs);
                    dcs = string.Format(argumentSelection.ResponseFileFormat, m_genericTempFileName);
                }
            }

            // The arguments go to the GDB launch parameters when the project launches a new
            // instance, else to the Android standalone executable settings; any other setup fails.
            if (dcr != null)
                dcr.ProgramArguments = dcs;
            else if (dcq is AndroidDebugSubsystemSettings)
                ((AndroidDebugSubsystemSettings)dcq).StandaloneExeSettings.CommandLineArguments = dcs;
            else
                throw new Exception("Argument-based test selection only works with projects configured to launch a new instance");
        }


        // Pipe-style channels need a unique endpoint name, decided by the channel kind and the
        // host before launch.
        if (m_test.TestReportChannel is PipeBasedTestChannelBase)
        {
            var dct = m_Context.AlternateHostContext ?? m_Context.DefaultHostContext;
            // Socket channels only need a unique name; the Android reader and the hook later map
            // it to a local TCP port.
            if (m_test.TestReportChannel is LocalSocketTestChannelWithEnv || m_test.TestReportChannel is LocalSocketTestChannelWithHook)
            {
                m_PipeName = Guid.NewGuid().ToString();
                if (m_Context.ToolchainKind != ToolchainType.AndroidApp && m_Context.ToolchainKind != ToolchainType.AndroidTool)
                    throw new Exception("Socket-based test reporting is only supported on Android");
            }
            else if (dct?.IsLocal ?? true)
            {
                string du = "VisualGDBTestPipe_" + Guid.NewGuid().ToString();
                // Local hosts use a Windows named pipe path of the form
                // \\.\pipe\VisualGDBTestPipe_<guid>; LocalPipeReader later opens it by its last
                // path segment.
                m_PipeName = "\\\\.\\pipe\\" + du;
            }
            else
            {
                // Remote hosts get a FIFO in their temp directory, created with mkfifo; a non-zero
                // result aborts the session.
                m_PipeName = dct.TempDirectory + "/" + Guid.NewGuid().ToString();
                if (!dct.Succeeds("mkfifo", "\"" + m_PipeName + "\"", null, null, null, -1, CommandFlags.None))
                    throw new Exception("Failed to create a temporary pipe for reading the test reports");
            }

            // Env-based channels pass the pipe name to the program through an environment
            // variable; other pipe channels hand it over differently, such as through a breakpoint
            // hook.
            var envChannel = m_test.TestReportChannel as PipeBasedTestChannelWithEnv;
            if (envChannel != null)
            {
                var dcw = m_Context.ProjectConfiguration.Debug as DirectDebugSubsystemSettingsBase;
                if (dcw == null)
                    throw new Exception("Pipe-based test reporting only works with debug subsystems based on DirectDebugSubsystemSettingsBase");
                var dcx = dcw.LaunchGDBSettings as GDBLaunchParametersNewInstance;
                if (dcx != null)
                    dcx.ProgramEnvironment += "|" + envChannel.EnvironmentVariableName + "=" + m_PipeName;
                else
                {
                    var dcy = dcw as AndroidDebugSubsystemSettings;
                    if (dcy != null)
                    {
                        // The Android environment collection is created on demand before the
                        // record is added.
                        if (dcy.StandaloneExeSettings.Environment == null)
                            dcy.StandaloneExeSettings.Environment = new ZalmeZa.Commands.ModifiedEnvirionment();
                        dcy.StandaloneExeSettings.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record(envChannel.EnvironmentVariableName, m_PipeName));
                    }
                    else
                        throw new Exception("Pipe-based test reporting only works with projects configured to launch a new instance");
                }
            }

        }

        // An external runner is only created when the backend implements ITestRunner; it receives
        // just the selected tests.
        m_externalTestRunner = m_Context.GetBackendAs<ITestRunner>()?.Execute(m_Context, m_test, m_tests.Where(IsTestSelected));
    }

    /// <summary>
    /// Fills the resolver with this test's variables and expands the per-test template. Variables
    /// are named by regex group index: "0" is the whole match and "1" onward are capture groups.
    /// They are set only when the regex matches, so values from an earlier test can remain for a
    /// test that does not match.
    /// </summary>
    string BuildTestArguments(ArgumentBasedTestSelection selection, BuildVariableResolver builder, TestCaseInfo test)
    {
        builder.SetVariable("TestID", test.UniqueName);
        builder.SetVariable("TestAddress", string.Format("0x{0:x}", test.Address));
        if (selection.TestIDRegex != null)
        {
            string id;
            // The secondary ID is used only when requested and present; otherwise the unique name
            // is matched.
            if (selection.IDType == TestIDType.SecondaryID && test.SecondaryId != null)
                id = test.SecondaryId;
            else
                id = test.UniqueName;

            RegexMatch match = selection.TestIDRegex.Match(id);
            if (match.Success)
            {
                for (int i = 0; i < match.Groups.Length; i++)
                    builder.SetVariable(i.ToString(), match.Groups[i].Value);
            }
        }
        return builder.Transform(selection.PerTestArgumentTemplate);
    }

    /// <summary>
    /// After the base class finishes, the stream is told that the target exited; DelayedPipeReader
    /// waits for its reader to finish, so late pipe data is not lost.
    /// </summary>
    public override void CompleteReporting()
    {
        base.CompleteReporting();
        m_stream?.ReportResult(TestModeTerminationReason.TargetExited, m_Context?.DebugSubsystem?.Current);
    }

    /// <summary>
    /// Also resets the external runner, so it does not keep a stale selection.
    /// </summary>
    protected override void ReleaseTestFilter()
    {
        base.ReleaseTestFilter();
        m_externalTestRunner?.Reset();
    }

    /// <summary>
    /// Must run after the debug session exists, because it creates breakpoints and subscribes to
    /// session events. It returns the reader the base class parses packets from. Any unsupported
    /// combination of selection mode and channel throws before the target runs.
    /// </summary>
    public override IBasicStream CreateReportStream()
    {
        if (m_test.TestSelection is HookBasedTestSelection)
        {
            var htf = m_test.TestSelection as HookBasedTestSelection;
            string uim;
            // The breakpoint's UserData gets a fresh object used as a unique tag, so the
            // BeforeStop handler recognises this breakpoint by reference.
            var hookBreakpoint = m_Context.DebugSubsystem.Current.Options.TryCreateBreakpoint(htf.HookedEntry, out uim, false);
            if (hookBreakpoint == null)
                throw new Exception("Failed to create a breakpoint at " + htf.HookedEntry + ": " + uim);
            hookBreakpoint.UserData = new object();
            m_Context.DebugSubsystem.Current.BeforeStop += (sender, e) =>
            {
                if (e.StopReason == KnownStopReason.BreakpointReached && e.Payload == hookBreakpoint.UserData)
                {
                    // The command scope is taken on the debugger thread and handed to a worker
                    // thread that disposes it only after SelectTestsToRun has rewritten the test
                    // vector.
                    var dd = e.Frame.Begin(true);
                    new Thread(() =>
                    {
                        using (dd)
                            SelectTestsToRun(e.Thread, htf);
                    }).Start();
                }
            };
        }
        else if (!(m_test.TestSelection is ArgumentBasedTestSelection) && m_externalTestRunner == null && !(m_test.TestSelection is ESPIDFTestSelection))
            throw new Exception("Unknown or undefined test selection mode");

        ITestReportStream lb;
        var ss = m_test.TestReportChannel as SemihostingBasedTestChannel;
        if (ss != null)
        {
            var ik = m_Context.DebugSubsystem as EspIdfDebugSettings;
            if (ik == null)
                throw new Exception("Semihosting-based test channel can only be used with embedded debug subsystem");
            var reader = new SemihostingReader(ik);
            int channel = ss.ChannelNumber;
            // A channel number of 0 is replaced by 67 before registering the reader.
            if (channel == 0)
                channel = 67;
            ik.RegisterChannel(channel, reader);
            lb = reader;
        }
        else
        {
            var dzw = m_test.TestReportChannel as PipeBasedTestChannelBase;
            if (dzw != null)
            {
                // Socket channels are read through ADB forwarding, so they need an Android GDB
                // session.
                if (m_test.TestReportChannel is LocalSocketTestChannelWithEnv || m_test.TestReportChannel is LocalSocketTestChannelWithHook)
                {
                    var dzr = m_Context.DebugSubsystem.Current as AndroidGdbSession;
                    if (dzr == null)
                        throw new Exception("Local socket-based test reporting is only supported for Android projects");
                    string ds;
                    var dzu = m_test.TestReportChannel as LocalSocketTestChannelWithHook;
                    if (dzu != null)
                    {
                        // With a hook-based socket channel, a breakpoint on the channel-selection
                        // hook lets SendSocketName write the socket name into target memory on a
                        // worker thread.
                        var pipeBreakpoint = m_Context.DebugSubsystem.Current.Options.TryCreateBreakpoint(dzu.ChannelSelectionHook, out ds, false);
                        if (pipeBreakpoint == null)
                            throw new Exception("Failed to create a breakpoint at " + dzu.ChannelSelectionHook + ": " + ds);
                        pipeBreakpoint.UserData = new object();
                        m_Context.DebugSubsystem.Current.BeforeStop += (sender, e) =>
                        {
                            if (e.StopReason == KnownStopReason.BreakpointReached && e.Payload == pipeBreakpoint.UserData)
                            {
                                var ctx = e.Frame.Begin(true);
                                new Thread(() => SendSocketName(ctx, e, dzr, dzu)).Start();
                            }
                        };
                    }
                    // The socket-ready hook may come from either socket channel type; the env
                    // variant is checked first.
                    string readyHook = (m_test.TestReportChannel as LocalSocketTestChannelWithEnv)?.SocketReadyHook;
                    if (readyHook == null) readyHook = (m_test.TestReportChannel as LocalSocketTestChannelWithHook)?.SocketReadyHook;
                    lb = new AndroidSocketReader(dzr, m_PipeName, dzw.PipeTimestampVariableName, readyHook);
                }
                else
                {
                    // The reader type follows the host backend: the Lxss backend uses cat through
                    // its process API, a local target opens the named pipe, a custom remote target
                    // must expose raw pipes, and anything else must be an SSH connection.
                    var des = m_Context.AlternateHostContext ?? m_Context.DefaultHostContext;
                    ICommandContext backend = des?.Backend;
                    var lxss = backend as LxssTargetBackend;
                    if (lxss != null)
                        m_stream = lb = new SshPipeReader(lxss.Instance, m_PipeName, dzw.PipeTimestampVariableName);
                    else if (backend is LocalTarget)
                        m_stream = lb = new LocalPipeReader(Path.GetFileName(m_PipeName), dzw.PipeTimestampVariableName);
                    else
                    {
                        var remote = backend as CustomRemoteTargetWrapper;
                        if (remote != null)
                        {
                            var cyk = remote.Target as ITargetWithRawPipes ?? throw new Exception("Remote target does not implement the ITargetWithRawPipes interface.");
                            m_stream = lb = new StreamPipeReader(cyk.OpenPipeForReading(m_PipeName), dzw.PipeTimestampVariableName);
                        }
                        else
                        {
                            SshConnectionWorker connection = (backend as IHostConnectionInfo)?.HostName;
                            if (connection == null)
                                throw new Exception("Pipe-based test reporting only supported on SSH-based Linux targets");
                            m_stream = lb = new RemoteShellPipeReader(connection, m_PipeName, dzw.PipeTimestampVariableName);
                        }
                    }
                }
            }
            else if (m_externalTestRunner != null)
            {
                // The external runner provides the stream itself. Its progress events update the
                // per-test timeout, and its status events stop the target on failure only when
                // stop-on-failure is set.
                lb = m_externalTestRunner.GetResult();
                m_externalTestRunner.ProgressChanged += ReportTestWallTime;
                if (m_stopOnFailure)
                    m_externalTestRunner.StatusChanged += OnTestFailureReported;
            }
            else
            {
                var xrt = m_test.TestReportChannel as ESPIDFTestReportingChannel;
                if (xrt != null)
                {
                    var ele = m_test.TestSelection as ESPIDFTestSelection ?? throw new Exception("Greentea test reporting can only be used with greentea test selector");
                    // The identifier gets the selection filter as a delegate, so it applies the
                    // same IsTestSelected rule as the other modes.
                    var vr = new GreenteaTestIdentifier(m_Context.DebugSubsystem.Current, m_Context, ele, xrt, m_tests, new DiscoveryContext.TestFilter(IsTestSelected));
                    if (m_stopOnFailure)
                        vr.FailureReported += OnTestFailureReported;
                    lb = vr;
                }
                else
                    throw new Exception("Unknown or undefined test report channel");
            }
        }

        // Each test hook becomes a breakpoint tagged with its TestHook in UserData. A failed
        // breakpoint is fatal only for required hooks; optional ones are silently skipped.
        if (m_test.TestHooks != null)
        {
            foreach (TestHook test in m_test.TestHooks)
            {
                string ei;
                var dik = m_Context.DebugSubsystem.Current.Options.TryCreateBreakpoint(test.Expression, out ei, false);
                if (dik == null)
                {
                    if (test.Required)
                        throw new Exception("Failed to create a breakpoint at " + test.Expression + ": " + ei);
                }
                else
                {
                    dik.UserData = test;
                }
            }

            m_Context.DebugSubsystem.Current.BeforeStop += this.TestHookHit;
        }

        // Closing frames seen by PipeReaderBase refresh the activity timestamp through this
        // handler.
        if (lb != null)
            lb.StreamClosed += UpdateConsoleActivityTimestamp;
        m_stream = lb;

        // Program output is preferred; the main console is the fallback when no program-output
        // console exists.
        m_console = m_Context.Consoles.GetConsole(ConsoleManager.ConsoleType.ProgramOutput).Info ?? m_Context.Consoles.GetConsole(ConsoleManager.ConsoleType.Main).Info;
        m_console?.AddListener(this);
        m_Context.Consoles.ConsoleChanged += this.ChangeConsole;
        m_Context.DebugSubsystem.Current.StopReported += this.TargetStopped;
        return lb;
    }

    /// <summary>
    /// Turns a failure reported by the external runner or the identifier into a visible stop. The
    /// stop is relabelled as a signal with an explanatory message, and test execution is suspended.
    /// The breakpoint start context is only replaced when there are frames to skip, so the call
    /// stack can open at the failing test code.
    /// </summary>
    void OnTestFailureReported(object a, TestFailureEventArgs b)
    {
        var context = b.Context.GetStopInfo();
        context.ReturnReason = KnownStopReason.SignalReceived;
        context.FormattedDescription = "The current test has reported a failure.\r\nPlease examine the call stack to understand what caused it.";

        if (b.FramesToSkipInFront > 0)
            m_breakpointStartContext = new BreakpointStartContext { SkipInFront = b.FramesToSkipInFront, InitialPrompt = context.Frame };

        b.SuspendTestExecution = true;
    }

    /// <summary>
    /// Only an exit stop ends the stream here; other stop reasons are handled by TestHookHit and
    /// the selection handlers.
    /// </summary>
    void TargetStopped(GdbSession a, StopRecord b)
    {
        if (b.ReturnReason == KnownStopReason.Exited)
        {
            m_stream.ReportResult(TestModeTerminationReason.TargetExited, null);
        }
    }

    /// <summary>
    /// Records the time of the latest closing frame and drops any exception pending from a hook.
    /// </summary>
    void UpdateConsoleActivityTimestamp(object a, EventArgs b)
    {
        m_exceptionReportTimeStamp = DateTime.Now;
        m_exceptionReportedDuringHook = null;
    }

    /// <summary>
    /// Only a change of the program-output console to a different console moves the listener; other
    /// console types and no-op changes are ignored.
    /// </summary>
    void ChangeConsole(ConsoleManager.ConsoleType a, OutputLineRecord b)
    {
        if (m_console == b.Info || a != ConsoleManager.ConsoleType.ProgramOutput)
            return;

        m_console?.RemoveListener(this);
        m_console = b.Info;
        m_console?.AddListener(this);
    }

    /// <summary>
    /// Runs on every stop before it is shown. It clears the stored breakpoint start context first,
    /// so a stale frame-skip count cannot apply to a new stop.
    /// </summary>
    void TestHookHit(GdbSession a, StopEvent b)
    {
        m_breakpointStartContext = default(BreakpointStartContext);
        if (b.StopReason != KnownStopReason.BreakpointReached)
        {
            // For a stop that is not a breakpoint, an exception recorded earlier is shown as the
            // stop description instead of the raw stop reason.
            Exception pendingException = m_exceptionReportedDuringHook;
            if (pendingException != null)
            {
                using (var gjm = b.Frame.Begin(false))
                {
                    var domain = gjm.GetStopInfo();
                    domain.ReturnReason = KnownStopReason.SignalReceived;
                    domain.FormattedDescription = pendingException.Message;
                }

                // The pending exception is only consumed when stop-on-failure is set; otherwise it
                // stays and is shown again on the next such stop.
                if (m_stopOnFailure)
                {
                    m_exceptionReportedDuringHook = null;
                    m_exceptionReportTimeStamp = DateTime.MinValue;
                }
            }
        }

        if (b.StopReason == KnownStopReason.BreakpointReached)
        {
            var hook = b.Payload as TestHook;
            if (hook != null)
            {
                // The hook is processed on a new thread with the command scope held open;
                // RunHookContinuation disposes it.
                var us = b.Frame.Begin(false);
                new Thread(() => RunHookContinuation(a, b, hook, us)).Start();
            }
        }
    }

    /// <summary>
    /// Decides how the target proceeds after a hook breakpoint. It either ends the session,
    /// releases the scope so execution resumes, or keeps the stop and relabels it as a failure.
    /// </summary>
    void RunHookContinuation(GdbSession session, StopEvent stop, TestHook hook, CommandScope us)
    {
        using (us)
        {
            switch (ProcessTestHook((DebuggerSession)session, stop.Thread, hook))
            {
                case HookResult.Completed:
                    // With code coverage enabled, the session is not ended at completion; the
                    // scope is released instead.
                    if ((m_Context.DebugSubsystem as RemoteGdbDebugSubsystem)?.IsCodeCoverageEnabled ?? false)
                        us.Release();
                    else
                        (session as DebuggerSession).EndSession();
                    break;
                case HookResult.Resume:
                    (session as DebuggerSession).EndSession();
                    break;
                case HookResult.Failed:
                    // Without stop-on-failure, a failed hook just lets the target continue, and
                    // the failure is already in the stream.
                    if (!m_stopOnFailure)
                    {
                        us.Release();
                        break;
                    }
                    var visualScannerPacket = us.GetStopInfo();
                    visualScannerPacket.ReturnReason = KnownStopReason.SignalReceived;
                    visualScannerPacket.FormattedDescription = "The current test has reported a failure.\r\nPlease examine the call stack to understand what caused it.";
                    // Frame skipping is only recorded for hooks that request it; zero keeps the
                    // default call-stack view.
                    if (hook.SkippedFrames > 0)
                        m_breakpointStartContext = new BreakpointStartContext { SkipInFront = hook.SkippedFrames, InitialPrompt = visualScannerPacket.Frame };
                    break;
                default:
                    us.Release();
                    break;
            }
        }
    }

    /// <summary>
    /// Result of ProcessTestHook, consumed only by RunHookContinuation; Unhandled falls to the
    /// default branch, which releases the scope.
    /// </summary>
    enum HookResult
    {
        Unhandled,
        Resume,
        Completed,
        Failed
    }

    HookResult ProcessTestHook(DebuggerSession target, ThreadId thread, TestHook hook)
    {
        // The completion hook ends the report stream with HookReached, so delayed readers first
        // wait for pipe data written before the hook.
        if (hook is TestHook.TestsCompletedHook)
        {
            m_stream?.ReportResult(TestModeTerminationReason.HookReached, target);
            return HookResult.Completed;
        }

        if (hook is TestHook.GenericFailHook)
        {
            var h = hook as TestHook.GenericFailHook;
            ReportFailure(target, GdbSession.ThreadContext.FromThreadRef(thread), h.FailMessage, h.SkippedFrames, h.AbortFurtherTests);
            return HookResult.Failed;
        }
        return HookResult.Unhandled;
    }

    /// <summary>
    /// Builds a failure packet and passes it with HookReached, so a DelayedPipeReader waits for
    /// earlier pipe output before queueing it. Reports stay in the order the target produced them.
    /// With abortFurtherTests set, the stream is also ended, and Read returns 0 once the queue
    /// drains.
    /// </summary>
    public override void ReportFailure(DebuggerSession ctx, GdbSession.ThreadContext id, string reason, int skippedFrames, bool abortFurtherTests)
    {
        TestFailedPacket pkt = CreateTestFailedPacket(ctx, id, reason, skippedFrames);

        if (pkt != null)
            m_stream?.WriteData(pkt.Synthesize(), TestModeTerminationReason.HookReached, ctx);

        if (abortFurtherTests)
            m_stream?.ReportResult(TestModeTerminationReason.HookReached, ctx);
    }

    /// <summary>
    /// Runs on a worker thread with the scope from the hook breakpoint. It writes the socket name
    /// and a terminating zero byte into the target buffer whose address comes from the channel's
    /// expression. Errors are shown in a dialog instead of propagating, and the scope is always
    /// disposed.
    /// </summary>
    void SendSocketName(CommandScope ctx, StopEvent stop, AndroidGdbSession session, LocalSocketTestChannelWithHook channel)
    {
        using (ctx)
        {
            try
            {
                ulong cpipeAddr;
                if (!GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpressionInThread(channel.PipeNameAreaAddress, stop.Thread, 0, true), out cpipeAddr))
                    throw new Exception("Failed to extract the address from" + channel.PipeNameAreaAddress);
                if (m_PipeName == null)
                    throw new Exception("Test result socket not defined");

                var byt = Encoding.UTF8.GetBytes(m_PipeName + "\0");
                if (!session.WriteMemory(cpipeAddr, byt, byt.Length))
                    throw new Exception("Failed to send test reporting socket name");
            }
            catch (Exception ex)
            {
                HostHelpers.TryBeginInvoke(() => MessageDialogs.HandleException(ex), false);
            }
        }
    }

    /// <summary>
    /// Selects the tests to run.
    /// </summary>
    void SelectTestsToRun(ThreadId thread, HookBasedTestSelection tests)
    {
        // Any failure is reported as an error message in the stream instead of aborting, and the
        // vector is then left untouched.
        try
        {
            var session = m_Context.DebugSubsystem.Current;
            // The count expression's result is parsed with the address parser, so the local named
            // address holds the number of scheduled tests.
            string str = session.EvaluateExpressionInThread(tests.TestCountExpression, thread, 0, false);
            ulong address;
            if (!GDBWorkaroundDatabase.ParseAddr(str, out address))
                throw new Exception("Cannot query scheduled test count");

            int targetPointerSize = session.PrimitiveTypes.PointerSize;

            str = session.EvaluateExpressionInThread(tests.AddressOfTestArrayExpression, thread, 0, false);
            ulong arrayAddress;
            if (!GDBWorkaroundDatabase.ParseAddr(str, out arrayAddress))
                throw new Exception("Cannot query scheduled test vector address");

            uint readError;
            // Reads count times pointer size bytes. For example, 3 tests on a 4-byte target read
            // 12 bytes, and entry 1 starts at offset 4. A short read or a read error aborts the
            // selection.
            byte[] buf = session.ReadTrimmedMemory(arrayAddress, (int)address * targetPointerSize, out readError);
            if (buf == null || buf.Length != (int)address * targetPointerSize || readError != 0)
                throw new Exception("Failed to read scheduled test vector");

            bool changesMade = false;

            // Name-based selection uses the name template; otherwise tests are matched by the
            // address stored in the vector.
            string eju = (tests as HookBasedTestSelectionViaNames)?.TestNameExpression;

            for (int i = 0; i < (int)address; i++)
            {
                ulong testAddr;
                // Pointers are decoded with BitConverter, so they follow the host byte order;
                // sizes other than 2, 4 or 8 abort the selection.
                if (targetPointerSize == 2)
                    testAddr = BitConverter.ToUInt16(buf, i * targetPointerSize);
                else if (targetPointerSize == 4)
                    testAddr = BitConverter.ToUInt32(buf, i * targetPointerSize);
                else if (targetPointerSize == 8)
                    testAddr = BitConverter.ToUInt64(buf, i * targetPointerSize);
                else
                    throw new Exception("Unexpected pointer size: " + targetPointerSize.ToString());
                string testName = null;

                if (eju != null)
                    testName = SizeFormatter.Expand(eju, (n, o) => EvaluateTemplate(n, o, thread, i, testAddr), ':');

                TestCaseInfo test;

                if (!string.IsNullOrEmpty(testName))
                    test = m_tests.FirstOrDefault((t) => t.UniqueName == testName);
                else
                    test = m_tests.FirstOrDefault((t) => t.Address == testAddr);

                bool nujt = false;

                // A test whose UniqueName is null counts as unrecognized: a warning is logged and
                // its entry is cleared.
                if (test.UniqueName == null)
                {
                    m_stream?.ReportMessage(TestMessageSeverity.tmsWarning, string.Format("Skipping unrecognized test at address 0x{0:x}", testAddr));
                    nujt = true;
                }
                else
                    nujt = !IsTestSelected(test);

                if (nujt)
                {
                    // Zeroing an entry writes a null pointer into the target's vector, which drops
                    // the test.
                    for (int j = 0; j < targetPointerSize; j++)
                        buf[i * targetPointerSize + j] = 0;
                    changesMade = true;
                }
            }

            // Memory is only written back when at least one entry was cleared.
            if (changesMade && !session.WriteMemory(arrayAddress, buf, (int)address * targetPointerSize))
                throw new Exception("Failed to update scheduled test vector");
        }
        catch (Exception ex)
        {
            m_stream?.ReportMessage(TestMessageSeverity.tmsError, "Failed to select tests to run: " + ex.Message);
        }
    }

    /// <summary>
    /// Resolves one template placeholder. "#" gives the vector index, "&amp;" gives the entry's
    /// address in hex (for example 0x2000), and anything else is evaluated as an expression in the
    /// stopped thread. With format "s", the value is trimmed after its last quote.
    /// </summary>
    string EvaluateTemplate(string name, string format, ThreadId thread, int index, ulong testAddress)
    {
        if (name == "#")
            return index.ToString();
        if (name == "&")
            return string.Format("0x{0:x}", testAddress);

        string value = m_Context.DebugSubsystem.Current.EvaluateExpressionInThread(name, thread, 0, false);
        if (value == null)
            throw new Exception("Failed to compute test name - could not evaluate '" + name + "'");
        if (format == "s")
            value = DebuggerSession.TrimAfterLastQuote(value);
        return value;
    }

    /// <summary>
    /// Program console text is forwarded into the report stream as informational messages; empty
    /// updates are dropped.
    /// </summary>
    public void ConsoleTextUpdated(object sender, string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        m_stream?.ReportMessage(TestMessageSeverity.tmsInfo, text);
    }

    public void ConsoleProgramExited(object sender, int? exitCode)
    {
    }

    /// <summary>
    /// Host path handling runs only when a pipe or temp file name was created. Any failure there is
    /// swallowed so that the stream and the base class are still disposed.
    /// </summary>
    public override void Dispose()
    {
        if (m_PipeName != null || m_genericTempFileName != null)
        {
            try
            {
                var dct = m_Context.AlternateHostContext ?? m_Context.DefaultHostContext;
                if (m_PipeName != null)
                    dct.IsDirectory(m_PipeName);
                if (m_genericTempFileName != null)
                    dct.IsDirectory(m_genericTempFileName);
            }
            catch { }
        }
        m_stream?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Receives elapsed seconds from the external runner and sets the per-test timeout in
    /// milliseconds; 5 becomes 5000.
    /// </summary>
    void ReportTestWallTime(int seconds)
    {
        SetCurTestTimeoutMS(seconds * 1000);
    }

    /// <summary>
    /// Base for all report readers. Producer threads push raw bytes through AppendData, which
    /// splits them into frames; the consumer calls Read, which blocks on a semaphore until frames
    /// or end of stream arrive. ReportResult and WriteData first run the subclass's HandleStop, so
    /// a stop can wait until the target's pipe output has caught up.
    /// </summary>
    abstract class PipeReaderBase : IBasicStream, IDisposable, ITestReportStream
    {
        /// <summary>
        /// Set by ReportResult or Dispose; once set, Read returns 0 after the queue is empty and
        /// WaitForTimestamp stops waiting.
        /// </summary>
        bool endOfTests;
        /// <summary>
        /// Last timestamp the target wrote into the pipe; compared with the value read from the
        /// debugger to decide whether earlier output has arrived.
        /// </summary>
        uint m_testPipeTimestamp;

        public event EventHandler StreamClosed;

        List<byte> remainingData = new List<byte>();
        /// <summary>
        /// Released once per queued chunk and on end of stream, so a blocked Read wakes up; the
        /// count exceeding the data is harmless because Read checks the queue again.
        /// </summary>
        Semaphore haveEnoughData = new Semaphore(0, int.MaxValue);
        Semaphore timestampUpdated = new Semaphore(0, int.MaxValue);
        protected ManualResetEvent stopEvent = new ManualResetEvent(false);
        PipeFrameAssembler m_packetExtractor = new PipeFrameAssembler();

        protected abstract void HandleStop(TestModeTerminationReason reason, DebuggerSession session);

        /// <summary>
        /// Blocks until the pipe has delivered a timestamp frame at least equal to b, or the stream
        /// ends. For example, if the debugger reads 7 and the last frame carried 5, it waits for
        /// the next timestamp frame or the stop event.
        /// </summary>
        protected void WaitForTimestamp(uint b)
        {
            while (m_testPipeTimestamp < b && !endOfTests)
            {
                WaitHandle.WaitAny(new WaitHandle[] { timestampUpdated, stopEvent });
            }
        }

        /// <summary>
        /// Feeds bytes into the frame assembler until they are used up; a chunk may hold several
        /// frames or only part of one. Assembly happens under a lock, so concurrent producers
        /// cannot interleave partial frames.
        /// </summary>
        protected void AppendData(byte[] data, int dataOffset, int dataSize)
        {
            while (dataSize > 0)
            {
                byte[] packet = null;

                lock (m_packetExtractor)
                {
                    if (m_packetExtractor.TryAppend(data, ref dataOffset, ref dataSize))
                        packet = m_packetExtractor.TakeMessage();
                }

                if (packet != null)
                {
                    // Frames with a short-form header whose second byte is 1 or 2 raise
                    // StreamClosed, which the session uses to refresh its activity timestamp.
                    if (packet.Length >= 2 && packet[0] != 255 && (packet[1] == 1 || packet[1] == 2))
                        StreamClosed?.Invoke(this, EventArgs.Empty);

                    // A 6-byte frame of 5, 6 followed by a 4-byte value carries the target
                    // timestamp and wakes WaitForTimestamp; it is still queued for the reader like
                    // any other frame.
                    if (packet.Length == 6 && packet[0] == 5 && packet[1] == 6)
                    {
                        m_testPipeTimestamp = BitConverter.ToUInt32(packet, 2);
                        Logger.Logger7.Debug("Received test pipe timestamp: " + m_testPipeTimestamp.ToString());
                        timestampUpdated.Release();
                    }

                    lock (this.remainingData)
                        this.remainingData.AddRange(packet);
                    this.haveEnoughData.Release();
                }
            }
        }

        /// <summary>
        /// Returns at most count bytes from the queue, possibly fewer than a full frame. It returns
        /// 0 only after end of stream with nothing left queued; otherwise it blocks.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            while (true)
            {
                lock (remainingData)
                {
                    if (remainingData.Count > 0)
                        break;
                }
                if (endOfTests)
                    return 0;
                haveEnoughData.WaitOne();
            }

            lock (remainingData)
            {
                var available = Math.Min(remainingData.Count, count);
                remainingData.Take(available).ToArray().CopyTo(buffer, offset);
                remainingData.RemoveRange(0, available);
                return available;
            }
        }

        /// <summary>
        /// Queues already-framed bytes directly, bypassing the assembler; used for packets built
        /// locally, such as messages and failures.
        /// </summary>
        public void EnqueueBytes(byte[] data)
        {
            lock (remainingData)
                remainingData.AddRange(data);

            haveEnoughData.Release();
        }

        public void WriteData(byte[] data, TestModeTerminationReason terminationReason, DebuggerSession ctx)
        {
            HandleStop(terminationReason, ctx);
            EnqueueBytes(data);
        }

        /// <summary>
        /// Ends the stream: HandleStop runs first, then the end flag, the stop event and the
        /// semaphore wake every waiter.
        /// </summary>
        public void ReportResult(TestModeTerminationReason terminationReason, DebuggerSession ctx)
        {
            HandleStop(terminationReason, ctx);
            endOfTests = true;
            stopEvent.Set();
            haveEnoughData.Release();
        }

        public void ReportMessage(TestMessageSeverity severity, string text)
        {
            EnqueueBytes(new TestMessagePacket(severity, text).Synthesize());
        }

        public virtual void Dispose()
        {
            endOfTests = true;
            haveEnoughData.Release();
        }

        /// <summary>
        /// Reassembles frames from arbitrary byte chunks. A first byte of 255 means a 4-byte length
        /// follows, giving a total of length + 5, so 255 with length 10 is a 15-byte frame on a
        /// little-endian host. Any other first byte n gives an (n + 1)-byte frame, so [3, a, b, c]
        /// is complete.
        /// </summary>
        class PipeFrameAssembler
        {
            int m_expectedLength;
            List<byte> m_buffer = new List<byte>();

            /// <summary>
            /// Consumes bytes from data, advancing offset and size, and returns true when a whole
            /// frame is buffered; leftover bytes stay in data for the next call.
            /// </summary>
            public bool TryAppend(byte[] data, ref int offset, ref int size)
            {
                while (true)
                {
                    if (size == 0)
                        return false;

                    if (m_expectedLength == 0)
                    {
                        int headerBytesNeeded;
                        // The header is gathered one byte at a time, then up to four more bytes
                        // for long frames; a split header is simply continued on the next call.
                        if (m_buffer.Count == 0)
                            headerBytesNeeded = 1;
                        else if (m_buffer[0] == 255 && m_buffer.Count < 5)
                            headerBytesNeeded = 5 - m_buffer.Count;
                        else
                            headerBytesNeeded = 0;

                        if (headerBytesNeeded > 0)
                        {
                            if (headerBytesNeeded > size)
                                headerBytesNeeded = size;
                            m_buffer.AddRange(data.Skip(offset).Take(headerBytesNeeded));
                            size -= headerBytesNeeded;
                            offset += headerBytesNeeded;
                            continue;
                        }

                        if (m_buffer[0] == 255)
                            m_expectedLength = BitConverter.ToInt32(m_buffer.ToArray(), 1) + 5;
                        else
                            m_expectedLength = m_buffer[0] + 1;
                    }

                    int remaining = m_expectedLength - m_buffer.Count;
                    if (remaining > size)
                        remaining = size;
                    // A header that is already the whole frame, such as a first byte of 0, is
                    // complete here without consuming more input.
                    if (remaining == 0)
                        return true;

                    m_buffer.AddRange(data.Skip(offset).Take(remaining));
                    offset += remaining;
                    size -= remaining;
                    if (m_buffer.Count == m_expectedLength)
                        return true;
                }
            }

            /// <summary>
            /// Returns the finished frame and resets state for the next header; it must follow each
            /// true result from TryAppend.
            /// </summary>
            public byte[] TakeMessage()
            {
                byte[] result = m_buffer.ToArray();
                m_buffer.Clear();
                m_expectedLength = 0;
                return result;
            }
        }
    }

    /// <summary>
    /// Receives report bytes from the semihosting channel registered in CreateReportStream. On any
    /// stop it only sends the file-operation result back, without waiting for timestamps.
    /// </summary>
    class SemihostingReader : PipeReaderBase, IBufferWriter
    {
        EspIdfDebugSettings m_test;

        public SemihostingReader(EspIdfDebugSettings s)
        {
            m_test = s;
        }

        public void Write(int port, byte[] data, int offset, int size)
        {
            AppendData(data, offset, size);
        }

        public void Flush()
        {
        }

        protected override void HandleStop(TestModeTerminationReason trsMode, DebuggerSession ctx)
        {
            m_test.SendTestFileOperationResult();
        }
    }

    /// <summary>
    /// Adds timestamp-based waiting to stops, so report data written before a hook or exit is read
    /// before the stop is recorded.
    /// </summary>
    abstract class DelayedPipeReader : PipeReaderBase
    {
        readonly string m_timestampExpression;

        protected DelayedPipeReader(string timestampExpression)
        {
            m_timestampExpression = timestampExpression;
        }

        protected override void HandleStop(TestModeTerminationReason cpr, DebuggerSession ctx)
        {
            switch (cpr)
            {
                case TestModeTerminationReason.HookReached:
                    {
                        // Without a timestamp expression, or when the debugger result cannot be
                        // parsed, a fixed 500 ms pause is used instead.
                        string addrStr = null;
                        if (m_timestampExpression != null)
                            addrStr = ctx.EvaluateExpression(m_timestampExpression, -1, -1, true);

                        ulong addr;
                        if (GDBWorkaroundDatabase.ParseAddr(addrStr, out addr))
                            WaitForTimestamp((uint)addr);
                        else
                            Thread.Sleep(500);
                        break;
                    }
                case TestModeTerminationReason.TargetExited:
                    // On exit, waits until the reader reports its own end, such as the pipe
                    // closing, so no trailing output is lost.
                    stopEvent.WaitOne();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Reads a remote FIFO over SSH by running echo of a random sentinel followed by cat. Output
    /// before the sentinel line is discarded, so shell noise cannot be parsed as report frames.
    /// </summary>
    class RemoteShellPipeReader : DelayedPipeReader
    {
        ISshChannel m_channel;
        bool m_guestPipeOpened;

        /// <summary>
        /// The random suffix makes it unlikely that earlier output matches the marker.
        /// </summary>
        readonly string sentinel = "VisualGDB_TestOutputStart_" + Guid.NewGuid().ToString();
        string recent = "";

        public RemoteShellPipeReader(SshConnectionWorker connection, string name, string timestampExpression) : base(timestampExpression)
        {
            m_channel = connection.StartCommand("echo " + sentinel + " && cat \"" + name + "\"", null, SortOrder2.Unsorted);
            m_channel.DataReceived += PipeReadCompleted;
            m_channel.IsListening = true;
            Logger.Logger7.Debug("Waiting for '" + sentinel + "' to appear on the remote test status pipe...");
        }

        private void PipeReadCompleted(object sender, byte[] data, int offset, int size, int channel)
        {
            // An empty chunk means the command finished; the channel is closed and the stream
            // ended.
            if (size == 0)
            {
                m_channel.Dispose();
                ReportResult(TestModeTerminationReason.ReaderFinished, null);
                return;
            }

            // Consumes bytes one at a time until the received text ends with the sentinel and a
            // newline; the rest of the chunk then goes to the frame parser.
            while (!m_guestPipeOpened)
            {
                if (recent.EndsWith(sentinel + "\n"))
                {
                    var prefix = recent.Length - sentinel.Length - 1;
                    Logger.Logger7.Debug("Received '" + sentinel + "'. Starting test result readout...");
                    if (prefix > 0)
                        Logger.Logger7.Debug("Warning: extra output before test pipe output: " + recent.Substring(0, prefix));
                    m_guestPipeOpened = true;
                }
                else
                {
                    if (size == 0)
                        return;

                    recent += ((char)data[offset]).ToString();
                    offset++;
                    size--;

                    // Keeps the scan buffer bounded: beyond ten sentinel lengths it is cut to the
                    // last two, which still holds any partial marker.
                    if (recent.Length > sentinel.Length * 10)
                        recent = recent.Substring(recent.Length - sentinel.Length * 2);
                }
            }

            AppendData(data, offset, size);
        }

        public override void Dispose()
        {
            try
            {
                m_channel.Dispose();
            }
            catch { }
            base.Dispose();
        }
    }

    /// <summary>
    /// Reads a local named pipe on its own thread. It receives only the pipe's last path segment,
    /// for example VisualGDBTestPipe_&lt;guid&gt; from the full \\.\pipe\ path.
    /// </summary>
    class LocalPipeReader : DelayedPipeReader
    {
        NativePipeFile m_stream;

        public LocalPipeReader(string pipe, string timestampExpression) : base(timestampExpression)
        {
            m_stream = NativePipeFile.Open(pipe, NativePipe.AccessMode.Read, false);
            new Thread(Reader).Start();
        }

        private void Reader()
        {
            try
            {
                // Connect blocks until the program opens the pipe; errors are logged and the
                // stream is still ended in finally, so Read cannot block forever.
                m_stream.Connect();
                byte[] buf = new byte[65536];

                while (true)
                {
                    int rd = m_stream.Read(buf, buf.Length);
                    if (rd <= 0)
                        break;
                    AppendData(buf, 0, rd);
                }
            }
            catch (Exception ex)
            {
                Logger.Logger7.LogException(ex, "failed to read test output pipe");
            }
            finally
            {
                try
                {
                    this.ReportResult(TestModeTerminationReason.ReaderFinished, null);
                }
                catch { }
            }
        }

        public override void Dispose()
        {
            try
            {
                m_stream.Close();
            }
            catch { }
            base.Dispose();
        }
    }

    /// <summary>
    /// Same loop as LocalPipeReader over a stream opened by a remote target; a read of 0 or an
    /// exception ends the stream.
    /// </summary>
    class StreamPipeReader : DelayedPipeReader
    {
        readonly Stream m_pipe;

        public StreamPipeReader(Stream pipe, string timestampExpression) : base(timestampExpression)
        {
            m_pipe = pipe;
            new Thread(Reader).Start();
        }

        private void Reader()
        {
            try
            {
                byte[] buf = new byte[65536];

                while (true)
                {
                    int rd = m_pipe.Read(buf, 0, buf.Length);
                    if (rd <= 0)
                        break;
                    AppendData(buf, 0, rd);
                }
            }
            catch (Exception ex)
            {
                Logger.Logger7.LogException(ex, "failed to read test output stream");
            }
            finally
            {
                try
                {
                    this.ReportResult(TestModeTerminationReason.ReaderFinished, null);
                }
                catch { }
            }
        }

        public override void Dispose()
        {
            try
            {
                m_pipe.Close();
            }
            catch { }
            base.Dispose();
        }
    }

    /// <summary>
    /// Reads the FIFO by running cat through the Lxss backend; data callbacks feed the frame parser
    /// and process exit ends the stream.
    /// </summary>
    class SshPipeReader : DelayedPipeReader, LxssTargetBackend.IOutputHandler
    {
        LxssTargetBackend.ProcessHandle m_reader;

        public SshPipeReader(ISourceMapper instance, string pipe, string timestampExpression) : base(timestampExpression)
        {
            m_reader = LxssTargetBackend.StartProcess(instance, "cat", "\"" + pipe + "\"", CommandFlags.None, this);
        }

        public override void Dispose()
        {
            try
            {
                m_reader.Dispose();
            }
            catch { }
            base.Dispose();
        }

        public void OnDataReceived(byte[] data)
        {
            AppendData(data, 0, data.Length);
        }

        public void OnExit(int? exitCode)
        {
            ReportResult(TestModeTerminationReason.ReaderFinished, null);
        }
    }

    /// <summary>
    /// Reads test output from an Android local socket. When the target reaches the socket-ready
    /// hook, a free local TCP port is forwarded to the socket through ADB, and a worker thread
    /// connects and reads.
    /// </summary>
    class AndroidSocketReader : DelayedPipeReader
    {
        string m_socketName;
        readonly AdbCommand.DeviceInfo m_device;
        bool forwardingSetup;
        bool stop;
        readonly TcpClient m_tcpClient = new TcpClient();

        public AndroidSocketReader(AndroidGdbSession session, string socketName, string timestampExpression, string forwardingHook) : base(timestampExpression)
        {
            m_socketName = socketName;
            string hookbf;
            var forwardingBasedPipeNameBreakpoint = session.Options.TryCreateBreakpoint(forwardingHook, out hookbf, false);
            if (forwardingBasedPipeNameBreakpoint == null)
                throw new Exception("Failed to create a breakpoint on the 'socket ready' hook");

            // The reader itself is the breakpoint tag, so the AfterStop handler only reacts to
            // this breakpoint, and only once because of forwardingSetup.
            forwardingBasedPipeNameBreakpoint.UserData = this;
            session.AfterStop += AndroidSocketTestPoint;
            m_device = session.TargetDevice;
        }

        private void AndroidSocketTestPoint(GdbSession xxu, StopEvent context)
        {
            if (!forwardingSetup && context.StopReason == KnownStopReason.BreakpointReached && context.Payload == (object)this)
            {
                context.Frame.Complete();

                var adb = new AdbCommand(AndroidSdkTools.AdbPath, null);
                // Binding to port 0 and stopping at once yields a port number the system
                // considered free; ADB then forwards that port to the named socket.
                var listener = new TcpListener(0);
                listener.Start();
                var portNum = (listener.LocalEndpoint as IPEndPoint)?.Port ?? 0;
                listener.Stop();
                if (portNum == 0)
                    throw new Exception("Could not find a free TCP/IP port to accept test output");
                if (!adb.SetupForwardingWithADB(portNum, m_socketName))
                    throw new Exception("Failed to start port forwarding with ADB");
                forwardingSetup = true;

                new Thread(() => WaiterThread(portNum)).Start();
            }
        }

        void WaiterThread(int localPortNumber)
        {
            // Connection attempts repeat without delay until one succeeds or Dispose sets stop.
            while (!stop)
            {
                try
                {
                    m_tcpClient.Connect("localhost", localPortNumber);
                }
                catch
                {
                    continue;
                }
                break;
            }

            try
            {
                byte[] buf = new byte[1024];
                while (!stop)
                {
                    var rd = m_tcpClient.Client.Receive(buf);
                    if (rd <= 0)
                        break;
                    AppendData(buf, 0, rd);
                }
            }
            catch { }
            // Any receive error or closed connection ends the stream, so readers waiting on the
            // base class are released.
            ReportResult(TestModeTerminationReason.ReaderFinished, null);
        }

        public override void Dispose()
        {
            // Setting stop ends the connect and read loops; closing the client interrupts a
            // blocking Receive.
            stop = true;
            try
            {
                m_tcpClient.Close();
            }
            catch { }
            base.Dispose();
        }
    }
}
