/*
 * Selects which event is wanted: none, the first or the last.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public enum RequestedEventIndex
	{
		None,
		First,
		Last
	}
}
