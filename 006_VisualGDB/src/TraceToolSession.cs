/*
 * A disposable trace viewing and tracing session that also exposes its current event.
 */
using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public interface ITraceEventViewer : ITraceViewingSession, ITracingSession, IDisposable
{
	ITraceEvent CurrentEvent { get; }
}

