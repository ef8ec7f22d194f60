/*
 * Builds the root node of a CMake project tree from a ProjectModel and supplies its property page,
 * drag-and-drop handling and command handler. LoadProjectData runs from the constructor and again
 * on each model reload. It sorts source files into virtual folders taken from the project
 * settings, lets subclasses add items through CollectExtraItems, and then replaces the children.
 * When there is only one target, that target's directory groups take its place; otherwise each
 * target is a child. ProjectCommandHandler turns menu commands into project calls and enables them
 * according to the CMake status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ProjectEngine;

class CMakeProjectItem : ProjectItemBase, ICMakeProjectItem
{
	/// <summary>
	/// CommandHandler is created here before the load. If the load returns false, this handler
	/// stays; a successful load replaces it.
	/// </summary>
	public CMakeProjectItem(ProjectBase engine, ProjectModel model) : base(engine, true)
	{
		Location = new FilePath(engine.ProjectPath, engine.ProjectPath, false);
		ItemKind = HierarchyItemKind.Project;
		ImageIndex = ProjectHost.ImageIndex.CMake;
		// Setting IsFailed here also sets Display, since the setter writes Display together with
		// the image index.
		IsFailed = false;
		CommandHandler = CreateCommandHandler(engine);

		LoadProjectData(model);
	}

	bool _IsFailed;
	public bool IsFailed
	{
		get { return _IsFailed; }
		// Failed shows the full path plus " (failed)". Otherwise only the file name is shown, e.g.
		// "C:\src\demo\app.proj" becomes "app".
		set
		{
			ImageIndex = value ? ProjectHost.ImageIndex.CMakeError : ProjectHost.ImageIndex.CMake;
			Display = value ? Location.Path + " (failed)" : System.IO.Path.GetFileNameWithoutExtension(Location.Path);
			_IsFailed = value;
		}
	}

	public VisualGDB.VisualGDBSettings.CMakeAPIType CMakeApi { get; private set; }

	/// <summary>
	/// Walks the folder tree depth-first, building one SourceFilter per folder. Each folder's
	/// filter goes into its parent's Subfilters list, or into result at the top level. Each listed
	/// path maps to its folder's filter; if a path appears in two folders, the one visited later
	/// wins because the indexer overwrites.
	/// </summary>
	static void FillFolderContents(List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders, List<SourceFilterItem.SourceFilter> result, SourceFilterItem.SourceFilter parent, Dictionary<string, SourceFilterItem.SourceFilter> folderContents)
	{
		foreach (var folder in folders.EnsureNotNull())
		{
			var filter = new SourceFilterItem.SourceFilter(folder, parent);
			result.Add(filter);
			foreach (var path in folder.Contents)
				folderContents[path] = filter;
			FillFolderContents(folder.Subfolders, filter.Subfilters, filter, folderContents);
		}
	}

	/// <summary>
	/// Returns false and leaves the children untouched when the data is not a
	/// ProjectModel or has no targets. CMakeApi is still updated in the no-targets
	/// case.
	/// </summary>
	public override bool LoadProjectData(object data)
	{
		var updatedModel = data as ProjectModel;
		if (updatedModel == null)
			return false;

		CMakeApi = updatedModel.API;

		if (updatedModel.Targets.Length == 0)
			return false;

		List<SourceFilterItem.SourceFilter> rootFilters = new List<SourceFilterItem.SourceFilter>();

		Dictionary<string, SourceFilterItem.SourceFilter> folderContents = null;
		// When there are no virtual folders, files keep their previous VirtualFolder and
		// folderContents stays null for CollectExtraItems.
		if ((_Engine.Settings.VirtualFolders?.Count ?? 0) > 0)
		{
			folderContents = new Dictionary<string, SourceFilterItem.SourceFilter>();
			FillFolderContents(_Engine.Settings.VirtualFolders, rootFilters, null, folderContents);
			foreach (var file in updatedModel.SourceFiles)
			{
				// Matching is by exact RelativePath key, so a file whose path is spelled
				// differently from the folder entry is left unassigned.
				if (folderContents.TryGetValue(file.RelativePath, out SourceFilterItem.SourceFilter filter))
				{
					filter.Files.Add(file);
					file.VirtualFolder = filter;
				}
				else
					file.VirtualFolder = null;
			}
		}

		var updatedTargets = updatedModel.Targets;
		// Only the root filters become items; subfilters are reached through their parents.
		var extraItems = rootFilters.Cast<BuildRequest3>().ToList();
		rootFilters = null;
		// The ref lets a subclass replace or trim the target array before the count check below.
		CollectExtraItems(extraItems, updatedModel, folderContents, ref updatedTargets);

		IEnumerable<BuildRequest3> targetItems;
		// With one target, its source groups are shown directly under the project instead of under
		// a single target node.
		if (updatedTargets.Length == 1)
		{
			updatedTargets[0].EnsureInitiailzed();
			targetItems = GroupTargetsByPaths(_Engine.GlobalSettings.GroupTargetsByPaths, updatedTargets[0].WorkingDirectory, updatedTargets[0].ProjectDirectory, null, null);
		}
		else
			targetItems = updatedTargets;

		// Children are ordered as virtual folders and extra items first, then targets or groups,
		// then the global project model items.
		UpdateSubItems(extraItems.Cast<BuildRequest3>().Concat(targetItems).Concat(_Engine.CreateGlobalProjectModel()));
		CommandHandler = CreateCommandHandler(_Engine);
		return true;
	}

	protected virtual ProjectCommandHandler CreateCommandHandler(ProjectBase engine)
	{
		return new ProjectCommandHandler(engine);
	}

	protected virtual void CollectExtraItems(List<BuildRequest3> items, ProjectModel model, Dictionary<string, SourceFilterItem.SourceFilter> folderContents, ref ProjectModel.BuildTarget[] updatedTargets) { }

	public override PropertyBag GetBrowseObject()
	{
		return new PropertyBag2(new BrowseObject(this), DisplayName, "CMake Project") { AdditionalProperties = _Engine.GetGUIFolderDescriptors() };
	}

	public DropEffect GetSelectionStatus(IEnumerable<DataItem> items)
	{
		// An empty selection, or one whose first element is null, gives None.
		if (items.FirstOrDefault() != null)
		{
			// Only a move when every dragged item is backed by a SourceFileItem2. Any other item
			// rejects the whole drop.
			if (items.Select(i => i.ModelItem).OfType<SourceFileItem2>().Count() == items.Count())
				return DropEffect.Move;
		}
		return DropEffect.None;
	}

	public void ApplySelection(IEnumerable<DataItem> items, DropEffect state)
	{
		// Dropping files on the project node takes them out of every virtual folder, which puts
		// them back at the top level.
		foreach (var item in items.Select(i => i.ModelItem).OfType<SourceFileItem2>())
			SourceFilterItem.RemoveFileFromFolders(item, _Engine.Settings.VirtualFolders);

		// The refresh requests come after the folder edits so that the rebuilt tree shows the new
		// folder contents.
		_Engine.QueueProjectRefresh();
		_Engine.RetriggerConfigurationRefresh(false);
		var firstItem = items.OfType<ProjectItem>().FirstOrDefault();
		if (firstItem != null)
			_Engine.NavigateToItem(((HierarchyNode<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>)firstItem).Location, false);
	}

	public class BrowseObject
	{
		readonly CMakeProjectItem _Item;

		public string FullPath
		{
			get { return _Item._Engine.ProjectPath; }
		}

		public CompilerOption StartupTarget
		{
			get { return _Item._Engine.StartupTarget; }
		}

		[PropertyDescription("Code Model API", null)]
		public VisualGDB.VisualGDBSettings.CMakeAPIType UsedAPI
		{
			get { return _Item.CMakeApi; }
		}

		public BrowseObject(CMakeProjectItem rootCodeModelItem)
		{
			_Item = rootCodeModelItem;
		}
	}

	/// <summary>
	/// Handles the project node's own commands and passes any other command to the base handler.
	/// </summary>
	protected class ProjectCommandHandler : AddProjectItemBase, IItemCommandProvider, CommandHandlerBase
	{
		public ProjectCommandHandler(ProjectBase engine) : base(engine, default(FilePath))
		{
		}

		public override object DefaultTag
		{
			get { return null; }
		}

		public override void ExecuteAction(CommandContext args, object command)
		{
			if (command is ItemCommand itemCommand)
			{
				switch (itemCommand)
				{
					// ItemCommand cases break rather than return, so the command still reaches
					// base.ExecuteAction afterwards.
					case ItemCommand.Reconfigure:
						Project.Reconfigure(false);
						break;
					case ItemCommand.ReconfigureClean:
						Project.Reconfigure(true);
						break;
					case ItemCommand.ReloadCodeModel:
					case ItemCommand.ReloadCodeModelClean:
						Project.ReloadCodeModel(itemCommand == ItemCommand.ReloadCodeModelClean, null);
						break;
					case ItemCommand.BuildProject:
						Project.Build(null, VirtualProjectBuildType.Build, true, false, false);
						break;
					case ItemCommand.StopConfiguration:
						Project.StopConfiguration();
						break;
					case ItemCommand.AddVirtualFolder:
						// Every folder added here gets the same fixed name, and the navigation
						// path below is built from that name.
						Project.Settings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = "New Virtual Folder" });
						Project.QueueProjectRefresh();
						Project.RetriggerConfigurationRefresh(false);
						Project.NavigateToItem(new FilePath("vfolder://New Virtual Folder"), true);
						break;
					case ItemCommand.AddTarget:
						Project.ProjectEditor.AddTarget(null);
						break;
					case ItemCommand.AddNewSubdirectory:
					case ItemCommand.AddExistingSubdirectory:
						Project.AddSubdirectory(itemCommand);
						break;
					case ItemCommand.OpenCMakeLists:
						Project.OpenCMakeLists();
						break;
				}
			}

			if (command is ProjectCommand projectCommand && projectCommand == ProjectCommand.Refresh)
			{
				Project.Refresh();
				return;
			}

			base.ExecuteAction(args, command);
		}

		public MenuItemInfo[] GetCommandItems(object group)
		{
			// Only the startup-targets group gets menu items; any other group returns null.
			if (group is DynamicCommandGroup commandGroup && commandGroup == DynamicCommandGroup.StartupTargets)
				return Project.GetStartupTargetMenuItems(null);
			return null;
		}

		public override bool? GetCheckedState(object command)
		{
			if (command is ItemCommand itemCommand)
			{
				// These states depend on the status. Reconfigure and reload need a status other
				// than Busy. A clean reconfigure needs Failed, stopping needs Busy, and building
				// needs Ready.
				switch (itemCommand)
				{
					case ItemCommand.Reconfigure:
					case ItemCommand.ReloadCodeModel:
					case ItemCommand.ReloadCodeModelClean:
						return Project.Status.State != CMakeStatus.Busy;
					case ItemCommand.ReconfigureClean:
						return Project.Status.State == CMakeStatus.Failed;
					case ItemCommand.StopConfiguration:
						return Project.Status.State == CMakeStatus.Busy;
					case ItemCommand.AddVirtualFolder:
					case ItemCommand.AddTarget:
					case ItemCommand.AddNewSubdirectory:
					case ItemCommand.AddExistingSubdirectory:
					case ItemCommand.OpenCMakeLists:
						return true;
					case ItemCommand.BuildProject:
						return Project.Status.State == CMakeStatus.Ready;
				}
			}

			if (command is ProjectCommand projectCommand && projectCommand == ProjectCommand.Refresh)
				return true;

			return base.GetCheckedState(command);
		}
	}
}
