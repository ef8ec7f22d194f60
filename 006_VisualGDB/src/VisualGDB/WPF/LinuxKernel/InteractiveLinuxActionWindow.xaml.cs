using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace VisualGDB.WPF.LinuxKernel
{
	/// <summary>
	/// Runs a long action on a Linux machine (preparing a VM, building or installing a kernel)
	/// while showing its stages and its output. A stage becomes current when the action reports a
	/// line starting with one of its titles; earlier stages are then done. The window closes by
	/// itself when the action succeeds; after a failure it stays open with the output until the
	/// user closes it, and the failure is passed on to the caller.
	/// </summary>
	public partial class InteractiveLinuxActionWindow : Window
	{
		public enum StageStatus
		{
			Pending,
			Running,
			Done,
			Failed,
		}

		/// <summary>
		/// One step of the action; a step may go by several titles (for example "Downloading..."
		/// and then "Installing..."), the one last reported is shown.
		/// </summary>
		public class Stage : INotifyPropertyChanged
		{
			public readonly string[] Titles;
			StageStatus _Status;
			string _CurrentTitle;

			public Stage(params string[] titles)
			{
				Titles = titles?.Where(t => !string.IsNullOrEmpty(t)).ToArray() ?? new string[0];
				_CurrentTitle = Titles.FirstOrDefault() ?? "";
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public StageStatus Status
			{
				get => _Status;
				set
				{
					_Status = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusSymbol)));
				}
			}

			public string StatusSymbol
			{
				get
				{
					switch (_Status)
					{
						case StageStatus.Running:
							return "\u25B6";
						case StageStatus.Done:
							return "\u2713";
						case StageStatus.Failed:
							return "\u2717";
						default:
							return "";
					}
				}
			}

			public string CurrentTitle
			{
				get => _CurrentTitle;
				set
				{
					_CurrentTitle = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentTitle)));
				}
			}

			internal string MatchTitle(string line) => Titles.FirstOrDefault(t => line.StartsWith(t, StringComparison.OrdinalIgnoreCase));
		}

		public Stage[] Stages { get; }

		bool _Finished;

		InteractiveLinuxActionWindow(string title, Stage[] stages)
		{
			Stages = stages ?? new Stage[0];
			DataContext = this;
			InitializeComponent();
			Title = title ?? "Linux";
		}

		/// <summary>
		/// The remote action cannot be stopped halfway, so the window stays until it has finished.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (!_Finished)
				e.Cancel = true;
			base.OnClosing(e);
		}

		void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		void OnOutputLine(string line)
		{
			if (line == null)
				return;
			LogBox.AppendText(line + Environment.NewLine);
			LogBox.ScrollToEnd();

			for (int i = 0; i < Stages.Length; i++)
			{
				string matched = Stages[i].MatchTitle(line.Trim());
				if (matched == null)
					continue;
				for (int j = 0; j < i; j++)
					Stages[j].Status = StageStatus.Done;
				Stages[i].Status = StageStatus.Running;
				Stages[i].CurrentTitle = matched;
				break;
			}
		}

		/// <summary>
		/// Shows the window and runs the action on a worker thread against the machine; returns its
		/// result or throws its exception once the window is closed.
		/// </summary>
		internal static T RunActionInteractively<T>(TargetController target, Func<IBuildSettingsAccess, T> action, string title, params Stage[] stages)
		{
			var window = new InteractiveLinuxActionWindow(title, stages);
			T result = default(T);
			Exception error = null;

			OutputLineHandler2 output = (text, type) => window.Dispatcher.BeginInvoke((Action)(() => window.OnOutputLine(text)));

			window.Loaded += (s, e) =>
			{
				var worker = new Thread(() =>
				{
					try
					{
						if (title != null)
							output(title + "...", VisualGDB.Backend.OutputLineType.Raw);
						result = action(new BackgroundRunner(target, output, ProgressOptions.Default, useGuiThread: true));
					}
					catch (Exception ex)
					{
						error = ex;
					}

					window.Dispatcher.BeginInvoke((Action)(() =>
					{
						window._Finished = true;
						if (error == null)
						{
							foreach (var stage in window.Stages)
								stage.Status = StageStatus.Done;
							window.Close();
						}
						else
						{
							var running = window.Stages.FirstOrDefault(st => st.Status == StageStatus.Running) ?? window.Stages.FirstOrDefault(st => st.Status == StageStatus.Pending);
							if (running != null)
								running.Status = StageStatus.Failed;
							window.OnOutputLine(error.Message);
							window.CloseButton.IsEnabled = true;
						}
					}));
				})
				{ IsBackground = true, Name = "Linux action" };
				worker.Start();
			};

			window.ShowDialog();
			if (error != null)
				throw error;
			return result;
		}
	}
}
