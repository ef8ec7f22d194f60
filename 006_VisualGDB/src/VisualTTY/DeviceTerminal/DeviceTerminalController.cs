/*
 * Drives a raw device terminal over a serial or TCP connection, switching between an ANSI text
 * view and a hex view that both live inside the controller. ApplySettings stores the settings,
 * builds a connection factory, styles both views and calls Reconnect, which disposes any old
 * TerminalConnection, creates a new one from the factory and subscribes to its data and state
 * events. Received bytes go to the current view, or are queued while SuspendUpdating is set, and
 * typed, pasted or file input is written back to the connection. State changes are published
 * through PropertyChanged, and a 100 ms dispatcher timer applies delayed Connecting states and,
 * when enabled, reconnects after a disconnect or failure.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace VisualTTY.DeviceTerminal
{
	public class DeviceTerminalController : INotifyPropertyChanged
	{
		// Members
		private IGroupProvider _Factory;
		private TerminalConnection _ConnectionWrapper;
		private DeviceTerminalSettings _Settings;
		/// <summary>
		/// Both views are created once and reused across reconnects; TerminalControl picks which
		/// one the host shows.
		/// </summary>
		private HexTerminalControl _HexTerminalControl = new HexTerminalControl();
		private TerminalEmulatorControl2 _ANSITerminalControl = new TerminalEmulatorControl2() { DisplayTimingBar = true };
		/// <summary>
		/// Set in ApplySettings from the echo color and used to draw locally echoed keystrokes in
		/// the ANSI view.
		/// </summary>
		private Brush _EchoBrush = null;
		private bool _HexMode;
		private bool _SendHexInputImmediately;
		private bool _SendHexInputAsHex;
		/// <summary>
		/// A counter raised and lowered in ApplySettings with try/finally; while it is above zero,
		/// setting BaudRate does not call ApplyBaudRate, so loading settings does not start an
		/// extra reconnect.
		/// </summary>
		private int _LoadInProgress = 0;
		private int _BaudRate;
		private string _SendInput;
		/// <summary>
		/// Reset to false by ApplySettings and set to true by the first Connected state after that.
		/// </summary>
		private bool _WasEverConnectedWithCurrentSettings;
		private ConnectionState _ConnectionState;
		/// <summary>
		/// Holds a Connecting state that arrived while the shown state was Failed, until the timer
		/// or a later state applies it.
		/// </summary>
		private PendingConnectionState _PendingConnectionState;
		private string _StatusDetail;
		private bool _Initialized = false;
		/// <summary>
		/// Time of the last applied state; the timer measures ReconnectionTimeout from here.
		/// </summary>
		private DateTime _LastStatusChangeTime;
		private bool _SuspendUpdating = false;
		/// <summary>
		/// Passed to each new TerminalConnection and used to resolve ConnectionName.
		/// </summary>
		private IStringFormatter _Expander = null;

		// Timer to reconnect as needed, if we're disconnected.  This is both for setting m_ConnectionState to attempting to reconnect as well as actually retrying.
		readonly DispatcherTimer _ReconnectAndUpdateTimer;

		// Milliseconds to wait when we're disconnected for an automatic reconnect attempt
		public int ReconnectionTimeout = 500;

		// How long to wait between disconnect and reconnect for a setting change
		const int RetryTimeoutOnSettingsChange = 1000;

		// Properties:
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Write-only: the same value shows the ANSI view's vertical scrollbar and makes the hex
		/// view's text view read-only.
		/// </summary>
		public bool ShowVerticalScrollbar
		{
			set
			{
				((TextBrowserControl)_ANSITerminalControl).VerticalScrollBarVisible = value;
				_HexTerminalControl.TextViewReadOnly = value;
			}
		}

		public DeviceTerminalController()
		{
			// The timer is created here but only started by Reconnect and stopped by Disconnect.
			_ReconnectAndUpdateTimer = new DispatcherTimer();
			_ReconnectAndUpdateTimer.Interval = TimeSpan.FromMilliseconds(100);
			_ReconnectAndUpdateTimer.Tick += _ReconnectTimer_Tick;

			// Keys typed in the ANSI view are written to the connection directly, while keys typed
			// in the hex view are collected into SendInput instead.
			_ANSITerminalControl.HandleTerminalInput += terminalEmulatorControl1_HandleTerminalInput;
			((TextBrowserControl)_ANSITerminalControl).VerticalScrollBarVisible = false;

			_HexTerminalControl.KeyPress += hexTerminalControl1_KeyPress;
		}

		/// <summary>
		/// Each tick first applies a pending state once it is more than 500 ms old, e.g. a
		/// Connecting state created at t=0 is shown at the first tick after t=500. Then, with
		/// automatic reconnection on and the latest pending or applied state Disconnected or
		/// Failed, it reconnects once ReconnectionTimeout ms have passed since the last applied
		/// state change.
		/// </summary>
		private void _ReconnectTimer_Tick(object sender, EventArgs e)
		{
			var pending = _PendingConnectionState;
			if (pending != null)
			{
				if (pending.TimeElapsed.TotalMilliseconds > 500)
					DoApplyConnectionState(pending.Value, pending.Text);
			}

			if (Settings?.ReconnectAutomatically ?? false)
			{
				// A null wrapper, as left by Disconnect, keeps this from reconnecting.
				if (_ConnectionWrapper != null && (UnbufferedConnectionState == ConnectionState.Disconnected || UnbufferedConnectionState == ConnectionState.Failed))
				{
					if ((DateTime.Now - _LastStatusChangeTime).TotalMilliseconds > ReconnectionTimeout)
						Reconnect(true);
				}
			}
		}

		private void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		public DeviceTerminalSettings Settings { get => _Settings; set { _Settings = value; OnPropertyChanged("Settings"); } }
		public UserControl TerminalControl => _HexMode ? _HexTerminalControl : (UserControl)_ANSITerminalControl;
		/// <summary>
		/// Changing HexMode also raises TerminalControl, so a bound host can swap in the other
		/// view.
		/// </summary>
		public bool HexMode { get => _HexMode; set { _HexMode = value; OnPropertyChanged("HexMode"); OnPropertyChanged("TerminalControl"); } }
		/// <summary>
		/// With no settings loaded this reads false and the stored value is not written, but the
		/// change is still raised.
		/// </summary>
		public bool EchoTypedCharacters { get => _Settings?.EchoTypedCharacters ?? false; set { if (_Settings != null) _Settings.EchoTypedCharacters = value; OnPropertyChanged("EchoTypedCharacters"); } }
		public bool ShowTimingBar { get => !((TextBrowserControl)_ANSITerminalControl).MarginsHidden; set { ((TextBrowserControl)_ANSITerminalControl).MarginsHidden = !value; OnPropertyChanged("ShowTimingBar"); } }
		public string TimingLabelFormat { get => ((ITerminalOptions)_ANSITerminalControl).TimeLabelFormat; set { ((ITerminalOptions)_ANSITerminalControl).TimeLabelFormat = value; OnPropertyChanged("TimingLabelFormat"); } }
		public bool IsCOMPort => _Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Serial;
		public bool IsTCPConnection => _Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp;
		public string COMPortName => (_Settings?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.ComPortName;
		public DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings COMPortSettings => (_Settings?.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.AdvancedSettings;

		public bool SendHexInputImmediately { get => _SendHexInputImmediately; set { _SendHexInputImmediately = value; OnPropertyChanged("SendHexInputImmediately"); } }
		public bool SendHexInputAsHex { get => _SendHexInputAsHex; set { _SendHexInputAsHex = value; OnPropertyChanged("SendHexInputAsHex"); } }

		/// <summary>
		/// A change made outside ApplySettings updates the serial settings and reconnects through
		/// ApplyBaudRate.
		/// </summary>
		public int BaudRate { get => _BaudRate; set { _BaudRate = value; OnPropertyChanged("BaudRate"); if (_LoadInProgress == 0) ApplyBaudRate(value); } }
		/// <summary>
		/// Each non-null change may send at once, depending on the SendHexInput flags; the reset to
		/// empty after a send re-enters here but sends nothing.
		/// </summary>
		public string SendInput { get => _SendInput; set { _SendInput = value; OnPropertyChanged("SendInput"); if (value != null) SendPendingInputIfNeeded(); } }

		public SerialPortStream SerialPortStream => _ConnectionWrapper?.Descriptor;

		public bool WasEverConnectedWithCurrentSettings { get => _WasEverConnectedWithCurrentSettings; set { _WasEverConnectedWithCurrentSettings = value; OnPropertyChanged("WasEverConnectedWithCurrentSettings"); } }

		public ConnectionState ConnectionState
		{
			get => _ConnectionState;
			// IsConnected and CanReconnect are derived from this field, so they are raised with
			// it.
			set { _ConnectionState = value; OnPropertyChanged("ConnectionState"); OnPropertyChanged("IsConnected"); OnPropertyChanged("CanReconnect"); }
		}

		/// <summary>
		/// Return the unbuffered state.  It may be used by the UI to reconnect, and we don't want to wait for the buffered state to apply.
		/// </summary>
		private ConnectionState UnbufferedConnectionState => _PendingConnectionState?.Value ?? _ConnectionState;

		// Private class for holding state until we gather all information we want to use during our periodic update
		private class PendingConnectionState
		{
			public ConnectionState Value;
			public string Text;

			/// <summary>
			/// May be overwritten to carry over the age of an earlier pending state.
			/// </summary>
			public DateTime CreationTime = DateTime.Now;
			public TimeSpan TimeElapsed => DateTime.Now - CreationTime;
		}

		public bool IsConnected => _ConnectionState == ConnectionState.Connected;
		public bool CanReconnect => _ConnectionState != ConnectionState.Connecting;

		/// <summary>
		/// Acts only when auto-send is on. Sending as hex, "4" waits while "41" or "4 " is sent;
		/// otherwise any non-empty input is sent at once.
		/// </summary>
		private void SendPendingInputIfNeeded()
		{
			if (SendHexInputImmediately)
			{
				if (SendHexInputAsHex)
				{
					// When sending as HEX, we don't want to wait until the entire number is typed, but I don't 
					// want to do it per character, either, because then letters are ignored (since there's no partial content for them). 
					// So, we wait until two characters or a space.
					var text = _SendInput.Trim();
					if (text.Length >= 2 || (text.Length > 0 && _SendInput.EndsWith(" ")))
						SendHexInput();
				}
				else if (_SendInput.Length > 0)
				{
					SendHexInput();
				}
			}
		}

		/// <summary>
		/// True for keys the hex input box should drop: anything but hex digits, backspace (char 8)
		/// and space, and only when sending as hex.
		/// </summary>
		public bool ShouldIgnoreHexCharacter(char ch)
		{
			if (!SendHexInputAsHex)
				return false;
			if (ParseHexCharacter(ch) == -1 && ch != 8 && ch != ' ')
				return true;
			return false;
		}

		private bool _CanSend = true;
		public bool CanSend { get => _CanSend; set { _CanSend = value; OnPropertyChanged("CanSend"); } }

		public string StatusDetail { get => _StatusDetail; set { _StatusDetail = value; OnPropertyChanged("StatusDetail"); } }

		public bool Initialized { get => _Initialized; set { _Initialized = value; OnPropertyChanged("Initialized"); } }

		/// <summary>
		/// Other types give null, which is assigned to the ANSI view's LineEnding as is.
		/// </summary>
		private static string GetLineEnding(DeviceTerminalSettings.LineEndingType type)
		{
			switch (type)
			{
				case DeviceTerminalSettings.LineEndingType.LF: return "\n";
				case DeviceTerminalSettings.LineEndingType.CR: return "\r";
				case DeviceTerminalSettings.LineEndingType.CRLF: return "\r\n";
				default: return null;
			}
		}

		/// <summary>
		/// Returns a deferred constructor for the matching connection type, or null for other
		/// connection settings, in which case ApplySettings keeps the previous factory.
		/// </summary>
		internal static ConnectionFactory2.ConnectionCreator MakeConnectionCreator(DeviceTerminalSettings.ConnectionSettings settings)
		{
			if (settings is DeviceTerminalSettings.ConnectionSettings.Serial ser)
				return () => new SerialConnection(ser);
			if (settings is DeviceTerminalSettings.ConnectionSettings.Tcp tcp)
				return () => new TcpConnection(tcp);
			return null;
		}

		public void ApplySettings(DeviceTerminalSettings settings)
		{
			// Returns early only when the same settings object is applied while the latest state,
			// pending or not, is Connected, so re-applying it after a failure still reconnects.
			if (settings == Settings && UnbufferedConnectionState == ConnectionState.Connected)
				return;

			try
			{
				// Raised before BaudRate is set below, so the rate read from the settings does not
				// call ApplyBaudRate and its own reconnect.
				_LoadInProgress++;

				Settings = settings;
				WasEverConnectedWithCurrentSettings = false;
				Initialized = true;

				var creator = MakeConnectionCreator(settings.Connection);
				if (creator != null)
					_Factory = new ConnectionFactory2(creator);

				if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ser && ser.AdvancedSettings != null)
				{
					BaudRate = ser.AdvancedSettings.BaudRate;
				}

				_ANSITerminalControl.BackColor = _HexTerminalControl.BackColor = (Color)settings.Colors.Background;
				_HexTerminalControl.ForeColor = _ANSITerminalControl.ForeColor = (Color)settings.Colors.Text;
				_ANSITerminalControl.LineEnding = GetLineEnding(settings.LineEnding);
				if (!string.IsNullOrEmpty(settings.BackspaceSequence))
					_ANSITerminalControl.BackspaceSequence = settings.BackspaceSequence;

				// The echo brush is shared with the hex view's display brush; new brushes are
				// created on each call.
				_EchoBrush = _HexTerminalControl.DisplayBrush = new SolidBrush((Color)_Settings.Colors.Echo);
				_HexTerminalControl.InactiveTextBrush = _ANSITerminalControl.InactiveTextBrush = new SolidBrush((Color)_Settings.Colors.Inactive);

				// Any display mode other than ASCII uses the hex view.
				HexMode = _Settings.DisplayMode != DeviceTerminalSettings.DisplayModeType.ASCII;

				_HexTerminalControl.Settings = settings.HexSettings;
				SendHexInputAsHex = settings.HexSettings.SendAsHex;
				SendHexInputImmediately = settings.HexSettings.AutoSend;
				// These computed properties depend on Settings.Connection, so they are raised here
				// by hand.
				OnPropertyChanged("IsCOMPort");
				OnPropertyChanged("IsTCPConnection");
				OnPropertyChanged("COMPortName");

				// Reconnects even when only colors or display options changed.
				Reconnect(true);
			}
			finally
			{
				_LoadInProgress--;
			}
		}

		public void AttachVariableExpander(IStringFormatter expander)
		{
			_Expander = expander;
		}

		public void ChangeCOMPort(string portName)
		{
			if (_Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ser)
				ser.ComPortName = portName;
			Reconnect(true);
		}

		/// <summary>
		/// Requires ApplySettings to have run, since _Factory and _Settings are used without null
		/// checks. Flushes queued data, disposes the old connection and pauses 300 ms on the
		/// calling thread, starts the timer, clears or grays the views, then builds a new
		/// connection; retryTimeout goes to the new TerminalConnection, and ApplyBaudRate passes
		/// 1000 ms.
		/// </summary>
		public void Reconnect(bool clearOrGrayTerminal = true, int retryTimeout = 0)
		{
			// Setting this to false replays data queued from the old connection into the views
			// before they are cleared or grayed below.
			SuspendUpdating = false;

			// Disconnect from the old stream, if any
			if (_ConnectionWrapper != null)
			{
				_ConnectionWrapper.Dispose();

				// During reconnect delay provides a way for the connection to recover and for the user to better see that there's a difference
				Thread.Sleep(300);
			}

			_ReconnectAndUpdateTimer.IsEnabled = true;

			// Give us a chance to reconnect again, manually or automatically
			_ConnectionWrapper = null;

			// ApplyBaudRate passes false, so a baud rate change keeps the shown output.
			if (clearOrGrayTerminal)
			{
				if (_Settings.ClearContentsWhenReconnecting)
					ResetContents();
				else
					GrayOutContents();
			}

			// Create a new stream
			var connection = _Factory.GetGroup();
			// The calling thread's dispatcher is handed to the new connection.
			_ConnectionWrapper = new TerminalConnection(connection, Dispatcher.CurrentDispatcher, retryTimeout, _Expander);

			// ConnectionName reads from the new wrapper, so it is raised once that wrapper exists.
			OnPropertyChanged("ConnectionName");
			_ConnectionWrapper.DataReceived += _ConnectionWrapper_DataReceived;
			_ConnectionWrapper.StateChanged += _ConnectionWrapper_ConnectionStateChanged;
			_ConnectionWrapper.WriteQueueChanged += _ConnectionWrapper_CanSendChanged;
			// Handlers are attached before Connect, so state changes raised during Connect reach
			// them.
			_ConnectionWrapper.Connect();
		}

		private void _ConnectionWrapper_CanSendChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Marks the settings as having worked, fills in a default message when none is given and
		/// ends it with a period, e.g. "Connection failed" becomes "Connection failed.".
		/// </summary>
		private void _ConnectionWrapper_ConnectionStateChanged(object sender, ConnectionState state, string additionalInformation)
		{
			if (state == ConnectionState.Connected)
				WasEverConnectedWithCurrentSettings = true;

			if (additionalInformation == null)
			{
				switch (state)
				{
					case ConnectionState.Disconnected:
						additionalInformation = "Disconnected"; break;
					case ConnectionState.Connected:
						additionalInformation = "Connected"; break;
					case ConnectionState.Connecting:
						additionalInformation = "Connecting..."; break;
					case ConnectionState.Failed:
						additionalInformation = "Connection failed"; break;
				}
			}

			// A null message stays null, which happens for a state outside the four named ones.
			if (!(additionalInformation?.EndsWith(".") ?? true))
				additionalInformation += ".";
			
			// When a failed connection starts connecting again, the change is delayed so that the user can read
			// the failure message. If several such changes arrive, the earliest creation time is kept.
			if (ConnectionState == ConnectionState.Failed && state == ConnectionState.Connecting)
			{
				// Keeping the old creation time means repeated Connecting reports cannot push the
				// display back past 500 ms.
				var oldPending = _PendingConnectionState;
				_PendingConnectionState = new PendingConnectionState() { Text = additionalInformation, Value = state };
				if (oldPending != null)
					_PendingConnectionState.CreationTime = oldPending.CreationTime;
				return;
			}

			DoApplyConnectionState(state, additionalInformation);
		}

		/// <summary>
		/// Applies a state at once and drops any pending one; resetting _LastStatusChangeTime
		/// restarts the automatic reconnect delay. Disconnected hides the caret, makes the hex view
		/// read-only and uses the disconnected background, and Connected reverses all three.
		/// </summary>
		private void DoApplyConnectionState(ConnectionState state, string additionalInformation)
		{
			ConnectionState = state;
			_PendingConnectionState = null;
			StatusDetail = additionalInformation;
			_LastStatusChangeTime = DateTime.Now;

			switch (state)
			{
				case ConnectionState.Disconnected:
					_ANSITerminalControl.CaretHidden = _HexTerminalControl.IsReadOnly = true;
					_ANSITerminalControl.BackColor = _HexTerminalControl.BackColor = (Color)_Settings.Colors.Disconnected;
					break;

				case ConnectionState.Connected:
					_ANSITerminalControl.CaretHidden = _HexTerminalControl.IsReadOnly = false;
					_ANSITerminalControl.BackColor = _HexTerminalControl.BackColor = (Color)_Settings.Colors.Background;
					break;

					// Other states (i.e., connecting, failed) keep the current appearance
			}
		}

		/// <summary>
		/// While true, received bytes are queued rather than shown. Setting false replays the queue
		/// through the normal receive path; PropertyChanged is raised only on that path, not when
		/// suspending.
		/// </summary>
		public bool SuspendUpdating
		{
			get => _SuspendUpdating;
			set
			{
				_SuspendUpdating = value;

				if (!value)
				{
					// Resume data.  The _SuspendUpdating member is what decides whether we queue it or not. 
					var input = _QueuedData.ToArray();
					_QueuedData.Clear();
					// _SuspendUpdating is already false, so the replay goes to a view instead of
					// back into the queue; an empty queue replays zero bytes.
					_ConnectionWrapper_DataReceived(null, input, input.Length);

					OnPropertyChanged("SuspendUpdating");
				}
			}
		}

		public void ApplyFont(Font font)
		{
			_HexTerminalControl.Font = font;
			_ANSITerminalControl.Font = font;
		}

		List<byte> _QueuedData = new List<byte>();
		/// <summary>
		/// Only the first length bytes of data are used. In ASCII mode with TreatLFAsCRLF, "a\nb"
		/// becomes "a\r\nb" before display.
		/// </summary>
		private void _ConnectionWrapper_DataReceived(object sender, byte[] data, int length)
		{
			if (_SuspendUpdating)
			{
				if (length == data.Length)
					_QueuedData.AddRange(data);
				else
					_QueuedData.AddRange(data.Take(length));
			}
			else if (_HexMode)
			{
				_HexTerminalControl.AppendData(data, length, false);
			}
			else
			{
				// Treat as ASCII
				string text = ASCIIEncoding.ASCII.GetString(data, 0, length);
				if (_Settings != null && _Settings.TreatLFAsCRLF)
					text = text.Replace("\n", "\r\n");
				_ANSITerminalControl.AddText(text);
			}
		}

		/// <summary>
		/// Sends keys typed in the ANSI view as they are; with echo on, input that was not pasted
		/// is then drawn locally in the echo color by swapping the current appearance around the
		/// draw and restoring it afterwards.
		/// </summary>
		private void terminalEmulatorControl1_HandleTerminalInput(object sender, byte[] input, TerminalEmulatorControl2.DataEventArgs type)
		{
			if (_ConnectionWrapper != null)
				_ConnectionWrapper.Write2(input, input.Length);

			// Echo typed characters (not pasted ones) in the echo color
			if (_Settings.EchoTypedCharacters && type != TerminalEmulatorControl2.DataEventArgs.Paste && !_HexMode)
			{
				// Temporarily switch the foreground to the echo color
				var oldFormat = ((ITerminalOptions)_ANSITerminalControl).CurrentAppearance;
				var echoFormat = oldFormat;
				echoFormat.Colors = new ITerminalOptions.InputState.DrawBrushState() { Foreground = _EchoBrush };
				((ITerminalOptions)_ANSITerminalControl).CurrentAppearance = echoFormat;
				string text = ASCIIEncoding.ASCII.GetString(input);

				// Special case for CR and LF: move the cursor to the start of the next line
				if (text == "\r" || text == "\n" || text == "\r\n")
					_ANSITerminalControl.SendASCIINewline(-((ITerminalOptions)_ANSITerminalControl).CursorPosition.X, 1, true);
				else
					_ANSITerminalControl.AddText(text, true);
				((ITerminalOptions)_ANSITerminalControl).CurrentAppearance = oldFormat;
			}
		}

		/// <summary>
		/// Returns the value of one hex digit in either case, e.g. 'c' or 'C' gives 12, or -1 for
		/// anything else.
		/// </summary>
		private static int ParseHexCharacter(char ch)
		{
			if (ch >= '0' && ch <= '9')
				return ch - '0';
			if (ch >= 'a' && ch <= 'f')
				return ch - 'a' + 10;
			if (ch >= 'A' && ch <= 'F')
				return ch - 'A' + 10;
			return -1;
		}

		/// <summary>
		/// Splits on spaces and after every two digits, so "1 A2B" gives 0x01, 0xA2, 0x0B and "ABC"
		/// gives 0xAB, 0x0C. Empty or all-space input gives an empty array; any other non-hex
		/// character throws ArgumentException.
		/// </summary>
		public static byte[] ParseHexString(string str)
		{
			List<byte> ret = new List<byte>();
			byte current = 0;
			int currentHexCharacters = 0;
			var chars = str.ToCharArray();
			foreach (var ch in chars)
			{
				if (ch == ' ')
				{
					if (currentHexCharacters > 0)
					{
						ret.Add(current);
						currentHexCharacters = 0;
						current = 0;
					}
					continue;
				}

				int parsedValue = ParseHexCharacter(ch);
				if (parsedValue == -1)
					throw new ArgumentException("Invalid HEX character: " + ch);

				// A third digit in a row starts a new byte, so the shift below never holds more
				// than two digits.
				if (currentHexCharacters >= 2)
				{
					ret.Add(current);
					currentHexCharacters = 0;
					current = 0;
				}

				// Shifts the earlier digit up one nibble, e.g. 'A' then '2' gives 0xA0 | 0x2 =
				// 0xA2.
				current = (byte)((current << 4) | parsedValue);
				currentHexCharacters++;

			}
			if (currentHexCharacters > 0)
			{
				ret.Add(current);
				currentHexCharacters = 0;
				current = 0;
			}
			return ret.ToArray();
		}

		/// <summary>
		/// Sends SendInput as parsed hex bytes or as ASCII bytes and echoes it into the hex view
		/// when echo is on; parse and write errors go to ReportException. With CanSend false or
		/// null input nothing is sent.
		/// </summary>
		public void SendHexInput()
		{
			if (!CanSend || SendInput == null)
				return;

			try
			{
				byte[] raw;
				if (SendHexInputAsHex)
					raw = ParseHexString(SendInput);
				else
					raw = ASCIIEncoding.ASCII.GetBytes(SendInput);

				_ConnectionWrapper.Write2(raw, raw.Length);
				if (_Settings.EchoTypedCharacters)
					_HexTerminalControl.AppendData(raw, raw.Length, true);

				// Holding Alt keeps the input, so that it can be sent again without retyping
				if ((System.Windows.Forms.Control.ModifierKeys & Keys.Alt) == Keys.None)
					SendInput = "";
			}
			catch (Exception e)
			{
				ReportException(e);
			}
		}

		public event EventHandler<ExceptionEventArgs> Exception;
		public class ExceptionEventArgs : EventArgs
		{
			public Exception Exception;
			public bool Handled = false;
		}
		/// <summary>
		/// Raises Exception first; the message box appears only if no handler set Handled.
		/// </summary>
		private void ReportException(Exception ex)
		{
			var args = new ExceptionEventArgs() { Exception = ex };
			Exception?.Invoke(this, args);
			if (!args.Handled)
				System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public event EventHandler FocusInputField;

		/// <summary>
		/// Collects keys from space to 'z' into SendInput, keeping only hex digits when sending as
		/// hex, and asks the host to focus the input field for every key, including dropped ones.
		/// </summary>
		private void hexTerminalControl1_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar >= ' ' && e.KeyChar <= 'z')
			{
				if (!SendHexInputAsHex || ParseHexCharacter(e.KeyChar) != -1)
				{
					// Going through the setter may send the input right away via
					// SendPendingInputIfNeeded.
					SendInput += e.KeyChar.ToString();
				}
			}

			FocusInputField?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Reset contents
		/// </summary>
		public void ResetContents()
		{
			_ANSITerminalControl.Clear();
			_HexTerminalControl.ClearData();
		}
		/// <summary>
		/// Used by Reconnect in place of ResetContents when ClearContentsWhenReconnecting is off.
		/// </summary>
		public void GrayOutContents()
		{
			_ANSITerminalControl.RemoveAllContent();
			_HexTerminalControl.Reset();
		}

		/// <summary>
		/// Save output
		/// </summary>
		public void SaveOutput()
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Filter = "All files|*.*";
			if (dialog.ShowDialog() == true)
			{
				try
				{
					// Hex mode saves the received bytes, ASCII mode the displayed text.
					if (HexMode)
						File.WriteAllBytes(dialog.FileName, _HexTerminalControl.ReceivedBytes);
					else
						File.WriteAllText(dialog.FileName, _ANSITerminalControl.Text);
				}
				catch (Exception ex)
				{
					ReportException(ex);
				}
			}
		}

		public void SendInputFromFile()
		{
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Filter = "All files|*.*";
			if (dialog.ShowDialog() == true)
			{
				try
				{
					// The whole file is sent in one write, and only hex mode echoes it.
					var data = File.ReadAllBytes(dialog.FileName);
					_ConnectionWrapper.Write2(data, data.Length);

					if (HexMode && _Settings.EchoTypedCharacters)
					{
						_HexTerminalControl.AppendData(data, data.Length, true);
					}
				}
				catch (Exception e)
				{
					ReportException(e);
				}
			}
		}

		public void CopyAll()
		{
			if (HexMode)
				ClipboardHelper.SetText(_HexTerminalControl.Handle, _HexTerminalControl.DisplayedText);
			else
				ClipboardHelper.SetText(_ANSITerminalControl.Handle, _ANSITerminalControl.Text);
		}

		public void Paste()
		{
			try
			{
				// Reads the clipboard through the handle of the view in use and sends the text as
				// ASCII; a null result sends nothing.
				var text = ClipboardHelper.GetText(HexMode ? _HexTerminalControl.Handle : _ANSITerminalControl.Handle);
				if (text == null)
					return;
				var bytes = ASCIIEncoding.ASCII.GetBytes(text);
				_ConnectionWrapper.Write2(bytes, bytes.Length);

				if (HexMode && _Settings.EchoTypedCharacters)
				{
					_HexTerminalControl.AppendData(bytes, bytes.Length, true);
				}
			}
			catch (Exception e)
			{
				ReportException(e);
			}
		}

		/// <summary>
		/// Null when there is no connection.
		/// </summary>
		public string ConnectionName => _ConnectionWrapper?.ResolveText(false, _Expander);

		/// <returns>True if the connection matched the filter and was disconnected</returns>
		public bool Disconnect(string comPortFilter = null, Dispatcher dispatcherForBackgroundExecution = null)
		{
			// Acts only if a wrapper exists and MatchesName accepts comPortFilter; stopping the
			// timer keeps automatic reconnection from restarting it.
			if (this._ConnectionWrapper?.MatchesName(comPortFilter) ?? false)
			{
				_ReconnectAndUpdateTimer.IsEnabled = false;

				// With a background dispatcher, the connection is disposed on a separate thread, as Dispose can take a long time,
				// and the state change is then reported through the dispatcher. Otherwise, everything is done here.
				if (dispatcherForBackgroundExecution != null)
				{
					// Takes the wrapper and clears the field in one step, so the thread disposes
					// exactly the connection that was current.
					var wrapper = Interlocked.Exchange(ref _ConnectionWrapper, null);
					new Thread(() =>
					{
						try
						{
							wrapper?.Dispose();
						}
						catch { }

						// Disconnected is applied on the given dispatcher, after disposal has
						// finished.
						dispatcherForBackgroundExecution.BeginInvoke((Action)(() =>
						{
							try
							{
								_ConnectionWrapper_ConnectionStateChanged(null, ConnectionState.Disconnected, null);
							}
							catch { }
						}));
					}).Start();

					return true;
				}
				else
				{
					// Disposes and clears the field, then applies Disconnected right away on this
					// thread.
					ActionDisposable.DisposeAndClear(ref _ConnectionWrapper);
					_ConnectionWrapper_ConnectionStateChanged(null, ConnectionState.Disconnected, null);
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// Only serial connections carry a baud rate. Creates advanced settings if missing, does
		/// nothing when the rate is unchanged, and otherwise stores it and reconnects without
		/// clearing the views, with a 1000 ms retry timeout.
		/// </summary>
		private void ApplyBaudRate(int rate)
		{
			if (!(_Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ser))
				return;

			if (ser.AdvancedSettings == null)
				ser.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
			if (ser.AdvancedSettings.BaudRate == rate)
				return;

			ser.AdvancedSettings.BaudRate = rate;
			this.Reconnect(false, RetryTimeoutOnSettingsChange);
		}
	}
}
