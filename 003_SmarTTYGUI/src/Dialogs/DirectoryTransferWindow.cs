/*
 * A dialog that copies a folder tree between this computer and the remote machine on a background
 * thread, keeping the UI responsive. Start checks the inputs and launches Run on a worker thread.
 * Run calls Upload or Download, which walk the tree and report each file through Report, and it
 * re-enables the Start button at the end. Uploads create each remote folder with 'mkdir -p' and
 * write each file by piping it into 'cat >'; downloads list the files with 'find -type f' and read
 * each one through the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Copies a whole folder to the remote machine (toRemote) or from it, file by file over the
	/// session, keeping the folder's structure. The copy goes into the target folder under the
	/// copied folder's name.
	/// </summary>
	public class DirectoryTransferWindow : Form
	{
		readonly SshConnectionWorker _Session;
		readonly bool _ToRemote;
		readonly TextBox _LocalDirectory, _RemoteDirectory;
		readonly Label _Status;
		readonly Button _Start;
		/// <summary>
		/// Written by the UI thread and read by the worker; volatile makes the worker see the
		/// change without a lock. It is checked only between folders and files, so a file already
		/// in progress finishes.
		/// </summary>
		volatile bool _Cancel;
		/// <summary>
		/// The one transfer thread; Start refuses to begin another while it is alive.
		/// </summary>
		Thread _Worker;

		public DirectoryTransferWindow(SshConnectionWorker session, bool toRemote)
		{
			_Session = session ?? throw new ArgumentNullException(nameof(session));
			_ToRemote = toRemote;
			Text = toRemote ? "Upload a folder" : "Download a folder";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(480, 150);

			var localLabel = new Label { Text = toRemote ? "Local folder:" : "Download to:", Location = new Point(12, 15), AutoSize = true };
			_LocalDirectory = new TextBox { Location = new Point(120, 12), Size = new Size(270, 22) };
			var browseLocal = new Button { Text = "...", Location = new Point(396, 11), Size = new Size(72, 24) };
			browseLocal.Click += (s, e) =>
			{
				using (var dialog = new FolderBrowserDialog { SelectedPath = _LocalDirectory.Text })
					if (dialog.ShowDialog(this) == DialogResult.OK)
						_LocalDirectory.Text = dialog.SelectedPath;
			};
			var remoteLabel = new Label { Text = toRemote ? "Upload to:" : "Remote folder:", Location = new Point(12, 50), AutoSize = true };
			_RemoteDirectory = new TextBox { Location = new Point(120, 47), Size = new Size(348, 22) };
			_Status = new Label { Location = new Point(12, 85), Size = new Size(456, 20) };
			_Start = new Button { Text = "Start", Location = new Point(312, 113), Size = new Size(75, 25) };
			_Start.Click += (s, e) => Start();
			var close = new Button { Text = "Close", Location = new Point(393, 113), Size = new Size(75, 25) };
			close.Click += (s, e) => Close();
			Controls.AddRange(new Control[] { localLabel, _LocalDirectory, browseLocal, remoteLabel, _RemoteDirectory, _Status, _Start, close });
			AcceptButton = _Start;
		}

		public bool IsUploadOperation() => _ToRemote;
		public void SetLocalDirectory(string directory) => _LocalDirectory.Text = directory ?? "";
		public void SetRemoteDirectory(string directory) => _RemoteDirectory.Text = directory ?? "";
		public string GetLocalDirectory() => _LocalDirectory.Text.Trim();
		public string GetRemoteDirectory() => _RemoteDirectory.Text.Trim();

		/// <summary>
		/// Wraps a path in single quotes for the remote shell and turns each embedded quote into
		/// '\'' (close, escaped quote, reopen). For example, it's becomes 'it'\''s'.
		/// </summary>
		static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

		void Start()
		{
			if (_Worker != null && _Worker.IsAlive)
				return;
			string local = GetLocalDirectory(), remote = GetRemoteDirectory();
			if (string.IsNullOrEmpty(local) || string.IsNullOrEmpty(remote))
			{
				MessageBoxes.Error("Please enter both folders.");
				return;
			}
			// Only uploads check the local folder; a download creates the folders it needs.
			if (_ToRemote && !Directory.Exists(local))
			{
				MessageBoxes.Error(local + " does not exist.");
				return;
			}
			_Cancel = false;
			_Start.Enabled = false;
			// A background thread does not keep the process alive. The folder paths are captured
			// now, so later edits to the boxes do not affect a running transfer.
			_Worker = new Thread(() => Run(local, remote)) { IsBackground = true, Name = "Folder transfer" };
			_Worker.Start();
		}

		void Report(string text)
		{
			if (IsDisposed)
				return;
			try
			{
				// Called from the worker: BeginInvoke posts the update to the UI thread without
				// waiting. The InvalidOperationException raised when the window handle is gone is
				// ignored, so closing the window does not fail the transfer.
				BeginInvoke(new Action(() => _Status.Text = text));
			}
			catch (InvalidOperationException)
			{
			}
		}

		void Run(string local, string remote)
		{
			try
			{
				int count = _ToRemote ? Upload(local, remote) : Download(remote, local);
				// A stopped run does not show how many files were copied.
				Report(_Cancel ? "Stopped." : $"Done: {count} files copied.");
			}
			catch (Exception ex)
			{
				Report("Failed: " + ex.Message);
			}
			finally
			{
				try
				{
					// Runs after success, failure or stop, so the button always comes back for
					// another run.
					BeginInvoke(new Action(() => _Start.Enabled = true));
				}
				catch (InvalidOperationException)
				{
				}
			}
		}

		int Upload(string localDirectory, string remoteParent)
		{
			// The copy lands under the folder's own name: both C:\data and C:\data\ give
			// remoteParent/data, because trailing separators are trimmed before GetFileName.
			string target = UnixPath.Combine(remoteParent, Path.GetFileName(localDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
			int count = 0;
			var directories = new Queue<string>();
			directories.Enqueue(localDirectory);
			// A breadth-first walk: each dequeued folder is created remotely before its files are
			// sent, and its subfolders are queued after it, so every parent exists before its
			// children.
			while (directories.Count > 0 && !_Cancel)
			{
				string directory = directories.Dequeue();
				// The folder's path relative to the root, with '/' separators; for example
				// C:\data\a\b under C:\data gives 'a/b'.
				string relative = directory.Substring(localDirectory.Length).Replace('\\', '/').TrimStart('/');
				string remoteDirectory = relative.Length == 0 ? target : UnixPath.Combine(target, relative);
				// 'mkdir -p' succeeds when the folder already exists. A non-zero exit status stops
				// the whole transfer with the command's error text.
				if (_Session.RunCommand("mkdir -p " + Quote(remoteDirectory), out _, out string error) != 0)
					throw new IOException("Cannot create " + remoteDirectory + ": " + error);
				foreach (var sub in Directory.GetDirectories(directory))
					directories.Enqueue(sub);
				foreach (var file in Directory.GetFiles(directory))
				{
					if (_Cancel)
						break;
					string remoteFile = UnixPath.Combine(remoteDirectory, Path.GetFileName(file));
					Report("Uploading " + remoteFile);
					using (var source = File.OpenRead(file))
					using (var channel = _Session.StartCommand("cat > " + Quote(remoteFile)))
					{
						// Flushing and closing the input sends end-of-file to 'cat', which then
						// exits; waiting gives the exit status that shows whether the file was
						// written.
						source.CopyTo(channel.InputStream);
						channel.InputStream.Flush();
						channel.CloseInput();
						channel.WaitForExit();
						if (channel.ExitCode != 0)
							throw new IOException("Cannot write " + remoteFile);
					}
					count++;
				}
			}
			return count;
		}

		int Download(string remoteDirectory, string localParent)
		{
			remoteDirectory = remoteDirectory.TrimEnd('/');
			string target = Path.Combine(localParent, UnixPath.GetFileName(remoteDirectory));
			var files = _Session.RunCmd("find " + Quote(remoteDirectory) + " -type f", false, null)
				?? throw new IOException("Cannot list " + remoteDirectory);
			int count = 0;
			foreach (var remoteFile in files)
			{
				if (_Cancel)
					break;
				// Only paths under the folder's prefix are copied; any other line is skipped.
				if (!remoteFile.StartsWith(remoteDirectory + "/"))
					continue;
				// For /srv/www/css/a.css the relative part is css/a.css, which is placed under the
				// target with '/' replaced by the local separator.
				string relative = remoteFile.Substring(remoteDirectory.Length + 1);
				string localFile = Path.Combine(target, relative.Replace('/', Path.DirectorySeparatorChar));
				Report("Downloading " + remoteFile);
				// CreateDirectory also makes missing parents and does nothing for folders that
				// already exist.
				Directory.CreateDirectory(Path.GetDirectoryName(localFile));
				using (var source = _Session.OpenRead(remoteFile))
				using (var destination = File.Create(localFile))
					source.CopyTo(destination);
				count++;
			}
			return count;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Tells the worker to stop but does not wait for it; the current file finishes, and
			// later reports are dropped once the window is disposed.
			_Cancel = true;
			base.OnFormClosing(e);
		}
	}
}
