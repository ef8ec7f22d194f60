using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Core.CMakeClient;
using VisualGDB.ProjectEngine;
using ZalmeZa.Commands;
using Dravidor.VisualGDB.CppArchitectLibrary._2013CommandPackage;
using AddNewProjectItemWindow = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;
using ProjectFileNode = SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode;

/// <summary>
/// The CMake target model of the projects an extension makes (CMake, embedded CMake, ESP-IDF,
/// Android): the code model CMake reports through its file API, the targets the tree shows for
/// it, the startup target, the CMake cache variables the extensions' scripts leave, the load
/// cycle that configures the project and reads the reply, and the IDE-level information a build
/// or debug session of a target gets. The extensions override the hooks (BuildTargetModel,
/// ApplyProjectInfoForBuilding...) to add what their scripts report.
/// </summary>
internal abstract partial class ProjectBase
{
	/// <summary>The suffix of the configurations that build the unit tests of a project.</summary>
	public const string TestConfigurationSuffix = " (Unit Tests)";

	/// <summary>The build directory of a new CMake project, relative to the project ($(ConfigurationName) is replaced by the IDE).</summary>
	public const string BuildDirectoryPlaceholderIDE = "build/$(PlatformName)/$(ConfigurationName)";

	/// <summary>The VS platform of a project whose settings define no platforms of their own.</summary>
	public const string MainPlatformName = "VisualGDB";

	/// <summary>The build subdirectory of the Debug configuration of a new CMake project.</summary>
	public const string DefaultCMakeDebugSubdirectory = "build/Debug";

	const string LastConfigurationFile = "VisualGDBConfiguration.txt";

	CMakeCodeModelCache _ModelCache;
	FileSystemWatcher _ReplyWatcher;
	int _LoadGeneration;
	ItemViewFactory _NodeFactory;

	/// <summary>The code model of the last load; null until CMake reported one.</summary>
	public ProjectModel CodeModel { get; private set; }

	/// <summary>What the last configure reported (code model, CMake files and cache); null until CMake reported one.</summary>
	public CMakeFileApiData CMakeProcessor { get; private set; }

	/// <summary>The CMake scripts the last configure read (the "CMake files" node of the tree); null when none were reported.</summary>
	public BuildFileSet CMakeFiles { get; private set; }

	/// <summary>The CMake scripts of the last configure, by full path.</summary>
	public IEnumerable<ChildItemNode> LoadedCMakeFiles
	{
		get
		{
			var files = CMakeFiles;
			if (files == null)
				return Enumerable.Empty<ChildItemNode>();
			var root = new DebugContext(files.SourceDirectory, SortOrder);
			return files.Inputs.Where(i => !string.IsNullOrEmpty(i.path)).Select(i => root.GetChild(i.path));
		}
	}

	/// <summary>
	/// The variables of the CMake cache of the last configure: the extensions' scripts leave
	/// what they found there (the BSP of a target, the test framework, linker scripts...), under
	/// names made of the target name and the kind of value.
	/// </summary>
	public IToolchainDescriptor TestFramework { get; private set; }

	/// <summary>Makes the tree nodes of the model objects (targets, folders, files...).</summary>
	public ItemViewFactory NodeFactory
	{
		get { return _NodeFactory ?? (_NodeFactory = new ItemViewFactory()); }
		protected set { _NodeFactory = value; }
	}

	/// <summary>The paths of the last configure run (source and build directories, cache variables).</summary>
	public BuildPaths LastBuildPaths { get; private set; }

	/// <summary>How the sources of a target are ordered in the tree.</summary>
	public ItemSortOrder SortOrder => CMakeSettings?.ProjectModeSettings?.ProjectItemSettings.SortSourcesByName == false ? ItemSortOrder.Default : ItemSortOrder.Alphabetical;

	/// <summary>What the trees of the CMake projects show of the items they arrange: every item, selectable.</summary>
	public ItemFlags3 ItemFlags => ItemFlags3.AllEnabled;

	/// <summary>The deployment settings of the targets are shown for projects that are debugged on another machine.</summary>
	public bool ShowDeploymentSettings => RemoteHost != null || ProjectSettings2?.Debug is VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings;

	/// <summary>The target items of the tree, depth first (targets nested under a target are not listed).</summary>
	public virtual CMakeTargetItem[] Targets => EnumerateTargetItems(RootNode).ToArray();

	static IEnumerable<CMakeTargetItem> EnumerateTargetItems(IProjectNode2 node)
	{
		if (node == null)
			yield break;
		if (node is CMakeTargetItem target)
		{
			yield return target;
			yield break;
		}
		foreach (var child in node.Items.EnsureNotNull())
			foreach (var item in EnumerateTargetItems(child))
				yield return item;
	}

	/// <summary>Every target of the code model, shown or not.</summary>
	public IEnumerable<ProjectModel.BuildTarget> AllTargets => CodeModel?.AllTargets ?? Enumerable.Empty<ProjectModel.BuildTarget>();

	/// <summary>The target that is debugged and run (the one the settings name); null when none is selected.</summary>
	public CMakeTargetItem StartupTarget => GetStartupTarget(false);

	/// <summary>
	/// The target that is debugged and run. Without one selected, fallbackToFirstExecutable picks
	/// the first executable of the tree.
	/// </summary>
	public CMakeTargetItem GetStartupTarget(bool fallbackToFirstExecutable)
	{
		var targets = Targets;
		string name = CMakeSettings?.ProjectModeSettings?.StartupTarget;
		var result = name == null ? null : targets.FirstOrDefault(t => t.Name2 == name);
		if (result == null && fallbackToFirstExecutable)
			result = targets.FirstOrDefault(t => t.IsExecutable);
		return result;
	}

