/*
 * Builds and drives the tree node for one CMake target: the constructor picks an icon from the
 * target type, and TrySetTarget installs a command handler and fills the children from
 * CollectSourceItems. CollectSourceItems merges the reported sources, pending added sources and
 * discovered headers, then arranges them by file category, virtual folders or paths, depending on
 * project settings. GetPropertyPagesObject assembles the settings pages. Each nested settings page
 * reads per-target settings by target name and, in EndCommit, writes them back and requests a
 * configuration file update only when something changed. TargetCommandHandler maps build, debug,
 * navigation and folder commands onto project calls.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using VisualGDB.Core.CMakeClient;
using CMakeTarget = CMakeServerClient.Message.Reply.CodeModel.Target;
using BacktraceEntry = CMakeServerClient.Message.Reply.CodeModel.BacktraceEntry;
using ItemDescriptor = SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode;
using ItemGroup = SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FilterCategoryNode;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

partial class PipelineTargetItem : SourceItemBase, IFolderActions, IProjectNode2, IBuildTarget
{
	public bool IsExecutable => targetType == EXECUTABLE;

	public CMakeTarget Target
	{
		get { return target; }
		private set { target = value; }
	}

	/// <summary>
	/// Null-tolerant variant of GetTargetName, which dereferences its argument directly.
	/// </summary>
	public static string GetTargetNameOrNull(CMakeTarget t) => t == null ? null : t.name;

	/// <summary>
	/// Opens a new edit session on each call, so each IBuildTarget member below reads options
	/// through its own session.
	/// </summary>
	public virtual CMakeSubsystemBase.TargetEditSession GetTargetModel() => Project.CodeModelProxy.EditTarget(Target);

	public static string GetTargetName(CMakeTarget t) => t.name;
	public string Name2 => GetTargetName(Target);
	public PipelineTargetItem(CMakeProject browser, CMakeTarget t, bool deferInit = false) : base(browser, true)
	{
		// A target with no resolvable output path gets a default FilePath rather than one holding
		// a null path.
		ItemPath = browser.GetFilePath(t.FullPath);
		if (ItemPath.Path == null)
			ItemPath = default(FilePath);

		targetType = t.type;
		Source = ItemCategory.Target;

		// A null type is mapped to an empty string so the switch falls to the generic gear icon.
		string iconKey = targetType ?? "";
		switch (iconKey)
		{
			case EXECUTABLE:
				Metadata = CMakeIcons.ImageIndex.File_Application;
				break;
			case SHARED_LIBRARY:
				Metadata = CMakeIcons.ImageIndex.File_SharedLibrary;
				break;
			case STATIC_LIBRARY:
				Metadata = CMakeIcons.ImageIndex.File_StaticLibrary;
				break;
			default:
				Metadata = CMakeIcons.ImageIndex.File_Gear;
				break;
		}

		// A debug-only association overrides whatever icon the type selected.
		if (t.AssociatedDebugOnlyTarget != null)
			Metadata = CMakeIcons.ImageIndex.DebugOnlyTarget;

		// With deferInit the target is not applied here, so no command handler or children exist
		// until TrySetTarget is called later.
		if (!deferInit)
			TrySetTarget(t);
	}

	/// <summary>
	/// Returns null when no virtual folder customisation applies, which tells callers to fall back
	/// to path-based grouping.
	/// </summary>
	IEnumerable<BuildTarget> ApplyVirtualFolder(IEnumerable<ItemDescriptor> objects, VirtualSourceFolder folder, string expectedCategory)
	{
		if (folder == null || objects == null)
			return null;

		// Files are keyed by their display name, with null names mapped to an empty string, and
		// looked up with the virtual folder path comparer.
		Dictionary<string, ItemDescriptor> dictionary = objects.ToOverridingDictionary(a => Project.GetDisplayName(a) ?? "", VirtualSourceFolder.PathComparer.Instance);
		int originalCount = dictionary.Count;

		var custom = folder.CreateBackendObjectRecursively<CMakeProject, CMakeIcons.ImageIndex, CMakeTarget>(Project, Target, dictionary, expectedCategory);
		// An unchanged dictionary count with no subfolders means the folder arranged nothing, so
		// null is returned and the caller falls back to default grouping.
		if (folder.Subfolders.Count == 0 && dictionary.Count == originalCount)
			return null;

		// Entries still left in the dictionary are appended after the folder's own children.
		return custom.Children.Concat(dictionary.Values.Cast<BuildTarget>());
	}

	protected virtual TargetCommandHandler CreateCommandHandler() => new TargetCommandHandler(this);

	/// <summary>
	/// Returns false and leaves Target as it is when the item is not a CMake target.
	/// </summary>
	public virtual bool TrySetTarget(object item)
	{
		CMakeTarget t = item as CMakeTarget;
		if (t == null)
			return false;

		// Target is replaced before the path and type are checked; on a mismatch the call returns
		// false without rebuilding the handler or children.
		Target = t;
		if (!ItemPath.IsSamePath(t.FullPath) || t.type != targetType)
			return false;

		var commandHandler = CreateCommandHandler();
		// One handler instance serves as both Context and Toolchain.
		Context = commandHandler;
		Toolchain = commandHandler;
		UpdateChildren(CollectSourceItems());

		return true;
	}

	/// <summary>
	/// Result order: pseudo items first, then the grouped or flat source items, then resource
	/// directories.
	/// </summary>
	public IEnumerable<BuildTarget> CollectSourceItems()
	{
		ItemDescriptor[] items = new ItemDescriptor[0];
		var sourceFolder = new PathMatcher(Target.sourceDirectory, Project.Platform);

		if (Target.fileGroups != null)
		{
			// File groups without a sources list are skipped; each source path is resolved against
			// the target's source directory.
			items = Target.fileGroups.Where(a => a.sources != null).
				SelectMany(g => g.sources.Select(s => new ItemDescriptor(sourceFolder.b(s), this))).ToArray();
		}

		var changes = Project.CodeModelProxy.GetPendingChanges(Target);
		// Sources added to the code model but not yet applied are shown alongside the reported
		// ones.
		if ((changes?.AddedSources?.Count ?? 0) > 0)
			items = items.Concat(changes.AddedSources.Select(a => new ItemDescriptor(sourceFolder.b(a), this))).ToArray();

		if (Target.DiscoveredHeaders != null)
		{
			// Discovered headers whose location already appears among the sources are skipped, so
			// a header listed in both places appears only once.
			HashSet<ChildItemNode> existingPaths = items.Select(a => a.Location).ToHashSet(null);
			items = items.Concat(Target.DiscoveredHeaders.Where(a => !existingPaths.Contains(a)).Select(a => new ItemDescriptor(a.RelativeTo(sourceFolder), this))).ToArray();
		}

		Dictionary<string, ItemGroup> customFileGroups = new Dictionary<string, ItemGroup>();
		// Files whose extension matches no known category fall into this fallback category.
		var fallbackCategory = SourceFileCategory.MakeFallbackCategory(15);
		// If the target has no project virtual folder, targetRoot stays null and
		// ApplyVirtualFolder later returns null.
		if (!Project.TryGetVirtualFolder(Target, ProjectBase.FolderType.Project, out var targetRoot, false))
			targetRoot = null;

		foreach (var file in items)
		{
			var category = Project.Extension.Sources.FindCategory(PathHelper.GetExtension(file.FullPath)) ?? fallbackCategory;

			// Groups are keyed by filter name, so categories that share a filter name share one
			// group.
			if (!customFileGroups.TryGetValue(category.FilterName, out var customGroup))
				customGroup = customFileGroups[category.FilterName] = new ItemGroup(category, Target);

			// Files are ordered by their category's icon index.
			file.Order = category.AssignedIconIndex;
			customGroup.Items.Add(file);
		}

		IEnumerable<BuildTarget> result;

		var displayOptions = Project.DisplayOptions;

		if (Project.ProjectItemSettings.GroupSourcesByTypes)
		{
			if (Project.ProjectItemSettings.GroupSourcesByPaths)
			{
				foreach (var group in customFileGroups.Values)
				{
					// Only file descriptors go through virtual folder layout; any other items
					// already in the group are appended unchanged.
					var customized = ApplyVirtualFolder(group.Items.OfType<ItemDescriptor>(), targetRoot, group.FilterName)?.Concat(group.Items.Where(a => !(a is ItemDescriptor)));
					if (customized != null)
						group.Items = customized.ToList();
					else
						group.Items = ResolveItems(Project.ProjectItemSettings.GroupSourcesByPaths, new PathMatcher(Target.sourceDirectory, ItemSortOrder.Default), group.Items, Target, displayOptions, null).ToList();
				}
			}
			// Category groups are sorted by Priority. The ordering is lazy and runs only when the
			// result is enumerated.
			result = customFileGroups.Values.OrderBy(a => a.Priority).Cast<BuildTarget>();
		}
		else
		{
			// Without grouping by type, all files are arranged as one flat set, either by the
			// virtual folder or by path.
			var customized = ApplyVirtualFolder(items, targetRoot, null);
			if (customized != null)
				result = customized;
			else
				result = ResolveItems(Project.ProjectItemSettings.GroupSourcesByPaths, new PathMatcher(Target.sourceDirectory, ItemSortOrder.Default), items, Target, displayOptions, null);
		}

		if (Target.ResourceDirectories != null && Target.ResourceDirectories.Length > 0)
			result = result.Concat(Target.ResourceDirectories.Cast<BuildTarget>());

		PrependPseudoItems(ref result);
		return result;
	}

	protected virtual void PrependPseudoItems(ref IEnumerable<BuildTarget> list)
	{
		list = Target.PseudoItems.Concat(list);
	}

	protected virtual void AddCustomPropertyPages(List<SettingItem> menuItems) { }
	/// <summary>
	/// Debug-only targets get a single debug page. Regular targets get the debug page only if
	/// executable and the deployment page only for remote projects. Subclasses can add more pages
	/// through AddCustomPropertyPages before the array is fixed.
	/// </summary>
	public virtual BrowseObjectBase GetPropertyPagesObject()
	{
		ObjectDescriptor pages;
		if (Target?.AssociatedDebugOnlyTarget != null)
		{
			pages = new ObjectDescriptor(new DebugOnlyBrowseObject(this), Label, "Debug-only Target Properties");
			pages.ChildSettingsObjects = new[] { new SettingItem { Settings = new TargetDebugSettingsObject(this), Image = Project.Extension.Images.DebugSettings } };
		}
		else
		{
			pages = new ObjectDescriptor(new BrowseObject(this), Label, "CMake Target Properties");
			var list = new List<SettingItem>();
			if (IsExecutable)
				list.Add(new SettingItem { Settings = new TargetDebugSettingsObject(this), Image = Project.Extension.Images.DebugSettings });
			list.Add(new SettingItem { Settings = new TargetHeaderSettingsObject(this), Image = Project.Extension.Images.TargetHeaderSettings });
			if (Project.IsRemoteProject)
				list.Add(new SettingItem { Settings = new TargetDeploymentSettingsObject(this), Image = Project.Extension.Images.TargetDeploySettings });
			list.Add(new SettingItem { Settings = new CppGeneral(this), Image = Project.Extension.Images.TargetBasicSettings });
			list.Add(new SettingItem { Settings = new CppPreprocessor(this), Image = Project.Extension.Images.PreprocessorSettings });
			list.Add(new SettingItem { Settings = new CppAdvanced(this), Image = Project.Extension.Images.AdvancedBuildSettings });
			list.Add(new SettingItem { Settings = new VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.LinkerGeneral(this), Image = Project.Extension.Images.LinkerSettings });
			list.Add(new SettingItem { Settings = new VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.ExportedPublic(this), Image = Project.Extension.Images.PublicIncludeSettings });
			list.Add(new SettingItem { Settings = new VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.ExportedInterface(this), Image = Project.Extension.Images.InterfaceIncludeSettings });
			list.Add(new SettingItem { Settings = new TargetAdvancedSettingsObject(this), Image = Project.Extension.Images.AdvancedTargetSettings });

			AddCustomPropertyPages(list);
			pages.ChildSettingsObjects = list.ToArray();
		}

		return pages;
	}

	public override string ToString()
	{
		return Target?.name ?? "(unknown target)";
	}

	/// <summary>
	/// Opens the file named by the first backtrace entry and throws if the backtrace is missing,
	/// empty or has no path.
	/// </summary>
	private void NavigateToBacktrace(BacktraceEntry[] backtrace)
	{
		if (backtrace == null)
			throw new Exception("Backtrace not known");

		if (backtrace.Length < 1)
			throw new Exception("Backtrace empty");

		BacktraceEntry top = backtrace.First();
		if (top.path.IsNullOrEmpty())
			throw new Exception("Backtrace contains no path");

		// Converts the one-based line number to zero-based, for example 12 becomes 11; a line
		// number of 0 or less becomes -1.
		HostHelpers.AppServices.ProjectRegistry.OpenFile(Project.GetFilePath(top.path).DisplayPath, top.lineNumber > 0 ? top.lineNumber - 1 : -1);
	}

	public void SetEnabledFlag(bool value)
	{
		IsEnabled = value;
	}
	/// <summary>
	/// Debug-only targets always show as linked; other targets show as linked only when their first
	/// backtrace entry has a path.
	/// </summary>
	public virtual ItemStyle BacktraceStatus
	{
		get
		{
			if (Target?.AssociatedDebugOnlyTarget == null)
			{
				if (Target?.crossReferences?.backtrace?.FirstOrDefault()?.path == null)
					return ItemStyle.Plain;
			}

			return ItemStyle.Linked;
		}
	}

	public virtual bool HasBacktrace => Target?.crossReferences?.backtrace?.FirstOrDefault()?.path != null;
	public string Description => Project.CodeModelProxy.GetTargetDescription(Target);
	/// <summary>
	/// For a debug-only target, every DebugOnlyTargets entry with the matching path is removed and
	/// the configuration is refreshed; any other target is removed from the code model.
	/// </summary>
	public virtual void SetEnabled(bool value)
	{
		if (Target?.AssociatedDebugOnlyTarget != null)
		{
			var settings = Project.ProjectModeSettings;
			// If DebugOnlyTargets is null it stays null.
			settings.DebugOnlyTargets = settings.DebugOnlyTargets?.Where(a => a.Path != Target.AssociatedDebugOnlyTarget.Path).ToArray();
			Project.RequestConfigurationFileUpdate();
			Project.OnSourceChanged();
			return;
		}

		Project.CodeModelProxy.RemoveTarget(Target);
	}

	public virtual void RenameTarget(string value)
	{
		Project.CodeModelProxy.RenameTarget(Target, value);
	}

	public void OnNameChanged(string ignored)
	{
	}

	/// <summary>
	/// Returns Move if any dropped node is not a target item; returns None when all nodes are
	/// targets or the sequence is empty.
	/// </summary>
	public DropEffect GetTargetItemsState(IEnumerable<IProjectNode> sourceFiles)
	{
		if (sourceFiles.FirstOrDefault(a => !(a is PipelineTargetItem)) != null)
			return DropEffect.Move;
		else
			return DropEffect.None;
	}

	void IBuildTarget.RefreshBuildProperties()
	{
		GetTargetModel().Refresh();
	}
	/// <summary>
	/// Delegates to BuildSettingsStorage_CPP, so both return storage built from the PRIVATE compile
	/// options.
	/// </summary>
	CppBuildSettingsStorage IBuildTarget.GetBuildContext() => ((IBuildTarget)this).BuildSettingsStorage_CPP();
	/// <summary>
	/// Each option is read with PRIVATE scope, so PUBLIC and INTERFACE values are not included
	/// here.
	/// </summary>
	CompilerOption IBuildTarget.GetIncludeDirectories() => GetTargetModel().GetOption("target_include_directories", "PRIVATE");
	CompilerOption IBuildTarget.GetPreprocessorMacros() => GetTargetModel().GetOption("target_compile_definitions", "PRIVATE");
	CppBuildSettingsStorage IBuildTarget.BuildSettingsStorage_CPP() => new CppBuildSettingsStorage(GetTargetModel().GetOption("target_compile_options", "PRIVATE"));

	public partial class BrowseObject
	{
		public BrowseObject(PipelineTargetItem item)
		{
			_Item = item;
		}

		public string Name { get { return _Item.Label; } }
		public string Type { get { return _Item.Target?.type; } }
		public string FullPath { get { return _Item.Target?.FullPath; } }
		public string SourceDirectory { get { return _Item.Target?.sourceDirectory; } }
		public string BuildDirectory { get { return _Item.Target?.buildDirectory; } }
		/// <summary>
		/// Falls back to "(unknown)" when the backtrace or its first path is missing.
		/// </summary>
		public string DefiningListFile { get { return _Item.Target.crossReferences?.backtrace?.FirstOrDefault()?.path ?? "(unknown)"; } }
	}

	public partial class DebugOnlyBrowseObject
	{
		public DebugOnlyBrowseObject(PipelineTargetItem targetItem)
		{
			_Item = targetItem;
		}

		/// <summary>
		/// Shows "???" when any link from item to debug-only path is null.
		/// </summary>
		public string Path { get { return _Item?.Target?.AssociatedDebugOnlyTarget?.Path ?? "???"; } }
	}

	public partial class TargetDebugSettingsObject : SettingsPageBase
	{
		public TargetDebugSettingsObject(PipelineTargetItem targetItem)
		{
			_Target = targetItem;
			// Settings are looked up by target name, so targets that share a name share one
			// settings entry.
			_Settings = _Target.Project.TargetSettings.GetOrDefault(targetItem.Name2).Debug;
			_InitialSettings = _Settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
		public string DebuggedApplication => _Target.ItemPath.Path;

		[PropertyDescription("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
		public string DebugArguments
		{
			get { return _Settings.Arguments; }
			set { _Settings.Arguments = value; }
		}

		[PropertyDescription("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
		public string WorkingDirectory
		{
			get { return _Settings.WorkingDirectory; }
			set { _Settings.WorkingDirectory = value; }
		}

		public void EndCommit()
		{
			// The entry is written back only when the edited settings differ, by Equals, from the
			// value captured at construction.
			if(!_Settings.Equals(_InitialSettings))
			{
				var targets = _Target.Project.TargetSettings;
				var t = targets.GetOrDefault(_Target.Name2);
				t.Debug = _Settings;
				// TargetID is set on every write so the stored entry carries the target's name.
				t.TargetID = _Target.Name2;
				targets[_Target.Name2] = t;
				_Target.Project.RequestConfigurationFileUpdate();
			}
		}
	}

	public partial class TargetHeaderSettingsObject : SettingsPageBase
	{
		public TargetHeaderSettingsObject(PipelineTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSettings.GetOrDefault(targetItem.Name2);
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Header File Search Mode", "Allows VisualKernel to automatically discover header files in specified directories.")]
		public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode
		{
			get { return _Settings.HeaderDiscoveryMode; }
			set { _Settings.HeaderDiscoveryMode = value; }
		}

		[PropertyDescription("Header Directories", "Specifies header directories separated by ';' (absolute or relative to the target directory) where VisualKernel will search for header files. Leave empty to use the target directory.")]
		public string HeaderDirectories
		{
			// A null directory list is shown as an empty string.
			get { return string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]); }
			// Empty entries are dropped, so "inc;;src;" is stored as ["inc", "src"], and a null
			// value is stored as null.
			set { _Settings.AlternateHeaderDirectories = value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
		}

		public void EndCommit()
		{
			var targets = _Target.Project.TargetSettings;
			var t = targets.GetOrDefault(_Target.Name2);
			t.TargetID = _Target.Name2;
			// Null and empty directory arrays compare equal here, so switching between them does
			// not count as a change.
			if (t.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode || !(_Settings.AlternateHeaderDirectories ?? new string[0]).SequenceEqual(t.AlternateHeaderDirectories ?? new string[0]))
			{
				t.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
				t.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;
				targets[_Target.Name2] = t;
				_Target.Project.RequestConfigurationFileUpdate();
				// OnSourceChanged is raised as well, since the header settings affect which
				// headers CollectSourceItems shows.
				_Target.Project.OnSourceChanged();
			}
		}
	}

	public partial class TargetAdvancedSettingsObject : SettingsPageBase
	{
		public TargetAdvancedSettingsObject(PipelineTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSettings.GetOrDefault(targetItem.Name2);
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Alternate Name for Building", "Specifies the name that will be passed to Make/Ninja when building this target via context menu in Solution Explorer.")]
		public string HeaderDirectories
		{
			get { return _Settings.AlternateNameForBuilding; }
			set { _Settings.AlternateNameForBuilding = value; }
		}

		public void EndCommit()
		{
			var targets = _Target.Project.TargetSettings;
			var t = targets.GetOrDefault(_Target.Name2);
			t.TargetID = _Target.Name2;
			// The configuration is rewritten only when the building name actually changed.
			if (t.AlternateNameForBuilding != _Settings.AlternateNameForBuilding)
			{
				t.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
				targets[_Target.Name2] = t;
				_Target.Project.RequestConfigurationFileUpdate();
				_Target.Project.OnSourceChanged();
			}
		}
	}

	public partial class TargetDeploymentSettingsObject : SettingsPageBase
	{
		public TargetDeploymentSettingsObject(PipelineTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSettings.GetOrDefault(targetItem.Name2).Deployment;
			_InitialSettings = _Settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Build Path", "Specifies the path to the target on the build machine.")]
		public string BuildPath => _Target.ItemPath.Path;

		[PropertyDescription("Deployment Path", "Specifies the path where the target will be deployed.")]
		public string DeploymentPath
		{
			// While no path is stored, the default pattern is shown. The setter stores whatever it
			// is given.
			get { return _Settings.Path ?? "$(DeployDir)/%(FileName)"; }
			set { _Settings.Path = value; }
		}

		[PropertyDescription("Deployment Mode", "Specifies how the target will be deployed.")]
		public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode
		{
			get { return _Settings.Mode;  }
			set { _Settings.Mode = value;  }
		}

		[PropertyDescription("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
		public bool DeployIfNotSpecificallyReferenced
		{
			get { return _Settings.DeployIfNotSpecificallyReferenced; }
			set { _Settings.DeployIfNotSpecificallyReferenced = value; }
		}

		[PropertyDescription("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
		public bool DeployVersionedBinaries
		{
			// The stored flag is negative, so this property reports and stores its inverse.
			get { return !_Settings.DoNotDeployVersionedBinaries; }
			set { _Settings.DoNotDeployVersionedBinaries = !value; }
		}

		public void EndCommit()
		{
			if(!_Settings.Equals(_InitialSettings))
			{
				var targets = _Target.Project.TargetSettings;
				var t = targets.GetOrDefault(_Target.Name2);
				t.Deployment = _Settings;
				t.TargetID = _Target.Name2;
				targets[_Target.Name2] = t;
				_Target.Project.RequestConfigurationFileUpdate();
			}
		}
	}

	protected partial class TargetCommandHandler : ItemCommandHandler<CMakeProject, CMakeTarget>
	{
		/// <summary>
		/// Known commands get a definite answer; any other command, or an unmatched debug or
		/// navigation command, is left to the base handler.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			switch (command)
			{
				case CommandId id:
					switch (id)
					{
						case CommandId.SetAsStartupTarget:
							// Starting and debugging are offered only for executable targets.
							return owner.IsExecutable;
						case CommandId.AddNewItem:
						case CommandId.AddExistingItem:
							return true;
						case CommandId.OpenRemoteFolder:
							// Opening a remote folder requires the project to have a remote host.
							return project.RemoteHost != null;
						case CommandId.Build:
						case CommandId.Rebuild:
						case CommandId.Clean:
						case CommandId.Reconfigure:
							return true;
					}
					break;
				case DebugCommand debugCommand:
					if (debugCommand == DebugCommand.StartDebugging || debugCommand == DebugCommand.StartWithoutDebugging)
						return owner.IsExecutable;
					break;
				case NavigationCommand navigationCommand:
					if (navigationCommand == NavigationCommand.GoToDefinition)
						return true;
					break;
			}

			return base.CanHandleCommand(command);
		}

		/// <summary>
		/// The target is passed to the base at construction, so the handler keeps the Target that
		/// was current when TrySetTarget built it.
		/// </summary>
		public TargetCommandHandler(PipelineTargetItem targetItem) : base(targetItem.Project, targetItem.Target, null)
		{
			owner = targetItem;
			State = CommandId.Properties;
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			CMakeProject project = this.project;
			switch (command)
			{
				case CommandId id:
					switch (id)
					{
						case CommandId.SetAsStartupTarget:
							project.SetStartupTarget(owner);
							break;
						case CommandId.AddExistingItem:
							// Add commands are forwarded to the base as result codes; the base is
							// then called again below with the original command.
							base.HandleCommand(context, ResultCode.AddExistingItem);
							break;
						case CommandId.AddNewItem:
							base.HandleCommand(context, ResultCode.AddNewItem);
							break;
						case CommandId.OpenRemoteFolder:
							// The remote host's terminal is opened in the target's source directory.
							HostHelpers.AppServices.ProjectRegistry.ShowRemoteHostTool(project.RemoteHost, new RemoteCommands.ShellCommand("cd '" + (target.sourceDirectory ?? "").Replace("'", "'\\''") + "'"), project.ProjectSettings2);
							break;
						case CommandId.Build:
							// Build and Rebuild use the same build type, and only the first flag
							// differs; Clean uses its own build type.
							project.RaiseBuildEvent(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, false);
							break;
						case CommandId.Rebuild:
							project.RaiseBuildEvent(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, true, false);
							break;
						case CommandId.Clean:
							project.RaiseBuildEvent(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Clean, false, false);
							break;
						case CommandId.Reconfigure:
							project.Reconfigure(false);
							break;
					}
					break;
				case DebugCommand debugCommand:
					if (debugCommand == DebugCommand.StartDebugging)
						project.StartDebuggingWithOptions(project.CurrentConfiguration, false, false, owner);
					else if (debugCommand == DebugCommand.StartWithoutDebugging)
						project.StartDebuggingWithOptions(project.CurrentConfiguration, false, true, owner);
					break;
				case NavigationCommand navigationCommand:
					if (navigationCommand == NavigationCommand.GoToDefinition)
					{
						// A missing cross-reference table is reported to the user before
						// navigation is attempted.
						if (target.crossReferences == null)
							CMakeProject.ReportMissingCMakeSourceLocations();
						owner.NavigateToBacktrace(target.crossReferences.backtrace);
					}
					break;
			}

			// The base handler runs after every command, whether or not the switch above handled
			// it.
			base.HandleCommand(context, command);
		}
	}
}
