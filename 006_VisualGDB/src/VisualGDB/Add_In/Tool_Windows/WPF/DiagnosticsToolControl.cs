/*
 * Shows diagnostic log entries in a colorized log and lets the user switch that logging on and
 * off. Switching it on registers the control with LoggingRouter as the verbose display target,
 * after which entries arrive through HandleLogEntry; switching it off passes null instead. The
 * verbose build output switch lives in the shared application settings, is saved at once and is
 * pushed to DebugOutputFlags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ServiceProcess;
using Microsoft.Win32;
using System.ComponentModel;
using VisualGDB.Common_GUI.WPF;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class DiagnosticsToolControl : UserControl, ILogSink, IToolWindowBase, INotifyPropertyChanged
	{
		public FastColorizedLog Log { get; } = new FastColorizedLog();

		public DiagnosticsToolControl()
		{
			InitializeComponent();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		bool _EnableLogging;

		public event EventHandler<TitleChangedEventArgs> TitleChanged;
		/// <summary>
		/// A plain message becomes one line in the default color. An entry with an exception
		/// becomes the message, a colon and the exception report, split on '\n' so that each line
		/// is appended separately in red.
		/// </summary>
		public void HandleLogEntry(ErrorRecord entry)
		{
			if (entry.Exception == null)
				Log.AppendLine(entry.Message);
			else
			{
				foreach (string line in (entry.Message + ": " + MessageDialogs.BuildExceptionReport(entry.Exception, true)).Split('\n'))
					Log.AppendLine(line, Colors.Red);
			}
		}

		public bool EnableLogging
		{
			get
			{
				return _EnableLogging;
			}
			set
			{
				// The new value is stored and announced before the router call, so anything
				// reacting to the notification already reads the new state.
				_EnableLogging = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableLogging)));
				LoggingRouter.SetBulkActiveVerboseDisplayRequest(value ? this : null);
			}
		}

		public bool EnableVerboseBuildLogs
		{
			get { return HostHelpers.AppServices.AppSettings.Common.Output.EnableVerboseOutput; }
			set
			{
				HostHelpers.AppServices.AppSettings.Common.Output.EnableVerboseOutput = value;
				HostHelpers.AppServices.AppSettings.Save();
				DebugOutputFlags.SetVerbose(value, true);
			}
		}

		private void DisableLogging_Click(object sender, RoutedEventArgs e)
		{
			EnableLogging = false;
		}

		private void EnableLogging_Click(object sender, RoutedEventArgs e)
		{
			EnableLogging = true;
		}

		private void ClearContents_Click(object sender, RoutedEventArgs e)
		{
			Log.Clear();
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
	}
}
