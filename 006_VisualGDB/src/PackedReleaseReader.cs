using System;
using MeldeTia.Tools;

/// <summary>
/// The source files of a kernel release kept packed (in a kernel pack) rather than unpacked on
/// disk: tells whether a file of the release's source tree is in the pack.
/// </summary>
public class PackedReleaseReader : IDisposable
{
	readonly ArchiveReader2 _Sources;
	readonly string _SourceRoot;

	/// <param name="sources">The pack's source section.</param>
	/// <param name="sourceRoot">Local directory the release's sources would be unpacked to.</param>
	public PackedReleaseReader(ArchiveReader2 sources, string sourceRoot)
	{
		_Sources = sources ?? throw new ArgumentNullException(nameof(sources));
		_SourceRoot = sourceRoot;
	}

	/// <summary>
	/// A path under the source root is looked up relative to it; any other path as it is.
	/// Directory links inside the pack are followed.
	/// </summary>
	public bool FileExists(string path)
	{
		if (string.IsNullOrEmpty(path))
			return false;
		string key = path;
		if (_SourceRoot != null && PathUtils.IsPathUnderBase(path, _SourceRoot))
			key = PathUtils.GetRelativePath(_SourceRoot, path, false);
		return _Sources.FindEntry(key) is ArchiveReader2.FileEntry2;
	}

	public void Dispose()
	{
		_Sources.Dispose();
	}
}
