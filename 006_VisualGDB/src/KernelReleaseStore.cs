using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using ZalmeZa.Commands;

/// <summary>
/// The kernel releases (symbols, sources and modules of a kernel version) cached for one machine.
/// They live in that machine's kernel cache directory (chosen per machine in the kernel symbol
/// location window): one directory per release, holding KernelRelease.xml, the summary written
/// while it was imported, and the kernel pack when releases are packed. A release is imported
/// through a KernelReleaseTransaction into a temporary directory that becomes the release's own
/// directory when it is committed; a directory left without KernelRelease.xml is an abandoned
/// import that can be repaired from its summary or deleted.
/// </summary>
public class KernelReleaseStore : IDisposable
{
	/// <summary>Marks a release directory whose import has not been committed yet.</summary>
	public const string ImportMarkerFileName = ".import-in-progress";
	public const string ReleaseProjectFileName = "KernelRelease.vkrnlrelease";
	const string TemporaryDirectoryPrefix = "import-";

	readonly TargetController _Target;
	readonly bool _OwnsTarget;
	readonly RemoteHostSettings _Host;
	readonly StoreFiles _Files;
	List<LinuxKernelReleaseReference> _References;

	/// <summary>The store of the machine that <paramref name="target"/> is connected to (null: this computer).</summary>
	public KernelReleaseStore(TargetController target)
	{
		_Target = target;
		_Host = target?.RemoteSettings;
		_Files = new StoreFiles(IsLocalTarget(target) ? null : target);
		CacheDirectory = GetKernelCacheDirectory(HostNameOf(_Host));
	}

