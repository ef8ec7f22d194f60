/*
 * Represents one CMake target as a node in the project tree and serves as its command handler,
 * property source and settings editor. The constructor picks an icon from the target type, then
 * calls TrySetTarget. TrySetTarget stores the target, creates a TargetPropertyPage to handle
 * commands and context menus, and fills the children from CollectSourceItems. CollectSourceItems
 * merges file groups, implicit sources and discovered headers, then lays them out by category,
 * virtual folder or path tree. The nested settings objects read a per-target entry from
 * Project.TargetSpecificSettings, take edits through their setters, and in EndCommit write the
 * entry back and reload only when something differs.
 */
#pragma warning disable 0809

using System;
using System.Collections.Generic;
using System.Linq;
using static CMakeServerClient.Message.Reply.CodeModel;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using VisualGDB.Core.CMakeClient;
using VisualGDB.Common_GUI.WPF;

internal partial class TargetItem : BaseProjectItem, IProjectConfig, IBrowseItem, ICMakeTargetActions
{
	/// <summary>
	/// Type is copied from target.type in the constructor; this check decides whether the Debug
	/// property page is added and whether SetAsMainTarget, Start and StartWithoutDebugging are
	/// enabled.
	/// </summary>
	public bool IsExecutable => Type == Executable;

	public Target CodeTarget { get; private set; }

	/// <summary>
	/// Returns null for a null target, unlike TargetName below, which dereferences its argument
	/// directly; SettingsKey goes through TargetName, so it throws while CodeTarget is still null.
	/// </summary>
	public static string NameOf(Target target)
	{
		if (target == null)
			return null;
		return target.name;
	}

	/// <summary>
	/// Fetched from the editor on every call, so the ICMakeTargetActions members at the end of the
	/// class always act on the editor's current settings for CodeTarget.
	/// </summary>
	public virtual IBuildSettings.TargetBuildSettings BuildSettings() => Project.Editor.GetBuildSettings(CodeTarget);

	public static string TargetName(Target target) => target.name;

	public string SettingsKey => TargetName(CodeTarget);

	/// <summary>
	/// With doNotUpdate set, TrySetTarget is skipped: CodeTarget stays null and the node gets no
	/// command handler and no children, which is why many members below use null-conditional access
	/// on CodeTarget.
	/// </summary>
	public TargetItem(CMakeProject parent, Target target, bool doNotUpdate = false) : base(parent, true)
	{
		Hierarchy = parent.GetFolder(target.FullPath);
		// A folder lookup whose Path is null is replaced by NodeIdentifier.Nil.
		if (Hierarchy.Path == null)
			Hierarchy = NodeIdentifier.Nil;

		Type = target.type;
		ImageList = VSImageIDs.IGCloudElements;

		// A null type becomes "" and lands in the default case, so untyped targets get the gear
		// icon.
		string type = Type ?? "";
		switch(type)
		{
			case Executable:
				ImageIndex = IGCloudElements.ImageIndex.File_Application;
				break;
			case SharedLibrary:
				ImageIndex = IGCloudElements.ImageIndex.File_SharedLibrary;
				break;
			case StaticLibrary:
				ImageIndex = IGCloudElements.ImageIndex.File_StaticLibrary;
				break;
			default:
				ImageIndex = IGCloudElements.ImageIndex.File_Gear;
				break;
		}

		// The debug-only icon overrides whatever the type switch chose.
		if(target.AssociatedDebugOnlyTarget != null)
			ImageIndex = IGCloudElements.ImageIndex.DebugOnlyTarget;
		
		if (!doNotUpdate)
			TrySetTarget(target);
	}

