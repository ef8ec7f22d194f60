/*
 * Two panes for showing tracepoint data: event data or properties.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public enum TracepointDataView
	{
		EventData,
		Properties,
	}
}
