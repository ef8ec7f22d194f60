/*
 * Value view that converts trace data to a double for numeric use.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface IScalarTracedDataValueView : ITracedDataValueView
	{
		double ToNumber(TraceData data);
	}
}
