/*
 * Event objects that report debugger happenings to Visual Studio through its debugger interop
 * interfaces. Each class keeps its constructor arguments in read-only fields and hands them back
 * from the interface getters. Its EventInterface override names the interface the event is sent
 * as. The exception event is the one with real logic: it parses its GDB stop message to decide
 * whether to name a signal in the exception info.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using MeldeTia;
using VisualGDB;
using VisualGDB.Backend;

/// <summary>
/// Event announcing the debug engine; it is created with no program, so only the engine object is
/// carried.
/// </summary>
internal class EngineCreateEvent : CreateDebugEvent, IDebugEngineCreateEvent2
{
    private readonly IDebugEngine2 engine;

    /// <summary>
    /// Null is passed to the base because this event is tied to the engine rather than to a
    /// program.
    /// </summary>
    public EngineCreateEvent(IDebugEngine2 engine) : base(null)
    {
        this.engine = engine;
    }

    public int GetEngine(out IDebugEngine2 pEngine)
    {
        pEngine = engine;
        return VSConstants.S_OK;
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugEngineCreateEvent2); }
    }
}

/// <summary>
/// Event reporting that a program ended, carrying the exit code given at construction.
/// </summary>
internal class ProgramDestroyEvent : CreateDebugEvent, IDebugProgramDestroyEvent2
{
    private readonly uint exitCode;

    public ProgramDestroyEvent(IDebugProgram2 program, uint exitCode) : base(program)
    {
        this.exitCode = exitCode;
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugProgramDestroyEvent2); }
    }

    public int GetExitCode(out uint pdwExit)
    {
        pdwExit = exitCode;
        return VSConstants.S_OK;
    }
}

/// <summary>
/// Stop event built from a GDB stop message; the caller fills Message before Visual Studio reads
/// the exception details.
/// </summary>
internal class ExceptionEvent : StopDebugEvent, IDebugExceptionEvent2
{
    private readonly DebugThread exceptionRecord;
    internal string Message;

    /// <summary>
    /// A null thread is allowed here and gives a null program to the base.
    /// </summary>
    public ExceptionEvent(DebugThread thread) : base(thread?.Program)
    {
        exceptionRecord = thread;
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugExceptionEvent2); }
    }

    /// <summary>
    /// S_FALSE reports that the exception cannot be passed on to the debugged program.
    /// </summary>
    public int CanPassToDebuggee()
    {
        return VSConstants.S_FALSE;
    }

    /// <summary>
    /// The state is always first chance; the name and type are filled only when the message names a
    /// known signal. Otherwise the entry keeps whatever the caller supplied.
    /// </summary>
    public int GetException(EXCEPTION_INFO[] pExceptionInfo)
    {
        SerializableRegex signalRegex = RegularExpressionCollection.Instance.GDB.SignalReceived;
        pExceptionInfo[0].dwState = enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE;
        // Group 1 of the signal regex captures the signal name from the GDB message.
        RegexMatch match = signalRegex.Match(Message);
        if (match.Success)
        {
            string signalName = match.Groups[1].ToString();
            // Signals matching the breakpoint-signal pattern are skipped, so a breakpoint stop
            // gets no exception name.
            if (!RegularExpressionCollection.Instance.GDB.BreakpointSignal.IsMatch(signalName))
            {
                foreach (string signal in "SIGHUP,SIGQUIT,SIGILL,SIGABRT,SIGEMT,SIGFPE,SIGKILL,SIGBUS,SIGSEGV,SIGSYS,SIGPIPE,!SIGALRM,SIGTERM,!SIGURG,SIGSTOP,SIGTSTP,SIGCONT,!SIGCHLD,SIGTTIN,SIGTTOU,!SIGIO,SIGXCPU,SIGXFSZ,!SIGVTALRM,!SIGPROF,!SIGWINCH,SIGLOST,SIGUSR1,SIGUSR2,SIGPWR,!SIGPOLL,SIGWIND,SIGPHONE,!SIGWAITING,!SIGLWP,SIGDANGER,SIGGRANT,SIGRETRACT,SIGMSG,SIGSOUND,SIGSAK,!SIGPRIO,!SIGCANCEL,SIGINFO".Split(','))
                {
                    // A leading '!' is stepped over before comparing, so the entry "!SIGALRM"
                    // matches the name "SIGALRM" just as "SIGSEGV" matches "SIGSEGV".
                    int offset = signal[0] == '!' ? 1 : 0;
                    if (signal.Substring(offset) == signalName)
                    {
                        pExceptionInfo[0].bstrExceptionName = signalName;
                        // The engine GUID is set as the exception type, so the exception is filed
                        // under this engine.
                        pExceptionInfo[0].guidType = GDBDebugEngine.EngineGuid;
                        break;
                    }
                }
            }
        }
        return VSConstants.S_OK;
    }

    public int GetExceptionDescription(out string pbstrDescription)
    {
        // Every line break becomes a lone CR: "a\r\nb\nc" turns into "a\rb\rc". A null Message
        // yields a null description.
        pbstrDescription = Message?.Replace("\r\n", "\r")?.Replace('\n', '\r');
        return VSConstants.S_OK;
    }

    public int PassToDebuggee(int fPass)
    {
        return VSConstants.E_NOTIMPL;
    }
}

/// <summary>
/// Event that sends the text in Message to Visual Studio as plain output.
/// </summary>
internal class MessageEvent : CreateDebugEvent, IDebugMessageEvent2
{
    internal string Message;

    public MessageEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugMessageEvent2); }
    }

    public int GetMessage(enum_MESSAGETYPE[] pMessageType, out string pbstrMessage, out uint pdwType, out string pbstrHelpFileName, out uint pdwHelpId)
    {
        // The type is always output-string, and help file and help id are left empty, so no
        // message box or help link is offered.
        pMessageType[0] = enum_MESSAGETYPE.MT_OUTPUTSTRING;
        pbstrMessage = Message;
        pdwType = 0u;
        pbstrHelpFileName = null;
        pdwHelpId = 0u;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The response is accepted and ignored, since an output string expects none.
    /// </summary>
    public int SetResponse(uint dwResponse)
    {
        return VSConstants.S_OK;
    }
}

/// <summary>
/// Event telling Visual Studio that a pending breakpoint was bound to the given code locations.
/// </summary>
internal class BreakpointBoundEvent : AsyncFlaggedDebugEvent, IDebugBreakpointBoundEvent2
{
    private readonly PendingBreakpoint2 pendingBreakpoint;
    private readonly BoundBreakpoint[] boundBreakpoints;

    public BreakpointBoundEvent(PendingBreakpoint2 pendingBreakpoint, BoundBreakpoint[] boundBreakpoints) : base(null)
    {
        this.pendingBreakpoint = pendingBreakpoint;
        this.boundBreakpoints = boundBreakpoints;
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugBreakpointBoundEvent2); }
    }

    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        // Array covariance lets the BoundBreakpoint array be used as the interface array without
        // copying it.
        IDebugBoundBreakpoint2[] breakpoints = boundBreakpoints;
        ppEnum = PendingBreakpoint2.CreateBoundEnum(breakpoints);
        return VSConstants.S_OK;
    }

    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
    {
        ppPendingBP = pendingBreakpoint;
        return VSConstants.S_OK;
    }
}

/// <summary>
/// Event reporting that one bound breakpoint no longer applies.
/// </summary>
internal class BreakpointUnboundEvent : AsyncFlaggedDebugEvent, IDebugBreakpointUnboundEvent2
{
    private readonly BoundBreakpoint breakpoint;

    public BreakpointUnboundEvent(BoundBreakpoint breakpoint) : base(null)
    {
        this.breakpoint = breakpoint;
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugBreakpointUnboundEvent2); }
    }

    public int GetBreakpoint(out IDebugBoundBreakpoint2 ppBP)
    {
        ppBP = breakpoint;
        return VSConstants.S_OK;
    }

    public int GetReason(enum_BP_UNBOUND_REASON[] pdwUnboundReason)
    {
        // The reason is always code unloaded, whatever caused the unbinding.
        pdwUnboundReason[0] = enum_BP_UNBOUND_REASON.BPUR_CODE_UNLOADED;
        return VSConstants.S_OK;
    }
}

/// <summary>
/// Event reporting that a pending breakpoint could not be bound.
/// </summary>
internal class BreakpointErrorEvent2 : AsyncFlaggedDebugEvent, IDebugBreakpointErrorEvent2
{
    private readonly PendingBreakpoint2 pendingBreakpoint;

    public BreakpointErrorEvent2(PendingBreakpoint2 pendingBreakpoint) : base(null)
    {
        this.pendingBreakpoint = pendingBreakpoint;
    }

    public override Type EventInterface
    {
        get { return typeof(IDebugBreakpointErrorEvent2); }
    }

    public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP)
    {
        // The pending breakpoint itself is returned as the error breakpoint, so it also serves as
        // the error object.
        ppErrorBP = pendingBreakpoint;
        return VSConstants.S_OK;
    }
}
