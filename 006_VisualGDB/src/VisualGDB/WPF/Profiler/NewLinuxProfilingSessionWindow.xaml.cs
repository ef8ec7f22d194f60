/*
 * Backs a window for setting up a new Linux profiling session. The window binds to a controller
 * that edits a settings object in place, creates Linux settings if they are absent, and overwrites
 * the session name with the current local time. The edited object is exposed as
 * Controller.Settings.
 */
using System;
using System.Windows;
using LanlaLix;
using System.ComponentModel;
using VisualGDB.GUI.WPF;
using VisualKernelCore.Properties;

namespace VisualGDB.WPF.Profiler
{
	public partial class NewLinuxProfilingSessionWindow : Window
	{
		public readonly ControllerImpl Controller;
		public NewLinuxProfilingSessionWindow(LanlaLixSettings settings)
		{
			InitializeComponent();
			this.DataContext = Controller = new ControllerImpl(settings);
			AdvancedMessageBox.FixWindowParent(this);
		}

		public NewLinuxProfilingSessionWindow() : this(new LanlaLixSettings())
		{
		}

		public class ControllerImpl : INotifyPropertyChanged
		{
			public LanlaLixSettings Settings
			{
				get;
			}

			/// <summary>
			/// The three modes offered for selection, in display order.
			/// </summary>
			public LanlaLix.LinuxProfilingMode[] ProfilingModes { get; } = new LanlaLix.LinuxProfilingMode[] {
				LinuxProfilingMode.ProfileWithoutDebugging,
				LinuxProfilingMode.DebugAndProfile,
				LinuxProfilingMode.DebugAndPrepareProfiling
			};

			public ControllerImpl(LanlaLixSettings settings)
			{
				Settings = settings ?? new LanlaLixSettings();
				if (Settings.Linux == null)
					Settings.Linux = new LinuxProfilingSettings();
				// Any session name already in the passed settings is replaced.
				Settings.SessionName = DateTime.Now.ToString();
			}

			public bool EnableSeparateCallers
			{
				get { return Settings.Linux.SeparateCallers != 0; }
				set
				{
					// A stored value of 0 means the option is disabled. Turning it on while the
					// value is 0 stores 1000, because the SeparateCallers getter falls back to
					// 1000 while disabled. Turning it off stores 0.
					if (value)
						Settings.Linux.SeparateCallers = SeparateCallers;
					else
						Settings.Linux.SeparateCallers = 0;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableSeparateCallers)));
				}
			}

			public LinuxProfilingMode ProfilingMode
			{
				get { return Settings.Linux.Mode; }
				set { Settings.Linux.Mode = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProfilingMode))); }
			}

			public int SeparateCallers
			{
				// While the option is disabled, this reports 1000, the value that enabling would
				// store.
				get { return EnableSeparateCallers ? Settings.Linux.SeparateCallers : 1000; }
				set { Settings.Linux.SeparateCallers = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeparateCallers))); }
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		private void SeparateCallersHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.UWPLinuxProfilingSessionWindowSeparateCallersHelp);
		}
	}
}
