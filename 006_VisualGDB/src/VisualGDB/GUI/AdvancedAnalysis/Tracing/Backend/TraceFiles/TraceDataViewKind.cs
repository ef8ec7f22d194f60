/*
 * Data view kinds, table or graph, passed when a view is created.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	public enum TraceDataViewKind
	{
		Table,
		Graph
	}
}