	/// <summary>The store of the machine <paramref name="host"/> (null or invalid: this computer); a connection is opened when needed.</summary>
	public KernelReleaseStore(RemoteHostSettings host)
	{
		if (RemoteHostSettings.IsValid(host))
		{
			_Host = host;
			_Target = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null);
			_OwnsTarget = true;
		}
		_Files = new StoreFiles(IsLocalTarget(_Target) ? null : _Target);
		CacheDirectory = GetKernelCacheDirectory(HostNameOf(_Host));
	}

	static bool IsLocalTarget(TargetController target) => target == null || target.IsLocal;

	static string HostNameOf(RemoteHostSettings host)
	{
		string name;
		return RemoteHostSettings.ExtractHostName(host, out name) ? name : null;
	}

	/// <summary>The kernel cache directory of the machine; null when none was chosen yet.</summary>
	public readonly string CacheDirectory;

	public bool IsLocal => _Files.IsLocal;

	/// <summary>The connection to the machine the releases are on; null for this computer.</summary>
	public TargetController Target => _Target;

	/// <summary>
	/// The SSH session of the machine the releases are on, for transferring files to it directly;
	/// null for this computer or a machine reached without SSH.
	/// </summary>
	public RemoteFileSystem OpenSftpSession() => (_Target?.Backend as IHostConnectionInfo)?.HostName;

	/// <summary>
	/// True when releases are kept packed (one kernel pack per release): only for releases cached
	/// on this computer, and when the kernel settings ask for it.
	/// </summary>
	public bool UsePackedFiles => IsLocal && HostHelpers.AppServices.AppSettings.Kernel.PackKernelReleases;
	public bool UsesPackedReleases => UsePackedFiles;
	/// <summary>Debug sessions take the release's sources from its pack (ConnectionInfo.Port).</summary>
	public bool UpdateIntelliSenseSettings => UsePackedFiles;
	/// <summary>The kernel symbols of a release are read from its pack, not from the kernel binary.</summary>
	public bool ScanKernelSymbols => UsePackedFiles;

	/// <summary>The files of the machine the releases are on, where releases are imported.</summary>
	public StoreFiles TempStorage => _Files;

	/// <summary>The files of the machine the release sources are on (where IntelliSense headers are written).</summary>
	public StoreFiles KernelJalsaVioHeaders => _Files;

	string RequireCacheDirectory()
	{
		if (string.IsNullOrEmpty(CacheDirectory))
			throw new Exception("No kernel cache directory is set for " + (HostNameOf(_Host) ?? "this computer"));
		return CacheDirectory;
	}

	#region Listing and opening releases

	/// <summary>The releases registered in the store (directories with a release description).</summary>
	public LinuxKernelReleaseReference[] ListReleases() => GetReleaseReferences().ToArray();

	public IEnumerable<LinuxKernelReleaseReference> GetReleaseReferences()
	{
		if (_References == null)
			_References = LoadReferences();
		return _References;
	}

	/// <summary>Forgets the list of releases, so that releases installed since are seen.</summary>
	public void ReloadReleaseImages()
	{
		_References = null;
	}

	List<LinuxKernelReleaseReference> LoadReferences()
	{
		var result = new List<LinuxKernelReleaseReference>();
		if (string.IsNullOrEmpty(CacheDirectory) || !_Files.DirectoryExists(CacheDirectory))
			return result;

		foreach (var name in _Files.ListDirectories(CacheDirectory))
		{
			string dir = _Files.ConcatPathComponents(CacheDirectory, name);
			try
			{
				if (!_Files.FileExists(_Files.ConcatPathComponents(dir, KernelRelease.XMLFileName)))
					continue;
				KernelRelease release = ReadReleaseInfo(dir);
				result.Add(new LinuxKernelReleaseReference
				{
					Version = release.Version,
					RelativePath = name,
					FullPath = dir,
					Distro = release.Distribution,
					RelatedEmbeddedDistroID = release.RelatedEmbeddedDistroID,
					TotalSize = release.TotalSize,
				});
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex, "failed to read the kernel release in " + dir);
			}
		}
		return result;
	}

	/// <summary>Reads the description of the release in <paramref name="releaseDirectory"/>, with its paths made full.</summary>
	public KernelRelease ReadReleaseInfo(string releaseDirectory)
	{
		string text = _Files.ReadAllText(_Files.ConcatPathComponents(releaseDirectory, KernelRelease.XMLFileName))
			?? throw new Exception("Missing " + KernelRelease.XMLFileName + " in " + releaseDirectory);
		return XmlTools.LoadObjectFromString<KernelRelease>(text).AttachDirectoryAndExpandPaths(_Files, releaseDirectory);
	}

	/// <summary>
	/// The release of <paramref name="version"/>; null when the store has none. With
	/// <paramref name="matchReleaseOnly"/> a release of the same kernel release string is taken
	/// even when its build stamp (uname -v) differs, an exact match being preferred.
	/// </summary>
	public KernelRelease FindRelease(KernelVersion version, bool matchReleaseOnly)
	{
		if (version.Release == null)
			return null;

		var candidates = GetReleaseReferences().Where(r => r.Version.Release == version.Release).ToList();
		var exact = candidates.FirstOrDefault(r => r.Version.Version == version.Version);
		var match = exact ?? (matchReleaseOnly || version.Version == null ? candidates.FirstOrDefault() : null);
		if (match == null)
			return null;
		return ReadReleaseInfo(match.FullPath);
	}

	public KernelRelease GetFullSettings(KernelVersion version, bool matchReleaseOnly) => FindRelease(version, matchReleaseOnly);

	public KernelRelease GetReleaseForVersion(KernelVersion version, bool matchReleaseOnly) => FindRelease(version, matchReleaseOnly);

	public KernelRelease OpenInstalledRelease(KernelVersion version, bool matchReleaseOnly) => FindRelease(version, matchReleaseOnly);

	/// <summary>The IntelliSense flags file written for the release's sources; null when it was not written yet.</summary>
	public string GetCustomizedHeaders(KernelRelease release)
	{
		if (string.IsNullOrEmpty(release?.LocalSourceDirectory))
			return null;
		string path = _Files.ConcatPathComponents(release.LocalSourceDirectory, "KernelJalsaVio.txt");
		return _Files.FileExists(path) ? path : null;
	}

	/// <summary>Scans the release's sources for IntelliSense (see IndexSources).</summary>
	public JalsaVioIndex.ScanResult PrepareIntelliSense(KernelRelease release, IBuildTask task)
	{
		if (string.IsNullOrEmpty(release?.LocalSourceDirectory))
			throw new Exception("The kernel release has no source directory");
		return IndexSources(release.ELFPlatformID, task, new ScanOptions(_Files, release.LocalSourceDirectory));
	}

	#endregion

	#region Importing, repairing and deleting

	/// <summary>An import of a new release into a temporary directory of the store.</summary>
	public KernelReleaseTransaction BeginRelease()
	{
		string cache = RequireCacheDirectory();
		string dir = _Files.ConcatPathComponents(cache, TemporaryDirectoryPrefix + Guid.NewGuid().ToString("N"));
		_Files.CreateDirectory(dir);
		return new KernelReleaseTransaction(this, dir);
	}

	/// <summary>An import continued in the directory of an abandoned one (to register it from its summary).</summary>
	public KernelReleaseTransaction AcquireReleaseDirectory(AbandonedDirectory directory)
	{
		if (directory?.FullPath == null)
			throw new ArgumentException("The release directory is unknown");
		if (!_Files.DirectoryExists(directory.FullPath))
			throw new DirectoryNotFoundException(directory.FullPath);
		return new KernelReleaseTransaction(this, directory.FullPath);
	}

	/// <summary>
	/// The directories of the cache that hold no release description: imports that were aborted
	/// (they still hold their marker or summary), incomplete and empty directories.
	/// </summary>
	public List<AbandonedDirectory> ListAbandonedReleaseDirs()
	{
		var result = new List<AbandonedDirectory>();
		if (string.IsNullOrEmpty(CacheDirectory) || !_Files.DirectoryExists(CacheDirectory))
			return result;

		foreach (var name in _Files.ListDirectories(CacheDirectory))
		{
			string dir = _Files.ConcatPathComponents(CacheDirectory, name);
			if (_Files.FileExists(_Files.ConcatPathComponents(dir, KernelRelease.XMLFileName)))
				continue;
			bool hasSummary = _Files.FileExists(_Files.ConcatPathComponents(dir, LinuxKernelSummary.FileName));
			result.Add(new AbandonedDirectory
			{
				Directory = name,
				FullPath = dir,
				IsEmpty = _Files.IsDirectoryEmpty(dir),
				ImportWasAborted = hasSummary || _Files.FileExists(_Files.ConcatPathComponents(dir, ImportMarkerFileName)),
				CanRepair = hasSummary,
			});
		}
		return result;
	}

	/// <summary>The summary an aborted import left in its directory; null when it left none.</summary>
	public LinuxKernelSummary GenerateKernelVersionsFromDestinationDir(AbandonedDirectory directory)
	{
		if (directory?.FullPath == null)
			return null;
		string text = _Files.ReadAllText(_Files.ConcatPathComponents(directory.FullPath, LinuxKernelSummary.FileName));
		return text == null ? null : XmlTools.LoadObjectFromString<LinuxKernelSummary>(text);
	}

	public void DeleteRelease(LinuxKernelReleaseReference release)
	{
		if (release?.FullPath == null)
			throw new ArgumentException("The release directory is unknown");
		_Files.DeleteDirectory(release.FullPath);
		_References?.RemoveAll(r => r.FullPath == release.FullPath);
	}

	public void DeleteRemoteDirectory(AbandonedDirectory directory)
	{
		if (directory?.FullPath == null)
			throw new ArgumentException("The directory is unknown");
		_Files.DeleteDirectory(directory.FullPath);
	}

	/// <summary>
	/// Writes the release project (the Solution Explorer view of a release) next to the release
	/// and returns its path. The project is written into the release directory when the store is
	/// on this computer, and into <paramref name="localSourceDirectory"/> otherwise.
	/// </summary>
	public string RegenerateReleaseProject(KernelRelease release, string localSourceDirectory, RemoteHostSettings sourceMachine)
	{
		string dir = IsLocal && !string.IsNullOrEmpty(release.Directory) ? release.Directory : localSourceDirectory;
		if (string.IsNullOrEmpty(dir))
			throw new Exception("Cannot determine where to create the kernel release project");
		Directory.CreateDirectory(dir);
		string path = Path.Combine(dir, ReleaseProjectFileName);
		KernelReleaseProject project = File.Exists(path) ? XmlTools.LoadObject<KernelReleaseProject>(path) : new KernelReleaseProject { GUID = Guid.NewGuid() };
		project.KernelVersion = release.Version;
		project.SourceMachine = sourceMachine ?? release.OriginalSourceMachine;
		project.BuildMachine = _Host;
		if (project.GUID == Guid.Empty)
			project.GUID = Guid.NewGuid();
		XmlTools.SaveObject(project, path);
		return path;
	}

	#endregion

	#region Detecting kernel properties

	static readonly Regex BannerRegex = new Regex(@"Linux version (\S+) \((.*)\) (#[^\r\n\x00]*)");

	/// <summary>
	/// Reads what a kernel build is: its release and build stamp (from the "Linux version" banner
	/// in the kernel image, decompressing a compressed image), its ELF machine (from the image or,
	/// for a non-ELF image, from a module), its modules (the .ko files under
	/// <paramref name="moduleDirectory"/>, relative to it) and the time the image was built.
	/// </summary>
	public DetectableKernelProperties DetectProperties(string kernelBinary, string moduleDirectory, string gdbPath, string sourceDirectory)
	{
		var result = new DetectableKernelProperties { RemoteSourceDirectory = sourceDirectory };
		if (kernelBinary != null && _Files.FileExists(kernelBinary))
		{
			byte[] image = _Files.ReadAllBytes(kernelBinary);
			result.ELFPlatformID = GetElfMachine(image);
			KernelVersion version;
			if (TryReadBanner(image, out version))
				result.Version = version;
			DateTime built = _Files.GetLastWriteTime(kernelBinary);
			result.KernelFileTimestamp = built == DateTime.MinValue ? 0 : built.ToFileTime();
		}

		if (moduleDirectory != null && _Files.DirectoryExists(moduleDirectory))
		{
			foreach (var module in _Files.FindFiles(moduleDirectory, ".ko"))
			{
				result.IndexedModulesRelativeToKernel.Add(new InTreeKernelModule { PathRelativeToKernel = _Files.GetRelativePath(moduleDirectory, module).Replace('\\', '/') });
				if (result.ELFPlatformID == 0)
				{
					try
					{
						result.ELFPlatformID = GetElfMachine(_Files.ReadAllBytes(module));
					}
					catch (Exception ex)
					{
						Logger.Instance.LogException(ex, "failed to read " + module);
					}
				}
			}
			result.IndexedModulesRelativeToKernel.Sort(InTreeKernelModule.Compare);
		}
		return result;
	}

	/// <summary>
	/// Detects the properties of a kernel that was built outside the store (see
	/// DetectProperties), with modules indexed from <paramref name="indexedSourceDirectory"/>
	/// (null: none).
	/// </summary>
	public DetectableKernelProperties FindMatchingRelease(string kernelBinary, string indexedSourceDirectory, string localSourceDirectory, string gdbPath)
	{
		var props = DetectProperties(kernelBinary, indexedSourceDirectory, gdbPath, localSourceDirectory);
		return props.Version.IsValid || props.ELFPlatformID != 0 ? props : null;
	}

	/// <summary>The e_machine of an ELF image; 0 when the data is not ELF.</summary>
	static ushort GetElfMachine(byte[] data)
	{
		if (data == null || data.Length < 20 || data[0] != 0x7F || data[1] != (byte)'E' || data[2] != (byte)'L' || data[3] != (byte)'F')
			return 0;
		bool bigEndian = data[5] == 2;
		return bigEndian ? (ushort)((data[18] << 8) | data[19]) : (ushort)(data[18] | (data[19] << 8));
	}

	static bool TryReadBanner(byte[] image, out KernelVersion version)
	{
		if (TryParseBanner(image, out version))
			return true;

		// A compressed image (vmlinuz/bzImage) holds the kernel as a gzip stream: the banner is in
		// the first stream that decompresses.
		for (int i = 0; i + 3 < image.Length; i++)
		{
			if (image[i] != 0x1F || image[i + 1] != 0x8B || image[i + 2] != 0x08)
				continue;
			try
			{
				using (var gz = new GZipStream(new MemoryStream(image, i, image.Length - i, false), CompressionMode.Decompress))
				using (var output = new MemoryStream())
				{
					gz.CopyTo(output);
					if (TryParseBanner(output.ToArray(), out version))
						return true;
				}
			}
			catch (InvalidDataException)
			{
			}
		}
		version = default(KernelVersion);
		return false;
	}

	static bool TryParseBanner(byte[] data, out KernelVersion version)
	{
		version = default(KernelVersion);
		byte[] marker = Encoding.ASCII.GetBytes("Linux version ");
		for (int start = IndexOf(data, marker, 0); start >= 0; start = IndexOf(data, marker, start + 1))
		{
			int end = start;
			while (end < data.Length && data[end] != 0 && data[end] != (byte)'\n' && end - start < 1024)
				end++;
			var m = BannerRegex.Match(Encoding.ASCII.GetString(data, start, end - start));
			if (m.Success)
			{
				version = new KernelVersion { Release = m.Groups[1].Value, Version = m.Groups[3].Value.Trim() };
				return true;
			}
		}
		return false;
	}

	static int IndexOf(byte[] data, byte[] pattern, int from)
	{
		for (int i = from; i <= data.Length - pattern.Length; i++)
		{
			int j = 0;
			while (j < pattern.Length && data[i + j] == pattern[j])
				j++;
			if (j == pattern.Length)
				return i;
		}
		return -1;
	}

	#endregion

	#region IntelliSense scanning

	/// <summary>The arch/ subdirectory of the kernel sources for an ELF machine; null when unknown.</summary>
	public static string GetArchitectureDirectory(int elfMachine)
	{
		switch (elfMachine)
		{
			case 3:
			case 62:
				return "x86";
			case 40:
				return "arm";
			case 183:
				return "arm64";
			case 8:
				return "mips";
			case 20:
			case 21:
				return "powerpc";
			case 22:
				return "s390";
			case 2:
			case 18:
			case 43:
				return "sparc";
			case 243:
				return "riscv";
			case 258:
				return "loongarch";
			default:
				return null;
		}
	}

	/// <summary>
	/// Works out how the kernel sources under the scan's directory are compiled for the
	/// architecture of the given ELF machine (found from the arch/ tree when the machine is
	/// unknown): the architecture's and the generic include directories (uapi and generated ones
	/// too, where they exist), kconfig.h as the forced include, and __KERNEL__.
	/// </summary>
	public static JalsaVioIndex.ScanResult IndexSources(int architecture, IBuildTask task, ScanOptions options)
	{
		if (options?.SourceDirectory == null)
			throw new ArgumentException("The kernel source directory is unknown");
		task?.ReportTaskProgress("Scanning " + options.SourceDirectory + "...");

		string arch = GetArchitectureDirectory(architecture);
		if (arch == null || !options.DirectoryExists(options.GetPath("arch/" + arch)))
		{
			arch = null;
			foreach (var candidate in new[] { "x86", "arm64", "arm", "riscv", "mips", "powerpc" })
			{
				if (options.DirectoryExists(options.GetPath("arch/" + candidate + "/include")))
				{
					arch = candidate;
					break;
				}
			}
		}
		if (task?.IsAborted == true)
			throw new OperationCanceledException();

		var result = new JalsaVioIndex.ScanResult { Architecture = arch, SourceDirectory = options.SourceDirectory };
		var candidates = new List<string>();
		if (arch != null)
		{
			candidates.Add("arch/" + arch + "/include");
			candidates.Add("arch/" + arch + "/include/generated");
			candidates.Add("arch/" + arch + "/include/uapi");
			candidates.Add("arch/" + arch + "/include/generated/uapi");
		}
		candidates.Add("include");
		candidates.Add("include/uapi");
		candidates.Add("include/generated/uapi");

		int done = 0;
		foreach (var relative in candidates)
		{
			task?.ReportTaskProgress(done++, candidates.Count, relative);
			string full = options.GetPath(relative);
			if (options.DirectoryExists(full))
				result.IncludeDirectories.Add(full);
		}

		string kconfig = options.GetPath("include/linux/kconfig.h");
		if (options.FileExists(kconfig))
			result.ForcedIncludes.Add(kconfig);
		result.PreprocessorMacros.Add("__KERNEL__");
		task?.ReportTaskProgress(candidates.Count, candidates.Count, null);
		return result;
	}

	#endregion

	#region Cache directory settings

	/// <summary>The kernel cache directories chosen for each machine, kept in the per-user settings.</summary>
	public class CacheLocationList
	{
		public List<CacheLocation> Locations = new List<CacheLocation>();
	}

	public class CacheLocation
	{
		/// <summary>The machine's host name; empty for this computer.</summary>
		public string Host;
		public string Directory;
	}

	static readonly object SettingsLock = new object();

	static string SettingsFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualGDB", "VisualKernel", "KernelCacheLocations.xml");

	static CacheLocationList LoadLocations()
	{
		try
		{
			if (File.Exists(SettingsFilePath))
				return XmlTools.LoadObject<CacheLocationList>(SettingsFilePath) ?? new CacheLocationList();
		}
		catch (Exception ex)
		{
			Logger.Instance.LogException(ex, "failed to read " + SettingsFilePath);
		}
		return new CacheLocationList();
	}

	/// <summary>The kernel cache directory chosen for the machine (null host name: this computer); null when none was chosen.</summary>
	public static string GetKernelCacheDirectory(string hostName)
	{
		lock (SettingsLock)
		{
			string key = hostName ?? "";
			return LoadLocations().Locations.FirstOrDefault(l => string.Equals(l.Host ?? "", key, StringComparison.InvariantCultureIgnoreCase))?.Directory;
		}
	}

	public static void SetKernelCacheDirectory(string hostName, string directory)
	{
		lock (SettingsLock)
		{
			string key = hostName ?? "";
			var list = LoadLocations();
			list.Locations.RemoveAll(l => string.Equals(l.Host ?? "", key, StringComparison.InvariantCultureIgnoreCase));
			if (!string.IsNullOrEmpty(directory))
				list.Locations.Add(new CacheLocation { Host = key, Directory = directory });
			Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
			XmlTools.SaveObject(list, SettingsFilePath);
		}
	}

	/// <summary>Where the releases of the machine are stored (its kernel cache directory); null when none was chosen.</summary>
	public static string GetLocalStorageDirectory(string hostName) => GetKernelCacheDirectory(hostName);

	/// <summary>
	/// The name of the directory a release of <paramref name="version"/> is stored in: the release
	/// string made safe for a file name, and a short hash of the build stamp so that two builds of
	/// one release do not collide.
	/// </summary>
	public static string GetKernelRegisteredReleaseUniqueName(KernelVersion version)
	{
		var sb = new StringBuilder();
		foreach (char c in version.Release ?? "kernel")
			sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == '+' ? c : '_');
		if (!string.IsNullOrEmpty(version.Version))
		{
			using (var md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(version.Version));
				sb.Append('-');
				for (int i = 0; i < 4; i++)
					sb.Append(hash[i].ToString("x2"));
			}
		}
		return sb.ToString();
	}

	#endregion

	public void Dispose()
	{
		if (_OwnsTarget)
			_Target?.Dispose();
	}

	public override string ToString() => (HostNameOf(_Host) ?? "this computer") + ": " + (CacheDirectory ?? "(no cache directory)");

	/// <summary>
	/// A directory of the cache that holds no registered release.
	/// </summary>
	public class AbandonedDirectory
	{
		/// <summary>The directory's name in the cache.</summary>
		public string Directory;
		public string FullPath;
		public bool IsEmpty;
		/// <summary>An import into the directory was started and never committed.</summary>
		public bool ImportWasAborted;
		/// <summary>The import left its summary, so the release can be registered from it.</summary>
		public bool CanRepair;

		public override string ToString() => FullPath;
	}

	/// <summary>
	/// An import of a release into a directory of the store: the importer puts the files into
	/// TemporaryDirectory, saves the summary of what it installed, and commits the release, which
	/// writes its description (with paths relative to its directory) and moves the directory to
	/// the release's own name. Disposed without a commit, the directory stays as an aborted import.
	/// </summary>
	public class KernelReleaseTransaction : IDisposable
	{
		readonly KernelReleaseStore _Store;
		bool _Committed;

		internal KernelReleaseTransaction(KernelReleaseStore store, string directory)
		{
			_Store = store;
			TemporaryDirectory = directory;
		}

		public string TemporaryDirectory { get; private set; }

		/// <summary>Saves the summary of what was installed, so that an interrupted import can be registered later.</summary>
		public void SetSummary(LinuxKernelSummary summary)
		{
			var files = _Store._Files;
			files.WriteAllText(files.ConcatPathComponents(TemporaryDirectory, LinuxKernelSummary.FileName), XmlTools.SaveObjectToString(summary));
		}

		/// <summary>Marks the directory as an import in progress (kept if the import is interrupted).</summary>
		public void BeginProgress()
		{
			var files = _Store._Files;
			files.WriteAllText(files.ConcatPathComponents(TemporaryDirectory, ImportMarkerFileName), DateTime.Now.ToString("o"));
		}

		/// <summary>Registers <paramref name="release"/>, whose files are in TemporaryDirectory.</summary>
		public void Commit(KernelRelease release)
		{
			if (release == null)
				throw new ArgumentNullException(nameof(release));
			var files = _Store._Files;

			string directory = TemporaryDirectory;
			string cache = _Store.CacheDirectory;
			string name = PathUtils.GetFileName(directory.TrimEnd('/', '\\'));
			if (cache != null && name.StartsWith(TemporaryDirectoryPrefix) && release.Version.Release != null)
			{
				string target = files.ConcatPathComponents(cache, GetKernelRegisteredReleaseUniqueName(release.Version));
				if (files.DirectoryExists(target))
					throw new Exception("The kernel cache already contains " + target);
				// The description is stored with paths relative to the release directory, so it
				// stays valid when the directory is renamed; the caller's object gets the paths in
				// the release's final directory.
				string xml = XmlTools.SaveObjectToString(release.CloneWithRelativePaths(files, directory));
				files.Move(directory, target);
				TemporaryDirectory = directory = target;
				files.WriteAllText(files.ConcatPathComponents(directory, KernelRelease.XMLFileName), xml);
				var stored = XmlTools.LoadObjectFromString<KernelRelease>(xml).AttachDirectoryAndExpandPaths(files, target);
				release.Directory = target;
				release.KernelBinary = stored.KernelBinary;
				release.LocalSourceDirectory = stored.LocalSourceDirectory;
				release.CrossCompiler = stored.CrossCompiler;
			}
			else
			{
				files.WriteAllText(files.ConcatPathComponents(directory, KernelRelease.XMLFileName), XmlTools.SaveObjectToString(release.CloneWithRelativePaths(files, directory)));
				release.Directory = directory;
			}

			files.DeleteFile(files.ConcatPathComponents(directory, ImportMarkerFileName));
			_Committed = true;
			_Store.ReloadReleaseImages();
		}

		public bool IsCommitted => _Committed;

		public void Dispose()
		{
		}

		public override string ToString() => TemporaryDirectory + (_Committed ? " (committed)" : "");
	}

	/// <summary>
	/// The files of the machine a store is on: this computer's disk, or the files of a remote
	/// machine reached through shell commands (paths there use '/').
	/// </summary>
	public class StoreFiles : IFileStore
	{
		readonly TargetController _Remote;

		internal StoreFiles(TargetController remote)
		{
			_Remote = remote;
		}

		public bool IsLocal => _Remote == null;

		static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

		public string ConcatPathComponents(string directory, string name)
		{
			if (string.IsNullOrEmpty(directory))
				return name;
			if (IsLocal)
				return Path.Combine(directory, name);
			if (name.StartsWith("/"))
				return name;
			return directory.TrimEnd('/') + "/" + name;
		}

		public string JoinPath(string directory, string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			if (IsLocal)
				return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(directory, path));
			return ConcatPathComponents(directory, path);
		}

		public string GetRelativePath(string relativeTo, string relativePath)
		{
			if (relativePath == null)
				return null;
			return PathUtils.GetRelativePath(relativeTo, relativePath, !IsLocal);
		}

		public bool Exists(string path) => FileExists(path);

		public bool FileExists(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			return IsLocal ? File.Exists(path) : _Remote.Succeeds("test", "-f " + Quote(path));
		}

		public bool DirectoryExists(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			return IsLocal ? Directory.Exists(path) : _Remote.Succeeds("test", "-d " + Quote(path));
		}

		public void CreateDirectory(string path)
		{
			if (IsLocal)
				Directory.CreateDirectory(path);
			else if (!_Remote.Succeeds("mkdir", "-p " + Quote(path)))
				throw new Exception("Cannot create " + path);
		}

		public void DeleteDirectory(string path)
		{
			if (IsLocal)
			{
				if (Directory.Exists(path))
					Directory.Delete(path, true);
			}
			else if (!_Remote.Succeeds("rm", "-rf " + Quote(path)))
				throw new Exception("Cannot delete " + path);
		}

		public void DeleteFile(string path)
		{
			if (IsLocal)
			{
				if (File.Exists(path))
					File.Delete(path);
			}
			else
				_Remote.Succeeds("rm", "-f " + Quote(path));
		}

		public void Move(string from, string to)
		{
			if (IsLocal)
				Directory.Move(from, to);
			else if (!_Remote.Succeeds("mv", Quote(from) + " " + Quote(to)))
				throw new Exception("Cannot move " + from + " to " + to);
		}

		/// <summary>The names (not paths) of the subdirectories of a directory.</summary>
		public string[] ListDirectories(string directory)
		{
			if (IsLocal)
				return Directory.GetDirectories(directory).Select(d => Path.GetFileName(d)).ToArray();
			var lines = _Remote.ExecuteLines("find", Quote(directory) + " -mindepth 1 -maxdepth 1 -type d") ?? new List<string>();
			return lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => PathUtils.GetFileName(l.TrimEnd('/'))).ToArray();
		}

		/// <summary>The files with the given extension anywhere under a directory.</summary>
		public string[] FindFiles(string directory, string extension)
		{
			if (IsLocal)
				return Directory.GetFiles(directory, "*" + extension, SearchOption.AllDirectories);
			var lines = _Remote.ExecuteLines("find", Quote(directory) + " -type f -name " + Quote("*" + extension)) ?? new List<string>();
			return lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
		}

		public bool IsDirectoryEmpty(string directory)
		{
			if (IsLocal)
				return !Directory.EnumerateFileSystemEntries(directory).Any();
			var lines = _Remote.ExecuteLines("ls", "-A " + Quote(directory)) ?? new List<string>();
			return !lines.Any(l => !string.IsNullOrWhiteSpace(l));
		}

		/// <summary>The contents of a text file; null when it does not exist.</summary>
		public string ReadAllText(string path)
		{
			if (!FileExists(path))
				return null;
			return IsLocal ? File.ReadAllText(path) : _Remote.DownloadText(path);
		}

		public void WriteAllText(string path, string text)
		{
			if (IsLocal)
				File.WriteAllText(path, text);
			else if (!_Remote.UploadText(path, text))
				throw new Exception("Cannot write " + path);
		}

		public byte[] ReadAllBytes(string path)
		{
			return IsLocal ? File.ReadAllBytes(path) : (_Remote.DownloadBytes(path) ?? throw new Exception("Cannot read " + path));
		}

		public DateTime GetLastWriteTime(string path)
		{
			if (IsLocal)
				return File.GetLastWriteTime(path);
			string seconds = _Remote.ExecuteFirstLine("stat", "-c %Y " + Quote(path));
			long value;
			if (seconds == null || !long.TryParse(seconds.Trim(), out value))
				return DateTime.MinValue;
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value).ToLocalTime();
		}
	}
}
