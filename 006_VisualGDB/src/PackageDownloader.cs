using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using BSPEngine;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

/// <summary>
/// Downloads packages and unpacks them into their directories.
/// </summary>
public static partial class PackageDownloader
{
	public enum DownloadKind
	{
		/// <summary>
		/// The archive kind is told from the downloaded file: a zip, or a tar (plain, gzip or bzip2).
		/// </summary>
		Detect,
		/// <summary>
		/// The file is not unpacked: it is copied into the target directory, or, with no target
		/// directory, started as an installer.
		/// </summary>
		None,
		ZIP,
	}

	public enum AuxiliaryPackageType
	{
		python27,
		python3,
		IntelHAXM,
		cmake,
		qemu,
		/// <summary>The Arduino command-line builder that Arduino projects are built with.</summary>
		arduino,
	}

	/// <summary>
	/// One package to download and install.
	/// </summary>
	public class DownloadEntry
	{
		/// <summary>
		/// Tried in order until one downloads.
		/// </summary>
		public URLWithParameters[] DownloadURLs;
		public string FriendlyName;
		public string TargetDirectory;
		/// <summary>
		/// This many leading directories of every archive path are dropped, so "pkg-1.0/bin/x"
		/// goes to "bin/x" with 1.
		/// </summary>
		public int SkipTopDirectories;
		public DownloadKind PackageType;
		/// <summary>
		/// The target directory is deleted before the package is unpacked into it.
		/// </summary>
		public bool RecreateDirectory;
		/// <summary>
		/// A failure of this entry is only logged, even when the caller asked for errors to be
		/// thrown.
		/// </summary>
		public bool SilentMode;
		/// <summary>
		/// The entry is unpacked only when every download of its batch has succeeded, so packages
		/// that make up one directory are installed together or not at all.
		/// </summary>
		public bool UnpackIfDownloadSucceedes;
		/// <summary>
		/// 0 and null skip the checks. A wrong size or hash fails the entry, or, with
		/// BestEffortContentCheck, is only logged.
		/// </summary>
		public long ExpectedSize;
		public string ExpectedHash;
		public bool BestEffortContentCheck;
		public DownloadablePackage OriginalPackage;

		public override string ToString() => FriendlyName ?? DownloadURLs?.FirstOrDefault()?.URL;
	}

	/// <summary>
	/// Thrown when some packages of a batch could not be installed.
	/// </summary>
	public class InstallationException : Exception
	{
		public readonly int InstalledCount;
		public readonly List<Exception> Errors;

		public InstallationException(int installedCount, List<Exception> errors)
			: base(string.Join(Environment.NewLine, errors.Select(e => e.Message)), errors.FirstOrDefault())
		{
			InstalledCount = installedCount;
			Errors = errors;
		}
	}

	/// <summary>
	/// Deletes a directory with everything in it, read-only files included.
	/// </summary>
	public static void DeleteDirectory(string path)
	{
		if (!Directory.Exists(path))
			return;
		foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
			File.SetAttributes(file, FileAttributes.Normal);
		Directory.Delete(path, true);
	}

	/// <summary>
	/// Downloads and installs each entry and returns those that were installed. A failed entry is
	/// logged and skipped; with throwOnError, the failures of non-silent entries are thrown
	/// together at the end.
	/// </summary>
	public static List<DownloadEntry> InstallPackages(List<DownloadEntry> entries, bool throwOnError)
	{
		var installed = new List<DownloadEntry>();
		var errors = new List<Exception>();
		var held = new List<KeyValuePair<DownloadEntry, string>>();
		bool allDownloaded = true;

		void Fail(DownloadEntry entry, Exception ex)
		{
			Logger.ErrorLog.Log(ex, "Failed to install " + entry);
			if (!entry.SilentMode)
				errors.Add(new Exception(entry + ": " + ex.Message, ex));
		}

		void Install(DownloadEntry entry, string file)
		{
			try
			{
				Unpack(entry, file);
				installed.Add(entry);
			}
			catch (Exception ex)
			{
				Fail(entry, ex);
			}
			finally
			{
				File.Delete(file);
			}
		}

		foreach (var entry in entries)
		{
			string file;
			try
			{
				file = Download(entry);
			}
			catch (Exception ex)
			{
				allDownloaded = false;
				Fail(entry, ex);
				continue;
			}
			if (entry.UnpackIfDownloadSucceedes)
				held.Add(new KeyValuePair<DownloadEntry, string>(entry, file));
			else
				Install(entry, file);
		}

		foreach (var pair in held)
		{
			if (allDownloaded)
				Install(pair.Key, pair.Value);
			else
			{
				File.Delete(pair.Value);
				Fail(pair.Key, new Exception("Not installed because another package of the same set failed to download"));
			}
		}

		if (throwOnError && errors.Count > 0)
			throw new InstallationException(installed.Count, errors);
		return installed;
	}

	/// <summary>
	/// Downloads the entry to a temporary file from the first of its URLs that works and checks
	/// its size and hash.
	/// </summary>
	static string Download(DownloadEntry entry)
	{
		if (entry.DownloadURLs == null || entry.DownloadURLs.Length == 0)
			throw new Exception("No download location given");
		string file = Path.GetTempFileName();
		Exception lastError = null;
		foreach (var url in entry.DownloadURLs)
		{
			try
			{
				using (var client = new WebClient())
					client.DownloadFile(url.URL, file);
				lastError = null;
				break;
			}
			catch (Exception ex)
			{
				lastError = ex;
			}
		}

		try
		{
			if (lastError != null)
				throw lastError;
			CheckContent(entry, file);
			return file;
		}
		catch
		{
			File.Delete(file);
			throw;
		}
	}

