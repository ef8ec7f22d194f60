using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// Asks for the tracepoints window showing the given list, optionally with its first or last
	/// event selected (for the given reason).
	/// </summary>
	public class ShowTracepointsWindowEventArgs : ToolWindowActivationArgs
	{
		public readonly TracepointListView View;
		public readonly RequestedEventIndex RequestedEvent;
		public readonly LogLevel3 EventSelectionReason;

		public ShowTracepointsWindowEventArgs(TracepointListView view, RequestedEventIndex requestedEvent = RequestedEventIndex.None, LogLevel3 eventSelectionReason = LogLevel3.None)
			: base(global::Mode.Tracepoints, ToolWindowActivationMode.Explicit)
		{
			View = view;
			RequestedEvent = requestedEvent;
			EventSelectionReason = eventSelectionReason;
		}
	}
}
