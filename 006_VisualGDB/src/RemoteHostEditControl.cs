using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Common_GUI.WPF;
using VisualTTY;
using ZalmeZa.Commands;

/// <summary>
/// Drop-down that picks a remote machine for a Windows Forms page: the saved SSH connections,
/// optionally preceded by the local computer. Settings is null when the local computer is chosen.
/// </summary>
public class RemoteHostEditControl : UserControl
{
	readonly ComboBox _Hosts;
	RemoteHostSelector.RemoteHostSelectorMode _Mode;
	string _HostFilter;
	bool _Updating;

	/// <summary>Raised when the user or a caller selects another machine.</summary>
	public event EventHandler SettingsChanged;

	class HostEntry
	{
		public RemoteHostSettings Settings;
		public override string ToString() => Settings == null ? "Local computer" : Settings.ShortName;
	}

	public RemoteHostEditControl()
	{
		_Hosts = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
		_Hosts.SelectedIndexChanged += (s, e) =>
		{
			if (!_Updating)
				SettingsChanged?.Invoke(this, EventArgs.Empty);
		};
		Controls.Add(_Hosts);
		Height = _Hosts.PreferredHeight;
		ReloadHosts(null);
	}

	/// <summary>Name the UI automation finds the drop-down by.</summary>
	public string AutomationId
	{
		get { return _Hosts.Name; }
		set
		{
			_Hosts.Name = value;
			_Hosts.AccessibleName = value;
		}
	}

	public RemoteHostSelector.RemoteHostSelectorMode Mode
	{
		get { return _Mode; }
		set
		{
			if (_Mode == value)
				return;
			_Mode = value;
			ReloadHosts(Settings);
		}
	}

	/// <summary>
	/// The chosen machine; null for the local computer. A machine that is not among the saved
	/// connections is added to the list when set.
	/// </summary>
	public RemoteHostSettings Settings
	{
		get { return (_Hosts.SelectedItem as HostEntry)?.Settings?.Clone(); }
		set
		{
			HostEntry entry = _Hosts.Items.Cast<HostEntry>().FirstOrDefault(e => RemoteHostSettings.AreEqual(e.Settings, value));
			if (entry == null && value != null)
			{
				entry = new HostEntry { Settings = value.Clone() };
				_Hosts.Items.Add(entry);
			}
			_Hosts.SelectedItem = entry;
		}
	}

	/// <summary>
	/// Shows only the connections to the given host (all of them for null) and selects the first.
	/// </summary>
	public void FilterByHostName(string hostName)
	{
		_HostFilter = hostName;
		ReloadHosts(null);
		if (_Hosts.SelectedIndex == -1 && _Hosts.Items.Count > 0)
			_Hosts.SelectedIndex = 0;
	}

	void ReloadHosts(RemoteHostSettings selection)
	{
		_Updating = true;
		try
		{
			_Hosts.Items.Clear();
			if (_Mode == RemoteHostSelector.RemoteHostSelectorMode.NormalWithLocalHost && _HostFilter == null)
				_Hosts.Items.Add(new HostEntry());

			foreach (RemoteHostSettings host in RemoteHostSelector.SavedHosts())
				if (_HostFilter == null || string.Equals(host.HostName, _HostFilter, StringComparison.InvariantCultureIgnoreCase))
					_Hosts.Items.Add(new HostEntry { Settings = host });
		}
		finally
		{
			_Updating = false;
		}

		if (selection != null || _Mode == RemoteHostSelector.RemoteHostSelectorMode.NormalWithLocalHost)
			Settings = selection;
	}
}
