/*
 * Collects a box name and a target folder, checks both, then runs VagrantManager.CreateMachine
 * under a progress operation. Only a call that returns without throwing sets DialogResult to OK
 * and closes the dialog; any failed check or exception keeps it open.
 */
using System;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Makes a new Vagrant machine: the box it is made from and the folder its Vagrantfile goes to.
/// OK runs "vagrant init" and "vagrant up" there with progress shown; a failure is reported and
/// the dialog stays open.
/// </summary>
internal class NewVmDialog : BaseForm2
{
	readonly TextBox _Box = new TextBox { Text = "ubuntu/jammy64" };
	readonly TextBox _Directory = new TextBox();
	readonly Button _Browse = new Button { Text = "..." };
	readonly Button _OK = new Button { Text = "Create" };
	readonly Button _Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

	public NewVmDialog()
	{
		Text = "New Vagrant machine";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new System.Drawing.Size(440, 128);

		var boxLabel = new Label { Text = "Box:", Left = 12, Top = 15, Width = 70 };
		_Box.SetBounds(90, 12, 338, 20);
		var dirLabel = new Label { Text = "Folder:", Left = 12, Top = 47, Width = 70 };
		_Directory.SetBounds(90, 44, 300, 20);
		// Defaults to a folder under the user profile. OnCreate refuses this folder once it
		// already holds a Vagrantfile.
		_Directory.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VagrantMachines", "NewMachine");
		_Browse.SetBounds(396, 43, 32, 22);
		_OK.SetBounds(272, 92, 75, 23);
		_Cancel.SetBounds(353, 92, 75, 23);
		_Browse.Click += OnBrowse;
		_OK.Click += OnCreate;

		Controls.AddRange(new Control[] { boxLabel, _Box, dirLabel, _Directory, _Browse, _OK, _Cancel });
		// Enter runs OnCreate. Escape closes with Cancel because _Cancel carries
		// DialogResult.Cancel.
		AcceptButton = _OK;
		CancelButton = _Cancel;
	}

	/// <summary>Shows the dialog; OK means a machine was made.</summary>
	public DialogResult ShowDialog2() => ShowDialog();

	void OnBrowse(object sender, EventArgs e)
	{
		using (var dlg = new FolderBrowserDialog { SelectedPath = _Directory.Text, ShowNewFolderButton = true })
			if (dlg.ShowDialog(this) == DialogResult.OK)
				_Directory.Text = dlg.SelectedPath;
	}

	void OnCreate(object sender, EventArgs e)
	{
		// Both values are trimmed, so text of only spaces counts as empty and is rejected below.
		string box = _Box.Text.Trim(), directory = _Directory.Text.Trim();
		if (box == "" || directory == "")
		{
			MessageDialogs.ShowError("Please enter the box and the folder of the new machine.", new object[0]);
			return;
		}
		// Only an existing Vagrantfile blocks creation; an existing folder without one is
		// accepted.
		if (File.Exists(Path.Combine(directory, "Vagrantfile")))
		{
			MessageDialogs.ShowError(directory + " already holds a Vagrant machine.", new object[0]);
			return;
		}

		try
		{
			// The task handle goes to CreateMachine for progress. The int result of the callback
			// is never read.
			HostHelpers.AppServices.ExecuteSafe<int>(new IOperationCallback<int>(task =>
			{
				VagrantManager.CreateMachine(directory, box, task);
				return 0;
			}), "Creating VM", 0, new string[] { "Creating VM" });
			// Setting DialogResult on a modal form closes it, so this runs only after
			// CreateMachine succeeded.
			DialogResult = DialogResult.OK;
		}
		catch (Exception ex)
		{
			MessageDialogs.HandleException(ex);
		}
	}
}