	/// <summary>
	/// Returns null when either input is null, or when the folder has no subfolders and placed none
	/// of the files; callers then fall back to BuildVirtualFolderTree. Otherwise the result is the
	/// folder object's children followed by the files it left unplaced.
	/// </summary>
	IEnumerable<VSFile> AppendVirtualFolder(IEnumerable<SourceFilePath> files, VirtualSourceFolder folder, string strippedPath)
	{
		if (folder == null || files == null)
			return null;

		// Files are keyed by node name under PathComparer, with a null name mapped to "", so names
		// that compare equal share one key.
		var unprocessedFiles = files.ToOverridingDictionary(f => Project.GetNodeName(f) ?? "", (IEqualityComparer<string>)VirtualSourceFolder.PathComparer.Instance);
		// Snapshot for the check below: if CreateBackendObjectRecursively takes no file out of the
		// dictionary (10 in, 10 left) and there are no subfolders, the virtual folder adds
		// nothing.
		int prevFileCount = unprocessedFiles.Count;

		var bo = folder.CreateBackendObjectRecursively(Project, CodeTarget, unprocessedFiles, strippedPath);

		if (folder.Subfolders.Count == 0 && unprocessedFiles.Count == prevFileCount)
			return null;
		return bo.Children.Concat(unprocessedFiles.Values.Cast<VSFile>());
	}

	protected virtual TargetPropertyPage CreateBackendObject() => new TargetPropertyPage(this);

	public override bool TrySetTarget(object entity)
	{
		// CodeTarget is assigned before the hierarchy and type checks, so on a false return it
		// already holds the new target while the handler and children from the previous call
		// remain.
		if (!(entity is Target target))
			return false;

		CodeTarget = target;

		if (!Hierarchy.IsInParentChain(target.FullPath) || target.type != Type)
			return false;

		// One TargetPropertyPage serves as both command target and context menu handler, and it
		// captures CodeTarget as it is now.
		var handler = CreateBackendObject();
		CommandTarget = handler;
		ContextMenuHandler = handler;
		SetChildren(CollectSourceItems());
		return true;
	}

	/// <summary>
	/// Each stage calls ToArray, so the merged list is built once, before grouping. Paths from file
	/// groups and implicit sources are resolved against the target's source directory using the
	/// project's path kind.
	/// </summary>
	public IEnumerable<VSFile> CollectSourceItems()
	{
		//We use ToArray() for all LINQ operations, as we don't want several enumerations to be executed each time.
		IEnumerable<SourceFilePath> allFiles = new SourceFilePath[0];
		var target = CodeTarget;
		var resolver = new PathResolver(target.sourceDirectory, Project.PathKind);

		// File groups whose sources are null are skipped rather than failing.
		if(target.fileGroups != null)
			allFiles = target.fileGroups.Where(file => file.sources != null).SelectMany(file => file.sources.Select(f => new SourceFilePath(resolver.Resolve(f), this))).ToArray();

		var implicitSourceFiles = Project.Editor.GetImplicitSourcesForTarget(target);
		if (implicitSourceFiles?.Sources?.Count > 0)
			allFiles = allFiles.Concat(implicitSourceFiles.Sources.Select(f => new SourceFilePath(resolver.Resolve(f), this))).ToArray();

		// A discovered header is added only if its DecomposedRelativePath is not already among the
		// explicit and implicit files, so a header listed in both places shows up once.
		if (target.DiscoveredHeaders != null)
		{
			var discoveredFileSet = allFiles.Select(f => f.DecomposedRelativePath).ToHashSet(null);
			allFiles = allFiles.Concat(target.DiscoveredHeaders.Where(f => !discoveredFileSet.Contains(f)).Select(f => new SourceFilePath(f.MakeRelative(resolver), this))).ToArray();
		}

		Dictionary<string, CategoryGroup> filesByCategory = new Dictionary<string, CategoryGroup>();

		// Files whose extension maps to no known category are collected under this fallback
		// category.
		var fallbackCategory = SourceFileCategories.SourceFileCategory.MakeFallbackCategory(15);

		// When the project has no virtual folder for this target, vFolders is null,
		// AppendVirtualFolder returns null and the plain path tree is built instead.
		if (!Project.TryGetVirtualFolder(target, ProjectBase.FolderType.Project, out var vFolders, false))
			vFolders = null;

		foreach (var f in allFiles)
		{
			// The first file of each category creates its CategoryGroup, keyed by FilterName;
			// every file also takes the category's icon index.
			var cat = Project.Services.SourceFileCategories.GetCategoryForExtension(PathTools.GetExtension(f.FullPath)) ?? fallbackCategory;
			if (!filesByCategory.TryGetValue(cat.FilterName, out var group))
				group = filesByCategory[cat.FilterName] = new CategoryGroup(cat, target);

			f.ImageIndex = cat.AssignedIconIndex;
			group.Files.Add(f);
		}

		IEnumerable<VSFile> items;
		{
			var treeOptions = Project.SourceTreeOptions;
			var sched = Project.ProjectItemSettings;
			// There are three layouts. With type and path grouping, each category gets its own
			// folder tree. With type grouping only, each category stays a flat list. Without type
			// grouping, all files go into one tree, and GroupSourcesByPaths decides whether that
			// tree nests by path.
			if (sched.GroupSourcesByTypes)
			{
				//To speed up construction of virtual folder structure for too many items, we first add files grouped by categories into a dictionary
				//Then we call BuildVirtualFolderTree for each category instead of adding all files together
				if (sched.GroupSourcesByPaths)
				{
					foreach (var category in filesByCategory.Values)
					{
						// Only SourceFilePath entries are offered to the virtual folder, with the
						// category's FilterName passed as the stripped path prefix; any other
						// entries are appended after its result.
						var appended = AppendVirtualFolder(category.Files.OfType<SourceFilePath>(), vFolders, category.FilterName);
						var combined = appended?.Concat(category.Files.Where(f => !(f is SourceFilePath)));
						// If the virtual folder added nothing, the category's files go into a path
						// tree resolved with Unix-style paths rather than the project's PathKind.
						if (combined != null)
							category.Files = combined.ToList();
						else
							category.Files = BuildVirtualFolderTree(sched.GroupSourcesByPaths, new PathResolver(target.sourceDirectory, PathStyle.Unix), category.Files, CodeTarget, treeOptions, null).ToList();
					}
				}
				// Categories are shown in order of their icon index, each CategoryGroup acting as
				// a folder node.
				items = filesByCategory.Values.OrderBy(v => v.IconIndex).Cast<VSFile>();
			}
			else
			{
				// Without type grouping, all files pass through the virtual folder in one call
				// with no stripped prefix.
				var appended = AppendVirtualFolder(allFiles, vFolders, null);
				if (appended != null)
					items = appended;
				else
					items = BuildVirtualFolderTree(sched.GroupSourcesByPaths, new PathResolver(target.sourceDirectory, PathStyle.Unix), allFiles, CodeTarget, treeOptions, null);
			}

			// Resource directories come after all source nodes.
			if (target.ResourceDirectories != null && target.ResourceDirectories.Length > 0)
				items = items.Concat(target.ResourceDirectories.Cast<VSFile>());

			// Pseudo items end up before everything else; the hook is virtual so derived nodes can
			// change that list.
			PrependPseudoItems(ref items);

			return items;
		}
	}

