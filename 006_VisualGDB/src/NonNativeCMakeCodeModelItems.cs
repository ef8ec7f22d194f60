/*
 * Builds the tree items for a CMake project view from a ProjectModel: a root project item,
 * per-file items, and per-target items. CMakeProjectItem.LoadModel turns the virtual folders saved
 * in the project settings into nodes and assigns plain files to them by relative path. It then
 * lets subclasses adjust the node set, and either shows a lone target's items directly or lists
 * every target. Each item has a command handler that routes IDE commands to the shared
 * ProjectContext and returns a per-command state that depends on the build status or on the file's
 * entry flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using VisualGDBExtensibility;
using static VisualGDB.VisualGDBSettings;
using VisualGDB.ProjectEngine;
using MeldeTia.Tools;

using OuterItemLocation = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.VirtualProjectItemFolder;
using SourceFolder = SourceNodeBase<ProjectContext, TreeIcons.ImageIndex, ProjectModel.SourceEntry>.FileNode;


internal class CMakeProjectItem : ProjectItemBase, ISelectionActionHandler
{
	private VisualGDB.VisualGDBSettings.CMakeAPIType m_Type;
	private bool m_CMakeStartFailed;

	/// <summary>
	/// The setter also changes the icon and the display name: a failed project shows its full path
	/// plus " (failed)", otherwise only the file name without extension. The setter reads
	/// CombinedProjectLocation, so that location must be assigned before IsFailed is set.
	/// </summary>
	public bool IsFailed
	{
		get { return m_CMakeStartFailed; }
		set
		{
			_Image = value ? TreeIcons.ImageIndex.Error : TreeIcons.ImageIndex.Project;
			DisplayName = value ? CombinedProjectLocation.FilePath + " (failed)" : System.IO.Path.GetFileNameWithoutExtension(CombinedProjectLocation.FilePath);
			m_CMakeStartFailed = value;
		}
	}

	public CMakeAPIType ApiType
	{
		get { return m_Type; }
		private set { m_Type = value; }
	}

	/// <summary>
	/// CombinedProjectLocation is assigned before IsFailed because the setter reads it. Setting
	/// IsFailed to false also replaces the CMake image assigned just before with the Project icon.
	/// The command handler created here is recreated by LoadModel when loading succeeds.
	/// </summary>
	public CMakeProjectItem(ProjectContext project, ProjectModel context) : base(project, true)
	{
		CombinedProjectLocation = new ItemPath(project.ProjectFile, project.ProjectFile, false);
		_ExpandedImage = FolderImage.Open;
		_Image = TreeIcons.ImageIndex.CMake;
		IsFailed = false;
		CommandHandler = CreateCommandHandler(project);
		LoadModel(context);
	}

	/// <summary>
	/// Walks the saved folders depth first. Each folder becomes a node appended to the list passed
	/// in: the top-level list at the root, otherwise the parent node's Subfolders. Each path in a
	/// folder's Contents maps to that node, and a path listed in two folders keeps the folder
	/// visited last, because the indexer overwrites.
	/// </summary>
	private static void ConstructVirtualFolders(List<OuterItemLocation>  sourceNode, List<VirtualFolders.VirtualFolderNode> topLevelNodes, VirtualFolders.VirtualFolderNode parentNode, Dictionary<string, VirtualFolders.VirtualFolderNode> virtualNodeByContents)
	{
		foreach(OuterItemLocation sourceFolder in sourceNode.EnsureNotNull())
		{
			VirtualFolders.VirtualFolderNode newNode = new VirtualFolders.VirtualFolderNode(sourceFolder, parentNode);
			topLevelNodes.Add(newNode);
			foreach(string sourceItemPath in sourceFolder.Contents)
				virtualNodeByContents[sourceItemPath] = newNode;
			ConstructVirtualFolders(sourceFolder.Subfolders, newNode.Subfolders, newNode, virtualNodeByContents);
		}
	}


	/// <summary>
	/// Returns false when the context is not a ProjectModel or has no targets. ApiType is stored
	/// before the target check, so it is updated even when the model has no targets.
	/// </summary>
	public override bool LoadModel(object context)
	{
		ProjectModel layoutContext = context as ProjectModel;
		if(layoutContext == null)
			return false;

		this.ApiType = layoutContext.APIType;

		if(layoutContext.Targets.Length == 0)
			return false;

		List<VirtualFolders.VirtualFolderNode> topLevelNodes = new List<VirtualFolders.VirtualFolderNode>();
		Dictionary<string, VirtualFolders.VirtualFolderNode> virtualNodeByContents = null;
		// With no saved virtual folders, the lookup stays null and AdjustItems receives null. The
		// files' TransientParentNode values are then left untouched.
		if((OuterProject.Settings.VirtualFolders?.Count ?? 0) > 0)
		{
			virtualNodeByContents = new Dictionary<string, VirtualFolders.VirtualFolderNode>();
			ConstructVirtualFolders(OuterProject.Settings.VirtualFolders, topLevelNodes, null, virtualNodeByContents);

			foreach(ProjectModel.SourceEntry file in layoutContext.PlainFiles)
			{
				VirtualFolders.VirtualFolderNode matchingNode;
				if(virtualNodeByContents.TryGetValue(file.RelativePath, out matchingNode))
				{
					matchingNode.Files.Add(file);
					file.TransientParentNode = matchingNode;
				}
				else
					file.TransientParentNode = null;
			}
		}
		ProjectModel.TargetEntry[] fileNodes = layoutContext.Targets;
		// Cast requires every virtual folder node to be a BuildRequest3; ToList runs the cast at
		// once, so a mismatch would throw here.
		List<BuildRequest3> extraNodes = topLevelNodes.Cast<BuildRequest3>().ToList();
		// Subclasses may append nodes to extraNodes and may replace the targets array through the
		// ref parameter. The single-target check below sees the adjusted array.
		AdjustItems(extraNodes, layoutContext, virtualNodeByContents, ref fileNodes);
		IEnumerable<BuildRequest3> targetNodes;
		// With exactly one target, for example a project with one executable, that target's
		// folders are compressed and its items are grouped directly under the project node. With
		// two or more targets, or none left after AdjustItems, each target entry becomes a child
		// itself.
		if(fileNodes.Length == 1)
		{
			fileNodes[0].CompressFolders();
			targetNodes = GroupChildren(OuterProject.Options.GroupTargetsByPaths, fileNodes[0].SourceDirectory, fileNodes[0].Items, null, null);
		}
		else
			targetNodes = fileNodes;
		// Children are ordered with virtual folders first, then targets or target contents, then
		// the project's additional items.
		SetChildItems(extraNodes.Concat(targetNodes).Concat(OuterProject.GetAdditionalItems()));
		CommandHandler = CreateCommandHandler(OuterProject);
		return true;
	}

	protected virtual CMakeProjectCommandHandler CreateCommandHandler(ProjectContext project) { return new CMakeProjectCommandHandler(project); }

	/// <summary>
	/// Hook that does nothing here; subclasses override it to change nodes before the tree is
	/// built.
	/// </summary>
	protected virtual void AdjustItems(List<BuildRequest3> topLevelNodes, ProjectModel layoutContext, Dictionary<string, VirtualFolders.VirtualFolderNode> virtualNodeByContents, ref ProjectModel.TargetEntry []  fileNodes)
	{
	}

	public override IBrowsable CreateProperties()
	{
		var ret = new ProjectItemBrowsable(new BrowseObject(this), _DisplayName, "CMake Project");
		ret.AdditionalCategories = OuterProject.GetBrowserCategories();
		return ret;
	}

	/// <summary>
	/// Returns Modify only for a non-empty selection whose every Target is an IFileSelectable. For
	/// example, three selected items of which two qualify yield None.
	/// </summary>
	public SelectionState GetSelectionState(IEnumerable<ISelectableItem> nodes)
	{
		if(nodes.FirstOrDefault() != null)
		{
			if(nodes.Select(x => x.Target).OfType<IFileSelectable>().Count() == nodes.Count())
			{
				return SelectionState.Modify;
			}
		}
		return SelectionState.None;
	}

	/// <summary>
	/// Deletes each selected file-selectable target from the saved virtual folders, saves the
	/// settings and refreshes the tree. It then reselects the location of the first selected
	/// SubfolderItem, if any.
	/// </summary>
	public void ExecuteSelectionAction(IEnumerable<ISelectableItem> nodes, SelectionState result)
	{
		foreach(IFileSelectable item in nodes.Select(x => x.Target).OfType<IFileSelectable>())
		{
			VirtualFolders.DeleteVirtualFolder(item, OuterProject.Settings.VirtualFolders);
		}
		OuterProject.SaveSettingsFile();
		OuterProject.RefreshTreeItemChildren(false);
		SubfolderItem folder = nodes.OfType<SubfolderItem>().FirstOrDefault();
		if(folder != null)
			OuterProject.SelectProjectItem(((SourceNodeBase<ProjectContext, TreeIcons.ImageIndex, ProjectModel.SourceEntry>)folder).CombinedProjectLocation, false);
	}

	/// <summary>
	/// Exposes the project's path, startup executable and code model API to the property grid. Each
	/// value is read from the item or the project when it is requested.
	/// </summary>
	public class BrowseObject
	{
		CMakeProjectItem _Item;

		public BrowseObject(CMakeProjectItem rootCodeModelItem)
		{
			_Item = rootCodeModelItem;
		}
		public string FullPath { get { return _Item.OuterProject.ProjectFile; } }
		public CMakeNode StartupTarget { get { return _Item.OuterProject.FirstExecutable; } }

		[PropertyDisplay("Code Model API", null)]
		public CMakeAPIType UsedAPI { get { return _Item.ApiType; } }
	}

	protected class CMakeProjectCommandHandler : AddProjectItemBase, ICommandItemProvider, ICommandTarget
	{
		public CMakeProjectCommandHandler(ProjectContext project) : base(project, default(FilePath))
		{
		}

		public override object DefaultTag { get { return null; } }

		/// <summary>
		/// Handled CommandId values still fall through to base.ExecuteAction after the switch. Only
		/// Reload returns early and skips the base call.
		/// </summary>
		public override void ExecuteAction(CommandContext ctx, object command)
		{
			if(command is CommandId)
			{
				CommandId id = (CommandId)command;
				switch(id)
				{
				case CommandId.StartWithoutDebugging:
					Project.Start(false);
					break;
				case CommandId.StartDebugging:
					Project.Start(true);
					break;
				case CommandId.BuildProject:
				case CommandId.RebuildProject:
					// Build and Rebuild share this call; the flag is true only for RebuildProject.
					Project.Build(id == CommandId.RebuildProject, null);
					break;
				case CommandId.BuildAndRestart:
					Project.BuildAndRun(null, VirtualProjectBuildType.Build, true, false, false);
					break;
				case CommandId.StopBuild:
					Project.StopBuild();
					break;
				case CommandId.NewVirtualFolder:
					// The new folder always gets the same name, and the selection path is built
					// from that same name, so the two must be changed together.
					Project.Settings.VirtualFolders.Add(new OuterItemLocation() { Name = "New Virtual Folder" });
					Project.SaveSettingsFile();
					Project.RefreshTreeItemChildren(false);
					Project.SelectProjectItem(new ItemPath("vfolder://New Virtual Folder"), true);
					break;
				case CommandId.ManageConfigurations:
					Project.BuildSubsystem.ManageConfigurations(null);
					break;
				case CommandId.AddConfiguration:
				case CommandId.EditConfiguration:
					Project.EditConfiguration(id);
					break;
				case CommandId.CleanProject:
					Project.Clean();
					break;
				}
			}
			if(command is UtilityCommands && (UtilityCommands)command == UtilityCommands.Reload)
			{
				((IReloadableProject)Project).Reload();
				return;
			}
			base.ExecuteAction(ctx, command);
		}

		/// <summary>
		/// Only the Configurations group yields items; every other group gets null.
		/// </summary>
		public CommandItem[] GetCommandItems(object group)
		{
			if(group is CommandGroup && (CommandGroup)group == CommandGroup.Configurations)
				return Project.GetConfigurationItems(null);
			return null;
		}

		/// <summary>
		/// Start, Build and Rebuild return true unless a build is busy. StartDebugging returns true
		/// only when idle, StopBuild only when busy, and BuildAndRestart only while debugging.
		/// CommandId values not listed fall through to the base handler.
		/// </summary>
		public override bool? GetCheckedState(object command)
		{
			if(command is CommandId)
			{
				switch((CommandId)command)
				{
				case CommandId.StartWithoutDebugging:
				case CommandId.BuildProject:
				case CommandId.RebuildProject:
					return Project.BuildStatus.State != BuildState.Busy;
				case CommandId.StartDebugging:
					return Project.BuildStatus.State == BuildState.Idle;
				case CommandId.StopBuild:
					return Project.BuildStatus.State == BuildState.Busy;
				case CommandId.NewVirtualFolder:
				case CommandId.ManageConfigurations:
				case CommandId.AddConfiguration:
				case CommandId.EditConfiguration:
				case CommandId.CleanProject:
					return true;
				case CommandId.BuildAndRestart:
					return Project.BuildStatus.State == BuildState.Debugging;
				}
			}
			else if(command is UtilityCommands && (UtilityCommands)command == UtilityCommands.Reload)
				return true;
			return base.GetCheckedState(command);
		}
	}
} //CMakeProjectItem


/// <summary>
/// Tree item for an entry in a source folder. It forwards single-file builds and the exclude and
/// disable flags to the project's build subsystem.
/// </summary>
internal class SourceFileItem2 : AggregateProjectItemBase<ProjectContext, TreeIcons.ImageIndex, ProjectModel.SourceEntry>, ISelectableItem, IEntryProvider<ProjectModel.SourceEntry>
{
	public SourceFileItem2(ProjectContext project, SourceFolder folder, NodeFactory factory) : base(project, folder, factory)
	{
		CommandHandler = new SourceFileCommandHandler(this);
	}

	protected override bool IsAvailable { get { return OuterProject.CanUseCodeModelFileLayoutForSourceFileComputation(AssociatedProjectItem); } }

	/// <summary>
	/// Null when there is no node or its data is not a SourceEntry.
	/// </summary>
	ProjectModel.SourceEntry IEntryProvider<ProjectModel.SourceEntry>.SourceEntry { get { return Node?.Data as ProjectModel.SourceEntry; } }

	object ISelectableItem.Target { get { return Node; } }

	protected override TreeItemBase CreateChildItem(SourceFolder folder, bool isNew)
	{
		return OuterProject.CreateFolderNode(folder);
	}

	protected override TreeItemBase CreateChildItemWithName(SourceFolder folder, string name)
	{
		return OuterProject.CreateNamedFolderNode(folder, name);
	}

	/// <summary>
	/// The base rename runs first, so the project is notified only after the item already carries
	/// the new name, and only for virtual folders.
	/// </summary>
	public override void OnRename(string newName)
	{
		base.OnRename(newName);
		if(AssociatedProjectItem.Data is VirtualFolderData)
			OuterProject.OnVirtualFolderRenamed(this);
	}

	/// <summary>
	/// Returns None when this item has no data, or when any selected item is not a SourceFileItem2
	/// sharing the exact same data object.
	/// </summary>
	public SelectionState GetFileSelectionState(IEnumerable<ISelectableItem> nodes)
	{
		if(AssociatedProjectItem.Data == null)
			return SelectionState.None;
		if(nodes.FirstOrDefault(IsFromOtherSource) != null)
			return SelectionState.None;
		return SelectionState.Modify;
	}

	/// <summary>
	/// Uses the build subsystem's file properties when it returns any, and otherwise the base
	/// properties.
	/// </summary>
	public override IBrowsable CreateFileProperties()
	{
		FilePropertyProvider.Origin origin;
		FileProperty[] properties = OuterProject.BuildSubsystem.GetFileProperties(this, Node.FullPath, out origin);
		if(!properties.IsNullOrEmpty())
		{
			ProjectItemBrowsable result = new ProjectItemBrowsable(new AggregateProjectItemBase<ProjectContext, TreeIcons.ImageIndex, ProjectModel.SourceEntry>.BrowseObject(this), _DisplayName, "Source File Properties");
			result.AdditionalCategories = properties;
			return result;
		}
		return base.CreateFileProperties();
	}

	/// <summary>
	/// A selected item that is not a SourceFileItem2 yields null, which never equals this item's
	/// data. GetFileSelectionState has already returned for null data.
	/// </summary>
	private bool IsFromOtherSource(ISelectableItem item)
	{
		return !ReferenceEquals((item as SourceFileItem2)?.Node?.Data, AssociatedProjectItem.Data);
	}

	private class SourceFileCommandHandler : ICommandTarget
	{
		SourceFileItem2 _Item;

		public SourceFileCommandHandler(SourceFileItem2 item)
		{
			_Item = item;
		}

		public object CommandTarget { get { return null; } }

		public void ExecuteFileCommand(CommandContext ctx, object command)
		{
			if(command is BuildCommands)
			{
				if((BuildCommands)command == BuildCommands.CompileFile)
					_Item.OuterProject.BuildSingleFile(_Item.SourceLocation.FullPath, SingleFileBuildMode.Compile);
			}
			else if(command is CommandId)
			{
				switch((CommandId)command)
				{
				case CommandId.AssembleFile:
					_Item.OuterProject.BuildSingleFile(_Item.SourceLocation.FullPath, SingleFileBuildMode.Assemble);
					break;
				case CommandId.PreprocessFile:
					_Item.OuterProject.BuildSingleFile(_Item.SourceLocation.FullPath, SingleFileBuildMode.Preprocess);
					break;
				case CommandId.ExcludeFromBuild:
					_Item.OuterProject.BuildSubsystem.SetExcludedFromBuild(_Item.Node, true);
					break;
				case CommandId.IncludeInBuild:
					_Item.OuterProject.BuildSubsystem.SetExcludedFromBuild(_Item.Node, false);
					break;
				// The file reference is removed before the node is marked excluded.
				case CommandId.ExcludeAndRemove:
					_Item.OuterProject.RemoveFileReference(_Item.Node);
					_Item.OuterProject.BuildSubsystem.SetExcludedFromBuild(_Item.Node, true);
					break;
				case CommandId.EnableEntry:
					_Item.OuterProject.BuildSubsystem.SetDisabled(_Item.Node.Data, false, _Item.Node.Location);
					break;
				case CommandId.DisableEntry:
					_Item.OuterProject.BuildSubsystem.SetDisabled(_Item.Node.Data, true, _Item.Node.Location);
					break;
				}
			}
		}

		private bool IsRegularFile
		{
			// Generated entries count as irregular, and most per-file commands return false for
			// them.
			get { return !(_Item.Node.Data is GeneratedSourceEntry); }
		}

		/// <summary>
		/// Null means the command is not handled here. CompileFile checks only whether the
		/// subsystem can compile the path and skips the generated-entry test.
		/// </summary>
		public bool? QueryFileCommandState(object command)
		{
			if(command is CommandId)
			{
				SourceFolder node;
				switch((CommandId)command)
				{
				case CommandId.AssembleFile:
					return IsRegularFile && _Item.OuterProject.CanBuildSingleFile(_Item.SourceLocation.FullPath, SingleFileBuildMode.Assemble);
				case CommandId.PreprocessFile:
					return IsRegularFile && _Item.OuterProject.CanBuildSingleFile(_Item.SourceLocation.FullPath, SingleFileBuildMode.Preprocess);
				case CommandId.ExcludeFromBuild:
					if(!IsRegularFile)
						return false;
					node = _Item.Node;
					// Exclude is offered only for an existing node that is not excluded yet;
					// IncludeInBuild below is the exact opposite.
					return node != null && !node.HasFlag(EntryFlags.Excluded);
				case CommandId.ExcludeAndRemove:
					return IsRegularFile && _Item.Node?.HasFlag(EntryFlags.Excluded) == false && _Item.OuterProject.CanRemoveFileReference(_Item.Node);
				case CommandId.IncludeInBuild:
					if(!IsRegularFile)
						return false;
					node = _Item.Node;
					return node != null && node.HasFlag(EntryFlags.Excluded);
				case CommandId.EnableEntry:
					// A missing node counts as not disabled, so EnableEntry returns false and the
					// subsystem is not queried.
					return IsRegularFile && (_Item.Node?.HasFlag(EntryFlags.Disabled) ?? false) && _Item.OuterProject.BuildSubsystem.CanSetDisabled(_Item.Node.Data, false, _Item.Node.Location);
				case CommandId.DisableEntry:
					return IsRegularFile && _Item.Node?.HasFlag(EntryFlags.Disabled) == false && _Item.OuterProject.BuildSubsystem.CanSetDisabled(_Item.Node.Data, true, _Item.Node.Location);
				default:
					return null;
				}
			}
			if(command is BuildCommands)
			{
				if((BuildCommands)command == BuildCommands.CompileFile)
					return _Item.OuterProject.CanBuildSingleFile(_Item.SourceLocation.FullPath, SingleFileBuildMode.Compile);
				return null;
			}
			return null;
		}
	}
} //SourceFileItem2


/// <summary>
/// Tree item for one CMake target, placed at the target's source directory and listing the target's
/// grouped items.
/// </summary>
internal class CMakeTargetPropertiesItem : ProjectItemBase
{
	private ProjectModel.TargetEntry m_Target;

	public CMakeTargetPropertiesItem(ProjectContext project, ProjectModel.TargetEntry target) : base(project, true)
	{
		CombinedProjectLocation = project.GetDirectoryLocation(target.SourceDirectory);
		// An unresolved source directory falls back to the empty location.
		if(CombinedProjectLocation.ResolvedPath == null)
			CombinedProjectLocation = ItemPath.Empty;
		DisplayName = target.Name;
		_ExpandedImage = FolderImage.Open;
		_Image = TreeIcons.ImageIndex.CMake;
		_SelectedImage = TreeIcons.ImageIndex.CMake;
		LoadModel(target);
	}

	public override bool LoadModel(object context)
	{
		ProjectModel.TargetEntry target = context as ProjectModel.TargetEntry;
		if(target == null)
			return false;
		m_Target = target;
		// m_Target is stored before the location check, so the property grid shows the new
		// target's directories even when LoadModel returns false.
		if(!CombinedProjectLocation.Matches(target.SourceDirectory))
			return false;
		m_Target.CompressFolders();
		// Folders are compressed first, then the items are grouped relative to the target's source
		// directory.
		SetChildItems(GroupChildren(OuterProject.Options.GroupTargetsByPaths, m_Target.SourceDirectory, target.Items, null, null));
		return true;
	}

	public override IBrowsable CreateProperties()
	{
		return new ProjectItemBrowsable(new BrowseObject(this), _DisplayName, "CMake Project Properties");
	}

	public class BrowseObject
	{
		CMakeTargetPropertiesItem _Item;

		public BrowseObject(CMakeTargetPropertiesItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name { get { return _Item._DisplayName; } }
		public string Type { get { return "CMake Project"; } }
		public string SourceDirectory { get { return _Item.m_Target.SourceDirectory; } }
		public string BuildDirectory { get { return _Item.m_Target.BuildDirectory; } }
	}
} //CMakeTargetPropertiesItem
