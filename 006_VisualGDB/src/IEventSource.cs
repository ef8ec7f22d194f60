/// <summary>
/// A source of trace events that a navigator walks in order.
/// </summary>
public interface IEventSource
{
    /// <summary>
    /// The event the source stands on; null before the first step and after the end.
    /// </summary>
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles.ITraceEvent CurrentEvent { get; }

    /// <summary>
    /// Steps to the next event (Off) or the previous one (On) and returns it; null at the end, in
    /// which case the position stays on the last event so that a later step goes on from there.
    /// </summary>
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles.ITraceEvent FindEvent(ToggleState2 direction);
}
