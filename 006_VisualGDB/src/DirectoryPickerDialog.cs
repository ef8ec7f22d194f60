using System;
using System.Windows.Forms;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;

/// <summary>
/// Asks for a directory on a host (e.g. a remote include directory to cache): typed, chosen from
/// the directories already known, or browsed for on the host.
/// </summary>
public class DirectoryPickerDialog : FormBase
{
	readonly RemoteHostSettings _Host;
	readonly ComboBox _Directory = new ComboBox();

	/// <summary>The chosen directory (the text of the box).</summary>
	public string FilenameMask
	{
		get { return _Directory.Text.Trim(); }
		set { _Directory.Text = value ?? ""; }
	}

	/// <summary>Directories offered in the drop-down list (the ones already cached).</summary>
	public string[] KnownHosts
	{
		get
		{
			var result = new string[_Directory.Items.Count];
			_Directory.Items.CopyTo(result, 0);
			return result;
		}
		set
		{
			_Directory.Items.Clear();
			foreach (var dir in value ?? new string[0])
				_Directory.Items.Add(dir);
		}
	}

	public DirectoryPickerDialog(RemoteHostSettings host)
	{
		_Host = host;
		Text = "Select Directory";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new System.Drawing.Size(440, 104);

		var label = new Label { Text = "Directory" + (RemoteHostSettings.IsValid(host) ? " on " + host.HostName : "") + ":", AutoSize = true };
		label.SetBounds(12, 12, 400, 16);
		_Directory.DropDownStyle = ComboBoxStyle.DropDown;
		_Directory.SetBounds(12, 32, 380, 21);
		var browse = new Button { Text = "..." };
		browse.SetBounds(398, 31, 30, 23);
		browse.Click += (s, e) =>
		{
			string picked = HostHelpers.BrowseRemoteOrLocalFolder(_Host, new FolderBrowseRequest { InitialValue = FilenameMask, Title = "Select Directory", ShowNewFolderButton = false });
			if (!string.IsNullOrEmpty(picked))
				FilenameMask = picked;
		};

		var ok = new Button { Text = "OK" };
		ok.SetBounds(272, 70, 75, 26);
		ok.Click += (s, e) =>
		{
			if (FilenameMask == "")
			{
				MessageBox.Show(this, "Please specify a directory.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			DialogResult = DialogResult.OK;
		};
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		cancel.SetBounds(353, 70, 75, 26);

		Controls.Add(label);
		Controls.Add(_Directory);
		Controls.Add(browse);
		Controls.Add(ok);
		Controls.Add(cancel);
		AcceptButton = ok;
		CancelButton = cancel;
	}
}
