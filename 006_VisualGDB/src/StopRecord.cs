using System;

/// <summary>
/// A stop of the debugged program as the session reports it to its listeners: built from a
/// *stopped record, or made up by the session for stops it deduces itself (forced stops, the
/// entry point, failed resumes).
/// </summary>
public class StopRecord
{
    /// <summary>The breakpoint the stop is attributed to; null when none is.</summary>
    public DebuggerSession.BreakpointManager.Breakpoint2 b;
    public GDBController.KnownStopReason c;
    /// <summary>The function of the frame the program stopped in, when the record names it.</summary>
    public string d;
    /// <summary>The message shown for the stop; null when there is none.</summary>
    public string e;
    /// <summary>The reason text of the *stopped record (breakpoint-hit, signal-received...).</summary>
    public string f;
    /// <summary>The *stopped record; null for stops the session made up.</summary>
    public MiResultParser.MiRecord g;
    public int h;

    public GDBController.KnownStopReason Reason => this.c;
    /// <summary>The reason reported for the stop; a test runner may restate it (e.g. a failed test shown as a signal).</summary>
    public GDBController.KnownStopReason ReturnReason { get => this.c; set => this.c = value; }
    /// <summary>The message shown for the stop (see e).</summary>
    public string FormattedDescription { get => this.e; set => this.e = value; }
    /// <summary>The function of the frame the program stopped in (see d).</summary>
    public string Frame => this.d;
    public GDBController.KnownStopReason Category { get => this.c; set => this.c = value; }
    /// <summary>The message shown for the stop (e).</summary>
    public string Description { get => this.e; set => this.e = value; }
    public int ThreadId => this.h;
    public DebuggerSession.BreakpointManager.Breakpoint2 Breakpoint => this.b;
    /// <summary>
    /// The address the program stopped at as the *stopped record prints it (the frame's address);
    /// null when the record names none.
    /// </summary>
    public string FaultAddress => this.g?.Results?.GetValueText("frame.addr");

    /// <summary>A stop with no record behind it, for the given thread and reason.</summary>
    public static StopRecord a(int threadId, GDBController.KnownStopReason reason)
    {
        return new StopRecord { h = threadId, c = reason };
    }
}
