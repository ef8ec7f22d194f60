using System;
using System.Linq;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// The trace events that became selected, and who selected them (handlers ignore the changes
	/// they made themselves by the reason).
	/// </summary>
	public class EventSelectionEventArgs : EventArgs
	{
		public readonly ITraceEvent[] SelectedEvents;
		public readonly LogLevel3 Reason;

		public EventSelectionEventArgs(ITraceEvent[] selectedEvents, LogLevel3 reason)
		{
			SelectedEvents = selectedEvents;
			Reason = reason;
		}

		/// <summary>
		/// The first selected event, or null when nothing is selected.
		/// </summary>
		public ITraceEvent SelectedEvent => SelectedEvents?.FirstOrDefault();
	}
}
