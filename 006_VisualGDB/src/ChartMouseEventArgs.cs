using System.Windows.Forms;

/// <summary>
/// A mouse event on a chart. X and Y are in the chart control's pixels; the handler converts them
/// to data coordinates itself (e.g. with the chart's GetDataX).
/// </summary>
public class ChartMouseEventArgs : MouseEventArgs
{
	public ChartMouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta)
		: base(button, clicks, x, y, delta)
	{
	}

	/// <summary>The same event as seen by the chart control.</summary>
	public ChartMouseEventArgs(MouseEventArgs e)
		: base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
	{
	}
}
