/*
 * Reuses the upload dialog's layout with the roles swapped: the file box holds a remote path
 * browsed through RemoteFileDialog, the folder box a local folder from the folder browser, and
 * Validate checks these instead. A checkbox, shown only for a real download, lets the caller read
 * through OpenWhenDone whether to show the file afterwards.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Asks for a file of the remote machine (browsed through the session's command handler) and
	/// a folder of this computer to download it to. FileName is the remote file, CurrentDirectory
	/// the local folder.
	/// </summary>
	public class DownloadFileDialog : CommonFileDialog
	{
		readonly string _RemoteDirectory;
		readonly CheckBox _OpenWhenDone;

		public DownloadFileDialog(MessageHandler commandHandler, string remoteDirectory, bool isDownloadOperation)
			: base(commandHandler)
		{
			_RemoteDirectory = remoteDirectory;
			Text = isDownloadOperation ? "Download a file" : "Choose a remote file";
			SetLabels("Remote file:", "Local folder:");
			if (!string.IsNullOrEmpty(remoteDirectory))
				FileBox.Text = remoteDirectory.TrimEnd('/') + "/";
			_OpenWhenDone = new CheckBox { Text = "Show the file in its folder when it is downloaded", Location = new Point(12, 82), AutoSize = true, Visible = isDownloadOperation };
			Controls.Add(_OpenWhenDone);
		}

		public bool OpenWhenDone
		{
			get => _OpenWhenDone.Checked;
			set => _OpenWhenDone.Checked = value;
		}

		protected override void BrowseFile()
		{
			string start = UnixPath.GetDirectoryName(FileName) ?? _RemoteDirectory;
			// A path ending in '/' is a folder, so no file name is preselected. Browsing starts in
			// the file box's folder or, when it has none, the dialog's remote folder.
			string picked = RemoteFileDialog.BrowseForFile(CommandHandler, FileName.EndsWith("/") ? null : FileName, start);
			if (picked != null)
				FileBox.Text = picked;
		}

		protected override void BrowseDirectory()
		{
			using (var dialog = new FolderBrowserDialog { SelectedPath = CurrentDirectory, Description = "Download to:" })
				if (dialog.ShowDialog(this) == DialogResult.OK)
					DirectoryBox.Text = dialog.SelectedPath;
		}

		protected override bool Validate(out string error)
		{
			error = null;
			// A value ending in '/' is a folder, not a file, and is rejected like an empty one.
			if (string.IsNullOrEmpty(FileName) || FileName.EndsWith("/"))
				error = "Please choose the remote file.";
			else if (!Directory.Exists(CurrentDirectory))
				error = "Please choose an existing local folder.";
			return error == null;
		}
	}
}
