/*
 * Maps a mouse event to a scale coordinate; the result is nullable, so callers must handle the
 * case where there is no coordinate.
 */
using System.Windows.Input;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public interface ITimedWatchScalePresenter
	{
		long? GetCoordinateFromMouseEvent(MouseEventArgs e);
	}
}
