/*
 * Host callbacks for a live watch tree: deleting the selection, value presenter load, unload and
 * data context changes, and getting breakpoint editing contexts.
 */
using System.Windows;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
	public interface ILiveWatchTreeViewHost
	{
		void DeleteSelection();
		void OnValuePresenterLoaded(FrameworkElement el, bool loaded);
		LiveWatchToolControl.IBreakpointEditingContext GetBreakpointEditingContext(object dataContext);
		void OnValuePresenterDataContextChanged(object oldValue, object newValue);
	}
}