	protected virtual void PrependPseudoItems(ref IEnumerable<VSFile> files)
	{
		files = CodeTarget.PseudoItems.Concat(files);
	}

	/// <summary>
	/// Empty hook, called after the fixed pages are added, so pages from overrides appear last.
	/// </summary>
	protected virtual void AddPropertyPages(List<NamedPropertyPage> pages)
	{
	}

	public override IBrowseable CreatePropertyPages()
	{
		// A debug-only target gets just the Debug page, regardless of its type.
		if(CodeTarget?.AssociatedDebugOnlyTarget != null) 
		{
			ExtendedBrowseObject debugOnly = new ExtendedBrowseObject(new DebugOnlyBrowseObject(this), ShortName, "Debug-only Target Properties");
			debugOnly.PropertyPages = new NamedPropertyPage[]
			{
				new NamedPropertyPage(
					new TargetDebugSettingsObject(this), Project.Services.Resources.PropertyPage_Debug_Name
				)
			};
			return debugOnly;
		}
		
		ExtendedBrowseObject ret = new ExtendedBrowseObject(new BrowseObject(this), ShortName, "CMake Target Properties");

		var pages = new List<NamedPropertyPage>();

		// Page order is Debug (executables only), Headers, Deployment (remote builds only), the
		// C++, linker and exported pages, Advanced, then any from AddPropertyPages.
		if (IsExecutable)
			pages.Add(new NamedPropertyPage(new TargetDebugSettingsObject(this), Project.Services.Resources.PropertyPage_Debug_Name));

		pages.Add(new NamedPropertyPage(new TargetHeaderSettingsObject(this), Project.Services.Resources.PropertyPage_Headers_Name));

		if (Project.IsRemoteBuild)
			pages.Add(new NamedPropertyPage(new TargetDeploymentSettingsObject(this), Project.Services.Resources.PropertyPage_Deployment_Name));
		pages.Add(new NamedPropertyPage(new CppGeneral(this), Project.Services.Resources.PropertyPage_CppGeneral_Name));
		pages.Add(new NamedPropertyPage(new CppPreprocessor(this), Project.Services.Resources.PropertyPage_CppPreprocessor_Name));
		pages.Add(new NamedPropertyPage(new CppAdvanced(this), Project.Services.Resources.PropertyPage_CppAdvanced_Name));
		pages.Add(new NamedPropertyPage(new TargetSettingsObject.LinkerGeneral(this), Project.Services.Resources.PropertyPage_Linker_Name));
		pages.Add(new NamedPropertyPage(new TargetSettingsObject.ExportedPublic(this), Project.Services.Resources.PropertyPage_ExportedPublic_Name));
		pages.Add(new NamedPropertyPage(new TargetSettingsObject.ExportedInterface(this), Project.Services.Resources.PropertyPage_ExportedInterface_Name));
		pages.Add(new NamedPropertyPage(new TargetAdvancedSettingsObject(this), Project.Services.Resources.PropertyPage_Advanced_Name));
		AddPropertyPages(pages);

		ret.PropertyPages = pages.ToArray();
		return ret;
	}

