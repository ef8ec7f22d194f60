using VisualGDB.Backend;

/// <summary>
/// Decides how a signal stop is reported. A stop on the signal the debugger itself uses for
/// breakpoints and break-ins (as the GDB regular expressions name it) is no exception of the
/// program, so it is reported as a plain stop.
/// </summary>
public class SignalFilter
{
    public void FilterSignal(StopRecord record, ref StopReason reason)
    {
        var signal = record?.Record?.Results?.GetValueText("signal-name");
        if (signal != null && RegularExpressionCollection.Instance.GDB.BreakpointSignal.IsMatch(signal))
            reason = new StopReason.Stopped(record.ThreadId);
    }
}
