using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Tells the user that a debug session failed (with the error) or ended suspiciously (gdb crashed,
/// or no breakpoint was hit), with the session's log; the warning form offers "do not show again".
/// </summary>
internal class DebuggingFailedWindow : Window
{
	readonly CheckBox _DoNotShowAgain;

	/// <summary>Set when the user ticked "do not show this again" (warning form only).</summary>
	public bool DoNotShowAgain => _DoNotShowAgain?.IsChecked == true;

	/// <summary>The failure form: the session could not be run because of the exception.</summary>
	public DebuggingFailedWindow(Exception ex, BackgroundSessionState state)
		: this("Debugging failed", "The debug session failed: " + ex?.Message, state, false)
	{
	}

	/// <summary>The warning form: gdb crashed, or the session ended with no breakpoint hit.</summary>
	public DebuggingFailedWindow(bool isCrashWarning, BackgroundSessionState state)
		: this("Debugging warning", isCrashWarning ? "GDB has crashed during the debug session." : "The debug session has ended without hitting any breakpoints. Please check that the program was built with debug information and that the breakpoints are set in code that runs.", state, true)
	{
	}

	DebuggingFailedWindow(string title, string message, BackgroundSessionState state, bool offerDoNotShowAgain)
	{
		Title = title;
		Width = 600;
		Height = 400;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var panel = new DockPanel { Margin = new Thickness(8) };

		var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
		DockPanel.SetDock(text, Dock.Top);
		panel.Children.Add(text);

		var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
		DockPanel.SetDock(buttons, Dock.Bottom);
		var close = new Button { Content = "Close", Width = 80, IsDefault = true, IsCancel = true };
		close.Click += (s, e) => Close();
		DockPanel.SetDock(close, Dock.Right);
		buttons.Children.Add(close);
		if (offerDoNotShowAgain)
		{
			_DoNotShowAgain = new CheckBox { Content = "Do not show this again", VerticalAlignment = VerticalAlignment.Center };
			buttons.Children.Add(_DoNotShowAgain);
		}
		else
			buttons.Children.Add(new Border());
		panel.Children.Add(buttons);

		panel.Children.Add(new TextBox
		{
			Text = state?.LogText ?? "",
			IsReadOnly = true,
			TextWrapping = TextWrapping.NoWrap,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			FontFamily = new System.Windows.Media.FontFamily("Consolas"),
		});

		Content = panel;
	}
}
