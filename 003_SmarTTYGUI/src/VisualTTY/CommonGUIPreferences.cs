using System;
using System.Globalization;
using System.Windows;
using Microsoft.Win32;

namespace VisualTTY
{
	/// <summary>
	/// Preferences of the terminal program's windows, kept in the user's registry under the
	/// program's settings key: full screen and minimalistic modes, how the connection list is
	/// sorted and filtered, and where the connection window was. An instance read by Load or Get
	/// writes every change back at once; one made with new is a plain value holder.
	/// </summary>
	public class CommonGUIPreferences
	{
		/// <summary>Where a window was and whether it was maximized.</summary>
		public class WindowPlacement
		{
			readonly CommonGUIPreferences _Owner;
			Rect _Bounds = Rect.Empty;
			bool _Maximized;

			internal WindowPlacement(CommonGUIPreferences owner)
			{
				_Owner = owner;
			}

			/// <summary>Moves the window where it was last saved; does nothing when nothing was saved.</summary>
			public void Apply(Window window)
			{
				if (_Bounds.IsEmpty || _Bounds.Width <= 0 || _Bounds.Height <= 0)
					return;
				window.WindowStartupLocation = WindowStartupLocation.Manual;
				window.Left = _Bounds.Left;
				window.Top = _Bounds.Top;
				window.Width = _Bounds.Width;
				window.Height = _Bounds.Height;
				if (_Maximized)
					window.WindowState = System.Windows.WindowState.Maximized;
			}

			/// <summary>Remembers where the window is (its normal bounds when it is maximized).</summary>
			public void Save(Window window)
			{
				_Maximized = window.WindowState == System.Windows.WindowState.Maximized;
				_Bounds = window.WindowState == System.Windows.WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
				_Owner.Write(ConnectionWindowValue, ToString());
			}

			internal void Parse(string text)
			{
				var parts = text?.Split(';');
				if (parts == null || parts.Length != 5)
					return;
				var numbers = new double[4];
				for (int i = 0; i < 4; i++)
					if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
						return;
				_Bounds = new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
				_Maximized = parts[4] == "1";
			}

			public override string ToString()
			{
				if (_Bounds.IsEmpty)
					return "";
				return string.Join(";", _Bounds.Left.ToString(CultureInfo.InvariantCulture), _Bounds.Top.ToString(CultureInfo.InvariantCulture),
					_Bounds.Width.ToString(CultureInfo.InvariantCulture), _Bounds.Height.ToString(CultureInfo.InvariantCulture), _Maximized ? "1" : "0");
			}
		}

		const string FullScreenValue = "FullScreen", MinimalisticValue = "Minimalistic", ProbeConnectionsValue = "ProbeConnections",
			SortModeValue = "ConnectionSortMode", ShownConnectionsValue = "ShownConnections", ConnectionWindowValue = "ConnectionWindow";

		static readonly object _Sync = new object();
		static CommonGUIPreferences _Cached;

		bool _Persistent;
		bool _FullScreen, _Minimalistic, _ProbeConnections = true;
		ConnectionSortMode _SortMode;
		ShownConnectionTypes _ShownConnections = new ShownConnectionTypes { SSH = true, Telnet = true, Serial = true };

		public CommonGUIPreferences()
		{
			ConnectionWindow = new WindowPlacement(this);
		}

		public bool FullScreen
		{
			get => _FullScreen;
			set { _FullScreen = value; Write(FullScreenValue, value ? 1 : 0); }
		}

		public bool Minimalistic
		{
			get => _Minimalistic;
			set { _Minimalistic = value; Write(MinimalisticValue, value ? 1 : 0); }
		}

		/// <summary>Whether the connection list checks which machines answer.</summary>
		public bool ProbeConnections
		{
			get => _ProbeConnections;
			set { _ProbeConnections = value; Write(ProbeConnectionsValue, value ? 1 : 0); }
		}

		public ConnectionSortMode SortMode
		{
			get => _SortMode;
			set { _SortMode = value; Write(SortModeValue, (int)value); }
		}

		public ShownConnectionTypes ShownConnections
		{
			get => _ShownConnections;
			set { _ShownConnections = value; Write(ShownConnectionsValue, (value.SSH ? 1 : 0) | (value.Telnet ? 2 : 0) | (value.Serial ? 4 : 0)); }
		}

		/// <summary>Where the connection selection window was.</summary>
		public WindowPlacement ConnectionWindow { get; }

		static RegistryKey OpenKey() => SmarTTY.GUI.Backend.MainWindowController.OpenSettingsKey();

		void Write(string name, object value)
		{
			if (!_Persistent)
				return;
			try
			{
				using (var key = OpenKey())
					key.SetValue(name, value);
			}
			catch
			{
				// Preferences that cannot be stored only last until the program ends.
			}
		}

		/// <summary>
		/// Reads the stored preferences; null when none were stored or the registry cannot be read.
		/// </summary>
		public static CommonGUIPreferences Load()
		{
			try
			{
				using (var key = OpenKey())
				{
					if (key == null || key.ValueCount == 0)
						return null;
					var prefs = new CommonGUIPreferences();
					prefs._FullScreen = key.GetValue(FullScreenValue) is int fs && fs != 0;
					prefs._Minimalistic = key.GetValue(MinimalisticValue) is int min && min != 0;
					if (key.GetValue(ProbeConnectionsValue) is int probe)
						prefs._ProbeConnections = probe != 0;
					if (key.GetValue(SortModeValue) is int sort && Enum.IsDefined(typeof(ConnectionSortMode), sort))
						prefs._SortMode = (ConnectionSortMode)sort;
					if (key.GetValue(ShownConnectionsValue) is int shown)
						prefs._ShownConnections = new ShownConnectionTypes { SSH = (shown & 1) != 0, Telnet = (shown & 2) != 0, Serial = (shown & 4) != 0 };
					prefs.ConnectionWindow.Parse(key.GetValue(ConnectionWindowValue) as string);
					prefs._Persistent = true;
					return prefs;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The stored preferences, read once and then shared (defaults that will be stored when
		/// nothing was stored yet). MarkForRefresh makes the next call read them again.
		/// </summary>
		public static CommonGUIPreferences Get()
		{
			lock (_Sync)
			{
				if (_Cached == null)
					_Cached = Load() ?? new CommonGUIPreferences { _Persistent = true };
				return _Cached;
			}
		}

		/// <summary>Makes the next Get read the stored preferences again.</summary>
		public static void MarkForRefresh()
		{
			lock (_Sync)
				_Cached = null;
		}
	}
}
