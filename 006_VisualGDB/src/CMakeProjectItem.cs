/*
 * Shows a CMake project's root as a tree node. Its children are rebuilt from a ProjectModel
 * snapshot each time MatchesSource runs. Virtual folders from the project settings come first and
 * claim the targets listed in them. Next come either the single project's targets or one node per
 * project, then the project's own virtual folders. Dropped items are taken out of virtual folders,
 * and project commands are enabled from the build state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ProjectEngine;

internal class ModelSnapshot : ProjectItemNode, IBrowsableItem
{
	private bool _HasFailed;

	public bool HasFailed
	{
		get { return _HasFailed; }
		// The icon, label and backing field change together. For a project file "CMakeLists.txt",
		// true shows "CMakeLists.txt (failed)" and false shows "CMakeLists".
		set
		{
			Metadata = value ? ProjectHost.ImageIndex.CMakeError : ProjectHost.ImageIndex.CMake;
			ShortName = value ? ItemPath.FileName + " (failed)" : System.IO.Path.GetFileNameWithoutExtension(ItemPath.FileName);
			_HasFailed = value;
		}
	}

	public VisualGDBSettings.CMakeAPIType CodeModelApi { get; private set; }

	/// <summary>
	/// MatchesSource runs at once so the node has children from the start. Its result is ignored,
	/// so a model without projects leaves the node empty.
	/// </summary>
	public ModelSnapshot(ProjectBase root, ProjectModel model)
		: base(root, true)
	{
		ItemPath = new FilePath(root.ProjectFilePath, root.ProjectFilePath, false);
		Source = ItemCategory.Project;
		Metadata = ProjectHost.ImageIndex.CMake;
		HasFailed = false;
		Context = CreateCommandTarget(root);
		MatchesSource(model);
	}

	/// <summary>
	/// Walks the folder settings depth-first, mirroring each folder as a tree folder under its
	/// parent. Each listed file key is mapped to its folder, so a key listed in two folders ends up
	/// with the one visited last.
	/// </summary>
	static void PopulateFolders(List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> mfolders, List<SourceFileItem.VirtualFolder> children, SourceFileItem.VirtualFolder parent, Dictionary<string, SourceFileItem.VirtualFolder> affectedItems)
	{
		foreach (var f in (mfolders).EnsureNotNull())
		{
			SourceFileItem.VirtualFolder item = new SourceFileItem.VirtualFolder(f, parent);
			children.Add(item);

			foreach (string file in f.Contents)
				affectedItems[file] = item;

			PopulateFolders(f.Subfolders, item.Subfolders, item, affectedItems);
		}
	}

	/// <summary>
	/// Returns false for anything but a ProjectModel, or for a model with no projects; CodeModelApi
	/// is still updated in that second case. On success the children are replaced and a fresh
	/// command target is created.
	/// </summary>
	public override bool MatchesSource(object entry)
	{
		var ce = entry as ProjectModel;
		if (ce == null)
			return false;
		CodeModelApi = ce.ApiType;

		if (ce.Projects.Length == 0)
			return false;

		List<SourceFileItem.VirtualFolder> mfolders = new List<SourceFileItem.VirtualFolder>();
		Dictionary<string, SourceFileItem.VirtualFolder> affectedItems = null;

		// With no virtual folders configured, affectedItems stays null and the targets'
		// ParentFolder values are left untouched.
		if ((Project.CMakeSettings.ProjectModeSettings.VirtualFolders?.Count ?? 0) > 0)
		{
			affectedItems = new Dictionary<string, SourceFileItem.VirtualFolder>();
			PopulateFolders(Project.CMakeSettings.ProjectModeSettings.VirtualFolders, mfolders, null, affectedItems);

			// Targets not listed in any folder have ParentFolder cleared, so a target removed from
			// a folder stops pointing at it after the refresh.
			foreach (var item in ce.AllTargets)
			{
				if (affectedItems.TryGetValue(item.TargetKey, out SourceFileItem.VirtualFolder parent))
				{
					parent.Items.Add(item);
					item.ParentFolder = parent;
				}
				else
					item.ParentFolder = null;
			}
		}

		var targets = ce.Projects;
		List<BuildRequest3> folderItems = mfolders.Cast<BuildRequest3>().ToList();
		// A subclass hook that may filter the folder items or swap the targets array; the base
		// version changes nothing.
		ApplyVirtualFolderFilter(folderItems, ce, affectedItems, ref targets);

		IEnumerable<BuildRequest3> topLevelItems;
		// With exactly one project, its targets sit directly under the root, grouped by path if
		// the view setting asks for it. With several projects, each project node appears instead.
		if (targets.Length == 1)
		{
			targets[0].AssignBuildPaths();
			topLevelItems = BuildItems(Project.ViewSettings.GroupTargetsByPaths, targets[0].SourceDirectory, targets[0].ActiveTargets, null, null);
		}
		else
			topLevelItems = targets;

		UpdateChildren(folderItems.Concat(topLevelItems).Concat(Project.GetVirtualFolders()));
		Context = CreateCommandTarget(Project);
		return true;
	}

	protected virtual CMakeProjectCommands CreateCommandTarget(ProjectBase root)
	{
		return new CMakeProjectCommands(root);
	}

	protected virtual void ApplyVirtualFolderFilter(List<BuildRequest3> items, ProjectModel model, Dictionary<string, SourceFileItem.VirtualFolder> affectedItems, ref ProjectModel.ProjectNode2[] targets)
	{
	}

	public override BrowseObjectBase Validate()
	{
		return new ItemSet(new BrowseObject(this), Label, "CMake Project") { Entries = Project.GetPropertyEntries() };
	}

	/// <summary>
	/// Only a non-empty selection whose items all carry an ILinkable model item may be dropped
	/// here; an empty selection is denied.
	/// </summary>
	public SetupOptions GetSelectionStatus(IEnumerable<DataItem> items)
	{
		if (items.FirstOrDefault() != null)
		{
			if (items.Select(x => x.ModelItem).OfType<ILinkable>().Count() == items.Count())
				return SetupOptions.Allowed;
		}
		return SetupOptions.Denied;
	}

	/// <summary>
	/// Dropping onto the root takes the items out of every virtual folder. The settings file update
	/// is requested and the tree is refreshed before the first dropped target is selected, so that
	/// target's node exists again.
	/// </summary>
	public void ApplySelection(IEnumerable<DataItem> items, SetupOptions dropEffect)
	{
		foreach (var item in items.Select(x => x.ModelItem).OfType<ILinkable>())
		{
			SourceFileItem.RemoveFromFolders(item, Project.CMakeSettings.ProjectModeSettings.VirtualFolders);
		}
		Project.RequestConfigurationFileUpdate();
		Project.RefreshTree(false);

		CMakeTargetItem target = items.OfType<CMakeTargetItem>().FirstOrDefault();
		if (target != null)
			Project.FileLoader?.Select(target.ItemPath.ToLocation(), false);
	}

	public class BrowseObject
	{
		private ModelSnapshot _Item;

		public string FullPath
		{
			get { return _Item.Project.ProjectFilePath; }
		}

		public ItemReference StartupTarget
		{
			get { return _Item.Project.StartupTargetChoice; }
		}

		[PropertyDisplay("Code Model API", null)]
		public VisualGDB.VisualGDBSettings.CMakeAPIType UsedAPI => _Item.CodeModelApi;

		public BrowseObject(ModelSnapshot rootCodeModelItem)
		{
			_Item = rootCodeModelItem;
		}
	}

	protected class CMakeProjectCommands : AddItemHandler, ICommandQueryHandler, CommandHandlerBase
	{
		public CMakeProjectCommands(ProjectBase root)
			: base(root, default(FilePath))
		{
		}

		public override object ExtraData => null;

		/// <summary>
		/// When a CommandId is handled, control still goes on to base.AddNewItem afterwards. Only
		/// Properties returns early.
		/// </summary>
		public override void AddNewItem(CommandContext context, object command)
		{
			if (command is CommandId)
			{
				CommandId id = (CommandId)command;
				switch (id)
				{
					case CommandId.Configure:
						project.ReloadCodeModel(false);
						break;
					case CommandId.CleanConfigure:
						project.ReloadCodeModel(true);
						break;
					case CommandId.Build:
					case CommandId.Rebuild:
						project.RaiseEvent(id == CommandId.Rebuild ? ProjectBase.ProjectEvent.Rebuild : ProjectBase.ProjectEvent.Build, 0);
						break;
					case CommandId.DebugProject:
						project.LaunchTarget(project.SelectedConfiguration, false, false, null, -1);
						break;
					case CommandId.StopBuild:
						project.CancelBuild();
						break;
					case CommandId.AddVirtualFolder:
						// The folder gets a fixed name. Refreshing first lets the Select call find
						// the node through a path built from that same name.
						project.CMakeSettings.ProjectModeSettings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = "New Virtual Folder" });
						project.RequestConfigurationFileUpdate();
						project.RefreshTree(false);
						project.FileLoader?.Select(new SourcedPath("vfolder://New Virtual Folder"), true);
						break;
					case CommandId.EditSettings:
						project.ConfigureInternal(null, true);
						break;
					case CommandId.OpenSourceFolder:
					case CommandId.OpenBuildFolder:
						project.OpenFolder(id == CommandId.OpenBuildFolder);
						break;
					case CommandId.ReloadCodeModel:
						project.ReloadCodeModel(false);
						break;
				}
			}

			if (command is ActionValue && (ActionValue)command == ActionValue.Properties)
			{
				project.ConfigureInternal(null, false);
				return;
			}

			base.AddNewItem(context, command);
		}

		public CommandDescriptor[] GetDropDownItems(object command)
		{
			if (command is DropDownCommands && (DropDownCommands)command == DropDownCommands.StartupTarget)
				return project.GetStartupTargetCommands(null);
			return null;
		}

		/// <summary>
		/// Configure, Build and Rebuild are blocked while a build is busy. CleanConfigure is
		/// offered only after a failure, and debugging only when idle. Unlisted commands fall
		/// through to the base.
		/// </summary>
		public override bool? QueryCanAdd(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.Configure:
					case CommandId.Build:
					case CommandId.Rebuild:
						return project.Status.State != BuildState.Busy;
					case CommandId.CleanConfigure:
						return project.Status.State == BuildState.Failed;
					case CommandId.StopBuild:
						return project.Status.State == BuildState.Busy;
					case CommandId.AddVirtualFolder:
					case CommandId.EditSettings:
					case CommandId.OpenSourceFolder:
					case CommandId.OpenBuildFolder:
					case CommandId.ReloadCodeModel:
						return true;
					case CommandId.DebugProject:
						return project.Status.State == BuildState.Idle;
				}
			}
			else if (command is ActionValue && (ActionValue)command == ActionValue.Properties)
				return true;

			return base.QueryCanAdd(command);
		}
	}
}
