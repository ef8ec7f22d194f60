/*
 * Three list modes: tracepoints, all events, or only the selected events.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public enum TracepointListView
	{
		Tracepoints,
		AllEvents,
		SelectedEvents,
	}
}
