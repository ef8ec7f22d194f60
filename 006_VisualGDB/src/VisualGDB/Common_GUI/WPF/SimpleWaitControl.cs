using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Shown inside the progress panel while something is waited for: the context's title and
	/// text, a progress bar (filling up to the time limit, or running indefinitely when there is
	/// none), an optional link and, when the wait may be cancelled, a Cancel button that sets
	/// CancelPressed and runs the context's cancel handler.
	/// </summary>
	public class SimpleWaitControl : UserControl, IDisposable
	{
		readonly DispatcherTimer _Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
		readonly TextBlock _Title = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
		readonly TextBlock _Text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
		readonly TextBlock _Link = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
		readonly ProgressBar _Progress = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 6, 0, 0) };
		readonly Button _Cancel = new Button { Content = "Cancel", MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
		SimpleWaitContext _Context;

		public SimpleWaitControl()
		{
			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(_Title);
			panel.Children.Add(_Text);
			panel.Children.Add(_Link);
			panel.Children.Add(_Progress);
			panel.Children.Add(_Cancel);
			Content = panel;

			_Cancel.Click += (s, e) => Cancel();
			_Timer.Tick += (s, e) => UpdateProgress();
			Loaded += (s, e) => { UpdateProgress(); _Timer.Start(); };
		}

		/// <summary>
		/// What is waited for.
		/// </summary>
		public SimpleWaitContext Context
		{
			get { return _Context; }
			set
			{
				_Context = value;
				ShowContext();
			}
		}

		void ShowContext()
		{
			var context = _Context;
			_Title.Text = context?.Title;
			_Title.Visibility = string.IsNullOrEmpty(context?.Title) ? Visibility.Collapsed : Visibility.Visible;
			_Text.Text = context?.Text;
			_Cancel.Visibility = context?.IsCancellable == true ? Visibility.Visible : Visibility.Collapsed;
			_Progress.IsIndeterminate = context == null || context.TimeLimit == 0;

			_Link.Inlines.Clear();
			if (!string.IsNullOrEmpty(context?.HyperlinkText))
			{
				var link = new Hyperlink(new Run(context.HyperlinkText));
				if (!string.IsNullOrEmpty(context.HyperlinkTarget))
					link.Click += (s, e) => OpenLink(context.HyperlinkTarget);
				_Link.Inlines.Add(link);
				_Link.Visibility = Visibility.Visible;
			}
			else
				_Link.Visibility = Visibility.Collapsed;
		}

		static void OpenLink(string target)
		{
			try
			{
				Process.Start(target);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		void UpdateProgress()
		{
			var context = _Context;
			if (context != null && context.TimeLimit != 0)
				_Progress.Value = context.Progress;
		}

		void Cancel()
		{
			var context = _Context;
			if (context == null || context.CancelPressed)
				return;
			context.CancelPressed = true;
			_Cancel.IsEnabled = false;
			context.CancelHandler?.Invoke();
		}

		public void Dispose()
		{
			_Timer.Stop();
		}
	}
}
