using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;

/// <summary>
/// The edit operations of a project tree (add, move, rename, delete files and folders) for a
/// project kind. The defaults refuse what a project kind must define itself (adding and moving
/// files) and take the plain file-system view for the rest; project kinds override them to keep
/// their own file lists (sketch folders, library lists, component makefiles) in step.
/// </summary>
internal abstract class ProjectOperationsBase
{
	protected readonly ProjectBase Project;

	protected ProjectOperationsBase(ProjectBase project)
	{
		Project = project ?? throw new ArgumentNullException(nameof(project));
	}

	/// <summary>
	/// Adds files to a target, optionally under a virtual folder of the tree.
	/// </summary>
	public virtual void AddItems(ProjectItem target, SourceFile[] files, ItemInfo info, VirtualSourceFolder folder)
	{
		throw new NotSupportedException("Files cannot be added to " + (target?.Name ?? "this target") + " of this project");
	}

	/// <summary>
	/// The directory that a target's relative paths start from; null when the target has none.
	/// </summary>
	protected virtual string GetItemFullPath(ProjectItem target)
	{
		return target?.FullPath;
	}

	/// <summary>
	/// Moves (renames) a folder of the tree; files lists the files that were inside it.
	/// </summary>
	protected virtual void MoveItem(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FolderGroupNode folder, string oldPath, string newPath, SourceFile[] files)
	{
		throw new NotSupportedException("Folders of this project cannot be moved");
	}

	/// <summary>
	/// Whether a file may be renamed or edited, and how references to it are updated after a
	/// rename. By default every file may, and the user is asked before references change.
	/// </summary>
	public virtual bool GetItemCategory(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode item, out StatusValue policy)
	{
		policy = StatusValue.Present;
		return item != null;
	}

	/// <summary>
	/// Updates the project's references to a renamed (newPath) or removed (null) file. By default
	/// the project keeps no list of its own, so only the file on disk needs renaming.
	/// </summary>
	protected virtual void RenameFileReferences(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode item, string newPath, out bool requestRename)
	{
		requestRename = newPath != null;
	}

	/// <summary>
	/// Called before a file is deleted from the tree. A known full path is deleted from disk; the
	/// tree then refreshes.
	/// </summary>
	protected virtual void OnDeleteItem(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode item, string fullPath, out bool allowUIRefresh)
	{
		if (fullPath != null && File.Exists(fullPath))
			File.Delete(fullPath);
		allowUIRefresh = true;
	}

	/// <summary>
	/// Lets the project adjust the source groups of its targets after the code model was read;
	/// by default they are taken as they are.
	/// </summary>
	public virtual TargetGroup[] UpdateTargetSources(TargetGroup[] groups)
	{
		return groups;
	}

	/// <summary>
	/// Forgets what was recorded since the code model was last read (files added meanwhile,
	/// extra directories). The base records nothing.
	/// </summary>
	protected virtual void ClearPendingSources()
	{
	}
}
