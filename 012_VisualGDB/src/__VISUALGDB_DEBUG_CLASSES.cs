/*
 * Defines the event objects a debug engine sends to the Visual Studio debugger. Every event holds
 * the program it concerns and, for thread events, the thread; thread events take the program from
 * DebugThread.Program. GetAttributes returns the flags that each subclass supplies through
 * Attributes. EventInterface names the specific event interface the object implements. Three
 * intermediate classes fix the flags: CreateDebugEvent uses EVENT_ASYNCHRONOUS,
 * AsyncFlaggedDebugEvent uses EVENT_SYNCHRONOUS, and StopDebugEvent uses EVENT_ASYNC_STOP. The
 * concrete events pick one of these bases and add only the data their own interface asks for.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;

abstract class DebugEventBase : IDebugEvent2
{
    /// <summary>
    /// Public and writable; the thread event constructors set it, and it stays null for events
    /// built from a program alone.
    /// </summary>
    public IDebugThread2 thread;
    public readonly IDebugProgram2 program;

    protected DebugEventBase(IDebugProgram2 program)
    {
        this.program = program;
    }

    public abstract uint Attributes { get; }
    /// <summary>
    /// The event interface type matching the concrete class.
    /// </summary>
    public abstract Type EventInterface { get; }

    public int GetAttributes(out uint pdwAttrs)
    {
        // The reported flags come from the subclass's Attributes override.
        pdwAttrs = Attributes;
        return VSConstants.S_OK;
    }
}

abstract class SyncDebugEvent : DebugEventBase
{
    protected SyncDebugEvent(IDebugProgram2 program) : base(program)
    {
    }
}

abstract class AsyncDebugEvent : DebugEventBase
{
    protected AsyncDebugEvent(IDebugProgram2 program) : base(program)
    {
    }
}

abstract class CreateDebugEvent : SyncDebugEvent
{
    protected CreateDebugEvent(IDebugProgram2 program) : base(program)
    {
    }

    /// <summary>
    /// Create events, and the thread destroy and breakpoint bound events that inherit this, are all
    /// flagged EVENT_ASYNCHRONOUS.
    /// </summary>
    public override uint Attributes => (uint)enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS;
}

abstract class AsyncFlaggedDebugEvent : AsyncDebugEvent
{
    protected AsyncFlaggedDebugEvent(IDebugProgram2 program) : base(program)
    {
    }

    /// <summary>
    /// Flags EVENT_SYNCHRONOUS; AsyncProgramCreateEvent is the only shown event that uses this
    /// base.
    /// </summary>
    public override uint Attributes => (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS;
}

abstract class StopDebugEvent : SyncDebugEvent
{
    protected StopDebugEvent(IDebugProgram2 program) : base(program)
    {
    }

    /// <summary>
    /// Break, step-complete, entry point, load-complete and breakpoint-hit events all inherit the
    /// EVENT_ASYNC_STOP flag.
    /// </summary>
    public override uint Attributes => (uint)enum_EVENTATTRIBUTES.EVENT_ASYNC_STOP;
}

class ProgramCreateEvent : CreateDebugEvent, IDebugProgramCreateEvent2
{
    public ProgramCreateEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventInterface => typeof(IDebugProgramCreateEvent2);
}

class ProcessCreateEvent : CreateDebugEvent, IDebugProcessCreateEvent2
{
    public ProcessCreateEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventInterface => typeof(IDebugProcessCreateEvent2);
}

class AsyncProgramCreateEvent : AsyncFlaggedDebugEvent, IDebugProgramCreateEvent2
{
    public AsyncProgramCreateEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventInterface => typeof(IDebugProgramCreateEvent2);
}

class ThreadCreateEvent : CreateDebugEvent, IDebugThreadCreateEvent2
{
    public ThreadCreateEvent(DebugThread thread) : base(thread.Program)
    {
        this.thread = thread;
    }

    public override Type EventInterface => typeof(IDebugThreadCreateEvent2);
}

class ThreadDestroyEvent : CreateDebugEvent, IDebugThreadDestroyEvent2
{
    uint _ExitCode;
    public override Type EventInterface => typeof(IDebugThreadDestroyEvent2);

    public ThreadDestroyEvent(DebugThread thread, uint exitCode) : base(thread.Program)
    {
        this.thread = thread;
        // Exit code given by the caller; GetExitCode returns it unchanged.
        _ExitCode = exitCode;
    }

    public int GetExitCode(out uint pdwExit)
    {
        pdwExit = _ExitCode;
        return VSConstants.S_OK;
    }
}

class BreakEvent : StopDebugEvent, IDebugBreakEvent2
{
    public BreakEvent(DebugThread thread) : base(thread.Program)
    {
        this.thread = thread;
    }

    public override Type EventInterface => typeof(IDebugBreakEvent2);
}

class StepCompleteEvent : StopDebugEvent, IDebugStepCompleteEvent2
{
    public StepCompleteEvent(DebugThread thread) : base(thread.Program)
    {
        this.thread = thread;
    }

    public override Type EventInterface => typeof(IDebugStepCompleteEvent2);
}

class EntryPointEvent : StopDebugEvent, IDebugEntryPointEvent2
{
    public EntryPointEvent(DebugThread thread) : base(thread.Program)
    {
        this.thread = thread;
    }

    public override Type EventInterface => typeof(IDebugEntryPointEvent2);
}

class LoadCompleteEvent : StopDebugEvent, IDebugLoadCompleteEvent2
{
    public LoadCompleteEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventInterface => typeof(IDebugLoadCompleteEvent2);
}

class BreakpointHitEvent : StopDebugEvent, IDebugBreakpointEvent2
{
    /// <summary>
    /// Set by the caller after construction; EnumBreakpoints enumerates whatever array is here when
    /// it is called.
    /// </summary>
    public IDebugBoundBreakpoint2[] boundBreakpoints;

    public BreakpointHitEvent(DebugThread thread) : base(thread.Program)
    {
        this.thread = thread;
    }

    public override Type EventInterface => typeof(IDebugBreakpointEvent2);

    public int EnumBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        ppEnum = PendingBreakpoint2.CreateBoundEnum(boundBreakpoints);
        return VSConstants.S_OK;
    }
}

class BreakpointBoundEvent2 : CreateDebugEvent, IDebugBreakpointBoundEvent2
{
    IDebugPendingBreakpoint2 _PendingBreakpoint;

    public BreakpointBoundEvent2(IDebugProgram2 program, IDebugPendingBreakpoint2 pendingBreakpoint) : base(program)
    {
        _PendingBreakpoint = pendingBreakpoint;
    }

    public override Type EventInterface => typeof(IDebugBreakpointBoundEvent2);
    public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
    {
        // Enumeration goes to the pending breakpoint, so it lists that breakpoint's bound
        // breakpoints at the time of the call.
        return _PendingBreakpoint.EnumBoundBreakpoints(out ppEnum);
    }

    public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
    {
        ppPendingBreakpoint = _PendingBreakpoint;
        return VSConstants.S_OK;
    }
}
