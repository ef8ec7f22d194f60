using System.Drawing;
using System.IO.Ports;
using System.Xml.Serialization;

namespace VisualTTY.DeviceTerminal
{
	/// <summary>
	/// How a raw terminal talks to a device: the serial or TCP connection, how typed lines end
	/// and echo, how text and hex output look, and what happens when the connection drops.
	/// </summary>
	public class DeviceTerminalSettings
	{
		public enum LineEndingType { LF, CR, CRLF }

		public enum DisplayModeType { ASCII, Hex }

		[XmlInclude(typeof(Serial)), XmlInclude(typeof(Tcp))]
		public abstract class ConnectionSettings
		{
			public class Serial : ConnectionSettings
			{
				/// <summary>
				/// Port parameters chosen by hand; null leaves the port's defaults.
				/// </summary>
				public class AdvancedSerialPortSettings
				{
					public int BaudRate = 115200;
					public int DataBits = 8;
					public Parity Parity = Parity.None;
					public StopBits StopBits = StopBits.One;
					public Handshake FlowControl = Handshake.None;
				}

				public string ComPortName;
				/// <summary>
				/// What the system calls the device behind the port, so that saved settings find
				/// the same device again.
				/// </summary>
				public string DeviceDescription;
				public AdvancedSerialPortSettings AdvancedSettings;
			}

			public class Tcp : ConnectionSettings
			{
				public string Host;
				public int Port;
			}
		}

		public class ColorSettings
		{
			[XmlIgnore] public Color Background = Color.Black;
			[XmlIgnore] public Color Text = Color.LightGray;
			/// <summary>
			/// Typed characters echoed locally.
			/// </summary>
			[XmlIgnore] public Color Echo = Color.Yellow;
			/// <summary>
			/// Output received before the last reconnection.
			/// </summary>
			[XmlIgnore] public Color Inactive = Color.Gray;
			/// <summary>
			/// Background while the connection is down.
			/// </summary>
			[XmlIgnore] public Color Disconnected = Color.FromArgb(64, 64, 64);

			public int BackgroundArgb { get => Background.ToArgb(); set => Background = Color.FromArgb(value); }
			public int TextArgb { get => Text.ToArgb(); set => Text = Color.FromArgb(value); }
			public int EchoArgb { get => Echo.ToArgb(); set => Echo = Color.FromArgb(value); }
			public int InactiveArgb { get => Inactive.ToArgb(); set => Inactive = Color.FromArgb(value); }
			public int DisconnectedArgb { get => Disconnected.ToArgb(); set => Disconnected = Color.FromArgb(value); }
		}

		public class HexTerminalSettings
		{
			/// <summary>
			/// Shows the text next to the hex bytes.
			/// </summary>
			public bool ShowTextView = true;
			/// <summary>
			/// Starts a new row when the data direction turns between sent and received.
			/// </summary>
			public bool BreaksAroundEcho = true;
			/// <summary>
			/// Starts a new row after this many milliseconds without data; 0 turns it off.
			/// </summary>
			public int TimeoutForAutoBreak;
			public int MaximumBytesPerLine = 16;
			/// <summary>
			/// Typed input is read as hex digits and sent as the bytes they spell.
			/// </summary>
			public bool SendAsHex;
			/// <summary>
			/// Typed input is sent at once rather than on Enter.
			/// </summary>
			public bool AutoSend;
		}

		public ConnectionSettings Connection;
		public ColorSettings Colors = new ColorSettings();
		public LineEndingType LineEnding;
		/// <summary>
		/// What the Backspace key sends; null or empty keeps the terminal's own.
		/// </summary>
		public string BackspaceSequence;
		public DisplayModeType DisplayMode;
		public HexTerminalSettings HexSettings = new HexTerminalSettings();
		public bool EchoTypedCharacters;
		/// <summary>
		/// A received LF also returns the cursor to the line start.
		/// </summary>
		public bool TreatLFAsCRLF;
		public bool ReconnectAutomatically;
		public bool ClearContentsWhenReconnecting;
		/// <summary>A Windows file time of the last connection; 0 when never connected.</summary>
		public long LastConnectionTime;
	}
}
