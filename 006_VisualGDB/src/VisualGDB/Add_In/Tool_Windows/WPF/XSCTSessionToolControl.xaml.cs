/*
 * Console tool window that shows the traffic of an attached session and sends typed lines to it.
 * The controller subscribes to the session: MessageReceived sets the running-command text, which
 * also decides CanRunCommands, and Completed is relayed as XSCTLineReceived, which the control
 * appends to its console. Typed lines go to the session's Select, and the cancel button calls
 * Reload. When a session raises Refreshed, the controller detaches it on the UI dispatcher, and
 * the console is cleared whenever the attached session changes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;	

using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF;
using MeldeTia.Tools;
using Microsoft.Win32;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for XSCTSessionToolControl.xaml
	/// </summary>
	public partial class XSCTSessionToolControl : UserControl, IWpfToolWindow
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private ISelectionHost2 _Session;
			private string _ActiveCommandText;

			public string ActiveCommandText => _ActiveCommandText;

			private void _Session_RunningCommandChanged(string cmd)
			{
				// A null command means nothing is running, which makes CanRunCommands true again.
				if (cmd == null)
					_ActiveCommandText = null;
				else
					_ActiveCommandText = "Running '" + cmd + "'...";
				OnPropertyChanged(nameof(ActiveCommandText));
				OnPropertyChanged(nameof(CanRunCommands));
			}
			public bool CanRunCommands => _ActiveCommandText == null;
			public bool HasSession => _Session != null;
			public void AttachSession(ISelectionHost2 session, out bool resetContent)
			{
				// True whenever the session changes, including a detach to null, so the caller
				// clears the console.
				resetContent = _Session != session;
				if (_Session == session) return;

				if (_Session != null)
				{
					// The old session is unsubscribed so it no longer updates this controller.
					_Session.MessageReceived -= _Session_RunningCommandChanged;
					_Session.Completed -= _Session_XSCTLineReceived;
				}

				_Session = session;
				if (_Session != null)
				{
					_Session.MessageReceived += _Session_RunningCommandChanged;
					_Session.Completed += _Session_XSCTLineReceived;
				}
				if (session != null)
					session.Refreshed += (s, e) => { HostHelpers.TryBeginInvoke(() => { if (s == _Session) { AttachSession(null, out _); } }, false); };
				OnPropertyChanged(nameof(HasSession));
			}
			public event XsctLineHandler XSCTLineReceived;

			private void _Session_XSCTLineReceived(TokenKind lineType, ToggleState direction, string line, bool isInternalCommand, DateTime timestamp)
			{
				XSCTLineReceived?.Invoke(lineType, direction, line, isInternalCommand, timestamp);
			}

			public void RunUserCommand(string line)
			{
				try
				{
					_Session?.Select(line);
				}
				catch(Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			internal void CancelRunningCommand()
			{
				try
				{
					_Session?.Reload();
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();
		public XSCTSessionToolControl()
		{
			InitializeComponent();
			Controller.XSCTLineReceived += Controller_XSCTLineReceived;
		}

		/// <summary>
		/// The same text is passed for both line arguments.
		/// </summary>
		private void Controller_XSCTLineReceived(TokenKind lineType, ToggleState direction, string line, bool isInternalCommand, DateTime timestamp) => fastGDBConsole1.AppendLineFromWorkerThread(lineType, direction, line, line, isInternalCommand, timestamp);

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public void OnShownViaMenuCommand() { }
		public void OnToolWindowActivating() { }
		public void OnToolWindowClosed() { }
		public void OnToolWindowVisibilityChanged(bool isVisible) { }
		public void OnWindowDisablingFromArbitraryThread() { }
		public void SetLoadInProgressStatus(bool loadInProgress) { }

		private void fastGDBConsole1_LineSent(GDBSessionControl console, string line)
		{
			Controller.RunUserCommand(line);
		}

		internal void AttachSession(ISelectionHost2 session)
		{
			// The console is cleared only when the controller reports that a different session was
			// attached.
			Controller.AttachSession(session, out var resetContent);
			if (resetContent)
				fastGDBConsole1.ResetContentFromWorkerThread();
		}

		private void CancelCommand_Click(object sender, RoutedEventArgs e)
		{
			Controller.CancelRunningCommand();
		}

		private void ClearContents_Click(object sender, RoutedEventArgs e)
		{
			fastGDBConsole1.ResetContentFromWorkerThread();
		}

		private void SaveLog_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new SaveFileDialog() { Title = "Save XSCT log", Filter = "Log files|*.log", DefaultExt = ".log" };
			// Writes the RawLine of each exported console line, and writes nothing if the dialog
			// is cancelled.
			if (dlg.ShowDialog() == true)
				File.WriteAllLines(dlg.FileName, fastGDBConsole1.ExportContents().ArraySelect(l => l.RawLine));
		}
	}
}
