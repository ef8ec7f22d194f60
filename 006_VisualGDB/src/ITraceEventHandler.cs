/*
 * Handles trace events with their data, exposes a field reference and an event count, and
 * subscribes by result code.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public interface ITraceEventHandler {
    void HandleEvent(ITraceEvent traceEvent, TraceData data);
    TraceFieldReference FieldReference { get; }
    void Subscribe(ResultCode2 code);
    int EventCount { get; }
}
