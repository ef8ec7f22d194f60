using System;

/// <summary>
/// A stop of the debugged program as the session reports it to its listeners: built from a
/// *stopped record, or made up by the session for stops it deduces itself (forced stops, the
/// entry point, failed resumes).
/// </summary>
public class StopRecord
{
    /// <summary>The breakpoint the stop is attributed to; null when none is.</summary>
    public DebuggerSession.BreakpointManager.Breakpoint2 StopBreakpoint;
    public GDBController.KnownStopReason StopReason;
    /// <summary>The function of the frame the program stopped in, when the record names it.</summary>
    public string FunctionName;
    /// <summary>The message shown for the stop; null when there is none.</summary>
    public string Message;
    /// <summary>The reason text of the *stopped record (breakpoint-hit, signal-received...).</summary>
    public string ReasonText;
    /// <summary>The *stopped record; null for stops the session made up.</summary>
    public MiResultParser.MiRecord Record;
    public int StoppedThreadId;

    public GDBController.KnownStopReason Reason => this.StopReason;
    /// <summary>The reason reported for the stop; a test runner may restate it (e.g. a failed test shown as a signal).</summary>
    public GDBController.KnownStopReason ReturnReason { get => this.StopReason; set => this.StopReason = value; }
    /// <summary>The message shown for the stop (see Message).</summary>
    public string FormattedDescription { get => this.Message; set => this.Message = value; }
    /// <summary>The function of the frame the program stopped in (see FunctionName).</summary>
    public string Frame => this.FunctionName;
    public GDBController.KnownStopReason Category { get => this.StopReason; set => this.StopReason = value; }
    /// <summary>The message shown for the stop (Message).</summary>
    public string Description { get => this.Message; set => this.Message = value; }
    public int ThreadId => this.StoppedThreadId;
    public DebuggerSession.BreakpointManager.Breakpoint2 Breakpoint => this.StopBreakpoint;
    /// <summary>
    /// The address the program stopped at as the *stopped record prints it (the frame's address);
    /// null when the record names none.
    /// </summary>
    public string FaultAddress => this.Record?.Results?.GetValueText("frame.addr");

    /// <summary>A stop with no record behind it, for the given thread and reason.</summary>
    public static StopRecord ForThread(int threadId, GDBController.KnownStopReason reason)
    {
        return new StopRecord { StoppedThreadId = threadId, StopReason = reason };
    }
}