	public override string ToString() => CodeTarget?.name ?? "(unknown target)";

	/// <summary>
	/// Only the first backtrace entry is used. Its path is mapped through Project.GetFolder to a
	/// file path, which is opened at the entry's line number. A null backtrace, an empty one or a
	/// first entry without a path each throw a plain Exception.
	/// </summary>
	private void NavigateToDefinition(BacktraceEntry[] backtrace)
	{
		if (backtrace == null)
			throw new Exception("Backtrace not known");
		if (backtrace.Length == 0)
			throw new Exception("Backtrace empty");

		var entry = backtrace.First();
		if (string.IsNullOrEmpty(entry.path))
			throw new Exception("Backtrace contains no path");

		IdeServices.Instance.Navigator.OpenFileAtLine(Project.GetFolder(entry.path).FilePath, entry.lineNumber);
	}

	public void SetPendingRefresh(bool value)
	{
		PendingRefresh = value;
	}

	/// <summary>
	/// Debug-only targets always count as Present. Other targets are Present only when the first
	/// backtrace entry has a path, the same test HasBacktrace makes.
	/// </summary>
	public virtual StatusValue DefiningKind
	{
		get
		{
			if (CodeTarget?.AssociatedDebugOnlyTarget == null)
			{
				if (CodeTarget?.crossReferences?.backtrace?.FirstOrDefault()?.path == null)
					return StatusValue.Missing;
			}
			return StatusValue.Present;
		}
	}

	public virtual bool HasBacktrace => CodeTarget?.crossReferences?.backtrace?.FirstOrDefault()?.path != null;

	public string TargetLabel => Project.Editor.GetTargetLabel(CodeTarget);

	/// <summary>
	/// For a debug-only target, its entries are dropped from the mode settings, the settings are
	/// written and reloaded, and the change is announced; only a regular target is removed through
	/// the editor.
	/// </summary>
	public virtual void ApplyDebugOnlyTargets(bool unused)
	{
		if (CodeTarget?.AssociatedDebugOnlyTarget != null)
		{
			var modeSettings = Project.ModeSettings;
			// Every entry whose Path equals the associated path is removed, so duplicates go
			// together; a null list stays null.
			modeSettings.DebugOnlyTargets = Project.ModeSettings.DebugOnlyTargets?.Where(t => t.Path != CodeTarget.AssociatedDebugOnlyTarget.Path).ToArray();
			((BuildMessageParserBase)Project).WriteSettingsAndReloadConfiguration();
			Project.OnProjectChanged();
			return;
		}

		Project.Editor.RemoveTarget(CodeTarget, true);
	}

	public virtual void Rename(string newName)
	{
		Project.Editor.RenameTarget(CodeTarget, newName);
	}

	public void OnNameChanged(string newName)
	{
	}

