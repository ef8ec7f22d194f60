using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.LinuxKernel;

/// <summary>
/// Looks into the kernel pack of a kernel release (the KernelRelease.kpack file next to its
/// description, written by KernelPackCache): the release it was made for, the URL root that paths
/// inside it are given under ("vkrnl-release://&lt;release&gt;"), and a reader of its packed
/// sources. The static helpers tell whether a release is kept packed and what its pack holds,
/// without keeping the pack open.
/// </summary>
public class KernelBinaryInspector : IPackMetadata, IDisposable
{
	public const string PackFileName = "KernelRelease.kpack";

	readonly KernelPackStore<ToolchainFlags> _Pack;

	/// <summary>The path of the pack file.</summary>
	public readonly string FilePath;

	/// <summary>
	/// Opens the pack file at <paramref name="packPath"/>; with <paramref name="writable"/> false
	/// it is only read, so a release being packed by another process can still be inspected.
	/// </summary>
	public KernelBinaryInspector(string packPath, bool writable)
	{
		if (packPath == null)
			throw new ArgumentNullException(nameof(packPath));
		if (!File.Exists(packPath))
			throw new FileNotFoundException("Missing kernel pack " + packPath, packPath);
		FilePath = packPath;
		_Pack = new KernelPackStore<ToolchainFlags>(packPath, !writable);
	}

	/// <summary>The kernel release the pack was made for.</summary>
	public string Name => ((IPackMetadata)_Pack).Name;

	/// <summary>
	/// The URL root of the paths inside the pack ("vkrnl-release://&lt;release&gt;"); null when
	/// the pack does not say which release it holds.
	/// </summary>
	public string RootPath => string.IsNullOrEmpty(Name) ? null : KernelSourcePaths.ReleaseUrlPrefix + Name;

	/// <summary>True when the pack holds the release's sources.</summary>
	public bool HasSources => _Pack.GetStreamSize(ToolchainFlags.Sources) != -1;

	/// <summary>
	/// A reader of the packed sources, which are looked up under RootPath/source. Throws when the
	/// pack holds no sources.
	/// </summary>
	public PackedReleaseReader Open()
	{
		ArchiveReader2 sources = _Pack.OpenArchive(ToolchainFlags.Sources, ProjectImageList.Factory);
		if (sources == null)
			throw new Exception(FilePath + " does not contain kernel sources");
		string root = RootPath;
		return new PackedReleaseReader(sources, root == null ? null : root + "/" + KernelPackCache.SourceFolderName);
	}

	/// <summary>The metadata that KernelPackCache.EnsureMetadata stored; null when there is none.</summary>
	public Dictionary<ProcessorMode, string> ReadMetadata()
	{
		if (_Pack.GetStreamSize(ToolchainFlags.Metadata) == -1)
			return null;
		return _Pack.ReadProperties<ProcessorMode>(ToolchainFlags.Metadata);
	}

	/// <summary>The file name the global file table was packed under; null when the pack has none.</summary>
	public string FileTableName => _Pack.GetStreamSize(ToolchainFlags.GlobalFileTable) == -1 ? null : (_Pack.GetSectionName(ToolchainFlags.GlobalFileTable) ?? "");

	public void Dispose()
	{
		_Pack.Dispose();
	}

	public override string ToString() => Name ?? FilePath;

	#region Static helpers

	/// <summary>The path of the release's kernel pack; null when the release is not kept packed.</summary>
	public static string GetPackedReleasePath(KernelRelease release)
	{
		if (string.IsNullOrEmpty(release?.Directory))
			return null;
		string path = Path.Combine(release.Directory, PackFileName);
		return File.Exists(path) ? path : null;
	}

	/// <summary>
	/// Opens the release's pack for reading and runs <paramref name="reader"/> on it; the default
	/// of T when the release has no pack or the pack cannot be read.
	/// </summary>
	static T TryReadPack<T>(KernelRelease release, Func<KernelBinaryInspector, T> reader)
	{
		string path = GetPackedReleasePath(release);
		if (path == null)
			return default(T);
		try
		{
			using (var inspector = new KernelBinaryInspector(path, false))
				return reader(inspector);
		}
		catch (Exception ex)
		{
			Logger.Instance.LogException(ex, "failed to read kernel pack " + path);
			return default(T);
		}
	}

	/// <summary>
	/// The release the release's pack was made for; null when the release is not kept packed (or
	/// its pack cannot be read).
	/// </summary>
	public static string GetPackInfo(KernelRelease release)
	{
		return TryReadPack(release, i => i.Name ?? release.Version.Release ?? "");
	}

	/// <summary>
	/// The path of the release's pack when it can be read and holds the release's sources, so
	/// that a debug session can take them from it; null otherwise.
	/// </summary>
	public static string Inspect(KernelRelease release)
	{
		return TryReadPack(release, i => i.HasSources ? i.FilePath : null);
	}

	/// <summary>
	/// The kernel metadata stored in the release's pack (release, version, distribution); null
	/// when the release's symbols are not packed.
	/// </summary>
	public static Dictionary<ProcessorMode, string> GetKernelSymbols(KernelRelease release)
	{
		return TryReadPack(release, i => i.ReadMetadata());
	}

	/// <summary>
	/// The name of the global file table in the release's pack (whose symbol cache then needs
	/// post-processing); null when the pack has none.
	/// </summary>
	public static string GetFileTableFromRuntimePack(KernelRelease release)
	{
		return TryReadPack(release, i => i.FileTableName);
	}

	#endregion
}
