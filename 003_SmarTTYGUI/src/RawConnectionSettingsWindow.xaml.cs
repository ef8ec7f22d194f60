using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using VisualTTY.DeviceTerminal;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Edits a telnet or serial port connection: host and port, or port name and baud rate, with
	/// the line ending and echo. Settings is the edited copy; the one given is not changed.
	/// </summary>
	public partial class RawConnectionSettingsWindow : Window
	{
		/// <param name="isNewConnection">Whether the connection is being made (the button says Connect) rather than edited.</param>
		/// <param name="allowSaving">Whether the user may choose to save the connection (SaveSettings).</param>
		public RawConnectionSettingsWindow(DeviceTerminalSettings settings, bool isNewConnection, bool allowSaving)
		{
			InitializeComponent();
			Settings = Copy(settings ?? new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp() });
			btnOK.Content = isNewConnection ? "Connect" : "OK";
			cbSave.Visibility = allowSaving ? Visibility.Visible : Visibility.Collapsed;
			cbLineEnding.ItemsSource = Enum.GetValues(typeof(DeviceTerminalSettings.LineEndingType));
			cbLineEnding.SelectedItem = Settings.LineEnding;
			cbEcho.IsChecked = Settings.EchoTypedCharacters;

			var tcp = Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Tcp;
			var serial = Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
			tcpPanel.Visibility = tcp != null ? Visibility.Visible : Visibility.Collapsed;
			serialPanel.Visibility = serial != null ? Visibility.Visible : Visibility.Collapsed;
			if (tcp != null)
			{
				Title = "Telnet connection";
				txtHost.Text = tcp.Host ?? "";
				txtPort.Text = (tcp.Port == 0 ? 23 : tcp.Port).ToString();
			}
			if (serial != null)
			{
				Title = "Serial port";
				txtComPort.Text = serial.ComPortName ?? "";
				txtBaudRate.Text = (serial.AdvancedSettings?.BaudRate ?? 115200).ToString();
			}
		}

		/// <summary>The settings as edited.</summary>
		public DeviceTerminalSettings Settings { get; private set; }

		/// <summary>Whether the user chose to save the connection.</summary>
		public bool SaveSettings => cbSave.Visibility == Visibility.Visible && cbSave.IsChecked == true;

		static DeviceTerminalSettings Copy(DeviceTerminalSettings settings)
		{
			var serializer = new XmlSerializer(typeof(DeviceTerminalSettings));
			using (var stream = new MemoryStream())
			{
				serializer.Serialize(stream, settings);
				stream.Position = 0;
				return (DeviceTerminalSettings)serializer.Deserialize(stream);
			}
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			if (Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp tcp)
			{
				if (string.IsNullOrWhiteSpace(txtHost.Text) || !int.TryParse(txtPort.Text, out int port) || port <= 0 || port > 65535)
				{
					MessageBoxes.Error("Please enter the host and a port number from 1 to 65535.");
					return;
				}
				tcp.Host = txtHost.Text.Trim();
				tcp.Port = port;
			}
			else if (Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial serial)
			{
				if (string.IsNullOrWhiteSpace(txtComPort.Text) || !int.TryParse(txtBaudRate.Text, out int baudRate) || baudRate <= 0)
				{
					MessageBoxes.Error("Please enter the port and the baud rate.");
					return;
				}
				serial.ComPortName = txtComPort.Text.Trim();
				if (serial.AdvancedSettings == null)
					serial.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
				serial.AdvancedSettings.BaudRate = baudRate;
			}
			if (cbLineEnding.SelectedItem is DeviceTerminalSettings.LineEndingType lineEnding)
				Settings.LineEnding = lineEnding;
			Settings.EchoTypedCharacters = cbEcho.IsChecked == true;
			DialogResult = true;
		}
	}
}
