using System.Windows.Forms;

/// <summary>
/// Base of the Windows Forms chart views (the live variable plot, the trace data graph): a
/// control with a name for its window title, a full-screen state that FullscreenGraphForm sets
/// while it hosts the chart, and an event for a double click on a plotted point.
/// </summary>
public abstract class ChartSource : UserControl
{
	bool _IsFullscreen;

	/// <summary>The chart's title, shown as the caption of the full-screen window.</summary>
	public string GraphName { get; set; }

	/// <summary>Set while the chart fills a full-screen window of its own.</summary>
	public bool IsFullscreen
	{
		get { return _IsFullscreen; }
		set
		{
			if (_IsFullscreen == value)
				return;
			_IsFullscreen = value;
			OnFullscreenChanged();
		}
	}

	/// <summary>Raised when the user double-clicks a point of a graph.</summary>
	public event StatusChangedHandler PointDoubleClick;

	/// <summary>Lets a chart adapt its layout (legend, margins) when it enters or leaves full screen.</summary>
	protected virtual void OnFullscreenChanged()
	{
		Invalidate();
	}

	protected void OnPointDoubleClick(ChartMouseEventArgs e)
	{
		PointDoubleClick?.Invoke(this, e);
	}
}