	public NodeState ResolveCapabilities(IEnumerable<IBrowseItem> items)
	{
		// Any non-target in the selection disables the node's commands; an empty selection yields
		// Enabled.
		if (items.FirstOrDefault(i => !(i is TargetItem)) != null)
			return NodeState.Disabled;
		return NodeState.Enabled;
	}

	void ICMakeTargetActions.ResetSettings()
	{
		BuildSettings().Reset();
	}

	SourceListEditor ICMakeTargetActions.GetSources() => BuildSettings().Sources;

	/// <summary>
	/// Include directories and macros are both read from the PRIVATE scope of the named CMake
	/// command.
	/// </summary>
	PropertyListEditor ICMakeTargetActions.GetIncludeDirectories() => BuildSettings().GetPropertyList("target_include_directories", "PRIVATE");

	PropertyListEditor ICMakeTargetActions.GetPreprocessorMacros() => BuildSettings().GetPropertyList("target_compile_definitions", "PRIVATE");

	public partial class BrowseObject
	{
		public BrowseObject(TargetItem item)
		{
			_Item = item;
		}

		/// <summary>
		/// The cast reaches the ShortName defined on the generic base node.
		/// </summary>
		public string Name => ((SourceNodeBase<CMakeProject, IGCloudElements.ImageIndex, Target>)_Item).ShortName;

		public string Type => _Item.CodeTarget?.type;

		public string FullPath => _Item.CodeTarget?.FullPath;

		public string SourceDirectory => _Item.CodeTarget?.sourceDirectory;

		public string BuildDirectory => _Item.CodeTarget?.buildDirectory;

		/// <summary>
		/// Shows "(unknown)" when there are no cross references, no backtrace entries, or no path
		/// on the first entry.
		/// </summary>
		public string DefiningListFile => _Item.CodeTarget.crossReferences?.backtrace?.FirstOrDefault()?.path ?? "(unknown)";
	}

	public partial class DebugOnlyBrowseObject
	{
		public DebugOnlyBrowseObject(TargetItem targetItem)
		{
			_Item = targetItem;
		}

		/// <summary>
		/// Shows "???" when the item, its target or the debug-only association is missing.
		/// </summary>
		public string Path => _Item?.CodeTarget?.AssociatedDebugOnlyTarget?.Path ?? "???";
	}

	public partial class TargetDebugSettingsObject : BasePropertyObject
	{
		/// <summary>
		/// _Settings and _InitialSettings start out equal; the setters change _Settings, and
		/// EndCommit writes back only when the two no longer compare Equal.
		/// </summary>
		public TargetDebugSettingsObject(TargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.SettingsKey).Debug;
			_InitialSettings = _Settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
		public string DebuggedApplication => ((SourceNodeBase<CMakeProject, IGCloudElements.ImageIndex, Target>)_Target).Hierarchy.Path;

		[PropertyDescription("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
		public string DebugArguments
		{
			get => _Settings.Arguments;
			set => _Settings.Arguments = value;
		}

		[PropertyDescription("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
		public string WorkingDirectory
		{
			get => _Settings.WorkingDirectory;
			set => _Settings.WorkingDirectory = value;
		}

		public void EndCommit()
		{
			if(!_Settings.Equals(_InitialSettings))
			{
				// The entry is read again here, so other fields changed since construction are
				// kept; only Debug and TargetID are replaced before the entry is stored under
				// SettingsKey.
				var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.SettingsKey);
				settings.Debug = _Settings;
				settings.TargetID = _Target.SettingsKey;
				_Target.Project.TargetSpecificSettings[_Target.SettingsKey] = settings;
				((BuildMessageParserBase)_Target.Project).WriteSettingsAndReloadConfiguration();
			}
		}
	}

	public partial class TargetHeaderSettingsObject : BasePropertyObject
	{
		public TargetHeaderSettingsObject(TargetItem targetItem)
		{
			_Target = targetItem;
			// This object holds the whole per-target entry and has no initial snapshot; EndCommit
			// compares field by field against a freshly read entry.
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.SettingsKey);
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Header File Search Mode", "Allows VisualKernel to automatically discover header files in specified directories.")]
		public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode
		{
			get => _Settings.HeaderDiscoveryMode;
			set => _Settings.HeaderDiscoveryMode = value;
		}

		[PropertyDescription("Header Directories", "Specifies header directories separated by ';' (absolute or relative to the target directory) where VisualKernel will search for header files. Leave empty to use the target directory.")]
		public string HeaderDirectories
		{
			// The list is shown joined with ';', with null shown as an empty string. Setting
			// "inc;;src;" stores ["inc", "src"], setting "" stores an empty array, and setting
			// null stores null.
			get => string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]);
			set => _Settings.AlternateHeaderDirectories = value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public void EndCommit()
		{
			var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.SettingsKey);
			settings.TargetID = _Target.SettingsKey;
			// Null and empty directory lists count as equal because both sides become empty
			// arrays. SequenceEqual is order-sensitive, so ["a","b"] against ["b","a"] counts as a
			// change and triggers a save and reload.
			if (settings.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode || !(_Settings.AlternateHeaderDirectories ?? new string[0]).SequenceEqual(settings.AlternateHeaderDirectories ?? new string[0]))
			{
				settings.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
				settings.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;
				_Target.Project.TargetSpecificSettings[_Target.SettingsKey] = settings;
				((BuildMessageParserBase)_Target.Project).WriteSettingsAndReloadConfiguration();
				_Target.Project.OnProjectChanged();
			}
		}
	}

