using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Shown while a program runs under Valgrind for a profiling session without the debugger: it
	/// shows what the program and Valgrind's log reader print, lets the user switch the
	/// instrumentation on and off and stop the program, and closes once the program has exited
	/// (the report is then built from the collected data).
	/// </summary>
	class LinuxProfilingProgressWindow : Window, IConsoleListener
	{
		readonly CallgrindProfiler _Profiler;
		readonly TextBox _Output;
		readonly Button _Stop;

		/// <summary>Receives the output of the program running under Valgrind.</summary>
		public readonly ProcessOutputStream ValgrindInstanceCallabcks = new ProcessOutputStream { Caption = "Valgrind" };

		/// <summary>Receives what the reader of Valgrind's log prints.</summary>
		public readonly ProcessOutputStream ValgrindLogReaderCallbacks = new ProcessOutputStream { Caption = "Valgrind log" };

		public LinuxProfilingProgressWindow(CallgrindProfiler profiler)
		{
			_Profiler = profiler ?? throw new ArgumentNullException(nameof(profiler));
			Title = "Profiling with Valgrind";
			Width = 640;
			Height = 420;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			var instrumentation = new CheckBox
			{
				Content = "Collect profiling data (instrumentation)",
				IsChecked = profiler.InstrumentationEnabled,
				Margin = new Thickness(0, 0, 0, 6),
			};
			instrumentation.Click += (s, e) => _Profiler.InstrumentationEnabled = instrumentation.IsChecked == true;

			_Output = new TextBox
			{
				IsReadOnly = true,
				FontFamily = new FontFamily("Consolas"),
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				TextWrapping = TextWrapping.NoWrap,
			};

			_Stop = new Button { Content = "Stop profiling", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
			_Stop.Click += (s, e) =>
			{
				_Stop.IsEnabled = false;
				_Profiler.StopValgrindProcess();
			};

			var layout = new DockPanel { Margin = new Thickness(8) };
			DockPanel.SetDock(instrumentation, Dock.Top);
			DockPanel.SetDock(_Stop, Dock.Bottom);
			layout.Children.Add(instrumentation);
			layout.Children.Add(_Stop);
			layout.Children.Add(_Output);
			Content = layout;

			ValgrindInstanceCallabcks.AddListener(this);
			ValgrindLogReaderCallbacks.AddListener(this);
		}

		public void ConsoleTextUpdated(object sender, string text)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_Output.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
				_Output.ScrollToEnd();
			}));
		}

		/// <summary>The window closes when the program under Valgrind has exited.</summary>
		public void ConsoleProgramExited(object sender, int? exitCode)
		{
			if (sender != ValgrindInstanceCallabcks)
				return;
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (IsVisible)
					Close();
			}));
		}
	}
}
