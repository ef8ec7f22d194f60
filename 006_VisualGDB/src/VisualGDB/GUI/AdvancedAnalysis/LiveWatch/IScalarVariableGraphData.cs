/*
 * Exports a graph's values as an array, together with its formatter.
 */
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public interface IScalarVariableGraphData
	{
		SimpleGraphValue[] ExportAllData();
		ILiveWatchFormatter Formatter { get; }
	}
}