	public partial class TargetAdvancedSettingsObject : BasePropertyObject
	{
		public TargetAdvancedSettingsObject(TargetItem targetItem)
		{
			_Target = targetItem;
			// The HeaderDirectories property below reads and writes AlternateNameForBuilding;
			// EndCommit compares just that field against a freshly read entry.
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.SettingsKey);
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Alternate Name for Building", "Specifies the name that will be passed to Make/Ninja when building this target via context menu in Solution Explorer.")]
		public string HeaderDirectories
		{
			get => _Settings.AlternateNameForBuilding;
			set => _Settings.AlternateNameForBuilding = value;
		}

		public void EndCommit()
		{
			var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.SettingsKey);
			settings.TargetID = _Target.SettingsKey;
			// A plain string comparison, so a change in case alone still counts as a change.
			if (settings.AlternateNameForBuilding != _Settings.AlternateNameForBuilding)
			{
				settings.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
				_Target.Project.TargetSpecificSettings[_Target.SettingsKey] = settings;
				((BuildMessageParserBase)_Target.Project).WriteSettingsAndReloadConfiguration();
				_Target.Project.OnProjectChanged();
			}
		}
	}

	public partial class TargetDeploymentSettingsObject : BasePropertyObject
	{
		public TargetDeploymentSettingsObject(TargetItem targetItem)
		{
			_Target = targetItem;
			// The same snapshot pattern as the debug object, applied to the Deployment part of the
			// per-target entry.
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.SettingsKey).Deployment;
			_InitialSettings = _Settings;
		}

		public void BeginCommit()
		{
		}

		[PropertyDescription("Build Path", "Specifies the path to the target on the build machine.")]
		public string BuildPath => ((SourceNodeBase<CMakeProject, IGCloudElements.ImageIndex, Target>)_Target).Hierarchy.Path;

		[PropertyDescription("Deployment Path", "Specifies the path where the target will be deployed.")]
		public string DeploymentPath
		{
			// When Path is null, the default pattern is shown but not stored, so an untouched
			// field keeps null in the settings.
			get => _Settings.Path ?? "$(DeployDir)/%(FileName)";
			set => _Settings.Path = value;
		}

		[PropertyDescription("Deployment Mode", "Specifies how the target will be deployed.")]
		public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode
		{
			get => _Settings.Mode;
			set => _Settings.Mode = value;
		}

		[PropertyDescription("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
		public bool DeployIfNotSpecificallyReferenced
		{
			get => _Settings.DeployIfNotSpecificallyReferenced;
			set => _Settings.DeployIfNotSpecificallyReferenced = value;
		}

		[PropertyDescription("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
		public bool DeployVersionedBinaries
		{
			// The stored flag is inverted, so the default false stored value shows as deploying
			// versioned binaries.
			get => !_Settings.DoNotDeployVersionedBinaries;
			set => _Settings.DoNotDeployVersionedBinaries = !value;
		}

		public void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.SettingsKey);
				settings.Deployment = _Settings;
				settings.TargetID = _Target.SettingsKey;
				_Target.Project.TargetSpecificSettings[_Target.SettingsKey] = settings;
				((BuildMessageParserBase)_Target.Project).WriteSettingsAndReloadConfiguration();
			}
		}
	}

