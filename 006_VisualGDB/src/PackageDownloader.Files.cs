using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BSPEngine;
using ICSharpCode.SharpZipLib.Tar;

public static partial class PackageDownloader
{
	/// <summary>
	/// Turns the path of an archive entry (relative, as the archive names it) into the path it is
	/// written to under the target directory; a null or empty destination skips the entry.
	/// </summary>
	public delegate void PathStripCallback(string source, ref string destination);

	/// <summary>
	/// Downloads a file to a temporary file (or to targetFile) from the first of the URLs that
	/// works, checks its size and hash when given, and returns its path. The task gets the
	/// progress lines and stops the download when aborted. threadCount is how many connections
	/// the IDE settings allow; one connection is used per URL here.
	/// </summary>
	public static string DownloadFile(URLWithParameters[] urls, long expectedSize, string expectedHash, int threadCount, IBuildTask task, string targetFile, string friendlyName)
	{
		var entry = new DownloadEntry { DownloadURLs = urls, ExpectedSize = expectedSize, ExpectedHash = expectedHash, FriendlyName = friendlyName };
		task?.AppendLogLine("Downloading " + entry + "...");
		string file = Download(entry);
		if (task != null && task.IsAborted)
		{
			File.Delete(file);
			throw new OperationCanceledException();
		}
		if (targetFile == null)
			return file;
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFile)));
		File.Copy(file, targetFile, true);
		File.Delete(file);
		return targetFile;
	}

	/// <summary>A download that may come from any of several mirrors (see DownloadFile).</summary>
	public static string DownloadFileList(URLWithParameters[] urls, long expectedSize, string expectedHash, int threadCount, IBuildTask task, string targetFile, string friendlyName)
		=> DownloadFile(urls, expectedSize, expectedHash, threadCount, task, targetFile, friendlyName);

	/// <summary>
	/// Unpacks a ZIP or (compressed) TAR archive into targetDirectory. Each entry's path goes
	/// through pathCallback (when given) first; entries it maps to nothing, and entries that
	/// includeFile rejects, are skipped. Existing files are replaced only with overwrite. Returns
	/// the number of files written; stops when the task is aborted.
	/// </summary>
	public static int ExtractArchive(string archive, string targetDirectory, bool overwrite, PathStripCallback pathCallback, IBuildTask task, Predicate<string> includeFile)
	{
		int written = 0;
		string Map(string name)
		{
			string destination = name.Replace('\\', '/');
			pathCallback?.Invoke(name, ref destination);
			if (string.IsNullOrEmpty(destination) || (includeFile != null && !includeFile(destination)))
				return null;
			var parts = destination.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Where(p => p != ".").ToArray();
			if (parts.Length == 0 || parts.Contains(".."))
				return null;
			return Path.Combine(new[] { targetDirectory }.Concat(parts).ToArray());
		}

		void CheckAbort()
		{
			if (task != null && task.IsAborted)
				throw new OperationCanceledException();
		}

		Directory.CreateDirectory(targetDirectory);
		if (IsZip(archive))
		{
			using (var zip = ZipFile.OpenRead(archive))
				foreach (var item in zip.Entries)
				{
					CheckAbort();
					bool isDirectory = item.FullName.EndsWith("/") || item.FullName.EndsWith("\\");
					string path = Map(item.FullName);
					if (path == null)
						continue;
					if (isDirectory)
						Directory.CreateDirectory(path);
					else if (overwrite || !File.Exists(path))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						item.ExtractToFile(path, true);
						written++;
					}
				}
		}
		else
		{
			using (var stream = OpenTarStream(archive))
			using (var tar = new TarInputStream(stream, null))
			{
				TarEntry item;
				while ((item = tar.GetNextEntry()) != null)
				{
					CheckAbort();
					string path = Map(item.Name);
					if (path == null)
						continue;
					if (item.IsDirectory)
						Directory.CreateDirectory(path);
					else if ((item.TarHeader.TypeFlag == TarHeader.LF_NORMAL || item.TarHeader.TypeFlag == TarHeader.LF_OLDNORM) && (overwrite || !File.Exists(path)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						using (var output = File.Create(path))
							tar.CopyEntryContents(output);
						written++;
					}
				}
			}
		}
		task?.AppendLogLine($"Unpacked {written} files to {targetDirectory}");
		return written;
	}

	/// <summary>
	/// The error handler of download operations: a batch that installed some of its packages, or
	/// a failed download, is reported with the list of failures and counts as handled; other
	/// errors are left to the caller's handling.
	/// </summary>
	public static void OnDownloadError(Exception exception, ref bool handled)
	{
		if (exception is InstallationException installation)
		{
			var details = installation.Errors.Select(e => e.Message).ToList();
			MessageDialogs.ShowErrorWithDetails($"{installation.Errors.Count} package(s) failed to install ({installation.InstalledCount} installed).", details);
			handled = true;
		}
		else if (exception is System.Net.WebException web)
		{
			MessageDialogs.ShowError("Download failed: {0}\r\nPlease check your network connection and proxy settings.", web.Message);
			handled = true;
		}
	}
}
