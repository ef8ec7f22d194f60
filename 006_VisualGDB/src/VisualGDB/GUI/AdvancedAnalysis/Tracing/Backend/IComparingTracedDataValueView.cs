/*
 * Value view that can also tell whether two trace data values are equal.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface IComparingTracedDataValueView : ITracedDataValueView
	{
		bool AreValuesEqual(TraceData left, TraceData right);
	}
}
