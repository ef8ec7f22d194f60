/*
 * Runs a COM-visible Visual Studio AD7 debug engine that drives one DebugSession for one
 * GdbDebugProgram. Attach hands StartGDBSession to the program as a completion callback, and that
 * callback starts InitializeSession on an STA thread. InitializeSession sends EngineCreateEvent
 * and queues a program-create event whose continuation runs CompleteSessionStart. All AD7 events
 * pass through EventDispatcher, which sends queued events one at a time as the IDE calls
 * ContinueFromSynchronousEvent. SessionHandler turns session stop, exit and breakpoint-change
 * events into AD7 events. Teardown goes through ShutdownSession and EndDebuggingSession, which
 * swap gdbSession and sessionHandler out atomically before cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using BSPEngine;
using Microsoft.VisualStudio.Shell.Interop;
using System.Threading;
using System.Windows.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDBExtensibility;

namespace VisualGDB
{
    /// <summary>
    /// Registered under a fixed CLSID so the IDE can create it through COM; it serves both the core
    /// engine interface and the launch interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("873FDFD7-1C4B-4BA8-AE04-75DFFE57F56E")]
    public class GDBDebugEngine : ComHelperBase, IDebugEngine2, IDebugEngineLaunch2
    {
        #region Constructor

        /// <summary>
        /// Holds the single active session. It is assigned in StartGDBSession and exchanged to null
        /// in EndDebuggingSession, so readers copy it to a local or use null-conditional calls.
        /// </summary>
        private DebugSession gdbSession;
        /// <summary>
        /// Becomes true on any stop other than the entry point, on ShutdownSession, and once a
        /// warning is scheduled. While it stays false, EndDebuggingSession may show the "no
        /// breakpoints hit" warning, so a true value limits that warning to at most one showing.
        /// </summary>
        private bool sessionNotInitialized;

        /// <summary>
        /// Text form of the same identifier that EngineGuid holds.
        /// </summary>
        public const string EngineIdText = "2B4341E7-D561-4798-BC75-1F1FAF32F884";

        /// <summary>
        /// Every AD7 event the engine raises, whether sent directly or queued, goes through this
        /// dispatcher.
        /// </summary>
        EventDispatcher eventHandler;
        /// <summary>
        /// Read from the registry in the constructor and left at 0 when the value is missing, not
        /// an int, or the lookup throws. A positive value shows EngineInitDialog before
        /// EngineCreateEvent is sent.
        /// </summary>
        readonly int engineInitializationDelay;
        /// <summary>
        /// Recreated on every Attach and disposed on the UI dispatcher by EndDebuggingSession.
        /// </summary>
        RegisterWarningTimer registerWarningTimer;
        /// <summary>
        /// Created lazily by StartDebugging and disposed and nulled by ShutdownSession. Callers use
        /// null-conditional access, so thread updates are dropped while it is null.
        /// </summary>
        ThreadWindowWorkaround threadWindowWorkaround;
        /// <summary>
        /// Makes the first SetException call with a non-null array clear every exception setting
        /// before it applies its own entries.
        /// </summary>
        private bool everExceptionSettingsSent;
        /// <summary>
        /// Non-null after construction, because the constructor throws when the shell service is
        /// unavailable.
        /// </summary>
        readonly IVsUIShell uiShell;
        SessionHandler sessionHandler;
        /// <summary>
        /// The program being started; StartGDBSession reads this field instead of receiving the
        /// program as a parameter.
        /// </summary>
        GdbDebugProgram currentProcess;

        public static readonly Guid EngineGuid = new Guid("2B4341E7-D561-4798-BC75-1F1FAF32F884");

        /// <summary>
        /// Does nothing before StartDebugging creates the workaround or after ShutdownSession
        /// disposes it.
        /// </summary>
        internal void ScheduleThreadUpdate(DebugThread thread)
        {
            threadWindowWorkaround?.QueueThread(thread);
        }

        /// <summary>
        /// Returns null when there is no workaround. A using statement accepts null, so callers can
        /// wrap work in it either way.
        /// </summary>
        public IDisposable BeginThreadWindowScope()
        {
            return threadWindowWorkaround?.BeginScope();
        }

        public GDBDebugEngine()
        {
            // Created first so that Attach can set its callback before any event is raised.
            eventHandler = new EventDispatcher(this);
            DebugSessionManager.IsSessionActive = true;

            // A failure of any kind while reading the key is swallowed, leaving the delay at 0.
            // Only an int-typed value is taken, so a string value such as "500" is ignored.
            try
            {
                var key = ServiceLocator.b1(true);
                if (key != null)
                    if (key.GetValue("EngineInitializationDelay") is int value)
                        engineInitializationDelay = value;
            }
            catch { }

            var pkg = VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, null);
            pkg.EnsureAddInIsInitialized(false);
            uiShell = pkg.GetService<SVsUIShell, IVsUIShell>();
            // Without the UI shell, ToolWindowVisible cannot work, so construction is aborted
            // after the error is reported.
            if (uiShell == null)
            {
                ErrorReporter2.q("VSPackage not loaded or invalid ServiceProvider");
                throw new OperationCanceledException();
            }
        }

        #endregion

        #region IDebugEngine2 Members

        public int Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes,
                                uint celtPrograms, IDebugEventCallback2 ad7Callback, enum_ATTACH_REASON dwReason)
        {
            // The callback is stored before any program starts, so that events raised during
            // startup have a destination.
            eventHandler.SetCallback(ad7Callback);

            // A failure on one program is reported, and a ProgramDestroyEvent for it is sent
            // immediately. The loop then moves on, and Attach still returns S_OK.
            foreach (var prog in rgpPrograms)
            {
                var adp = (GdbDebugProgram)prog;

                try
                {
                    StartDebugging(adp);
                }
                catch (Exception ex)
                {
                    ErrorReporter2.y(ex);
                    Send(new ProgramDestroyEvent(adp, 0), true);
                }
            }

            // The register warning timer is replaced on each Attach, and the previous one is
            // disposed so that its Forms timer stops ticking.
            registerWarningTimer?.Dispose();
            registerWarningTimer = new RegisterWarningTimer();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Order of checks: create the thread-window workaround, refuse a second session, claim the
        /// program for this engine, then require the program to be an ITestHostSession. Session
        /// creation is then left to the program, which calls StartGDBSession back with the created
        /// session or with the exception that prevented it.
        /// </summary>
        void StartDebugging(GdbDebugProgram adp)
        {
            if (threadWindowWorkaround == null)
                threadWindowWorkaround = new ThreadWindowWorkaround(this);
            if (gdbSession != null)
            {
                ErrorReporter2.q("VisualKernel does not support attaching to multiple processes.");
                throw new NotSupportedException();
            }
            currentProcess = adp;
            // TryAttachEngine returns false when another engine already owns the program; passing
            // null later releases the program.
            if (!adp.TryAttachEngine(this))
                throw new Exception("The process is already being debugged");

            if (!(adp is ITestHostSession dpw))
                throw new Exception("Unsupported process type");

            dpw.c_2(new CompletionCallback(StartGDBSession));
        }

        /// <summary>
        /// Runs as the program's completion callback. It assigns sessionHandler before checking the
        /// session, so that ReportSessionStartException and EndDebuggingSession still have a
        /// handler to tear down when the session is missing.
        /// </summary>
        void StartGDBSession(DebugSession session, Exception exceptionRaisedOnMainThread)
        {
            var process = currentProcess;
            if (process == null)
                return;

            try
            {
                var handler = new SessionHandler(this, process);
                sessionHandler = handler;

                if (session == null)
                    throw exceptionRaisedOnMainThread ?? new Exception("Session object was not created properly");

                gdbSession = session;

                // Session events are subscribed and the thread cache is created before the STA
                // thread starts, so stops during initialization are already handled.
                handler.AttachSession(session);
                ServiceLocator.d.s_2()?.OnSessionActivated(session);
                // Initialization runs on its own STA thread, so the completion callback returns
                // without waiting on the session.
                var thread = new Thread(() => InitializeSession(process, handler));
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                // Start failures are handed to ServiceLocator.k1 as a deferred action instead of
                // being reported inline.
                ServiceLocator.k1(new Action(() => ReportSessionStartException(process, session, ex)));
            }
        }

        /// <summary>
        /// Wraps proc in a DeferredAction&lt;int&gt; because ServiceLocator.l takes that type; the
        /// int result is discarded.
        /// </summary>
        void Dispatch(ThreadStart proc)
        {
            ServiceLocator.l(new ServiceLocator.DeferredAction<int>(() => { proc(); return 0; }));
        }

        /// <summary>
        /// Runs on the STA thread started by StartGDBSession. It reads gdbSession again, because a
        /// concurrent EndDebuggingSession may already have cleared it.
        /// </summary>
        void InitializeSession(GdbDebugProgram process, SessionHandler handler)
        {
            var session = gdbSession;
            try
            {
                if (session == null)
                    throw new Exception("SessionWrapper destroyed at the time of session initialization");

                session.k1_2();
                ServiceLocator.j2(() => ServiceLocator.d.s_2()?.OnSessionStarted(session));

                // A session that has already exited or crashed at this point aborts startup before
                // any engine event is sent.
                if (session.v_2() == SessionStatus.Exited || session.v_2() == SessionStatus.Crashed)
                    throw new Exception("GDB has exited prematurely");

                process.processInfo = session.s1_2();

                // The delay dialog is dispatched before EngineCreateEvent, so the IDE sees the
                // engine only after the dialog closes.
                if (engineInitializationDelay > 0)
                    Dispatch(() => new EngineInitDialog(engineInitializationDelay).ShowModal());

                Dispatch(() => Send(new EngineCreateEvent(this)));
                // The callback runs only after the IDE has continued past the program-create event
                // (DrainQueue invokes it when the queue empties). The actual session start in
                // CompleteSessionStart therefore waits for that acknowledgement.
                Enqueue(owner =>
                {
                    var thread = new Thread(() => CompleteSessionStart(process, handler));
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }, new AsyncProgramCreateEvent(process));
            }
            catch (Exception ex)
            {
                // Reporting is wrapped in its own try block because ReportSessionStartException
                // shows UI and ends the session, and a failure there is only logged.
                ServiceLocator.u1(new Action(() =>
                {
                    try
                    {
                        ReportSessionStartException(process, session, ex);
                    }
                    catch (Exception inner)
                    {
                        Diagnostics2.DebugLog.h(inner, "failed to report GDB start exception");
                    }
                }), false);
            }
        }

        /// <summary>
        /// Trace when StartSession returns false: NotifyStop(true) finds state Initial and moves it
        /// to PendingStop. MarkReady then sets Active and calls NotifyStop again, which now reaches
        /// EndDebuggingSession(false, Terminate, false). On success, MarkReady only moves Initial
        /// to Active.
        /// </summary>
        void CompleteSessionStart(GdbDebugProgram process, SessionHandler handler)
        {
            var session = gdbSession;
            try
            {
                if (!StartSession())
                    handler.NotifyStop(true);

                // A failure in MarkReady is swallowed, so it cannot be reported as a start failure
                // after the session has already begun.
                try
                {
                    handler.MarkReady();
                }
                catch { }
            }
            catch (Exception ex)
            {
                ServiceLocator.u1(new Action(() =>
                {
                    try
                    {
                        ReportSessionStartException(process, session, ex);
                    }
                    catch (Exception inner)
                    {
                        Diagnostics2.DebugLog.h(inner, "failed to report session start exception");
                    }
                }), false);
            }
        }

        /// <summary>
        /// Releases the program from this engine, shows an error window chosen by exception type,
        /// then ends the session synchronously. A ToolStartupException gets the detailed window, an
        /// OperationCanceledException gets no window, and any other exception gets
        /// DebuggingFailedWindow with the session's log state.
        /// </summary>
        private void ReportSessionStartException(GdbDebugProgram process, DebugSession session, Exception ex)
        {
            ErrorReporter2.e(ex);
            process.TryAttachEngine(null);

            if (ex is ToolStartupException displayedException)
                DetailedErrorWindow.Run(displayedException);
            else if (!(ex is OperationCanceledException))
                ServiceLocator.s(new DebuggingFailedWindow(ex, (session as GdbDebugSession)?.Target?.StandaloneState));

            // suppressWarning is true, so the "no breakpoints hit" or crash warning is not shown
            // on top of the error window just displayed.
            EndDebuggingSession(true, TerminationKind.Terminate, true);
        }

        public int CauseBreak()
        {
            try
            {
                // Any exception, including one from a null gdbSession, becomes E_FAIL.
                gdbSession.w_2();
                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        public int ContinueFromSynchronousEvent(IDebugEvent2 eventObject)
        {
            // The event being continued is not inspected. Each call advances the dispatcher queue
            // by one event, or runs the pending continuation once the queue is empty.
            eventHandler.DrainQueue();
            return VSConstants.S_OK;
        }

        public int CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP)
        {
            try
            {
                ServiceLocator.LogDebuggerOutput("Creating pending breakpoint...\r\n");

                BP_REQUEST_INFO[] bpRequestInfo = new BP_REQUEST_INFO[1];
                ppPendingBP = null;
                // Only location, condition and pass count are requested. A failing HRESULT is
                // returned unchanged, with ppPendingBP left null.
                int hr = pBPRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_BPLOCATION | enum_BPREQI_FIELDS.BPREQI_CONDITION | enum_BPREQI_FIELDS.BPREQI_PASSCOUNT, bpRequestInfo);
                if (hr < 0)
                    return hr;

                var location = PendingBreakpoint2.ResolveLocation(bpRequestInfo[0], gdbSession);

                var handler = sessionHandler;
                // A null result from the session is turned into an exception, so that the catch
                // below converts it into an error breakpoint.
                var bpSet = gdbSession.i1_2(location) ?? throw new Exception("Failed to create the breakpoint");

                // The wrapper type depends on what the session returned: a BreakpointLocation gets
                // PendingBreakpoint2, and anything else gets PendingBreakpoint. Both receive the
                // handler's program, which is null if no handler exists yet.
                if (bpSet is BreakpointLocation grp)
                    ppPendingBP = new PendingBreakpoint2(pBPRequest, grp, this, gdbSession, handler?.Process);
                else
                    ppPendingBP = new PendingBreakpoint(this, handler?.Process, pBPRequest, bpSet, gdbSession);

                // Condition and pass count are applied after construction, through the interface,
                // for either wrapper type.
                ppPendingBP.SetCondition(bpRequestInfo[0].bpCondition);
                ppPendingBP.SetPassCount(bpRequestInfo[0].bpPassCount);
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                // Failures still return S_OK, carrying an ErrorPendingBreakpoint that holds the
                // exception message instead of a failed request.
                ppPendingBP = new ErrorPendingBreakpoint(this, pBPRequest, ex.Message);
                return VSConstants.S_OK;
            }
        }

        public int DestroyProgram(IDebugProgram2 pProgram)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
        {
            // The out parameter must be assigned even though enumeration is not implemented.
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetEngineId(out Guid guidEngine)
        {
            guidEngine = EngineGuid;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only requests for this engine's exception type clear the settings; any other type is
        /// ignored with S_OK.
        /// </summary>
        public int RemoveAllSetExceptions(ref Guid guidType)
        {
            if (guidType == EngineGuid)
                gdbSession?.d1_2()?.b_6();

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Each matching entry is removed by name by passing a null state; entries of other types
        /// are skipped.
        /// </summary>
        public int RemoveSetException(EXCEPTION_INFO[] pException)
        {
            if (pException != null)
            {
                foreach (var item in pException)
                {
                    if (item.guidType == EngineGuid)
                        gdbSession?.d1_2()?.a_8(item.bstrExceptionName, null);
                }
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Example: with EXCEPTION_STOP_FIRST_CHANCE set in dwState, the name is registered with
        /// true, and without it, with false. Because the first non-null call clears everything, the
        /// list sent by the IDE replaces whatever settings existed before.
        /// </summary>
        public int SetException(EXCEPTION_INFO[] pException)
        {
            if (pException != null)
            {
                // The flag is set even when no session exists yet, so the clearing happens at most
                // once per engine.
                if (!everExceptionSettingsSent)
                {
                    everExceptionSettingsSent = true;
                    gdbSession?.d1_2()?.b_6();
                }

                foreach (var item in pException)
                {
                    if (item.guidType == EngineGuid)
                        gdbSession?.d1_2().a_8(item.bstrExceptionName, (item.dwState & enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE) != 0);
                }
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The locale is accepted and ignored.
        /// </summary>
        public int SetLocale(ushort wLangID)
        {
            return VSConstants.S_OK;
        }

        public int SetMetric(string pszMetric, object varValue)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The registry root is accepted and ignored.
        /// </summary>
        public int SetRegistryRoot(string pszRegistryRoot)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Static, so that it can run on a separate thread using only the captured handler and
        /// session after the engine fields have been cleared. The handler is detached first, which
        /// unsubscribes it and sends destroy events. The session is then told whether this is a
        /// Detach, and the stop notification is deferred through ServiceLocator.k1.
        /// </summary>
        static void CleanupAfterSessionEnd(bool sendImmediately, TerminationKind kind, SessionHandler handler, DebugSession session)
        {
            handler?.Detach(sendImmediately);

            if (session != null)
                session.a_4(kind == TerminationKind.Detach);

            ServiceLocator.k1(new Action(() => ServiceLocator.d.s_2()?.OnSessionStopping()));
        }

        #endregion

        #region IDebugEngineLaunch2 Members

        /// <summary>
        /// Every process is reported as terminable.
        /// </summary>
        public int CanTerminateProcess(IDebugProcess2 process)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only a CustomDebugPort is accepted. With no options and an executable ending in ".exe"
        /// (case-insensitive, so "Run.EXE" matches), the process is started directly. In every
        /// other case pszOptions is parsed as XML launch options.
        /// </summary>
        public int LaunchSuspended(string pszServer, IDebugPort2 port, string pszExe, string pszArgs, string pszDir, string bstrEnv, string pszOptions, enum_LAUNCH_FLAGS launchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 ad7Callback, out IDebugProcess2 ppProcess)
        {
            var xportXch = port as CustomDebugPort;
            if (xportXch == null)
                throw new NotSupportedException();

            if (pszOptions == null && pszExe.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
            {
                var psi = new System.Diagnostics.ProcessStartInfo { FileName = pszExe, Arguments = pszArgs, WorkingDirectory = pszDir, UseShellExecute = false };
                // A fresh GUID string is put both into the child's environment and into
                // TestHostSession, so both sides hold the same identifier.
                var id = Guid.NewGuid().ToString();
                psi.EnvironmentVariables["VISUALGDB_TEST_REPORTING_PIPE_ID"] = id;

                ppProcess = new TestHostSession(xportXch, System.Diagnostics.Process.Start(psi), id, false);
                return VSConstants.S_OK;
            }

            try
            {
                // The XML is deserialized using the extra types from
                // ServiceLocator.GetLaunchOptionTypes. A parse failure is reported and returns
                // E_FAIL with a null process.
                var options = XmlTools.LoadObjectFromString<GDBSessionLaunchOptions>(pszOptions, ServiceLocator.GetLaunchOptionTypes());
                ppProcess = new LaunchDebugProgram(xportXch, options);
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                ErrorReporter2.y(ex);
                ppProcess = null;
                return VSConstants.E_FAIL;
            }
        }

        public int ResumeProcess(IDebugProcess2 process)
        {
            // Any process of another type throws ArgumentException; a matching one has its
            // handlers registered and is otherwise left to run.
            var iprocess = process as GdbDebugProgram;
            if (iprocess == null)
                throw new ArgumentException();

            iprocess.RegisterHandlers();
            return VSConstants.S_OK;
        }

        public int TerminateProcess(IDebugProcess2 process)
        {
            // Processes of other types are ignored, and the call still returns S_OK.
            var iprocess = process as GdbDebugProgram;
            if (iprocess != null)
                TerminateTarget(iprocess);
            return VSConstants.S_OK;
        }

        #endregion

        /// <summary>
        /// Sends the event at once on the caller's thread when sendImmediately is true, otherwise
        /// through a deferred UI action. Returns false when no callback is set yet.
        /// </summary>
        internal bool Send(SyncDebugEvent eventObject, bool sendImmediately = false)
        {
            return eventHandler.SubmitRequest(eventObject, sendImmediately);
        }

        /// <summary>
        /// Queued events are released one per ContinueFromSynchronousEvent, and callback runs after
        /// the last one.
        /// </summary>
        internal bool Enqueue(PendingCallback callback, params AsyncDebugEvent[] events)
        {
            return eventHandler.EnqueueEvents(callback, events);
        }

        /// <summary>
        /// The ModuleInfo is cached in buddy.Tag, so repeated calls for one module return the same
        /// instance. A Tag holding any other type is overwritten.
        /// </summary>
        internal ModuleInfo GetModuleInstanceFromBuddy(IDebugModule buddy)
        {
            if (buddy.Tag is ModuleInfo info)
                return info;

            var created = new ModuleInfo(buddy);
            buddy.Tag = created;
            return created;
        }

        private bool StartSession()
        {
            // Throws when teardown has already cleared the session. CompleteSessionStart reports
            // that exception through ReportSessionStartException.
            var session = gdbSession ?? throw new Exception("Missing session wrapper");
            ComGuard.a(null);
            try
            {
                session.b1_2();
                return true;
            }
            catch (NavigationOptions.SessionStartCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Diagnostics2.h1.h(ex, "failed to start debug session");
                // The match is case-insensitive because of ToLower: "Operation not permitted"
                // shows a message suggesting gdb be run as root. Any other error opens a
                // diagnostics dialog with the session log lines, or an empty list without a log.
                // Both cases return false.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.ToLower().Contains("operation not permitted"))
                {
                    ErrorReporter2.q("Failed to start debugging session. GDB has reported the following error:\n{0}\nPlease try starting gdb as root.", ex.Message);
                }
                else
                {
                    var sessionLog = (session as GdbDebugSession)?.Target?.StandaloneState;
                    var diagnostics = new DiagnosticsInfo("Failed to start GDB session", "GDB has reported the following error:", ex.Message, "(gdb begin)", sessionLog?.GetLogLines() ?? new string[0], "http://support.example/KB/startdiag.php", new string[0]);
                    diagnostics.ShowModal();
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// flags and the result are ignored. A failure is sent to the IDE as an ExceptionEvent with
        /// the message, attributed to thread ID 1, which GetOrCreateThread creates if it is
        /// missing. The thread is null when there is no handler or cache.
        /// </summary>
        public void StepSession(StepKind stepKind, int stepUnit, int flags)
        {
            try
            {
                gdbSession.d_4(stepKind, stepUnit);
            }
            catch (Exception ex)
            {
                Diagnostics2.Logger.h(ex, "failed to step debug session");
                var thread = sessionHandler?.ThreadCache?.GetOrCreateThread(1, true);
                Send(new ExceptionEvent(thread) { Message = ex.Message }, false);
            }
        }

        /// <summary>
        /// Failures are handled as in StepSession: logged, then an ExceptionEvent on thread 1 with
        /// the message.
        /// </summary>
        public void ResumeSession(int flags)
        {
            try
            {
                gdbSession.l1_2();
            }
            catch (Exception ex)
            {
                Diagnostics2.Logger.h(ex, "failed to resume debug session");
                var thread = sessionHandler?.ThreadCache?.GetOrCreateThread(1, true);
                Send(new ExceptionEvent(thread) { Message = ex.Message }, false);
            }
        }

        /// <summary>
        /// Returns null when no session exists.
        /// </summary>
        public IDebugModule[] GetModules(int flags)
        {
            return gdbSession?.n1_2();
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the handler or its thread cache is missing.
        /// </summary>
        internal IEnumerable<DebugThread> GetProcessThreads(GdbDebugProgram proc)
        {
            var handler = sessionHandler;
            if (handler == null)
                return null;
            var mgr = handler.ThreadCache;
            if (mgr == null)
                return null;

            return mgr.GetThreadsForContext(proc);
        }

        /// <summary>
        /// Checks two tool windows by GUID and returns true as soon as either one exists and is on
        /// screen.
        /// </summary>
        public bool ToolWindowVisible
        {
            get
            {
                IVsWindowFrame frame;
                foreach (var id in new[] { "{E62CE6A0-B439-11D0-A79D-00A0C9110051}", "{B9A151CE-EF7C-4FE1-A6AA-4777E6E518F3}" })
                {
                    Guid guid = new Guid(id);
                    uiShell.FindToolWindow(0x800000u, ref guid, out frame);
                    if (frame != null)
                    {
                        int onScreen;
                        frame.IsOnScreen(out onScreen);
                        if (onScreen != 0)
                            return true;
                    }
                }
                return false;
            }
        }

        public SessionStatus State
        {
            // Inactive is reported when no session exists.
            get { return gdbSession?.v_2() ?? SessionStatus.Inactive; }
        }

        public bool IsSessionRunning
        {
            get
            {
                // The field is copied once, so the null check and the status call see the same
                // session even if teardown clears the field in between.
                var session = gdbSession;
                return session != null && session.v_2() != SessionStatus.Inactive;
            }
        }

        internal DebugSession Session
        {
            get { return gdbSession; }
        }

        internal void TerminateTarget(GdbDebugProgram process)
        {
            ShutdownSession(process, true);
        }

        /// <summary>
        /// sessionNotInitialized is set first, so that EndDebuggingSession shows no warning for
        /// this shutdown unless gdb crashed. The session ends only when RemoveContext reports that
        /// this program was the last context. A ProgramDestroyEvent for the program is sent
        /// immediately either way, and the engine is then released from the program.
        /// </summary>
        internal void ShutdownSession(GdbDebugProgram processObj, bool terminate)
        {
            sessionNotInitialized = true;
            threadWindowWorkaround?.Dispose();
            threadWindowWorkaround = null;

            (gdbSession as ProcessCleanup)?.b_4();

            bool lastContext = false;
            var cache = sessionHandler?.ThreadCache;
            if (cache != null)
                cache.RemoveContext(processObj, out lastContext);
            if (lastContext)
                EndDebuggingSession(true, terminate ? TerminationKind.Terminate : TerminationKind.Detach, true);

            Send(new ProgramDestroyEvent(processObj, 0), true);
            processObj.TryAttachEngine(null);
        }

        /// <summary>
        /// Interlocked.Exchange clears both fields atomically, so a second or concurrent call finds
        /// both null and returns. Only the first caller performs cleanup.
        /// </summary>
        private void EndDebuggingSession(bool synchronous, TerminationKind kind, bool suppressWarning)
        {
            var handler = Interlocked.Exchange(ref sessionHandler, null);
            var session = Interlocked.Exchange(ref gdbSession, null);
            if (handler == null && session == null)
                return;

            // The register warning timer is disposed through a deferred UI action rather than on
            // the calling thread.
            ServiceLocator.u1(new Action(() =>
            {
                registerWarningTimer?.Dispose();
                registerWarningTimer = null;
            }), false);

            // Whether a warning is shown: a crashed gdb always qualifies. Otherwise the session
            // must not have passed a non-entry stop, which is tracked by sessionNotInitialized.
            // Then suppressWarning, a user-requested stop and an inspection session each prevent
            // it. Example: a session that ends before any breakpoint hit, with no crash, shows the
            // "no breakpoints hit" warning.
            bool gdbCrashed = session != null && session.v_2() == SessionStatus.Crashed;
            if (!sessionNotInitialized || gdbCrashed)
            {
                if (!suppressWarning && (handler == null || !handler.StopRequested))
                {
                    var target = (session as GdbDebugSession)?.Target;
                    if (target == null || !target.IsInspectionSession)
                    {
                        // Set before scheduling, so another EndDebuggingSession cannot schedule
                        // the warning again.
                        sessionNotInitialized = true;
                        var launchConfig = target?.StandaloneState;
                        var hostSettings = target?.DefaultRemoteHost;
                        var projectSettings = ((ProjectInfo2)target)?.ProjectSettings2;
                        ServiceLocator.u1(new Action(() => ShowWarningWindow(launchConfig, hostSettings, projectSettings, gdbCrashed)), false);
                    }
                }
            }

            // Synchronous callers clean up on their own thread and send destroy events
            // immediately. Otherwise cleanup runs on a new thread with deferred sending.
            if (synchronous)
            {
                CleanupAfterSessionEnd(true, kind, handler, session);
                return;
            }

            new Thread(() => CleanupAfterSessionEnd(false, kind, handler, session)).Start();
        }

        /// <summary>
        /// Shown only when the matching setting is on: WarnIfGDBCrashes for a crash,
        /// WarnIfNoBreakpointsAreHit otherwise. For remote-debug projects, the log is first scanned
        /// for missing shared libraries. If the user then picks a path, the settings are saved and
        /// the generic dialog is skipped.
        /// </summary>
        private void ShowWarningWindow(BackgroundSessionState launchConfig, RemoteHostSettings hostSettings, VisualGDBProjectSettings2 projectSettings, bool isCrashWarning)
        {
            if (isCrashWarning ? ServiceLocator.d.p1().Common.Debug.WarnIfGDBCrashes : ServiceLocator.d.p1().Common.Debug.WarnIfNoBreakpointsAreHit)
            {
                if (projectSettings?.Debug is RemoteDebugSubsystemSettings remoteDebug)
                {
                    string text = launchConfig?.LogText;

                    var missingLibraries = new List<string>();
                    // Each log line is trimmed and matched against the missing-library pattern;
                    // the second capture group of each match is collected.
                    foreach (var line in (text ?? "").Split('\n'))
                    {
                        var match = RegularExpressionCollection.Instance.Linux.MissingSharedLibrary.Match(line.Trim());
                        if (match.Success)
                            missingLibraries.Add(match.Groups[2].a);
                    }

                    if (missingLibraries.Count > 0)
                    {
                        // Example: one match gives the library name itself, while three matches
                        // give "3 shared libraries". The locate window always starts from the
                        // first library found.
                        string libName = missingLibraries.Count == 1 ? missingLibraries[0] : string.Format("{0} shared libraries", missingLibraries.Count);
                        if (ErrorReporter2.t("Could not locate " + libName + " on " + hostSettings?.UserFriendlyHostName + ". Do you want to locate it manually?"))
                        {
                            var wnd = new LocateMissingLibraryWindow(missingLibraries[0], hostSettings);
                            if (ServiceLocator.s(wnd) == true && !DataExtensions.IsNullOrEmpty(wnd.AddedPath))
                            {
                                // The added path is joined to LdLibraryPath with ':'. The call
                                // name says empty parts are skipped, so an empty current value
                                // yields just the new path.
                                remoteDebug.LdLibraryPath = AddressParser.JoinNonEmpty(":", new[] { remoteDebug.LdLibraryPath, wnd.AddedPath });
                                projectSettings.SaveOrThrow();
                                ErrorReporter2.d1("Settings updated. Please start debugging again.");
                                return;
                            }
                        }
                    }
                }

                var dlg = new DebuggingFailedWindow(isCrashWarning, launchConfig);
                ServiceLocator.s(dlg);
                // "Do not show again" turns off only the setting that gated this warning, then
                // saves the settings.
                if (dlg.DoNotShowAgain)
                {
                    if (isCrashWarning)
                        ServiceLocator.d.p1().Common.Debug.WarnIfGDBCrashes = false;
                    else
                        ServiceLocator.d.p1().Common.Debug.WarnIfNoBreakpointsAreHit = false;
                    ServiceLocator.d.p1().Save();
                }
            }
        }

        /// <summary>
        /// Null before the first Attach and after EndDebuggingSession has disposed the timer.
        /// </summary>
        public RegisterWarningTimer GetRegisterWarningTimer()
        {
            return registerWarningTimer;
        }

        /// <summary>
        /// Polls once per second with a Forms timer, created only when ShowNoRegisterGroupsWarning
        /// is on at construction. MarkPending records when a register update began. ClearPending
        /// has an event-handler signature so it can be subscribed directly. A pending mark that is
        /// still set more than one second later makes OnTick warn.
        /// </summary>
        public class RegisterWarningTimer : IDisposable
        {
            private DateTime pendingSince;
            private bool pending;
            private System.Windows.Forms.Timer timer;
            private const int CheckInterval = 1000;

            public void ClearPending(object sender, EventArgs e)
            {
                pending = false;
            }

            public void MarkPending()
            {
                pendingSince = DateTime.Now;
                pending = true;
            }

            public RegisterWarningTimer()
            {
                if (ServiceLocator.d.p1().Common.Debug.ShowNoRegisterGroupsWarning)
                {
                    timer = new System.Windows.Forms.Timer();
                    timer.Interval = CheckInterval;
                    timer.Tick += OnTick;
                    timer.Start();
                }
            }

            private void OnTick(object sender, EventArgs e)
            {
                // Example: MarkPending at t=0 and ticks at about 1 s and 2 s. The first tick may
                // see 1000 ms or slightly less, which is not greater than 1000, so the warning
                // normally comes from the second tick.
                if (pending && (DateTime.Now - pendingSince).TotalMilliseconds > 1000)
                {
                    // For two values of ServiceLocator.d.o_2(), the warning also needs that tool
                    // window to be visible; otherwise the pending mark is dropped and polling
                    // continues.
                    if (ServiceLocator.d.o_2() == 8 || ServiceLocator.d.o_2() == 9)
                    {
                        bool visible = VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.IsToolWindowVisible("{CA4B8FF5-BFC7-11D2-9929-00C04F68FDAF}") ?? false;
                        if (!visible)
                        {
                            pending = false;
                            return;
                        }
                    }

                    // The timer stops before the message is shown, so it warns at most once. The
                    // setting is passed by ref to ErrorReporter2.e1.
                    timer?.Stop();
                    ErrorReporter2.e1("Warning: it looks like you have a Registers window open with no register groups selected. Please right-click in the Registers window and enable the groups you want to see.", ref ServiceLocator.d.p1().Common.Debug.ShowNoRegisterGroupsWarning);
                }
            }

            public void Dispose()
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        /// <summary>
        /// Holds back ThreadDestroyEvents while any scope is open and for
        /// ThreadWindowWorkaroundDelay milliseconds after the last scope ends. Held threads are
        /// kept in a set, so a thread queued repeatedly is sent once. A 500 ms dispatcher timer
        /// retries them. Dispose only disables that timer.
        /// </summary>
        private class ThreadWindowWorkaround : IDisposable
        {
            private int activeScopes;
            private DateTime lastScopeEnd;
            private GDBDebugEngine engine;
            private DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            private HashSet<DebugThread> pendingThreads = new HashSet<DebugThread>();

            public void Dispose()
            {
                timer.IsEnabled = false;
            }

            public ThreadWindowWorkaround(GDBDebugEngine engine)
            {
                this.engine = engine;
                timer.Tick += OnTick;
            }

            /// <summary>
            /// Takes a snapshot of the set and clears it under the lock, then queues each thread
            /// again. Since sending is allowed at this point, they are normally sent at once; a
            /// scope opened in between puts them back in the set.
            /// </summary>
            private void OnTick(object sender, EventArgs e)
            {
                if (CanSendNow)
                {
                    DebugThread[] threads;
                    lock (pendingThreads)
                    {
                        threads = pendingThreads.ToArray();
                        pendingThreads.Clear();
                    }
                    foreach (var thread in threads)
                        QueueThread(thread);
                    timer.IsEnabled = false;
                }
            }

            public IDisposable BeginScope()
            {
                return new ThreadWindowScope(this);
            }

            private bool CanSendNow
            {
                get
                {
                    // Example: with a 300 ms delay and a scope that ended at t=0, a thread queued
                    // at t=100 is held. The tick at t≈500 finds 500 ≥ 300 and sends it.
                    if (activeScopes == 0)
                        return (DateTime.Now - lastScopeEnd).TotalMilliseconds >= ServiceLocator.d.p1().Common.Debug.ThreadWindowWorkaroundDelay;
                    return false;
                }
            }

            public void QueueThread(DebugThread thread)
            {
                if (!CanSendNow)
                {
                    // The thread's info is marked stale before it is held back.
                    thread.MarkInfoStale();
                    lock (pendingThreads)
                    {
                        pendingThreads.Add(thread);
                    }
                    timer.IsEnabled = true;
                    return;
                }
                engine.Send(new ThreadDestroyEvent(thread, 0), false);
            }

            private class ThreadWindowScope : IDisposable
            {
                private ThreadWindowWorkaround owner;

                public ThreadWindowScope(ThreadWindowWorkaround owner)
                {
                    // The count uses Interlocked because scopes may open and close on different
                    // threads.
                    this.owner = owner;
                    Interlocked.Increment(ref this.owner.activeScopes);
                }

                public void Dispose()
                {
                    // The end time is stored before the decrement, so CanSendNow never sees a zero
                    // count paired with an old end time.
                    owner.lastScopeEnd = DateTime.Now;
                    Interlocked.Decrement(ref owner.activeScopes);
                }
            }
        }

        /// <summary>
        /// Two locks keep concerns apart: cs guards the callback and the act of sending, and
        /// eventStartCS guards the queue, the in-flight flag and the pending continuation. Example:
        /// Enqueue(cb, A, B) sends A. The next DrainQueue sends B, and the one after that finds the
        /// queue empty and runs cb.
        /// </summary>
        private class EventDispatcher
        {
            IDebugEventCallback2 callback;
            readonly GDBDebugEngine owner;
            bool eventStarted;
            PendingCallback pendingAction;

            object cs = new object();
            object eventStartCS = new object();
            Queue<AsyncDebugEvent> inputEvents = new Queue<AsyncDebugEvent>();

            public EventDispatcher(GDBDebugEngine owner)
            {
                this.owner = owner;
            }

            public void SetCallback(IDebugEventCallback2 value)
            {
                lock (cs)
                {
                    callback = value;
                }
            }

            /// <summary>
            /// Does nothing while no batch is in flight. When the queue is empty, the state is
            /// reset under the lock and the continuation runs outside it, so the continuation can
            /// itself enqueue a new batch.
            /// </summary>
            public void DrainQueue()
            {
                AsyncDebugEvent nextInputEvent = null;
                PendingCallback doneEvent = null;
                lock (eventStartCS)
                {
                    if (!eventStarted)
                        return;

                    if (inputEvents.Count > 0)
                    {
                        nextInputEvent = inputEvents.Dequeue();
                    }
                    else
                    {
                        doneEvent = pendingAction;
                        eventStarted = false;
                        pendingAction = null;
                    }
                }

                if (nextInputEvent != null)
                {
                    SendActual(nextInputEvent, false);
                    return;
                }

                if (doneEvent != null)
                    doneEvent(owner);
            }

            /// <summary>
            /// Returns false when no callback has been set, which is the case before Attach.
            /// Deferred sends capture the callback read under the lock.
            /// </summary>
            private bool SendActual(DebugEventBase item, bool sendImmediately = false)
            {
                lock (cs)
                {
                    var localCallback = callback;
                    if (localCallback == null)
                        return false;

                    if (sendImmediately)
                        DoSendActual(localCallback, item.program, item);
                    else
                        ServiceLocator.u1(new Action(() => DoSendActual(localCallback, item.program, item)), false);
                }
                return true;
            }

            void DoSendActual(IDebugEventCallback2 callback, IDebugProgram2 program, DebugEventBase item)
            {
                // The event interface GUID is taken from the event object itself, and the engine
                // is passed as the source with no process.
                Guid riidEvent = item.EventInterface.GUID;
                callback.Event(owner, null, program, item.thread, item, ref riidEvent, item.Attributes);
            }

            public bool SubmitRequest(SyncDebugEvent eventObject, bool sendImmediately = false)
            {
                // Events flagged EVENT_SYNCHRONOUS are rejected with NotSupportedException.
                if ((eventObject.Attributes & (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS) != 0)
                    throw new NotSupportedException();
                return SendActual(eventObject, sendImmediately);
            }

            public bool EnqueueEvents(PendingCallback param, params AsyncDebugEvent[] actions)
            {
                // With no events, the continuation runs at once on the caller's thread.
                if (actions.Length == 0)
                {
                    param?.Invoke(owner);
                    return true;
                }

                DebugEventBase toSend = null;
                lock (eventStartCS)
                {
                    foreach (var a in actions)
                        inputEvents.Enqueue(a);

                    // Only the call that finds no batch in flight stores its continuation and
                    // sends the first event. Events from later calls join the running batch.
                    if (!eventStarted)
                    {
                        pendingAction = param;
                        toSend = inputEvents.Dequeue();
                    }

                    eventStarted = true;
                }

                if (toSend == null)
                    return true;
                return SendActual(toSend, false);
            }
        }

        /// <summary>
        /// Connects one session to the engine. Its state field settles the race between startup
        /// finishing (MarkReady) and an early stop (NotifyStop): Initial goes to Active on
        /// MarkReady, or to PendingStop on NotifyStop. From PendingStop, MarkReady sets Active and
        /// replays the stop.
        /// </summary>
        private class SessionHandler
        {
            private readonly GDBDebugEngine engine;
            private DebugSession session;
            private ThreadListManager threadCache;
            private object stateLock;
            private SessionState state;
            private bool stopRequested;
            private GdbDebugProgram process;

            public ThreadListManager ThreadCache
            {
                get { return threadCache; }
            }

            public SessionHandler(GDBDebugEngine engine, GdbDebugProgram process)
            {
                stateLock = new object();
                state = SessionState.Initial;
                this.engine = engine;
                this.process = process;
            }

            private bool Send(SyncDebugEvent eventObject, bool sendImmediately = false)
            {
                return engine.Send(eventObject, sendImmediately);
            }

            /// <summary>
            /// The thread cache is created after the handlers are subscribed and is bound to this
            /// handler's program.
            /// </summary>
            public void AttachSession(DebugSession newSession)
            {
                session = newSession;
                newSession.o_2(new EventHandler<StopEventArgs>(OnStop));
                newSession.h_4(new EventHandler<ExitEventArgs>(OnExit));
                newSession.e_4(new EventHandler<BreakpointsChangedEventArgs>(OnThreadListChanged));
                threadCache = new ThreadListManager(engine, newSession, process);
            }

            /// <summary>
            /// Checks in order: process exit ends the session, then the thread is looked up, then
            /// breakpoint hits, exceptions with a fault address, step completion and entry point.
            /// After that a pending ResumeOnNextStop is handled, and anything else becomes a
            /// BreakEvent. A breakpoint hit whose user data is neither wrapper type falls through
            /// to the later checks.
            /// </summary>
            private void OnStop(object sender, StopEventArgs e)
            {
                Diagnostics2.StopEventLog.b("GDB stop event received");
                var reason = e.Reason;
                if (reason is StopReason.ProcessExited)
                {
                    NotifyStop(false);
                    return;
                }

                // Any stop other than the entry point marks the session as having really run,
                // which suppresses the "no breakpoints hit" warning at the end.
                if (!(reason is StopReason.EntryPointReached))
                    engine.sessionNotInitialized = true;

                var cache = threadCache;
                if (cache == null)
                {
                    Diagnostics2.StopEventLog.b("ERROR: No thread cache");
                    return;
                }

                var thread = cache.GetOrCreateThread(reason.ThreadId, true);
                if (thread == null)
                {
                    Diagnostics2.StopEventLog.b("Failed to lookup thread object for ID = " + reason.ThreadId.ToString());
                    return;
                }

                if (reason is StopReason.BreakpointHit hit)
                {
                    if (hit.UserData is PendingBreakpoint2 pending)
                    {
                        Diagnostics2.StopEventLog.b("Sending a breakpoint hit event for " + pending.Target);
                        var hitEvent = new BreakpointHitEvent(thread);
                        // Bound breakpoints are chosen by the hit address, so only the bindings at
                        // that address are reported.
                        hitEvent.boundBreakpoints = pending.FindBreakpoints(hit.Address);
                        Send(hitEvent, false);
                        return;
                    }

                    if (hit.UserData is PendingBreakpoint memoryBreakpoint)
                    {
                        var hitEvent = new BreakpointHitEvent(thread);
                        hitEvent.boundBreakpoints = new IDebugBoundBreakpoint2[] { memoryBreakpoint };
                        Send(hitEvent, false);
                        return;
                    }
                }

                if (reason is StopReason.ExceptionRaised exception && exception.FaultAddress != null)
                {
                    Send(new ExceptionEvent(thread) { Message = exception.FaultAddress }, false);
                    return;
                }

                if (reason is StopReason.StepComplete)
                {
                    Send(new StepCompleteEvent(thread), false);
                    return;
                }

                if (reason is StopReason.EntryPointReached)
                {
                    Send(new EntryPointEvent(thread), false);
                    return;
                }

                if (process != null && process.ResumeOnNextStop?.Pending == true)
                {
                    process.ResumeOnNextStop.Pending = false;
                    // The resume runs on a new thread, so the stop handler returns without waiting
                    // on the session. A failure is sent as an ExceptionEvent with the full
                    // exception text.
                    new Thread(() =>
                    {
                        try
                        {
                            if (sender is DebugSession senderSession)
                                senderSession.l1_2();
                            else
                                throw new Exception("Debug session event sender is not a debug session");
                        }
                        catch (Exception ex)
                        {
                            Send(new ExceptionEvent(thread) { Message = ex.ToString() }, false);
                        }
                    }).Start();
                    return;
                }

                Send(new BreakEvent(thread), false);
            }

            /// <summary>
            /// A requested stop sets StopRequested, which keeps EndDebuggingSession from showing
            /// its warning. Before startup finishes, the stop is only recorded as PendingStop.
            /// Repeated stops while PendingStop or Paused return without effect. From Active, the
            /// session ends asynchronously.
            /// </summary>
            public void NotifyStop(bool requested = false)
            {
                if (requested)
                    StopRequested = true;

                lock (stateLock)
                {
                    if (state == SessionState.Initial)
                    {
                        state = SessionState.PendingStop;
                        return;
                    }

                    if (state == SessionState.PendingStop || state == SessionState.Paused)
                        return;
                }

                engine.EndDebuggingSession(false, TerminationKind.Terminate, false);
            }

            /// <summary>
            /// The state change happens under the lock, and the replayed NotifyStop runs outside it
            /// because NotifyStop takes the same lock.
            /// </summary>
            public void MarkReady()
            {
                bool stopPending = false;
                lock (stateLock)
                {
                    if (state == SessionState.Initial)
                    {
                        state = SessionState.Active;
                    }
                    else if (state == SessionState.PendingStop)
                    {
                        state = SessionState.Active;
                        stopPending = true;
                    }
                }

                if (stopPending)
                    NotifyStop(false);
            }

            private void OnExit(object sender, ExitEventArgs e)
            {
                // An exit the user asked for counts as a requested stop.
                NotifyStop(e.RequestedByUser);
            }

            /// <summary>
            /// Collects binding events from every entry whose breakpoint carries a
            /// PendingBreakpoint2. When the event supplies Release, it runs only after the IDE has
            /// continued through all of these events, or at once if there are none, and Handled is
            /// set when Enqueue reports success.
            /// </summary>
            private void OnThreadListChanged(object sender, BreakpointsChangedEventArgs e)
            {
                var events = new List<AsyncDebugEvent>();
                foreach (var item in DataExtensions.EnsureNotNull(e.Entries))
                {
                    if (item.Breakpoint?.Tag3 is PendingBreakpoint2 pending)
                        pending.AppendBindingEvents(events);
                }

                if (e.Release != null)
                {
                    if (engine.Enqueue(owner => e.Release.Invoke(), events.ToArray()))
                        e.Handled = true;
                }
                else
                {
                    engine.Enqueue(null, events.ToArray());
                }
            }

            public bool StopRequested
            {
                get { return stopRequested; }
                private set { stopRequested = value; }
            }

            public GdbDebugProgram Process
            {
                get { return process; }
            }

            /// <summary>
            /// Exchanging the fields makes a second call find nothing to detach. Every context
            /// taken from the cache gets a destroy event and is released from the engine. The
            /// handler's own program gets a destroy event here only when it was not among those
            /// contexts.
            /// </summary>
            public void Detach(bool sendImmediately)
            {
                var oldSession = Interlocked.Exchange(ref session, null);
                if (oldSession != null)
                {
                    oldSession.t1_2(new EventHandler<StopEventArgs>(OnStop));
                    oldSession.a1_2(new EventHandler<ExitEventArgs>(OnExit));
                }

                bool ownProcessDestroyed = false;
                var cache = Interlocked.Exchange(ref threadCache, null);
                if (cache != null)
                {
                    var contexts = cache.TakeAllContexts();
                    if (contexts != null)
                    {
                        foreach (var context in contexts)
                        {
                            Send(new ProgramDestroyEvent(context, 0), sendImmediately);
                            if (context == process)
                                ownProcessDestroyed = true;
                            context.TryAttachEngine(null);
                        }
                    }
                    cache.UnsubscribeEvents();
                }

                if (!ownProcessDestroyed)
                    Send(new ProgramDestroyEvent(process, 0), sendImmediately);
            }

            /// <summary>
            /// Active is listed first, so it is the enum's default value; the constructor sets
            /// Initial explicitly.
            /// </summary>
            private enum SessionState
            {
                Active,
                Initial,
                PendingStop,
                Paused,
            }
        }

        /// <summary>
        /// Selects how CleanupAfterSessionEnd ends the session; only Detach makes it pass true to
        /// the session.
        /// </summary>
        public enum TerminationKind
        {
            Terminate,
            Detach,
        }
    }
}
