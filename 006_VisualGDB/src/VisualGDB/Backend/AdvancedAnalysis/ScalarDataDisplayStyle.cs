/*
 * Lists the four styles in which scalar real-time data can be drawn, with Graph as the default.
 */
namespace VisualGDB.Backend.AdvancedAnalysis
{
	public enum ScalarDataDisplayStyle
	{
		Graph,
		Bar,
		Hexagon,
		BinaryGraph,
	}
}
