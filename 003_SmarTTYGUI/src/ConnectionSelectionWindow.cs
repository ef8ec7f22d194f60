/*
 * Shows a window that lists saved SSH and telnet connections together with the serial ports
 * currently present, and lets the user filter, sort, edit, delete, re-icon and open them.
 * ControllerImpl is the window's DataContext. RefreshAll loads the stored connections into static
 * items, while a background thread re-enumerates serial ports every 500 ms into dynamic items.
 * UpdateFilteredItems merges both lists, filters them, optionally probes reachability through
 * MachineConnectionTester's asynchronous TCP connects, sorts them and raises PropertyChanged for
 * the bindings. SSH connections start through BackgroundSessionInitiator, while raw connections
 * publish PendingRawConnectionSettings at once. Either way SessionCreated makes the window close
 * itself, and OnClosed then saves preferences and disposes the controller, which stops the polling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using VisualTTY;
using VisualTTY.Backend;
using VisualTTY.DeviceTerminal;
using MeldeTia.Tools;
using VisualGDB.WPF;

namespace SmarTTY.GUI
{
	public partial class ConnectionSelectionWindow: Window
	{
		/// <summary>
		/// Badge shown next to each item: SSH wrappers pick Lock for password authentication and
		/// OpenLock otherwise, serial ports pick USB when a serial number is known and None
		/// otherwise, and telnet always picks Terminal.
		/// </summary>
		public enum SubtypeImage
		{
			None,
			Lock,
			OpenLock,
			SerialPort,
			USB,
			Terminal,
		}

		/// <summary>The context used to monitor the connection states on remote machines.</summary>
		class MachineConnectionTester: IDisposable
		{
			public enum State
			{
				Checking,
				Succeeded,
				Failed
			};

			/// <summary>
			/// Holds the probe state for one host/port pair; the TcpClient's asynchronous connect
			/// outcome moves State away from Checking.
			/// </summary>
			class Context : IDisposable
			{
				public State State = State.Checking;
				public readonly System.Net.Sockets.TcpClient Client = new System.Net.Sockets.TcpClient();
				public IAsyncResult Op;

				public void Dispose()
				{
					try {
						Client.Close();
					} catch { }
				}
			}

			/// <summary>
			/// Used as a dictionary key through default struct equality, so the same host on two
			/// ports is probed separately.
			/// </summary>
			struct Key
			{
				public string Host;
				public int Port;
			}

			/// <summary>
			/// Results are cached for the tester's lifetime: each host/port pair is probed once and
			/// never re-probed, and entries remain until Dispose.
			/// </summary>
			Dictionary<Key, Context> _AllContexts = new Dictionary<Key, Context>();

			/// <summary>
			/// Returns the cached state or starts a new probe and returns Checking. The context is
			/// stored before BeginConnect, so if BeginConnect throws synchronously the pair stays
			/// cached as Failed.
			/// </summary>
			public State CheckMachine(string host, int port)
			{
				var key = new Key { Host = host, Port = port };
				Context res;

				if (_AllContexts.TryGetValue(key, out res))
					return res.State;

				try
				{
					_AllContexts[key] = res = new Context();
					// The callback can run on a thread other than the caller's.
					res.Op = res.Client.BeginConnect(host, port, CheckCompleted, res);
				}
				catch
				{
					res.State = State.Failed;
				}
			
				return res.State;
			}

			/// <summary>
			/// EndConnect throws when the connect was refused or unreachable, which marks the
			/// context Failed. On success the socket is closed right away, because only
			/// reachability is recorded.
			/// </summary>
			private void CheckCompleted(IAsyncResult ar)
			{
				var ctx = ar.AsyncState as Context;
				if(ctx != null)
				{
					try
					{
						ctx.Client.EndConnect(ar);
						ctx.State = State.Succeeded;
						ctx.Client.Close();
					}
					catch
					{
						ctx.State = State.Failed;
					}

					// Raised for both outcomes; the controller marshals it to the dispatcher and
					// rebuilds the list so the new state is shown.
					BackgroundCheckCompleted?.Invoke();
				}
			}

			public event Action BackgroundCheckCompleted;

			/// <summary>
			/// Closes every client, including those whose connect is still pending.
			/// </summary>
			public void Dispose()
			{
				foreach (var ctx in _AllContexts.Values)
					try
					{
						ctx.Dispose();
					}
					catch { }
			}

			/// <summary>
			/// The host name may carry a port suffix: "server:2222" probes ("server", 2222) and
			/// plain "server" probes port 22. A non-numeric suffix makes int.Parse throw to the
			/// caller.
			/// </summary>
			internal State CheckMachine(VisualTTY.SSHConnectionSettings connection)
			{
				int idx = connection.HostName.IndexOf(':');
				if (idx == -1)
					return CheckMachine(connection.HostName, 22);
				else
					return CheckMachine(connection.HostName.Substring(0, idx), int.Parse(connection.HostName.Substring(idx + 1)));
			}
		}	

		/// <summary>
		/// ConnectionIcons folder beside the executing assembly; MakeIconURI and AllIcons both
		/// resolve icons from it.
		/// </summary>
		static readonly string IconsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ConnectionIcons");

		public readonly ControllerImpl Controller;
		/// <summary>
		/// Toggle button whose icon popup is open; the icon list and the browse handler apply their
		/// choice to this button's DataContext wrapper.
		/// </summary>
		private ToggleButton _ActiveIconPicker;
		/// <summary>
		/// Read once at construction and passed on to the edit and new-connection dialogs.
		/// </summary>
		SmarTTYTheme _Theme;

		#region static SettingsWrappers
		/// <summary>
		/// Adapters that expose each stored settings type through IConnectionSettingsWrapper so one
		/// list template can bind to all of them.
		/// </summary>
		static class SettingsWrappers
		{
			public class SSH : IConnectionSettingsWrapper, INotifyPropertyChanged
			{
				public SSH(ConnectionManager mgr, VisualTTY.SSHConnectionSettings conn)
				{
					_Manager = mgr;
					Connection = conn;
				}

				/// <summary>
				/// A null Icon falls back to Computer.png inside MakeIconURI.
				/// </summary>
				public Uri Image => MakeIconURI(Connection.Icon);

				readonly ConnectionManager _Manager;
				public readonly VisualTTY.SSHConnectionSettings Connection;

				public event PropertyChangedEventHandler PropertyChanged;

				public SubtypeImage TypeImage => Connection.AuthenticationType == AuthType.Password ? SubtypeImage.Lock : SubtypeImage.OpenLock;
				/// <summary>
				/// Stored as a file time, as Detail2 decodes it with FromFileTime;
				/// ByLastActivityTime sorting uses the raw value.
				/// </summary>
				public long LastUseTime => Connection.LastConnectionTime;

				public string Title => Connection.ConnectionAlias ?? Connection.ToString();

				public string Detail1 => Connection.AuthenticationType == AuthType.OpenSSHKey ? "SSH, OpenSSH key" : Connection.AuthenticationType == AuthType.Password ? "SSH, password" : Connection.AuthenticationType == AuthType.PublicKey ? "SSH, private key" : "SSH, unknown";

				bool _IsInactive;
				/// <summary>
				/// Raises PropertyChanged so bound elements update when a probe result arrives
				/// after the list was built.
				/// </summary>
				public bool IsInactive
				{
					get => _IsInactive;
					set { _IsInactive = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInactive))); }
				}

				/// <summary>
				/// A LastConnectionTime of 0 decodes to the year 1601 and so reads as "over a year
				/// ago".
				/// </summary>
				public string Detail2 => FormatLastUsedString(DateTime.FromFileTime(Connection.LastConnectionTime));
				/// <summary>
				/// SSH items have no baud rate; BaudRate below is a plain auto-property that does
				/// not touch Connection.
				/// </summary>
				public bool HasBaudRate => false;
				public int BaudRate { get; set; }

				/// <summary>
				/// Only marks the entry in the manager; the callers run RefreshAll afterwards to
				/// rebuild the list.
				/// </summary>
				public void Delete()
				{
					_Manager?.MarkConnectionAsDeleted(Connection);
				}

				/// <summary>
				/// Opens the SSH dialog pre-filled with this connection and relabels its button as
				/// Save.
				/// </summary>
				public void Edit(Window wnd)
				{
					var custom = new NewConnectionController.WindowCustomization
					{
						Caption = "Edit an SSH Connection",
						ShowAliasField = true,
						HeaderText = "SSH Connection Settings",
						ConnectButtonText = "Save",
					};

					var NCWnd = new NewSSHConnectionWindow(Connection, custom) { Owner = wnd, WindowStartupLocation = WindowStartupLocation.CenterOwner };
					MainWindow.ApplyTheme(NCWnd, (wnd as ConnectionSelectionWindow)?._Theme ?? SmarTTYTheme.BlackAndWhite, ref NCWnd._ThemeDictionary);

					// Settings are saved only when the dialog produced a session. That session is
					// then disposed, because editing keeps only FinalSettings.
					if(NCWnd.ShowDialog() == true)
						if (NCWnd.Controller.CreatedSession != null)
						{
							_Manager?.SaveConnectionSettings(NCWnd.Controller.FinalSettings, null);
							NCWnd.Controller.CreatedSession.Dispose();
						}
				}

				/// <summary>
				/// Case-insensitive substring match on alias, host or user. With an '@', both
				/// halves must match: "root@srv" needs a user containing "root" and a host
				/// containing "srv".
				/// </summary>
				public bool MatchesFilter(string filter)
				{
					var conn = Connection;
					int atSign = filter.IndexOf('@');
					if (atSign == -1)
					{
						//Some protection against 'user@pc' to match 'pc'.
						if (conn.ConnectionAlias != null && conn.ConnectionAlias.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
							return true;
						return (conn.HostName != null && conn.HostName.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1) || (conn.UserName != null && conn.UserName.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1);
					}
					else
					{
						// "@srv" gives an empty user filter, and IndexOf("") is 0, so any non-null
						// user name passes.
						string userFilter = filter.Substring(0, atSign);
						string hostFilter = filter.Substring(atSign + 1);
						return conn.HostName != null && conn.HostName.IndexOf(hostFilter, StringComparison.InvariantCultureIgnoreCase) != -1 && conn.UserName != null && conn.UserName.IndexOf(userFilter, StringComparison.InvariantCultureIgnoreCase) != -1;
					}
				}

				/// <summary>
				/// Persists the change immediately and signals Image so the bound picture reloads.
				/// </summary>
				public void SetIcon(string icon)
				{
					Connection.Icon = icon;
					Connection.Save();
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
				}
			}

			/// <summary>
			/// Shared base for serial and telnet items. Its public Delete, Edit and SetIcon satisfy
			/// IConnectionSettingsWrapper for the derived classes.
			/// </summary>
			public class Raw : INotifyPropertyChanged
			{
				public event PropertyChangedEventHandler PropertyChanged;
				public readonly RawConnectionSettings Settings;
				readonly ConnectionManager _Manager;
				public Raw(ConnectionManager mgr, RawConnectionSettings settings)
				{
					Settings = settings;
					_Manager = mgr;
				}
				public void Delete()
				{
					_Manager.MarkRawConnectionAsDeleted(Settings);
				}

				public void Edit(Window wnd)
				{
					// The stored settings are replaced and saved only when the dialog returns
					// true.
					var wnd2 = new RawConnectionSettingsWindow(Settings.Settings, false, false) { Owner = wnd };
					if (wnd2.ShowDialog() != true)
						return;
					Settings.Settings = wnd2.Settings;
					_Manager.SaveTerminalSettings(Settings);
				}

				public void SetIcon(string icon)
				{
					Settings.Icon = icon;
					Settings.Save();
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Image"));
				}
			}

			/// <summary>
			/// Wraps a port that is present right now. UpdateThreadBody creates one on each port
			/// change, pairing it with remembered settings or fresh defaults.
			/// </summary>
			public class SerialPort : Raw, IConnectionSettingsWrapper
			{
				private SerialPortUtils.Port _Port;
				private readonly string _SerialNumber;

				public SerialPort(ConnectionManager mgr, SerialPortUtils.Port port, RawConnectionSettings settings, string serialNumber) : base(mgr, settings)
				{
					_Port = port;
					_SerialNumber = serialNumber;
				}

				/// <summary>
				/// Without a chosen icon, serial items use SerialPort.png instead of the computer
				/// icon.
				/// </summary>
				public Uri Image => MakeIconURI(Settings.Icon ?? "SerialPort.png");

				/// <summary>
				/// Always 0, so under ByLastActivityTime these items sort after entries with later
				/// use times.
				/// </summary>
				public long LastUseTime => 0;

				public SubtypeImage TypeImage => string.IsNullOrEmpty(_SerialNumber) ? SubtypeImage.None : SubtypeImage.USB;
				/// <summary>
				/// Port named "&lt;name&gt;" with Number 3 shows as "&lt;name&gt; (COM3)".
				/// </summary>
				public string Title => $"{_Port.Name} (COM{_Port.Number})";
				public string Detail1 => string.IsNullOrEmpty(_SerialNumber) ? null : "USB S/N: " + _SerialNumber;
				public string Detail2 => null;
				public bool HasBaudRate => true;

				/// <summary>
				/// The getter returns 0 when the connection is not serial or has no advanced
				/// settings. The setter creates a missing Serial connection and AdvancedSettings so
				/// the value always lands, but it does not save anything itself.
				/// </summary>
				public int BaudRate
				{
					get { return (Settings.Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial)?.AdvancedSettings?.BaudRate ?? 0; }
					set
					{
						var ser = Settings.Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
						if (ser == null)
							Settings.Settings.Connection = ser = new DeviceTerminalSettings.ConnectionSettings.Serial();
						if (ser.AdvancedSettings == null)
							ser.AdvancedSettings = new DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings();
						ser.AdvancedSettings.BaudRate = value;
					}
				}
				/// <summary>
				/// Serial ports are never marked inactive, and the setter ignores probe results and
				/// resets.
				/// </summary>
				public bool IsInactive
				{
					get { return false; }
					set { }
				}

				/// <summary>
				/// Matches the USB serial number when known, otherwise the "&lt;name&gt; (COMn)"
				/// title.
				/// </summary>
				public bool MatchesFilter(string filter)
				{
					if ((_SerialNumber?.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1)
						return true;
					if (Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
						return true;
					return false;
				}
			}

			/// <summary>
			/// Wraps a stored TCP terminal connection; only entries whose Connection is Tcp become
			/// Telnet items in RefreshAll.
			/// </summary>
			public class Telnet : Raw, IConnectionSettingsWrapper, INotifyPropertyChanged
			{
				bool _IsInactive;
				public bool IsInactive
				{
					get => _IsInactive;
					set { _IsInactive = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInactive))); }
				}

				public Telnet(ConnectionManager mgr, RawConnectionSettings settings) : base(mgr, settings)
				{
				}

				public Uri Image => MakeIconURI(Settings.Icon);
				public SubtypeImage TypeImage => SubtypeImage.Terminal;
				/// <summary>
				/// Reads "host:port"; if Connection is not Tcp, both parts are empty and the title
				/// is just ":".
				/// </summary>
				public string Title => $"{(Settings.Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Tcp)?.Host}:{(Settings.Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Tcp)?.Port}";
				public string Detail1 => "telnet";
				public string Detail2 => FormatLastUsedString(DateTime.FromFileTime(Settings.Settings.LastConnectionTime));
				public bool HasBaudRate => false;
				public int BaudRate { get; set; }
				public long LastUseTime => Settings.Settings.LastConnectionTime;
				/// <summary>
				/// Hides the event inherited from Raw; the IsInactive setter above raises this one.
				/// </summary>
				public new event PropertyChangedEventHandler PropertyChanged;

				/// <summary>
				/// Matches only against the "host:port" title, so a filter like ":23" finds every
				/// entry on port 23.
				/// </summary>
				public bool MatchesFilter(string filter)
				{
					if (Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
						return true;
					return false;
				}
			}
		}
		#endregion

		/// <summary>
		/// Everything the list template and the controller need from an item, whatever the
		/// connection type.
		/// </summary>
		public interface IConnectionSettingsWrapper
		{
			Uri Image { get; }
			SubtypeImage TypeImage { get; }
			string Title { get; }
			bool MatchesFilter(string filter);
			string Detail1 { get; }
			string Detail2 { get; }
			bool IsInactive { get; set; }
			bool HasBaudRate { get; }
			int BaudRate { get; set; }
			long LastUseTime { get; }
			void Delete();
			void Edit(Window wnd);

			void SetIcon(string icon);
		}

		/// <summary>
		/// The controller constructor may already have connected a raw item from the command line
		/// before SessionCreated was subscribed. The PendingRawConnectionSettings check catches
		/// that case and closes the window anyway.
		/// </summary>
		public ConnectionSelectionWindow(bool showRawConnections, string[] cmdlineArgs = null)
		{
			ResourceDictionary resDict = null;
			InitializeComponent();
			_Theme = GlobalSettings.Load()?.Theme ?? SmarTTYTheme.BlackAndWhite;
			MainWindow.ApplyTheme(this, _Theme, ref resDict);
			this.DataContext = Controller = new ControllerImpl(Dispatcher, showRawConnections, cmdlineArgs, CommonGUIPreferences.Get());
			Controller.SessionCreated += Controller_SessionCreated;
			if (Controller.PendingRawConnectionSettings != null)
				Controller_SessionCreated();
			// Restores the saved window placement; any failure is ignored and leaves the defaults.
			try
			{
				var prefs = CommonGUIPreferences.Get();
				prefs?.ConnectionWindow.Apply(this);
			}
			catch{}
		}

		/// <summary>
		/// Close is posted through the dispatcher, so it runs on the window's thread after the
		/// current call unwinds, including when triggered from inside the constructor.
		/// </summary>
		private void Controller_SessionCreated()
		{
			this.Dispatcher.BeginInvoke(new Action(() => Close()));
		}

		/// <summary>
		/// Saves window placement, copies shown types and the probe flag into the preferences,
		/// stops the controller's polling thread and probes, then flags the preferences for reload.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			var prefs = CommonGUIPreferences.Get();
			prefs?.ConnectionWindow.Save(this);
			Controller.ExportSettings(ref prefs);
			Controller.Dispose();
			CommonGUIPreferences.MarkForRefresh();
		}

		/// <summary>
		/// Used by the designer and XAML; shows raw connections.
		/// </summary>
		public ConnectionSelectionWindow() : this(true)
		{
		}

		/// <summary>
		/// Return connects to the selected item; the key still goes to the base handler afterwards.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				if (connectionList.SelectedItem is IConnectionSettingsWrapper wrp)
				{
					try
					{
						Controller.ConnectWithSettings(wrp);
					}
					catch (Exception ex)
					{
						MessageBoxes.Exception(ex);
					}
				}
			base.OnPreviewKeyDown(e);
		}

		/// <summary>
		/// Compares calendar dates, not elapsed time. Something used at 23:59 yesterday reads
		/// "yesterday", a gap of 3 days gives "Last used: 3 days ago", and 365 days or more gives
		/// "over a year ago".
		/// </summary>
		private static string FormatLastUsedString(DateTime lastUseTime)
		{
			var now = DateTime.Now;
			if (lastUseTime.Date == now.Date)
				return "Last used: today";
			int days = (int)(now.Date - lastUseTime.Date).TotalDays;
			if (days == 1)
				return "Last used: yesterday";
			else if (days < 365)
				return $"Last used: {days} days ago";
			return "Last used: over a year ago";
		}

		/// <summary>
		/// Holding Shift skips the confirmation. The Shift state is read through Windows Forms'
		/// ModifierKeys because this handler has no keyboard event arguments.
		/// </summary>
		private void Delete_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as Button)?.DataContext is IConnectionSettingsWrapper wrp)
			{
				if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift ||
					MessageBoxes.Ask($"Delete {wrp.Title}?\nTip: hold 'shift' to suppress this message."))
				{
					try
					{
						wrp.Delete();
						Controller.RefreshAll();
					}
					catch (Exception ex)
					{
						MessageBoxes.Exception(ex);
					}
				}
			}
		}

		/// <summary>
		/// Refreshes after the dialog whether or not anything was saved, so the list always mirrors
		/// stored state.
		/// </summary>
		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				((sender as Button)?.DataContext as IConnectionSettingsWrapper)?.Edit(this);
				Controller.RefreshAll();
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		/// <summary>
		/// Delete removes every selected item after one confirmation naming either the single title
		/// or the count. If one deletion throws, the rest are skipped and the list is not
		/// refreshed.
		/// </summary>
		private void ListBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				var items = connectionList.SelectedItems.OfType<IConnectionSettingsWrapper>().ToArray();
				if (items.Length == 0)
					return;
				string names = items.First().Title;
				if (items.Length > 1)
					names = $"{items.Length} items";

				if (!MessageBoxes.Ask($"Delete {names}?"))
					return;

				try
				{
					foreach (var item in items)
						item.Delete();
					Controller.RefreshAll();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}
		}

		private void connectionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (connectionList.SelectedItem is IConnectionSettingsWrapper wrp)
				Controller.ConnectWithSettings(wrp);
		}

		/// <summary>
		/// While a connection is in progress, the button cancels it and the window stays open.
		/// Otherwise it closes the window.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (!Controller.TryCancel())
				this.Close();
		}

		/// <summary>
		/// When exactly one item is listed, it is selected so Return connects to it.
		/// </summary>
		private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (connectionList.Items.Count == 1)
				connectionList.SelectedItem = connectionList.Items[0];
		}

		/// <summary>
		/// The dialog result is left on the controller as CreatedSession and SelectedSettings for
		/// whoever opened this window.
		/// </summary>
		private void NewSSH_Click(object sender, RoutedEventArgs e)
		{
			if (Controller.CreateNewSSHConnection(this))
				this.Close();
		}

		/// <summary>
		/// The new telnet settings are left in PendingRawConnectionSettings.
		/// </summary>
		private void NewTelnet_Click(object sender, RoutedEventArgs e)
		{
			if (Controller.CreateNewTelnetConnection(this))
				this.Close();
		}

		private void connectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		/// <summary>
		/// Opens the icon popup just below the clicked button and tries to preselect the item's
		/// current icon; lookup failures are ignored.
		/// </summary>
		private void IconPicker_Checked(object sender, RoutedEventArgs e)
		{
			_ActiveIconPicker = sender as ToggleButton;

			if (_ActiveIconPicker == null)
				return;

			iconPopup.PlacementTarget = _ActiveIconPicker;
			iconPopup.VerticalOffset = _ActiveIconPicker.ActualHeight;
			iconPopup.IsOpen = true;

			try
			{
				var fileName = Path.GetFileName((_ActiveIconPicker.DataContext as IConnectionSettingsWrapper).Image.LocalPath).ToLower();
				foreach (var item in Controller.AllIcons)
					try
					{
						if (item.UriSource?.LocalPath.ToString()?.ToLower() == fileName)
							lstIcons.SelectedItem = item;
					}
					catch { }

			}
			catch{ }
		}

		/// <summary>
		/// Unchecks the toggle so the same button can open the popup again.
		/// </summary>
		private void iconPopup_Closed(object sender, EventArgs e)
		{
			if (_ActiveIconPicker != null)
				_ActiveIconPicker.IsChecked = false;
		}

		/// <summary>
		/// Names are resolved against IconsFolder, but Path.Combine returns an absolute path
		/// unchanged, so browsed custom icons work too. "Router.png" maps into the folder if that
		/// file exists; otherwise computer.png is used, and null is returned when neither file
		/// exists.
		/// </summary>
		static Uri MakeIconURI(string path)
		{
			if (path == null)
				path = "Computer.png";
			try
			{
				var layered = Path.Combine(IconsFolder, path);
				if (File.Exists(layered))
					return new Uri(layered);
				layered = Path.Combine(IconsFolder, "computer.png");
				if (File.Exists(layered))
					return new Uri(layered);
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Built-in icons live in IconsFolder, so only the file name is stored.
		/// </summary>
		private void lstIcons_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_ActiveIconPicker?.DataContext is IConnectionSettingsWrapper wrp)
			{
				if (e.AddedItems.OfType<ImageSource>().FirstOrDefault() is BitmapImage newIcon)
				{
					wrp.SetIcon(Path.GetFileName(newIcon.UriSource.LocalPath));
					iconPopup.IsOpen = false;
				}
			}
		}

		/// <summary>
		/// Stores the full chosen path, which MakeIconURI accepts as it is.
		/// </summary>
		private void BrowseIcon_Click(object sender, RoutedEventArgs e)
		{
			if (_ActiveIconPicker?.DataContext is IConnectionSettingsWrapper wrp)
			{
				var ofd = new OpenFileDialog() { Title = "Locate a custom image...", Filter = "PNG images|*.png" };
				if (ofd.ShowDialog() == true)
				{
					wrp.SetIcon(ofd.FileName);
				}
			}
		}

		private void QuickConnect_Click(object sender, RoutedEventArgs e)
		{
			Controller.CreateQuickConnection(this, _Theme);
		}

		/// <summary>
		/// View model behind the window: it owns the item lists, filter and sort state, the probe
		/// tester, the SSH session initiator and the serial-port polling thread.
		/// </summary>
		public class ControllerImpl: INotifyPropertyChanged, IDisposable
		{
			/// <summary>
			/// Used to marshal list rebuilds from the polling thread and probe callbacks back to
			/// the UI thread.
			/// </summary>
			private readonly Dispatcher _Dispatcher;
			private bool _ShowRawConnections;
			ConnectionSortMode _CurrentSortMode;
			ShownConnectionTypes _ShownTypes;
			string _ProgressText;
			string _Filter;
			private bool _ProbeConnections;
			/// <summary>
			/// Set only when the command line carries /job:.
			/// </summary>
			public readonly SmarTTYJob Job;

			/// <summary>
			/// Choices offered for sorting; any mode other than ByLastActivityTime sorts by title.
			/// </summary>
			public ConnectionSortMode[] SortModes { get; } = new[] { ConnectionSortMode.ByName, ConnectionSortMode.ByLastActivityTime };

			/// <summary>
			/// Setting the mode re-sorts at once; the constructor's first assignment runs before
			/// RefreshAll, over empty lists.
			/// </summary>
			public ConnectionSortMode CurrentSortMode
			{
				get
				{
					return _CurrentSortMode;
				}
				set
				{
					_CurrentSortMode = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentSortMode)));
					UpdateFilteredItems();
				}
			}

			/// <summary>
			/// Polls serial ports until Dispose sets the shutdown event. An unchanged port list
			/// skips the rebuild, and continue in a do-while still goes through the 500 ms wait.
			/// Polling runs whether or not raw connections are shown; ShowSerial does the hiding.
			/// </summary>
			private void UpdateThreadBody()
			{
				var previousPorts = new SerialPortUtils.Port[0];
				do
				{
					var items = new List<IConnectionSettingsWrapper>();
					try
					{
						var ports = new SerialPortUtils(new Guid("4d36e978-e325-11ce-bfc1-08002be10318")).EnumeratePorts().ToArray();
						if (ports.SequenceEqual(previousPorts))
							continue;
						previousPorts = ports;

						foreach (var port in ports)
						{
							string serialNumber = SerialPortUtils.GetDescriptionAndNumber(port.DeviceId, out bool hasNumber);
							if (!hasNumber)
								serialNumber = null;
							// Saved serial settings are matched by port name and number; an
							// unknown port gets defaults pointing at "COM" plus its number.
							if (!_KnownSerialPortSettings.TryGetValue(new SerialPortKey(port), out var settings))
							{
								settings = new RawConnectionSettings
								{
									Settings = new DeviceTerminalSettings
									{
										Connection = new DeviceTerminalSettings.ConnectionSettings.Serial
										{
											ComPortName = "COM" + port.Number
										}
									}
								};
							}
							items.Add(new SettingsWrappers.SerialPort(_Connections, port, settings, serialNumber));
						}
					}
					catch
					{
					}
					// The whole list is replaced, never edited in place, and UpdateFilteredItems
					// reads it on the dispatcher thread. After an exception, whatever items were
					// built so far are published.
					_DynamicItems = items;
					_Dispatcher.BeginInvoke(new Action(UpdateFilteredItems));
				}
				while (!_ShutdownEvent.WaitOne(500));
			}


			/// <summary>
			/// Totals by type before type toggles and text filter apply.
			/// </summary>
			public struct ConnectionCountInfo
			{
				public int SSH { get; set; }
				public int Telnet { get; set; }
				public int Serial { get; set; }
			}

			public ConnectionCountInfo ConnectionCounts { get; private set; }

			MachineConnectionTester _ConnectionTester = new MachineConnectionTester();
			BackgroundSessionInitiator _Initiator = new BackgroundSessionInitiator();

			public List<IConnectionSettingsWrapper> FilteredSettings { get; private set; } = new List<IConnectionSettingsWrapper>();

			ConnectionManager _Connections = new ConnectionManager(null);
			List<IConnectionSettingsWrapper> _StaticItems = new List<IConnectionSettingsWrapper>(), _DynamicItems = new List<IConnectionSettingsWrapper>();
			ManualResetEvent _ShutdownEvent = new ManualResetEvent(false);

			/// <summary>
			/// Order matters: preferences and sort mode, then RefreshAll, then the polling thread
			/// unless suppressed, then initiator events, and only then any command-line connection.
			/// </summary>
			public ControllerImpl(Dispatcher dispatcher, bool showRawConnections, string[] cmdlineArgs, CommonGUIPreferences prefs, bool suppressUpdateThread = false)
			{
				_Dispatcher = dispatcher;
				_ShowRawConnections = showRawConnections;
				_ConnectionTester.BackgroundCheckCompleted += () => dispatcher.BeginInvoke((Action)(() => UpdateFilteredItems()));
				_ShownTypes = prefs.ShownConnections;
				_ProbeConnections = prefs.ProbeConnections;
				CurrentSortMode = prefs.SortMode;
				RefreshAll();
				if(!suppressUpdateThread)
					new System.Threading.Thread(UpdateThreadBody).Start();
				_Initiator.ConnectionProgress += _Initiator_ConnectionProgress;
				_Initiator.UnknownHostKeyFound += PuttyWrapper.AskUserForHostKey;
				_Initiator.ProxyAuthRequest += _Initiator_ProxyAuthRequest;
				_Initiator.SessionCreated += _Initiator_SessionCreated;
				// Precedence is settings file, then job, then connection name. A /host: override
				// is honoured only with a settings file, and it also turns on BypassHostKeyCheck.
				var args = CommandLineArgs.FromCommandLine(cmdlineArgs);
				if(args.SettingsFile != null)
				{
					var conn = Serialization.Load<SSHConnectionSettings>(args.SettingsFile);
					if (args.HostName != null)
					{
						conn.HostName = args.HostName;
						conn.BypassHostKeyCheck = true;
					}
					ConnectWithSettings(new SettingsWrappers.SSH(_Connections, conn));
				}
				else if (args.Job != null)
				{
					var job = Serialization.Load<SmarTTYJob>(args.Job);
					Job = job;
					ConnectWithSettings(new SettingsWrappers.SSH(_Connections, job.Settings));
				}
				else if (args.ConnectionName != null)
				{
					// Matched by exact title against the list from the last UpdateFilteredItems
					// call, so hidden types and not-yet-polled serial ports cannot match.
					var item = this.FilteredSettings.FirstOrDefault(i => i.Title == args.ConnectionName);
					if (item != null)
						ConnectWithSettings(item);
				}
			}

			/// <summary>
			/// SSH entries with SuppressAutoProbing keep their current IsInactive value. Telnet
			/// entries are probed only when their connection is Tcp. A probe still in Checking
			/// counts as inactive until its callback triggers another rebuild.
			/// </summary>
			private void UpdateMachineStates(IEnumerable<IConnectionSettingsWrapper> settings)
			{
				foreach(var item in settings)
					if(item is SettingsWrappers.SSH ssh)
					{
						if (ssh.Connection.SuppressAutoProbing)
							continue;
						ssh.IsInactive = _ConnectionTester.CheckMachine(ssh.Connection) != MachineConnectionTester.State.Succeeded;
					}
					else if (item is SettingsWrappers.Telnet tln)
					{
						if (tln.Settings.Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp eth)
							tln.IsInactive = _ConnectionTester.CheckMachine(eth.Host, eth.Port) != MachineConnectionTester.State.Succeeded;
					}
			}

			/// <summary>
			/// Stores the session and its settings before raising SessionCreated, so the window's
			/// owner can read them after it closes.
			/// </summary>
			private void _Initiator_SessionCreated(BackgroundSessionInitiator sender, SshConnectionWorker connectedSession, SSHConnectionSettings settings)
			{
				try
				{
					ProgressText = null;
					CreatedSession = connectedSession;
					SelectedSettings = settings;
					SessionCreated?.Invoke();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// handled is true only when the user supplied proxy credentials.
			/// </summary>
			private void _Initiator_ProxyAuthRequest(BackgroundSessionInitiator sender, string realm, ref string auth, ref bool handled)
			{
				handled = QueryHTTPProxyAuthDialog.QueryCredentials(realm, ref auth);
			}

			/// <summary>
			/// A null text shows "Connecting...". Any exception ends the progress state;
			/// cancellation ends it silently, while other exceptions are shown.
			/// </summary>
			private void _Initiator_ConnectionProgress(BackgroundSessionInitiator sender, string text, Exception exception)
			{
				ProgressText = text ?? "Connecting...";
				if (exception != null)
				{
					if (!(exception is OperationCanceledException))
						MessageBoxes.Exception(exception);
					ProgressText = null;
				}
			}

			public string ProgressText
			{
				get => _ProgressText;
				set
				{
					_ProgressText = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText)));
				}
			}
			/// <summary>
			/// Message shown over an empty list; it is updated and announced inside
			/// UpdateFilteredItems.
			/// </summary>
			public string OverlayText { get; private set; }
			public DeviceTerminalSettings PendingRawConnectionSettings { get; private set; }
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// The setter refilters but does not announce Filter itself.
			/// </summary>
			public string Filter
			{
				get => _Filter;
				set
				{
					_Filter = value;
					UpdateFilteredItems();
				}
			}

			public SshConnectionWorker CreatedSession { get; private set; }
			public SSHConnectionSettings SelectedSettings { get; private set; }
			public event Action SessionCreated;

			public bool ShowSerial
			{
				get => _ShownTypes.Serial;
				set
				{
					_ShownTypes.Serial = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSerial)));
					UpdateFilteredItems();
				}
			}

			public bool ShowSSH
			{
				get => _ShownTypes.SSH;
				set
				{
					_ShownTypes.SSH = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSSH)));
					UpdateFilteredItems();
				}
			}

			public bool ShowTelnet
			{
				get => _ShownTypes.Telnet;
				set
				{
					_ShownTypes.Telnet = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTelnet)));
					UpdateFilteredItems();
				}
			}

			/// <summary>
			/// Must run on the UI thread, because it changes wrapper properties and the bound
			/// collections. Counts use all items; the visible list is filtered by type, then text,
			/// then probed or reset, then sorted. A filter "web" with no hits shows "No connections
			/// match 'web'."
			/// </summary>
			void UpdateFilteredItems()
			{
				var counts = new ConnectionCountInfo();
				foreach (var item in _StaticItems.Concat(_DynamicItems))
					if(item is SettingsWrappers.SSH)
						counts.SSH++;
					else if (item is SettingsWrappers.SerialPort)
						counts.Serial++;
					else if (item is SettingsWrappers.Telnet)
						counts.Telnet++;
				ConnectionCounts = counts;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectionCounts)));
				var items = _StaticItems.Concat(_DynamicItems).Where(ShouldShowThisType).Where(i => string.IsNullOrEmpty(_Filter) || i.MatchesFilter(_Filter)).ToList();
				// Probing happens before sorting because CompareConnections places inactive items
				// last.
				if (ProbeConnections)
					UpdateMachineStates(items);
				else foreach (var i in items)
						i.IsInactive = false;
				// A new list is assigned rather than sorting the bound one, so the PropertyChanged
				// below makes the list pick up the new contents.
				items.Sort(CompareConnections);
				FilteredSettings = items;

				if (FilteredSettings.Count == 0)
				{
					if (string.IsNullOrEmpty(_Filter))
						OverlayText = "No connections found. Use the buttons below to create new connections.";
					else
						OverlayText = "No connections match '" + _Filter + "'.";
				}
				else
					OverlayText = null;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverlayText)));

				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilteredSettings)));
			}

			/// <summary>
			/// Active items always precede inactive ones. Within each group, items sort by title or
			/// by last use, newest first: times 200 and 100 give -Sign(100) = -1, so the 200 item
			/// comes first.
			/// </summary>
			private int CompareConnections(IConnectionSettingsWrapper x, IConnectionSettingsWrapper y)
			{
				if (x.IsInactive != y.IsInactive)
				{
					if (x.IsInactive)
						return +1;
					else
						return -1;
				}
				switch (CurrentSortMode)
				{
					default:
						return StringComparer.InvariantCulture.Compare(x.Title, y.Title);
					case ConnectionSortMode.ByLastActivityTime:
						return -Math.Sign(x.LastUseTime - y.LastUseTime);
				}
			}

			bool ShouldShowThisType(IConnectionSettingsWrapper item)
			{
				if (item is SettingsWrappers.SSH)
					return ShowSSH;
				if (item is SettingsWrappers.SerialPort)
					return ShowSerial;
				if (item is SettingsWrappers.Telnet)
					return ShowTelnet;
				// Types without a toggle are always shown.
				return true;
			}

			/// <summary>
			/// Rebuilds the SSH and telnet wrappers as new objects, so their IsInactive starts at
			/// false. The serial settings map is refilled too, but the polling thread rebuilds
			/// ports only when the port list changes, so the new map takes effect at the next port
			/// change.
			/// </summary>
			internal void RefreshAll()
			{
				_StaticItems.Clear();
				foreach (var con in _Connections.RestoreUserConnections())
					_StaticItems.Add(new SettingsWrappers.SSH(_Connections, con));
				if (_ShowRawConnections)
				{
					_KnownSerialPortSettings.Clear();
					foreach (var con in _Connections.RestoreUserTerminalConnections())
					{
						if (con.Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ser)
						{
							_KnownSerialPortSettings[new SerialPortKey(ser)] = con;
						}
						else if (con.Settings?.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp)
						{
							_StaticItems.Add(new SettingsWrappers.Telnet(_Connections, con));
						}
					}
				}
				UpdateFilteredItems();
			}

			/// <summary>
			/// SSH starts asynchronously and completes through _Initiator_SessionCreated. Raw items
			/// save a new record around the same DeviceTerminalSettings, update the last-used time
			/// and raise SessionCreated at once.
			/// </summary>
			public void ConnectWithSettings(IConnectionSettingsWrapper wrp)
			{
				if (wrp is SettingsWrappers.SSH ssh)
					BeginSSHConnection(ssh.Connection);
				else if (wrp is SettingsWrappers.Raw raw)
				{
					PendingRawConnectionSettings = raw.Settings.Settings;
					_Connections.SaveTerminalSettings(new RawConnectionSettings { Settings = PendingRawConnectionSettings });
					raw.Settings.UpdateLastUsedTime();
					SessionCreated?.Invoke();
				}
			}

			public void BeginSSHConnection(SSHConnectionSettings connection)
			{
				_Initiator.BeginConnect(connection, null, connection.AuthenticationType == AuthType.PublicKey);
			}

			/// <summary>
			/// A non-null ProgressText marks a connection in progress; returns false when there was
			/// nothing to cancel.
			/// </summary>
			internal bool TryCancel()
			{
				if (ProgressText == null)
					return false;
				try
				{
					_Initiator.CancelConnection();
				}
				catch { }
				ProgressText = null;
				return true;
			}

			/// <summary>
			/// The session is kept in any case, but its settings are saved only when the dialog's
			/// SaveSettings is set.
			/// </summary>
			public bool CreateNewSSHConnection(Window wnd)
			{
				var custom = new NewConnectionController.WindowCustomization
				{
					ShowAliasField = true,
				};
				var NCWnd = new NewSSHConnectionWindow(null, custom) { Owner = wnd, WindowStartupLocation = WindowStartupLocation.CenterOwner };
				MainWindow.ApplyTheme(NCWnd, (wnd as ConnectionSelectionWindow)?._Theme ?? SmarTTYTheme.BlackAndWhite, ref NCWnd._ThemeDictionary);

				if (NCWnd.ShowDialog() == true)
				{
					if (NCWnd.Controller.CreatedSession != null)
					{
						if (NCWnd.Controller.SaveSettings)
							_Connections.SaveConnectionSettings(NCWnd.Controller.FinalSettings, null);
						CreatedSession = NCWnd.Controller.CreatedSession;
						SelectedSettings = NCWnd.Controller.FinalSettings;
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// The polling thread exits after its current wait; probe sockets are closed.
			/// </summary>
			public void Dispose()
			{
				_ShutdownEvent.Set();
				_ConnectionTester.Dispose();
			}

			public bool CreateNewTelnetConnection(Window wnd)
			{
				// Starts the dialog from an empty TCP connection.
				var wnd2 = new RawConnectionSettingsWindow(new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp() }, true, true) { Owner = wnd };
				if (wnd2.ShowDialog() != true)
					return false;
				PendingRawConnectionSettings = wnd2.Settings;
				if(wnd2.SaveSettings)
					_Connections.SaveTerminalSettings(new RawConnectionSettings { Settings = wnd2.Settings });
				return true;
			}

			/// <summary>
			/// Turning probing off marks every listed item active on the next rebuild.
			/// </summary>
			public bool ProbeConnections
			{
				get => _ProbeConnections;
				set
				{
					_ProbeConnections = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProbeConnections)));
					UpdateFilteredItems();
				}
			}

			internal void ExportSettings(ref CommonGUIPreferences prefs)
			{
				prefs.ShownConnections = _ShownTypes;
				prefs.ProbeConnections = ProbeConnections;
			}

			/// <summary>
			/// Loaded once and cached; unreadable files are skipped, and a missing folder yields an
			/// empty array.
			/// </summary>
			BitmapImage[] _CachedIcons;
			public BitmapImage[] AllIcons
			{
				get
				{
					if (_CachedIcons == null)
					{
						var all = new List<BitmapImage>();
						try
						{
							foreach (var file in Directory.GetFiles(IconsFolder, "*.png"))
							{
								try
								{
									var img = new BitmapImage();
									img.BeginInit();
									// Backslashes become forward slashes before the path is turned
									// into a URI.
									img.UriSource = new Uri(file.Replace('\\', '/'));
									img.EndInit();
									all.Add(img);
								}
								catch { }
							}
						}
						catch { }

						_CachedIcons = all.ToArray();
					}

					return _CachedIcons;
				}
			}

			/// <summary>
			/// /ssh: and /job: are matched case-insensitively, but /host: is case-sensitive. A
			/// repeated switch overwrites its earlier value. Only the first argument not starting
			/// with '/' becomes ConnectionName; later ones are ignored.
			/// </summary>
			struct CommandLineArgs
			{
				public string Job;
				public string SettingsFile, ConnectionName, HostName;

				public static CommandLineArgs FromCommandLine(string[] args)
				{
					var res = new CommandLineArgs();
					foreach (var arg in args?.EnsureNotNull() ?? Enumerable.Empty<string>())
					{
						if (arg.StartsWith("/ssh:", StringComparison.InvariantCultureIgnoreCase))
							res.SettingsFile = arg.Substring(5);
						else if (arg.StartsWith("/job:", StringComparison.InvariantCultureIgnoreCase))
							res.Job = arg.Substring(5);
						else if (arg.StartsWith("/host:"))
							res.HostName = arg.Substring(6);
						else if (!arg.StartsWith("/") && res.ConnectionName == null)
							res.ConnectionName = arg;
					}
					return res;
				}
			}

			/// <summary>
			/// The text must be "user@host": "root@srv" connects as root to srv with password
			/// authentication and the typed password. A missing '@' is reported as an error.
			/// </summary>
			internal void CreateQuickConnection(Window parent, SmarTTYTheme theme)
			{
				var wnd = new QuickConnectionWindow() { Owner = parent };
				if (wnd.ShowDialog() == true)
				{
					try
					{
						var machine = wnd.txtMachine.Text;
						int atSign = machine.IndexOf('@');
						if (atSign == -1)
							throw new Exception("Expected: username@hostname");
						string userName = machine.Substring(0, atSign);
						machine = machine.Substring(atSign + 1);
						var connection = new SSHConnectionSettings
						{
							HostName = machine,
							UserName = userName,
							AuthenticationType = AuthType.Password,
						};
						_Initiator.BeginConnect(connection, wnd.txtPassword.Password, false);
					}
					catch (Exception ex)
					{
						MessageBoxes.Exception(ex);
					}
				}
			}

			/// <summary>
			/// Pairs saved serial settings with live ports by description and number through
			/// default struct equality. "COM7" gives 7, and any other port name gives 0.
			/// </summary>
			public struct SerialPortKey
			{
				public string Description;
				public int Number;
				public SerialPortKey(DeviceTerminalSettings.ConnectionSettings.Serial serConn)
				{
					Description = serConn.DeviceDescription;
					if ((serConn.ComPortName?.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase) ?? false) && int.TryParse(serConn.ComPortName.Substring(3), out var number))
						Number = number;
					else
						Number = 0;
				}

				public SerialPortKey(SerialPortUtils.Port port)
				{
					Description = port.Name;
					Number = port.Number;
				}
			}
			/// <summary>
			/// Refilled by RefreshAll and read by the polling thread when it builds serial items.
			/// </summary>
			Dictionary<SerialPortKey, RawConnectionSettings> _KnownSerialPortSettings = new Dictionary<SerialPortKey, RawConnectionSettings>();
		}
	}
}
