/*
 * Tracepoint info that starts a trace from a tracepoint, settings and nodes, returning the
 * physical tracepoint, and registers live tracepoints.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public interface ITraceSource : ITracepointInfo2 {
    IConstructedPhysicalTracepoint StartTrace(ITracepointInfo tracepoint, TraceSettings[] settings, TraceItemNode[] nodes);
    void RegisterTracepoint(ILiveTracepoint tracepoint);
}
