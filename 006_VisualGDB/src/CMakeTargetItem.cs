/*
 * Shows a CMake build target as a node in the project tree. The node picks an icon from the target
 * type and builds its child list of source files, grouped by category, by CMake source groups, by
 * paths or by a unit-test folder. It also supplies property pages and handles context-menu
 * commands. MatchesSource binds a target model to Target2 and then calls BuildChildren, which
 * reads Target2 throughout. Each nested settings object reads the per-target settings from the
 * project's TargetSpecificSettings when it is built and lets property editors change them. Its
 * EndCommit stores the changed settings back under the target's key and requests a configuration
 * file update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using VisualGDBProjectHelpers;

internal partial class CMakeTargetItem : ProjectItemNode, IBrowsable, DataItem, ITargetHolder<ProjectModel.BuildTarget>
{
	public partial class BrowseObject
	{
		/// <summary>
		/// Every property below reads _Item.Target2 at the moment it is accessed, so the page
		/// follows the node if it is later bound to a different target.
		/// </summary>
		public BrowseObject(CMakeTargetItem item, CMakeStatement.CMakeCommandInfo locationInfo)
		{
			_Item = item;
			_LocationInfo = locationInfo;
		}
		public string Name => _Item.Label;
		/// <summary>
		/// These properties yield null while the node has no bound target.
		/// </summary>
		public string Type => _Item.Target2?.Info.type;
		public string FullPath => _Item.Target2?.Title;
		public string SourceDirectory => _Item.Target2?.SourceDirectory;
		public string BuildDirectory => _Item.Target2?.BuildDirectory;
		/// <summary>
		/// Shows "(unknown)" when the edit manager supplied no declaration info.
		/// </summary>
		public string DeclarationLocation => _LocationInfo?.FilePath.ToString() ?? "(unknown)";
		public string MatchingLayoutRuleName => _LocationInfo?.MatchingRule?.definition.Name;
		public string RawName => _Item.Target2?.Info?.name;
	}

	public partial class DebugOnlyBrowseObject
	{
		public DebugOnlyBrowseObject(CMakeTargetItem targetItem)
		{
			_Item = targetItem;
		}
		/// <summary>
		/// Shows "???" when any link in the chain is null, for example when the target has no
		/// DebugTarget.
		/// </summary>
		public string Path => _Item?.Target2?.DebugTarget?.Path ?? "???";
	}

	/// <summary>
	/// Compares the Type cached by the constructor, not the type of the currently bound target.
	/// </summary>
	public bool IsExecutable => Type == TypeApplication;

	public ProjectModel.BuildTarget Target2 { get; private set; }
	/// <summary>
	/// Returns null for a null target, while TargetNameOrEmpty below returns "" when Info or its
	/// name is null.
	/// </summary>
	public static string TargetNameOrNull(ProjectModel.BuildTarget target)
	{
		if (target == null)
			return null;
		return target.Info.name;
	}
	public static string TargetNameOrEmpty(ProjectModel.BuildTarget target)
	{
		return target.Info?.name ?? "";
	}
	/// <summary>
	/// Used as the lookup key into TargetSpecificSettings by the debug, advanced and deployment
	/// settings objects; a target without a name maps to the key "".
	/// </summary>
	public string Name2 => TargetNameOrEmpty(Target2);

	object DataItem.ModelItem => Target2;

	/// <summary>
	/// When recursive is true, MatchesSource is skipped, so Target2 stays unset and no children are
	/// built until the caller binds a target.
	/// </summary>
	public CMakeTargetItem(ProjectBase project, ProjectModel.BuildTarget target, bool recursive = false)
		: base(project, true)
	{
		// The target's title is resolved to a file path; if it cannot be resolved, ItemPath
		// becomes FilePath.Invalid, and later path comparisons then work against that value.
		ItemPath = project.GetFilePath(target.Title);
		if (ItemPath.Path == null)
			ItemPath = FilePath.Invalid;

		Type = target.Info.type;
		Source = ItemCategory.None;

		// A null type is mapped to "", so it falls through to the default gear icon.
		switch (Type ?? "")
		{
			case TypeApplication:
				Metadata = ProjectHost.ImageIndex.File_Application;
				break;
			case TypeSharedLibrary:
				Metadata = ProjectHost.ImageIndex.File_SharedLibrary;
				break;
			case TypeStaticLibrary:
			case TypeObjectLibrary:
				// Static and object libraries that the project recognises as a test framework get
				// the unit-test icon instead of the library icon.
				if (ProjectBase.IsTestFramework(target))
					Metadata = ProjectHost.ImageIndex.UnitTest;
				else
					Metadata = ProjectHost.ImageIndex.File_StaticLibrary;
				break;
			default:
				Metadata = ProjectHost.ImageIndex.File_Gear;
				break;
		}
		// A debug-only target always gets this icon, whatever icon its type chose above.
		if (target.DebugTarget != null)
			Metadata = ProjectHost.ImageIndex.DebugOnlyTarget;

		if (!recursive)
			MatchesSource(target);
	}


	/// <summary>
	/// Returns null when there is no unit-test folder or no sources, or when the folder produced
	/// nothing, so the caller can fall back to ResolveItems. Otherwise it returns the folder tree's
	/// children followed by every entry still left in the dictionary.
	/// </summary>
	private IEnumerable<BuildRequest3> BuildUnitTestSubtree(IEnumerable<FileNode> allTargetSources,
		VirtualSourceFolder unitTestRoot, string folderPrefix)
	{
		if (unitTestRoot == null || allTargetSources == null)
			return null;

		// Sources are keyed by their target output path, with "" when there is none; the count
		// taken before the folder is built shows whether building it added entries.
		var allBackendSources = allTargetSources.ToOverridingDictionary(f => Project.GetTargetOutput(f) ?? "", VirtualSourceFolder.PathComparer.Instance);
		int backendObjectBegin = allBackendSources.Count;
		var utTree = unitTestRoot.CreateBackendObjectRecursively(Project, Target2, allBackendSources, folderPrefix);

		// Example: 3 sources, a unit-test folder with no subfolders, and a count that stays at 3
		// give null here.
		if (unitTestRoot.Subfolders.Count == 0 && allBackendSources.Count == backendObjectBegin)
			return null;	//Unit test folder contains no target yet

		return utTree.Children.Concat(allBackendSources.Values.Cast<BuildRequest3>());
	}

	/// <summary>
	/// Factory for the command handler that MatchesSource installs; a subclass can return its own
	/// TargetCommands.
	/// </summary>
	protected virtual TargetCommands Validate2()
	{
		return new TargetCommands(this);
	}

	/// <summary>
	/// Target2 is replaced before the match checks, so even a target that does not match becomes
	/// the node's bound target.
	/// </summary>
	public override bool MatchesSource(object _target)
	{
		var target = _target as ProjectModel.BuildTarget;
		if (target == null)
			return false;
		Target2 = target;
		// Fails when the title path or the type differs from what the constructor recorded, or
		// when an earlier load error set _LoadUnable; a node that has hit a load error never
		// matches again.
		if (!ItemPath.IsSamePath(target.Title) || target.Info.type != Type || _LoadUnable)
			return false;

		// The same commands object serves as both Context and Toolchain.
		var cmds = Validate2();
		Context = cmds;
		base.Toolchain = cmds;

		string customTestFrameworkName = null;
		// Only test-framework targets in a project that has a test framework get a custom display
		// name.
		if (ProjectBase.IsTestFramework(target) && Project.TestFramework != null)
			customTestFrameworkName = ExtensionsJoin.JoinPrefixed(Project.TestFramework, target.Info.name, "TEST_FRAMEWORK_NAME");

		// Display name priority: the custom test-framework name, then the raw target name when
		// ambiguous-target detection is on in the app settings, and otherwise no short name.
		if (customTestFrameworkName != null)
			ShortName = customTestFrameworkName;
		else if (!string.IsNullOrEmpty(target.Info?.name) && HostHelpers.AppServices.AppSettings.CMake.DetectAmbiguousTargets)
			ShortName = target.Info.name;
		else
			ShortName = null;

		// Children are rebuilt on every successful match, even when a load error follows.
		UpdateChildren(BuildChildren(false));

		// A load error overrides the short name with its message and shows the error icon. It also
		// latches _LoadUnable so that later matches fail at the check above.
		var loadError = target.Info?.LoadError;
		if (loadError != null)
		{
			ShortName = loadError.Message;
			Metadata = ProjectHost.ImageIndex.Error;
			_LoadUnable = true;
		}

		return true;
	}

	/// <summary>
	/// Hook for subclasses to drop or add entries after compiled, added and artifact files are
	/// combined and before they are categorised; by default it changes nothing.
	/// </summary>
	protected virtual void FilterSourceFiles(ref FileNode[] rootBackendChildren)
	{
	}

	/// <summary>
	/// With gatherUnitTests set, the flat file list is returned without grouping, though resource
	/// directories and AddExtraItems still apply.
	/// </summary>
	public IEnumerable<BuildRequest3> BuildChildren(bool gatherUnitTests = false)
	{
		var target = Target2;
		var context = new DebugContext(target.SourceDirectory, Project.SortOrder);
		var flagResolver = new SourceFlagResolver(Project.TestFramework);

		// Generated .o and .obj files are skipped. Each node's path is relative to the target's
		// source directory, and the original SourceFile is kept in Data so that source-group
		// grouping can find its group.
		var rootBackendChildren = target.CompiledSources
			.Where(f => !IsObjectFile(f))
			.ArraySelect(f => new FileNode(f.Path.RelativeTo(context), Target2, flagResolver.GetFlags(f)) { Data = f });

		// Sources added through the edit manager are appended with no flags, so they sort by
		// category icon.
		var editSettings = Project.EditManager.GetEditableTarget(target);
		if ((editSettings?.AddedSources?.Count ?? 0) > 0)
		{
			var extraSources = editSettings.AddedSources
				.Select(p => context.GetChild(p))
				.Select(c => new FileNode(c, Target2, AccessFlags4.None));
			rootBackendChildren = rootBackendChildren.Concat(extraSources).ToArray();
		}

		if (target.ArtifactPaths != null)
		{
			// Artifact paths are appended only when no existing node already has that location;
			// the null comparer means default equality is used.
			var existingLocations = rootBackendChildren.Select(c => c.Location).ToHashSet((IEqualityComparer<ChildItemNode>)null);
			rootBackendChildren = rootBackendChildren.Concat(target.ArtifactPaths
				.Where(p => !existingLocations.Contains(p))
				.Select(p => new FileNode(p.RelativeTo(context), Target2, AccessFlags4.None))).ToArray();
		}

		FilterSourceFiles(ref rootBackendChildren);

		var rootBackendChildrenByCategory = new Dictionary<string, FilterCategoryNode>();
		// Files that match no known category fall into this fallback category.
		var fallbackCategory = SourceFileCategory.MakeFallbackCategory(17);

		VirtualSourceFolder unitTestFolder;
		// A project without a unit-test folder leaves unitTestFolder null, and
		// BuildUnitTestSubtree then returns null.
		if (!Project.TryGetVirtualFolder(target, ProjectBase.FolderType.UnitTests, out unitTestFolder, false))
			unitTestFolder = null;

		foreach (var bc in rootBackendChildren)
		{
			var cat = Project.Extension.Sources.FindCategory(bc.RelativePath) ?? fallbackCategory;

			FilterCategoryNode rootCat;
			// Each filter name gets one category node, created for the first file that maps to it.
			if (!rootBackendChildrenByCategory.TryGetValue(cat.FilterName, out rootCat))
				rootCat = rootBackendChildrenByCategory[cat.FilterName] = new FilterCategoryNode(cat, target);

			// The Read flag (enabled file or linker script) sorts as 6 and the Write flag
			// (coverage build) as 5; otherwise the category's icon index is used. A file with both
			// flags gets 6 because Read is checked first.
			if (bc.HasFlag(AccessFlags4.Read))
				bc.Order = 6;
			else if (bc.HasFlag(AccessFlags4.Write))
				bc.Order = 5;
			else
				bc.Order = cat.AssignedIconIndex;

			// Files are added to category nodes in every mode, but only the type-grouping branch
			// below returns those nodes.
			rootCat.Items.Add(bc);
		}

		IEnumerable<BuildRequest3> result;
		if (gatherUnitTests)
			result = rootBackendChildren;
		else
		{
			var itemFlags = Project.ItemFlags;
			// CMake source groups take precedence when the view setting is on and the target info
			// reports at least one source group.
			if (Project.ViewSettings.FollowCMakeSourceGroups && (target.Info as VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target)?.sourceGroups?.Length > 0)
				result = BuildSourceTreeFromCMakeSourceGroups(rootBackendChildren);
			else if (Project.ViewSettings.GroupSourcesByTypes)
			{
				if (Project.ViewSettings.GroupSourcesByPaths)
				{
					// Each category first tries the unit-test tree and keeps its non-file items.
					// Otherwise it is regrouped by path in alphabetical order.
					foreach (var t in rootBackendChildrenByCategory.Values)
					{
						var groupByTypeResult = BuildUnitTestSubtree(t.Items.OfType<FileNode>(), unitTestFolder, t.FilterName);
						if (groupByTypeResult != null)
							t.Items = groupByTypeResult.Concat(t.Items.Where(f => !(f is FileNode))).ToList();
						else
							t.Items = ResolveItems(Project.ViewSettings.GroupSourcesByPaths, new DebugContext(target.SourceDirectory, ItemSortOrder.Alphabetical), t.Items, Target2,
								itemFlags, null, null).ToList();
					}
				}
				// Categories are shown in Priority order, not in the order they were first met.
				result = rootBackendChildrenByCategory.Values.OrderBy(v => v.Priority).Cast<BuildRequest3>();
			}
			else
			{
				// Without type grouping, the whole list goes through the same
				// unit-test-then-ResolveItems fallback.
				var groupByTypeResult = BuildUnitTestSubtree(rootBackendChildren, unitTestFolder, null);
				if (groupByTypeResult != null)
					result = groupByTypeResult;
				else
					result = ResolveItems(Project.ViewSettings.GroupSourcesByPaths, new DebugContext(target.SourceDirectory, ItemSortOrder.Alphabetical), rootBackendChildren, Target2, itemFlags, null, null);
			}
		}

		// Resource directories always follow the source entries.
		if (target.ResourceDirectories != null && target.ResourceDirectories.Length != 0)
			result = result.Concat(target.ResourceDirectories.Cast<BuildRequest3>());

		// Runs last so that it sees the fully grouped list; the default puts Target2.Children in
		// front.
		AddExtraItems(ref result);

		return result;
	}

	/// <summary>
	/// Only generated files can count as object files. The extension is lower-cased, so ".O"
	/// matches; a null extension does not.
	/// </summary>
	private bool IsObjectFile(ProjectModel.TargetSources.SourceFile f)
	{
		if (!f.IsGenerated)
			return false;
		string ext = PathHelper.GetExtension(f.Path.FullPath)?.ToLower();
		return ext == ".o" || ext == ".obj";
	}

	/// <summary>
	/// Files in inactive paths are kept out of the folder tree but still go into the dictionary.
	/// Files that carry a SourceFile go into the folder named by their source group, and others
	/// stay at the root.
	/// </summary>
	private IEnumerable<BuildRequest3> BuildSourceTreeFromCMakeSourceGroups(FileNode[] rootBackendChildren)
	{
		CMakeSourceFolder folder = new CMakeSourceFolder(null);
		Dictionary<string, FileNode> backendChildrenByPath = new Dictionary<string, FileNode>(VirtualSourceFolder.PathComparer.Instance);

		// Paths tagged on backtrace entries of kind Executable form the inactive set; without
		// backtrace data it is null.
		HashSet<string> inactive = Target2.BacktraceData?.Entries?
			.Where(e => e.Kind == ProjectModel.SourceKind.Executable)
			.SelectMany(e => e.Tags.EnsureNotNull())
			.ToHashSet(VirtualSourceFolder.PathComparer.Instance);

		foreach (var child in rootBackendChildren)
		{
			// The comparison with true lets a null inactive set count as "not inactive".
			if (inactive?.Contains(child.RelativePath) != true)
			{
				if (child.Data is ProjectModel.TargetSources.SourceFile tsi)
					folder.CreateFolderRecursively(tsi.Group?.Definition.name).Files.Add(child.RelativePath);
				else
					folder.Files.Add(child.RelativePath);
			}
			// Every file is recorded by path, inactive ones included; for a repeated path the
			// later node wins.
			backendChildrenByPath[child.RelativePath] = child;
		}
		if (Target2.BacktraceData != null)
			folder.ApplyChangesRecursive(Target2.BacktraceData);

		var result = folder.CreateBackendObjectRecursively(Project, Target2, backendChildrenByPath, "(root)");
		// Example: 10 files, no subfolders and 10 dictionary entries left give the plain flat list
		// back.
		if (result.Subfolders.Length == 0 && backendChildrenByPath.Count == rootBackendChildren.Length)
		{
			return rootBackendChildren; //It looks like CMake has not provided any information on how to group files by folders
		}

		return result.Children.Concat(backendChildrenByPath.Values.Cast<BuildRequest3>());
	}

	/// <summary>
	/// The default puts the target's own children ahead of the source entries.
	/// </summary>
	protected virtual void AddExtraItems(ref IEnumerable<BuildRequest3> result)
	{
		result = Target2.Children.Concat(result);
	}

	protected virtual void AddCustomPropertyPages(List<TypeBinding> props)
	{
	}

	/// <summary>
	/// Holds the debug settings object most recently made by Validate; it stays null until Validate
	/// runs for an executable or debug-only target.
	/// </summary>
	public TargetDebugSettingsObject StateChanged { get; private set; }

	/// <summary>
	/// A debug-only target gets a single Debug page. Other targets get Debug (executables only),
	/// HeaderFiles, Deployment (when enabled), the edit manager's pages, Advanced and then subclass
	/// pages, in that order.
	/// </summary>
	public override BrowseObjectBase Validate()
	{
		ItemSet node;
		if (Target2?.DebugTarget != null)
		{
			node = new ItemSet(new DebugOnlyBrowseObject(this), Label, "Debug-only Target Properties")
			{
				Entries = new[] { new TypeBinding { Converter = StateChanged = new TargetDebugSettingsObject(this), TargetType = Project.PropertyEditorTypes.GetOrDefault("Debug") } }
			};
		}
		else
		{
			// Resolve also returns the declaration location that the browse object shows.
			var builtinSettingObjects = Project.EditManager.Resolve(this, null, out var locInfo);
			node = new ItemSet(new BrowseObject(this, locInfo), Label, "CMake Target Properties");
			var settingsList = new List<TypeBinding>();

			if (IsExecutable)
				settingsList.Add(new TypeBinding
				{
					Converter = StateChanged = new TargetDebugSettingsObject(this),
					TargetType = Project.PropertyEditorTypes.GetOrDefault("Debug")
				});

			settingsList.Add(new TypeBinding
			{
				Converter = new TargetHeaderSettingsObject(this),
				TargetType = Project.PropertyEditorTypes.GetOrDefault("HeaderFiles")
			});

			if (Project.ShowDeploymentSettings)
				settingsList.Add(new TypeBinding
				{
					Converter = new TargetDeploymentSettingsObject(this),
					TargetType = Project.PropertyEditorTypes.GetOrDefault("Deployment"),
				});
			
			settingsList.AddRange(builtinSettingObjects);

			settingsList.Add(new TypeBinding
			{
				Converter = new TargetAdvancedSettingsObject(this),
				TargetType = Project.PropertyEditorTypes.GetOrDefault("Advanced")
			});

			AddCustomPropertyPages(settingsList);
			node.Entries = settingsList.ToArray();

		}
		return node;
	}

	public override string ToString()
	{
		return Target2?.Info?.name ?? "(unknown target)";
	}


	/// <summary>
	/// Visibility is stored in IsRunning.
	/// </summary>
	public void SetIsVisible(bool val)
	{
		IsRunning = val;
	}

	public virtual ConfigureResult ResolutionState
	{
		get
		{
			// Unavailable only when the target is not debug-only and its first backtrace entry has
			// no raw file path.
			if (Target2?.DebugTarget == null && Target2?.Backtrace?.FirstOrDefault().RawFilePath == null)
				return ConfigureResult.Unavailable;
			return ConfigureResult.Available;
		}
	}

	/// <summary>
	/// True when the first backtrace entry names a declaring file.
	/// </summary>
	public virtual bool Toolchain => Target2?.Backtrace?.FirstOrDefault().RawFilePath != null;

	public virtual string Items => Project.EditManager.GetTargetDisplayName(Target2);

	ProjectModel.BuildTarget ITargetHolder<ProjectModel.BuildTarget>.Target => Target2;

	/// <summary>
	/// A debug-only target is removed from DebugOnlyTargets by matching path, after which the
	/// configuration is saved and the code model reloaded. Any other target is removed through the
	/// edit manager.
	/// </summary>
	public virtual void ApplyDebugTargetChange(bool onlyIfSelectedByDefault)
	{
		if (Target2?.DebugTarget != null)
		{
			var curform = Project.BuildSettings;
			var curArray = Project.BuildSettings.DebugOnlyTargets;
			// When DebugOnlyTargets is null, the result stays null.
			curform.DebugOnlyTargets = curArray?.Where(s => s.Path != Target2.DebugTarget.Path).ToArray();
			Project.RequestConfigurationFileUpdate();
			Project.ReloadCodeModel(true);
			return;
		}
		Project.EditManager.RemoveTarget(Target2, true);
	}

	public virtual void Rename(string args)
	{
		Project.EditManager.RenameTarget(Target2, args);
	}

	public void NotifyChanged(string name)
	{
	}

	/// <summary>
	/// Any item that is not a CMake target yields Mixed; an empty or all-target list yields
	/// MultipleTargets.
	/// </summary>
	public SetupOptions CanDropInto(IEnumerable<DataItem> items)
	{
		if (items.FirstOrDefault(i => !(i is CMakeTargetItem)) != null)
			return SetupOptions.Mixed;
		else
			return SetupOptions.MultipleTargets;
	}

	private partial class SourceFlagResolver
	{
		/// <summary>
		/// Caches the computed flags per compile group, so each group's command fragments are
		/// scanned once.
		/// </summary>
		public SourceFlagResolver(IToolchainDescriptor testFramework)
		{
			_FlagsByGroup = new Dictionary<ProjectModel.TargetSources.CompileGroupNode, AccessFlags4>();
			_TestFramework = testFramework;
		}

		/// <summary>
		/// An explicit Enabled value sets or clears only the Read bit. Example: a linker script
		/// (base Read) with Enabled false ends with None.
		/// </summary>
		public AccessFlags4 GetFlags(ProjectModel.TargetSources.SourceFile file)
		{
			var flags = ComputeBaseFlags(file);
			if (file.Enabled.HasValue)
			{
				if (file.Enabled.Value)
					flags |= AccessFlags4.Read;
				else
					flags &= ~AccessFlags4.Read;
			}
			return flags;
		}

		/// <summary>
		/// A file without a compile group gets Read only when it is a linker script. Otherwise
		/// Write is set when a fragment contains "-coverage" at its start or after whitespace.
		/// </summary>
		private AccessFlags4 ComputeBaseFlags(ProjectModel.TargetSources.SourceFile file)
		{
			if (file.Compile == null)
			{
				if (ProjectBase.IsLinkerScript(file.Path.FullPath))
					return AccessFlags4.Read;
				return AccessFlags4.None;
			}

			AccessFlags4 flags;
			if (!_FlagsByGroup.TryGetValue(file.Compile, out flags))
			{
				flags = AccessFlags4.None;
				string coverageFlag = "-coverage";
				foreach (var fragment in file.Compile.Definition?.compileCommandFragments ?? new TargetBase.CommandFragment[0])
				{
					if (fragment.fragment != null)
					{
						// Example: in "-O2 -coverage" the match is at 4 after a space and counts,
						// while in "-Wno-coverage-mismatch" the match at 4 follows 'o' and is
						// ignored.
						int index = fragment.fragment.IndexOf(coverageFlag);
						if (index != -1 && (index == 0 || char.IsWhiteSpace(fragment.fragment[index - 1])))
							flags |= AccessFlags4.Write;
					}
				}
				_FlagsByGroup[file.Compile] = flags;
			}
			return flags;
		}
	}

	public partial class TargetDebugSettingsObject : ICommitScopeProvider
	{
		/// <summary>
		/// _InitialSettings is captured here so that EndCommit writes back only when the edited
		/// settings no longer equal it.
		/// </summary>
		public TargetDebugSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.Name2).Debug;
			_InitialSettings = _Settings;
		}

		public void UpdateDebugArgs(string args)
		{
			_Settings.Arguments = args;
		}

		/// <summary>
		/// The returned scope wraps EndCommit, so changes are saved when the property editor ends
		/// its commit scope.
		/// </summary>
		public IDisposable CreateCommitScope()
		{
			return new ActionDisposable(EndCommit);
		}

		/// <summary>
		/// Read-only; the node is cast to its base type to reach ItemPath.
		/// </summary>
		[PropertyDisplay("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
		public string DebuggedApplication => ((SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>)_Target).ItemPath.Path;

		[PropertyDisplay("Command Line Arguments", "Specifies the arguments to the target. They will be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
		public string DebugArguments { get { return _Settings.Arguments; } set { _Settings.Arguments = value; } }

		[PropertyDisplay("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
		public string WorkingDirectory { get { return _Settings.WorkingDirectory; } set { _Settings.WorkingDirectory = value; } }

		/// <summary>
		/// Stores the edited Debug settings under Name2 and records the TargetID; unlike header and
		/// advanced changes, it does not reload the code model.
		/// </summary>
		private void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.Name2);
				settings.Debug = _Settings;
				settings.TargetID = _Target.Name2;
				_Target.Project.TargetSpecificSettings[_Target.Name2] = settings;
				_Target.Project.RequestConfigurationFileUpdate();
			}
		}
	}

	public partial class TargetHeaderSettingsObject : ICommitScopeProvider
	{
		/// <summary>
		/// Header settings use TargetKey, which may name a different target than this node once the
		/// edit manager resolves it for settings access.
		/// </summary>
		public TargetHeaderSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(TargetKey);
		}

		/// <summary>
		/// Recomputed on every access, so EndCommit uses the target as resolved at that moment.
		/// </summary>
		private string TargetKey
		{
			get
			{
				var target = _Target.Target2;
				_Target.Project.EditManager.ResolveTargetForEdit(ref target, CMakeEditManager.TargetAccessKind.Settings);
				return TargetNameOrEmpty(target);
			}
		}

		public IDisposable CreateCommitScope()
		{
			return new ActionDisposable(EndCommit);
		}

		[PropertyDisplay("Header Files in Solution Explorer", "Allows VisualKernel to automatically discover header files in specified directories.")]
		public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderDiscoveryMode { get { return _Settings.HeaderDiscoveryMode; } set { _Settings.HeaderDiscoveryMode = value; } }

		/// <summary>
		/// Directories are joined and split on ';' with empty entries dropped, so "inc;;src" is
		/// stored as two entries; setting null stores null.
		/// </summary>
		[PropertyDisplay("Header Directories for Solution Explorer", "Specifies header directories separated by ';' (absolute or relative to the target directory) where VisualKernel will search for header files. Leave empty to use the target directory.")]
		public string HeaderDirectories { get { return string.Join(";", _Settings.AlternateHeaderDirectories ?? new string[0]); } set { _Settings.AlternateHeaderDirectories = value?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); } }


		/// <summary>
		/// Compares against freshly loaded settings, treating null directory lists as empty. Any
		/// difference is stored, saved and followed by a code model reload.
		/// </summary>
		private void EndCommit()
		{
			var key = TargetKey;
			var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(key);
			settings.TargetID = key;

			if (settings.HeaderDiscoveryMode != _Settings.HeaderDiscoveryMode || !(_Settings.AlternateHeaderDirectories ?? new string[0]).SequenceEqual(settings.AlternateHeaderDirectories ?? new string[0]))
			{
				settings.AlternateHeaderDirectories = _Settings.AlternateHeaderDirectories;
				settings.HeaderDiscoveryMode = _Settings.HeaderDiscoveryMode;
				_Target.Project.TargetSpecificSettings[key] = settings;
				_Target.Project.RequestConfigurationFileUpdate();
				_Target.Project.ReloadCodeModel(true);
			}
		}
	}

	public partial class TargetAdvancedSettingsObject : ICommitScopeProvider
	{
		public TargetAdvancedSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			// All edits go to _Settings and reach the project only through EndCommit.
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.Name2);
			AdditionalVariables = new VariablesPropertyImpl(this);
		}

		public IDisposable CreateCommitScope()
		{
			return new ActionDisposable(EndCommit);
		}

		[PropertyDisplay("Alternate Name for Building", "Specifies the name that will be passed to Make/Ninja when building this target via context menu in Solution Explorer.")]
		public string AlternateNameForBuilding { get { return _Settings.AlternateNameForBuilding; } set { _Settings.AlternateNameForBuilding = value; } }

		private partial class VariablesPropertyImpl : ItemReference
		{
			public VariablesPropertyImpl(CMakeTargetItem.TargetAdvancedSettingsObject obj)
			{
				_Object = obj;
			}
			/// <summary>
			/// The edit-link entry is offered as the only suggestion; choosing it opens the list
			/// editor instead of storing the text.
			/// </summary>
			public object[] SuggestedValues => new object[] { EditLinkText };
			public object Value
			{
				get
				{
					// Variables are shown as one ';'-joined string.
					return string.Join(";", _Object._Settings.AdditionalInternalVariables.EnsureNotNull().ArraySelect(v => v.ToString()));
				}
				set
				{
					// Cancelling the dialog (null result) leaves the variables unchanged. Typed
					// text is split on ';' with empty parts dropped, so "x;;y" gives two entries.
					if (value?.ToString() == EditLinkText)
					{
						var results = VisualGDB.Common_GUI.WPF.ListEditWindow.Run("Edit Additional Internal Variables",
							VelmeNex.WPF.FilesAndLists.ExpandableListEditor.ListType.Variable, _Object._Settings.AdditionalInternalVariables.EnsureNotNull().ArraySelect(v => v.ToString()), ';');
						if (results != null)
							_Object._Settings.AdditionalInternalVariables = results.Where(x => x != "").ArraySelect(s => PropertyDictionary.KeyValue.FromString(s));
					}
					else
					{
						_Object._Settings.AdditionalInternalVariables = value?.ToString()?.Split(';').EnsureNotNull().Where(x => x != "").ArraySelect(s => PropertyDictionary.KeyValue.FromString(s));

					}

				}
			}
			public bool SupportsCustomValues => true;
			public bool IsDefaultValue(object value) { return false; }
		}

		/// <summary>
		/// Null variable lists count as empty, so a change from null to no entries does not trigger
		/// a save or a code model reload.
		/// </summary>
		private void EndCommit()
		{
			var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.Name2);
			settings.TargetID = _Target.Name2;
			if (settings.AlternateNameForBuilding != _Settings.AlternateNameForBuilding || !settings.AdditionalInternalVariables.EnsureNotNull().SequenceEqual(_Settings.AdditionalInternalVariables.EnsureNotNull()))
			{
				settings.AlternateNameForBuilding = _Settings.AlternateNameForBuilding;
				settings.AdditionalInternalVariables = _Settings.AdditionalInternalVariables;
				_Target.Project.TargetSpecificSettings[_Target.Name2] = settings;
				_Target.Project.RequestConfigurationFileUpdate();
				_Target.Project.ReloadCodeModel(true);
			}
		}
	}

	public partial class TargetDeploymentSettingsObject : ICommitScopeProvider
	{
		/// <summary>
		/// Like the debug object, it keeps _InitialSettings for the comparison in EndCommit.
		/// </summary>
		public TargetDeploymentSettingsObject(CMakeTargetItem targetItem)
		{
			_Target = targetItem;
			_Settings = _Target.Project.TargetSpecificSettings.GetOrDefault(targetItem.Name2).Deployment;
			_InitialSettings = _Settings;
		}

		public IDisposable CreateCommitScope()
		{
			return new ActionDisposable(EndCommit);
		}

		[PropertyDisplay("Build Path", "Specifies the path to the target on the build machine.")]
		public string BuildPath => ((SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>)_Target).ItemPath.Path;

		[PropertyDisplay("Deployment Path", "Specifies the path where the target will be deployed.")]
		public string DeploymentPath { get { return _Settings.Path ?? "$(DeployDir)/%(FileName)"; } set { _Settings.Path = value; } }

		[PropertyDisplay("Deployment Mode", "Specifies how the target will be deployed.")]
		public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode { get { return _Settings.Mode; } set { _Settings.Mode = value; } }

		[PropertyDisplay("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
		public bool DeployIfNotSpecificallyReferenced { get { return _Settings.DeployIfNotSpecificallyReferenced; } set { _Settings.DeployIfNotSpecificallyReferenced = value; } }

		[PropertyDisplay("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
		public bool DeployVersionedBinaries { get { return !_Settings.DoNotDeployVersionedBinaries; } set { _Settings.DoNotDeployVersionedBinaries = !value; } }

		[PropertyDisplay("Additional Names for Deployment", "Specifies additional names of the library (e.g. libNAME.so.version) that will be deployed together with the main instance, separated by ';'.")]
		public string AdditionalNamesForDeployment { get { return _Settings.AdditionalNamesForDeplyoment; } set { _Settings.AdditionalNamesForDeplyoment = value; } }

		/// <summary>
		/// Saves changed deployment settings under Name2 without reloading the code model.
		/// </summary>
		private void EndCommit()
		{
			if (!_Settings.Equals(_InitialSettings))
			{
				var settings = _Target.Project.TargetSpecificSettings.GetOrDefault(_Target.Name2);
				settings.Deployment = _Settings;
				settings.TargetID = _Target.Name2;
				_Target.Project.TargetSpecificSettings[_Target.Name2] = settings;
				_Target.Project.RequestConfigurationFileUpdate();
			}
		}
	}

	protected partial class TargetCommands : ItemCommandHandler<ProjectBase, ProjectModel.BuildTarget>, ICommandQueryHandler, CommandHandlerBase
	{
		/// <summary>
		/// Binds the handler to the node's current Target2, so MatchesSource must set Target2
		/// before Validate2 creates it.
		/// </summary>
		public TargetCommands(CMakeTargetItem item)
			: base(item.Project, item.Target2, null)
		{
			_Item = item;
			State = CommandId.ShowProperties;
		}

		/// <summary>
		/// Returns an answer for the listed commands; anything unmatched is passed to the base
		/// handler.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId commandId)
			{
				switch (commandId)
				{
					case CommandId.SelectForDebugging:
						return _Item.IsExecutable;
					case CommandId.AddReference:
					case CommandId.ManageReferences:
						return true;
					case CommandId.OpenSourceDirectory:
						// Opening the source directory needs a remote host, because it runs a
						// shell command there.
						return project.RemoteHost != null;
					case CommandId.Build:
					case CommandId.Rebuild:
					case CommandId.Clean:
					case CommandId.AddResourceDirectory:
						return true;
					case CommandId.BuildOnly:
						return true;
					case CommandId.IncludeInBuild:
						// Include is offered when IsFileIgnored with false holds, and Exclude when
						// it holds with true.
						return project.EditManager.IsFileIgnored(target, false, null);
					case CommandId.ExcludeFromBuild:
						return project.EditManager.IsFileIgnored(target, true, null);
				}
			}
			else if (command is FileCommandIds fileCommand)
			{
				if (fileCommand == FileCommandIds.Debug || fileCommand == FileCommandIds.StartWithoutDebugging)
					return _Item.IsExecutable;
			}
			else if (command is ResultCode resultCode && resultCode == ResultCode.GoToDeclaration)
				return true;

			return base.CanHandleCommand(command);
		}

		/// <summary>
		/// Dispatches known commands and then always calls the base handler as well, handled
		/// commands included.
		/// </summary>
		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId commandId)
			{
				switch (commandId)
				{
					case CommandId.SelectForDebugging:
						project.SelectForDebugging(_Item);
						break;
					case CommandId.ManageReferences:
						project.EditManager.ManageReferences(target);
						break;
					case CommandId.AddReference:
						project.EditManager.AddProjectReference(target);
						break;
					// The path is single-quoted and each inner quote becomes '\'' so that it stays
					// one shell word: "/a/b's" becomes 'cd '/a/b'\''s''.
					case CommandId.OpenSourceDirectory:
						// The build host's terminal is opened in the target's source directory.
						HostHelpers.AppServices.ProjectRegistry.ShowRemoteHostTool(project.RemoteHost, new RemoteCommands.ShellCommand("cd '" + (target.SourceDirectory ?? "").Replace("'", "'\\''") + "'"), project.ProjectSettings2);
						break;
					case CommandId.Build:
						// Build and Rebuild differ only in the third argument.
						project.RunBuild(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, false, false);
						break;
					case CommandId.Rebuild:
						project.RunBuild(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, true, false, false);
						break;
					case CommandId.Clean:
						project.RunBuild(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Clean, false, false, false);
						break;
					case CommandId.AddResourceDirectory:
						project.EditManager.AddResourceDirectory(_Item.Target2);
						break;
					case CommandId.ReloadTarget:
						project.EditManager.OnTargetChanged(_Item.Target2);
						break;
					case CommandId.BuildOnly:
						// Builds by the raw CMake target name.
						project.BuildTargetByName(false, _Item.Target2.Info.name);
						break;
					// Exclude and Include both call EnsureSupported and differ only in the boolean
					// argument.
					case CommandId.ExcludeFromBuild:
						project.EditManager.EnsureSupported(target, true, null);
						break;
					case CommandId.IncludeInBuild:
						project.EditManager.EnsureSupported(target, false, null);
						break;
				}
			}
			else if (command is FileCommandIds fileCommand)
			{
				// Debug and Start Without Debugging differ only in the third argument of
				// LaunchTarget.
				if (fileCommand == FileCommandIds.Debug)
					project.LaunchTarget(project.SelectedConfiguration, false, false, _Item, -1);
				else if (fileCommand == FileCommandIds.StartWithoutDebugging)
					project.LaunchTarget(project.SelectedConfiguration, false, true, _Item, -1);
			}
			else if (command is ResultCode resultCode && resultCode == ResultCode.GoToDeclaration)
				project.GoToDeclaration(target);

			base.HandleCommand(context, command);
		}

		/// <summary>
		/// Only the Run drop-down gets items; any other command yields null.
		/// </summary>
		public CommandDescriptor[] GetMenuItems(object command)
		{
			if (command is DropDownCommands dropDown && dropDown == DropDownCommands.Run)
				return project.GetRunMenuItems(_Item);
			return null;
		}
	}
}
