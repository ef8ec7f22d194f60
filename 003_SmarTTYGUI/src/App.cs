using System;
using System.Windows;
using System.Windows.Forms.Integration;
using VisualTTY;
using VisualTTY.DeviceTerminal;

namespace SmarTTY.GUI
{
	/// <summary>
	/// The terminal program. It starts on the connection list (ConnectionSelectionWindow), which
	/// reads the command line itself: /ssh:file connects with the settings saved in the file
	/// (/host:name overriding its host), /job:file opens a job file's connection and runs its
	/// command in the first terminal, and a bare argument names a saved connection. An SSH
	/// connection opens the main window; a serial or telnet connection opens a raw terminal
	/// window. The program ends when its last window closes.
	/// </summary>
	public class App : Application
	{
		public App()
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			System.Windows.Forms.Application.EnableVisualStyles();

			var selection = new ConnectionSelectionWindow(true, e.Args);
			selection.ShowDialog();

			var controller = selection.Controller;
			Window main = null;
			if (controller.CreatedSession != null)
				main = new MainWindow(controller.CreatedSession, controller.SelectedSettings, controller.Job);
			else if (controller.PendingRawConnectionSettings != null)
				main = CreateRawTerminalWindow(controller.PendingRawConnectionSettings);

			if (main == null)
			{
				Shutdown();
				return;
			}

			MainWindow = main;
			ShutdownMode = ShutdownMode.OnMainWindowClose;
			main.Show();
		}

		/// <summary>
		/// A window with the device terminal of a serial port or telnet connection, connected at
		/// once and disconnected when the window closes.
		/// </summary>
		static Window CreateRawTerminalWindow(DeviceTerminalSettings settings)
		{
			var terminal = new DeviceTerminalController();
			terminal.ApplySettings(settings);
			var host = new WindowsFormsHost { Child = terminal.TerminalControl };
			var window = new Window
			{
				Title = DescribeConnection(settings),
				Width = 800,
				Height = 500,
				Content = host,
			};
			ResourceDictionary theme = null;
			SmarTTY.GUI.MainWindow.ApplyTheme(window, GlobalSettings.Load()?.Theme ?? SmarTTYTheme.BlackAndWhite, ref theme);
			// Switching between the text and hex views replaces the hosted control.
			terminal.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(DeviceTerminalController.TerminalControl))
					host.Child = terminal.TerminalControl;
			};
			window.Loaded += (s, e) => terminal.Reconnect();
			window.Closed += (s, e) => terminal.Disconnect();
			return window;
		}

		static string DescribeConnection(DeviceTerminalSettings settings)
		{
			if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial serial)
				return serial.ComPortName ?? "Serial port";
			if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp tcp)
				return $"{tcp.Host}:{tcp.Port}";
			return "Terminal";
		}
	}
}
