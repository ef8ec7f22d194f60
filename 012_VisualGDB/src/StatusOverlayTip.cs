using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// The content of a project's load-status info bar: the text of the BasicStatusMessage it gets as
/// its DataContext, and a progress bar while the message reports progress (indeterminate when the
/// amount done is unknown).
/// </summary>
internal class StatusOverlayTip : UserControl
{
	readonly TextBlock _Text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
	readonly ProgressBar _Progress = new ProgressBar { Width = 120, Height = 12, Minimum = 0, Maximum = 1, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

	public StatusOverlayTip()
	{
		var panel = new DockPanel { LastChildFill = true };
		DockPanel.SetDock(_Progress, Dock.Right);
		panel.Children.Add(_Progress);
		panel.Children.Add(_Text);
		Content = panel;
		_Text.SetBinding(TextBlock.TextProperty, new Binding(nameof(BasicStatusMessage.Text)));
		DataContextChanged += (s, e) => ShowProgress(e.NewValue as BasicStatusMessage);
	}

	void ShowProgress(BasicStatusMessage message)
	{
		bool isProgress = message != null && message.MessageType == StatusReportType.Progress;
		_Progress.Visibility = isProgress ? Visibility.Visible : Visibility.Collapsed;
		if (!isProgress)
			return;
		_Progress.IsIndeterminate = message.Progress < 0;
		if (message.Progress >= 0)
			_Progress.Value = message.Progress;
	}
}
