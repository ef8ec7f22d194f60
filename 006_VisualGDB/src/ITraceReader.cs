/*
 * Disposable trace reader with a timestamp, event counts, subscribers and a HasMore flag;
 * ReadEvent reads into a buffer, with the trace event defaulting to null.
 */
using System;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public interface ITraceReader : IDisposable {
    DateTime Timestamp { get; }
    int EventCount2 { get; }
    ITracepointInfo2[] Subscribers { get; }
    int TotalEvents { get; }
    bool HasMore { get; }
    IIndexedSource ReadEvent(TraceTargetBase buffer, ITraceEvent traceEvent = null);
}
