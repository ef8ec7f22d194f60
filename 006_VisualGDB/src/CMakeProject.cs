/*
 * Runs a CMake project inside the IDE. It starts a CMake server session for the active
 * configuration and turns the code model the session returns into the project tree, IntelliSense
 * data, build requests and debug launch info. Per-target settings are kept in the project's
 * settings file. Reload is the central step: it rebuilds the project context, creates a
 * CMakeServerSession and subscribes OnCodeModelDiscovered, which caches the model as JSON in the
 * build directory, stores it in CodeModelCache and calls UpdateState to rebuild the tree and
 * choose a startup target. Configuration switches, file uploads and reference additions all end in
 * Reload, while GetBuildInfo and ConfigureDebugInfo read the cached model and _TargetSettings.
 * Nested types provide property pages, header discovery and the IntelliSense source provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Core.CMakeClient;
using VisualGDB.GUI.WPF;
using VisualGDBProjectHelpers;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;
using ProjectTreeNode = SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>;
using ProjectTreeItem = SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

internal partial class CMakeProject : ProjectBase, IProjectHost, IAsyncLifecycle, IDisposable, IProjectFeature, IProjectLifecycle, ICMakeProjectLocation, ITargetAdapter<CMakeServerClient.Message.Reply.CodeModel.Target>, IAdvancedProjectWithHeaderDiscoverySupport, IBuildSettingsAccesor
{
	/// <summary>
	/// Live CMake server session for the active configuration. Reload disposes it and replaces it,
	/// and OnCodeModelDiscovered ignores replies whose sender is no longer this instance.
	/// </summary>
	CMakeServerSession _ServerLink;
	/// <summary>
	/// Output pane that receives CMake output and status lines. It can be null when no project
	/// registry is available, so every use of it is null-conditional.
	/// </summary>
	IScopedLog _StatusReporter;
	/// <summary>
	/// Target used for debugging and for the selected-target path variable. UpdateState and
	/// SetStartupTarget replace it, clearing a flag on the previous target before setting it on the
	/// new one.
	/// </summary>
	PipelineTargetItem _StartupTarget;
	/// <summary>
	/// Per-target settings keyed by PipelineTargetItem.GetTargetName. They are loaded in the
	/// constructor, moved to the new key when UpdateState sees a rename, and written back in
	/// SaveProjectSettings.
	/// </summary>
	Dictionary<string, CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings> _TargetSettings;
	StartupTargetProperties _StartupTargetProperties;
	/// <summary>
	/// Source and build directories and cache variables that the CMake build subsystem produces in
	/// Reload. They are later passed to CacheProjectInfo on every UpdateState.
	/// </summary>
	BuildPaths _BuildDirectoryInfo;
	/// <summary>
	/// Local directory that holds CodeModel.json, BuildFiles.json and Cache.json. Reload sets it
	/// before any session exists, so SaveCacheFile always has a directory to combine with.
	/// </summary>
	string _BuildDirectory;
	/// <summary>
	/// Last failure from Reload, its retry thread or code-model handling. In mode b, UpdateState
	/// writes it to the pane and passes it to ProjectStateChanged.
	/// </summary>
	Exception _LastError;
	/// <summary>
	/// Set while UploadAndRefresh runs the file-loader filter, so a nested call made during that
	/// filter skips the reload block.
	/// </summary>
	bool _Refreshing;
	/// <summary>
	/// Makes the old-CMake warning appear at most once for each project instance, even when
	/// connections keep failing.
	/// </summary>
	bool _OldCMakeWarningShown;

	public ImageList ProjectImageList => Extension.IconList;

	public Guid ProjectGuid { get; private set; }

	public Type[] SupportedItemTypes { get; }

	/// <summary>
	/// Chooses the project class from the build settings. An Android extension takes precedence
	/// over the second extension tested here. CMakeProject is the fallback, including when the
	/// build settings are not CMakeBuildSubsystemSettings.
	/// </summary>
	static internal IAsyncLifecycle CreateProject(CMakeIcons cmakeExtension, VisualGDB.VisualGDBProjectSettings2 settings)
	{
		if (settings.Build is CMakeBuildSubsystemSettings build2 && build2.ProjectModeSettings?.AndroidExtension is CMakeBuildSubsystemSettings.AndroidSettings android)
			return new AndroidProject(cmakeExtension, settings, android);

		if (settings.Build is CMakeBuildSubsystemSettings build3 && build3.ProjectModeSettings?.ESPIDFExtension is CMakeBuildSubsystemSettings.ESPIDFSettings esp)
			return new EspIdfProject(cmakeExtension, settings, esp);

		return new CMakeProject(cmakeExtension, settings);
	}

	/// <summary>
	/// Starts a debug session that also connects to CMake's own debugger. Reload is called with the
	/// configured debugger port, so the new server session is created with that port and starts
	/// suspended (see Reload). The GDB launch options then point at the same port. Without a
	/// startup target, a placeholder target named dummy.elf rooted at / is used, so
	/// PrepareDebugInfo still has a target to describe.
	/// </summary>
	internal void StartDebugging()
	{
		CMakeBuildConfiguration configuration = _ActiveConfiguration;
		var info = new IDELevelProjectInfoForDebugging();
		PipelineTargetItem target = _StartupTarget;
		if (target == null)
			target = new PipelineTargetItem(this, new CMakeCodeModel.Target { name = "dummy.elf", fullName = "dummy.elf", sourceDirectory = "/" }, false);
		PrepareDebugInfo(target, configuration, info);
		int port = HostHelpers.AppServices.AppSettings.CMake.CMakeDebuggerPort;
		Reload(false, false, port);
		// The debugger endpoint is the default remote host's name when there is one, and localhost
		// otherwise.
		string host = ActiveContext?.DefaultRemoteHost?.HostName ?? "localhost";
		var options = new GDBSessionLaunchOptions
		{
			MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings2.SavedFileName),
			ProjectInfo = info,
			CMakeEndpoint = new GDBSessionLaunchOptions.CMakeDebuggerEndpoint { Hostname = host, Port = port }
		};
		HostHelpers.AppServices.ProjectRegistry.StartGdbSession(options, false);
	}

	/// <summary>
	/// Lets the user pick a CMake location and appends it to the extra prefix directories for
	/// AddReference, or to the extra module directories for any other command id. The settings are
	/// then queued for saving and the project is reloaded. With a valid primary host, the remote
	/// browser's result is stored as returned. Locally, the folder that contains the chosen .cmake
	/// file is stored. Cancelling the local dialog throws OperationCanceledException.
	/// </summary>
	public void AddCMakeDirectoryReference(CommandId type)
	{
		string path;
		if (ActiveContext?.HasValidPrimaryHost ?? false)
		{
			using (TargetController session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(RemoteHost, AccessFlags8.None, null))
				path = RemoteFileDialog.BrowseForFile(new MessageHandler(session.OpenSession), null, null, null, RemoteFileDialog.DialogMode.Open, false);
		}
		else
		{
			var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CMake Files|*.cmake", Title = "Add a CMake directory" };
			if (dlg.ShowDialog() != true)
				throw new OperationCanceledException();
			// The folder is stored with forward slashes; for example, C:\sdk\cmake\Foo.cmake is
			// stored as C:/sdk/cmake.
			path = Path.GetDirectoryName(dlg.FileName).Replace('\\', '/');
		}
		if (type == CommandId.AddReference)
			CMakeSettings.ExtraPrefixDirectories = CMakeSettings.ExtraPrefixDirectories.EnsureNotNull().AppendSlow(path).ToArray();
		else
			CMakeSettings.ExtraModuleDirectories = CMakeSettings.ExtraModuleDirectories.EnsureNotNull().AppendSlow(path).ToArray();
		// The settings update is requested before Reload starts a fresh CMake session.
		RequestConfigurationFileUpdate();
		Reload(false, false, 0);
		ErrorReporter.LogInfo("Successfully added a reference to " + path + " to project settings.");
	}

	/// <summary>
	/// Adds an executable that CMake does not build but that can still be debugged. The path is
	/// appended to DebugOnlyTargets, and UpdateState later turns each entry into a synthetic target
	/// through CreateDebugOnlyTarget.
	/// </summary>
	internal void AddDebugOnlyTarget()
	{
		if (ActiveContext == null)
			throw new Exception("No project context");

		// The alternate host is preferred for browsing when the secondary host is valid. Otherwise
		// the default host is used, and a local file dialog is shown when that host is not valid
		// either.
		RemoteHostSettings host = ActiveContext.HasValidSecondaryHost ? ActiveContext.AlternateRemoteHost : ActiveContext.DefaultRemoteHost;
		string path = null;
		if (RemoteHostSettings.IsValid(host))
			path = PathTextBox.BrowseForFile(null, host, "/", RemoteFileDialog.DialogMode.Open);
		else
		{
			var dlg = new OpenFileDialog { Title = "Locate an executable to debug ", Filter = "All files|*.*" };
			if (dlg.ShowDialog() == DialogResult.OK)
				path = dlg.FileName.Replace('\\', '/');
		}
		// A null path, including a cancelled local dialog, aborts the operation with
		// OperationCanceledException.
		if (path == null)
			throw new OperationCanceledException();
		var newTarget = new DebugOnlyTarget { Path = path };
		ProjectModeSettings.DebugOnlyTargets = ProjectModeSettings.DebugOnlyTargets.EnsureNotNull().AppendSlow(newTarget).ToArray();
		// OnSourceChanged rebuilds the tree from the cached model, which merges the new debug-only
		// entry without reconfiguring CMake.
		OnSourceChanged();
		RequestConfigurationFileUpdate();
	}

	/// <summary>
	/// With rediscoverHeaders, the header scan runs on a new thread, and
	/// DiscoverHeadersInBackground calls back here with false on the UI dispatcher when it is done.
	/// Otherwise the tree is rebuilt from the cached code model. Nothing happens until a model has
	/// been loaded.
	/// </summary>
	public void RefreshProject(bool rediscoverHeaders = false)
	{
		if (rediscoverHeaders)
		{
			new Thread(DiscoverHeadersInBackground).Start();
			return;
		}
		if (CodeModelCache == null)
			return;
		UpdateState();
	}

	/// <summary>
	/// If the session is in mode e and force is false, only a refresh is requested from the
	/// existing server. Otherwise Reload starts a new session and deletes the build directory first
	/// when force is true.
	/// </summary>
	public void Reconfigure(bool force)
	{
		if (_Status.ModelState == BuildMode.e && _ServerLink != null && !force)
		{
			_ServerLink.RequestRefresh();
			return;
		}
		Reload(force, false, 0);
	}

	/// <summary>
	/// Depth-first walk that yields every PipelineTargetItem under a node. Descent stops at an
	/// ordinary target. A target that implements the interface tested below is yielded and its
	/// children are searched as well, so targets nested under it are also returned.
	/// </summary>
	protected static IEnumerable<PipelineTargetItem> EnumerateTargets(IProjectNode2 action)
	{
		if (action is PipelineTargetItem target)
		{
			yield return target;
			if (!(target is IEspressifTarget))
				yield break;
		}
		foreach (var child in action.Items.EnsureNotNull())
			foreach (var t in EnumerateTargets(child))
				yield return t;
	}

	/// <summary>
	/// Falls back to the active configuration when the argument is null or is not a
	/// CMakeBuildConfiguration.
	/// </summary>
	public override IDELevelProjectInfoForPropertyEditing GetProjectInfoForPropertyEditing(IFileSource configuration = null)
	{
		var result = new IDELevelProjectInfoForPropertyEditing();
		PopulateProjectInfo(result, configuration as CMakeBuildConfiguration ?? _ActiveConfiguration);
		return result;
	}

	/// <summary>
	/// Maps a local path to the path GDB sees on the target. The first attempt passes true. If that
	/// yields null and the path style is not RemoteUnix, a second attempt passes false. Throws when
	/// there is no context, or when neither attempt produces a path.
	/// </summary>
	public string MapLocalPathToTarget(string localHostPath)
	{
		ProjectContext4 context = ActiveContext;
		if (context == null)
			throw new Exception("Failed to map path. Missing project context.");
		string mappedDir = context.DirectoryMapping.LocalSourcePathToGDBSourcePath(localHostPath, context.CommandTransformer, true);
		if (mappedDir != null)
			return mappedDir;

		if (context.DirectoryMapping.PathStyle != GDBPathStyle.RemoteUnix)
			mappedDir = context.DirectoryMapping.LocalSourcePathToGDBSourcePath(localHostPath, context.CommandTransformer, false);

		if (mappedDir == null)
			throw new Exception("Don't know how to map " + localHostPath + " to the path on the target system. Please select another location.");
		return mappedDir;
	}

	/// <summary>
	/// Reload returns at once while no active configuration is set, so the session actually starts
	/// from SetActiveConfiguration or from a later call.
	/// </summary>
	public override void OnLoaded()
	{
		base.OnLoaded();
		Reload(false, false, 0);
	}

	/// <summary>
	/// Central refresh of the tree and the status. It optionally stores a new status,
	/// post-processes the cached code model, merges debug-only targets, follows target renames into
	/// the settings, and rebuilds the root node and startup target. It then raises
	/// ProjectStateChanged, passing _LastError in mode b and null in every other mode. Without a
	/// code model, the root becomes a ConfigurationSelector that shows the current mode.
	/// </summary>
	private void UpdateState(StatusMessage? newState = null)
	{
		if (newState.HasValue)
			_Status = newState.Value;
		BuildMode mode = _Status.ModelState;
		CMakeServerProject.ConfigureReport cache = CodeModelCache;
		CMakeCodeModel codeModel = cache?.CodeModel;
		// Runs on every update, before any targets are listed, using the redundant-target mode
		// from the view settings.
		codeModel?.DiscoverReferencesAndExtraOutputs(ProjectItemSettings.RedundantTargetMode);
		// In mode b, the stored error text is written to the output pane before the tree is
		// rebuilt.
		if (mode == BuildMode.b && _LastError != null)
			_StatusReporter?.Write(_LastError.ToString());
		CacheProjectInfo(ActiveContext, _BuildDirectoryInfo, mode);
		if (codeModel != null)
		{
			bool debugTargetsAdded = false;
			if (ProjectModeSettings.DebugOnlyTargets != null)
			{
				foreach (var project in codeModel.configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull()))
				{
					// Debug-only targets are merged into the first project only; debugTargetsAdded
					// keeps later projects from getting copies. Targets left by an earlier merge
					// (AssociatedDebugOnlyTarget set) are dropped first, so repeated updates do
					// not duplicate them. Entries with empty paths give null and are filtered out.
					if (!debugTargetsAdded && ProjectModeSettings?.DebugOnlyTargets != null)
					{
						project.targets = project.targets.EnsureNotNull()
							.Where(t => t.AssociatedDebugOnlyTarget == null)
							.Concat(ProjectModeSettings.DebugOnlyTargets.Select(CreateDebugOnlyTarget))
							.WhereNotNull()
							.ToArray();
						debugTargetsAdded = true;
					}
				}
			}

			CMakeSubsystemBase.ProjectState state;
			// GetSavedComponents returns either a rename descriptor or null. It also sets state,
			// which is passed on to SelectTargetContext.
			var renamedTarget = _CodeModelAnalyzer.GetSavedComponents(codeModel, out state);
			if (renamedTarget != null)
			{
				// If the renamed target was the saved main target, the saved name follows it to
				// the new name.
				if (CMakeSettings.MainCMakeTarget == PipelineTargetItem.GetTargetNameOrNull(renamedTarget.OldTarget))
				{
					CMakeSettings.MainCMakeTarget = PipelineTargetItem.GetTargetNameOrNull(renamedTarget.NewTarget);
					RequestConfigurationFileUpdate();
				}
				// The settings stored under the old target's key are moved to the new target's
				// key, so options such as debug arguments survive a rename reported by CMake.
				if (_TargetSettings.TryGetValue(PipelineTargetItem.GetTargetName(renamedTarget.OldTarget), out var targetSettings))
				{
					_TargetSettings[PipelineTargetItem.GetTargetName(renamedTarget.NewTarget)] = targetSettings;
					_TargetSettings.Remove(PipelineTargetItem.GetTargetName(renamedTarget.OldTarget));
					RequestConfigurationFileUpdate();
				}
				// Virtual folder entries that refer to the old target are renamed too. Each of the
				// three changes requests a save on its own.
				if (renamedTarget.RenameInFolders(CMakeSettings.ProjectModeSettings.VirtualFolders))
					RequestConfigurationFileUpdate();
			}

			bool failed = mode == BuildMode.b;
			// Mode b counts as failed here; the flag is passed on so the root item can show the
			// error state.
			PipelineTargetItem startupTarget = SelectTargetContext(codeModel, failed, state);
			if (failed)
				_StatusReporter?.Flush();
			// The enabled flag moves from the old startup target to the new one; a null selection
			// leaves no target flagged.
			_StartupTarget?.SetEnabledFlag(false);
			_StartupTarget = startupTarget;
			startupTarget?.SetEnabledFlag(true);
		}
		else
		{
			// An existing ConfigurationSelector root is reused, and only its mode is updated.
			if (!(_RootNode is ConfigurationSelector))
				_RootNode = new ConfigurationSelector(this);
			(_RootNode as ConfigurationSelector)?.SetMode(mode);
		}

		// Only mode b hands the stored error to listeners.
		if (mode == BuildMode.b)
		{
			ProjectStateChanged?.Invoke(this, _LastError);
			return;
		}
		ProjectStateChanged?.Invoke(this, null);
	}

	/// <summary>
	/// Rebuilds the root CMakeProjectItem only when the current root does not match this code
	/// model. It then picks the startup target: first the target whose name equals the saved
	/// MainCMakeTarget, then the first executable, and otherwise null. The method is virtual so
	/// subclasses can choose differently; the base ignores state.
	/// </summary>
	protected virtual PipelineTargetItem SelectTargetContext(CMakeCodeModel codeModel, bool failed, CMakeSubsystemBase.ProjectState state)
	{
		if ((_RootNode as CMakeProjectItem)?.MatchesSource(codeModel) != true)
			_RootNode = new CMakeProjectItem(this, codeModel);
		var item = _RootNode as CMakeProjectItem;
		if (item.IsFailed != failed)
			item.IsFailed = failed;
		PipelineTargetItem[] targets = EnumerateTargets(_RootNode).ToArray();
		PipelineTargetItem result = targets.FirstOrDefault(t => PipelineTargetItem.GetTargetNameOrNull(t.Target) == CMakeSettings.MainCMakeTarget);
		if (result == null)
			result = targets.FirstOrDefault(t => t.IsExecutable);
		return result;
	}

	public void ActivateFile(FilePath location, bool activate = false)
	{
		OpenFile(location.ToLocation(), activate);
	}

	/// <summary>
	/// Besides the base handling, rebuilds the tree from the cached model and invalidates
	/// IntelliSense so that the changed sources are read again.
	/// </summary>
	public override void OnSourceChanged()
	{
		base.OnSourceChanged();
		RefreshProject(false);
		IntelliSense.Invalidate();
	}

	/// <summary>
	/// Called after a CMake-related source item changes, and then reloads the project.
	/// </summary>
	public void UploadAndRefresh(CMakeServerSourceFileItem item)
	{
		FilePath location = item.ItemPath;
		try
		{
			// The local copy (DisplayPath) is uploaded to its remote path (Path) only when there
			// is a valid primary host, no RemoteFileSystem is open, and the backend is not
			// LxssTargetBackend.
			if ((ActiveContext?.HasValidPrimaryHost ?? false) && RemoteFileSystem == null)
			{
				if (!(ActiveContext.DefaultHostContext?.Backend is LxssTargetBackend))
				{
					_StatusReporter?.Write("Uploading " + location.DisplayPath + " to " + location.Path + "...");
					if (!ActiveContext.DefaultHostContext.UploadPair(location.Path, location.DisplayPath, null))
						throw new Exception("Failed to upload " + location.DisplayPath + " to " + location.Path);
				}
			}
		}
		catch (Exception ex)
		{
			// Upload errors are only logged; the reload below still runs.
			ErrorReporter.LogException(ex);
		}

		// _Refreshing makes any nested call made during the filter skip this block. It is reset in
		// finally, even when filtering throws.
		if (!_Refreshing)
		{
			try
			{
				_Refreshing = true;
				// The filter predicate selects only the items whose category is a CMakeFilesGroup.
				FileLoader.Filter(a => (a as CMakeServerSourceFileItem)?.Item?.Category is CMakeFilesGroup);
			}
			finally
			{
				_Refreshing = false;
			}
			// The analyzer is told that a refresh has started before Reload creates the new
			// session.
			_CodeModelAnalyzer.OnRefreshStarted();
			Reload(false, false, 0);
		}
	}

	/// <summary>
	/// Builds a single add-context that lists every target, with one target preselected when its
	/// source list contains headerPath. Paths are compared case-insensitively by lower-casing the
	/// display paths. When headerPath is null, the list is empty and nothing is preselected.
	/// </summary>
	public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string headerPath)
	{
		var allTargets = new List<object>();
		object firstMatchingTarget = null;
		if (headerPath != null)
			foreach (var t in Targets)
			{
				allTargets.Add(t);
				foreach (var s in t.Target.AllSources)
				{
					// The break only leaves the source loop, so when several targets list the
					// header, the last of them in listing order is preselected.
					if (GetFilePath(t.Target.sourceDirectory + "/" + s).DisplayPath.ToLower() == headerPath.ToLower())
					{
						Diagnostics2.CMakeLog.h("Found " + headerPath + " in the source file list for " + t.Label + ".");

						firstMatchingTarget = t;
						break;
					}
				}
			}
		// When the project has exactly one target, that target is preselected whether or not it
		// lists the header.
		if (allTargets.Count == 1)
			firstMatchingTarget = allTargets[0];
		return new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.CMake, allTargets.ToArray(), firstMatchingTarget) };
	}

	/// <summary>
	/// Appends the discovered directories to the include directories of the chosen target, each
	/// made relative to the target's source directory, and commits the change through the target's
	/// C++ property page. Throws unless the context is a SpecificTarget whose selection is a
	/// PipelineTargetItem.
	/// </summary>
	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context)
	{
		if (!(context is DiscoveredHeaderDirectoryAddContext.SpecificTarget sp && sp.SelectedTarget is PipelineTargetItem target))
			throw new Exception("Cannot add CMake include directory without a known target");

		var vprops = new VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages.CppGeneral(target);
		var includes = new LinkDirective(vprops.IncludeDirectories);
		string original = includes.Value;
		// The existing value is kept as the first entry of the list.
		var lst = new List<string> { original };
		foreach (var d in directories)
		{
			string path = d.BuildPath;
			string fullPath;
			bool isAbsoluteWindowsPath;
			if (PathHelper.IsRelative(path))
			{
				// A relative path is resolved against the source directory _SourceDirectory. If _SourceDirectory starts with a
				// drive letter, such as C:, Windows path rules are used; otherwise the path is
				// combined in Unix style.
				if (_SourceDirectory.Length >= 2 && _SourceDirectory[1] == ':')
				{
					fullPath = Path.GetFullPath(Path.Combine(_SourceDirectory, path));
					isAbsoluteWindowsPath = true;
				}
				else
				{
					fullPath = PathHelper.NormalizePath(PathHelper.Combine(_SourceDirectory, path));
					isAbsoluteWindowsPath = false;
				}
			}
			else
			{
				fullPath = path;
				// An absolute path such as D:/libs/include counts as a Windows path because its
				// second character is ':'.
				isAbsoluteWindowsPath = (fullPath.Length >= 2 && fullPath[1] == ':');
			}

			// Windows-style paths are made relative with the Windows helper and then given forward
			// slashes; all other paths use the Unix-style helper.
			if (isAbsoluteWindowsPath)
				path = PathUtils.GetRelativePath(target.Target.sourceDirectory, fullPath, false).Replace('\\', '/');
			else
				path = PathHelper.MakeRelative(target.Target.sourceDirectory, fullPath, true);
			lst.Add(path.Replace('\\', '/'));
		}
		// Empty entries are dropped before joining. For example, an original value 'inc' plus the
		// new 'lib/include' gives 'inc;lib/include', and an empty original leaves no leading ';'.
		original = string.Join(";", lst.ToArray().Where(str => !string.IsNullOrEmpty(str)));
		includes.Value = original;
		// The commit pair pushes the new include value into the target. The file loader filter
		// then runs with a predicate that accepts every item.
		vprops.BeginCommit();
		vprops.EndCommit();
		FileLoader.Filter(a => true);
	}

	/// <summary>
	/// Returns every extra file entry that ends with projectItemPath, ignoring case, combined with
	/// the project directory. For example, the entry 'cfg/debug.natvis' matches 'debug.natvis'.
	/// </summary>
	public override string[] GetMatchingExtraFiles(string projectItemPath)
	{
		string projectDirectory = Path.GetDirectoryName(ProjectFilePath);
		return CMakeSettings.ProjectModeSettings.ExtraFiles.EnsureNotNull().Where(f => f.EndsWith(projectItemPath, StringComparison.InvariantCultureIgnoreCase))
			.Select(f => Path.Combine(projectDirectory, f)).ToArray();
	}

	/// <summary>
	/// Natvis entries are renamed by their group, and target sources go through the analyzer's
	/// RenameOrRemoveSource. Any other category throws NotSupportedException.
	/// </summary>
	public FileOperation RenameSourceFile(ProjectTreeItem file, string newFilePath)
	{
		FileOperation result;
		if (file.Category is NatvisGroup group)
			result = group.RenameItem(file, newFilePath);
		else if (file.Category is PipelineTargetItem target)
			result = _CodeModelAnalyzer.RenameOrRemoveSource(target.Target, file, newFilePath);
		else
			throw new NotSupportedException("Don't know how to rename a source file from " + file.Category);
		return result;
	}

	/// <summary>
	/// Local paths, and every path when no remote file system is open, are checked with File.Exists
	/// on the display path. Otherwise the remote file system is asked.
	/// </summary>
	public bool SourceFileExists(FilePath sourceFile)
	{
		if (sourceFile.Kind == PathKind.Local || RemoteFileSystem == null)
			return File.Exists(sourceFile.DisplayPath);
		return RemoteFileSystem.FileExists(sourceFile.DisplayPath);
	}

	/// <summary>
	/// Uses the same dispatch as RenameSourceFile, passing a null new path to the analyzer. A
	/// Natvis removal returns the default FileOperation.
	/// </summary>
	public FileOperation DeleteSourceFile(ProjectTreeItem item)
	{
		FileOperation result = default(FileOperation);
		if (item.Category is NatvisGroup group)
			group.RemoveItem(item);
		else if (item.Category is PipelineTargetItem target)
			result = _CodeModelAnalyzer.RenameOrRemoveSource(target.Target, item, null);
		else
			throw new NotSupportedException("Don't know how to delete a source file from " + item.Category);
		return result;
	}

	/// <summary>
	/// Packs the target and flags into BuildRequestEventArgs, which GetBuildInfo reads back when
	/// the build arrives. Does nothing when there are no subscribers.
	/// </summary>
	public void RaiseBuildEvent(CMakeCodeModel.Target target, VisualGDB.ProjectEngine.VirtualProjectBuildType kind, bool install = false, bool disconnectRawTerminal = false)
	{
		EventHandler<ProjectEventArgs> handler = BuildRequested;
		if (handler == null)
			return;
		var args = new BuildRequestEventArgs { Target = target, Install = install, DisconnectRawTerminal = disconnectRawTerminal };
		args.Kind = kind;
		handler.Invoke(this, args);
	}

	public bool HasTarget(ProjectTreeItem item)
	{
		return item.Category != null;
	}

	/// <summary>
	/// Called from the constructor. By C# rules, an override therefore runs before the derived
	/// class's constructor body and cannot rely on fields set there.
	/// </summary>
	protected virtual CMakeSubsystemBase CreateCodeModelAnalyzer()
	{
		return new CMakeSubsystemBase(this);
	}

	/// <summary>
	/// Sets up the analyzer, the output pane and a ConfigurationSelector root. It makes sure the
	/// project has a persistent GUID, loads the per-target settings and the configurations, and
	/// shows mode a. No CMake session is started here.
	/// </summary>
	public CMakeProject(CMakeIcons cmakeExtension, VisualGDB.VisualGDBProjectSettings2 settings) : base(cmakeExtension, settings)
	{
		SupportedItemTypes = new Type[] { typeof(CommandId), typeof(ItemCommand) };
		ProjectFeatures = new HandlerFactory();
		_StartupTargetProperties = new StartupTargetProperties(this);
		_CodeModelAnalyzer = CreateCodeModelAnalyzer();
		// Settings files without CMake settings are rejected here, before anything else reads
		// CMakeSettings.
		if (CMakeSettings == null)
			throw new Exception(ProjectSettings2.SavedFileName + " is not a CMake-based project");
		_StatusReporter = HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.CMake, true);
		_RootNode = new ConfigurationSelector(this);
		// A missing ProjectModeSettings or an all-default GUID both lead to a new GUID that is
		// saved at once, so later loads see the same value.
		if ((CMakeSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
		{
			if (CMakeSettings.ProjectModeSettings == null)
				CMakeSettings.ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings();
			CMakeSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			ProjectSettings2.SaveOrThrow();
		}
		ProjectGuid = CMakeSettings.ProjectModeSettings.ProjectGUID;
		ProjectItemSettings = CMakeSettings.ProjectModeSettings.ProjectItemSettings;
		// Per-target settings are keyed by TargetID, with a null ID used as the empty string.
		_TargetSettings = CMakeSettings.ProjectModeSettings.TargetSpecificSettings.EnsureNotNull().ToOverridingDictionary(s => s.TargetID ?? "", (IEqualityComparer<string>)null);
		base.Configurations = ProjectBase.CreateConfigurationList<IFileSource>(CreateConfigurations());
		_StatusReporter?.Write("Loaded " + ProjectSettings2.SavedFileName + ". Waiting for VS to set the active configuration...");
		UpdateState(StatusMessage.FromMode(BuildMode.a));
	}

	/// <summary>
	/// The four standard CMake build types; only Debug is given true. Virtual so that subclasses
	/// can supply their own list.
	/// </summary>
	protected virtual IFileSource[] CreateConfigurations()
	{
		return new CMakeBuildConfiguration[] { new CMakeBuildConfiguration(this, "Debug", true), new CMakeBuildConfiguration(this, "Release", false), new CMakeBuildConfiguration(this, "RelWithDebInfo", false), new CMakeBuildConfiguration(this, "MinSizeRel", false) };
	}

	/// <summary>
	/// Replaces the extra-file list with the source's entries and queues a settings save.
	/// </summary>
	public void SetExtraFiles(ExtraSettingsFileSource source)
	{
		CMakeSettings.ProjectModeSettings.ExtraFiles = source.Entries.ToArray();
		RequestConfigurationFileUpdate();
	}

	/// <summary>
	/// Returns CMake's build files from the cached code model plus the extra files listed in the
	/// settings, resolved against the settings file's directory.
	/// </summary>
	public virtual IEnumerable<BuildTarget> GetSourceFileProviders()
	{
		return new BuildTarget[] { CodeModelCache.BuildFiles, new ExtraSettingsFileSource(Path.GetDirectoryName(ProjectSettings2.SavedFileName), CMakeSettings.ProjectModeSettings.ExtraFiles) };
	}

	/// <summary>
	/// Always ends by throwing OperationCanceledException, whether or not the user chooses to open
	/// the help, so the calling operation stops.
	/// </summary>
	public static void ReportMissingCMakeSourceLocations()
	{
		if (ErrorReporter.AskWarning("Your CMake version does not report source locations for target-related statements. Many editing and navigation functions will not work. Do you want to see instructions on fixing this?"))
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.CMake2);
		throw new OperationCanceledException();
	}

	/// <summary>
	/// Moves the running flag to the new target and saves its name as MainCMakeTarget, which
	/// SelectTargetContext uses to pick the same target again after a reload.
	/// </summary>
	public void SetStartupTarget(PipelineTargetItem target)
	{
		if (_StartupTarget != null)
			_StartupTarget.IsRunning = false;
		_StartupTarget = target;
		CMakeSettings.MainCMakeTarget = PipelineTargetItem.GetTargetNameOrNull(target?.Target);
		target.IsRunning = true;
		RequestConfigurationFileUpdate();
	}

	/// <summary>
	/// The view-settings page is always returned. The deployment page is added only when
	/// IsRemoteProject is true, that is, when a secondary host is valid.
	/// </summary>
	public SettingItem[] GetPropertyPages()
	{
		SettingItem[] pages = new SettingItem[]
		{
			new SettingItem { Settings = new SolutionExplorerPropertyWrapper(this), Image = Extension.Images.SolutionExplorerSettings }
		};
		if (IsRemoteProject)
			pages = pages.AppendSlow(new SettingItem { Settings = new DeploymentSettingsWrapper(this), Image = Extension.Images.DeploymentSettings }).ToArray();
		return pages;
	}

	/// <summary>
	/// Builds the build info for one configuration. When the build came through RaiseBuildEvent,
	/// the info is narrowed to that request's target.
	/// </summary>
	protected override IDELevelProjectInfoForBuilding GetBuildInfo(IFileSource c, BuildEventArgs baseArgs)
	{
		var config = c as CMakeBuildConfiguration;
		if (config == null)
			throw new Exception("Invalid CMake configuration object");

		var info = new IDELevelProjectInfoForBuilding();
		PopulateProjectInfo(info, config);

		// Lets the build step reattach the CMake session with its own context through
		// ContinueWithConfiguration.
		info.CMakeInfo.ReconfigureProjectCallback = ContinueWithConfiguration;

		if (baseArgs is BuildRequestEventArgs se)
		{
			if (se.Target != null)
			{
				// With a generator other than Ninja, the build runs in the target's own build
				// directory; with Ninja, the top build directory is kept.
				bool isNinja = CMakeSettings.CMakeMakefileType == "Ninja";
				if (!isNinja)
					info.CMakeInfo.BuildDirectoryOverride = se.Target.buildDirectory;
				// Unless the whole subdirectory is to be built, the target's fullName is the build
				// target.
				if (!ProjectItemSettings.BuildAllTargetsInSubdir)
					info.CMakeInfo.SpecificTargetName = se.Target.fullName;
				// A non-empty AlternateNameForBuilding replaces the target name even when
				// BuildAllTargetsInSubdir is set.
				if (_TargetSettings.TryGetValue(PipelineTargetItem.GetTargetName(se.Target), out var ts) && !string.IsNullOrEmpty(ts.AlternateNameForBuilding))
					info.CMakeInfo.SpecificTargetName = ts.AlternateNameForBuilding;

				info.CMakeInfo.DisconnectRawTerminal = se.DisconnectRawTerminal;
			}

			// Install is copied even for requests that carry no target.
			info.CMakeInfo.Install = se.Install;
		}

		return info;
	}

	/// <summary>
	/// Asks the session for a refresh. If the project is in mode b, it also schedules a Reload on
	/// the UI dispatcher to try again.
	/// </summary>
	protected override void OnDisposeContext()
	{
		_ServerLink?.RequestRefresh();
		if (_Status.ModelState == BuildMode.b)
			HostHelpers.TryBeginInvoke(() => Reload(false, false, 0), false);
	}

	/// <summary>
	/// Returns true only when all of these hold: the CMake up-to-date check is enabled, the session
	/// exists in mode e, RequestRefreshAndWait(300) returns true, the link reports RequestTimedOut,
	/// and, for a valid primary host, the base check also passes. Every other case returns false,
	/// and the build runs.
	/// </summary>
	public override bool IsUpToDate(bool currentStateBuilding, IFileSource config)
	{
		if (!CMakeSettings.ProjectModeSettings.ProjectItemSettings.UseCMakeUpToDateCheck)
			return false;

		CMakeServerSession link = _ServerLink;
		if (link == null || _Status.ModelState != BuildMode.e)
			return false;

		if (!link.RequestRefreshAndWait(300))
			return false;

		if (!link.RequestTimedOut)
			return false;

		ProjectContext4 context = ActiveContext;
		if (context?.HasValidPrimaryHost == true)
		{
			if (!base.IsUpToDate(currentStateBuilding, config))
				return false;
		}
		return true;
	}

	public event ContextChangedHandler ProjectStateChanged;

	public event EventHandler<ProjectEventArgs> BuildRequested;

	/// <summary>
	/// Ignores non-CMake configurations and repeated calls with the current one. Otherwise it
	/// switches the configuration and reloads, which starts a session for the new build type.
	/// </summary>
	public override void SetActiveConfiguration(IFileSource configuration)
	{
		var config = configuration as CMakeBuildConfiguration;
		if (config == null)
			return;
		if (_ActiveConfiguration == configuration)
			return;
		_StatusReporter?.Write(ProjectSettings2?.SavedFileName + ": active configuration changed to " + config.Name);
		_ActiveConfiguration = config;
		Reload(false, false, 0);
	}

	/// <summary>
	/// Fills the configuration name, the platform and the CMake-specific info shared by the build,
	/// debug and editing infos. A null configuration leaves the info untouched.
	/// </summary>
	protected virtual void PopulateProjectInfo(IDELevelProjectInfoForBuilding info, CMakeBuildConfiguration configuration)
	{
		if (configuration == null)
			return;
		info.ConfigurationNameOverride = configuration.Name;
		info.ExplicitPlatformName = configuration.PlatformName;
		var cmakeInfo = new CMakeSpecificIDEInfo { CurrentConfiguration = configuration.GetBuildTypeName(CMakeSettings.ProjectModeSettings.ConfigurationNameCase) };
		info.ProjectSpecificInfo = cmakeInfo;
		// CMAKE_INSTALL_PREFIX and CMAKE_STAGING_PREFIX are read from the cached CMake cache and
		// matched case-insensitively by upper-casing. Without a cache, both stay unset.
		foreach (var variable in CMakeCacheVariables.EnsureNotNull())
		{
			if (variable.Name.ToUpper() == "CMAKE_INSTALL_PREFIX")
				cmakeInfo.InstallPrefix = variable.Value;
			else if (variable.Name.ToUpper() == "CMAKE_STAGING_PREFIX")
				cmakeInfo.StagingPrefix = variable.Value;
		}

		// The startup target's output path is exposed under SelectedTargetPathVariable. Without a
		// startup target, no extra variables are set here.
		if (_StartupTarget != null)
		{
			var variables = new Dictionary<string, string> { [SelectedTargetPathVariable] = _StartupTarget?.ItemPath.Path };
			info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(variables);
		}
	}

	/// <summary>
	/// Every target in the tree that IsListed accepts, recomputed on each access.
	/// </summary>
	public virtual PipelineTargetItem[] Targets => EnumerateTargets(_RootNode).Where(IsListed).ToArray();

	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings ProjectModeSettings => CMakeSettings.ProjectModeSettings;

	/// <summary>
	/// Build-file items from the first CMakeFilesGroup at the root, or an empty array when there is
	/// none.
	/// </summary>
	public ProjectTreeItem[] SolutionItems => _RootNode.Items.OfType<CMakeFilesGroup>().FirstOrDefault()?.GetBuildFileItems() ?? new ProjectTreeItem[0];

	/// <summary>
	/// Turns the chosen target into debug info: the project info, Natvis files, deployment
	/// artifacts for remote projects, library paths, and the selected-target path, argument and
	/// launch-directory variables. Throws CMakeProjectException when the target is null.
	/// </summary>
	protected virtual void ConfigureDebugInfo(IDELevelProjectInfoForDebugging info, CMakeBuildConfiguration configuration, PipelineTargetItem target)
	{
		PopulateProjectInfo(info, configuration);
		string projectDirectory = Path.GetDirectoryName(ProjectSettings2.SavedFileName);
		// Every extra file from the settings is passed as a Natvis file, resolved against the
		// settings file's directory.
		info.AllNatvisFiles = CMakeSettings.ProjectModeSettings.ExtraFiles?.Select(f => Path.Combine(projectDirectory, f))?.ToArray();

		if (target == null)
			throw new CMakeProjectException("No startup target defined for " + ProjectSettings2.SavedFileName + ". Please select a startup target via VisualKernel Project Properties");

		var targetSettings = _TargetSettings.GetOrDefault(target.Name2);
		// The default working directory is the folder that holds the target's output.
		string workingDirectory = PathHelper.GetParentPath(target.ItemPath.Path);

		if (IsRemoteProject || CMakeSettings.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
		{
			// Fixed-point loop that keeps adding each reference's RelatedTarget until a pass adds
			// nothing, which gives the full transitive closure. For example, app→libA→libB yields
			// {app, libA} after the first pass and {app, libA, libB} after the second, and the
			// third pass ends the loop because the count no longer changes.
			var referencedTargets = new HashSet<CMakeCodeModel.Target> { target.Target };
			int count;
			do
			{
				count = referencedTargets.Count;
				foreach (var t in referencedTargets.ToArray())
					foreach (var reference in (t.ParsedReferences?.References).EnsureNotNull())
						if (reference.RelatedTarget != null)
							referencedTargets.Add(reference.RelatedTarget);
			} while (referencedTargets.Count != count);

			if (IsRemoteProject)
			{
				info.FirstDependentArtifactIsPrimaryTarget = true;
				// The deployment directory is the project setting, then the remote debug
				// subsystem's DeploymentTargetPath, then /tmp.
				info.DeploymentDirectory = CMakeSettings.ProjectModeSettings.DeploymentDirectory ?? (ActiveContext?.ProjectConfiguration.Debug as VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings)?.DeploymentTargetPath ?? "/tmp";
			}

			var libraryPaths = new List<string>();
			foreach (var t in Targets)
			{
				var settings = _TargetSettings.GetOrDefault(t.Name2);
				// A target is handled when its settings deploy it unconditionally or when the
				// startup target depends on it. Without a secondary host, each such target other
				// than the startup target only adds its local output path to the library list.
				if (settings.Deployment.DeployIfNotSpecificallyReferenced || referencedTargets.Contains(t.Target))
				{
					if (IsRemoteProject)
					{
						var artifact = new DependentArtifact();
						artifact.BuildHost = ActiveContext.DefaultRemoteHost;
						artifact.DeploymentHost = ActiveContext.AlternateRemoteHost;
						DebugOnlyTarget debugOnlyTarget;
						// Debug-only targets are never deployed; their build path and deployment
						// path are both the stored path.
						if ((debugOnlyTarget = t.Target.AssociatedDebugOnlyTarget) != null)
						{
							artifact.DeploymentCondition = RemoteDebugSubsystemSettings.DeploymentCondition.Never;
							artifact.BuildPath = artifact.DeploymentPath = debugOnlyTarget.Path;
						}
						else
						{
							artifact.DeploymentCondition = settings.Deployment.Mode;
							artifact.BuildPath = t.ItemPath.Path;
							// %(FileName) is replaced with the output's file name. With no path
							// setting, /out/libfoo.so deploys to $(DeployDir)/libfoo.so.
							artifact.DeploymentPath = (settings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", t.ItemPath.FileName);
						}

						// The startup target is inserted first, matching
						// FirstDependentArtifactIsPrimaryTarget, and runs from $(DeployDir). The
						// deployment paths of other targets go into the library list.
						if (t == target)
						{
							info.DependentArtifacts.Insert(0, artifact);
							workingDirectory = "$(DeployDir)";
						}
						else
						{
							libraryPaths.Add(artifact.DeploymentPath);
							info.DependentArtifacts.Add(artifact);
						}

						// Unless versioned binaries are excluded, extra paths guessed from
						// references and the referenced libraries are deployed beside the target,
						// each as a clone of the target's artifact.
						if (!settings.Deployment.DoNotDeployVersionedBinaries)
						{
							foreach (var otherPath in t.Target.OtherPathsGuessedFromReferences.EnsureNotNull())
							{
								var extraArtifact = artifact.Clone();
								extraArtifact.BuildPath = otherPath;
								extraArtifact.DeploymentPath = (settings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", PathHelper.GetFileName(otherPath));
								info.DependentArtifacts.Add(extraArtifact);
							}

							foreach (var library in t.Target.UnverifiedReferencedLibraries.EnsureNotNull())
							{
								try
								{
									// A referenced library is added only when there is no valid
									// primary host and the file exists locally, with deployment
									// condition Never. Errors while checking a path are ignored.
									if (!ActiveContext.HasValidPrimaryHost && File.Exists(library))
									{
										var libraryArtifact = artifact.Clone();
										libraryArtifact.DeploymentCondition = RemoteDebugSubsystemSettings.DeploymentCondition.Never;
										libraryArtifact.BuildPath = library;
										libraryArtifact.DeploymentPath = (settings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", PathHelper.GetFileName(library));
										info.DependentArtifacts.Add(libraryArtifact);
									}
								}
								catch
								{
								}
							}
						}
					}
					else if (t != target)
						libraryPaths.Add(t.ItemPath.Path);
				}
			}

			// The collected paths are applied only when SetLDLibraryPathFromDependentArtifacts is
			// on.
			if (CMakeSettings.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
				info.ExtraLibrariesForLDLibraryPath = libraryPaths.ToArray();
		}

		// A working directory set for the target takes precedence. The computed default is written
		// into the target settings object only when that value is empty.
		if (targetSettings.Debug.WorkingDirectory.IsNullOrEmpty())
			targetSettings.Debug.WorkingDirectory = workingDirectory;

		// These three values are what $(SelectedCMakeTargetArgs)-style macros in the debug
		// settings resolve through.
		var variables = new Dictionary<string, string>
		{
			[SelectedTargetPathVariable] = target.ItemPath.Path,
			[SelectedTargetArgsVariable] = targetSettings.Debug.Arguments,
			[SelectedTargetLaunchDirVariable] = targetSettings.Debug.WorkingDirectory
		};
		info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(variables);
	}

	/// <summary>
	/// Tears down the current session and project context and rebuilds everything for the active
	/// configuration. That covers the context, the toolchain key, the remote file system, the build
	/// directory, the cached code model and a new CMakeServerSession wired to this object's
	/// handlers. Nothing happens without an active configuration. Any exception is stored in
	/// _LastError and shown by switching to mode b. isRetry marks the attempt made after an upload,
	/// and a positive debuggerPort enables CMake's debug server.
	/// </summary>
	public void Reload(bool deleteBuildDirectory, bool isRetry = false, int debuggerPort = 0)
	{
		try
		{
			CMakeBuildConfiguration configuration = _ActiveConfiguration;
			if (configuration == null)
				return;

			if (_ServerLink != null)
			{
				// The handler is detached before disposal, so late replies from the old session
				// are not handled.
				_ServerLink.CodeModelReceived -= OnCodeModelDiscovered;
				_ServerLink.Dispose();
				_ServerLink = null;
			}

			_StatusReporter?.Flush();
			var projectInfo = new IDELevelProjectInfoForBuilding();
			PopulateProjectInfo(projectInfo, configuration);
			// The previous context is disposed before a new one replaces it.
			ActiveContext?.Dispose();
			ActiveContext = new ProjectContext4(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.e, projectInfo);
			var bs = ProjectSettings2.Build as BuildSubsystemSettingsWithToolchain;
			// An inline toolchain without an ID gets a registered key, the settings are marked as
			// changed, and the context is rebuilt so it picks up the key.
			if (bs?.Toolchain != null && bs.ToolchainID.ID == null)
			{
				bs.ToolchainID = HostHelpers.BspManager.ToolchainProviders.GetKeyForInlineToolchain(ActiveContext.DefaultRemoteHost, bs.Toolchain, ActiveContext.ToolchainKind);
				NotifyConfigurationOrPersistentSettingsChanged(false);
				ActiveContext = new ProjectContext4(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, projectInfo);
			}

			// If the context has no toolchain but does have a key, a matching toolchain version is
			// selected. When that differs from the stored key, the key is updated and the backend
			// switched. The context is rebuilt in either case.
			if (ActiveContext.Toolchain2 == null && ActiveContext.BuildKey.ID != null)
			{
				ProjectContext4 context = ActiveContext;
				ToolchainKey toolchainKey = HostHelpers.BspManager.ToolchainProviders.SelectToolchainVersionForProject(context.BuildKey, context.DefaultRemoteHost, context.ToolchainKind, null);
				if (!toolchainKey.Equals(context.BuildKey))
				{
					bs.ToolchainID = toolchainKey;
					NotifyConfigurationOrPersistentSettingsChanged(false);
					context.GetBackendAs<EmbeddedProjectSubsystem>()?.ChangeToolchain(toolchainKey);
				}
				ActiveContext = new ProjectContext4(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, projectInfo);
			}

			UpdateRemoteFileSystem(ActiveContext);

			// The build subdirectory comes from BinaryDirectory, or from
			// BuildDirectoryPlaceholderIDE when that is unset, with macros expanded. It is
			// combined with the context's build directory and created if missing.
			string buildSubdirectory = ActiveContext.CommandTransformer.ExpandMacros(CMakeSettings.BinaryDirectory ?? BuildDirectoryPlaceholderIDE);
			_BuildDirectory = Path.Combine(ActiveContext.BuildDirectory, buildSubdirectory);
			Directory.CreateDirectory(_BuildDirectory);
			// A cached code model from disk is shown straight away. If none is found, the previous
			// in-memory model is kept.
			CodeModelCache = LoadCachedCodeModel(_BuildDirectory) ?? CodeModelCache;

			BuildPaths directories = ActiveContext.GetBuildSubsystemAs<CMakeBuildSubsystem>(false).CreateInvocation(ActiveContext, OptionFlags.ForceToolchainFileUpdate);
			_BuildDirectoryInfo = directories;
			UpdateState(StatusMessage.FromMode(BuildMode.a));
			// When requested, the build directory from these paths is deleted before CMake runs
			// again.
			if (deleteBuildDirectory)
			{
				_StatusReporter?.Write("Deleting " + directories.BuildDirectory + "...");
				FileSystemExtensions.TryRun(ActiveContext.DefaultHostContext.Provider.DeleteDirectory(directories.BuildDirectory));
			}

			bool isCygwin = ActiveContext.GetToolchainDefinition()?.IsCygwin ?? false;

			// Only the -D arguments of the CMake command line go to the server, merged with the
			// subsystem's cache variables. For example, '-G Ninja -DFOO=1' gives one definition,
			// FOO=1, plus those variables. The generator comes from the settings or from the
			// application default.
			var args = new CMakeServerProject.ConfigureOptions
			{
				SourceDirectory = directories.SourceDirectory,
				BuildDirectory = directories.BuildDirectory,
				Arguments = SizeFormatter.SplitCommandLine(ActiveContext.CommandTransformer.ExpandMacros(CMakeSettings.CMakeCommand.Arguments))
					.Where(arg => arg.StartsWith("-D"))
					.Select(BuildPaths.CMakeVariable.Parse)
					.Concat(directories.CacheVariables)
					.Select(definition => definition.ToDefinition(false))
					.ToArray(),
				Generator = CMakeSettings.CMakeMakefileType ?? HostHelpers.AppServices.AppSettings.CMake.DefaultCMakeGenerator,
				DebugServerPort = debuggerPort
			};
			// Local, non-Cygwin builds get absolute paths; remote and Cygwin paths are passed
			// unchanged.
			if (!ActiveContext.HasValidPrimaryHost && !isCygwin)
			{
				args.SourceDirectory = Path.GetFullPath(args.SourceDirectory);
				args.BuildDirectory = Path.GetFullPath(args.BuildDirectory);
			}

			// The source directory is kept for AddIncludeDirectories and MainSourceFile.
			_SourceDirectory = args.SourceDirectory;

			// The environment is built in layers: the command's own environment (copied, or empty
			// when none), merged with the toolchain environment, then the build-path variables
			// appended, then variables expanded.
			var environment = CMakeSettings.CMakeCommand.Environment?.Clone() ?? new ModifiedEnvirionment();
			environment = ModifiedEnvirionment.Merge(ActiveContext?.Toolchain2?.ComputedToolchain?.Environment, environment, true);
			foreach (var v in directories.EnvironmentVariables.EnsureNotNull())
				environment.Records.Add(new ModifiedEnvirionment.Record(v.Name, v.Value));
			environment = ActiveContext.CommandTransformer.ExpandVariables(environment, true);

			ServerClientBase link;

			// With a valid primary host, CMake runs over the host connection. A Cygwin toolchain
			// starts a CMake process from the toolchain location. Anything else uses a local
			// client from the application's tool path.
			if (ActiveContext.HasValidPrimaryHost)
				link = new RemoteCMakeServerConnection(ActiveContext.DefaultHostContext, ActiveContext.CommandTransformer.ExpandMacros(CMakeSettings.CMakeCommand.Command), environment);
			else if (isCygwin)
				link = new CMakeServerProcess(ActiveContext.GetToolchainDefinition().Location, ActiveContext.CommandTransformer.ExpandMacros(CMakeSettings.CMakeCommand.Command), environment);
			else
				link = new CMakeServerClient2(AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.ProjectSubsystem, AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser), environment);

			// The session starts suspended when a debugger port is given or when automatic refresh
			// is turned off.
			_ServerLink = new CMakeServerSession(link, args, ActiveContext.HasValidPrimaryHost) { suspended = debuggerPort > 0 || !ProjectItemSettings.AutoRefreshProject };
			_ServerLink.OutputReceived += (line, isError, action) => _StatusReporter?.Write(line);
			var messageRegex = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.CMakeMessage.Regex;
			// Each output line is parsed into a build message with the CMake message regex and
			// marked as handled.
			_ServerLink.OutputLineReceived += (sender, e) =>
			{
				e.ParsedMessage = CMakeServerMessageParser.ParseLine(messageRegex, ActiveContext, e.Line);
				e.Handled = true;
			};
			_ServerLink.FileChanged += OnFileChanged;
			_ServerLink.Stopped += OnServerStateChanged;
			// Progress is marshalled to the UI thread. A finished step or an empty message clears
			// the status text.
			_ServerLink.ProgressUpdated += (sender, e) => HostHelpers.TryBeginInvoke(() =>
			{
				if (!e.Done && !string.IsNullOrEmpty(e.ProgressMessage))
				{
					HostHelpers.AppServices.ProjectRegistry?.SetStatusText("CMake: " + e.ProgressMessage, e.Current, e.Maximum);
					return;
				}
				HostHelpers.AppServices.ProjectRegistry?.SetStatusText(null, 0, 0);
			}, false);
			// Every connection failure is logged, but only retryable ones go further.
			_ServerLink.ConnectionFailed += (server, error, canRetry) =>
			{
				_StatusReporter?.Write(error.Message);
				if (canRetry)
				{
					if (server.CMakeVersion != null)
					{
						// A version below 3.8, or a server that reports HasAvailableCommands,
						// triggers the warning, and only for a valid primary host.
						if (VersionComparer.Compare(server.CMakeVersion, "3.8", false) < 0 || server.HasAvailableCommands)
						{
							if (!_OldCMakeWarningShown)
							{
								if (ActiveContext?.HasValidPrimaryHost ?? false)
								{
									string version = server.CMakeVersion;
									_OldCMakeWarningShown = true;
									HostHelpers.TryBeginInvoke(() =>
									{
										if (ErrorReporter.AskWarning("Looks like you are using an old CMake build (" + version + ") that does not support CMake Server Mode. The Advanced CMake Project Subsystem requires requires at least CMake 3.8 (3.10+ is recommended for 2-way synchronization). Show more details?"))
											HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.CMake2);
									}, false);
								}
							}
						}
					}
					// This runs on a new thread because uploading sources to the build host can be
					// slow; the follow-up Reload or error report goes back through HostHelpers.TryBeginInvoke.
					new Thread(() =>
					{
						try
						{
							// The first retryable failure on a remote host uploads the sources and
							// schedules Reload with isRetry set. A repeated failure, or a local
							// project (where the upload returns false), stores the error and
							// reports mode b.
							if (!isRetry && UploadSourcesToBuildHost())
								HostHelpers.TryBeginInvoke(() => Reload(false, true, 0), false);
							else
							{
								_LastError = error;
								HostHelpers.TryBeginInvoke(ReportError, false);
							}
						}
						catch (Exception retryError)
						{
							_LastError = retryError;
							HostHelpers.TryBeginInvoke(ReportError, false);
						}
					}).Start();
				}
			};
			_ServerLink.CodeModelReceived += OnCodeModelDiscovered;
			// Attach is called only after every handler above has been subscribed.
			_ServerLink.Attach(null, false, null);
		}
		catch (Exception ex)
		{
			_LastError = ex;
			UpdateState(StatusMessage.FromMode(BuildMode.b));
		}
	}

	/// <summary>
	/// Hook for subclasses, called on every UpdateState with the current context, paths and mode;
	/// the base does nothing.
	/// </summary>
	protected virtual void CacheProjectInfo(ProjectContext4 context, BuildPaths directories, BuildMode mode)
	{
	}

	private void OnServerStateChanged(object sender, EventArgs e)
	{
	}

	/// <summary>
	/// Returns false without a valid primary host. Otherwise it runs PrepareBuild for the current
	/// configuration with output forwarded to the pane, and returns true. Exceptions reach the
	/// retry thread in Reload.
	/// </summary>
	private bool UploadSourcesToBuildHost()
	{
		ProjectContext4 context = ActiveContext;
		if (context?.HasValidPrimaryHost != true)
			return false;

		_StatusReporter?.Write("Uploading sources to the build machine to initialize CMake Server...");
		var info = new IDELevelProjectInfoForBuilding();
		PopulateProjectInfo(info, CurrentConfiguration);
		using (ProjectBuildContext op = new ProjectBuildContext(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, info, new ProjectContextOutputHandler(this)))
		{
			op.PrepareBuild(false);
		}
		return true;
	}

	/// <summary>
	/// Logs only fileChange signals that carry a path; every other signal is ignored.
	/// </summary>
	private void OnFileChanged(object sender, CMakeServerSession.SignalEventArgs e)
	{
		if (e != null)
		{
			if (e.Signal?.path != null)
			{
				if (e.Signal?.name == "fileChange")
					_StatusReporter?.Write(e.Signal.path + " has changed");
			}
		}
	}

	/// <summary>
	/// Reads the files written by SaveCacheFile. Only CodeModel.json is required; missing
	/// BuildFiles.json or Cache.json simply stay null. Any read or parse error is logged and
	/// treated as having no cache.
	/// </summary>
	private CMakeServerProject.ConfigureReport LoadCachedCodeModel(string directory)
	{
		try
		{
			string codeModelPath = Path.Combine(directory, "CodeModel.json");
			string buildFilesPath = Path.Combine(directory, "BuildFiles.json");
			string cachePath = Path.Combine(directory, "Cache.json");
			CMakeCodeModel codeModel = null;
			CMakeServerClient.Message.Reply.BuildFiles buildFiles = null;
			CMakeServerClient.Message.Reply.Cache cache = null;
			if (File.Exists(codeModelPath))
				codeModel = JsonDeserializer.ReadValue(typeof(CMakeCodeModel), JsonParser.Parse(File.ReadAllText(codeModelPath))) as CMakeCodeModel;
			if (File.Exists(buildFilesPath))
				buildFiles = JsonDeserializer.ReadValue(typeof(CMakeServerClient.Message.Reply.BuildFiles), JsonParser.Parse(File.ReadAllText(buildFilesPath))) as CMakeServerClient.Message.Reply.BuildFiles;
			if (File.Exists(cachePath))
				cache = JsonDeserializer.ReadValue(typeof(CMakeServerClient.Message.Reply.Cache), JsonParser.Parse(File.ReadAllText(cachePath))) as CMakeServerClient.Message.Reply.Cache;
			if (codeModel != null)
				return new CMakeServerProject.ConfigureReport(codeModel, buildFiles, cache);
			return null;
		}
		catch (Exception ex)
		{
			Diagnostics2.CMakeLog.m(ex, "Failed to load cached code model");
			return null;
		}
	}

	/// <summary>
	/// Used from background threads through TryBeginInvoke, so that _LastError is shown on the UI
	/// thread.
	/// </summary>
	private void ReportError()
	{
		UpdateState(StatusMessage.FromMode(BuildMode.b));
	}

	/// <summary>
	/// Closes the session and leaves the project in mode b, which raises ProjectStateChanged with
	/// _LastError.
	/// </summary>
	public void Dispose2()
	{
		if (_ServerLink != null)
		{
			_ServerLink.Dispose();
			_ServerLink = null;
		}
		UpdateState(StatusMessage.FromMode(BuildMode.b));
	}

	/// <summary>
	/// For each target, collects header files from its own directories and from its resource
	/// directories, following the target's discovery mode, and stores them in DiscoveredHeaders and
	/// ResourceDirectories. A failure for one target is logged, and the next target still runs.
	/// Called from OnCodeModelDiscovered and DiscoverHeadersInBackground.
	/// </summary>
	private void DiscoverExtraHeaderFiles(CMakeCodeModel codeModel)
	{
		if (codeModel == null)
			return;

		using (Diagnostics2.CMakeLog.k("Locating headers for CMake targets...", -1))
		{
			foreach (var t in codeModel.AllTargets)
			{
				try
				{
					var directorySources = new List<HeaderDiscoveryBase>();
					SubdirectoryHeaderDiscovery sameDirectorySources = null;
					var matcher = new PathMatcher(t.sourceDirectory, ItemSortOrder.b);
					var mode = ProjectModeSettings.DefaultHeaderDiscoveryMode;
					string[] headerDirectories = null;

					// Target settings can set alternate header directories, override the default
					// mode (the default enum value means no override), and add resource
					// directories.
					if (_TargetSettings.TryGetValue(PipelineTargetItem.GetTargetName(t), out var tss))
					{
						headerDirectories = tss.AlternateHeaderDirectories;
						if (tss.HeaderDiscoveryMode != default(CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode))
							mode = tss.HeaderDiscoveryMode;

						foreach (var rd in tss.ResourceDirectories.EnsureNotNull())
							directorySources.Add(new ResourceHeaderDiscovery(matcher, rd, t));
					}

					// Both None and the default value turn off directory discovery. Without
					// alternate directories, the target's own folder is scanned.
					// HeaderDirectoryAndSubdirectories makes the scan recursive. Extensions come
					// from the settings, or from DefaultHeaderExtensions split on ';'.
					if (mode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None && mode != default(CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode))
					{
						if (headerDirectories == null || headerDirectories.Length == 0)
							headerDirectories = new string[] { matcher.FolderPath };
						else
							headerDirectories = headerDirectories.Select(dir => matcher.d(dir)).ToArray();

						directorySources.Add(sameDirectorySources = new SubdirectoryHeaderDiscovery(matcher, headerDirectories, mode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.HeaderDirectoryAndSubdirectories, ProjectModeSettings.HeaderExtensions ?? DefaultHeaderExtensions.Split(';')));
					}

					foreach (var source in directorySources)
					{
						foreach (var dir in source.Directories)
						{
							// If RemoteFileSystem is null, directories are listed through the local file system
							// after mapping them to local paths. Otherwise they are listed through
							// RemoteFileSystem.
							if (RemoteFileSystem == null)
							{
								string localDirPath = ActiveContext.DirectoryMapping.GDBSourcePathToLocalSourcePath(dir, ActiveContext.CommandTransformer, ActiveContext.HasValidPrimaryHost, false);
								if (localDirPath != null && Directory.Exists(localDirPath))
								{
									var files = Directory.GetFiles(localDirPath, "*", source.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
									foreach (var file in files)
									{
										if (source.IsMatch(file))
										{
											// The found path is rebuilt as a target-side path by
											// combining the scanned directory with the file's path
											// relative to the local folder.
											var relPath = PathUtils.GetRelativePath(localDirPath, file, false);
											source.Found.Add(source.Matcher.b(PathHelper.Combine(dir, relPath)));
										}
									}
								}
							}
							else
							{
								ChildItemNode[] found;
								// A recursive remote scan filters every listed file; a
								// non-recursive one filters only the directory's own stat entries.
								if (source.Recursive)
									found = RemoteFileSystem.ListFiles(dir).Where(source.IsMatch).Select(file => source.Matcher.b(file)).ToArray();
								else
									found = RemoteFileSystem.GetFileStats(new string[] { RemoteFileSystem.UrlPrefix + "/" + dir })[0].Items.EnsureNotNull()
										.Where(entry => source.IsMatch(entry.Name))
										.Select(entry => source.Matcher.b(PathHelper.Combine(dir, entry.Name)))
										.ToArray();
								source.Found.AddRange(found);
							}
						}
					}

					// Only the same-directory source feeds DiscoveredHeaders, and only when it
					// found something, so an empty scan keeps the earlier result.
					int? headerCount = sameDirectorySources?.Found?.Count;
					if ((headerCount ?? 0) > 0)
						t.DiscoveredHeaders = sameDirectorySources.Found.ToArray();

					// Resource results are reassigned on every pass, even when empty.
					t.ResourceDirectories = directorySources.OfType<ResourceHeaderDiscovery>().Select(r => r.CreateReference()).ToArray();
				}
				catch (Exception ex)
				{
					Diagnostics2.CMakeLog.m(ex, "failed to discover headers for " + t.name);
				}
			}
		}
	}

	/// <summary>
	/// Header discovery runs first, on the thread that raised the event. The rest is queued to the
	/// UI dispatcher, where the model is saved to the build directory, the status becomes mode e,
	/// and the cache, analyzer and tree are updated. Errors there are stored and shown as mode b.
	/// </summary>
	private void OnCodeModelDiscovered(object sender, CMakeServerProject.ConfigureReport cache)
	{
		try
		{
			DiscoverExtraHeaderFiles(cache?.CodeModel);
		}
		catch (Exception ex)
		{
			Diagnostics2.CMakeLog.m(ex, "failed to discover headers for targets");
		}

		HostHelpers.TryBeginInvoke(() =>
		{
			try
			{
				// Replies from a session that Reload has since replaced are dropped.
				if (sender != _ServerLink)
					return;
				try
				{
					// A model without text deletes CodeModel.json; only this file's save or delete
					// is reported in the pane.
					SaveCacheFile("CodeModel.json", cache.CodeModel?.OriginalText, true);
					SaveCacheFile("BuildFiles.json", cache.BuildFiles?.OriginalText, false);
					SaveCacheFile("Cache.json", cache.Cache?.OriginalText, false);
				}
				catch (Exception saveError)
				{
					Diagnostics2.CMakeLog.m(saveError, "Failed to store CMake code model");
				}
				_Status = new StatusMessage(BuildMode.e, true);
				// _Status is set before CodeModelCache because the setter passes !_Status.IsFinal
				// to IntelliSense.
				CodeModelCache = cache;
				_CodeModelAnalyzer.OnCodeModelReceived();
				UpdateState();
			}
			catch (Exception updateError)
			{
				_LastError = updateError;
				UpdateState(StatusMessage.FromMode(BuildMode.b));
			}
		}, false);
	}

	/// <summary>
	/// Null contents delete the file if it exists; otherwise the file is overwritten.
	/// </summary>
	private void SaveCacheFile(string fileName, string contents, bool report = false)
	{
		string path = Path.Combine(_BuildDirectory, fileName);
		if (contents == null)
		{
			if (report)
				_StatusReporter?.Write("Deleting " + path + "...");
			if (File.Exists(path))
				File.Delete(path);
		}
		else
		{
			if (report)
				_StatusReporter?.Write("Saving " + path + "...");
			File.WriteAllText(path, contents);
		}
	}

	/// <summary>
	/// Releases the session, the remote file system, the context and the output pane.
	/// </summary>
	public void Dispose()
	{
		_StatusReporter?.Write("Shutting down CMake project for " + ProjectSettings2.SavedFileName + "...");
		_ServerLink?.Dispose();
		RemoteFileSystem?.Dispose();
		ActiveContext?.Dispose();
		_StatusReporter?.Dispose();
	}

	public bool f5()
	{
		return false;
	}

	public void w_2(string a)
	{
	}

	/// <summary>
	/// Copies the in-memory view settings and per-target settings back into the settings object
	/// before saving, so renames and virtual folders created in _TargetSettings are persisted.
	/// </summary>
	void IProjectFeature.SaveProjectSettings(string path, bool a)
	{
		CMakeSettings.ProjectModeSettings.ProjectItemSettings = ProjectItemSettings;
		CMakeSettings.ProjectModeSettings.TargetSpecificSettings = _TargetSettings.Values.ToArray();
		ProjectSettings2.SaveAsOrThrow(path, a);
	}

	public bool IsCMakeConfiguration(IFileSource configuration)
	{
		return configuration is CMakeBuildConfiguration;
	}

	public CMakeBuildConfiguration CurrentConfiguration => _ActiveConfiguration;

	/// <summary>
	/// Starts debugging the startup target, since the target argument is null.
	/// </summary>
	public void SetConfiguration(IFileSource configuration, bool launchInBackground)
	{
		StartDebuggingWithOptions(configuration, launchInBackground, false, null);
	}

	/// <summary>
	/// Uses the startup target directly; ConfigureDebugInfo throws when none is set.
	/// </summary>
	public sealed override IDELevelProjectInfoForDebugging GetProjectInfoForDebuggingForIDEBackend()
	{
		var prj = new IDELevelProjectInfoForDebugging();
		ConfigureDebugInfo(prj, CurrentConfiguration, _StartupTarget);
		return prj;
	}

	/// <summary>
	/// Saves pending settings, prepares the debug info, and offers to point the debug settings at
	/// the target macros. It then either runs a standalone session on a new thread or hands the
	/// launch to the project registry.
	/// </summary>
	internal void StartDebuggingWithOptions(IFileSource configuration, bool launchInBackground, bool launchFlag, PipelineTargetItem target)
	{
		var config = configuration as CMakeBuildConfiguration;
		var info = new IDELevelProjectInfoForDebugging();
		// Pending changes are pushed before PrepareDebugInfo reads the settings.
		if (HasUnsavedChanges)
		{
			NotifyConfigurationOrPersistentSettingsChanged(false);
			HasUnsavedChanges = false;
		}
		PrepareDebugInfo(target, config, info);
		if (ProjectSettings2.Debug is DirectDebugSubsystemSettingsBase debugSettings)
		{
			var launchSettings = debugSettings.LaunchGDBSettings as GDBLaunchParametersWithMainEXE;
			// The program check passes for a null program, $(TargetPath), $(SelectedCMakeTarget)
			// or Python launch settings; any other value prompts the user.
			if (launchSettings != null && launchSettings.DebuggedProgram != null && launchSettings.DebuggedProgram != "$(TargetPath)" && launchSettings.DebuggedProgram != "$(SelectedCMakeTarget)" && !(launchSettings is GDBLaunchParametersPython) && ErrorReporter.AskYesNo("The project debug settings are not configured to debug the startup or selected target. Do you want to fix the debug settings?"))
			{
				launchSettings.DebuggedProgram = "$(TargetPath)";
				NotifyConfigurationOrPersistentSettingsChanged(false);
			}

			if (debugSettings.LaunchGDBSettings is GDBLaunchParametersNewInstance newInstance)
			{
				// New-instance launches must use $(SelectedCMakeTargetLaunchDir) and
				// $(SelectedCMakeTargetArgs) so that the per-target working directory and
				// arguments set in ConfigureDebugInfo apply.
				if (newInstance.WorkingDirectory != "$(SelectedCMakeTargetLaunchDir)" || newInstance.ProgramArguments != "$(SelectedCMakeTargetArgs)")
				{
					if (ErrorReporter.AskYesNo("The project debug settings are not configured to inherit the per-target working directory/program arguments specified via VS Properties. Do you want to fix the debug settings?"))
					{
						newInstance.WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)";
						newInstance.ProgramArguments = "$(SelectedCMakeTargetArgs)";
						RequestConfigurationFileUpdate();
						NotifyConfigurationOrPersistentSettingsChanged(false);
					}
				}
			}
		}

		var options = new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings2.SavedFileName), ProjectInfo = info };
		if (launchInBackground)
		{
			// The background session owns its own DebugTarget, which is disposed when it ends.
			new Thread(() =>
			{
				DebugTarget session = null;
				try
				{
					using (session = new DebugTarget(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, options, null, true))
					{
						var sessionState = session.StandaloneState;
						var handler = new BackgroundSessionHandler();
						sessionState.Handler = handler;
						session.RunStandalone(handler);
					}
				}
				catch (Exception ex)
				{
					// The session state is captured if construction got that far. The error is
					// logged on the UI thread and, unless it is a cancellation, shown in a
					// DebuggingFailedWindow.
					var failedSessionState = session?.StandaloneState;
					HostHelpers.TryBeginInvoke(() =>
					{
						Logger.LogException(ex);
						if (!(ex is OperationCanceledException))
							HostHelpers.ShowWindowDialog(new DebuggingFailedWindow(ex, failedSessionState));
					}, false);
				}
			}).Start();
			return;
		}
		HostHelpers.AppServices.ProjectRegistry.StartGdbSession(options, launchFlag);
	}

	/// <summary>
	/// Uses the explicit target first, then the startup target. For Python launches with neither,
	/// the first target in the tree is used. Throws CMakeProjectException if there is still no
	/// target.
	/// </summary>
	protected virtual void PrepareDebugInfo(PipelineTargetItem target, CMakeBuildConfiguration configuration, IDELevelProjectInfoForDebugging info)
	{
		PipelineTargetItem startupTarget = target ?? _StartupTarget;
		if (startupTarget == null)
		{
			if ((ProjectSettings2.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings is GDBLaunchParametersPython)
				startupTarget = EnumerateTargets(_RootNode).First();
		}
		if (startupTarget == null)
			throw new CMakeProjectException("No startup target defined for CMake project. Please define a startup target by right-clicking on it.");
		ConfigureDebugInfo(info, configuration, startupTarget);
	}

	public void OnConfigurationAdded(IFileSource configuration)
	{
	}

	/// <summary>The view options of the tree, kept in the project-mode settings (where the project node's page saves them).</summary>
	public CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings ProjectItemSettings { get => CMakeSettings.ProjectModeSettings.ProjectItemSettings; private set => CMakeSettings.ProjectModeSettings.ProjectItemSettings = value; }

	public HandlerFactory ProjectFeatures { get; protected set; }

	/// <summary>
	/// File path for the source directory recorded by Reload.
	/// </summary>
	public FilePath MainSourceFile => GetFilePath(_SourceDirectory);

	/// <summary>
	/// Setting the cache sorts the model in place when sorting is enabled. It then pushes a new
	/// IntelliSense provider, or null when there is no model, with the flag !_Status.IsFinal.
	/// </summary>
	internal CMakeServerProject.ConfigureReport CodeModelCache
	{
		get
		{
			return _CodeModelCache;
		}
		set
		{
			SortCodeModel(value?.CodeModel);
			_CodeModelCache = value;
			CodeModelBuilderBase provider = null;
			if (value?.CodeModel != null)
				provider = new CodeModelSourceProvider(this, value.CodeModel, ActiveContext);
			IntelliSense.Update(provider, !_Status.IsFinal);
		}
	}

	/// <summary>
	/// Sorts projects and their targets by name, treating null names as empty, and only when
	/// SortTargetsByName is set.
	/// </summary>
	private void SortCodeModel(CMakeCodeModel codeModel)
	{
		if (codeModel?.configurations == null)
			return;
		foreach (var configuration in codeModel.configurations)
		{
			if (configuration.projects != null && ProjectItemSettings.SortTargetsByName)
			{
				configuration.projects = configuration.projects.OrderBy(p => p.name ?? "").ToArray();
				foreach (var project in configuration.projects)
				{
					if (project.targets != null)
						project.targets = project.targets.OrderBy(t => t.name ?? "").ToArray();
				}
			}
		}
	}

	/// <summary>
	/// Builds a synthetic EXECUTABLE target for a debug-only path. For example, /opt/app/bin/tool
	/// gives the name tool, the directories /opt/app/bin and the artifact /opt/app/bin/tool. Empty
	/// paths give null, which UpdateState filters out.
	/// </summary>
	private CMakeCodeModel.Target CreateDebugOnlyTarget(DebugOnlyTarget target)
	{
		if (string.IsNullOrEmpty(target?.Path))
			return null;
		// An empty parent path becomes '/'.
		string directory = PathHelper.GetParentPath(target.Path).ReplaceIfNullOrEmpty("/");
		var result = new CMakeCodeModel.Target();
		result.buildDirectory = directory;
		result.sourceDirectory = directory;
		result.type = "EXECUTABLE";
		result.name = PathHelper.GetFileName(target.Path);
		result.fullName = PathHelper.GetFileName(target.Path);
		result.artifacts = new string[] { target.Path };
		result.AssociatedDebugOnlyTarget = target;
		result.MatchingArtifactFullPath = target.Path;
		return result;
	}

	public IScopedLog GetBuildEngine(bool a = true)
	{
		return HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.CMake, a);
	}

	public override string ConfigurationName => _ActiveConfiguration?.Name;

	/// <summary>
	/// True only with a valid secondary host; a project built on a remote primary host alone does
	/// not count.
	/// </summary>
	public bool IsRemoteProject => ActiveContext?.HasValidSecondaryHost ?? false;

	public override RemoteHostSettings RemoteHost => ActiveContext.DefaultRemoteHost;

	/// <summary>
	/// Null when no cache has been received; entries with a null key are dropped.
	/// </summary>
	public CMakeCacheVariable[] CMakeCacheVariables
	{
		get
		{
			CMakeServerClient.Message.Reply.Cache cache = _CodeModelCache?.Cache;
			if (cache?.cache == null)
				return null;
			return cache.cache.Select(v => new CMakeCacheVariable { Name = v.key, Value = v.value }).Where(v => v.Name != null).ToArray();
		}
	}

	/// <summary>
	/// Setting the value also queues a settings save.
	/// </summary>
	public override SccInformation SourceControlInfo
	{
		get
		{
			return ProjectModeSettings.SourceControl;
		}
		set
		{
			ProjectModeSettings.SourceControl = value;
			RequestConfigurationFileUpdate();
		}
	}

	public Type ProjectType => null;

	ITargetWriter<CMakeCodeModel.Target> ITargetAdapter<CMakeCodeModel.Target>.Handler => _CodeModelAnalyzer;

	public ItemSortOrder Platform => ItemSortOrder.d;

	/// <summary>
	/// Maps the view settings onto the tree flags: SortSourcesByName goes to IsSelected and
	/// FoldSingleItemPathLevels goes to IsVisible.
	/// </summary>
	public Dravidor.VisualGDB.CppArchitectLibrary._2013CommandPackage.ItemFlags3 DisplayOptions => new Dravidor.VisualGDB.CppArchitectLibrary._2013CommandPackage.ItemFlags3 { IsSelected = ProjectItemSettings.SortSourcesByName, IsVisible = ProjectItemSettings.FoldSingleItemPathLevels };

	public override ProjectContext3 CreateProjectInfo()
	{
		return new ProjectContext3(base.ProjectSettings2, null, GetProjectInfoForPropertyEditing(), false, null, DeploymentStage.e, null);
	}

	/// <summary>
	/// Returns a path under the target's source directory. With a relative file, that file's path
	/// is returned. With neither a file nor nullIsDefaultFile, the bare source directory is
	/// returned. Otherwise the directory shared by the target's sources is returned when one
	/// exists, and any error falls back to the source directory.
	/// </summary>
	public virtual string GetTargetName(CMakeCodeModel.Target target, string relativeFile, bool nullIsDefaultFile)
	{
		if (!relativeFile.IsNullOrEmpty())
			return target.sourceDirectory + "/" + relativeFile;
		if (!nullIsDefaultFile)
			return target.sourceDirectory;
		try
		{
			// The distinct parent folders of all sources, relative to the source directory.
			var files = target.AllSources.Select(n => PathHelper.GetParentPath(PathHelper.MakeRelative(target.sourceDirectory, n, true))).Distinct().ToArray();
			if (files.Length == 1)
				return PathHelper.Combine(target.sourceDirectory, files[0]);
			else if (files.Length > 1)
			{
				var sorted = files.OrderBy(f => f.Length).ToArray();
				// The shortest folder is used when every other folder starts with it. For example,
				// src and src/io give sourceDirectory/src, while src and lib fall back to the
				// source directory.
				if (!sorted.Skip(1).Any(f => !f.StartsWith(sorted[0])))
					return PathHelper.Combine(target.sourceDirectory, sorted[0]);
			}
		}
		catch
		{
		}
		return target.sourceDirectory;
	}

	/// <summary>
	/// For code-model targets, returns true even when no folder exists, with root set to null. With
	/// autoCreate, a folder is created, together with a settings entry keyed by the target name
	/// when needed. Other items go to the base.
	/// </summary>
	public override bool TryGetVirtualFolder(INamedResource target, ProjectBase.FolderType type, out VirtualSourceFolder root, bool autoCreate = false)
	{
		if (target is CMakeCodeModel.Target codeModelTarget)
		{
			if (_TargetSettings.TryGetValue(PipelineTargetItem.GetTargetName(codeModelTarget), out var settings))
			{
				root = settings.RootVirtualSourceFolder;
				if (root == null && autoCreate)
					root = settings.RootVirtualSourceFolder = new VirtualSourceFolder();
			}
			else
			{
				if (autoCreate)
					_TargetSettings[PipelineTargetItem.GetTargetName(codeModelTarget)] = new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings { RootVirtualSourceFolder = root = new VirtualSourceFolder(), TargetID = PipelineTargetItem.GetTargetName(codeModelTarget) };
				else
					root = null;
			}
			return true;
		}

		return base.TryGetVirtualFolder(target, type, out root, autoCreate);
	}

	public override string GetDisplayName(object item)
	{
		if (item is ProjectTreeItem descriptor)
			return descriptor.FullPath;
		return base.GetDisplayName(item);
	}

	/// <summary>
	/// Runs on its own thread.
	/// </summary>
	private void DiscoverHeadersInBackground()
	{
		try
		{
			var codeModel = _CodeModelCache?.CodeModel;
			if (codeModel != null)
				DiscoverExtraHeaderFiles(codeModel);
		}
		catch (Exception ex)
		{
			Diagnostics2.CMakeLog.m(ex, "failed to discover headers for targets");
		}
		finally
		{
			// The tree is refreshed on the UI thread in finally, so it updates even when discovery
			// fails.
			HostHelpers.TryBeginInvoke(() => RefreshProject(false), false);
		}
	}

	/// <summary>
	/// Refuses in mode b. Otherwise it reattaches the session with the build's context and returns
	/// true.
	/// </summary>
	private bool ContinueWithConfiguration(ProjectContext4 context)
	{
		if (_Status.ModelState == BuildMode.b)
			return false;
		_ServerLink?.Attach(null, true, context);
		return true;
	}

	/// <summary>
	/// Carries the target and flags from RaiseBuildEvent to GetBuildInfo.
	/// </summary>
	private class BuildRequestEventArgs : ProjectEventArgs
	{
		public CMakeCodeModel.Target Target;
		public bool Install;
		public bool DisconnectRawTerminal;
	}

	/// <summary>
	/// Property that exposes the startup target. The choices are the listed executable targets, and
	/// a new value goes through SetStartupTarget. Any value that is not a PipelineTargetItem
	/// throws.
	/// </summary>
	private class StartupTargetProperties : CompilerOption
	{
		readonly CMakeProject _Project;

		public StartupTargetProperties(CMakeProject project)
		{
			_Project = project;
		}

		public object[] Choices
		{
			get
			{
				return _Project.Targets.Where(t => t.IsExecutable).ToArray();
			}
		}

		public object Value
		{
			get
			{
				return _Project._StartupTarget;
			}
			set
			{
				if (value is PipelineTargetItem target)
				{
					_Project.SetStartupTarget(target);
					return;
				}
				throw new Exception("Invalid property value");
			}
		}

		public bool IsReadOnly => false;

		public bool IsDefault(object value)
		{
			return false;
		}
	}

	/// <summary>
	/// Property page for the tree view settings. It edits a copy of the settings taken at
	/// construction.
	/// </summary>
	private class SolutionExplorerPropertyWrapper : SettingsPageBase
	{
		readonly CMakeProject _Project;
		CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings _Settings;

		[Category("Sorting/Grouping")]
		[PropertyDescription("Group Sources By Types", "If enabled, sources inside CMake targets will be grouped into virtual filters like 'Source Files' and 'Header Files' according to extensions.")]
		public bool GroupSourcesByTypes
		{
			get { return _Settings.GroupSourcesByTypes; }
			set { _Settings.GroupSourcesByTypes = value; }
		}

		[PropertyDescription("Group Sources By Paths", "If enabled, sources from multiple directories will be grouped according to their directories.")]
		[Category("Sorting/Grouping")]
		public bool GroupSourcesByPaths
		{
			get { return _Settings.GroupSourcesByPaths; }
			set { _Settings.GroupSourcesByPaths = value; }
		}

		[PropertyDescription("Group Targets By Paths", "If enabled, targets from multiple directories will be grouped according to their directories.")]
		[Category("Sorting/Grouping")]
		public bool GroupTargetsByPaths
		{
			get { return _Settings.GroupTargetsByPaths; }
			set { _Settings.GroupTargetsByPaths = value; }
		}

		[PropertyDescription("Sort Targets By Name", "If enabled, targets will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		[Category("Sorting/Grouping")]
		public bool SortTargetsByNames
		{
			get { return _Settings.SortTargetsByName; }
			set { _Settings.SortTargetsByName = value; }
		}

		[PropertyDescription("Sort Sources By Name", "If enabled, sources will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		[Category("Sorting/Grouping")]
		public bool SortSourcesByNames
		{
			get { return _Settings.SortSourcesByName; }
			set { _Settings.SortSourcesByName = value; }
		}

		[PropertyDescription("Combine Trivial Folder Nodes", "If enabled, nested folder nodes with only 1 child will be automatically combined (e.g. 2x '..' into '../..').")]
		[Category("Sorting/Grouping")]
		public bool FoldSingleItemPathLevels
		{
			get { return _Settings.FoldSingleItemPathLevels; }
			set { _Settings.FoldSingleItemPathLevels = value; }
		}

		[PropertyDescription("Reload Project Automatically", "Automatically reload the project if CMake reports it as outdated.")]
		[Category("Up-to-date Checks")]
		public bool AutoRefreshProject
		{
			get { return _Settings.AutoRefreshProject; }
			set { _Settings.AutoRefreshProject = value; }
		}

		[PropertyDescription("Rely on CMake up-to-date Check", "If this option is enabled, VisualKernel will query CMake whether the project is up-to-date and will skip the build if it is.")]
		[Category("Up-to-date Checks")]
		public bool UseCMakeUpToDateCheck
		{
			get { return _Settings.UseCMakeUpToDateCheck; }
			set { _Settings.UseCMakeUpToDateCheck = value; }
		}

		[PropertyDescription("Hide Redundant Targets", "This option allows hiding CMake targets that are reported multiple types within different projects (this normally happens when one CMake-level project references another one)")]
		[Category("Usability")]
		public CMakeBuildSubsystemSettings.RedundantTargetHideMode RedundantTargetMode
		{
			get { return _Settings.RedundantTargetMode; }
			set { _Settings.RedundantTargetMode = value; }
		}

		[PropertyDescription("Build all Targets in a Target's subdirectory", "If enabled, selecting 'Build Target' on a target in Solution Explorer will build all targets in that directory.")]
		[Category("Usability")]
		public bool BuildAllTargetsInSubdir
		{
			get { return _Settings.BuildAllTargetsInSubdir; }
			set { _Settings.BuildAllTargetsInSubdir = value; }
		}

		public SolutionExplorerPropertyWrapper(CMakeProject project)
		{
			_Project = project;
			_Settings = _Project.ProjectItemSettings;
		}

		public void BeginCommit()
		{
		}

		/// <summary>
		/// Only when the edited settings differ from the project's are they stored, the tree
		/// refreshed and a save queued.
		/// </summary>
		public void EndCommit()
		{
			if (!_Settings.Equals(_Project.ProjectItemSettings))
			{
				_Project.ProjectItemSettings = _Settings;
				_Project.RefreshProject(false);
				_Project.RequestConfigurationFileUpdate();
			}
		}
	}

	/// <summary>
	/// Copies the two deployment settings at construction.
	/// </summary>
	private class DeploymentSettingsWrapper : SettingsPageBase
	{
		readonly CMakeProject _Project;

		public string DeploymentDirectory { get; set; }

		public bool SetLDLibraryPathFromDependentArtifacts { get; set; }

		public DeploymentSettingsWrapper(CMakeProject project)
		{
			_Project = project;
			DeploymentDirectory = _Project.CMakeSettings.ProjectModeSettings.DeploymentDirectory;
			SetLDLibraryPathFromDependentArtifacts = _Project.CMakeSettings.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts;
		}

		public void BeginCommit()
		{
		}

		/// <summary>
		/// Writes both values back and queues a save only when either of them has changed.
		/// </summary>
		public void EndCommit()
		{
			if (_Project.CMakeSettings.ProjectModeSettings.DeploymentDirectory != DeploymentDirectory || _Project.CMakeSettings.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts != SetLDLibraryPathFromDependentArtifacts)
			{
				_Project.CMakeSettings.ProjectModeSettings.DeploymentDirectory = DeploymentDirectory;
				_Project.CMakeSettings.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts = SetLDLibraryPathFromDependentArtifacts;
				_Project.RequestConfigurationFileUpdate();
			}
		}
	}

	private partial class ProjectContextOutputHandler : IProjectContextOutputHandler
	{
		readonly CMakeProject _Project;

		public ProjectContextOutputHandler(CMakeProject project)
		{
			_Project = project;
		}

		/// <summary>
		/// Forwards build-context output to the pane and leaves every line marked as unhandled.
		/// </summary>
		public void HandleProjectContextOutputLine(string line, out bool handled)
		{
			_Project._StatusReporter?.Write(line);
			handled = false;
		}

		public EventWaitHandle TryGetAbortEvent()
		{
			return null;
		}
	}

	/// <summary>
	/// One header search source: the directories to scan, whether to recurse, the matcher that
	/// turns found paths into nodes, and the Found list that DiscoverExtraHeaderFiles fills.
	/// </summary>
	private abstract class HeaderDiscoveryBase
	{
		public readonly List<ChildItemNode> Found;
		public readonly PathMatcher Matcher;
		public readonly string[] Directories;
		public readonly bool Recursive;

		protected HeaderDiscoveryBase(PathMatcher matcher, string[] directories, bool recursive)
		{
			Found = new List<ChildItemNode>();
			Matcher = matcher;
			Directories = directories;
			Recursive = recursive;
		}

		public abstract bool IsMatch(string path);
	}

	private class SubdirectoryHeaderDiscovery : HeaderDiscoveryBase
	{
		readonly HashSet<string> _Extensions;

		public SubdirectoryHeaderDiscovery(PathMatcher matcher, string[] directories, bool recursive, string[] extensions) : base(matcher, directories, recursive)
		{
			_Extensions = extensions.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Matches by extension, ignoring case. Path.GetExtension includes the leading dot, so
		/// entries must look like '.h'.
		/// </summary>
		public override bool IsMatch(string path)
		{
			return _Extensions.Contains(System.IO.Path.GetExtension(path));
		}
	}

	private partial class ResourceHeaderDiscovery : HeaderDiscoveryBase
	{
		/// <summary>
		/// An empty pattern list matches every file; otherwise the file name must match at least
		/// one of the regexes.
		/// </summary>
		public override bool IsMatch(string path)
		{
			if (_Patterns.Count == 0)
				return true;
			string fileName = PathHelper.GetFileName(path);
			foreach (Regex pattern in _Patterns)
			{
				if (pattern.IsMatch(fileName))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Packages the found nodes with the directory and target for the target's
		/// ResourceDirectories.
		/// </summary>
		public FallbackHandler CreateReference()
		{
			return new FallbackHandler { b = Found.ToArray(), a = _Directory, c = _Target };
		}
	}

	protected class CMakeProjectException : Exception
	{
		public CMakeProjectException(string message) : base(message)
		{
		}
	}

	private partial class CodeModelSourceProvider : CodeModelBuilderBase
	{
		/// <summary>
		/// Supplies IntelliSense with files and compiler flags from one code-model snapshot. With a
		/// valid primary host, it opens host info for IsToolchainPath; a failure there is ignored
		/// and leaves the info unset.
		/// </summary>
		public CodeModelSourceProvider(CMakeProject project, CMakeCodeModel codeModel, ProjectContext4 context)
		{
			_Project = project;
			_CodeModel = codeModel;
			_Context = context;
			if (context?.HasValidPrimaryHost == true)
			{
				try
				{
					string hostName;
					if (RemoteHostSettings.ExtractHostName(context.DefaultRemoteHost, out hostName))
						_HostInfo = BuildHelpers.Open(context.DefaultRemoteHost, true);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Adds every source of every target, keyed by display path, with its state from states
		/// (false when missing), then applies the analyzer's pending changes. Targets without file
		/// groups are skipped, including their pending changes. Sources whose paths fail to resolve
		/// are skipped too.
		/// </summary>
		public void CollectSourceFiles(SourceFileCollection files, Dictionary<string, bool> states)
		{
			foreach (var target in (_CodeModel?.AllTargets).EnsureNotNull())
			{
				if (target.fileGroups != null)
				{
					foreach (var group in target.fileGroups)
					{
						if (group.sources != null)
						{
							foreach (var source in group.sources)
							{
								try
								{
									string path = _Project.GetFilePath(target.sourceDirectory + "/" + source).DisplayPath;
									bool value;
									((Dictionary<string, bool>)files)[path] = states.TryGetValue(PathHelper.NormalizeForDictionaryKey(path), out value) && value;
								}
								catch
								{
								}
							}
						}
					}
					AddGeneratedSources(files, target, states);
				}
			}
		}

		/// <summary>
		/// Applies pending changes for all targets, unless the analyzer is refreshing.
		/// </summary>
		public void CollectGeneratedSources(SourceFileCollection files, Dictionary<string, bool> states)
		{
			if (!_Project._CodeModelAnalyzer.IsRefreshing)
			{
				foreach (var target in (_CodeModel?.AllTargets).EnsureNotNull())
					AddGeneratedSources(files, target, states);
			}
		}

		/// <summary>
		/// Adds the sources the analyzer has pending, removes renamed sources and adds their new
		/// paths. Without states, new files default to true; with states, a missing key gives
		/// false.
		/// </summary>
		private void AddGeneratedSources(SourceFileCollection files, CMakeCodeModel.Target target, Dictionary<string, bool> states)
		{
			CMakeSubsystemBase.ChangeSet changes = _Project._CodeModelAnalyzer.GetPendingChanges(target);
			if (changes == null)
				return;
			foreach (var source in changes.AddedSources)
			{
				string path = _Project.GetFilePath(target.sourceDirectory + "/" + source).DisplayPath;
				((Dictionary<string, bool>)files)[path] = states != null ? states.GetOrDefault(PathHelper.NormalizeForDictionaryKey(path)) : true;
			}
			foreach (var renamed in changes.ChangedSources)
			{
				// The old path is always removed; a null NewPath leaves only that removal.
				files.Remove(_Project.GetFilePath(target.sourceDirectory + "/" + renamed.Key).DisplayPath);
				if (renamed.Value.NewPath != null)
				{
					string path = _Project.GetFilePath(target.sourceDirectory + "/" + renamed.Value.NewPath).DisplayPath;
					((Dictionary<string, bool>)files)[path] = states != null ? states.GetOrDefault(PathHelper.NormalizeForDictionaryKey(path)) : true;
				}
			}
		}

		public bool IsToolchainPath(string path)
		{
			return _Context?.IsToolchainPath(path, _HostInfo) ?? false;
		}

		/// <summary>
		/// Creates one flag set per file group. Each set is C++ unless the language is "C", and
		/// carries the group's defines, include paths (system ones marked as such), --sysroot when
		/// set, and the group's compile flags. Each source's display path is then mapped to its
		/// set, case-insensitively.
		/// </summary>
		public CodeModelBuildResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> states, IntelliSenseSetupProgressObject progress, JalsaVioProfile profile)
		{
			var flagSets = new List<ProjectCompilerFlags>();
			var flagsByFile = new Dictionary<string, ProjectCompilerFlags>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var target in (_CodeModel?.AllTargets).EnsureNotNull())
			{
				if (target.fileGroups != null)
				{
					foreach (var group in target.fileGroups)
					{
						if (group.sources != null)
						{
							var flags = new ProjectCompilerFlags(filters) { IsCxx = group.language != "C" };
							flagSets.Add(flags);
							foreach (var define in group.defines.EnsureNotNull())
								flags.GetPrimaryFlags().Macros.Add(PreprocessorMacro.FromAEqualsBForm(define, true));
							foreach (var include in group.includePath.EnsureNotNull())
								flags.GetPrimaryFlags().Entries.Add(new CflagsParser.CflagsEntry { Path = PathHelper.NormalizePath(include.path), Kind = include.isSystem ? CflagsParser.ArgumentKind.SystemInclude : CflagsParser.ArgumentKind.IncludeDirectory });
							if (!target.sysroot.IsNullOrEmpty())
								flags.GetPrimaryFlags().OtherFlags.Add("--sysroot=" + target.sysroot);
							flags.AddArguments(SizeFormatter.SplitCommandLine(group.compileFlags), false);
							foreach (var source in group.sources)
							{
								try
								{
									string path = _Project.GetFilePath(target.sourceDirectory + "/" + source).DisplayPath;
									flagsByFile[path] = flags;
									bool value = false;
									// value stays false when states is null or lacks the key, so
									// such files are stored as false.
									if (files != null)
										((Dictionary<string, bool>)files)[path] = (states?.TryGetValue(PathHelper.NormalizeForDictionaryKey(path), out value) ?? false) & value;
								}
								catch
								{
								}
							}
						}
					}
				}
			}
			// Pending changes are applied on the UI thread after this result has been built.
			if (files != null)
				HostHelpers.TryBeginInvoke(() => CollectGeneratedSources(files, states), false);
			// The reattach mode is chosen by the status flag _Status.b.
			return new CodeModelBuildResult { FilesByPath = flagsByFile, Files = flagSets, IsComplete = true, Toolchain = _Context?.Toolchain2, ReattachingMode = _Project._Status.IsFinal ? ExistingFileReattachingMode.Always : ExistingFileReattachingMode.None };
		}
	}

	/// <summary>
	/// Source provider for the extra files listed in the settings. Entries are resolved against the
	/// project directory.
	/// </summary>
	public class ExtraSettingsFileSource : BuildTarget
	{
		readonly PathMatcher _Matcher;
		public readonly List<string> Entries;

		public ExtraSettingsFileSource(string projectDir, IEnumerable<string> entries)
		{
			_Matcher = new PathMatcher(projectDir, ItemSortOrder.c);
			Entries = entries?.ToList() ?? new List<string>();
		}

		public string UniqueID => "<settings file list>";

		/// <summary>Resolves the entries (relative to the project directory) to full paths.</summary>
		public PathMatcher Matcher => _Matcher;

		/// <summary>
		/// Each entry becomes a tree item resolved through the matcher, with Order 15.
		/// </summary>
		public List<ProjectTreeItem> GetFileNodes(ProjectTreeNode rootNode)
		{
			return Entries.EnsureNotNull().Select(e => new ProjectTreeItem(_Matcher.b(e), rootNode as IItemExpandable) { Order = 15 }).ToList();
		}
	}
}
