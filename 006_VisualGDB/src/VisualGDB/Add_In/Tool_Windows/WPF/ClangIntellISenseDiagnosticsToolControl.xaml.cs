/*
 * Shows the language service's observable status in a WPF tool window. UpdateDataContext binds
 * DataContext to that status object and caches its log. While the control is visible, a 500 ms
 * timer refreshes the status and the selected remote project's metrics. Buttons clear, copy or
 * save the log, save project state as XML, or suspend and resume logging. A template selector
 * picks item templates for project and file snapshots.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using GalleRio;
using GalleRio.CppEngine;
using GalleRio.GUI;
using GalleRio.IntelliSense;
using VisualGDB.Common_GUI.WPF;
using Expression = System.Linq.Expressions.Expression;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for ClangIntellISenseDiagnosticsToolControl.xaml
	/// </summary>
	public partial class ClangIntellISenseDiagnosticsToolControl : UserControl, IToolWindowBase
	{
		public static ClangIntellISenseDiagnosticsToolControl Instance;

		/// <summary>
		/// Set only when the status log is a FastColorizedLog; when null, the clear, copy and
		/// text-save actions do nothing.
		/// </summary>
		FastColorizedLog _Log;

		readonly IAdvancedControlHost _Host;
		readonly DispatcherTimer _Timer;

		public MemoryVisualSettings VisualSettings { get; private set; }

		public ClangIntellISenseDiagnosticsToolControl(IAdvancedControlHost host)
		{
			_Host = host;
			// Starts enabled at construction, and its ticks run on the UI dispatcher thread.
			_Timer = new DispatcherTimer() {Interval = TimeSpan.FromMilliseconds(500), IsEnabled = true};
			_Timer.Tick += _Timer_Tick;

			VisualSettings = _Host.GetMemoryVisualSettings();

			InitializeComponent();
			UpdateDataContext();
		}

		public IRemoteFSServerStatisticsObject SelectedRemoteFSProject { get; set; }

		private void _Timer_Tick(object sender, EventArgs e)
		{
			// Hidden windows skip the refresh work entirely.
			if(!IsVisible)
				return;

			// Each call is wrapped separately so a failing status refresh does not prevent the
			// metrics recompute.
			try
			{
				(DataContext as IObservableLanguageServiceStatus)?.RefreshStatus();
			}
			catch {}
			try
			{
				SelectedRemoteFSProject?.RecomputeMetrics();
			}
			catch {}
		}

		VirtualizedLogTextBox _Box;
		private void ClearLog_Click(object sender, RoutedEventArgs e)
		{
			_Log?.Clear();
			var os = DataContext as IObservableLanguageServiceStatus;
			// Clearing also suspends further logging unless either Shift key is held;
			// EnableLogging_Click turns logging back on.
			if(os != null && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
				os.SuspendLog = true;
		}

		private void SaveLog_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var mode = lbViewMode.SelectedItem;
				// An enum selection saves project state only for ProjectStatus; other enum values
				// do nothing, and any other selection saves the text log.
				if(mode is ClangDiagnosticsViewMode)
					switch((ClangDiagnosticsViewMode) mode)
					{
						case ClangDiagnosticsViewMode.ProjectStatus:
							var projects = (DataContext as IObservableLanguageServiceStatus)?.Projects;
							if(projects == null)
								throw new Exception("Project state is not known");

							var sv = new SaveFileDialog();
							sv.Title = "Save project state to file";
							sv.Filter = "XML Files|*.xml";
							if(sv.ShowDialog() == true)
								BSPEngine.XmlTools.SaveObject(projects, sv.FileName);
							break;
					}
				else
				{
					var s = _Log?.ToString();
					// An empty or missing log returns without showing a dialog.
					if(string.IsNullOrEmpty(s))
						return;
					var sv = new SaveFileDialog();
					sv.Title = "Save diganostic log to file";
					sv.Filter = "Text Files|*.txt";
					if(sv.ShowDialog() == true)
						File.WriteAllText(sv.FileName, s);
				}
			}
			catch(Exception ex)
			{
				// Errors, including the unknown-project-state exception above, are reported
				// through a dialog instead of propagating.
				MessageDialogs.HandleException(ex);
			}
			
		}

		public void UpdateDataContext()
		{
			// A null anywhere in this chain leaves both DataContext and _Log null.
			var obj = HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.ObservableStatus;
			DataContext = obj;
			_Log = obj?.Log as FastColorizedLog;
		}

		private void CopyLog_Click(object sender, RoutedEventArgs e)
		{
			_Log?.CopyToClipboard();
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		private void VirtualizedLogTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			_Box = sender as VirtualizedLogTextBox;
		}

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}

		private void EnableLogging_Click(object sender, RoutedEventArgs e)
		{
			var os = DataContext as IObservableLanguageServiceStatus;
			if(os != null)
				os.SuspendLog = false;
		}

		private void Configure_Click(object sender, RoutedEventArgs e)
		{
			HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.EditGlobalSettings();
		}
	}

	public class ProjectItemTemplateSelector : DataTemplateSelector
	{
		public DataTemplate ProjectItemTemplate { get; set;  }
		public DataTemplate FileItemTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if(item is ProjectSnapshot)
				return ProjectItemTemplate;
			if(item is ProjectSnapshot.FileSnapshot)
				return FileItemTemplate;
			// Unrecognized items get an empty template rather than null.
			return new DataTemplate();
		}
	}
}
