/*
 * Converts an imported project's virtual directory tree into a snapshot by recursing into
 * subdirectories and storing file paths relative to the import directory.
 */
using System.Linq;
using BSPEngine;
using View = BSPEngine.ImportedExternalProject.VirtualDirectory;
using MeldeTia.Tools;

internal static class VirtualDirectorySnapshotExtensions
{
	public static VirtualDirectorySnapshot ToSnapshot(this View root, string importDir)
	{
		// Null file or subdirectory lists stay null in the snapshot instead of becoming empty
		// arrays.
		return new VirtualDirectorySnapshot
		{
			Name = root.Name,
			Files = root.Files?.Select(f => new VirtualFileSnapshot { RelativePath = PathUtils.MakeRelative(importDir, f.FullPath, false) }).ToArray(),
			Subdirectories = root.Subdirectories?.Select(d => d.ToSnapshot(importDir)).ToArray(),
		};
	}
}
