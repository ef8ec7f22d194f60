using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// Asks for the trace data window showing the given view (the data of the selected event, or
	/// the properties of its tracepoint).
	/// </summary>
	public class ShowTraceDataWindowEventArgs : ToolWindowActivationArgs
	{
		public readonly TracepointDataView View;

		public ShowTraceDataWindowEventArgs(TracepointDataView view)
			: base(global::Mode.TraceData, ToolWindowActivationMode.Explicit)
		{
			View = view;
		}
	}
}
