/*
 * Bundles one stop of the debugged program: its reason, the MI record it came from, its thread, a
 * frame operation and an optional breakpoint.
 */
using System;

/// <summary>
/// Contains information about user program stop.
/// </summary>
public class StopEvent
{
    public GDBController.KnownStopReason StopReason;
    public readonly MiResultParser.MiRecord Origin;
    public readonly ThreadId Thread;
    public readonly IAsyncOperation Frame;
    public string Message;
    public DebuggerSession.BreakpointManager.Breakpoint2 Context;
    /// <summary>
    /// Null whenever no breakpoint is attached.
    /// </summary>
    public object Payload => this.Context?.UserData;
    /// <summary>
    /// Starts at -1; the constructor does not set it.
    /// </summary>
    public int Index = -1;

    public StopEvent(
        GDBController.KnownStopReason stopReason,
        MiResultParser.MiRecord origin,
        ThreadId thread,
        IAsyncOperation frame,
        DebuggerSession.BreakpointManager.Breakpoint2 context)
    {
        this.StopReason = stopReason;
        this.Origin = origin;
        this.Thread = thread;
        this.Frame = frame;
        this.Context = context;
    }
}
