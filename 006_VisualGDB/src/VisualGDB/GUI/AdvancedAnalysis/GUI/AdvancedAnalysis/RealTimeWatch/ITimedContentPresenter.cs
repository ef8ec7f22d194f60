/*
 * Lets timed content shape mouse handling: it may adjust the x coordinate by ref and report
 * through an out flag whether a drag must move. It also supplies a floating hint for a mouse event
 * and handles double-clicks.
 */
using System.Windows.Input;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public interface ITimedContentPresenter
	{
		void FilterMouseCoordinate(MouseEventArgs e, ref long x, out bool forceMoveOnDrag);
		object GetFloatingHint(MouseEventArgs e);
		void HandleMouseDoubleClick(MouseEventArgs e);
	}
}
