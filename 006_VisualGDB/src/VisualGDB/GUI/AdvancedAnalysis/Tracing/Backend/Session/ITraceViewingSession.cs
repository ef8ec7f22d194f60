/*
 * A disposable tracing session opened for viewing. It exposes the navigator, tracepoints,
 * annotation, view and edit managers, a stopper and a status reporter. It loads event data
 * starting from a first event, iterates all events, and raises an event when tracing starts.
 */
using System;
using MeldeTia;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITraceViewingSession: ITracingSession, IDisposable
	{
		ITraceEventNavigator Navigator { get; }
		ITracepointCollection Tracepoints { get; }
		StructuredTraceData LoadEventData(ITraceEvent firstEvent);
		IIndexedSource IterateAllEvents();
		UpdateStatusResult UpdateStatus();
		ITraceAnnotationManager AnnotationManager { get; }
		string TraceFilePath { get; }
		ITraceDataViewManager ViewManager { get; }
		OperationStatusReporter GlobalStatusReporter { get; }
		ITracepointEditController EditController { get; }
		ITraceSessionStopper Stopper { get; }
		event EventHandler TracingStarted;
	}
}
