/*
 * View that formats trace data as text and lists the views interchangeable with it.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface ITracedDataValueView : ITraceableDataItemView
	{
		string FormatValue(TraceData data);
		ITracedDataValueView[] InterchangeableViews { get; }
	}
}
