/*
 * View that also has reference descriptors and a settable set of references.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface ITraceableDataItemViewWithReferences : ITraceableDataItemView
	{
		TraceableDataItemReferenceDescriptor[] ReferenceDescriptors { get; }
		TraceableDataItemReference[] References { get; set; }
	}
}