	/// <summary>Makes a target the one that is debugged and run, and saves the choice.</summary>
	public void SelectForDebugging(CMakeTargetItem target)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		BuildSettings.StartupTarget = target.Name2;
		RequestConfigurationFileUpdate();
		foreach (var item in Targets)
			item.IsRunning = ReferenceEquals(item, target);
	}

	/// <summary>The directory of the top CMakeLists.txt.</summary>
	public FilePath CMakeProjectRoot
	{
		get
		{
			string dir = LastBuildPaths?.SourceDirectory;
			if (dir == null && ProjectDirectory != null)
				dir = Path.Combine(ProjectDirectory, CMakeSettings?.RelativeSourceDirectory ?? "");
			return NormalizeCMakePath(dir);
		}
	}

	/// <summary>A path as CMake writes it (forward slashes, no "..") as a project path.</summary>
	public FilePath NormalizeCMakePath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return default(FilePath);
		return GetFilePath(PathHelper.NormalizeUnixPath(path.Replace('\\', '/')));
	}

	/// <summary>The machine the project is built on when that is another machine; null for projects built here.</summary>
	public virtual RemoteHostSettings RemoteHost
	{
		get
		{
			var context = ActiveContext;
			return context != null && context.HasValidPrimaryHost ? context.DefaultRemoteHost : null;
		}
	}

	/// <summary>Whether a file of the project exists, here or on the build machine.</summary>
	public virtual bool FileExists(FilePath path)
	{
		if (!path.IsValid)
			return false;
		if (path.Kind == PathKind.Local || RemoteFileSystem == null)
			return File.Exists(path.DisplayPath);
		return RemoteFileSystem.FileExists(path.DisplayPath);
	}

	/// <summary>A target built by a test framework reference: it links a test framework target.</summary>
	public static bool IsUnitTestTarget(ProjectModel.BuildTarget target)
	{
		return target?.References?.links?.Any(l => IsTestFramework(l.To)) == true;
	}

	/// <summary>The configuration that builds the unit tests of a configuration ("Debug" gives "Debug (Unit Tests)").</summary>
	public static string GetTestConfigurationName(string configuration)
	{
		if (configuration == null)
			return null;
		if (configuration.EndsWith(TestConfigurationSuffix))
			return configuration;
		return configuration + TestConfigurationSuffix;
	}

	/// <summary>True when the selected configuration builds the unit tests.</summary>
	public virtual bool IsTestBuild => SelectedConfiguration?.Title?.EndsWith(TestConfigurationSuffix) == true;

	#region Load cycle

	/// <summary>Keeps a new list of configurations (VS configuration/platform overrides) in the settings file and saves it.</summary>
	public void SaveConfigurations(List<VisualGDBConfiguration> configurations)
	{
		ProjectSettings2.Configurations = configurations;
		RequestConfigurationFileUpdate();
	}

	/// <summary>Projects of an extension load their code model through CMake here; the other projects load their own.</summary>
	bool UsesCMakeEngine => Extension != null;

	/// <summary>
	/// The configurations the project offers: one per CMake build type (Debug and Release, named
	/// as the project settings ask).
	/// </summary>
	protected virtual IFileSource[] GetBuildConfigurations()
	{
		var nameCase = CMakeSettings?.ProjectModeSettings?.ConfigurationNameCase;
		return new[] { "Debug", "Release" }.Select(n => (IFileSource)new BuildConfiguration(this, FormatConfigurationName(n, nameCase))).ToArray();
	}

	static string FormatConfigurationName(string name, CMakeBuildSubsystemSettings.ConfigurationTypeCase? nameCase)
	{
		switch (nameCase)
		{
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Upper:
				return name.ToUpperInvariant();
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.UpcaseFirstLetter:
				return name.Substring(0, 1).ToUpperInvariant() + name.Substring(1).ToLowerInvariant();
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Lower:
				return name.ToLowerInvariant();
			default:
				return name;
		}
	}

	/// <summary>
	/// Configures the project again: CMake runs in the build directory of the selected
	/// configuration (after the cache was deleted when fullRescan is set) and the code model it
	/// reports replaces the loaded one. Runs in the background; Status tells how far it got.
	/// </summary>
	public void ReloadCodeModel(bool fullRescan)
	{
		if (!UsesCMakeEngine)
		{
			OnSourceChanged();
			return;
		}
		int generation = Interlocked.Increment(ref _LoadGeneration);
		Status = new StatusUpdate("Configuring " + Path.GetFileNameWithoutExtension(ProjectFilePath) + "...");

		ICommandOutput output = null;
		try
		{
			output = HostHelpers.AppServices.ProjectRegistry?.Resolve(new BuildLogRequest(VisualGDB.AdvancedBuildLogSinkRequestType.Configure, ProjectSettings2, ProjectFilePath));
			var previous = ActiveContext;
			if (previous != null)
				OnDisposeContext();
			ActiveContext = new ProjectContext4(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, output?.Context, ProjectContext4.ConstructionFlags.None, DeploymentStage.None, GetBuildInfo(SelectedConfiguration, null), null);
			try
			{
				previous?.Dispose();
			}
			catch (Exception ex)
			{
				Logger.Logger4.LogException(ex, "Failed to dispose the previous context of " + ProjectFilePath);
			}
			AttachBuildLog(ActiveContext, output);
		}
		catch (Exception ex)
		{
			output?.Dispose();
			OnCodeModelFailed(ex, generation);
			return;
		}

		var context = ActiveContext;
		new Thread(() => RunConfiguration(context, output, fullRescan, generation)) { IsBackground = true, Name = "CMake configuration" }.Start();
	}

	void RunConfiguration(ProjectContext4 context, ICommandOutput output, bool fullRescan, int generation)
	{
		try
		{
			var cmake = context.GetBuildSubsystemAs<CMakeBuildSubsystem>(true);
			var paths = cmake.CreateInvocation(context, default(OptionFlags));
			CheckIdfPathConsistency(paths, output);
			if (fullRescan)
				DeleteCMakeCache(context, paths);

			var cache = new CMakeCodeModelCache(context.BuildDirectory, new RedundantTargetOptions { HideMode = CMakeSettings?.ProjectModeSettings?.ProjectItemSettings.RedundantTargetMode ?? default(CMakeBuildSubsystemSettings.RedundantTargetHideMode) }, context);
			cache.ModelLoaded += (s, data) => HostHelpers.TryBeginInvoke(() => OnCodeModelLoaded(data, paths, generation), false);
			_ModelCache = cache;

			// A model cached by an earlier configure is shown while CMake runs again.
			var cached = cache.LoadCachedModel(paths);
			if (cached?.Model != null)
				HostHelpers.TryBeginInvoke(() => OnCodeModelLoaded(cached, paths, generation, true), false);

			WriteFileApiQueries(context, paths.BuildDirectory);
			bool succeeded = context.ExecuteCommand(cmake.CreateCommand(context, paths, true), BuildCommandKind.OnTargetHost);
			if (!ReadFileApiReply(context, paths.BuildDirectory, cache, succeeded ? 0 : 1, paths))
				throw new Exception(succeeded ? "CMake did not report a code model for " + paths.SourceDirectory : "CMake failed to configure " + paths.SourceDirectory + ". See the build log for details.");
			SaveCachedProjectInfo(context, paths, succeeded ? BuildState.Ready : BuildState.Failed);
			if (succeeded)
				output?.Clear();
		}
		catch (Exception ex)
		{
			output?.Write(ex.Message, true);
			HostHelpers.TryBeginInvoke(() => OnCodeModelFailed(ex, generation), false);
		}
		finally
		{
			output?.Dispose();
		}
	}

	static readonly string[] FileApiQueries = { "codemodel-v2", "cmakeFiles-v1", "cache-v2" };

	/// <summary>The queries make CMake write the code model, its input files and its cache as file API replies.</summary>
	static void WriteFileApiQueries(ProjectContext4 context, string buildDirectory)
	{
		foreach (var query in FileApiQueries)
		{
			string relative = ".cmake/api/v1/query/" + query;
			if (context.HasValidPrimaryHost)
				context.DefaultHostContext.UploadText(buildDirectory.TrimEnd('/') + "/" + relative, "");
			else
			{
				string path = Path.Combine(buildDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				if (!File.Exists(path))
					File.WriteAllText(path, "");
			}
		}
	}

	/// <summary>
	/// Copies the newest reply of the build directory into the cache and hands it to the cache
	/// (which raises ModelLoaded). False when CMake wrote no reply.
	/// </summary>
	bool ReadFileApiReply(ProjectContext4 context, string buildDirectory, CMakeCodeModelCache cache, int exitCode, BuildPaths paths)
	{
		string replyDir = buildDirectory.TrimEnd('/', '\\') + "/.cmake/api/v1/reply";
		using (var writer = cache.GetSnapshot())
		{
			string index;
			if (context.HasValidPrimaryHost)
			{
				var files = RemoteFileSystem?.ListFiles(replyDir) ?? new string[0];
				index = files.Select(Path.GetFileName).Where(f => f.StartsWith("index-") && f.EndsWith(".json")).OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
				if (index == null)
					return false;
				foreach (var file in files.Select(Path.GetFileName).Where(f => f.EndsWith(".json")))
					File.WriteAllBytes(Path.Combine(writer.OutputPath, file), context.DefaultHostContext.DownloadBytes(replyDir + "/" + file));
			}
			else
			{
				if (!Directory.Exists(replyDir))
					return false;
				index = Directory.GetFiles(replyDir, "index-*.json").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
				if (index == null)
					return false;
				foreach (var file in Directory.GetFiles(replyDir, "*.json"))
					File.Copy(file, Path.Combine(writer.OutputPath, Path.GetFileName(file)), true);
			}
			writer.WriteReport(index, exitCode, paths);
		}
		StartReplyWatcher(context, replyDir);
		return true;
	}

	/// <summary>
	/// CMake also answers the queries when the build runs it; the watcher reloads the code model
	/// when a new reply appears in a local build directory.
	/// </summary>
	void StartReplyWatcher(ProjectContext4 context, string replyDir)
	{
		DisposeFileWatcher();
		if (context.HasValidPrimaryHost || !Directory.Exists(replyDir))
			return;
		var watcher = new FileSystemWatcher(replyDir, "index-*.json");
		watcher.Created += (s, e) => HostHelpers.TryBeginInvoke(() =>
		{
			var cache = _ModelCache;
			if (cache == null || Status.State == BuildState.Loading || !File.Exists(e.FullPath))
				return;
			using (var writer = cache.GetSnapshot())
			{
				foreach (var file in Directory.GetFiles(replyDir, "*.json"))
					File.Copy(file, Path.Combine(writer.OutputPath, Path.GetFileName(file)), true);
				writer.WriteReport(Path.GetFileName(e.FullPath), 0, LastBuildPaths);
			}
		}, false);
		watcher.EnableRaisingEvents = true;
		_ReplyWatcher = watcher;
	}

	/// <summary>Stops watching the build directory for new CMake replies.</summary>
	protected virtual void DisposeFileWatcher()
	{
		var watcher = Interlocked.Exchange(ref _ReplyWatcher, null);
		if (watcher != null)
		{
			watcher.EnableRaisingEvents = false;
			watcher.Dispose();
		}
	}

	static void DeleteCMakeCache(ProjectContext4 context, BuildPaths paths)
	{
		string cacheFile = paths.BuildDirectory.TrimEnd('/', '\\') + "/CMakeCache.txt";
		if (context.HasValidPrimaryHost)
			context.ExecuteCommand(new CommandLineAction { Command = "rm", Arguments = "-f \"" + cacheFile + "\"" }, BuildCommandKind.OnTargetHost);
		else if (File.Exists(cacheFile))
			File.Delete(cacheFile);
	}

	void OnCodeModelLoaded(CMakeFileApiData data, BuildPaths paths, int generation, bool fromCache = false)
	{
		if (generation != _LoadGeneration || IsDisposed)
			return;
		try
		{
			LastBuildPaths = paths;
			CodeModel = data?.Model ?? throw new Exception("CMake reported no code model");
			CMakeFiles = data.Files;
			CMakeProcessor = data;
			TestFramework = new CMakeCacheVariables(data.Cache, paths?.SourceDirectory);
			bool hasErrors = CodeModel.LoadError != null;
			BuildTargetModel(CodeModel, hasErrors, null, paths);
			Status = hasErrors ? StatusUpdate.FromState(BuildState.Failed) : new StatusUpdate(fromCache ? BuildState.Loading : BuildState.Ready, !fromCache);
			IntelliSense.Update(new CMakeCodeModelSource(this), fromCache);
		}
		catch (Exception ex)
		{
			OnCodeModelFailed(ex, generation);
		}
	}

	void OnCodeModelFailed(Exception ex, int generation)
	{
		if (generation != _LoadGeneration || IsDisposed)
			return;
		Logger.Logger4.LogException(ex, "Failed to load the CMake code model of " + ProjectFilePath);
		var status = StatusUpdate.FromState(BuildState.Failed);
		status.Message = new VisualGDB.Common_GUI.WPF.BasicStatusMessage(ex);
		Status = status;
		if (RootNode is ModelSnapshot root)
			root.HasFailed = true;
	}

	/// <summary>
	/// Builds the tree of a new code model: the project node (reused while it accepts the model,
	/// so the tree keeps its state) shows the targets. hasErrors marks the project node failed.
	/// Returns the startup target.
	/// </summary>
	protected virtual CMakeTargetItem BuildTargetModel(ProjectModel model, bool hasErrors, BuildRequest2 request, BuildPaths paths)
	{
		var root = RootNode as ModelSnapshot;
		if (root?.MatchesSource(model) != true)
			RootNode = root = new ModelSnapshot(this, model);
		if (root.HasFailed != hasErrors)
			root.HasFailed = hasErrors;
		return GetStartupTarget(true);
	}

	/// <summary>
	/// Checks that the build directory was made for the same sources: a cache of another source
	/// directory makes CMake refuse to configure, so it is deleted (with a note in the log).
	/// </summary>
	protected virtual void CheckIdfPathConsistency(BuildPaths paths, ICommandOutput output)
	{
		if (paths?.BuildDirectory == null || paths.SourceDirectory == null || RemoteHost != null)
			return;
		string cacheFile = Path.Combine(paths.BuildDirectory, "CMakeCache.txt");
		if (!File.Exists(cacheFile))
			return;
		string home = File.ReadLines(cacheFile).Where(l => l.StartsWith("CMAKE_HOME_DIRECTORY:")).Select(l => l.Substring(l.IndexOf('=') + 1)).FirstOrDefault();
		if (home == null)
			return;
		if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFullPath(home), Path.GetFullPath(paths.SourceDirectory)) != 0)
		{
			output?.Write("The CMake cache in " + paths.BuildDirectory + " was made for " + home + ". Deleting it...");
			File.Delete(cacheFile);
		}
	}

	/// <summary>
	/// Keeps what a configure run used (its state and command line) next to the build
	/// directory, so the next load can tell whether the settings changed since.
	/// </summary>
	protected virtual void SaveCachedProjectInfo(ProjectContext4 context, BuildPaths paths, BuildState state)
	{
		if (context?.BuildDirectory == null || paths == null)
			return;
		File.WriteAllLines(Path.Combine(context.BuildDirectory, LastConfigurationFile), new[] { state.ToString(), paths.SourceDirectory ?? "", paths.BuildDirectory ?? "", paths.Arguments ?? "" });
	}

	#endregion

	#region IDE-level information

	/// <summary>
	/// Fills the information a build of the configuration gets: the configuration names, and
	/// for CMake the configuration, the CMake scripts (so editing them rebuilds) and the
	/// targets a single-target or single-file build asks for.
	/// </summary>
	protected virtual void ApplyProjectInfoForBuilding(IDELevelProjectInfoForBuilding info, BuildConfiguration configuration)
	{
		FillProjectInfo(info, configuration ?? SelectedConfiguration);
		var cmakeInfo = info.ProjectSpecificInfo as CMakeSpecificIDEInfo;
		if (cmakeInfo == null)
			info.ProjectSpecificInfo = cmakeInfo = new CMakeSpecificIDEInfo();
		cmakeInfo.CurrentConfiguration = (configuration ?? SelectedConfiguration)?.Title;
		cmakeInfo.AllCMakeFiles = LoadedCMakeFiles.Select(f => f.FullPath).ToArray();
		cmakeInfo.HasUnitTests = IsTestBuild;
	}

	/// <summary>
	/// Fills the information a debug session gets: the startup target's output and the
	/// extensions' additions for the target and configuration.
	/// </summary>
	protected virtual void ApplyProjectInfoForDebugging(IDELevelProjectInfoForDebugging info, BuildConfiguration configuration, CMakeTargetItem startupTarget)
	{
		var target = startupTarget?.Target2;
		if (target != null)
		{
			// The debugger is given the output as the build machine sees it.
			info.TargetPath = target.DebugTarget?.Path ?? target.Title?.Replace('\\', '/');
			info.DeploymentDirectory = CMakeSettings?.ProjectModeSettings?.DeploymentDirectory;
			if (info.CMakeInfo != null)
				info.CMakeInfo.SpecificTargetName = target.Info?.name;
		}
		ConfigureDebugging(startupTarget, configuration, info);
		if (ProjectSettings2?.Debug is VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemSettings)
			QueryEmbeddedDebugInfo(info, configuration, startupTarget);
		ConfigureLaunch(info, configuration, startupTarget);
	}

	/// <summary>What a project adds to the debug information of its targets before the launch settings (none for plain CMake).</summary>
	protected virtual void ConfigureDebugging(CMakeTargetItem target, BuildConfiguration configuration, IDELevelProjectInfoForDebugging info)
	{
	}

	/// <summary>
	/// The variables an embedded debug session of the target gets: where its output and its
	/// source directory are, for the debug methods that program the device.
	/// </summary>
	protected virtual void QueryEmbeddedDebugInfo(IDELevelProjectInfoForDebugging info, BuildConfiguration configuration, CMakeTargetItem target)
	{
		if (target?.Target2 == null)
			return;
		var vars = (info.AdditionalEmbeddedVariables ?? new BSPEngine.SysVarEntry[0]).ToList();
		vars.Add(new BSPEngine.SysVarEntry { Key = "com.sysprogs.cmake.target_name", Value = target.Target2.Info?.name });
		vars.Add(new BSPEngine.SysVarEntry { Key = "com.sysprogs.cmake.source_dir", Value = target.Target2.SourceDirectory });
		info.AdditionalEmbeddedVariables = vars.ToArray();
	}

	/// <summary>What a project changes in the launch of its targets (none for plain CMake).</summary>
	protected virtual void ConfigureLaunch(IDELevelProjectInfoForDebugging info, BuildConfiguration configuration, CMakeTargetItem target)
	{
	}

	#endregion

	#region Targets and items

	/// <summary>Whether the tree offers "Build" for a target: targets that produce a binary do.</summary>
	protected virtual bool CanBuildTarget(ProjectModel.BuildTarget target)
	{
		switch (target?.Info?.type)
		{
			case "EXECUTABLE":
			case "STATIC_LIBRARY":
			case "SHARED_LIBRARY":
			case "MODULE_LIBRARY":
			case "OBJECT_LIBRARY":
				return true;
			default:
				return false;
		}
	}

	/// <summary>A target that a find_bsp() statement imports (the BSP itself); plain CMake projects have none.</summary>
	protected virtual bool IsFindBspTarget(ProjectModel.BuildTarget target) => false;

	/// <summary>Whether the tree shows a model object: targets a find_bsp() statement imports are not shown as targets.</summary>
	public virtual bool IsVisibleItem(INamedResource resource)
	{
		if (resource is ProjectModel.BuildTarget target)
			return !IsFindBspTarget(target);
		return true;
	}

	/// <summary>Whether a file item can be selected for editing: files of targets defined in the project's own CMake files.</summary>
	public virtual bool IsSelectableItem(ProjectFileNode item)
	{
		if (item == null)
			return false;
		if (item.Category is ProjectModel.BuildTarget target)
			return target.Backtrace?.FirstOrDefault().RawFilePath != null;
		return true;
	}

	/// <summary>Whether a file belongs to a library that executables reference (BSP files); plain CMake projects have none.</summary>
	public virtual bool IsReferenceableItem(ProjectFileNode item) => false;

	/// <summary>Copies a referenced library file into an executable so that it can be edited; only projects with referenceable items do.</summary>
	public virtual void AddFileToExecutable(ProjectFileNode item)
	{
		throw new NotSupportedException(Path.GetFileName(item?.FullPath) + " does not belong to a library that " + GetType().Name + " can copy into an executable");
	}

	/// <summary>
	/// How a file of a target is written in the target's CMake statement: relative to the
	/// target's source directory with forward slashes; a file outside it is written with its
	/// full path when allowOutsidePaths is set, and is null otherwise.
	/// </summary>
	public virtual string GetSourceLocation(ProjectModel.BuildTarget target, ChildItemNode file, bool allowOutsidePaths = false)
	{
		string full = file?.FullPath;
		if (full == null)
			return null;
		string dir = target?.SourceDirectory;
		if (dir != null && PathUtils.IsSubdirectoryOf(full, dir))
			return PathUtils.GetRelativePath(dir, full, false).Replace('\\', '/');
		return allowOutsidePaths ? full.Replace('\\', '/') : null;
	}

	/// <summary>The root items the project shows beside its targets: the CMake scripts it reads.</summary>
	public virtual IEnumerable<BuildRequest3> GetVirtualFolders()
	{
		var files = CMakeFiles;
		return files == null ? Enumerable.Empty<BuildRequest3>() : new BuildRequest3[] { files };
	}

	/// <summary>The templates of the Add New Item window of the project node: CMake targets and the file templates.</summary>
	public virtual AddNewProjectItemWindow.Item[] GetNewItemTemplates()
	{
		var result = new List<AddNewProjectItemWindow.Item>
		{
			new AddNewProjectItemWindow.Item { Name = "Executable", FileNameBase = "Executable", Type = AddNewProjectItemWindow.ItemType.Executable, Tag = new ProjectTemplateInfo { Name = "add_executable($$TARGETNAME$$ $$TARGETSOURCES$$)", Path = "int main()\n{\n\treturn 0;\n}\n" } },
			new AddNewProjectItemWindow.Item { Name = "Static Library", FileNameBase = "StaticLibrary", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, Tag = new ProjectTemplateInfo { Name = "add_library($$TARGETNAME$$ STATIC $$TARGETSOURCES$$)", Path = "int $$TARGETNAME$$Function()\n{\n\treturn 0;\n}\n" } },
			new AddNewProjectItemWindow.Item { Name = "Shared Library", FileNameBase = "SharedLibrary", Type = AddNewProjectItemWindow.ItemType.SharedLibrary, Tag = new ProjectTemplateInfo { Name = "add_library($$TARGETNAME$$ SHARED $$TARGETSOURCES$$)", Path = "int $$TARGETNAME$$Function()\n{\n\treturn 0;\n}\n" } },
		};
		result.AddRange(GetFileItemTemplates());
		return result.ToArray();
	}

	/// <summary>The file templates (sources and headers) the Add New Item window offers for the project.</summary>
	protected AddNewProjectItemWindow.Item[] GetFileItemTemplates()
	{
		var items = new List<AddNewProjectItemWindow.Item>();
		AddNewItemTemplates(this, items);
		return items.ToArray();
	}

	#endregion

	/// <summary>
	/// Settings kept in the settings file changed (per-target settings, resource directories):
	/// they are saved, the IntelliSense engine reads the code model again and, with reloadTree,
	/// the tree is built again.
	/// </summary>
	public void NotifyConfigurationOrPersistentSettingsChanged(bool reloadTree)
	{
		RequestConfigurationFileUpdate();
		if (reloadTree)
			RefreshTree(false);
		OnSourceChanged();
	}

	/// <summary>
	/// Creates a file of the project (here or on the build machine) with the given text and
	/// returns its path as the IDE opens it. An existing file is kept unless overwrite is set;
	/// createDirectory makes the directory first.
	/// </summary>
	public string CreateFileFromTemplate(FilePath directory, string name, string contents, bool overwrite, bool createDirectory)
	{
		var file = directory.Combine(name);
		var context = ActiveContext;
		if (file.Kind != PathKind.Local && context != null && context.HasValidPrimaryHost)
		{
			if (overwrite || !FileExists(file))
			{
				if (!context.DefaultHostContext.UploadText(file.Path, contents ?? ""))
					throw new Exception("Failed to create " + file.Path + " on " + context.DefaultRemoteHost?.HostName);
			}
			return file.DisplayPath;
		}
		if (createDirectory)
			Directory.CreateDirectory(directory.DisplayPath);
		if (overwrite || !File.Exists(file.DisplayPath))
			File.WriteAllText(file.DisplayPath, contents ?? "");
		return file.DisplayPath;
	}

	/// <summary>A path from the settings with the variables of the active context ($(ProjectDir)...) expanded.</summary>
	public string TranslatePath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		return ActiveContext?.CommandTransformer?.ExpandMacros(path) ?? path;
	}

	/// <summary>
	/// A display path (as the IDE shows a file) back in the form the build uses: local paths of
	/// a project built on another machine are mapped to that machine.
	/// </summary>
	public string ParseDisplayPath(string displayPath)
	{
		var context = ActiveContext;
		if (string.IsNullOrEmpty(displayPath) || context == null || !context.HasValidPrimaryHost)
			return displayPath;
		return context.DirectoryMapping?.LocalSourcePathToGDBSourcePath(displayPath, context.CommandTransformer, false) ?? displayPath;
	}

	/// <summary>
	/// The key a source file of a target is kept under in the target's virtual folders: its path
	/// relative to the target's source directory (the full path for files outside it). Null for
	/// items that are no source file of the code model; projects with their own kind of file
	/// nodes override this.
	/// </summary>
	public virtual string GetTargetOutput(object item)
	{
		var file = item as ProjectFileNode;
		if (file?.FullPath == null)
			return null;
		var target = file.Category as ProjectModel.BuildTarget;
		return GetSourceLocation(target, file.Location, true);
	}

	/// <summary>
	/// The file operation of deleting a file from the project: a source of a target is taken out
	/// of the target's CMake statement (and its virtual folders), any other file is just deleted.
	/// </summary>
	public FileOperation CreateDeleteOperation(ProjectFileNode file) => CreateRenameOperation(file, null);

	/// <summary>
	/// The file operation of renaming a file of the project (newName null: deleting it): a
	/// source of a target is renamed in the target's CMake statement and its virtual folders,
	/// any other file (a CMake script, a file outside the targets) on disk only.
	/// </summary>
	public FileOperation CreateRenameOperation(ProjectFileNode file, string newName)
	{
		if (file?.FullPath == null)
			throw new ArgumentNullException(nameof(file));
		if (file.Category is ProjectModel.BuildTarget target)
			return EditManager.RenameSourceFile(target, file, newName);

		var operation = FileOperation.Create(file.FullPath, newName);
		operation.Scope = newName == null
			? CreatePathScope(PathTransform.Delete, new[] { operation.Source.DisplayPath })
			: CreateRenameScope(operation.Source.DisplayPath, operation.Target.DisplayPath);
		return operation;
	}

	/// <summary>A CMake script of the project was renamed: CMake configures the project again so that the model follows.</summary>
	public void OnBuildFileRenamed(object item)
	{
		ReloadCodeModel(true);
	}

	/// <summary>Whether a source file is listed in the virtual folders of its target (so that it can be detached from them).</summary>
	public bool CanDetachFile(ProjectFileNode file)
	{
		if (file?.FullPath == null || !TryGetVirtualFolder(file.Category as INamedResource, FolderType.Project, out var folder, false) || folder == null)
			return false;
		var files = new List<string>();
		folder.EnumerateFilesRecursively(files);
		string key = GetTargetOutput(file);
		return files.Any(f => VirtualSourceFolder.PathComparer.Instance.Equals(f, key) || VirtualSourceFolder.PathComparer.Instance.Equals(f, file.FullPath));
	}

	/// <summary>Takes a source file out of the virtual folders of its target and saves the settings.</summary>
	public void DetachFile(ProjectFileNode file)
	{
		if (!CanDetachFile(file))
			return;
		TryGetVirtualFolder(file.Category as INamedResource, FolderType.Project, out var folder, false);
		folder.RemoveOrRenameAllReferencesToFileRecursively(GetTargetOutput(file), null);
		folder.RemoveOrRenameAllReferencesToFileRecursively(file.FullPath, null);
		RequestConfigurationFileUpdate();
		RefreshTree(false);
	}

	/// <summary>
	/// Debugs (or, with startWithoutDebugging, runs) a target with the debug settings of the
	/// configuration; debuggerSetupIndex picks one of the project's alternate debugger setups
	/// (-1: the main one).
	/// </summary>
	public void LaunchTarget(IFileSource configuration, bool attach, bool startWithoutDebugging, CMakeTargetItem target, int debuggerSetupIndex)
	{
		target = target ?? GetStartupTarget(true) ?? throw new Exception("The project has no executable to launch");
		var info = new IDELevelProjectInfoForDebugging();
		var buildConfiguration = (configuration ?? SelectedConfiguration) as BuildConfiguration;
		ApplyProjectInfoForBuilding(info, buildConfiguration);
		ApplyProjectInfoForDebugging(info, buildConfiguration, target);
		if (startWithoutDebugging)
		{
			var context = ActiveContext ?? throw new Exception("The project is not loaded");
			string program = info.TargetPath ?? throw new Exception("Could not locate the output of " + target.Label);
			var action = new CommandLineAction { Command = program, WorkingDirectory = PathHelper.GetDirectoryName(program) };
			new Thread(() =>
			{
				if (!context.ExecuteCommand(action, BuildCommandKind.OnTargetHost))
					HostHelpers.TryBeginInvoke(() => MessageDialogs.ShowWarning(program + " could not be started"), false);
			}) { IsBackground = true, Name = "Run " + target.Label }.Start();
			return;
		}
		var options = new GDBSessionLaunchOptions
		{
			MainSettingsFile = new ProjectSettingsFileInfo(ProjectFilePath),
			ProjectInfo = info,
			DebuggerSetupIndex = debuggerSetupIndex,
			EmbeddedAttach = attach,
		};
		HostHelpers.AppServices.ProjectRegistry.StartGdbSession(options, false);
	}

	/// <summary>Opens the CMake file that defines the target at its definition.</summary>
	public void GoToDeclaration(ProjectModel.BuildTarget target)
	{
		var location = target?.Backtrace?.FirstOrDefault() ?? default(Dravidor.PropertyEngine.TargetBacktraceEntry);
		if (location.RawFilePath == null)
			throw new Exception("CMake did not report where " + target?.Info?.name + " is defined");
		HostHelpers.AppServices.ProjectRegistry.OpenFile(GetFilePath(location.RawFilePath).DisplayPath, location.LineNumber > 0 ? location.LineNumber - 1 : -1);
	}

	/// <summary>The Run drop-down of a target: start it without debugging, or debug it with one of the project's debugger setups.</summary>
	public CommandDescriptor[] GetRunMenuItems(CMakeTargetItem target)
	{
		var items = new List<CommandDescriptor> { new RunMenuItem(this, target, "Start without debugging", -1, true) };
		var setups = ProjectSettings2?.DebuggerSetups;
		for (int i = 0; i < (setups?.Length ?? 0); i++)
			items.Add(new RunMenuItem(this, target, setups[i].CommandName ?? "Debug using setup #" + i, i, false));
		return items.ToArray();
	}

	sealed class RunMenuItem : CommandDescriptor
	{
		readonly ProjectBase _Project;
		readonly CMakeTargetItem _Target;
		readonly string _Text;
		readonly int _SetupIndex;
		readonly bool _WithoutDebugging;

		public RunMenuItem(ProjectBase project, CMakeTargetItem target, string text, int setupIndex, bool withoutDebugging)
		{
			_Project = project;
			_Target = target;
			_Text = text;
			_SetupIndex = setupIndex;
			_WithoutDebugging = withoutDebugging;
		}

		public void Start() => _Project.LaunchTarget(_Project.SelectedConfiguration, false, _WithoutDebugging, _Target, _SetupIndex);

		public override string ToString() => _Text;
	}

	/// <summary>The Startup Target drop-down of the project node: one entry per executable of the tree, selecting it for debugging.</summary>
	public CommandDescriptor[] GetStartupTargetCommands(object context)
	{
		return Targets.Where(t => t.IsExecutable).Select(t => (CommandDescriptor)new StartupTargetCommand(this, t)).ToArray();
	}

	sealed class StartupTargetCommand : CommandDescriptor
	{
		readonly ProjectBase _Project;
		readonly CMakeTargetItem _Target;

		public StartupTargetCommand(ProjectBase project, CMakeTargetItem target)
		{
			_Project = project;
			_Target = target;
		}

		public void Start() => _Project.SelectForDebugging(_Target);

		public override string ToString() => _Target.Label + (ReferenceEquals(_Project.StartupTarget, _Target) ? " (startup)" : "");
	}

	#region Builds the tree asks for

	/// <summary>
	/// Raised when the tree asks for a build (of the project, a target or a file); the IDE runs it
	/// and asks the project for the build information (GetBuildInfo) with these arguments.
	/// </summary>
	public event EventHandler<BuildEventArgs> BuildRequested;

	/// <summary>A build of part of a CMake project: one target or one file of it.</summary>
	public class TargetBuildEventArgs : BuildEventArgs
	{
		public string TargetName;
		public string SourceFile;
		public SingleFileBuildMode? FileMode;
		public bool DisconnectTerminal;
		public bool RunInSeparateWindow;
	}

	/// <summary>A project-level command of the tree: build, rebuild or clean the project, or configure it again.</summary>
	public void RaiseEvent(ProjectEvent kind, int flags)
	{
		switch (kind)
		{
			case ProjectEvent.Reconfigure:
				ReloadCodeModel(true);
				return;
			case ProjectEvent.Reload:
				ReloadCodeModel(false);
				return;
			case ProjectEvent.Rebuild:
				BuildRequested?.Invoke(this, new BuildEventArgs { BuildType = VirtualProjectBuildType.Rebuild });
				return;
			case ProjectEvent.Clean:
				BuildRequested?.Invoke(this, new BuildEventArgs { BuildType = VirtualProjectBuildType.Clean });
				return;
			default:
				BuildRequested?.Invoke(this, new BuildEventArgs { BuildType = VirtualProjectBuildType.Build });
				return;
		}
	}

	/// <summary>
	/// Builds, rebuilds or cleans one target. disconnectTerminal frees the device terminal for
	/// the build (a target that programs the device); runInSeparateWindow runs an interactive
	/// target (a configurator, a monitor) in a window of its own.
	/// </summary>
	public void RunBuild(ProjectModel.BuildTarget target, VirtualProjectBuildType type, bool rebuild, bool disconnectTerminal, bool runInSeparateWindow)
	{
		if (target?.Info == null)
			throw new ArgumentNullException(nameof(target));
		if (type != VirtualProjectBuildType.Clean && !CanBuildTarget(target) && !runInSeparateWindow && !disconnectTerminal)
			throw new Exception(target.Info.name + " cannot be built on its own");
		if (rebuild && type == VirtualProjectBuildType.Build)
			type = VirtualProjectBuildType.Rebuild;
		BuildRequested?.Invoke(this, new TargetBuildEventArgs { BuildType = type, TargetName = target.Info.name, DisconnectTerminal = disconnectTerminal, RunInSeparateWindow = runInSeparateWindow });
	}

	/// <summary>Builds (or, with rebuild, rebuilds) the target of the given name.</summary>
	public void BuildTargetByName(bool rebuild, string targetName, VirtualProjectBuildType type = VirtualProjectBuildType.Build)
	{
		if (rebuild && type == VirtualProjectBuildType.Build)
			type = VirtualProjectBuildType.Rebuild;
		BuildRequested?.Invoke(this, new TargetBuildEventArgs { BuildType = type, TargetName = targetName });
	}

	/// <summary>Whether one file of a target can be compiled (preprocessed, assembled) alone: C, C++ and assembly sources of a loaded model.</summary>
	public bool CanBuildSingleFile(ProjectFileNode file, SingleFileBuildMode mode)
	{
		if (file?.FullPath == null || Status.State == BuildState.Loading || !(file.Category is ProjectModel.BuildTarget))
			return false;
		if (mode == SingleFileBuildMode.Assemble)
			return IsSourceFile(file.FullPath) && !file.FullPath.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase);
		return IsSourceFile(file.FullPath);
	}

	public void BuildSingleFile(ProjectFileNode file, SingleFileBuildMode mode)
	{
		if (!CanBuildSingleFile(file, mode))
			throw new Exception(Path.GetFileName(file?.FullPath) + " cannot be built on its own");
		var target = (ProjectModel.BuildTarget)file.Category;
		BuildRequested?.Invoke(this, new TargetBuildEventArgs { BuildType = VirtualProjectBuildType.Build, TargetName = target.Info.name, SourceFile = file.FullPath, FileMode = mode });
	}

	/// <summary>
	/// Stops what the project is busy with: a running configure is abandoned (its results are
	/// dropped when they arrive) and the tree shows the cancellation.
	/// </summary>
	public void CancelBuild()
	{
		if (Status.State != BuildState.Loading)
			return;
		OnCodeModelFailed(new OperationCanceledException("Configuring " + Path.GetFileName(ProjectFilePath) + " was cancelled"), Interlocked.Increment(ref _LoadGeneration));
	}

	/// <summary>
	/// Builds the target (by default the startup target) and programs the device with it; the
	/// device terminal is freed for programming and opened again afterwards when openTerminal
	/// is set.
	/// </summary>
	public void Program(bool openTerminal, CMakeTargetItem target)
	{
		target = target ?? GetStartupTarget(true) ?? throw new Exception("The project has no executable to program");
		RunBuild(target.Target2, VirtualProjectBuildType.Build, false, true, false);
		if (openTerminal)
			OpenDeviceTerminal();
	}

	/// <summary>
	/// A name for a new item in a directory that no file there (and, with checkTargets, no
	/// target) has yet: the base name, else the base name with 2, 3... before its extension.
	/// </summary>
	public string MakeUniqueFileName(string directory, string baseName, bool checkTargets)
	{
		var targetNames = checkTargets ? new HashSet<string>(Targets.Select(t => t.Name2), StringComparer.InvariantCultureIgnoreCase) : new HashSet<string>();
		string ext = Path.GetExtension(baseName);
		string stem = Path.GetFileNameWithoutExtension(baseName);
		for (int i = 1; ; i++)
		{
			string name = i == 1 ? baseName : stem + i + ext;
			bool exists = directory != null && (File.Exists(Path.Combine(directory, name)) || Directory.Exists(Path.Combine(directory, name)));
			if (!exists && !targetNames.Contains(Path.GetFileNameWithoutExtension(name)))
				return name;
		}
	}

	/// <summary>
	/// Asks the user for a folder, starting at initial: on the build machine for projects built
	/// on another machine, else here. Throws OperationCanceledException when the user cancels.
	/// </summary>
	public FilePath BrowseForFolder(FilePath initial)
	{
		var host = RemoteHost;
		if (host != null)
		{
			using (var connection = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null))
			{
				string selected = HostHelpers.ExecuteAndCache(new MessageHandler(connection.OpenSession), null, initial.Path, host.HostName, RemoteFileDialog.DialogMode.Open, false);
				if (selected == null)
					throw new OperationCanceledException();
				return GetFilePath(selected);
			}
		}
		using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = initial.DisplayPath ?? ProjectDirectory })
		{
			if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				throw new OperationCanceledException();
			return new FilePath(dlg.SelectedPath, dlg.SelectedPath, false);
		}
	}

	/// <summary>
	/// Asks the user for files matching <paramref name="filter"/>, starting in
	/// <paramref name="initialDirectory"/>. Each chosen file is returned by its path relative to
	/// <paramref name="baseDirectory"/> (forward slashes; a file on another drive keeps its full
	/// path); <paramref name="fullPaths"/> gets the full paths. Throws OperationCanceledException
	/// when the user cancels.
	/// </summary>
	public ChildItemNode[] BrowseForFiles(FilePath initialDirectory, string filter, FilePath baseDirectory, out string[] fullPaths)
	{
		var host = RemoteHost;
		if (host != null)
		{
			using (var connection = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null))
			{
				string selected = HostHelpers.ExecuteAndCache(new MessageHandler(connection.OpenSession), null, initialDirectory.Path, host.HostName, RemoteFileDialog.DialogMode.Open, false);
				if (selected == null)
					throw new OperationCanceledException();
				fullPaths = new[] { GetFilePath(selected).DisplayPath };
			}
		}
		else
		{
			using (var dlg = new System.Windows.Forms.OpenFileDialog { Filter = filter, InitialDirectory = initialDirectory.DisplayPath ?? ProjectDirectory, Multiselect = true })
			{
				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					throw new OperationCanceledException();
				fullPaths = dlg.FileNames;
			}
		}
		var result = new List<ChildItemNode>();
		foreach (string full in fullPaths)
		{
			string relative = baseDirectory.DisplayPath == null ? full : PathUtils.GetRelativePath(baseDirectory.DisplayPath, full, false);
			result.Add(new ChildItemNode(null, relative.Replace('\\', '/')));
		}
		return result.ToArray();
	}

	/// <summary>
	/// Opens the build directory of the last configure (or, with buildFolder false, its source
	/// directory) in the file manager. A directory on another machine is opened through its local
	/// copy; one with no local copy cannot be opened here.
	/// </summary>
	public void OpenFolder(bool buildFolder)
	{
		var paths = LastBuildPaths ?? throw new Exception("The project has not been configured yet");
		string directory = buildFolder ? paths.BuildDirectory : paths.SourceDirectory;
		if (string.IsNullOrEmpty(directory))
			throw new Exception("The " + (buildFolder ? "build" : "source") + " directory of the project is not known");

		string local = GetFilePath(directory).DisplayPath;
		if (string.IsNullOrEmpty(local) || local.Contains("://") || !Directory.Exists(local))
			throw new Exception(directory + " has no local copy that can be opened");
		System.Diagnostics.Process.Start("explorer.exe", "\"" + local + "\"");
	}

	/// <summary>
	/// Asks the user for existing files (of the filter's kinds), starting in initialFolder, and
	/// gives them relative to baseFolder; null when the user cancels. On a project built on
	/// another machine, a file that lies in no directory mapped to the build machine cannot be
	/// reached there: it is returned in filesToCopy (to be copied over) and given at its place in
	/// baseFolder. Otherwise filesToCopy is null and the files are used where they are.
	/// </summary>
	public ChildItemNode[] BrowseForExistingFiles(FilePath initialFolder, string filter, FilePath baseFolder, out string[] filesToCopy)
	{
		filesToCopy = null;
		string[] selected;
		using (var dlg = new System.Windows.Forms.OpenFileDialog { Filter = filter, Multiselect = true, Title = "Add Existing Files", InitialDirectory = initialFolder.DisplayPath ?? ProjectDirectory })
		{
			if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return null;
			selected = dlg.FileNames;
		}

		var root = new DebugContext(baseFolder.DisplayPath ?? baseFolder.Path ?? ProjectDirectory, SortOrder);
		var context = ActiveContext;
		var copies = new List<string>();
		var result = new List<ChildItemNode>();
		foreach (string file in selected)
		{
			if (context != null && context.HasValidPrimaryHost)
			{
				string remote = null;
				try
				{
					remote = context.DirectoryMapping?.LocalSourcePathToGDBSourcePath(file, context.CommandTransformer, true);
				}
				catch (Exception ex)
				{
					Logger.Logger4.LogException(ex, "Failed to map " + file + " to the build machine");
				}

				if (remote == null)
				{
					copies.Add(file);
					result.Add(root.GetChild(Path.GetFileName(file)));
					continue;
				}
			}
			result.Add(root.GetChild(file));
		}

		if (copies.Count > 0)
			filesToCopy = copies.ToArray();
		return result.ToArray();
	}

	/// <summary>The information of a build the tree asked for: the parts of the project it builds.</summary>
	protected void ApplyBuildRequest(IDELevelProjectInfoForBuilding info, BuildEventArgs args)
	{
		if (!(args is TargetBuildEventArgs request) || !(info.ProjectSpecificInfo is CMakeSpecificIDEInfo cmakeInfo))
			return;
		cmakeInfo.SpecificTargetName = request.TargetName;
		cmakeInfo.SpecificSourceFile = request.SourceFile;
		if (request.FileMode.HasValue)
			cmakeInfo.SingleFileBuildMode = request.FileMode.Value;
		cmakeInfo.DisconnectRawTerminal = request.DisconnectTerminal;
		cmakeInfo.RunInSeparateWindow = request.RunInSeparateWindow;
	}

	#endregion

	/// <summary>
	/// The CMake cache of a configure run as the extensions' scripts read it back: a variable by
	/// name, the file variables, and paths under the source tree written as ${CMAKE_SOURCE_DIR}
	/// relative paths.
	/// </summary>
	class CMakeCacheVariables : IToolchainDescriptor
	{
		readonly Dictionary<string, string> _Values = new Dictionary<string, string>();
		readonly NamePair[] _Files;

		public CMakeCacheVariables(CMakeFileAPIModel.Cache cache, string sourceDirectory)
		{
			foreach (var entry in cache?.entries ?? new CMakeFileAPIModel.Cache.Entry[0])
				if (entry.name != null)
					_Values[entry.name] = entry.value;
			_Files = (cache?.entries ?? new CMakeFileAPIModel.Cache.Entry[0]).Where(e => e.type == "FILEPATH" && e.name != null).Select(e => new NamePair { Key = e.name, Value = e.value }).ToArray();
			Settings = sourceDirectory == null ? new PathMapping() : new PathMapping(sourceDirectory, new PathMapping2("CMAKE_SOURCE_DIR", sourceDirectory));
		}

		/// <summary>The value of a cache variable; null when the cache has none of that name.</summary>
		public string Transform(string name) => name != null && _Values.TryGetValue(name, out var value) ? value : null;

		public NamePair[] Files => _Files;

		public PathMapping Settings { get; }
	}

	/// <summary>The sources and compile flags of the loaded code model, as the IntelliSense engine reads them.</summary>
	class CMakeCodeModelSource : CodeModelBuilderBase
	{
		readonly ProjectBase _Project;

		public CMakeCodeModelSource(ProjectBase project)
		{
			_Project = project;
		}

		IEnumerable<ProjectModel.TargetSources.SourceFile> AllSources => _Project.AllTargets.SelectMany(t => t.Sources.Sources.EnsureNotNull()).Where(s => s?.Path != null && s.Enabled != false);

		public void CollectSourceFiles(GalleRio.CppEngine.SourceFileCollection files, Dictionary<string, bool> enabledFiles)
		{
			foreach (var source in AllSources)
			{
				string path = source.Path.FullPath;
				bool enabled = false;
				files[path] = (enabledFiles?.TryGetValue(PathHelper.GetExtension(path), out enabled) ?? false) && enabled;
			}
		}

		/// <summary>The compiler flags of a compile group: its command fragments, then its defines and include directories.</summary>
		static string[] GetFlags(ProjectModel.TargetSources.CompileGroupNode group)
		{
			var def = group?.Definition;
			if (def == null)
				return null;
			var flags = new List<string>();
			foreach (var f in def.compileCommandFragments.EnsureNotNull())
				if (!string.IsNullOrEmpty(f.fragment))
					flags.AddRange(f.fragment.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			foreach (var d in def.defines.EnsureNotNull())
				if (d.define != null)
					flags.Add("-D" + d.define);
			foreach (var i in def.includes.EnsureNotNull())
				if (i.path != null)
				{
					flags.Add(i.isSystem ? "-isystem" : "-I");
					flags.Add(i.path);
				}
			return flags.ToArray();
		}

		public CodeModelBuildResult BuildCodeModel(GalleRio.CppEngine.CFLAGSFilters filters, GalleRio.CppEngine.SourceFileCollection files, Dictionary<string, bool> enabledFiles, GalleRio.CppEngine.IntelliSenseSetupProgressObject progress, GalleRio.CppEngine.JalsaVioProfile profile)
		{
			progress?.UpdateProgress("Building code model...", -1.0);
			var result = new CodeModelBuildResult { IsComplete = true, ReattachingMode = GalleRio.CppEngine.ExistingFileReattachingMode.IfFilesChanged, Toolchain = _Project.ActiveContext?.Toolchain2 };
			foreach (var source in AllSources)
			{
				string path = source.Path.FullPath;
				var flags = new ProjectCompilerFlags(filters)
				{
					IsCxx = source.Compile?.Definition?.language != "C" && !path.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase),
					IsEnabled = true,
					Toolchain = result.Toolchain,
				};
				string[] args = GetFlags(source.Compile);
				if (args != null)
					flags.JalsaVioFlags = new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio(args);
				else
					result.IsComplete = false;
				result.Files.Add(flags);
				result.FilesByPath[path] = flags;
				if (files != null && !files.ContainsKey(path))
					files[path] = true;
			}
			return result;
		}
	}
}
