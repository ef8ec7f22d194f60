using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// The tip shown over a tracepoint marker in the source editor of a trace viewing session: the
/// tracepoint's name (as the user renamed it) and how many events and bytes it recorded.
/// </summary>
internal class TracepointAnnotationLabel : Border
{
	readonly TextBlock _Name = new TextBlock { FontWeight = FontWeights.Bold };
	readonly TextBlock _Statistics = new TextBlock();
	readonly ITracepointInfo2 _Tracepoint;

	/// <summary>The statistics are read again every this many refresh ticks (one second at the overlay's 50 ms tick).</summary>
	const int StatisticsRefreshTicks = 20;

	public TracepointAnnotationLabel(ITraceViewingSession viewer, ITracepointInfo2 tracepoint)
	{
		Padding = new Thickness(4, 2, 4, 2);
		Background = SystemColors.InfoBrush;
		BorderBrush = SystemColors.ActiveBorderBrush;
		BorderThickness = new Thickness(1);
		var panel = new StackPanel();
		panel.Children.Add(_Name);
		panel.Children.Add(_Statistics);
		Child = panel;
		_Tracepoint = tracepoint;

		if (tracepoint == null)
		{
			_Name.Text = "(unknown tracepoint)";
			return;
		}

		// Trace stores and trace files keep the user's names for tracepoints in their renamer.
		string name = (tracepoint.Host as TraceNavigator.ITraceSession)?.Renamer?.GetTracepointNameOverride(tracepoint);
		_Name.Text = name ?? tracepoint.Label;
		UpdateStatistics();
	}

	void UpdateStatistics()
	{
		_Statistics.Text = string.Format("{0} event(s), {1} byte(s) recorded", _Tracepoint.EventCount, _Tracepoint.DataCollected);
	}

	/// <summary>
	/// Called on each refresh tick of the overlay: the event and byte counts are read again every
	/// StatisticsRefreshTicks ticks, or at once when forced.
	/// </summary>
	public void HandlePeriodicUpdates(int updateTick, bool force)
	{
		if (_Tracepoint == null)
			return;
		if (force || updateTick % StatisticsRefreshTicks == 0)
			UpdateStatistics();
	}
}
