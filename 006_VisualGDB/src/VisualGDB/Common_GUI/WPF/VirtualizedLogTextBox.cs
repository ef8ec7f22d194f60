using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Shows a colorized log with only the visible lines materialized; new lines of the log are
	/// appended as they arrive.
	/// </summary>
	public class VirtualizedLogTextBox : ListBox
	{
		readonly ObservableCollection<LineView> _Lines = new ObservableCollection<LineView>();

		/// <summary>
		/// A log line as the list binds it (the log's lines keep their text and color in fields).
		/// </summary>
		sealed class LineView
		{
			public LineView(FastColorizedLog.Line line)
			{
				Text = line.Text;
				if (line.Brush != null)
					Foreground = line.Brush;
				else if (line.Color != default(Color))
					Foreground = new SolidColorBrush(line.Color);
			}

			public string Text { get; }
			public Brush Foreground { get; }
		}

		public VirtualizedLogTextBox()
		{
			ItemsSource = _Lines;
			VirtualizingStackPanel.SetIsVirtualizing(this, true);
			VirtualizingStackPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
			var text = new FrameworkElementFactory(typeof(TextBlock));
			text.SetBinding(TextBlock.TextProperty, new Binding(nameof(LineView.Text)));
			text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(LineView.Foreground)) { TargetNullValue = SystemColors.ControlTextBrush });
			ItemTemplate = new DataTemplate { VisualTree = text };
		}

		public static readonly DependencyProperty LogProperty = DependencyProperty.Register(nameof(Log), typeof(FastColorizedLog), typeof(VirtualizedLogTextBox), new PropertyMetadata(null, (d, e) => ((VirtualizedLogTextBox)d).OnLogChanged((FastColorizedLog)e.OldValue, (FastColorizedLog)e.NewValue)));

		public FastColorizedLog Log
		{
			get => (FastColorizedLog)GetValue(LogProperty);
			set => SetValue(LogProperty, value);
		}

		void OnLogChanged(FastColorizedLog oldLog, FastColorizedLog newLog)
		{
			if (oldLog != null)
				oldLog.ContentsChanged -= Log_ContentsChanged;
			if (newLog != null)
				newLog.ContentsChanged += Log_ContentsChanged;
			Reload();
		}

		void Log_ContentsChanged(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(Reload), DispatcherPriority.Background);
		}

		/// <summary>
		/// Appends the lines added since the last reload; a log that got shorter (was cleared) is
		/// read again from the start.
		/// </summary>
		void Reload()
		{
			var log = Log;
			if (log == null)
			{
				_Lines.Clear();
				return;
			}
			int count = log.LineCount;
			if (count < _Lines.Count)
				_Lines.Clear();
			foreach (var line in log.GetLines(_Lines.Count, count - _Lines.Count))
				_Lines.Add(new LineView(line));
			if (_Lines.Count > 0)
				ScrollIntoView(_Lines[_Lines.Count - 1]);
		}
	}
}
