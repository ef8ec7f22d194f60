/*
 * Connects to a serial or TCP device and shows what it receives, either as ASCII text in the
 * terminal emulator or as raw bytes in the hex view. It sends keystrokes, hex-box input, pasted
 * text and whole files back to the device. LoadSettings must run first: it stores the settings,
 * builds deviceConnector from the connection settings, applies colours and display mode, then
 * connects. ConnectToDevice replaces any earlier TerminalConnection and subscribes to its events.
 * StateChanged drives the overlay panel and tool strip, and DataReceived appends bytes to
 * whichever view DisplayMode selects. Changing the baud rate or serial settings reconnects after
 * reopenDelay and keeps the existing output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using VisualTTY.DeviceTerminal;

public partial class DeviceTerminalControl : DpiAwareUserControl
{
	public DeviceTerminalControl()
	{
		InitializeComponent();
		FormBase.TweakToolStrip(toolStrip, true);

		// When the control is disposed, any live connection is disposed with it, so the device is
		// not left open.
		Disposed += (x, y) =>
		{
			if (deviceConnection != null)
				deviceConnection.Dispose();
		};
		// Make sure that the various controls are overlapped correctly
		this.pnlConnectionInProgress.BringToFront();
		// WinForms docks the control at the back of the z-order first, so the top-docked tool
		// strip claims its strip before the Fill-docked views take the remaining area.
		toolStrip.SendToBack();
	}

	/// <summary>
	/// Set only by LoadSettings, and only when CreateConnection recognises the connection type;
	/// ConnectToDevice calls GetGroup on it.
	/// </summary>
	IGroupProvider deviceConnector;
	TerminalConnection deviceConnection;
	DeviceTerminalSettings settings;
	Brush echoColor;
	bool hexMode;
	/// <summary>
	/// Passed as retryDelay to the new TerminalConnection when a baud-rate or serial-settings
	/// change forces a reconnect; initial and manual connects pass 0.
	/// </summary>
	const int reopenDelay = 1000;

	/// <summary>
	/// True means hex view. The setter shows exactly one of the two views and keeps the ASCII and
	/// HEX menu checks opposite. It shows the send box only in hex mode and does not write back to
	/// settings.
	/// </summary>
	public bool DisplayMode
	{
		get
		{
			return hexMode;
		}
		set
		{
			hexMode = value;
			hexTerminalControl1.Visible = value;
			terminalEmulatorControl1.Visible = !value;
			cbASCII.Checked = !value;
			hexToolStripMenuItem.Checked = value;
			lblSend.Visible = txtHexInput.Visible = btnSend.Visible = value;
		}
	}

	/// <summary>
	/// Gives the sequence the emulator sends for Enter; any other enum value yields null.
	/// </summary>
	private static string LineEndingString(DeviceTerminalSettings.LineEndingType type)
	{
		switch (type)
		{
			case DeviceTerminalSettings.LineEndingType.LF:
				return "\n";

			case DeviceTerminalSettings.LineEndingType.CR:
				return "\r";

			case DeviceTerminalSettings.LineEndingType.CRLF:
				return "\r\n";

			default:
				return null;
		}
	}

	/// <summary>
	/// Returns a factory delegate rather than a connection: the connection object is built only
	/// when the delegate is invoked. Settings of any type other than Serial or Tcp give null.
	/// </summary>
	internal static ConnectionFactory2.ConnectionCreator CreateConnection(DeviceTerminalSettings.ConnectionSettings settings)
	{
		if (settings is DeviceTerminalSettings.ConnectionSettings.Serial)
			return () => new SerialConnection(settings as DeviceTerminalSettings.ConnectionSettings.Serial);
		else if (settings is DeviceTerminalSettings.ConnectionSettings.Tcp)
			return () => new TcpConnection(settings as DeviceTerminalSettings.ConnectionSettings.Tcp);
		else
			return null;
	}

	public void LoadSettings(DeviceTerminalSettings settings)
	{
		this.settings = settings;
		var connector = CreateConnection(settings.Connection);
		if (connector != null)
			deviceConnector = new ConnectionFactory2(connector);

		// The baud-rate box applies only to serial links; its text is filled only when advanced
		// serial settings exist.
		lblBaudRate.Visible = cbBaudRate.Visible = settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial;
		if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial serialSettings)
		{
			if (serialSettings.AdvancedSettings != null)
				cbBaudRate.Text = serialSettings.AdvancedSettings.BaudRate.ToString();
		}

		terminalEmulatorControl1.BackColor = hexTerminalControl1.BackColor = settings.Colors.Background;
		terminalEmulatorControl1.ForeColor = hexTerminalControl1.ForeColor = settings.Colors.Text;
		terminalEmulatorControl1.EnterSequence = LineEndingString(settings.LineEnding);
		echoColor = hexTerminalControl1.DisplayBrush = new SolidBrush(this.settings.Colors.Echo);
		// Any display mode other than ASCII selects the hex view.
		DisplayMode = (this.settings.DisplayMode != DeviceTerminalSettings.DisplayModeType.ASCII);
		echoTypedCharactersToolStripMenuItem.Checked = this.settings.EchoTypedCharacters;
		// Hex-specific options are applied only when starting in hex mode; switching to hex later
		// keeps the designer defaults.
		if (DisplayMode)
		{
			hexTerminalControl1.Settings = settings.HexSettings;
			sendAsHEXToolStripMenuItem.Checked = settings.HexSettings.SendAsHex;
			sendImmediatelyToolStripMenuItem.Checked = settings.HexSettings.AutoSend;
		}

		changeSettingsToolStripMenuItem.Visible = this.settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial;

		ConnectToDevice(waitingForReconnect: true);
	}

	/// <summary>
	/// Disposes any previous connection and blocks the calling thread for 300 ms before creating
	/// the next one. The state and data handlers are attached before Connect so the first state
	/// change is not missed.
	/// </summary>
	private void ConnectToDevice(bool waitingForReconnect = true, int retryDelay = 0)
	{
		if (this.deviceConnection != null)
		{
			this.deviceConnection.Dispose();
			System.Threading.Thread.Sleep(300);
		}

		this.deviceConnection = null;
		// Settings-driven reconnects pass false, so the output received so far stays on screen.
		if (waitingForReconnect)
			terminalEmulatorControl1.Clear();
		var source = this.deviceConnector.GetGroup();
		lblConnection.Text = "Connected to " + source.ReadText(true);
		this.deviceConnection = new TerminalConnection(source, System.Windows.Threading.Dispatcher.CurrentDispatcher, retryDelay, null);
		this.deviceConnection.StateChanged += new TerminalConnection.ConnectionStateHandler(ConnectionStateChanged);
		this.deviceConnection.DataReceived += new TerminalConnection.DataReceivedHandler(DeviceConnection_DataRead);
		this.deviceConnection.WriteQueueChanged += DeviceConnection_DeviceReady;
		this.deviceConnection.Connect();
	}

	private void DeviceConnection_DeviceReady(object sender, EventArgs e)
	{
	}

	/// <summary>
	/// The first switch picks the layout. Connecting and Failed cover the views with the panel,
	/// showing the progress bar while connecting and the "Try again" link after failure. Every
	/// other state shows the tool strip, with Reconnect or Disconnect depending on whether the
	/// state is Connected.
	/// </summary>
	private void ConnectionStateChanged(object sender, ConnectionState state, string description)
	{
		switch (state)
		{
			case ConnectionState.Connecting:
			case ConnectionState.Failed:
				pnlConnectionInProgress.Visible = true;
				toolStrip.Visible = false;
				progressBar1.Visible = state == ConnectionState.Connecting;
				linkLabel1.Visible = state != ConnectionState.Connecting;
				break;

			default:
				pnlConnectionInProgress.Visible = false;
				toolStrip.Visible = true;
				btnReconnect.Visible = state != ConnectionState.Connected;
				btnDisconnect.Visible = state == ConnectionState.Connected;
				break;
		}
		switch (state)
		{
			case ConnectionState.Connecting:
				lblConnecting.Text = description;
				break;

			// A closed link hides the caret, makes the hex view read-only and switches both views
			// to the disconnected colour until Connected restores them.
			case ConnectionState.Disconnected:
				terminalEmulatorControl1.CaretHidden = hexTerminalControl1.IsReadOnly = true;
				terminalEmulatorControl1.BackColor = hexTerminalControl1.BackColor = settings.Colors.Disconnected;
				lblConnection.Text = lblConnecting.Text = "Connection closed";
				break;

			case ConnectionState.Failed:
				lblConnecting.Text = "Connection failed: " + description;
				break;

			case ConnectionState.Connected:
				terminalEmulatorControl1.BackColor = hexTerminalControl1.BackColor = settings.Colors.Background;
				terminalEmulatorControl1.CaretHidden = hexTerminalControl1.IsReadOnly = false;
				break;
		}
	}

	/// <summary>
	/// Builds a throwaway connection only to call Save(null) and read its description; the using
	/// block disposes it.
	/// </summary>
	public static string GetConnectionInfo(DeviceTerminalSettings.ConnectionSettings settings)
	{
		var connector = CreateConnection(settings);
		if (connector == null)
			throw new Exception("Connection type not specified");
		using (var conn = new ConnectionFactory2(connector).GetGroup())
		{
			if (conn == null)
				throw new Exception("Unspecified error");
			conn.Save(null);
			return conn.ReadText(true);
		}
	}

	/// <summary>
	/// Hex mode stores the raw bytes; the false flag marks them as received, unlike the echoed data
	/// appended with true. In ASCII mode "a\nb" becomes "a\r\nb" when TreatLFAsCRLF is set, while
	/// an incoming "\r\n" becomes "\r\r\n".
	/// </summary>
	private void DeviceConnection_DataRead(object sender, byte[] data, int length)
	{
		if (DisplayMode)
			hexTerminalControl1.AppendData(data, length, false);
		else
		{
			string text = System.Text.Encoding.ASCII.GetString(data, 0, length);
			if (settings != null && settings.TreatLFAsCRLF)
				text = text.Replace("\n", "\r\n");
			terminalEmulatorControl1.AddText(text);
		}
	}

	/// <summary>
	/// Every entered byte goes to the device. Local echo happens only in ASCII mode and not for
	/// KeyCode input. The emulator's e1 state is swapped to one using the echo brush and restored
	/// afterwards, so device output keeps its normal colour.
	/// </summary>
	private void terminalEmulatorControl1_DataEntered(object sender, byte[] data, TerminalEmulatorControl2.DataEventArgs type)
	{
		if (deviceConnection != null)
			deviceConnection.Write2(data, data.Length);
		if (settings.EchoTypedCharacters && type != TerminalEmulatorControl2.DataEventArgs.KeyCode && !DisplayMode)
		{
			var oldState = ((ITerminalOptions)terminalEmulatorControl1).e1;
			var echoState = oldState;
			echoState.a = new ITerminalOptions.InputState.DrawBrushState { a = echoColor };
			((ITerminalOptions)terminalEmulatorControl1).e1 = echoState;
			string str = Encoding.ASCII.GetString(data);
			// A line ending is echoed as a cursor move: back by e4.X columns and down one row,
			// instead of drawing the characters.
			if (str == "\r" || str == "\n" || str == "\r\n")
				terminalEmulatorControl1.MoveCursor(-((ITerminalOptions)terminalEmulatorControl1).e4.X, 1, true);
			else
				terminalEmulatorControl1.AddText(str, true);
			((ITerminalOptions)terminalEmulatorControl1).e1 = oldState;
		}
	}

	private void reconnectLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
	{
		ConnectToDevice(waitingForReconnect: true);
	}

	private void btnDisconnect_Click(object sender, EventArgs e)
	{
		Disconnect(null);
	}

	private void btnReconnect_Click(object sender, EventArgs e)
	{
		ConnectToDevice(waitingForReconnect: true);
	}

	/// <summary>
	/// Maps a single hex digit to its value, for example 'b' gives 11 and 'G' gives -1.
	/// </summary>
	private static int CharacterIntegerValue(char c)
	{
		if (c >= '0' && c <= '9')
			return c - '0';
		else if (c >= 'a' && c <= 'f')
			return (c - 'a') + 10;
		else if (c >= 'A' && c <= 'F')
			return (c - 'A') + 10;
		else
			return -1;
	}

	/// <summary>
	/// Spaces end the current byte, and a third consecutive digit also starts a new byte. For
	/// example, "1 2a3F" gives 0x01 at the space, 0x2A when '3' arrives, and 0x3F at the end. An
	/// empty or all-space input yields an empty array, and any other character throws
	/// ArgumentException.
	/// </summary>
	private static byte[] ParseHexString(string input)
	{
		var bytes = new List<byte>();
		byte value = 0;
		int digitCount = 0;
		foreach (char c in input.ToCharArray())
		{
			if (c == ' ')
			{
				if (digitCount > 0)
				{
					bytes.Add(value);
					digitCount = 0;
					value = 0;
				}
				continue;
			}
			int intVal = CharacterIntegerValue(c);
			if (intVal == -1)
				throw new ArgumentException("Invalid HEX character: " + c);
			if (digitCount >= 2)
			{
				bytes.Add(value);
				digitCount = 0;
				value = 0;
			}
			value = (byte)((value << 4) | intVal);
			digitCount++;
		}
		if (digitCount > 0)
		{
			bytes.Add(value);
			digitCount = 0;
			value = 0;
		}
		return bytes.ToArray();
	}

	/// <summary>
	/// Parse errors and write failures all land in the message box; because they throw before the
	/// text is cleared, the input stays for correction. Holding Alt also keeps the text after a
	/// successful send.
	/// </summary>
	private void btnSend_ButtonClick(object sender, EventArgs e)
	{
		if (!btnSend.Enabled)
			return;

		try
		{
			byte[] data;
			if (sendAsHEXToolStripMenuItem.Checked)
				data = ParseHexString(txtHexInput.Text);
			else
				data = Encoding.ASCII.GetBytes(txtHexInput.Text);
			deviceConnection.Write2(data, data.Length);
			if (settings.EchoTypedCharacters)
				hexTerminalControl1.AppendData(data, data.Length, true);
			if ((Control.ModifierKeys & Keys.Alt) == 0)
				txtHexInput.Text = "";
		} catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	private void sendAsHEXToolStripMenuItem_Click(object sender, EventArgs e)
	{
		sendAsHEXToolStripMenuItem.Checked = !sendAsHEXToolStripMenuItem.Checked;
	}

	private void txtHexInput_KeyDown(object sender, KeyEventArgs e)
	{
		// Suppressing the key stops the Enter press from reaching the text box once it has
		// triggered a send.
		if (e.KeyCode == Keys.Return)
		{
			btnSend_ButtonClick(sender, e);
			e.SuppressKeyPress = true;
		}
	}

	/// <summary>
	/// Runs on every text change. In hex mode, "4" waits and "41" is sent, while in ASCII mode each
	/// character is sent as typed. The send clears the box, which raises this handler again with
	/// empty text, so nothing further is sent.
	/// </summary>
	private void sendImmediatelyToolStripMenuItem_Changed(object sender, EventArgs e)
	{
		if (sendImmediatelyToolStripMenuItem.Checked)
		{
			if (sendAsHEXToolStripMenuItem.Checked)
			{
				var text = txtHexInput.Text.Trim();
				if (text.Length >= 2 || text.EndsWith(" "))
					btnSend_ButtonClick(null, null);
			} else if (txtHexInput.Text.Length > 0)
				btnSend_ButtonClick(null, null);
		}
	}

	private void Hex_KeyPress(object sender, KeyPressEventArgs e)
	{
		// Printable keys typed in the hex view are moved into the send box. In hex send mode only
		// hex digits pass, because a space is not a digit here. Appending raises TextChanged, so
		// auto-send can fire.
		if (e.KeyChar >= ' ' && e.KeyChar <= 'z')
		{
			if (!sendAsHEXToolStripMenuItem.Checked || CharacterIntegerValue(e.KeyChar) != -1)
			{
				txtHexInput.Text += e.KeyChar.ToString();
				txtHexInput.SelectionStart = txtHexInput.Text.Length;
				txtHexInput.SelectionLength = 0;
			}
		}
		txtHexInput.Focus();
	}

	private void sendImmediatelyToolStripMenuItem_Click(object sender, EventArgs e)
	{
		sendImmediatelyToolStripMenuItem.Checked = !sendImmediatelyToolStripMenuItem.Checked;
	}

	private void txtHexInput_KeyPress(object sender, KeyPressEventArgs e)
	{
		// In hex send mode, only digits, backspace and space reach the box.
		if (sendAsHEXToolStripMenuItem.Checked && CharacterIntegerValue(e.KeyChar) == -1 && e.KeyChar != '\b' && e.KeyChar != ' ')
			e.Handled = true;
	}

	private void toolStripButton1_Click(object sender, EventArgs e)
	{
		ClearTerminal();
	}

	/// <summary>
	/// Clear the terminal contents
	/// </summary>
	public void ClearTerminal()
	{
		terminalEmulatorControl1.Clear();
		hexTerminalControl1.ClearData();
	}

	/// <summary>
	/// In hex mode the raw received bytes are saved; in ASCII mode the emulator's text is saved.
	/// </summary>
	private void sendBinaryFileToolStripMenuItem_Click(object sender, EventArgs e)
	{
		// Let the user select the output file name
		if (saveFileDialog1.ShowDialog() == DialogResult.OK)
		{
			try
			{
				// Write the output to the file
				if (DisplayMode)
					System.IO.File.WriteAllBytes(saveFileDialog1.FileName, hexTerminalControl1.ReceivedBytes);
				else
					System.IO.File.WriteAllText(saveFileDialog1.FileName, terminalEmulatorControl1.Text);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}

	private void sendToolStripButton3_Click(object sender, EventArgs e)
	{
		// Let the user select the file to be sent
		if (openFileDialog1.ShowDialog() == DialogResult.OK)
		{
			try
			{
				// Send the file
				var data = System.IO.File.ReadAllBytes(openFileDialog1.FileName);
				deviceConnection.Write2(data, data.Length);
				// Sent file data is echoed only in the hex view; ASCII mode shows no echo of it.
				if (DisplayMode && this.settings.EchoTypedCharacters)
					hexTerminalControl1.AppendData(data, data.Length, true);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}

	private void copyAllToolStripMenuItem_Click(object sender, EventArgs e)
	{
		if (DisplayMode)
			ClipboardHelper.SetText(this.Handle, hexTerminalControl1.DisplayedText);
		else
			ClipboardHelper.SetText(this.Handle, terminalEmulatorControl1.Text);
	}

	private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
	{
		// Get clipboard content
		try
		{
			var str = ClipboardHelper.GetText(this.Handle);
			if (str == null)
				return;
			// Encoding.ASCII turns any non-ASCII clipboard character into '?' before sending.
			var data = Encoding.ASCII.GetBytes(str);
			deviceConnection.Write2(data, data.Length);
			if (DisplayMode && this.settings.EchoTypedCharacters)
				hexTerminalControl1.AppendData(data, data.Length, true);
		} catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	private void cbASCII_Click(object sender, EventArgs e)
	{
		DisplayMode = false;
	}

	private void cbHEX_Click(object sender, EventArgs e)
	{
		DisplayMode = true;
	}

	private void echoTypedCharactersToolStripMenuItem_Click(object sender, EventArgs e)
	{
		// The settings flag is updated together with the menu check, since the send and echo paths
		// read settings.EchoTypedCharacters.
		settings.EchoTypedCharacters = echoTypedCharactersToolStripMenuItem.Checked = !echoTypedCharactersToolStripMenuItem.Checked;
	}

	/// <summary>
	/// Acts only when a connection exists and MatchesName accepts the name; the button passes null.
	/// The Disconnected state is raised here directly so the UI updates after the connection is
	/// gone.
	/// </summary>
	public void Disconnect(string name = null)
	{
		if (deviceConnection?.MatchesName(name) ?? false)
		{
			deviceConnection.Dispose();
			deviceConnection = null;
			ConnectionStateChanged(null, ConnectionState.Disconnected, null);
		}
	}

	private void changeSettingsToolStripMenuItem_Click(object sender, EventArgs e)
	{
		var serialSettings = settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
		if (serialSettings == null)
			return;

		// Cancelling the dialog leaves the settings and the connection untouched.
		using (var dlg = new SerialSettingsDialog(serialSettings.AdvancedSettings, serialSettings.ComPortName))
		{
			if (dlg.ShowModal() == DialogResult.OK)
			{
				serialSettings.AdvancedSettings = dlg.SelectedSettings;
				ConnectToDevice(false, reopenDelay);
			}
		}
	}

	private void cbBaudRate_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Return)
			SetBaudRate(cbBaudRate.Text);
	}

	/// <summary>
	/// Both SelectedIndexChanged and Leave route here, so choosing a rate and then leaving the box
	/// calls SetBaudRate twice.
	/// </summary>
	private void cbBaudRate_Changed(object sender, EventArgs e)
	{
		SetBaudRate(cbBaudRate.Text);
	}

	/// <summary>
	/// Non-numeric text is ignored. An equal rate returns early, so the second call in the example
	/// above (115200, then Leave with 115200) does not reconnect again. Missing advanced settings
	/// are created before the rate is stored.
	/// </summary>
	private void SetBaudRate(string text)
	{
		int baudRate;
		if (int.TryParse(text, out baudRate))
		{
			var serialSettings = settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
			if (serialSettings == null)
				return;
			if (serialSettings.AdvancedSettings == null)
				serialSettings.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
			if (serialSettings.AdvancedSettings.BaudRate == baudRate)
				return;
			serialSettings.AdvancedSettings.BaudRate = baudRate;
			ConnectToDevice(false, reopenDelay);
		}
	}
}
