using System;

/// <summary>
/// The build state of a file shown under a target (SourceNodeBase.FileNode.Flags). The names are
/// those the tree uses: Read marks a file excluded from the build, Write a file whose build
/// settings are overridden for it alone.
/// </summary>
[Flags]
public enum AccessFlags4
{
	None = 0,
	/// <summary>The file is excluded from the build.</summary>
	Read = 1,
	/// <summary>The file has its own override of the target's build settings.</summary>
	Write = 2,
}
