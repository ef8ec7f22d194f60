using System;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// What the trees and commands of the configured projects ask of them beyond the configure
/// cycle: the item commands a project adds to its targets, the key a source file is kept under
/// in the virtual folders, and resetting the headers the IntelliSense engine found.
/// </summary>
internal abstract partial class ConfiguredProject
{
	/// <summary>
	/// Runs a project-specific item command (one CanHandleItem enabled) on a target or one of its
	/// folders. The base enables none, so it is reached only for commands a project added.
	/// </summary>
	public virtual void ApplyItemChange(RegisterId id, BuildTargetNode target, string folder)
	{
		throw new NotSupportedException(GetType().Name + " has no command " + id + " for " + target?.Title);
	}

	/// <summary>
	/// The key a source file is kept under in the virtual folders of its target: its path
	/// relative to the target's directory, with forward slashes; files outside the directory keep
	/// their full path. Null for items that are no source file of a target.
	/// </summary>
	public virtual string GetTargetOutput(object item)
	{
		var file = item as SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode;
		if (file?.FullPath == null)
			return null;
		var target = file.Category as BuildTargetNode;
		string baseDir = target == null ? ProjectLocation.DisplayPath : GetTargetName(target, null, false);
		if (string.IsNullOrEmpty(baseDir))
			return file.FullPath.Replace('\\', '/');
		string relative = PathUtils.GetRelativePath(baseDir, file.FullPath, false);
		if (relative == null || relative.StartsWith(".."))
			return file.FullPath.Replace('\\', '/');
		return relative.Replace('\\', '/');
	}

	/// <summary>
	/// The headers the IntelliSense engine found for the project are forgotten: it reads the
	/// code model (and discovers the headers) again.
	/// </summary>
	public void ResetHeaderCache()
	{
		headerDiscoveryTip = null;
		IntelliSense.Invalidate();
	}
}
