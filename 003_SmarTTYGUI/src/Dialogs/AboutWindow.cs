/*
 * Builds a fixed-size about box entirely in code: a bold title, the executing assembly's version
 * and a one-line description, with one OK button that closes the window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace SmarTTY.GUI
{
	/// <summary>Shows the terminal program's version.</summary>
	public class AboutWindow : Window
	{
		public AboutWindow()
		{
			Title = "About";
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			var version = Assembly.GetExecutingAssembly().GetName().Version;
			// IsDefault and IsCancel together make both Enter and Esc press OK, and its Click
			// handler closes the window.
			var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
			ok.Click += (s, e) => Close();
			Content = new StackPanel
			{
				Margin = new Thickness(16),
				Children =
				{
					new TextBlock { Text = "SSH terminal", FontSize = 16, FontWeight = FontWeights.Bold },
					new TextBlock { Text = "Version " + version, Margin = new Thickness(0, 6, 0, 0) },
					new TextBlock { Text = "Terminals, remote file editing and SCP transfers over SSH.", Margin = new Thickness(0, 6, 0, 0) },
					ok,
				},
			};
		}
	}
}