	static void CheckContent(DownloadEntry entry, string file)
	{
		string problem = null;
		long size = new FileInfo(file).Length;
		if (entry.ExpectedSize > 0 && size != entry.ExpectedSize)
			problem = $"size is {size} bytes instead of {entry.ExpectedSize}";
		else if (!string.IsNullOrEmpty(entry.ExpectedHash))
		{
			string hash = ComputeHash(file, entry.ExpectedHash.Length);
			if (!string.Equals(hash, entry.ExpectedHash, StringComparison.OrdinalIgnoreCase))
				problem = $"hash is {hash} instead of {entry.ExpectedHash}";
		}

		if (problem == null)
			return;
		if (!entry.BestEffortContentCheck)
			throw new Exception("The downloaded file is damaged: its " + problem);
		Logger.Warning.Log($"Downloaded {entry}: its {problem}");
	}

	/// <summary>
	/// The hash kind is told by the length of the expected hex string.
	/// </summary>
	static string ComputeHash(string file, int hexLength)
	{
		HashAlgorithm algorithm;
		switch (hexLength)
		{
			case 32: algorithm = MD5.Create(); break;
			case 40: algorithm = SHA1.Create(); break;
			case 64: algorithm = SHA256.Create(); break;
			default: throw new Exception("Unknown kind of hash: " + hexLength + " digits");
		}
		using (algorithm)
		using (var stream = File.OpenRead(file))
			return string.Concat(algorithm.ComputeHash(stream).Select(b => b.ToString("x2")));
	}

	static void Unpack(DownloadEntry entry, string file)
	{
		var kind = entry.PackageType;
		if (kind == DownloadKind.None)
		{
			if (entry.TargetDirectory == null)
				RunInstaller(entry, file);
			else
			{
				Directory.CreateDirectory(entry.TargetDirectory);
				string name = Path.GetFileName(new Uri(entry.DownloadURLs[0].URL).LocalPath);
				File.Copy(file, Path.Combine(entry.TargetDirectory, name), true);
			}
			return;
		}

		if (entry.TargetDirectory == null)
			throw new Exception("No directory to unpack into");
		if (entry.RecreateDirectory)
			DeleteDirectory(entry.TargetDirectory);
		Directory.CreateDirectory(entry.TargetDirectory);

		if (kind == DownloadKind.ZIP || IsZip(file))
			UnpackZip(file, entry.TargetDirectory, entry.SkipTopDirectories);
		else
			UnpackTar(file, entry.TargetDirectory, entry.SkipTopDirectories);
	}

	static void RunInstaller(DownloadEntry entry, string file)
	{
		string exe = Path.ChangeExtension(file, ".exe");
		File.Copy(file, exe, true);
		try
		{
			using (var process = Process.Start(exe))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new Exception($"The installer of {entry} exited with code {process.ExitCode}");
			}
		}
		finally
		{
			File.Delete(exe);
		}
	}

	static bool IsZip(string file)
	{
		var header = new byte[4];
		using (var stream = File.OpenRead(file))
			return stream.Read(header, 0, 4) == 4 && header[0] == 'P' && header[1] == 'K' && header[2] == 3 && header[3] == 4;
	}

	/// <summary>
	/// Returns where an archive path goes, or null when it lies within the skipped directories.
	/// </summary>
	static string MapPath(string archivePath, string targetDirectory, int skipTopDirectories)
	{
		var parts = archivePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Where(p => p != ".").ToArray();
		if (parts.Length <= skipTopDirectories)
			return null;
		return Path.Combine(new[] { targetDirectory }.Concat(parts.Skip(skipTopDirectories)).ToArray());
	}

	static void UnpackZip(string file, string targetDirectory, int skipTopDirectories)
	{
		using (var archive = ZipFile.OpenRead(file))
			foreach (var item in archive.Entries)
			{
				string path = MapPath(item.FullName, targetDirectory, skipTopDirectories);
				if (path == null)
					continue;
				if (item.FullName.EndsWith("/") || item.FullName.EndsWith("\\"))
					Directory.CreateDirectory(path);
				else
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					item.ExtractToFile(path, true);
				}
			}
	}

	static void UnpackTar(string file, string targetDirectory, int skipTopDirectories)
	{
		using (var stream = OpenTarStream(file))
		using (var tar = new TarInputStream(stream, null))
		{
			TarEntry item;
			while ((item = tar.GetNextEntry()) != null)
			{
				string path = MapPath(item.Name, targetDirectory, skipTopDirectories);
				if (path == null)
					continue;
				if (item.IsDirectory)
					Directory.CreateDirectory(path);
				else if (item.TarHeader.TypeFlag == TarHeader.LF_NORMAL || item.TarHeader.TypeFlag == TarHeader.LF_OLDNORM)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					using (var output = File.Create(path))
						tar.CopyEntryContents(output);
				}
			}
		}
	}

	static Stream OpenTarStream(string file)
	{
		var stream = File.OpenRead(file);
		int b1 = stream.ReadByte(), b2 = stream.ReadByte(), b3 = stream.ReadByte();
		stream.Position = 0;
		if (b1 == 0x1F && b2 == 0x8B)
			return new GZipInputStream(stream);
		if (b1 == 'B' && b2 == 'Z' && b3 == 'h')
			return new BZip2InputStream(stream);
		return stream;
	}
}
