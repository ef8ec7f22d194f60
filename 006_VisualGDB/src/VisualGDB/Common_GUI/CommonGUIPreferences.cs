using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace VisualGDB.Common_GUI
{
	/// <summary>
	/// Preferences of the add-in's windows kept in the user's registry: the page last shown in the
	/// project properties window, folders last chosen in path boxes, and where each window was.
	/// Every change is written at once.
	/// </summary>
	public class CommonGUIPreferences
	{
		const string StoreName = "GUIPreferences";
		const string LastPageValue = "LastSelectedPage", LastDebugSetupPageValue = "LastSelectedPageForDebugSetup";

		static readonly object _Sync = new object();
		static CommonGUIPreferences _Instance;

		readonly RegistryStore _Store = new RegistryStore(StoreName);
		readonly RegistryStore _Paths = new RegistryStore(StoreName + "/Paths");

		/// <summary>The preferences as last read from the registry.</summary>
		public static CommonGUIPreferences Instance
		{
			get
			{
				lock (_Sync)
					return _Instance ?? (_Instance = new CommonGUIPreferences());
			}
		}

		/// <summary>Drops the cached instance, so the next use reads the registry again.</summary>
		public static void Refresh()
		{
			lock (_Sync)
				_Instance = null;
		}

		/// <summary>The title of the page last selected in the project properties window.</summary>
		public string LastSelectedPageName
		{
			get => _Store.GetValue(LastPageValue) as string;
			set => _Store.SetValue(LastPageValue, value);
		}

		/// <summary>The same, for the properties window opened to set up a debugger.</summary>
		public string LastSelectedPageNameForDebugSetup
		{
			get => _Store.GetValue(LastDebugSetupPageValue) as string;
			set => _Store.SetValue(LastDebugSetupPageValue, value);
		}

		/// <summary>The folder last remembered under the key, or defaultValue when there is none.</summary>
		public string TryGetPath(string key, string defaultValue)
		{
			if (string.IsNullOrEmpty(key))
				return defaultValue;
			return _Paths.GetValue(key) as string ?? defaultValue;
		}

		/// <summary>
		/// Remembers a folder under the key. With overwrite unset, a folder already remembered
		/// there is kept.
		/// </summary>
		public void RememberPath(string key, string path, bool overwrite)
		{
			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(path))
				return;
			if (!overwrite && _Paths.GetValue(key) is string)
				return;
			_Paths.SetValue(key, path);
		}

		/// <summary>
		/// Puts the window where it was when it was last closed, and remembers where it is when it
		/// closes again. The kind says what is remembered and in which group the key is stored.
		/// </summary>
		public static void ManageWindowLocation(Window window, string key, WindowLocationKeys kind)
		{
			if (window == null || string.IsNullOrEmpty(key))
				return;

			var store = new RegistryStore(StoreName + "/Windows/" + kind);
			bool withSize = kind != WindowLocationKeys.Collapsed;
			if (store.GetValue(key) is string saved)
				Apply(window, saved, withSize);

			CancelEventHandler onClosing = null;
			onClosing = (s, e) =>
			{
				if (e.Cancel)
					return;
				window.Closing -= onClosing;
				store.SetValue(key, Describe(window));
			};
			window.Closing += onClosing;
		}

		/// <summary>"left;top;width;height;maximized" of the window's normal bounds.</summary>
		static string Describe(Window window)
		{
			Rect bounds = window.WindowState == System.Windows.WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
			if (bounds.IsEmpty)
				return null;
			return string.Join(";", bounds.Left.ToString(CultureInfo.InvariantCulture), bounds.Top.ToString(CultureInfo.InvariantCulture),
				bounds.Width.ToString(CultureInfo.InvariantCulture), bounds.Height.ToString(CultureInfo.InvariantCulture),
				window.WindowState == System.Windows.WindowState.Maximized ? "1" : "0");
		}

		/// <summary>
		/// Moves the window to the saved place when it lies at least partly on the screen; the
		/// size is restored only when withSize is set and the window can be resized.
		/// </summary>
		static void Apply(Window window, string saved, bool withSize)
		{
			var parts = saved.Split(';');
			if (parts.Length != 5)
				return;
			var n = new double[4];
			for (int i = 0; i < 4; i++)
				if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]))
					return;
			if (n[2] <= 0 || n[3] <= 0)
				return;

			var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
			if (!screen.IntersectsWith(new Rect(n[0], n[1], n[2], n[3])))
				return;

			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = n[0];
			window.Top = n[1];
			if (withSize && window.ResizeMode != ResizeMode.NoResize)
			{
				window.Width = n[2];
				window.Height = n[3];
				if (parts[4] == "1")
					window.WindowState = System.Windows.WindowState.Maximized;
			}
		}
	}
}
