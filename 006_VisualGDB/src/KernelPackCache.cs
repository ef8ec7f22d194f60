/*
 * Wraps a single `KernelRelease.kpack` file under a release directory. The file holds sections
 * keyed by `ToolchainFlags`, such as metadata, sources, sysroot, a cache object and index chunks.
 * A stream size of -1 means a section is absent. Each writer adds its section only when it is
 * absent, so repeated calls never replace data. `PackFromDirectory` needs sources and sysroot
 * packed beforehand and copies index chunk files from a build directory. Writes reach disk only
 * through `Flush`, either directly or via the `flush`, `WriteToDisk` or `finalize` flags. Section
 * writers get temporary-file buffers from `CacheStreamSource`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDB.LinuxKernel;

public partial class KernelPackCache : IDisposable
{
	public const string SysrootDirName = "sysroot";

	public const string SourceFolderName = "source";

	/// <summary>
	/// Release directory holding the pack file; `SourceDirectory` is its `source` subfolder.
	/// </summary>
	protected readonly string RootDirectory;

	private readonly CacheOptions2 Logger;

	protected readonly KernelPackStore<ToolchainFlags> pack;

	/// <summary>
	/// Set only for a valid version; `EnsureMetadata` throws if it is still null.
	/// </summary>
	protected readonly string UrlQualifier;

	private readonly KernelRelease Release;

	private bool IsDirty;

	protected string SourceDirectory
	{
		get { return Path.Combine(RootDirectory, SourceFolderName); }
	}

	public string DisplayName
	{
		get { return ((IPackMetadata)pack).Name; }
	}

	private readonly CacheStreamSource streamSource = new CacheStreamSource();

	public KernelPackCache(string rootDirectory, KernelVersion version, CacheOptions2 logger = null)
	{
		RootDirectory = rootDirectory;
		Logger = logger;
		Release = new KernelRelease { Directory = rootDirectory, Version = version };
		string packFile = Path.Combine(RootDirectory, "KernelRelease.kpack");
		pack = new KernelPackStore<ToolchainFlags>(packFile, version.Release, BuildState3.Ready);
		if (version.IsValid)
		{
			UrlQualifier = KernelSourcePaths.MakeReleaseQualifier(version);
		}
	}

	/// <summary>
	/// Chains to the directory-and-version constructor and then keeps the given release, so its
	/// distribution name and version reach the metadata.
	/// </summary>
	public KernelPackCache(KernelRelease release, CacheOptions2 logger = null)
		: this(release.Directory, release.Version, logger)
	{
		Release = release;
	}

	public void EnsureMetadata(bool flush = false)
	{
		// Metadata is written once. The qualifier, kernel version and release, and distribution
		// name and version are stored as properties.
		if (pack.GetStreamSize(ToolchainFlags.Metadata) == -1)
		{
			pack.WriteProperties(ToolchainFlags.Metadata, new Dictionary<ProcessorMode, string>
			{
				{ ProcessorMode.UrlQualifier, UrlQualifier ?? throw new Exception("URL qualifier is unknown") },
				{ ProcessorMode.KernelVersion, Release.Version.Version },
				{ ProcessorMode.KernelRelease, Release.Version.Release },
				{ ProcessorMode.DistributionName, Release.Distribution.Name },
				{ ProcessorMode.DistributionVersion, Release.Distribution.Version }
			}, null);
		}
		if (flush)
		{
			Flush();
		}
	}

	protected IDisposable BeginScope(string name)
	{
		return Logger?.BeginTiming(name);
	}

	private protected void LogMessage(string text)
	{
		Logger?.ReportMessage(text);
	}

	/// <summary>
	/// The bytes are packed only if no cache object exists yet, and are otherwise ignored. Flushing
	/// still happens when requested.
	/// </summary>
	public void StoreBytes(byte[] data, bool WriteToDisk)
	{
		if (pack.GetStreamSize(ToolchainFlags.CacheObject) == -1)
		{
			using (BeginScope("packing cache object"))
			{
				using (Stream stream = pack.CreateStream(null, ToolchainFlags.CacheObject))
				{
					StreamExtensions.WriteBytes(stream, data);
				}
			}
		}
		if (WriteToDisk)
		{
			Flush();
		}
	}

	/// <summary>
	/// Maps an index chunk kind to its file. The global file table comes from the caller, while the
	/// other kinds are fixed names inside the chunk directory. Any other kind throws.
	/// </summary>
	private static string GetChunkFilePath(ToolchainFlags kind, string globalFileTablePath, string directoryPath)
	{
		string result;
		switch (kind)
		{
		default:
			throw new InvalidOperationException();
		case ToolchainFlags.GlobalFileTable:
			result = globalFileTablePath;
			break;
		case ToolchainFlags.FileTable:
			result = Path.Combine(directoryPath, "Files.idx");
			break;
		case ToolchainFlags.NameIndex:
			result = Path.Combine(directoryPath, "Names.idx");
			break;
		case ToolchainFlags.SymbolDefinitions:
			result = Path.Combine(directoryPath, "SymbolDefs.dat");
			break;
		case ToolchainFlags.SymbolReferences:
			result = Path.Combine(directoryPath, "SymbolRefs.dat");
			break;
		case ToolchainFlags.MacroReferences:
			result = Path.Combine(directoryPath, "MacroRefs.dat");
			break;
		case ToolchainFlags.GlobalTrees:
			result = Path.Combine(directoryPath, "GlobalTrees.dat");
			break;
		case ToolchainFlags.DerivedRelations:
			result = Path.Combine(directoryPath, "DerivedRelations.dat");
			break;
		}
		return result;
	}

	public void PackFromDirectory(string globalCacheChunkPath, bool finalize = false)
	{
		// Picks the most recently written `GlobalFileTable.*`; `First` throws if there is none.
		string globalFileTable = Directory.GetFiles(globalCacheChunkPath, "GlobalFileTable.*").OrderByDescending((string x) => File.GetLastWriteTime(x)).First();
		// Only subdirectories with integer names count. Zero or several such directories both
		// throw, despite the message.
		string[] text = Directory.GetDirectories(Path.Combine(globalCacheChunkPath, "GlobalCache")).Where((string x) => int.TryParse(Path.GetFileName(x), out var _)).ToArray();
		if (text.Length != 1)
		{
			throw new Exception("Found multiple global cache chunks in " + globalCacheChunkPath);
		}
		// Checks every chunk file before writing anything, so a missing file throws before any
		// section is created. The loop covers every enum value from `GlobalFileTable` through
		// `DerivedRelations`, and `GetChunkFilePath` must handle each one.
		for (ToolchainFlags kind = ToolchainFlags.GlobalFileTable; kind <= ToolchainFlags.DerivedRelations; kind++)
		{
			string legacyCacheFileName = GetChunkFilePath(kind, globalFileTable, text[0]);
			if (!File.Exists(legacyCacheFileName))
			{
				throw new FileNotFoundException("Missing " + legacyCacheFileName);
			}
		}
		if (pack.GetStreamSize(ToolchainFlags.Sources) == -1 || pack.GetStreamSize(ToolchainFlags.Sysroot) == -1)
		{
			throw new Exception("Kernel pack does not contain sources");
		}
		// Chunks are copied only when no global file table is packed yet, one stream per kind
		// named after its source file.
		if (pack.GetStreamSize(ToolchainFlags.GlobalFileTable) == -1)
		{
			for (ToolchainFlags kind2 = ToolchainFlags.GlobalFileTable; kind2 <= ToolchainFlags.DerivedRelations; kind2++)
			{
				string legacyCacheFileName2 = GetChunkFilePath(kind2, globalFileTable, text[0]);
				if (!File.Exists(legacyCacheFileName2))
				{
					throw new FileNotFoundException("Missing " + legacyCacheFileName2);
				}
				using (Stream destination = pack.CreateStream(Path.GetFileName(legacyCacheFileName2), kind2))
				{
					using (FileStream source = new FileStream(legacyCacheFileName2, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						LogMessage("Packing " + legacyCacheFileName2);
						StreamCopier.Copy(source, destination, null, -1L);
					}
				}
			}
		}
		if (finalize)
		{
			Flush();
		}
	}

	public void Flush()
	{
		IsDirty = true;
		pack.Flush();
	}

	public void Dispose()
	{
		pack.Dispose();
		streamSource.Dispose();
	}

	public PackSectionWriter OpenSection(ToolchainFlags kind, IndexedStorageWriter.ObjectStorageOptions options, string name = null, string subdirectory = null, bool throwIfExists = true)
	{
		if (pack.GetStreamSize(kind) != -1)
		{
			if (throwIfExists)
			{
				throw new Exception(((IPackMetadata)pack).Name + " already contains " + kind.ToString());
			}
			return null;
		}
		// A missing section gets a new writer. An existing one throws, or returns null when
		// `throwIfExists` is false.
		return new PackSectionWriter(pack.CreateSection(name, kind, streamSource), options, subdirectory);
	}

	public Stream GetStream(ToolchainFlags streamKind, string fileName = null)
	{
		return pack.CreateStream(fileName, streamKind);
	}

	public ArchiveReader2 OpenReader(ToolchainFlags kind)
	{
		return pack.OpenArchive(kind, ProjectImageList.Factory);
	}

	public partial class CacheStreamSource : IStreamProvider, IDisposable
	{
		/// <summary>
		/// Every section writer gets a fresh temp-file stream to buffer into.
		/// </summary>
		public Stream OpenStream()
		{
			return new TempFileStream(HostHelpers.CreateTempFilePath());
		}

		public void Dispose()
		{
		}
	}

	[Flags]
	public enum PackOptions
	{
		None = 0,
		Primary = 1,
		Secondary = 2,
		Extended = 4,
		/// <summary>
		/// `All` sets every bit, so it also matches flags beyond the three named ones.
		/// </summary>
		All = -1
	}
}
