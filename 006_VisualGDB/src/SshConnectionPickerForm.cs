using System;
using System.Linq;
using System.Windows.Forms;
using VisualTTY;
using ZalmeZa.Commands;

/// <summary>
/// Lets the user pick one of the saved SSH connections (shown as user@host), e.g. the host whose
/// include directories are cached.
/// </summary>
public class SshConnectionPickerForm : FormBase
{
	readonly ListBox _List = new ListBox();
	readonly Button _OK = new Button();

	SshConnectionPickerForm(string prompt, RemoteHostSettings initial)
	{
		Text = "Select a Connection";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new System.Drawing.Size(360, 280);

		var label = new Label { Text = prompt ?? "Please select a connection:", AutoSize = false };
		label.SetBounds(12, 9, 336, 32);
		_List.SetBounds(12, 44, 336, 190);
		_List.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		foreach (var settings in (HostHelpers.AppServices.HostConnectionFactory?.ConnectionStore?.Hosts ?? Enumerable.Empty<SSHConnectionSettings>()).OrderBy(s => s.HostName, StringComparer.OrdinalIgnoreCase))
		{
			int index = _List.Items.Add(new Entry(settings));
			if (initial != null && string.Equals(initial.HostName, settings.HostName, StringComparison.OrdinalIgnoreCase) && string.Equals(initial.UserName, settings.UserName, StringComparison.Ordinal))
				_List.SelectedIndex = index;
		}
		_List.SelectedIndexChanged += (s, e) => _OK.Enabled = _List.SelectedItem != null;
		_List.DoubleClick += (s, e) => { if (_List.SelectedItem != null) DialogResult = DialogResult.OK; };

		_OK.Text = "OK";
		_OK.SetBounds(192, 244, 75, 26);
		_OK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		_OK.DialogResult = DialogResult.OK;
		_OK.Enabled = _List.SelectedItem != null;
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
		cancel.SetBounds(273, 244, 75, 26);

		Controls.Add(label);
		Controls.Add(_List);
		Controls.Add(_OK);
		Controls.Add(cancel);
		AcceptButton = _OK;
		CancelButton = cancel;
	}

	class Entry
	{
		public readonly SSHConnectionSettings Settings;
		public Entry(SSHConnectionSettings settings) { Settings = settings; }
		public override string ToString() => string.IsNullOrEmpty(Settings.UserName) ? Settings.HostName : Settings.UserName + "@" + Settings.HostName;
	}

	/// <summary>The chosen connection as host settings; null when the user cancelled.</summary>
	public static RemoteHostSettings ShowPicker(RemoteHostSettings initial, string prompt)
	{
		using (var form = new SshConnectionPickerForm(prompt, initial))
		{
			if (form.ShowModal() != DialogResult.OK || !(form._List.SelectedItem is Entry entry))
				return null;
			return new RemoteHostSettings { Transport = TransportType.SSH, HostName = entry.Settings.HostName, UserName = entry.Settings.UserName };
		}
	}

	/// <summary>
	/// The host to reach a cache entry's machine through: the entry's own host when it names one,
	/// else the host chosen last when it is the same machine, else the one the user picks now
	/// (which is remembered in <paramref name="lastHost"/>). False when the user cancelled.
	/// </summary>
	public static bool TryResolveHost(ref RemoteHostSettings lastHost, RemoteHostSettings entryHost, HostFormatter.HostIdentity identity)
	{
		if (RemoteHostSettings.IsValid(entryHost))
		{
			lastHost = entryHost;
			return true;
		}
		if (RemoteHostSettings.IsValid(lastHost) && HostFormatter.GetIdentity(lastHost).Id == identity.Id)
			return true;
		var picked = ShowPicker(lastHost, "Please select the connection to " + identity + ":");
		if (picked == null)
			return false;
		lastHost = picked;
		return true;
	}
}
