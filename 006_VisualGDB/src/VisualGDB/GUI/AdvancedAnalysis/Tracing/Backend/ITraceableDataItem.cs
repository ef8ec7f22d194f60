/*
 * Describes an item that can be traced: its name and IDs, type and size, a reason text if it
 * cannot be traced, and children loaded on request. It also holds the available views with a
 * selected one, and builds a schema node through a reference resolver.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public interface ITraceableDataItem
	{
		string Name { get; }
		string UniqueID { get; }
		string ReasonIfUntraceable { get; }
		ViewOptions Flags { get; }
		DataSize Size { get; }
		string TypeName { get; }
		ITraceableDataItem[] LoadChildren();
		ITraceableDataItemView[] Views { get; }
		ITraceableDataItemView SelectedView { get; set; }

		IDebugValueInfo GetTraceSchemaNode(ITraceItemResolver references);

		string ViewPersistenceKey { get; }
		FileAndLine SourceLocation { get; }
	}
}
