using System.Collections.Generic;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

/// <summary>
/// A logical tracepoint as a trace store or trace file sees it: its location, label, the physical
/// tracepoints recorded for it and the range of event serials it covers.
/// </summary>
public interface ITracepointInfo2 {
    ITraceReader Host { get; }
    string Label { get; }
    PersistentTracepointLocation Location { get; }
    IEnumerable<IStoredPhysicalTracepoint> StoredTracepoints { get; }
    int EventCount { get; }
    int FirstSerial { get; }
    int LastSerial { get; }
    long DataCollected { get; }
    ILiveTracepoint LiveTracepoint { get; }
    object Tag { get; set; }
}
