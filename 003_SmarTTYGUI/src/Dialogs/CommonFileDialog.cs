/*
 * A WinForms dialog pairing a local file box with a remote folder box, each with a '...' button.
 * The file button opens the standard open-file dialog, and the folder button browses the remote
 * machine through RemoteFileDialog using the session's command handler. OK runs Confirm, which
 * closes with DialogResult.OK only when Validate passes; otherwise it shows the error and stays
 * open. DownloadFileDialog reuses this layout by overriding BrowseFile, BrowseDirectory and
 * Validate and renaming the labels with SetLabels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Asks for a file of this computer and a folder of the remote machine, browsed through the
	/// session's command handler: the upload dialog. FileName is the local file, CurrentDirectory
	/// the remote folder.
	/// </summary>
	public class CommonFileDialog : Form
	{
		/// <summary>
		/// Protected so that subclasses can read and fill the boxes and reach the handler. The
		/// labels stay private and change only through SetLabels.
		/// </summary>
		protected readonly MessageHandler CommandHandler;
		protected readonly TextBox FileBox, DirectoryBox;
		readonly Label _FileLabel, _DirectoryLabel;

		public CommonFileDialog(MessageHandler commandHandler)
		{
			CommandHandler = commandHandler;
			Text = "Upload a file";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(480, 150);

			_FileLabel = new Label { Text = "Local file:", Location = new Point(12, 15), AutoSize = true };
			FileBox = new TextBox { Location = new Point(120, 12), Size = new Size(270, 22) };
			var browseFile = new Button { Text = "...", Location = new Point(396, 11), Size = new Size(72, 24) };
			browseFile.Click += (s, e) => BrowseFile();
			_DirectoryLabel = new Label { Text = "Remote folder:", Location = new Point(12, 50), AutoSize = true };
			DirectoryBox = new TextBox { Location = new Point(120, 47), Size = new Size(270, 22) };
			var browseDirectory = new Button { Text = "...", Location = new Point(396, 46), Size = new Size(72, 24) };
			browseDirectory.Click += (s, e) => BrowseDirectory();
			var ok = new Button { Text = "OK", Location = new Point(312, 113), Size = new Size(75, 25) };
			ok.Click += (s, e) => Confirm();
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(393, 113), Size = new Size(75, 25) };
			Controls.AddRange(new Control[] { _FileLabel, FileBox, browseFile, _DirectoryLabel, DirectoryBox, browseDirectory, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		protected void SetLabels(string fileLabel, string directoryLabel)
		{
			_FileLabel.Text = fileLabel;
			_DirectoryLabel.Text = directoryLabel;
		}

		/// <summary>The folder the dialog starts in.</summary>
		public string InitialDirectory
		{
			get => DirectoryBox.Text;
			// Writes the folder box directly, so the start folder is also what CurrentDirectory
			// returns until the user changes it; null is stored as an empty box.
			set => DirectoryBox.Text = value ?? "";
		}

		/// <summary>The folder chosen.</summary>
		public string CurrentDirectory => DirectoryBox.Text.Trim();

		/// <summary>The file chosen.</summary>
		public string FileName => FileBox.Text.Trim();

		protected virtual void BrowseFile()
		{
			using (var dialog = new OpenFileDialog { FileName = FileName })
				if (dialog.ShowDialog(this) == DialogResult.OK)
					FileBox.Text = dialog.FileName;
		}

		protected virtual void BrowseDirectory()
		{
			// Opens the remote browser in Save mode at the current folder. A null result means
			// nothing was picked; otherwise the directory part of the pick becomes the folder, or
			// the whole path when GetDirectoryName gives null.
			string picked = RemoteFileDialog.BrowseForFile(CommandHandler, null, CurrentDirectory, null, RemoteFileDialog.DialogMode.Save);
			if (picked != null)
				DirectoryBox.Text = UnixPath.GetDirectoryName(picked) ?? picked;
		}

		/// <summary>Checks the choice; the dialog closes only when it is complete.</summary>
		protected virtual bool Validate(out string error)
		{
			error = null;
			// The local file must exist, but the remote folder is only required to be non-empty,
			// not to exist.
			if (!File.Exists(FileName))
				error = "Please choose an existing local file.";
			else if (string.IsNullOrEmpty(CurrentDirectory))
				error = "Please choose the remote folder.";
			return error == null;
		}

		void Confirm()
		{
			if (!Validate(out string error))
			{
				MessageBoxes.Error(error);
				return;
			}
			// Only this path sets OK, and that is the value ShowDialog returns to the caller.
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
