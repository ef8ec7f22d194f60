/*
 * Keeps per-target overrides for a project's source tree, so that files and folders can be
 * renamed, deleted or added without editing the project's own build files. FolderNodeBase stores
 * one FileOverrides record per target root path. CopyItem, RenameItem and CreateFolder add
 * replacements or folder entries to that record, and AttachFileData later copies the records onto
 * the matching nodes of each build graph. Edits are refused between BeginRefresh and
 * CompleteRefresh(true), and that second call also discards every recorded override. The tree node
 * classes send their delete, rename and new-folder actions through Project.Handler, and each
 * folder node builds a FileCommandHandler for its target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

/// <summary>
/// Derived classes supply the target path lookup, the transfer preparation and the folder-rename
/// hook; this base class keeps the override bookkeeping and the refresh lock.
/// </summary>
internal abstract class FolderNodeBase : PropertyResolver<BuildTargetNode, FolderState>, ITargetWriter<BuildTargetNode>, IDisposable, IPackageResolver
{
	private readonly ConfiguredProject m_Project;
	/// <summary>
	/// Set by BeginRefresh and cleared only by CompleteRefresh(true); while it is set, every
	/// editing method throws through EnsureNotRefreshing.
	/// </summary>
	private bool m_IsRefreshing;

	public abstract void WriteFolders(BuildTargetNode target, ChildItemNode[] items, BuildSession session, VirtualSourceFolder folder, AddOptions options = AddOptions.c);

	protected abstract string GetTargetPath(BuildTargetNode target);

	protected abstract void PrepareTransfer(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, string newName, bool recursive, out bool refreshRequired);

	protected abstract void ApplyFolderRename(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode folder, string oldPath, string newPath, ChildItemNode[] affectedItems, bool recursive);

	protected void RegisterFiles(string targetRoot, IEnumerable<ChildItemNode> sources)
	{
		// A target without a root path has nowhere to store overrides, so the files are ignored.
		if (targetRoot == null)
			return;

		// Creates the FileOverrides entry for this root on first use, so later calls for the same
		// root add to one shared record.
		m_FolderData.GetOrInsertNew<string, BuildGraph.FileOverrides>(targetRoot).AddFiles(sources);
	}
	/// <summary>
	/// Keyed by the path returned from GetTargetPath, with one entry per target root; the edit
	/// methods fill it and AttachFileData reads it back.
	/// </summary>
	private Dictionary<string, BuildGraph.FileOverrides> m_FolderData = new Dictionary<string, BuildGraph.FileOverrides>();

	protected FolderNodeBase(ConfiguredProject project) : base(project.ProjectServices.Setup.TypeMap)
	{
		m_Project = project;
	}

	public virtual void WriteTarget(BuildTargetNode target, ChangeInfo change)
	{
	}

	public virtual TargetGroup[] AttachFileData(TargetGroup[] groups)
	{
		// A null array is passed back unchanged.
		if (groups == null)
			return groups;

		foreach (var group in groups)
		{
			foreach (var node in group.BuildGraph.Nodes)
			{
				// Nodes with an output are matched by the output's path, and other nodes by their
				// own key path. Only nodes whose path equals a recorded target root receive a
				// stored record; the rest get whatever GetOrDefault returns for a missing key.
				var path = node.Value.Output?.FullPath ?? node.Key.FullPath;
				node.Value.Overrides = m_FolderData.GetOrDefault(path);
			}
		}

		return groups;
	}

	public bool IsRefreshing
	{
		get { return m_IsRefreshing; }
		private set { m_IsRefreshing = value; }
	}

	public void BeginRefresh()
	{
		IsRefreshing = true;
	}

	protected virtual void ClearFolderData()
	{
		m_FolderData.Clear();
	}

	public void CompleteRefresh(bool reset)
	{
		// With reset false the refresh flag stays set, so edits stay blocked until a later call
		// passes true. Clearing the data drops every rename, deletion and added folder recorded so
		// far.
		if (reset)
		{
			IsRefreshing = false;
			ClearFolderData();
		}
	}

	public virtual bool TryGetStatus(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, out ConfigureResult status)
	{
		// A file counts as editable exactly when its category is a BuildTargetNode with a known
		// target path; a category of another type reaches GetTargetPath as null.
		if (GetTargetPath(file.Category as BuildTargetNode) != null)
		{
			status = ConfigureResult.e;
			return true;
		}

		status = ConfigureResult.c;
		return false;
	}

	protected BuildGraph.FileOverrides GetOrCreateFolderData(string targetRoot)
	{
		return m_FolderData.GetOrInsertNew<string, BuildGraph.FileOverrides>(targetRoot);
	}

	/// <summary>
	/// Records a rename of the file when newName is given and a deletion when it is null. The
	/// source and target paths and the scope created for the change come back in a FileOperation
	/// for the caller to dispose.
	/// </summary>
	public FileOperation CopyItem(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, string newName, bool recursive)
	{
		EnsureNotRefreshing();

		// Fails before anything is recorded if the target has no root path.
		var root = GetTargetPath(file.Category as BuildTargetNode) ?? throw new Exception("Could not determine target path");

		var res = new FileOperation();
		res.Source = m_Project.GetFilePath(file.FullPath);

		var path = file.FullPath;
		{
			bool refreshRequired;
			// Lets the derived class act on the transfer first and decide whether the change needs
			// a full project refresh.
			PrepareTransfer(file, newName, recursive, out refreshRequired);
			// A Replacement keyed by the old full path, whose Target is the renamed location, or
			// null to mark the file as removed. Repeating the call for the same path overwrites
			// the earlier Target.
			GetOrCreateFolderData(root).ByPath.GetOrInsertNew<string, BuildGraph.FileOverrides.Replacement>(path).Target = newName == null ? null : file.Location.WithFileName(newName);
			if (newName != null)
			{
				res.Target = m_Project.GetFilePath(PathHelper.ReplaceFileName(file.FullPath, newName));
				res.Scope = m_Project.CreateRenameScope(res.Source.DisplayPath, res.Target.DisplayPath);
			}
			else
			{
				res.Scope = m_Project.CreatePathScope(PathTransform.Delete, new[] { res.Source.DisplayPath });
			}
			// A full refresh is requested only when PrepareTransfer asked for it; otherwise only
			// the tree is reloaded.
			if (refreshRequired)
				m_Project.RefreshProject(true);
			else
				m_Project.ReloadTree();
			return res;
		}
	}

	/// <summary>
	/// Renames the folder to name, or deletes it when name is null, by recording a Replacement for
	/// every command input and dependency under it. It returns the operation for the folder itself
	/// plus one FileOperation per affected file.
	/// </summary>
	public ProjectGroup RenameItem(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode folder, string name, bool recursive)
	{
		EnsureNotRefreshing();

		var root = GetTargetPath(folder.Target) ?? throw new Exception("Could not determine target path");
		// A target with no Toolchain is rejected before any change is recorded.
		DebugContext baseDir = folder.Target.Toolchain ?? throw new Exception("Cannot rename/remove folders without a base directory");

		var oldPath = folder.RelativePath;
		var newPath = name == null ? null : PathHelper.ReplaceFileName(oldPath, name);
		var newFullPath = name == null ? null : PathHelper.ReplaceFileName(folder.FullPath, name);

		// Separators are normalised to '/' and a trailing slash is added, so a folder "src"
		// matches "src/a.c" but not "src2/a.c".
		string prefix = folder.FullPath.Replace('\\', '/') + "/";

		// Collects every command input and dependency whose path starts with the prefix, ignoring
		// case; Dependencies is guarded with EnsureNotNull.
		var oldFolders = folder.Target.Commands.Select(i => i.Input).Concat(folder.Target.Dependencies.EnsureNotNull()).Where(i => i.FullPath.Replace('\\', '/').StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)).ToArray();

		var targetModel = GetOrCreateFolderData(root);

		ProjectGroup returnObj;
		returnObj = default(ProjectGroup);
		returnObj.Root.Source = m_Project.GetFilePath(folder.FullPath);
		if (name != null)
		{
			returnObj.Root.Target = m_Project.GetFilePath(PathHelper.ReplaceFileName(folder.FullPath, name));
		}

		// A folder created through CreateFolder lives in FileSet, where it is swapped for the
		// renamed entry or dropped on deletion.
		if (targetModel.FileSet.Contains(folder.PathInfo))
		{
			targetModel.FileSet.Remove(folder.PathInfo);
			if (name != null)
				targetModel.FileSet.Add(folder.PathInfo.WithFileName(name));
		}

		List<FileOperation> deletedFolders = new List<FileOperation>();

		foreach (var c in oldFolders)
		{
			var deleting = new FileOperation()
			{
				Source = m_Project.GetFilePath(c.FullPath)
			};
			if (name != null)
			{
				// Replacing one character with another keeps the length, so prefix.Length also
				// cuts the original path. Example: for folder C:\p\src the prefix is C:/p/src/ (9
				// characters), and input C:\p\src\a.c leaves the suffix a.c, which is appended to
				// newFullPath after a slash.
				var nf = c.Root.GetChild(newFullPath + "/" + c.FullPath.Substring(prefix.Length));
				deleting.Target = m_Project.GetFilePath(nf.FullPath);
				deleting.Scope = m_Project.CreateRenameScope(deleting.Source.DisplayPath, deleting.Target.DisplayPath);
				targetModel.ByPath.GetOrInsertNew<string, BuildGraph.FileOverrides.Replacement>(c.FullPath).Target = nf;
			}
			else
			{
				deleting.Scope = m_Project.CreatePathScope(PathTransform.Delete, new[] { deleting.Source.DisplayPath });

				// Deletion
				targetModel.ByPath.GetOrInsertNew<string, BuildGraph.FileOverrides.Replacement>(c.FullPath).Target = null;
			}
			deletedFolders.Add(deleting);
		}

		// The derived class gets the relative old and new paths (new is null on deletion) and the
		// affected items, after the overrides have been recorded.
		ApplyFolderRename(folder, oldPath, newPath, oldFolders, false);

		// A full refresh is needed only when build inputs moved; a folder with no matching inputs
		// needs just a tree reload.
		if (oldFolders.Length != 0)
			m_Project.RefreshProject(true);
		else
			m_Project.ReloadTree();

		returnObj.Children = deletedFolders.ToArray();
		return returnObj;
	}

	/// <summary>
	/// Called at the start of each editing method, so overrides are not changed while the project
	/// is being refreshed.
	/// </summary>
	protected void EnsureNotRefreshing()
	{
		if (IsRefreshing)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");
	}

	public void CreateFolder(BuildTargetNode target, FilePath directory, string subdirectory)
	{
		EnsureNotRefreshing();

		if (target.Toolchain == null)
			throw new Exception("Unknown base directory for target");

		// A null answer means the dialog was cancelled, and nothing is created.
		var n = NewFolderWindow.Ask(directory.DisplayPath + "\\");
		if (n == null)
			return;

		// The directory is created on disk first and then recorded in FileSet under the target
		// root, relative to the toolchain base directory.
		Directory.CreateDirectory(Path.Combine(directory.DisplayPath, n));

		GetOrCreateFolderData(GetTargetPath(target)).FileSet.Add(target.Toolchain.GetChild(subdirectory).Combine(n));

		m_Project.ReloadTree();
	}

	public virtual void OnItemRemoved(BuildTargetNode target)
	{
	}

	public virtual void Dispose()
	{
	}

	/// <summary>
	/// Returns no property group and no state; derived classes override it to supply the entries
	/// that GetStructuredProperties builds from.
	/// </summary>
	protected override ConditionalPropertyGroup LoadEntries(ITargetHolder<BuildTargetNode> holder, ChildItemNode item, out FolderState state)
	{
		state = null;
		return null;
	}

	protected override ConfigReader CreateScope(ITargetHolder<BuildTargetNode> holder, ChildItemNode item)
	{
		return null;
	}

	/// <summary>
	/// Builds the target-level property reader once and caches it in the target's
	/// FileOverrides.Tool, rebuilding it only when the cached reader is not up to date. Per-item
	/// requests, where item is not null, get null.
	/// </summary>
	protected ConfigReader GetStructuredProperties<_Statement, _NewStatementArgs>(ITargetHolder<BuildTargetNode> holder, ChildItemNode item, StatementFactory<_Statement, _NewStatementArgs> factory, StatementBuilder<_Statement, _NewStatementArgs> builder) where _Statement : StatementBase
	{
		if (item != null)
			return null;

		var folder = holder.Target;
		var model = GetOrCreateFolderData(GetTargetPath(folder));
		// The != true test also covers a missing Tool, because the null-conditional call then
		// yields null.
		if (model.Tool?.IsUpToDate() != true)
		{
			FolderState data;
			var bag = LoadEntries(holder, item, out data);
			var trace = new TargetBacktraceEntry() { RawFilePath = m_Project.ProjectFilePath, LineNumber = 0 };
			var res = new BacktraceContext(null, new[] { trace }, new StatementReference2() { Target = trace, IsShared = true }, null, null, m_Project.ProjectLocation.DisplayPath, null);
			model.Tool = bag.Build<_Statement, _NewStatementArgs>(res, factory, null, builder, this, ListEditorFactory.Instance) ?? throw new Exception("Failed to instantiate structured properties for " + folder.Title);
		}

		return model.Tool;
	}

	/// <summary>
	/// Resolves no package: every name gets the default NonEditableFlag.
	/// </summary>
	public virtual NonEditableFlag ResolvePackage(string name)
	{
		return default(NonEditableFlag);
	}
}

internal class FolderState
{
}

/// <summary>
/// Command handler for one target and an optional initial folder. It answers the new-folder command
/// itself and passes item commands to the project.
/// </summary>
internal class FileCommandHandler : ItemCommandHandler<ConfiguredProject, BuildTargetNode>
{
	public FileCommandHandler(ConfiguredProject project, BuildTargetNode target, string folder = null, RegisterId? state = default(RegisterId?)) : base(project, target, folder)
	{
		// Without a state value, the base class default for State is kept.
		if (state.HasValue)
			State = state.Value;
	}

	public override bool? CanHandleCommand(object param)
	{
		if (param is ResultCode code)
		{
			if (code == ResultCode.NewFolder)
				return true;
		}
		else if (param is RegisterId key)
		{
			return project.CanHandleItem(key, target, initialFolder);
		}

		// ResultCode values other than NewFolder, and parameters of any other type, fall through
		// to the base handler.
		return base.CanHandleCommand(param);
	}

	public override void HandleCommand(CommandContext context, object param)
	{
		if (param is ResultCode code)
		{
			if (code == ResultCode.NewFolder)
				project.Handler.CreateFolder(target, project.GetFilePath(DefaultFolder), initialFolder);
		}
		else if (param is RegisterId key)
		{
			project.ApplyItemChange(key, target, initialFolder);
		}

		// The base handler still runs after NewFolder or an item change has been handled here.
		base.HandleCommand(context, param);
	}
}

internal class FilterFolderNode : SourceFilterNode<ConfiguredProject, Images.ImageIndex, BuildTargetNode>
{
	public FilterFolderNode(ConfiguredProject project, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode filter, ExpandOptions options)
		: base(project, filter, options, Images.ImageIndex.Folder_Filter_Closed, Images.ImageIndex.Folder_Filter_Open)
	{
	}

	protected override void ApplyFilter(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode filter)
	{
		if (filter.Target != null)
		{
			// One handler serves as both the node's Context and its Toolchain; filters without a
			// target get neither.
			var handler = new FileCommandHandler(Project, filter.Target, null, default(RegisterId?));
			Context = handler;
			Toolchain = handler;
			return;
		}

		Context = null;
		Toolchain = null;
	}
}

internal class NormalFolderNode : SourceFolderNode2<ConfiguredProject, Images.ImageIndex, BuildTargetNode>, IBrowsable
{
	public NormalFolderNode(ConfiguredProject project, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode folder, ExpandOptions options)
		: base(project, folder, options, Images.ImageIndex.Folder_Normal_Closed, Images.ImageIndex.Folder_Normal_Open)
	{
	}

	public ConfigureResult Status
	{
		get { return Project.GetConfigureResult(); }
	}

	public string Items
	{
		get { return Label; }
	}

	/// <summary>
	/// Declares a bool Toolchain that hides the inherited one, which is why ApplyFolder assigns
	/// base.Toolchain. It is true whenever the configure result is nonzero.
	/// </summary>
	public bool Toolchain
	{
		get { return (int)Project.GetConfigureResult() != 0; }
	}

	public void DeleteFolder(bool recursive)
	{
		// Deletion is a rename to null, with the recursive flag passed through.
		ProjectGroup result = Project.Handler.RenameItem(Folder, null, recursive);
		DisposeScopes(result);
	}

	public void OnNameChanged(string newName)
	{
	}

	public void RenameFolder(string newName)
	{
		// RenameItem runs first, so a rename that throws leaves the node's segment and ItemPath
		// unchanged.
		ProjectGroup result = Project.Handler.RenameItem(Folder, newName, false);
		Folder.AddSegment(newName);
		DisposeScopes(result);
		ItemPath = result.Root.Target;
	}

	/// <summary>
	/// Disposes the scope of the root operation and of each child operation; Children is guarded
	/// with EnsureNotNull.
	/// </summary>
	private void DisposeScopes(ProjectGroup result)
	{
		result.Root.Scope?.Dispose();
		foreach (FileOperation operation in result.Children.EnsureNotNull())
			operation.Scope?.Dispose();
	}

	protected override void ApplyFolder(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode folder)
	{
		ItemPath = Project.GetFolderPath(folder.FullPath, folder.Target, folder.ParentFolder);
		if (folder.Target != null)
		{
			var handler = new FileCommandHandler(Project, folder.Target, folder.RelativePath, default(RegisterId?));
			Context = handler;
			base.Toolchain = handler;
			return;
		}

		Context = null;
		base.Toolchain = null;
	}
}

internal class FileNode : SourceFileItemBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>
{
	public FileNode(ConfiguredProject project, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode item, ExpandOptions options)
		: base(project, item, options)
	{
	}

	public override void OnRenamed(string newName)
	{
		base.OnRenamed(newName);
		// Tells the project about the new name after the base class has handled the rename.
		Project.OnNodeChanged(Item, newName);
	}

	protected override bool CanEdit
	{
		get
		{
			ConfigureResult status;
			// Editable only when the handler reports a target path for the item.
			return Project.Handler.TryGetStatus(Item, out status);
		}
	}

	public override ConfigureResult ItemKind
	{
		get
		{
			ConfigureResult status;
			if (!Project.Handler.TryGetStatus(Item, out status))
				return ConfigureResult.c;
			return status;
		}
	}

	/// <summary>
	/// Deletion goes through CopyItem with a null name, which records a removal; rename below is
	/// the non-recursive form with the new name.
	/// </summary>
	protected override FileOperation PrepareDelete(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode item, bool recursive)
	{
		return Project.Handler.CopyItem(item, null, recursive);
	}

	protected override FileOperation PrepareRename(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode item, string newName)
	{
		return Project.Handler.CopyItem(item, newName, false);
	}
}

internal class FilterFolderBackend : VirtualFolderNode2<ConfiguredProject, Images.ImageIndex, BuildTargetNode>
{
	public FilterFolderBackend(ConfiguredProject project, VirtualSourceFolder.BackendObject<ConfiguredProject, Images.ImageIndex, BuildTargetNode> folder, IProjectBuilder<ConfiguredProject> builder)
		: base(project, folder, builder, Images.ImageIndex.Folder_Filter_Closed, Images.ImageIndex.Folder_Filter_Open)
	{
	}
}
