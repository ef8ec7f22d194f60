/*
 * Maps a traceable data item reference to an integer.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public interface ITraceItemResolver
{
    int Resolve(TraceableDataItemReference reference);
}
