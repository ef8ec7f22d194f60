/*
 * Value view that turns trace data into a viewable memory block, given the target's pointer size.
 */
using GalleRio;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface IMemoryBasedTracedDataValueView : IAdvancedTracedDataValueView, ITracedDataValueView
	{
		IViewableMemoryBlock ToMemoryBlock(TraceData data, int pointerSize);
	}
}
