namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The Tracepoints tool window's control: the tracepoints of the tracing session and the events they recorded. It is
	/// attached to a session by Initialize; the tracing GUI host brings it up through the
	/// controller's ApplyView.
	/// </summary>
	public class TracePointsToolControl : TraceDataToolControl
	{
		public TracePointsToolControl()
			: base("Tracepoints is not available.", "Start a tracing session to see its tracepoints.")
		{
		}
	}
}
