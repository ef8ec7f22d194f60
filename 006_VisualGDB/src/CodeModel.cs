/*
 * Builds the browse-tree nodes that show a CMake code model: a root node for the whole project, a
 * properties node per project, and a node type for targets. The root node takes a code-model reply
 * and uses only its first configuration. It attaches targets to the user's virtual folders by id.
 * It then either groups a single project's targets by path or lists every project, and passes
 * these with the virtual folders and file list to UpdateItems. A nested command handler maps menu
 * commands to project actions and reports whether each is enabled, while drop handling takes
 * dragged targets out of virtual folders.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;

internal class CMakeProjectNode : FileItemBase, ICodeModelItem
{
	/// <summary>
	/// Backing field for IsFailed; written only through the property setter so the icon and caption
	/// stay in step with it.
	/// </summary>
	private bool isFailed;

	public CMakeProjectNode(CMakeProject a, CMakeServerClient.Message.Reply.CodeModel b) : base(a, true)
	{
		FullPathKey = new FilePath(a.ProjectSPath, a.ProjectSPath, false);
		StockImageIndex = ItemKind.FileGroup;
		OutlineImage = ProjectHost.ImageIndex.CMake;

		// Set through the property rather than the field so OutlineImage and AuxiliaryMetadata get
		// initial values; it must come after FullPathKey is assigned because the setter reads it.
		IsFailed = false;
		// Created before LoadCodeModel so the node has a handler even when loading returns false.
		Commands = new CommandHandler(a);
		LoadCodeModel(b);
	}

	public bool IsFailed
	{
		get { return isFailed; }
		set
		{
			OutlineImage = value ? ProjectHost.ImageIndex.CMakeError : ProjectHost.ImageIndex.CMake;
			// When failed the caption is the full path plus " (failed)"; otherwise it is the bare
			// file name, so "C:\proj\app.txt" gives "app".
			AuxiliaryMetadata = value ? $"{FullPathKey.FullPath} (failed)" : Path.GetFileNameWithoutExtension(FullPathKey.FullPath);
			isFailed = value;
		}
	}

	/// <summary>
	/// Depth-first walk: top-level folders go into result, nested ones into their parent's
	/// ProjectFolder list, and each content id maps to its folder; an id listed in two folders ends
	/// up with the one visited later.
	/// </summary>
	private static void FillInVirtualSolutionFolders(List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> root, List<SourceFilterItem.VirtualFolderModel> result, SourceFilterItem.VirtualFolderModel parent, Dictionary<string, SourceFilterItem.VirtualFolderModel> assignments)
	{
		foreach (var folder in root.EnsureNotNull())
		{
			var visualized = new SourceFilterItem.VirtualFolderModel(folder, parent);
			result.Add(visualized);
			foreach (var item in folder.Contents)
				assignments[item] = visualized;

			FillInVirtualSolutionFolders(folder.Subfolders, visualized.ProjectFolder, visualized, assignments);
		}
	}

	public override bool LoadCodeModel(object oRawCodeModel)
	{
		// Any other input returns false and leaves the current items untouched.
		if (!(oRawCodeModel is CMakeServerClient.Message.Reply.CodeModel rawCodeModel))
			return false;

		// Only the first configuration is read; null configurations or zero projects return false.
		var config = rawCodeModel.configurations?.FirstOrDefault();
		if ((config?.projects?.Length ?? 0) == 0)
			return false;

		var solutionFolders = new List<SourceFilterItem.VirtualFolderModel>();

		// Without configured virtual folders this block is skipped and targets keep whatever
		// ClaimingVirtualFolder they already had.
		if (ProjectHost.ProjectModeSettings.VirtualFolders?.Count > 0)
		{
			var assignments = new Dictionary<string, SourceFilterItem.VirtualFolderModel>();
			FillInVirtualSolutionFolders(ProjectHost.ProjectModeSettings.VirtualFolders, solutionFolders, null, assignments);

			foreach (var target in config.projects.SelectMany(p => p.targets.EnsureNotNull()))
			{
				// Targets are matched on IDForVirtualFolders; unmatched ones are reset to null so
				// claims from an earlier load are cleared.
				if (assignments.TryGetValue(target.IDForVirtualFolders, out var folder))
				{
					folder.ProjectOwnedItems.Add(target);
					target.ClaimingVirtualFolder = folder;
				}
				else
					target.ClaimingVirtualFolder = null;
			}
		}

		IEnumerable<BuildTarget> allTargets;

		// With one project its targets appear directly under the root, grouped relative to its
		// source directory; ComputeRelativeTargetPaths must run before grouping. With several
		// projects each project becomes its own child.
		if (config.projects.Length == 1)
		{
			config.projects[0].ComputeRelativeTargetPaths();
			allTargets = GroupTargetsByPaths(ProjectHost.ItemSettings.GroupTargetsByPaths, config.projects[0].sourceDirectory, config.projects[0].UnclaimedTargets, null, true);
		}
		else
			allTargets = config.projects;

		// Item order is virtual folders, then targets or projects, then the file list.
		UpdateItems(solutionFolders.Cast<BuildTarget>().Concat(allTargets).Concat(ProjectHost.GetFileList()));
		// The handler is rebuilt only after a successful load.
		Commands = new CommandHandler(ProjectHost);
		return true;
	}

	public override IBrowseable CreateBrowseObject()
	{
		return new BrowsePage(new BrowseObject(this), Title, "CMake Project") { Extensions = ProjectHost.GetPropertyPages() };
	}

	public class BrowseObject
	{
		private readonly CMakeProjectNode _Item;

		public string FullPath => _Item.ProjectHost.ProjectSPath;
		public TargetRef StartupTarget => _Item.ProjectHost.StartupTarget;

		public BrowseObject(CMakeProjectNode rootCodeModelItem)
		{
			_Item = rootCodeModelItem;
		}
	}

	public DropEffect GetDropEffect(IEnumerable<IBrowseNode> selectedItems)
	{
		// Accepts a drop only when the selection is non-empty and every item is a CMakeTargetItem.
		if (selectedItems.FirstOrDefault() != null && selectedItems.Count() == selectedItems.OfType<CMakeTargetItem>().Count())
			return DropEffect.AllItemsMatch;
		return DropEffect.NoItemsMatch;
	}

	public void HandleDrop(IEnumerable<IBrowseNode> selectedItems, DropEffect prefiltered)
	{
		// Dropping on the root takes targets out of any virtual folder; state is saved and the
		// tree refreshed before the first target is announced.
		foreach (var fi in selectedItems.OfType<CMakeTargetItem>())
			SourceFilterItem.RemoveFromFolders(fi, ProjectHost.ProjectModeSettings.VirtualFolders);
		((IProjectHost)ProjectHost).SaveStateBackground();
		ProjectHost.Refresh();
		var firstItem = selectedItems.OfType<CMakeTargetItem>().First();
		if (firstItem != null)
			ProjectHost.RaiseSourceChanged(firstItem.FullPathKey, false);
	}

	private class CommandHandler : ProjectItemCreator
	{
		public CommandHandler(CMakeProject a) : base(a, default(FilePath))
		{
		}

		public override int SortOrder => 0;

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId commandId)
			{
				switch (commandId)
				{
					case CommandId.Reload:
						ProjectActions.Reconfigure(false);
						break;
					case CommandId.CleanReload:
						ProjectActions.Reconfigure(true);
						break;
					case CommandId.Unload:
						ProjectActions.Unload();
						break;
					case CommandId.AddVirtualFolder:
						// The new folder always gets this fixed name, and the vfolder path raised
						// after the refresh is built from the same name.
						ProjectActions.ProjectModeSettings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = "New Virtual Folder" });
						((IProjectHost)ProjectActions).SaveStateBackground();
						ProjectActions.Refresh();
						ProjectActions.RaiseSourceChanged(new FilePath("vfolder://New Virtual Folder"), true);
						break;
					case CommandId.OpenSettings:
						ProjectActions.Options.Open(null);
						break;
				}
			}

			// StartDebugging returns here; every other command, including those handled in the
			// switch above, also reaches base.HandleCommand.
			if (command is SecondaryCommandId secondaryId && secondaryId == SecondaryCommandId.StartDebugging)
			{
				ProjectActions.StartDebugSession();
				return;
			}
			base.HandleCommand(context, command);
		}

		/// <summary>
		/// Reload is enabled unless unloaded, CleanReload only when loaded; commands not listed
		/// fall back to the base result.
		/// </summary>
		public override bool? QueryCommandState(object command)
		{
			if (command is CommandId commandId)
			{
				switch (commandId)
				{
					case CommandId.Reload:
						return ProjectActions.State != LinkMode.Unloaded;
					case CommandId.CleanReload:
						return ProjectActions.State == LinkMode.Loaded;
					case CommandId.Unload:
						return ProjectActions.State == LinkMode.Unloaded;
					case CommandId.AddVirtualFolder:
					case CommandId.OpenSettings:
						return true;
				}
			}
			else if (command is SecondaryCommandId secondaryId && secondaryId == SecondaryCommandId.StartDebugging)
				return true;

			return base.QueryCommandState(command);
		}
	}
}


/// <summary>
/// File node over CMake target items whose create and rename operations are forwarded to
/// ProjectHost.
/// </summary>
internal class TargetNode : FileNodeBase<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>
{
	public TargetNode(CMakeProject a, ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeFileItem c, ItemFactory b) : base(a, c, b)
	{
	}

	protected override bool CanShowTargets => ProjectHost.HasOwner(FolderTree);

	protected override TreeNode CreateNode(ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeFileItem item)
	{
		return ProjectHost.DeleteFile(item);
	}

	protected override TreeNode CreateNamedNode(ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeFileItem item, string name)
	{
		return ProjectHost.RenameFile(item, name);
	}

	public override void OnNameChanged(string a)
	{
		base.OnNameChanged(a);
		// After a rename, the upload happens only for nodes whose tree item is a CMakeFilesGroup.
		if (FolderTree.VisualizationItem is CMakeFilesGroup)
			ProjectHost.UploadFile(this);
	}
}


internal class ProjectPropertiesNode : FileItemBase
{
	/// <summary>
	/// Latest project slice given to LoadProject; BrowseObject reads its directories.
	/// </summary>
	private CMakeServerClient.Message.Reply.CodeModel.Project RawModel;

	public ProjectPropertiesNode(CMakeProject a, CMakeServerClient.Message.Reply.CodeModel.Project b) : base(a, true)
	{
		FullPathKey = a.GetSourceFileKey(b.sourceDirectory);
		// A key without a visualizer becomes FilePath.Empty, and LoadProject's Matches check then
		// decides whether items are built.
		if (FullPathKey.Visualizer == null)
			FullPathKey = FilePath.Empty;
		AuxiliaryMetadata = b.name;
		StockImageIndex = ItemKind.FileGroup;
		OutlineImage = ProjectHost.ImageIndex.CMake;
		BadgeImage = ProjectHost.ImageIndex.CMake;
		LoadProject(b);
	}

	public override bool LoadProject(object oChange)
	{
		var rawModelSlice = oChange as CMakeServerClient.Message.Reply.CodeModel.Project;
		if (rawModelSlice == null)
			return false;

		// Stored before the directory check, so browse properties show the newest slice even when
		// items are not rebuilt.
		RawModel = rawModelSlice;
		if (!FullPathKey.Matches(rawModelSlice.sourceDirectory))
			return false;

		RawModel.ComputeRelativeTargetPaths();
		// Uses the same path grouping of unclaimed targets as a single-project root node.
		UpdateItems(GroupTargetsByPaths(ProjectHost.ItemSettings.GroupTargetsByPaths, RawModel.sourceDirectory, rawModelSlice.UnclaimedTargets, null, true));
		return true;
	}

	public override IBrowseable CreateBrowseObject()
	{
		return new BrowsePage(new BrowseObject(this), Title, "CMake Project Properties");
	}

	public class BrowseObject
	{
		private readonly ProjectPropertiesNode _Item;

		public BrowseObject(ProjectPropertiesNode sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => _Item.Title;
		public string Type => "CMake Project";
		public string SourceDirectory => _Item.RawModel.sourceDirectory;
		public string BuildDirectory => _Item.RawModel.buildDirectory;
	}
}
