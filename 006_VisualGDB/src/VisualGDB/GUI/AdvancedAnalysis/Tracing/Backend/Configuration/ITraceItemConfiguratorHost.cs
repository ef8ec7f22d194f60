/*
 * Host services for a configurator: a disposable hold on row updates, navigation to an item, and a
 * begin and end pair for editing view references, with commit or discard.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
	public interface ITraceItemConfiguratorHost
	{
		IDisposable HoldRowUpdating();
		void BeginEditingViewReferences(ConfigurableTraceItemBase wrapper, ITraceableDataItemViewWithReferences innerItem);
		void GoToItem(ConfigurableTraceItemBase item);
		void EndEditingViewReferences(bool commit);
	}
}
