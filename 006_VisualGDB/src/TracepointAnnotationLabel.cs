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

		if (tracepoint == null)
		{
			_Name.Text = "(unknown tracepoint)";
			return;
		}

		// Trace stores and trace files keep the user's names for tracepoints in their renamer.
		string name = (tracepoint.Host as TraceNavigator.ITraceSession)?.Renamer?.GetTracepointNameOverride(tracepoint);
		_Name.Text = name ?? tracepoint.Label;
		_Statistics.Text = string.Format("{0} event(s), {1} byte(s) recorded", tracepoint.EventCount, tracepoint.DataCollected);
	}
}
