/*
 * Live status of one tracepoint: its info, any error, its current state, its event count and the
 * time of its last event.
 */
using System;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public interface ILiveTracepoint : ITracepointItem
	{
		ITracepointInfo2 Tracepoint { get; }
		Exception Error { get; }
		TracepointState CurrentState { get; }
		int EventCount { get; }
		DateTime LastEventTime { get; }
	}
}
