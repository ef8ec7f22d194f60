/*
 * A modal WPF window that acts as a console for a QEMU VM's monitor commands. The constructor
 * creates the controller and issues one command with null text before any user input. Each line
 * the user sends goes to RunCommand, which echoes it and streams the VM's reply lines into the
 * console. ActiveCommandText holds the pending command until that run ends.
 */
using System;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.Add_In.Tool_Windows.WPF;
using System.Windows;

namespace VisualGDB.WPF.Qemu
{
	partial class QemuVMConsoleWindow : Window
	{
		public QemuVMConsoleWindow(Parameters parameters)
		{
			Controller = new ControllerImpl(parameters);
			InitializeComponent();
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
			Controller.RunCommand(fastGDBConsole1, null);
			Loaded += (s, e) => fastGDBConsole1.commandTextBox.FocusOnEditBox(SmartTextBox.CaretAction.None);
		}

		public ControllerImpl Controller { get; }

		public static void Run(IQemuSnapshotManager vm)
		{
			QemuVMConsoleWindow window = new QemuVMConsoleWindow(new Parameters() { VM = vm });
			HostHelpers.ShowWindowDialog(window);
		}

		private void fastGDBConsole1_LineSent(GDBSessionControl console, string line)
		{
			Controller.RunCommand(console, line);
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			readonly IQemuSnapshotManager _VM;

			public ControllerImpl(Parameters parameters)
			{
				_VM = parameters.VM;
			}

			private string _ActiveCommandText = "initializing...";
			public string Title => "QEMU Console - " + _VM.Name;
			/// <summary>Current command being processed by the console (if any)</summary>
			public string ActiveCommandText
			{
				get => _ActiveCommandText; set { _ActiveCommandText = value; OnPropertyChanged(nameof(ActiveCommandText)); }
			}

			public void RunCommand(GDBSessionControl console, string command)
			{
				ActiveCommandText = command;
				// Each call starts its own thread, so SendMonitorCommand does not block the UI
				// thread. For that reason all output goes through AppendLineFromWorkerThread.
				new System.Threading.Thread(() =>
				{
					try
					{
						// The command is echoed as a Keyword line first. Each reply line from the
						// callback is then appended as a String line.
						console.AppendLineFromWorkerThread(TokenKind.Keyword, ToggleState.On, command, command, false, DateTime.Now);
						_VM.SendMonitorCommand(command, (l) =>
							console.AppendLineFromWorkerThread(TokenKind.String, ToggleState.Off, l, l, false, DateTime.Now),
							true);
					}
					catch (Exception ex)
					{
						// A failure is shown as a Literal line with the exception message, so it
						// never escapes the worker thread.
						console.AppendLineFromWorkerThread(TokenKind.Literal, ToggleState.Off, ex.Message, ex.Message, false, DateTime.Now);
					}
					finally
					{
						// This runs in finally, so the indicator is cleared on both success and
						// failure.
						ActiveCommandText = null;
					}
				}
				).Start();
			}
		}

		public struct Parameters
		{
			public IQemuSnapshotManager VM;
		}
	}

}
