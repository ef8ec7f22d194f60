/*
 * Mirrors a folder between this machine and a target over an SSH connection. The target side is
 * listed first, with stat-style shell commands or, when no connection is given, a local directory
 * walk, into a RemoteFileSet tree. Upload or Download then walks the local folders beside that
 * tree and sends or fetches each file that NeedsTransfer selects, using cat, chmod and touch on
 * the target. With DeleteMissingFiles it also removes entries found on only one side. Include
 * masks are tested on folder paths, exclude masks on file names, and every count lands in the
 * SourceLocation passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ManagedLibSSH2.QuickSync
{
	/// <summary>
	/// Synchronizes a local folder with a folder on a target. The remote folder is listed with shell
	/// commands over the connection (a null connection lists a local folder), the listing is compared
	/// with the local files, and what differs is sent through the connection.
	/// </summary>
	public class QuickSyncEngine
	{
		public class NativeOptions
		{
			/// <summary>Every step is also written to the console.</summary>
			public bool EnableConsoleLogging;
		}

		/// <summary>
		/// Log reads this flag on every call, so console logging can be switched between syncs.
		/// </summary>
		public readonly NativeOptions Native = new NativeOptions();

		/// <summary>
		/// Wraps text in single quotes for a POSIX shell, turning each embedded quote into '\''
		/// (close, escaped quote, reopen): it's becomes 'it'\''s'.
		/// </summary>
		static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";

		/// <summary>
		/// Trailing slashes are trimmed first, so "/home/" and "a" give "/home/a" and "/" and "a"
		/// give "/a".
		/// </summary>
		static string Combine(string dir, string name) => dir.TrimEnd('/') + "/" + name;

		/// <summary>
		/// Masks are tried in order and the first that matches decides; no masks take everything.
		/// </summary>
		internal static bool Passes(string path, PathMask[] masks)
		{
			// Only a null array lets everything through; an empty array matches nothing and
			// reaches the false below.
			if (masks == null)
				return true;
			foreach (var mask in masks)
				if (mask.Matches(path))
					return mask.Action == QuickSyncAction.Include;
			// A path that no mask matches is left out.
			return false;
		}

		void Log(StreamWriter writer, string line)
		{
			writer?.WriteLine(line);
			if (Native.EnableConsoleLogging)
				Console.WriteLine(line);
		}

		static void Warn(IBuildLogHost log, QuickSyncWarningType type, string path, Exception cause = null, int code = 0)
		{
			// With no log host the warning is dropped.
			log?.OnWarning(new SyncError { Warning = new SyncWarning(type, path, code), Cause = cause });
		}

		/// <summary>
		/// Lists path and the folders below it. Masks select folders by their path relative to path,
		/// tested as "relative/path/."; the files and links of a folder are listed when it passes.
		/// Times are seconds since 1970 on the target.
		/// </summary>
		public RemoteFileSet ListRemoteFolders(SshConnectionWorker connection, string path, IBuildLogHost log, OverwriteMode options, PathMask[] masks)
		{
			// The root has no parent and no name; nextId numbers files depth-first across the
			// whole tree.
			var root = new RemoteFileSet.RemoteDirectory(null, null);
			int nextId = 0;
			if (connection == null)
				ListLocal(path, "", root, masks, ref nextId, log);
			else
			{
				// A failed command (non-zero exit) yields null, which ListRemote reports as an
				// unreadable folder; stderr is discarded and empty lines are dropped.
				RemoteDirectoryReader.CommandRunner runner = command => connection.RunCommand(command, out string stdout, out _) == 0 ? stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries) : null;
				// The shell dialect is detected once against the root path and reused for every
				// subfolder.
				var reader = new RemoteDirectoryReader(RemoteDirectoryReader.DetectDialect(runner, path), connection.Provider);
				ListRemote(reader, runner, path, "", root, options, masks, ref nextId, log);
			}
			return new RemoteFileSet { Root = root };
		}

		static void ListLocal(string dir, string relative, RemoteFileSet.RemoteDirectory result, PathMask[] masks, ref int nextId, IBuildLogHost log)
		{
			DirectoryInfo[] subdirs;
			FileInfo[] files;
			try
			{
				var info = new DirectoryInfo(dir);
				subdirs = info.GetDirectories();
				files = info.GetFiles();
			}
			catch (Exception ex)
			{
				Warn(log, QuickSyncWarningType.UnreadableLocalDirectory, dir, ex);
				return;
			}
			// Files are taken only when their folder passes, tested as "." for the root and
			// "sub/." below it.
			bool filesPass = Passes(relative + ".", masks);
			foreach (var file in files)
				if (filesPass)
					result.Files.Add(new RemoteFileSet.RemoteFile { Id = nextId++, Name = file.Name, Size = file.Length, TimeOffset = (int)(file.LastWriteTimeUtc - FileOperationRunner.Epoch).TotalSeconds });
			// A folder that fails is skipped together with everything below it, even if a deeper
			// folder would pass.
			foreach (var subdir in subdirs)
				if (Passes(relative + subdir.Name + "/.", masks))
				{
					var child = new RemoteFileSet.RemoteDirectory(result, subdir.Name);
					result.Subdirectories.Add(child);
					ListLocal(subdir.FullName, relative + subdir.Name + "/", child, masks, ref nextId, log);
				}
		}

		static void ListRemote(RemoteDirectoryReader reader, RemoteDirectoryReader.CommandRunner runner, string dir, string relative, RemoteFileSet.RemoteDirectory result, OverwriteMode options, PathMask[] masks, ref int nextId, IBuildLogHost log)
		{
			var lines = runner(reader.BuildListCommand(dir, (options & OverwriteMode.FollowLinks) != 0));
			if (lines == null)
			{
				Warn(log, QuickSyncWarningType.UnreadableRemoteDirectory, dir);
				return;
			}
			var entries = new List<RemoteDirectoryReader.StatEntry>();
			int device = -1;
			foreach (var line in lines)
			{
				// The "." line is kept only for its Mode, the device number used for
				// SkipMountPoints; ".." and lines that parse without a name are dropped.
				var entry = reader.ParseStatLine(line.TrimEnd('\r'));
				if (entry.Name == ".")
					device = entry.Mode;
				else if (entry.Name != null && entry.Name != "..")
					entries.Add(entry);
			}
			bool filesPass = Passes(relative + ".", masks);
			foreach (var entry in entries)
			{
				// filesPass is the same for every entry, so one failure ends the loop.
				if (!filesPass)
					break;
				// Entry kinds other than files and links are not listed here; directories are
				// handled in the next loop.
				if (entry.Kind == RemoteDirectoryReader.EntryKind.RegularFile)
					result.Files.Add(new RemoteFileSet.RemoteFile { Id = nextId++, Name = entry.Name, Size = entry.Size, TimeOffset = entry.ModifiedTimeInt32 });
				else if (entry.Kind == RemoteDirectoryReader.EntryKind.Symlink)
					result.Links.Add(new RemoteFileSet.RemoteDirectory.RemoteLink { Name = entry.Name, Target = entry.LinkTarget });
			}
			foreach (var entry in entries)
			{
				if (entry.Kind != RemoteDirectoryReader.EntryKind.Directory || !Passes(relative + entry.Name + "/.", masks))
					continue;
				// The GNU listing gives the device number in Mode, so a folder on another file system shows.
				if ((options & OverwriteMode.SkipMountPoints) != 0 && reader.Dialect != RemoteDirectoryReader.ShellDialect.BsdStat && device != -1 && entry.Mode != device)
					continue;
				var child = new RemoteFileSet.RemoteDirectory(result, entry.Name);
				result.Subdirectories.Add(child);
				ListRemote(reader, runner, Combine(dir, entry.Name), relative + entry.Name + "/", child, options, masks, ref nextId, log);
			}
		}

		/// <summary>
		/// Sends the local folder plan.Target to plan.Destination, or fetches it back for a download.
		/// A file is sent when the other side lacks it, or, unless the plan says to send everything,
		/// when its size or time differs. The time on the target is plan.Timeout.Index seconds ahead of
		/// the local one. The resolver can keep entries out (the sync log, for one).
		/// </summary>
		public SourceLocation SyncCachedFolder(SshConnectionWorker connection, DeploymentPlan plan, IBuildLogHost log, IFileSink cache, IExpressionResolver resolver, StreamWriter writer)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");
			var result = new SourceLocation();
			// FollowLinks is cleared so target links are listed as links. Include masks go into
			// the listing, so folders they reject are never listed and never deleted later.
			var remote = ListRemoteFolders(connection, plan.Destination, log, plan.Options & ~OverwriteMode.FollowLinks, plan.Includes);
			if (writer != null)
			{
				Log(writer, "Contents of " + plan.Destination + ":");
				remote.Root.WriteTree(writer);
			}
			if (plan.Source == SyncDirection.Upload)
			{
				// Creating the local folder lets an absent source upload as an empty tree instead
				// of raising an unreadable-folder warning.
				Directory.CreateDirectory(plan.Target);
				// The root is passed as existing, so no mkdir is run for plan.Destination itself.
				Upload(connection, plan, log, resolver, writer, plan.Target, plan.Destination, "", remote.Root, true, ref result);
			}
			else
				Download(connection, plan, log, writer, plan.Target, plan.Destination, remote.Root, ref result);
			Log(writer, result.ToString());
			return result;
		}

		/// <summary>
		/// A missing file is always sent, as is any file under the Always trigger; OnlyIfMissing
		/// skips every existing file; otherwise any difference counts, e.g. sizes 100 and 100 but
		/// times 1000 and 1002 means a transfer.
		/// </summary>
		bool NeedsTransfer(DeploymentPlan plan, bool exists, long size, long otherSize, int time, int otherTime)
		{
			if (!exists || plan.OverwriteTrigger == QuickSyncOverwriteTrigger.Always)
				return true;
			if (plan.OverwriteTrigger == QuickSyncOverwriteTrigger.OnlyIfMissing)
				return false;
			return size != otherSize || time != otherTime;
		}

		/// <summary>
		/// Seconds since the epoch, truncated to whole seconds.
		/// </summary>
		static int LocalTime(FileInfo file) => (int)(file.LastWriteTimeUtc - FileOperationRunner.Epoch).TotalSeconds;

		void Upload(SshConnectionWorker connection, DeploymentPlan plan, IBuildLogHost log, IExpressionResolver resolver, StreamWriter writer, string localDir, string remoteDir, string relative, RemoteFileSet.RemoteDirectory remote, bool remoteExists, ref SourceLocation result)
		{
			var local = new DirectoryInfo(localDir);
			var localNames = new HashSet<string>();
			var dirPath = new InstallPath(localDir);
			FileInfo[] files;
			DirectoryInfo[] subdirs;
			try
			{
				files = local.GetFiles();
				subdirs = local.GetDirectories();
			}
			catch (Exception ex)
			{
				Warn(log, QuickSyncWarningType.UnreadableLocalDirectory, localDir, ex);
				return;
			}
			bool filesPass = Passes(relative + ".", plan.Includes);
			// A folder missing on the target is created only if its files pass; if mkdir fails the
			// whole subtree is abandoned.
			if (!remoteExists && filesPass)
			{
				if (connection.RunCommand("mkdir -p " + Quote(remoteDir), out _, out string error) != 0)
				{
					Warn(log, QuickSyncWarningType.CannotCreateTargetDirectory, remoteDir, new Exception(error));
					return;
				}
				result.Directories++;
			}
			// Names map to the last listed file of that name.
			var remoteFiles = new Dictionary<string, RemoteFileSet.RemoteFile>();
			foreach (var file in remote.Files)
				remoteFiles[file.Name] = file;
			foreach (var file in files)
			{
				// Files kept out here stay out of localNames.
				if (!filesPass || !Passes(file.Name, plan.Excludes) || (resolver != null && resolver.CanResolve(dirPath, file.Name)))
					continue;
				localNames.Add(file.Name);
				// The local time is shifted onto the target clock before comparing: local 1000
				// with Index 5 is compared with the target's 1005.
				int time = LocalTime(file) + plan.Timeout.Index;
				bool exists = remoteFiles.TryGetValue(file.Name, out var remoteFile);
				if (!NeedsTransfer(plan, exists, file.Length, remoteFile.Size, time, remoteFile.TimeOffset))
				{
					result.FilesSkipped++;
					result.BytesSkipped += file.Length;
					continue;
				}
				string target = Combine(remoteDir, file.Name);
				Log(writer, "Uploading " + file.FullName + " to " + target);
				try
				{
					// The mode comes from the log host's mode manager, else octal 644. The time is
					// applied only when Timeout.IsEnabled is false; uploads are counted in the
					// Downloaded fields.
					SendFile(connection, file.FullName, target, log?.FileModeManager?.GetFileMode(new InstallPath(file.FullName)) ?? Convert.ToInt32("644", 8), plan.Timeout.IsEnabled ? (int?)null : time);
					result.FilesDownloaded++;
					result.BytesDownloaded += file.Length;
				}
				catch (Exception ex)
				{
					// A failed file is counted and the loop goes on to the next one.
					Warn(log, QuickSyncWarningType.CannotCreateTargetFile, target, ex);
					result.FailedFiles++;
				}
			}
			foreach (var subdir in subdirs)
			{
				if (!Passes(relative + subdir.Name + "/.", plan.Includes) || (resolver != null && resolver.TryResolve(dirPath, subdir.Name)))
					continue;
				localNames.Add(subdir.Name);
				var remoteChild = remote.Subdirectories.Find(d => d.Name == subdir.Name);
				Upload(connection, plan, log, resolver, writer, subdir.FullName, Combine(remoteDir, subdir.Name), relative + subdir.Name + "/", remoteChild ?? new RemoteFileSet.RemoteDirectory(remote, subdir.Name), remoteChild != null, ref result);
			}
			// Deleting extra target entries happens only when the plan asks for it.
			if ((plan.Options & OverwriteMode.DeleteMissingFiles) == 0)
				return;
			// Target files that the exclude masks reject are kept even when there is no local
			// copy.
			foreach (var file in remote.Files)
				if (!localNames.Contains(file.Name) && filesPass && Passes(file.Name, plan.Excludes))
					Delete(connection, writer, log, "rm -f ", Combine(remoteDir, file.Name), QuickSyncWarningType.CannotDeleteTargetFile, ref result);
			// Subfolders absent locally are removed with rm -rf, contents included.
			foreach (var dir in remote.Subdirectories)
				if (!localNames.Contains(dir.Name))
					Delete(connection, writer, log, "rm -rf ", Combine(remoteDir, dir.Name), QuickSyncWarningType.CannotRemoveTargetDirectory, ref result);
		}

		void Delete(SshConnectionWorker connection, StreamWriter writer, IBuildLogHost log, string command, string path, QuickSyncWarningType failure, ref SourceLocation result)
		{
			Log(writer, "Deleting " + path);
			// Success counts in FilesDeleted for folders as well as files.
			if (connection.RunCommand(command + Quote(path), out _, out string error) == 0)
				result.FilesDeleted++;
			else
				Warn(log, failure, path, new Exception(error));
		}

		/// <summary>
		/// Writes the file on the target, gives it the mode and, unless time is null, the
		/// modification time in seconds since 1970 (UTC).
		/// </summary>
		static void SendFile(SshConnectionWorker connection, string localPath, string remotePath, int mode, int? time)
		{
			using (var channel = connection.StartCommand("cat > " + Quote(remotePath)))
			{
				using (var file = File.OpenRead(localPath))
					file.CopyTo(channel.InputStream);
				// Closing the input is what lets cat see end of file and exit; without it
				// WaitForExit would not return.
				channel.CloseInput();
				channel.WaitForExit();
				if (channel.ExitCode != 0)
					throw new Exception("Cannot write " + remotePath);
			}
			string command = "chmod " + Convert.ToString(mode, 8) + " " + Quote(remotePath);
			if (time.HasValue)
				command += " && TZ=UTC touch -m -t " + FileOperationRunner.Epoch.AddSeconds(time.Value).ToString("yyyyMMddHHmm.ss", CultureInfo.InvariantCulture) + " " + Quote(remotePath);
			if (connection.RunCommand(command, out _, out string error) != 0)
				throw new Exception(error);
		}

		void Download(SshConnectionWorker connection, DeploymentPlan plan, IBuildLogHost log, StreamWriter writer, string localDir, string remoteDir, RemoteFileSet.RemoteDirectory remote, ref SourceLocation result)
		{
			if (!Directory.Exists(localDir))
			{
				Directory.CreateDirectory(localDir);
				result.Directories++;
			}
			var names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var file in remote.Files)
			{
				// Names go in before the exclude test, so local copies of excluded target files
				// are not deleted below.
				names.Add(file.Name);
				if (!Passes(file.Name, plan.Excludes))
					continue;
				var local = new FileInfo(Path.Combine(localDir, file.Name));
				// The target time is shifted back onto the local clock by the same Index that
				// Upload adds.
				int remoteTime = file.TimeOffset - plan.Timeout.Index;
				if (!NeedsTransfer(plan, local.Exists, local.Exists ? local.Length : 0, file.Size, local.Exists ? LocalTime(local) : 0, remoteTime))
				{
					result.FilesSkipped++;
					result.BytesSkipped += file.Size;
					continue;
				}
				string source = Combine(remoteDir, file.Name);
				Log(writer, "Downloading " + source + " to " + local.FullName);
				try
				{
					ReceiveFile(connection, source, local.FullName);
					// Stamping the local copy with the shifted target time makes the next
					// comparison find the times equal.
					File.SetLastWriteTimeUtc(local.FullName, FileOperationRunner.Epoch.AddSeconds(remoteTime));
					result.FilesDownloaded++;
					result.BytesDownloaded += file.Size;
				}
				catch (Exception ex)
				{
					Warn(log, QuickSyncWarningType.CannotUpdateLocalFile, local.FullName, ex);
					result.FailedFiles++;
				}
			}
			foreach (var dir in remote.Subdirectories)
			{
				names.Add(dir.Name);
				Download(connection, plan, log, writer, Path.Combine(localDir, dir.Name), Combine(remoteDir, dir.Name), dir, ref result);
			}
			foreach (var link in remote.Links)
			{
				names.Add(link.Name);
				// Links are never recreated locally; each one only raises a warning, but its name
				// still protects a local entry from deletion.
				Warn(log, QuickSyncWarningType.CreateSymlinkFailed, Path.Combine(localDir, link.Name));
			}
			if ((plan.Options & OverwriteMode.DeleteMissingFiles) == 0)
				return;
			foreach (var entry in new DirectoryInfo(localDir).GetFileSystemInfos())
			{
				// Local folders not on the target are deleted recursively; local files are deleted
				// only if they pass the exclude masks.
				if (names.Contains(entry.Name) || (entry is FileInfo && !Passes(entry.Name, plan.Excludes)))
					continue;
				Log(writer, "Deleting " + entry.FullName);
				try
				{
					if (entry is DirectoryInfo dir)
						dir.Delete(true);
					else
						entry.Delete();
					result.FilesDeleted++;
				}
				catch (Exception ex)
				{
					Warn(log, QuickSyncWarningType.CannotUpdateLocalFile, entry.FullName, ex);
				}
			}
		}

		static void ReceiveFile(SshConnectionWorker connection, string remotePath, string localPath)
		{
			using (var file = File.Create(localPath))
			using (var channel = connection.StartCommand("cat " + Quote(remotePath)))
			{
				channel.DataReceived += (sender, data, offset, count, stream) =>
				{
					// Only stream 0 (standard output) is file data; other streams are ignored.
					if (stream == 0)
						file.Write(data, offset, count);
				};
				channel.WaitForExit();
				if (channel.ExitCode != 0)
					throw new Exception("Cannot read " + remotePath);
			}
		}
	}
}
