/*
 * Change-notifying view of a tracing controller: its symbol manager, its tracepoints, pending
 * start and update flags, whether a start can be retried, and a call that begins updating
 * tracepoints.
 */
using System.ComponentModel;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface IObservableTracingController: INotifyPropertyChanged
	{
		SymbolManager TraceSymbolManager { get; }
		ITracepointCollection Tracepoints { get; }
		bool CanRetryStarting { get; }
		bool TraceStartPending { get; }
		bool TracepointUpdatePending { get; }
		void BeginUpdatingTracepoints(PersistentTracepoint[] tracepoints);
	}
}
