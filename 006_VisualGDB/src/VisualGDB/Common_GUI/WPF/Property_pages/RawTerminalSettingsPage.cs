/*
 * Edits the raw device terminal stored in VisualGDBProjectSettings2.DeviceTerminalSettings, where
 * null means no terminal. The constructor fills the fixed choices and the detected COM ports, lays
 * out the fields and wires every edit to OnChanged. OnChanged updates which fields apply and
 * raises SettingsChanged unless ImportSettings is filling the controls. ImportSettings shows
 * defaults for a missing terminal. ExportSettings checks the connection fields before writing
 * anything, then updates the stored terminal object in place, so values this page does not show
 * are kept.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualTTY.DeviceTerminal;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The raw terminal of the project: a COM port or TCP connection to the device that is opened
	/// beside the debug session, with its line ending, display mode and echo, and whether it is
	/// shown after programming and kept open after the session. No terminal settings mean no
	/// terminal.
	/// </summary>
	internal class RawTerminalSettingsPage : UserControl, IWpfHost, IPropertyPage
	{
		/// <summary>
		/// When unchecked, ExportSettings stores no terminal at all, whatever the other fields
		/// hold.
		/// </summary>
		readonly CheckBox _Enabled = new CheckBox { Content = "Open a raw terminal to the device during debugging" };
		/// <summary>
		/// _UseSerial and _UseTcp share a group name, so ImportSettings leaves exactly one of them
		/// checked.
		/// </summary>
		readonly RadioButton _UseSerial = new RadioButton { Content = "COM port", GroupName = "Connection", Margin = new Thickness(0, 8, 0, 0) };
		readonly ComboBox _ComPort = new ComboBox { IsEditable = true, Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20, 2, 0, 0) };
		/// <summary>
		/// Editable, so rates outside the list can be typed; ExportSettings accepts any positive
		/// integer.
		/// </summary>
		readonly ComboBox _BaudRate = new ComboBox { IsEditable = true, Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20, 2, 0, 0) };
		readonly RadioButton _UseTcp = new RadioButton { Content = "TCP connection (host:port)", GroupName = "Connection", Margin = new Thickness(0, 8, 0, 0) };
		readonly TextBox _TcpAddress = new TextBox { Width = 240, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20, 2, 0, 0) };
		readonly ComboBox _LineEnding = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
		readonly ComboBox _DisplayMode = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
		readonly CheckBox _Echo = new CheckBox { Content = "Echo typed characters", Margin = new Thickness(0, 8, 0, 0) };
		readonly CheckBox _Reconnect = new CheckBox { Content = "Reconnect automatically", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _ShowAfterProgramming = new CheckBox { Content = "Show the terminal after programming the device", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _KeepOpen = new CheckBox { Content = "Keep the terminal open after the debug session ends", Margin = new Thickness(0, 4, 0, 0) };
		readonly StackPanel _Details = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
		bool _Loading;

		public RawTerminalSettingsPage()
		{
			foreach (DeviceTerminalSettings.LineEndingType ending in Enum.GetValues(typeof(DeviceTerminalSettings.LineEndingType)))
				_LineEnding.Items.Add(ending);
			foreach (DeviceTerminalSettings.DisplayModeType mode in Enum.GetValues(typeof(DeviceTerminalSettings.DisplayModeType)))
				_DisplayMode.Items.Add(mode);
			// The items are strings, matching the Text that ImportSettings writes and
			// ExportSettings parses.
			foreach (var rate in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 })
				_BaudRate.Items.Add(rate.ToString());
			try
			{
				foreach (var port in SerialPort.GetPortNames())
					_ComPort.Items.Add(port);
			}
			catch (Exception)
			{
				// Listing the ports can fail without the serial port service; the name can still be typed.
			}

			_Details.Children.Add(_UseSerial);
			_Details.Children.Add(new TextBlock { Text = "Port:", Margin = new Thickness(20, 2, 0, 0) });
			_Details.Children.Add(_ComPort);
			_Details.Children.Add(new TextBlock { Text = "Baud rate:", Margin = new Thickness(20, 2, 0, 0) });
			_Details.Children.Add(_BaudRate);
			_Details.Children.Add(_UseTcp);
			_Details.Children.Add(_TcpAddress);
			_Details.Children.Add(new TextBlock { Text = "Line ending:", Margin = new Thickness(0, 8, 0, 0) });
			_Details.Children.Add(_LineEnding);
			_Details.Children.Add(new TextBlock { Text = "Display mode:", Margin = new Thickness(0, 8, 0, 0) });
			_Details.Children.Add(_DisplayMode);
			_Details.Children.Add(_Echo);
			_Details.Children.Add(_Reconnect);
			_Details.Children.Add(_ShowAfterProgramming);
			_Details.Children.Add(_KeepOpen);

			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(_Enabled);
			panel.Children.Add(_Details);
			Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

			RoutedEventHandler changed = (s, e) => OnChanged();
			_Enabled.Click += changed;
			_UseSerial.Click += changed;
			_UseTcp.Click += changed;
			_Echo.Click += changed;
			_Reconnect.Click += changed;
			_ShowAfterProgramming.Click += changed;
			_KeepOpen.Click += changed;
			// An editable ComboBox has no TextChanged event of its own. Handling the routed
			// TextBoxBase.TextChanged event from its inner text box makes typed port names and
			// rates count as edits.
			_ComPort.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => OnChanged()));
			_BaudRate.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => OnChanged()));
			_TcpAddress.TextChanged += (s, e) => OnChanged();
			_LineEnding.SelectionChanged += (s, e) => OnChanged();
			_DisplayMode.SelectionChanged += (s, e) => OnChanged();
			// Run once so the details start disabled while the enable box is unchecked.
			UpdateEnabledState();
		}

		public UIElement WPFControl => this;
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		void OnChanged()
		{
			UpdateEnabledState();
			if (!_Loading)
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void UpdateEnabledState()
		{
			// In WPF, disabling _Details disables every control inside it, whatever their own
			// IsEnabled values are.
			_Details.IsEnabled = _Enabled.IsChecked == true;
			_ComPort.IsEnabled = _BaudRate.IsEnabled = _UseSerial.IsChecked == true;
			_TcpAddress.IsEnabled = _UseTcp.IsChecked == true;
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			var terminal = settings.DeviceTerminalSettings;
			try
			{
				_Loading = true;
				_Enabled.IsChecked = terminal != null;
				// At most one of tcp and serial is non-null. With no terminal, or a connection of
				// another type, both are null and the page shows a serial connection.
				var tcp = terminal?.Connection as DeviceTerminalSettings.ConnectionSettings.Tcp;
				var serial = terminal?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
				_UseTcp.IsChecked = tcp != null;
				_UseSerial.IsChecked = tcp == null;
				_ComPort.Text = serial?.ComPortName ?? "";
				// A missing serial connection or baud rate shows as 115200.
				_BaudRate.Text = (serial?.AdvancedSettings?.BaudRate ?? 115200).ToString();
				// For example, Host "board" and Port 23 show as "board:23", which ExportSettings
				// splits back the same way.
				_TcpAddress.Text = tcp == null ? "" : tcp.Host + ":" + tcp.Port;
				_LineEnding.SelectedItem = terminal?.LineEnding ?? DeviceTerminalSettings.LineEndingType.LF;
				_DisplayMode.SelectedItem = terminal?.DisplayMode ?? DeviceTerminalSettings.DisplayModeType.ASCII;
				_Echo.IsChecked = terminal?.EchoTypedCharacters == true;
				_Reconnect.IsChecked = terminal?.ReconnectAutomatically == true;
				_ShowAfterProgramming.IsChecked = terminal?.ShowAfterProgramming == true;
				_KeepOpen.IsChecked = terminal?.KeepOpenAfterExit == true;
			}
			finally
			{
				_Loading = false;
			}
			UpdateEnabledState();
		}

		public void ExportSettings(object settingsObject, IProjectServiceHost host)
		{
			var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			// Returns before any check, so invalid connection text never blocks turning the
			// terminal off.
			if (_Enabled.IsChecked != true)
			{
				settings.DeviceTerminalSettings = null;
				return;
			}

			// The colors, hex view and other settings the terminal window itself changes are kept.
			var terminal = settings.DeviceTerminalSettings ?? new DeviceTerminalSettingsEx();
			// Each branch checks its input before changing the terminal or the settings. A thrown
			// export therefore leaves the stored terminal as it was.
			if (_UseTcp.IsChecked == true)
			{
				string address = _TcpAddress.Text.Trim();
				// The last colon separates the host from the port, so a host part that contains
				// colons stays whole. For example, "board:23" gives split 5, host "board" and port
				// 23. ":23" (split 0) and "board" (split -1) are rejected, as are ports outside 1
				// to 65535.
				int split = address.LastIndexOf(':');
				if (split <= 0 || !int.TryParse(address.Substring(split + 1), out int port) || port <= 0 || port > 65535)
					throw new Exception("Please specify the TCP connection of the terminal as host:port");
				// A new Tcp object replaces whatever connection was stored.
				terminal.Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = address.Substring(0, split), Port = port };
			}
			else
			{
				if (string.IsNullOrWhiteSpace(_ComPort.Text))
					throw new Exception("Please specify the COM port of the terminal");
				if (!int.TryParse(_BaudRate.Text.Trim(), out int baudRate) || baudRate <= 0)
					throw new Exception("Please specify a valid baud rate");
				// An existing serial connection is reused so its other advanced settings stay.
				// Only the port name and baud rate are overwritten.
				var serial = terminal.Connection as DeviceTerminalSettings.ConnectionSettings.Serial ?? new DeviceTerminalSettings.ConnectionSettings.Serial();
				serial.ComPortName = _ComPort.Text.Trim();
				if (serial.AdvancedSettings == null)
					serial.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
				serial.AdvancedSettings.BaudRate = baudRate;
				terminal.Connection = serial;
			}

			// With nothing selected, the stored line ending and display mode are left as they
			// were.
			if (_LineEnding.SelectedItem is DeviceTerminalSettings.LineEndingType ending)
				terminal.LineEnding = ending;
			if (_DisplayMode.SelectedItem is DeviceTerminalSettings.DisplayModeType mode)
				terminal.DisplayMode = mode;
			terminal.EchoTypedCharacters = _Echo.IsChecked == true;
			terminal.ReconnectAutomatically = _Reconnect.IsChecked == true;
			terminal.ShowAfterProgramming = _ShowAfterProgramming.IsChecked == true;
			terminal.KeepOpenAfterExit = _KeepOpen.IsChecked == true;
			// Needed when the terminal was created above; when it is the object already stored,
			// this reassigns the same object.
			settings.DeviceTerminalSettings = terminal;
		}

		/// <summary>
		/// Accepts any context; nothing on this page depends on it.
		/// </summary>
		public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			return true;
		}

		/// <summary>
		/// With isPrimaryOutput (projects whose toolchain talks to the board over its serial port,
		/// like Arduino ones), the page is listed right after the build pages; otherwise with the
		/// other advanced pages.
		/// </summary>
		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			readonly bool _IsPrimaryOutput;

			public Stub(bool isPrimaryOutput)
			{
				_IsPrimaryOutput = isPrimaryOutput;
			}

			/// <summary>
			/// Gives 0x2C0000 or 0x700000; the other pages here use 0x100000 and 0x180000.
			/// </summary>
			public int SortOrder => _IsPrimaryOutput ? 0x2C0000 : 0x700000;
			public System.Drawing.Image Icon => Properties.Resources.terminal32;
			public string Title => "Raw Terminal";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new RawTerminalSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
