/*
 * Builds the CMake project tree's root node and its reference nodes. The root node reads a code
 * model reply and lists virtual folders first, then either one project's targets grouped by path
 * or every project as is, then nested solution subitems. A reference node finds and blanks the
 * matching argument in its owning target's PRIVATE target_link_libraries() calls, then updates and
 * saves the user changes. The root's command handler sends menu commands to the shared project
 * service and reports a state for each command based on kernel mode. Dropping virtual folders on
 * the root moves them to the top level, refreshes the tree and saves.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using VisualGDB.Backend.Subsystems.Build.CMake;
using MeldeTia.Tools;

class CMakeReference : FileItemBase, IProjectNodeExtension
{
	/// <summary>
	/// The code model reference shown by this node; the browse object and RemoveReference read it.
	/// </summary>
	VisualGDB.Message.Reply.CodeModel.ReconstructedReference _Reference;

	public CMakeReference(ProjectBase sps, VisualGDB.Message.Reply.CodeModel.ReconstructedReference reference) : base(sps, false)
	{
		Context = CMakePropertyPageContexts.CMakeProject;
		_Name = reference.ShortName;
		NodeImageIndex = ImageIndex.Reference;

		_Reference = reference;
		IsReferenceValid(reference);
	}

	/// <summary>
	/// Returns false for null or for anything that is not a ReconstructedReference, and true
	/// otherwise; the reference's fields are not checked.
	/// </summary>
	public override bool IsReferenceValid(object content)
	{
		var reference = content as VisualGDB.Message.Reply.CodeModel.ReconstructedReference;
		if (reference == null)
			return false;

		return true;
	}

	/// <summary>
	/// This method is called to get the data for properties in the browse properties window.
	/// </summary>
	/// <returns>An object that has properties that are shown in the browse properties window.</returns>
	public override PropertyBag CreateProperties()
	{
		return new PropertyBag2(new BrowseObject(this), Name, "CMake Reference");
	}

	public class BrowseObject
	{
		CMakeReference _Item;

		public BrowseObject(CMakeReference sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		/// <summary>
		/// Gives null rather than throwing when no reference is stored; RawPath below does the
		/// same.
		/// </summary>
		public string FullPath => _Item._Reference?.FullPath;

		public string RawPath => _Item._Reference?.RawPath;
	}

	public NodeKind Kind => NodeKind.Reference;
	public string Description => null;
	public bool IsReadOnly => false;

	/// <summary>
	/// Throws before any prompt if the reference has no related target or no matching link argument
	/// is found; otherwise it asks the user, and only a Yes edits the CMake files and user changes.
	/// </summary>
	public void RemoveReference(bool prompt)
	{
		var t = _Reference.RelatedTarget;
		if (t == null)
			throw new Exception($"Could not locate a target corresponding to {_Reference.FullPath}");

		// The edit goes to the directory of the owning target, the one that links the library, not
		// to the referenced target.
		var utd = _Sps.CMakeUserChanges.EnsureTargetDirectory(_Reference.OwningTarget);

		var calls = utd.GetCallsForTarget("target_link_libraries", "PRIVATE");

		string targetName = _Reference.RelatedTarget.name;

		// Looks through the arguments of every matching call and takes the first whose content
		// equals the target name exactly, so an argument "mylib" matches only a target named
		// "mylib".
		var node = calls.Calls.SelectMany(c => c.Arguments).FirstOrDefault(a => a.content == targetName);

		if(node == null)
		{
			// Second try, used when the library is listed under its target directory name instead
			// of its target name.
			string fn = _Sps.CMakeUserChanges.GetTargetDirectoryName(_Reference.RelatedTarget);

			node = calls.Calls.SelectMany(c=>c.Arguments).FirstOrDefault(a=>a.content==fn);
		}

		if (node == null)
			throw new Exception($"Unable to locate a direct reference to {_Reference.ShortName} among target_link_libraries() statements for {_Reference.OwningTarget.name}");

		if(UserPrompt.YesNo($"Remove reference to {_Reference.ShortName }?"))
		{
			// Clears the argument's text rather than deleting the node; Commit then writes the
			// edit.
			node.SetContent("");
			node.Commit();

			// Throws after the CMake edit has been committed if no changes collection exists for
			// the owning target.
			var changes = _Sps.CMakeUserChanges.GetDirectoryChanges(_Reference.OwningTarget) ?? throw new Exception("Could not locate changes collection for target");

			// The short name leaves the imported-library list and the target's full path leaves
			// the dependencies, so the saved user changes record the removal.
			changes.ImportedLibraries.Remove(_Reference.ShortName);
			changes.Dependencies.Remove(_Reference.RelatedTarget.FullPath);
			_Sps.SaveCMakeUserChangesAsync(false);
		}
	}

	public void SetValue(string newName)
	{
		throw new NotSupportedException();
	}

	public void Rename(string fileMemberName)
	{
		
	}
}

class CMakeProject : FileItemBase, IDropTargetItem
{
	bool _HasFailed;

	/// <summary>
	/// Setting this also changes the icon and label: failed shows the full root path plus "
	/// (failed)", otherwise the file name without extension, so "/src/app" becomes "app".
	/// </summary>
	public bool HasFailed
	{
		get
		{
			return _HasFailed;
		}
		set
		{
			NodeImageIndex = value ? ImageIndex.Error : ImageIndex.CMake;
			_Name = value ? _FilePath.FullPath + " (failed)" : Path.GetFileNameWithoutExtension(_FilePath.FullPath);
			_HasFailed = value;
		}
	}

	public class BrowseObject
	{
		CMakeProject _Item;

		public string FullPath
		{ get { return _Item._Sps.CMakeRootPath; } }

		public StartupTargetSelection StartupTarget
		{ get { return _Item._Sps.StartupTarget; } }

		public BrowseObject(CMakeProject rootCodeModelItem)
		{
			_Item = rootCodeModelItem;
		}
	}

	public CMakeProject(ProjectBase sps, VisualGDB.Message.Reply.CodeModel model) :
		base(sps, true)
	{
		// Must be set before HasFailed below, because the HasFailed setter reads
		// _FilePath.FullPath.
		_FilePath = new ProjectPath(sps.CMakeRootPath, sps.CMakeRootPath, false);

		Context = CMakePropertyPageContexts.CMakeProjectProperties;
		NodeImageIndex = ImageIndex.CMake;
		HasFailed = false;
		_CommandHandler = new ProjectCommandHandler(sps);
		// On success LoadCodeModel replaces the handler made above; on failure the first handler
		// stays and no subitems are set.
		LoadCodeModel(model);
	}

	public override bool LoadCodeModel(object content)
	{
		var model = content as VisualGDB.Message.Reply.CodeModel;
		if (model == null)
			return false;

		// Only the first configuration is used; returns false, with subitems unchanged, if there
		// is no configuration or it has no projects.
		var configuration = model.configurations?.FirstOrDefault();
		if ((configuration?.projects?.Length ?? 0) == 0)
			return false;

		var allVirtualFolders = new List<CMakeVirtualFolders.Folder>();
		// Folder nodes and target claims are rebuilt only when settings hold at least one virtual
		// folder; otherwise ClaimingVirtualFolder on targets is left as it was.
		if((_Sps.CMakeSettings.VirtualFolders?.Count ?? 0) > 0)
		{
			var foldersByID = new Dictionary<string, CMakeVirtualFolders.Folder>();
			PopulateVirtualFoldersRecursively(_Sps.CMakeSettings.VirtualFolders, allVirtualFolders, null, foldersByID);

			// Each target found by its IDForVirtualFolders joins that folder and records it; every
			// other target has its claim cleared.
			foreach(var t in configuration.projects.SelectMany(p=> p.targets.EnsureNotNull()))
			{
				if (foldersByID.TryGetValue(t.IDForVirtualFolders, out var folder))
				{
					folder.Targets.Add(t);
					t.ClaimingVirtualFolder = folder;
				}
				else
					t.ClaimingVirtualFolder = null;
			}
		}

		IEnumerable<ProjectItemProvider> projects;
		// With a single project, its targets are grouped by path under its source directory;
		// ComputeRelativeTargetPaths must run before grouping.
		if (configuration.projects.Length == 1)
		{
			var project = configuration.projects[0];
			project.ComputeRelativeTargetPaths();
			projects = GroupTargetsRecursively(_Sps.CMakeProjectHierarchy.GroupTargetsByPaths, project.sourceDirectory, project.UnclaimedTargets, null, null);
		}
		else
			projects = configuration.projects;

		// Order in the tree: virtual folders, then projects or grouped targets, then nested
		// solution subitems.
		SetSubitems(allVirtualFolders.Cast<ProjectItemProvider>().Concat(projects).Concat(_Sps.GetNestedSolutionSubitems()));

		_CommandHandler = new ProjectCommandHandler(_Sps);
		return true;
	}

	/// <summary>
	/// Depth-first: each settings folder becomes a node added to output, with child nodes going
	/// into the parent's _Children. Each content ID maps to its folder, and a later folder listing
	/// the same ID overwrites the earlier mapping.
	/// </summary>
	private static void PopulateVirtualFoldersRecursively(List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders, List<CMakeVirtualFolders.Folder> output, CMakeVirtualFolders.Folder parent, Dictionary<string, CMakeVirtualFolders.Folder> foldersByID)
	{
		foreach (var f in folders.EnsureNotNull())
		{
			var node = new CMakeVirtualFolders.Folder(f, parent);
			output.Add(node);

			foreach (var id in f.Contents)
				foldersByID[id] = node;

			PopulateVirtualFoldersRecursively(f.Subfolders, node._Children, node, foldersByID);
		}
	}

    /// <summary>
    /// This method is called to get the data for properties in the browse properties window.
    /// </summary>
    /// <returns>An object that has properties that are shown in the browse properties window.</returns>
    public override PropertyBag CreateProperties()
	{
		return new PropertyBag2(new BrowseObject(this), Name, "CMake Project") { AdditionalProperties = _Sps.GetCMakeProjectCommands() };
	}

	public ItemState GetDropEffect(IEnumerable<ISketchTab> items)
	{
		// Accepts only a non-empty set in which every item is a VirtualFolderItem; an empty set or
		// any other item type is rejected.
		if (items.FirstOrDefault() != null && items.OfType<VirtualFolderItem>().Count() == items.Count())
			return ItemState.Accepted;
		return ItemState.Rejected;
	}

	public void DropItems(IEnumerable<ISketchTab> items, ItemState state)
	{
		foreach (var item in items.OfType<VirtualFolderItem>())
			CMakeVirtualFolders.MoveToRoot(item, _Sps.CMakeSettings.VirtualFolders);

		// The tree is refreshed before the first dropped folder is selected by its path.
		_Sps.RefreshCMakeProjectTree();
		_Sps.SaveCMakeUserChangesAsync(false);

		var first = items.OfType<VirtualFolderItem>().FirstOrDefault();
		if (first != null)
			_Sps.SelectItem(first._FilePath, false);
	}

	private class ProjectCommandHandler : AddProjectItemBase
	{
		public ProjectCommandHandler(ProjectBase sps) : base(sps, default(FilePath))
		{
		}

		public override object DefaultTag => null;

		public override void ExecuteAction(CommandContext sender, object command)
		{
			if (command is CommandID cmd)
			{
				switch (cmd)
				{
					case CommandID.ReloadProject:
						Service.RegenerateCMakeProject(false);
						break;
					case CommandID.ReloadProjectFull:
						Service.RegenerateCMakeProject(true);
						break;
					case CommandID.Reconfigure:
						Service.ReconfigureCMake();
						break;
					case CommandID.EditSettings:
						Service.ShowSettingsWindow(null, SettingsPage.CMake, true, false);
						break;
					case CommandID.SwitchConfiguration:
						Service.SwitchCMakeConfiguration();
						break;
					case CommandID.AddVirtualFolder:
						// Adds a folder named "New Virtual Folder", refreshes and saves, then
						// selects it through a vfolder path built from that same name.
						Service.CMakeSettings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = "New Virtual Folder" });
						Service.RefreshCMakeProjectTree();
						Service.SaveCMakeUserChangesAsync(false);
						Service.SelectItem(new ProjectPath("vfolder://New Virtual Folder"), true);
						break;
					case CommandID.EditUserChanges:
						Service.CMakeUserChanges.EditChangesFile(null);
						break;
					case CommandID.DisableTarget:
					case CommandID.EnableTarget:
						Service.ApplyTargetCommand(cmd);
						break;
					case CommandID.CleanCache:
						Service.ClearCMakeCache();
						break;
				}
			}

			// Only Refresh returns early; CommandID commands still reach base.ExecuteAction after
			// their case runs.
			if (command is StandardCommand standardCommand && standardCommand == StandardCommand.Refresh)
			{
				Service.RefreshCMakeProject();
				return;
			}

			base.ExecuteAction(sender, command);
		}

		/// <summary>
		/// Reload and Reconfigure depend on the mode not being Unconfigured; ReloadProjectFull
		/// needs Remote, SwitchConfiguration needs Unconfigured and EditSettings needs Local.
		/// Folder, user change, target and cache commands always give true; other commands go to
		/// the base class.
		/// </summary>
		public override bool? GetCheckedState(object command)
		{
			if (command is CommandID cmd)
			{
				switch (cmd)
				{
					case CommandID.ReloadProject:
					case CommandID.Reconfigure:
						return Service.KernelSettings.Mode != KernelMode.Unconfigured;
					case CommandID.ReloadProjectFull:
						return Service.KernelSettings.Mode == KernelMode.Remote;
					case CommandID.SwitchConfiguration:
						return Service.KernelSettings.Mode == KernelMode.Unconfigured;
					case CommandID.AddVirtualFolder:
					case CommandID.EditUserChanges:
					case CommandID.DisableTarget:
					case CommandID.EnableTarget:
					case CommandID.CleanCache:
						return true;
					case CommandID.EditSettings:
						return Service.KernelSettings.Mode == KernelMode.Local;
				}
			}
			else if (command is StandardCommand standardCommand && standardCommand == StandardCommand.Refresh)
				return true;

			return base.GetCheckedState(command);
		}
	}
}