	protected partial class TargetPropertyPage : ItemCommandHandler<CMakeProject, Target>
	{
		/// <summary>
		/// Built anew on each successful TrySetTarget, so the target passed to the base matches the
		/// item's CodeTarget at that moment.
		/// </summary>
		public TargetPropertyPage(TargetItem item) : base(item.Project, item.CodeTarget, null)
		{
			_Item = item;
			ContextMenuId = TargetCommand.ContextMenu;
		}

		/// <summary>
		/// Unknown commands fall through to the base. GoToDefinition is always enabled even when no
		/// backtrace exists; Execute then shows a warning or throws from NavigateToDefinition.
		/// </summary>
		public override bool? QueryStatus(object command)
		{
			if (command is TargetCommand targetCommand)
			{
				switch (targetCommand)
				{
					case TargetCommand.SetAsMainTarget:
						return _Item.IsExecutable;
					case TargetCommand.Clean:
					case TargetCommand.Build:
						return true;
					case TargetCommand.OpenSourceDirectory:
						return Project.RemoteConnection != null;
					case TargetCommand.BuildOnly:
					case TargetCommand.RebuildOnly:
					case TargetCommand.Deploy:
					case TargetCommand.Reconfigure:
						return true;
				}
			}
			else if (command is StandardCommand standardCommand)
			{
				if (standardCommand == StandardCommand.Start || standardCommand == StandardCommand.StartWithoutDebugging)
					return _Item.IsExecutable;
			}
			else if (command is EditorCommand editorCommand)
			{
				if (editorCommand == EditorCommand.GoToDefinition)
					return true;
			}

			return base.QueryStatus(command);
		}

		/// <summary>
		/// base.Execute runs after every command, including the ones handled here. BuildOnly and
		/// RebuildOnly differ only in the first boolean passed to RaiseTargetActivated, and Start
		/// differs from StartWithoutDebugging only in the third StartDebugging argument.
		/// </summary>
		public override void Execute(CommandContext context, object command)
		{
			var project = Project;
			if (command is TargetCommand targetCommand)
			{
				switch (targetCommand)
				{
					case TargetCommand.SetAsMainTarget:
						project.SetMainTarget(_Item);
						break;
					case TargetCommand.Build:
						Project.Editor.BuildTarget(Target);
						break;
					case TargetCommand.Clean:
						Project.Editor.CleanTarget(Target);
						break;
					case TargetCommand.OpenSourceDirectory:
						IdeServices.Instance.Navigator.OpenRemoteDirectory(Project.RemoteHost, new RemoteDirectoryReference(Target.sourceDirectory));
						break;
					case TargetCommand.BuildOnly:
						Project.RaiseTargetActivated(Target, ActivationKind.Build, false, false);
						break;
					case TargetCommand.RebuildOnly:
						Project.RaiseTargetActivated(Target, ActivationKind.Build, true, false);
						break;
					case TargetCommand.Deploy:
						Project.RaiseTargetActivated(Target, ActivationKind.Deploy, false, false);
						break;
					case TargetCommand.Reconfigure:
						Project.Editor.ReconfigureTarget(_Item.CodeTarget);
						break;
				}
			}
			else if (command is StandardCommand standardCommand)
			{
				if (standardCommand == StandardCommand.Start)
					project.StartDebugging(project.ActiveConfiguration, false, false, _Item);
				else if (standardCommand == StandardCommand.StartWithoutDebugging)
					project.StartDebugging(project.ActiveConfiguration, false, true, _Item);
			}
			else if (command is EditorCommand editorCommand)
			{
				if (editorCommand == EditorCommand.GoToDefinition)
				{
					// Old CMake versions give no cross references; the warning is shown instead of
					// navigating.
					if (Target.crossReferences == null)
						CMakeProject.ShowCMakeVersionWarning();
					else
						_Item.NavigateToDefinition(Target.crossReferences.backtrace);
				}
			}

			base.Execute(context, command);
		}
	}
}
