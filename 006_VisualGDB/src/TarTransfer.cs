using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Tar;
using MeldeTia;

/// <summary>
/// Extracts a tar stream into a local directory, reporting progress per file and remembering the
/// entries it could not write so that they can be requested again.
/// </summary>
public class TarTransfer
{
	public delegate void OutputHandler(bool skipped, string path, long fileSize, long bytesDone, int fileIndex, long offset);

	/// <summary>
	/// Asked before a file is written over one that exists; setting skip keeps the existing file.
	/// </summary>
	public delegate void FileSkipHandler(string path, ref bool skip);

	readonly Stream m_Stream;
	readonly string m_TargetDir;
	readonly Regex[] m_ExcludeRegexes;
	readonly List<string> m_FailedEntries = new List<string>();
	int m_Files, m_Directories, m_Symlinks;
	long m_Bytes;

	public bool ContinueOnErrors;
	public OutputHandler ProgressCallback;
	public event FileSkipHandler FileSkipRequested;
	public event DualArgumentHandler<object, string> MessageLogged;

	/// <param name="excludeRegexes">Entries whose archive name matches one of these are skipped. May be null.</param>
	public TarTransfer(Stream stream, string targetDir, Regex[] excludeRegexes)
	{
		m_Stream = stream;
		m_TargetDir = targetDir;
		m_ExcludeRegexes = excludeRegexes;
	}

	/// <summary>
	/// Reads the whole archive. With restoreTimestamps the files get the modification times stored
	/// in the archive; with skipExisting a file whose local copy has the same size and time is not
	/// written again and is reported as skipped.
	/// </summary>
	public void Extract(bool restoreTimestamps, bool skipExisting)
	{
		byte[] buffer = new byte[65536];
		int fileIndex = 0;
		using (TarInputStream tar = new TarInputStream(m_Stream, Encoding.UTF8) { IsStreamOwner = false })
		{
			TarEntry entry;
			while ((entry = tar.GetNextEntry()) != null)
			{
				string name = entry.Name.TrimStart('/');
				if (name.StartsWith("./"))
					name = name.Substring(2);
				string relativeName = name.TrimEnd('/');
				if (relativeName == "" || relativeName == ".")
					continue;
				string localPath = Path.Combine(m_TargetDir, relativeName.Replace('/', Path.DirectorySeparatorChar));
				byte type = entry.TarHeader.TypeFlag;
				try
				{
					if (entry.IsDirectory)
					{
						Directory.CreateDirectory(localPath);
						m_Directories++;
						continue;
					}
					if (type == TarHeader.LF_SYMLINK)
					{
						// Links are counted but not created: the local side may not support them.
						m_Symlinks++;
						continue;
					}
					if (type != TarHeader.LF_NORMAL && type != TarHeader.LF_OLDNORM && type != TarHeader.LF_CONTIG && type != TarHeader.LF_LINK)
						continue;

					fileIndex++;
					bool skip = IsExcluded(relativeName);
					if (!skip && skipExisting && File.Exists(localPath))
					{
						FileInfo existing = new FileInfo(localPath);
						skip = existing.Length == entry.Size && existing.LastWriteTimeUtc == DateTime.SpecifyKind(entry.ModTime, DateTimeKind.Utc);
					}
					if (!skip && FileSkipRequested != null)
						FileSkipRequested(relativeName, ref skip);
					if (skip)
					{
						ProgressCallback?.Invoke(true, relativeName, entry.Size, m_Bytes, fileIndex, 0);
						continue;
					}

					Directory.CreateDirectory(Path.GetDirectoryName(localPath));
					if (type == TarHeader.LF_LINK)
					{
						// A hard link points at a file extracted earlier from the same archive.
						File.Copy(Path.Combine(m_TargetDir, entry.TarHeader.LinkName.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)), localPath, true);
					}
					else
					{
						if (File.Exists(localPath))
							File.SetAttributes(localPath, FileAttributes.Normal);
						using (FileStream fs = File.Create(localPath))
						{
							long offset = 0;
							int done;
							while ((done = tar.Read(buffer, 0, buffer.Length)) > 0)
							{
								fs.Write(buffer, 0, done);
								offset += done;
								ProgressCallback?.Invoke(false, relativeName, entry.Size, m_Bytes, fileIndex, offset);
							}
						}
						m_Bytes += entry.Size;
					}
					if (restoreTimestamps)
						File.SetLastWriteTimeUtc(localPath, DateTime.SpecifyKind(entry.ModTime, DateTimeKind.Utc));
					m_Files++;
				}
				catch (Exception ex) when (ContinueOnErrors && !(ex is OperationCanceledException))
				{
					m_FailedEntries.Add(relativeName);
					MessageLogged?.Invoke(this, string.Format("Cannot extract {0}: {1}", relativeName, ex.Message));
				}
			}
		}
	}

	bool IsExcluded(string relativeName)
	{
		if (m_ExcludeRegexes != null)
			foreach (Regex rg in m_ExcludeRegexes)
				if (rg.IsMatch(relativeName) || rg.IsMatch(Path.GetFileName(relativeName)))
					return true;
		return false;
	}

	/// <summary>
	/// Returns the archive names of the entries that could not be extracted, relative to
	/// remotePath, so that a new archive of just those entries can be requested from there.
	/// </summary>
	public void GetRemainingFiles(out List<string> remainingFiles, string remotePath)
	{
		string prefix = (remotePath ?? "").Trim('/') + "/";
		remainingFiles = new List<string>();
		foreach (string name in m_FailedEntries)
			remainingFiles.Add(prefix != "/" && name.StartsWith(prefix) ? name.Substring(prefix.Length) : name);
	}

	/// <summary>
	/// Adds the counts of this extraction to statistics. Does nothing when statistics is null.
	/// </summary>
	public void FillStatistics(DirectoryStatistics statistics)
	{
		if (statistics == null)
			return;
		statistics.TotalFiles += m_Files;
		statistics.TotalDirectories += m_Directories;
		statistics.TotalSymlinks += m_Symlinks;
		statistics.TotalBytes += m_Bytes;
	}

	/// <summary>
	/// Deletes a directory tree, clearing read-only attributes that would make Directory.Delete fail.
	/// </summary>
	public static void ForcedDeleteDirectory(string dir)
	{
		if (!Directory.Exists(dir))
			return;
		foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
			File.SetAttributes(file, FileAttributes.Normal);
		foreach (string sub in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
			File.SetAttributes(sub, FileAttributes.Directory);
		Directory.Delete(dir, true);
	}
}
