using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualTTY;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Drop-down that picks a machine among the saved connections, optionally preceded by the
	/// local computer. Settings is null when the local computer is chosen. The hosts of the
	/// Windows Forms pages (RemoteHostEditControl) take their list mode from it.
	/// </summary>
	public class RemoteHostSelector : UserControl
	{
		public enum RemoteHostSelectorMode
		{
			/// <summary>Only saved remote machines are offered.</summary>
			Normal,
			/// <summary>The local computer is offered first, then the saved remote machines.</summary>
			NormalWithLocalHost,
		}

		public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register(nameof(Settings), typeof(RemoteHostSettings), typeof(RemoteHostSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RemoteHostSelector)d).OnSettingsChanged()));

		public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(RemoteHostSelectorMode), typeof(RemoteHostSelector),
			new PropertyMetadata(RemoteHostSelectorMode.Normal, (d, e) => ((RemoteHostSelector)d).ReloadHosts()));

		/// <summary>Raised after Settings changes, once the bound source has been updated.</summary>
		public event EventHandler SettingsChanged;

		readonly ComboBox _Hosts = new ComboBox();
		bool _Updating;

		class HostEntry
		{
			public RemoteHostSettings Settings;
			public override string ToString() => Settings?.ToString() ?? "Local computer";
		}

		public RemoteHostSelector()
		{
			_Hosts.SelectionChanged += (s, e) =>
			{
				if (!_Updating)
					Settings = (_Hosts.SelectedItem as HostEntry)?.Settings?.Clone();
			};
			Content = _Hosts;
			ReloadHosts();
		}

		/// <summary>The chosen machine; null for the local computer.</summary>
		public RemoteHostSettings Settings
		{
			get => (RemoteHostSettings)GetValue(SettingsProperty);
			set => SetValue(SettingsProperty, value);
		}

		public RemoteHostSelectorMode Mode
		{
			get => (RemoteHostSelectorMode)GetValue(ModeProperty);
			set => SetValue(ModeProperty, value);
		}

		/// <summary>
		/// Selects the saved machine whose short name (user@host, or the host name alone) is the
		/// given text, ignoring case. Returns false and keeps the selection when none matches.
		/// </summary>
		public bool TrySelectMatchingEntry(string shortName)
		{
			if (string.IsNullOrEmpty(shortName))
				return false;
			var entry = _Hosts.Items.OfType<HostEntry>().FirstOrDefault(e => e.Settings != null &&
				(string.Equals(e.Settings.ShortName, shortName, StringComparison.InvariantCultureIgnoreCase) ||
				 string.Equals(e.Settings.HostName, shortName, StringComparison.InvariantCultureIgnoreCase)));
			if (entry == null)
				return false;
			_Hosts.SelectedItem = entry;
			return true;
		}

		/// <summary>The SSH connections saved in the connection store.</summary>
		internal static IEnumerable<RemoteHostSettings> SavedHosts()
		{
			IEnumerable<SSHConnectionSettings> hosts;
			try
			{
				hosts = HostHelpers.AppServices.HostConnectionFactory.ConnectionStore.Hosts;
			}
			catch
			{
				// Without the connection store (e.g. in the designer) only the local entry is offered.
				hosts = null;
			}

			foreach (SSHConnectionSettings host in hosts ?? new SSHConnectionSettings[0])
				yield return new RemoteHostSettings { HostName = host.HostName, UserName = host.UserName, Transport = TransportType.SSH };
		}

		void ReloadHosts()
		{
			_Updating = true;
			try
			{
				_Hosts.Items.Clear();
				if (Mode == RemoteHostSelectorMode.NormalWithLocalHost)
					_Hosts.Items.Add(new HostEntry());
				foreach (var host in SavedHosts())
					_Hosts.Items.Add(new HostEntry { Settings = host });
			}
			finally
			{
				_Updating = false;
			}
			ShowSettings();
		}

		/// <summary>
		/// Shows the current Settings in the list; a machine that is not among the saved
		/// connections is added to it.
		/// </summary>
		void ShowSettings()
		{
			var value = Settings;
			_Updating = true;
			try
			{
				HostEntry entry = _Hosts.Items.OfType<HostEntry>().FirstOrDefault(e => RemoteHostSettings.AreEqual(e.Settings, value));
				if (entry == null && value != null)
				{
					entry = new HostEntry { Settings = value.Clone() };
					_Hosts.Items.Add(entry);
				}
				_Hosts.SelectedItem = entry;
			}
			finally
			{
				_Updating = false;
			}
		}

		void OnSettingsChanged()
		{
			if (!_Updating)
				ShowSettings();
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
