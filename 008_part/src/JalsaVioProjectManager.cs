/*
 * Tracks the C/C++ projects loaded in the Visual Studio solution, keeps one ProjectWrapper per
 * project file path in _projects, and hands out each project's ProjectBackEnd to callers that ask
 * about a file or project. Project and solution open or close events reach
 * BeforeOpenOrCloseProject and WrapExistingProject, which drop and dispose any existing wrapper
 * for the path and build a new one from either CreateWrapperForProject or a compatible host's
 * project object. MonitorProjects polls every wrapper once a second. Wrappers whose refresh left a
 * PendingRequest are re-wrapped by a background job queued in SetProjectsFromMostRecentToFirst.
 * Reads and writes of _projects happen under a lock on that dictionary, and removed wrappers are
 * disposed after the lock is released.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;

using MeldeTia.CompilationFlags;
using GalleRio;
using GalleRio.CppEngine;
using CppLanguageService;

/// <summary>
/// Only OnActiveProjectCfgChange does work among the IVsUpdateSolutionEvents members.
/// IMultiProjectInformationProvider is served by the lookup, snapshot and settings methods further
/// down.
/// </summary>
internal class JalsaVioProjectManager : IDisposable, IVsUpdateSolutionEvents, IMultiProjectInformationProvider
{
	readonly IProjectArgumentExtractor _projectArgsExtractor;
	readonly DTE _dte;
	readonly ProjectLocator _projectSupport;
	readonly CppCodeDBFactory _codeDBFactory;
	readonly OutputWindowLogger _logger;
	readonly CppLanguageServiceObject _languageService;
	readonly IVsSolution _solution;
	readonly IVsSolutionBuildManager _projectManager;
	readonly EnvDTE.ProjectItemsEvents _projectItemEvents;
	/// <summary>
	/// Gates LoadExistingProjects and OnActiveProjectCfgChange. When false, both return without
	/// touching any project.
	/// </summary>
	readonly bool _useAutomationToIterateOverProjects;
	/// <summary>
	/// Dispose sets this event, which ends the polling loop in MonitorProjects.
	/// </summary>
	readonly ManualResetEvent _threadEvent;
	readonly Thread _executionThread;
	public const string ConfigFolderExtension = ".visualgdb";
	/// <summary>
	/// Cookie for the update-solution event subscription. Zero means nothing is advised, and
	/// Dispose resets it to zero after unadvising.
	/// </summary>
	uint _solutionEvents;

	/// <summary>
	/// Keyed by project file path as reported by the hierarchy. WrapExistingProject removes any
	/// earlier entry for a path before storing a new one, so each path holds at most one wrapper.
	/// </summary>
	readonly Dictionary<string, ProjectWrapper> _projects = new Dictionary<string, ProjectWrapper>();

	/// <summary>
	/// Path of the project most recently picked by a lookup. GetDefaultBackEnd falls back to it
	/// when more than one project is loaded.
	/// </summary>
	string _mostRecentProject;

	/// <summary>
	/// Used as a set of hierarchies whose active configuration could not be found yet; every value
	/// stored is true. OnAfterOpenSolution retries them, and a close request or a solution close
	/// drops them.
	/// </summary>
	Dictionary<IVsHierarchy, bool> _pendingProjects = new Dictionary<IVsHierarchy, bool>();

	bool _hasProjectsValue;

	/// <summary>
	/// Set only by SetRequestedPath. FindBackEndForPath uses it as the last-resort key when no
	/// project lists the file.
	/// </summary>
	string _mostRecentProjectName;

	/// <summary>
	/// Cache behind SolutionFile. Null makes the getter query the solution again.
	/// </summary>
	string _solutionName;

	/// <summary>
	/// Write-only flag. The language service is told only on a real transition: setting true twice
	/// in a row produces one OnHasProjectsChanged call.
	/// </summary>
	bool _hasProjects
	{
		set
		{
			if (_hasProjectsValue == value)
				return;
			_languageService.OnHasProjectsChanged(value, SolutionFile);
			_hasProjectsValue = value;
		}
	}

	/// <summary>
	/// Type GUID compared against each hierarchy's VSHPROPID_TypeGuid to pick the automation-based
	/// wrapping path.
	/// </summary>
	static readonly Guid _managedProject = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	/// <summary>
	/// Wraps projects that were already loaded before the event subscription existed, treating each
	/// one as if it had just been opened.
	/// </summary>
	public void LoadExistingProjects()
	{
		if (!_useAutomationToIterateOverProjects)
			return;

		IVsSolution solution = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)_dte).GetService(typeof(SVsSolution)) as IVsSolution;
		Guid projs = _managedProject;
		IEnumHierarchies enumerator;
		// A failed enumeration or a null enumerator ends the method quietly with nothing wrapped.
		if (ErrorHandler.Failed(solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref projs, out enumerator)) || enumerator == null)
			return;

		IVsHierarchy[] projectHierarchies = new IVsHierarchy[1];
		uint pceltFetched;

		// Fetches one hierarchy at a time. The loop stops on a failed HRESULT, on zero items
		// fetched, or on a null entry.
		while (ErrorHandler.Succeeded(enumerator.Next(1, projectHierarchies, out pceltFetched)) && pceltFetched == 1 && projectHierarchies[0] != null)
		{
			OnAfterOpenProject(projectHierarchies[0], false);
		}
	}

	/// <summary>
	/// Polls once per 1000 ms until _threadEvent is signaled. Each tick copies the wrappers under
	/// the lock so that Refresh, which may rebuild profiles, runs without holding it.
	/// </summary>
	void MonitorProjects()
	{
		while (!_threadEvent.WaitOne(1000, false))
		{
			try
			{
				List<ProjectWrapper> projects;
				lock (_projects)
					projects = _projects.Values.ToList();

				foreach (var proj in projects)
					proj.Refresh();

				// PendingReattach captures each wrapper's PendingRequest at this moment. Only
				// wrappers whose Refresh left a request behind are passed on for reattachment.
				var updatedProjects = projects.Select(p => new PendingReattach(p)).Where(p => p.Reattach != null).ToList();
				if (updatedProjects.Count > 0)
					SetProjectsFromMostRecentToFirst(updatedProjects);
			}
			catch (Exception ex)
			{
				// Any exception is logged, and the loop keeps polling on the next tick.
				_logger.WarningFormat(ex, "while trying to update compiler flags for a project");
			}
		}
	}

	/// <summary>
	/// Handles a rename of a project item. Only physical-file items are considered, comparing the
	/// brace-stripped Kind case-insensitively against the physical file GUID.
	/// </summary>
	void OnFileItemsRenamed(ProjectItem ProjectItem, string OldName)
	{
		try
		{
			if (StringComparer.InvariantCultureIgnoreCase.Compare(ProjectItem.Kind.Trim('{', '}'), VSConstants.GUID_ItemType_PhysicalFile.ToString()) != 0)
				return;
			ProjectWrapper w;
			lock(_projects)
				_projects.TryGetValue(ProjectItem.ContainingProject.FullName, out w);
			if(w != null)
			{
				string newName = ProjectItem.get_FileNames(0);
				// The old path is rebuilt from the new file's directory plus OldName. For example,
				// new "C:\p\b.cpp" with OldName "a.cpp" gives old path "C:\p\a.cpp".
				w.OnFileRenamed(Path.Combine(Path.GetDirectoryName(newName), OldName), newName);
			}
			// Raises ProjectListChanged even when no wrapper owns the renamed file.
			SetProjectsFromMostRecentToFirst();
		}
		catch(Exception ex)
		{
			_logger.WarningFormat(ex, "while handling ItemRenamed event");
		}
	}

	/// <summary>
	/// Builds a wrapper for a .vcproj or .vcxproj project in its active configuration. It returns
	/// null for other extensions, for an unknown configuration, or when no active configuration
	/// exists yet; that last case is also queued in _pendingProjects. A non-Project automation
	/// object throws. When a profile is available it creates a back end, and otherwise it returns a
	/// wrapper without one.
	/// </summary>
	ProjectWrapper CreateWrapperForProject(IVsHierarchy hierarchy, string szFileName)
	{
		Project proj;
		string configName;

		string ext = Path.GetExtension(szFileName).ToLower();
		if (ext != ".vcproj" && ext != ".vcxproj")
			return null;

		IVsProjectCfg[] configs = new IVsProjectCfg[1];
		// The active configuration may not be available yet while a solution loads. The hierarchy
		// is parked for OnAfterOpenSolution to retry.
		if (ErrorHandler.Failed(_projectManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, configs)) || configs[0] == null)
		{
			lock (_pendingProjects)
				_pendingProjects[hierarchy] = true;

			return null;
		}

		if (ErrorHandler.Failed(configs[0].get_CanonicalName(out configName)) || string.IsNullOrEmpty(configName))
			return null;

		object obj = null;
		hierarchy.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ExtObject, out obj);

		proj = obj as Project;
		if (proj == null)
			throw new Exception("Automation object for " + szFileName + " is of an unexpected type");

		var vcproj = _projectSupport.FindVCProjectByName(_dte.Solution, proj);
		// The VC configuration is matched on its name including the platform, which must equal the
		// canonical name of the active configuration.
		var cfg = vcproj.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == configName);
		if (cfg == null)
			return null;

		var allSources = new SourceFileCollection();
		foreach (IProjectFile pf in vcproj.AllFileObjects)
		{
			string f = pf.FullPath;
			var ext2 = Path.GetExtension(f);
			if (!_languageService.IsSupportedFileExtension(ext2))
				continue;
			// A file maps to true only when it has a source extension and is not excluded from
			// build in this configuration. Supported files without a source extension are stored
			// as false.
			allSources[f] = (!pf.IsExcludedFromBuild(configName) && _languageService.IsSourceFileExtension(ext2));
		}

		_logger.DebugFormat("{0}: found {1} source files", szFileName, allSources.Count);
		var codeDB = new ProjectHandle(_projectSupport, _solution, proj);
		var jalsaVioProfile = _projectArgsExtractor.BuildProfileForSupportedCppProject(proj, cfg.NameIncludingPlatform, _languageService);
		if (jalsaVioProfile != null)
		{
			try
			{
				// Both macros are expanded in one call, joined by '|', and split apart again. A
				// non-empty full directory wins. Otherwise an empty base selects a folder under
				// the solution directory, and a non-empty base selects a folder under that base.
				var codeDBNameParts = (cfg.ExpandMacros("$(DravidorCodeDBDirectoryBase)|$(DravidorCodeDBDirectory)") ?? "").Split('|');
				string baseDir = codeDBNameParts.TryGet(0);
				string fullCodeDBDirName = codeDBNameParts.TryGet(1);
				string codeDBDir;
				if(!string.IsNullOrEmpty(fullCodeDBDirName))
				{
					if (!Path.IsPathRooted(fullCodeDBDirName))
						fullCodeDBDirName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(szFileName), fullCodeDBDirName));
					codeDBDir = fullCodeDBDirName;
				}
				else if (string.IsNullOrEmpty(baseDir))
					codeDBDir = string.Format(Path.GetDirectoryName(_dte.Solution.FullName).TrimEnd('\\') + "\\.visualgdb\\" + _languageService.Settings.Indexing.Other.CodeDBFolderName + "\\" + vcproj.Name + "-" + cfg.NameIncludingPlatform.Replace('|', '-'));
				else
				{
					if (!Path.IsPathRooted(baseDir))
						baseDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(szFileName), baseDir));
					codeDBDir = string.Format(@"{0}\{1}\{2}", baseDir.TrimEnd('\\'), _languageService.Settings.Indexing.Other.CodeDBFolderName, vcproj.Name);
				}

				// If the factory returns null or throws, control falls through to the wrapper
				// without a back end below.
				var indexingProc = _codeDBFactory.Create(codeDBDir, szFileName, allSources, jalsaVioProfile, null, null);
				if(indexingProc != null)
					return new HierarchyProjectWrapper(this, hierarchy, codeDB, cfg, indexingProc, allSources, jalsaVioProfile);
			}
			catch(Exception ex)
			{
				_logger.WarningFormat(ex, "while trying to create a project back-end for " + szFileName);
			}
		}
		else
			_logger.Info("Clang IntelliSense not enabled for " + szFileName);

		// This wrapper still lists the project's files, so file lookups match it, but its BackEnd
		// and Profile are null.
		return new HierarchyProjectWrapper(this, hierarchy, codeDB, cfg, null, allSources, null);
	}

	/// <summary>
	/// Returns true only when a new wrapper was stored. oldFiles and reattachReason come from
	/// ActiveProjectRecheckRequired during a reattach and are null on a plain open.
	/// </summary>
	private bool WrapExistingProject(IVsHierarchy hierarchy, List<string> oldFiles = null, ReattachRequest reattachReason = null)
	{
		Guid guidTypeGuid;

		try
		{
			hierarchy.GetGuidProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guidTypeGuid);

			// Hierarchies that match neither the managed type GUID nor the compatible-host
			// interface are ignored.
			if (guidTypeGuid != _managedProject && !(hierarchy is IClangJalsaVioCompatibleProjectHost))
				return false;

			ProjectWrapper wrapper = null;
			string szFileName;
			ErrorHandler.ThrowOnFailure((hierarchy as IVsProject).GetMkDocument((uint)VSConstants.VSITEMID.Root, out szFileName));

			ProjectWrapper oldWrapper = null;
			bool stillHasProjects;
			lock (_projects)
			{
				_projects.TryGetValue(szFileName, out oldWrapper);
				_projects.Remove(szFileName);
				// Computed after the old entry is removed. If re-wrapping this project fails and
				// it was the only one, _hasProjects drops to false.
				stillHasProjects = _projects.Count > 0;
			}
			if (oldWrapper != null)
				oldWrapper.Dispose();

			string reasonStr = "";
			if (reattachReason != null)
				reasonStr = " (reattach reason: " + reattachReason.Reason + ")";
			using (_logger.Indent("Wrapping " + szFileName + reasonStr))
			{
				if (guidTypeGuid == _managedProject)
					wrapper = CreateWrapperForProject(hierarchy, szFileName);
				else
					if (hierarchy is IClangJalsaVioCompatibleProjectHost compatibleHost)
				{
					var compatibleProject = compatibleHost.Project;
					if (compatibleProject != null)
					{
						compatibleProject.Initialize(_languageService.GetCFLAGSFilters(), _languageService.SupportedFileExtensions);
						// A reattach request's profile and file list take precedence over freshly
						// built ones. This lets a reattach reuse what the wrapper's refresh
						// already computed.
						var profile = reattachReason?.Profile??compatibleProject.BuildInitialJalsaVioProfile();
						var files = reattachReason?.Files ?? compatibleProject.GetAllSourceFiles();
						ProjectBackEnd backEnd = null;

						if (profile != null)
						{
							string solutionPath = _dte.Solution.FullName;
							// With no saved solution the name is empty, so the project file's
							// directory is used as the base for the database location instead.
							if (solutionPath == "")
								solutionPath = szFileName;
							string dbDir = compatibleProject.GetCodeDatabaseDirectory(Path.GetDirectoryName(solutionPath), _languageService.Settings.Indexing.Other.CodeDBFolderName);
							backEnd = _codeDBFactory.Create(dbDir, szFileName, files, profile, compatibleProject.RemoteFSAccessor as LanguageServiceAndCodeModelModule, compatibleProject);
						}

						// The wrapper is created even when profile is null; in that case it has no
						// back end.
						wrapper = new ClangProjectWrapper(this, hierarchy, compatibleProject, szFileName, backEnd, files, profile);
					}
				}
			}

			if (wrapper == null)
			{
				this._hasProjects = stillHasProjects;
				return false;
			}

			lock (_projects)
				_projects[szFileName] = wrapper;

			_hasProjects = true;
			// Gives the new back end the file list of the wrapper it replaced, which is null on a
			// first open.
			wrapper.BackEnd?.NotifyFileListChanged(oldFiles);
			// Forced requests make the language service re-evaluate which project owns each open
			// file.
			if (reattachReason != null && reattachReason.IsForced)
				_languageService.RecheckProjectsForOpenFiles(true);
			return true;
		}
		catch(Exception ex)
		{
			_logger.WarningFormat(ex, "while trying to extract project compiler arguments");
			return false;
		}
	}

	/// <summary>
	/// Resolves the back end for a file. Wrappers whose file list contains the path are collected,
	/// along with their keys in additionalEngines. A name containing "://" is also offered to back
	/// ends that claim remote absolute paths. Any match updates _mostRecentProject.
	/// </summary>
	public ProjectBackEnd FindBackEndForPath(string WorkspaceSymbolCacheFileName, List<KeyValuePair<string, ProjectBackEnd>> additionalEngines = null)
	{
		lock (_projects)
		{
			List<ProjectWrapper> matchingProjects = new List<ProjectWrapper>();
			bool isAbsoluteFile = WorkspaceSymbolCacheFileName.Contains("://");

			ProjectWrapper remoteProject = null;

			foreach (var p in _projects)
				if (p.Value.ContainsFile(WorkspaceSymbolCacheFileName))
				{
					matchingProjects.Add(p.Value);
					additionalEngines?.Add(new KeyValuePair<string, ProjectBackEnd>(p.Key, p.Value.BackEnd));
				}
				else if(isAbsoluteFile)
				{
					if (p.Value.BackEnd?.OwnsRemoteAbsolutePath(WorkspaceSymbolCacheFileName) == true)
						remoteProject = p.Value;
				}

			// A back end that owns the remote path is used only when no project lists the file
			// directly.
			if (matchingProjects.Count == 0 && isAbsoluteFile && remoteProject != null)
				return remoteProject.BackEnd;

			if (matchingProjects.Count == 1)
			{
				_mostRecentProject = matchingProjects[0].FullPath;
				return matchingProjects[0].BackEnd;
			}

			if (matchingProjects.Count > 0)
			{
				// When several projects match, these keep the last matching wrapper with a back
				// end and the last one without.
				ProjectWrapper nativeProject = null, otherProject = null;
				foreach(var p in matchingProjects)
				{
					if (p.BackEnd != null)
						nativeProject = p;
					else
						otherProject = p;
				}

				ProjectWrapper selectedProject;
				// Example: A has a back end and B does not. PreferCppEngine selects A, and any
				// other mode selects B.
				if (nativeProject != null && otherProject != null)
				{
					if (_languageService.Settings.Other.MultipleMatchMode == CppLanguageServiceSettings.MultipleMatchMode.PreferCppEngine)
						selectedProject = nativeProject;
					else
						selectedProject = otherProject;
				}
				else
					selectedProject = nativeProject ?? otherProject;

				_mostRecentProject = selectedProject.FullPath;
				return selectedProject.BackEnd;
			}

			// This fallback reads the path stored by SetRequestedPath and leaves
			// _mostRecentProject unchanged.
			if (_mostRecentProjectName != null && _projects.TryGetValue(_mostRecentProjectName, out var wrapper))
				return wrapper.BackEnd;

			return null;
		}
	}

	public event EventHandler SolutionClosed;

	/// <summary>
	/// Handlers of SolutionClosed run before the cached name is cleared, so SolutionFile still
	/// returns the closing solution's name to them.
	/// </summary>
	private void OnAfterCloseSolution()
	{
		clearAllProjects();
		lock (_pendingProjects)
		{
			if (_pendingProjects.Count > 0)
				_logger.Warning("Found {0} pending projects while closing solution", _pendingProjects.Count);
			_pendingProjects.Clear();
		}
		SolutionClosed?.Invoke(this, EventArgs.Empty);
		SolutionFile = null;
	}

	/// <summary>
	/// The dictionary is emptied under the lock, and the wrappers are disposed afterwards. This
	/// also disposes their back ends and unhooks their events.
	/// </summary>
	private void clearAllProjects()
	{
		List<ProjectWrapper> projectsToDispose;
		lock (_projects)
		{
			projectsToDispose = _projects.Values.ToList();
			_projects.Clear();
		}

		foreach(var p in projectsToDispose)
			p.Dispose();

		_hasProjects = false;
		SetProjectsFromMostRecentToFirst();
	}

	/// <summary>
	/// fAdded is not used. Opening and adding are handled the same way.
	/// </summary>
	private void OnAfterOpenProject(IVsHierarchy pHierarchy, bool fAdded)
	{
		WrapExistingProject(pHierarchy, null, null);
		SetProjectsFromMostRecentToFirst();
	}

	/// <summary>
	/// Retries the hierarchies that lacked an active configuration during load, then caches the
	/// solution file name.
	/// </summary>
	private void OnAfterOpenSolution()
	{
		List<IVsHierarchy> pendingProjects = new List<IVsHierarchy>();
		lock (_pendingProjects)
		{
			pendingProjects.AddRange(_pendingProjects.Keys);
			_pendingProjects.Clear();
		}

		if (pendingProjects.Count > 0)
		foreach (IVsHierarchy pHierarchy in pendingProjects)
			OnAfterOpenProject(pHierarchy, false);

		string solutionFile, userOptsFile, solutionDir;
		_solution.GetSolutionInfo(out solutionDir, out solutionFile, out userOptsFile);
		SolutionFile = solutionFile;
	}

	private void OnBeforeCloseProject(IVsHierarchy pHierarchy, bool fRemoved)
	{
		BeforeOpenOrCloseProject(pHierarchy, null, false);
	}

	/// <summary>
	/// Removes and disposes the wrapper for a hierarchy and returns its back end's file list for a
	/// following WrapExistingProject. When closing is true, as in a reattach, _hasProjects is left
	/// alone so it does not briefly turn false.
	/// </summary>
	List<string> BeforeOpenOrCloseProject(IVsHierarchy pHierarchy, ReattachRequest reattachReason, bool closing = false)
	{
		lock (_pendingProjects)
		{
			if (_pendingProjects.Remove(pHierarchy))
				_logger.Warning("A project closed while still pending active configuration determination");
		}

		List<string> oldFiles = null;
		Guid type;
		pHierarchy.GetGuidProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_TypeGuid, out type);

		string projPath = null;
		// For the managed type, the key comes from the automation Project's FullName. For
		// compatible hosts it comes from the root GetMkDocument.
		if (type == _managedProject)
		{
			object obj = null;
			pHierarchy.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ExtObject, out obj);
			Project proj = obj as Project;
			if (proj != null)
				projPath = proj.FullName;
			else
				_logger.Warning("Unsupported project object in OnBeforeCloseProject");
		}
		else
			if (pHierarchy is IClangJalsaVioCompatibleProjectHost)
		{
			if (pHierarchy is IVsProject project)
				if (ErrorHandler.Failed(project.GetMkDocument((uint)VSConstants.VSITEMID.Root, out projPath)))
					_logger.Warning("Failed to extract project name from custom project object in OnBeforeCloseProject");
		}

		if (projPath != null)
		{
			ProjectWrapper oldWrapper = null;
			bool stillUsingParticularProjectSystem;
			lock (_projects)
			{
				_projects.TryGetValue(projPath, out oldWrapper);
				_projects.Remove(projPath);
				stillUsingParticularProjectSystem = _projects.Count > 0;
			}
			if (!closing)
				this._hasProjects = stillUsingParticularProjectSystem;

			if (oldWrapper != null)
			{
				oldFiles = oldWrapper.BackEnd?.GetAllFiles();
				// If the old back end reports that the engine is not applicable, the reattach is
				// forced so open files get rechecked.
				if (oldWrapper.BackEnd?.IsCppEngineApplicable == false && reattachReason != null)
					reattachReason.IsForced = true;
				oldWrapper.Dispose();
			}
		}
		SetProjectsFromMostRecentToFirst();
		return oldFiles;
	}

	/// <summary>
	/// Stops the monitor first: it signals the event, waits up to 1000 ms, and aborts the thread if
	/// it has not exited, ignoring errors from Abort. Then it unadvises the solution events and
	/// disposes every wrapper.
	/// </summary>
	public void Dispose()
	{
		_threadEvent.Set();
		if(!_executionThread.Join(1000))
		{
			try
			{
				_executionThread.Abort();
			}
			catch { }
		}

		var dteProvider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)_dte);
		if (_solutionEvents != 0)
		{
			_projectManager.UnadviseUpdateSolutionEvents(_solutionEvents);
			_solutionEvents = 0;
		}

		clearAllProjects();
	}

	internal void RequestReattach(IVsHierarchy hieararchy)
	{
		ActiveProjectRecheckRequired(hieararchy, null);
	}

	/// <summary>
	/// Removes the current wrapper, re-wraps the hierarchy with the old file list, and raises
	/// ProjectListChanged. reattachReason is null when the request comes through RequestReattach.
	/// </summary>
	void ActiveProjectRecheckRequired(IVsHierarchy hieararchy, ReattachRequest reattachReason)
	{
		var oldFiles = BeforeOpenOrCloseProject(hieararchy, reattachReason, true);
		WrapExistingProject(hieararchy, oldFiles, reattachReason);
		ProjectListChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// An unknown path is ignored. The reattach runs after the lookup lock is released.
	/// </summary>
	public void ReattachByPath(string proj)
	{
		ProjectWrapper p;
		lock(_projects)
		{
			if (!_projects.TryGetValue(proj, out p))
				return;
		}
		RequestReattach(p.Hierarchy);
	}

	private void ReattachWrapper(ProjectWrapper wrapper)
	{
		IVsHierarchy hierarchy = wrapper.Hierarchy;
		RequestReattach(hierarchy);
	}

	public event EventHandler ProjectListChanged;

	/// <summary>
	/// True when any wrapper's profile has the KernelRelease special type. Wrappers without a
	/// profile are skipped.
	/// </summary>
	public bool HasKernelReleaseProjects
	{
		get
		{
			lock (_projects)
			{
				foreach (var p in _projects)
				{
					if (p.Value.Profile?.Type == JalsaVioProfile.SpecialProjectType.KernelRelease)
						return true;
				}
				return false;
			}
		}
	}

	public string SolutionFile
	{
		get
		{
			// Queried lazily. A failing call is swallowed and leaves the cache null, so the next
			// read tries again.
			if (_solutionName == null && _solution != null)
			{
				try
				{
					string solutionDir, userOptsFile;
					_solution.GetSolutionInfo(out solutionDir, out _solutionName, out userOptsFile);
				}
				catch { }
			}
			return _solutionName;
		}
		private set
		{
			_solutionName = value;
		}
	}

	/// <summary>
	/// Raises ProjectListChanged synchronously. Given wrappers with pending requests, it queues one
	/// background job that reattaches each of them. IsMarkedForReattach stops a wrapper from being
	/// reattached twice when later monitor ticks queue it again before the job runs; the
	/// replacement wrapper starts unmarked.
	/// </summary>
	void SetProjectsFromMostRecentToFirst(List<PendingReattach> updatedProjects = null)
	{
		ProjectListChanged?.Invoke(this, EventArgs.Empty);

		if (updatedProjects != null && updatedProjects.Count > 0)
		{
			ThreadDispatcher.Background.Enqueue(() =>
			{
				foreach (var p in updatedProjects)
				{
					if (!p.Wrapper.IsMarkedForReattach)
					{
						p.Wrapper.IsMarkedForReattach = true;
						var hierarchy = p.Wrapper.Hierarchy;
						ActiveProjectRecheckRequired(hierarchy, p.Reattach);
					}
				}
			});
		}
	}

	public string[] GetProjectPaths()
	{
		lock (_projects)
			return _projects.Keys.ToArray();
	}

	/// <summary>
	/// Only wrappers whose back end is a NativeProjectBackEnd are returned.
	/// </summary>
	public NativeProjectBackEnd[] GetNativeProjects()
	{
		lock (_projects)
			return _projects.Values.Select(p => p.BackEnd as NativeProjectBackEnd).Where(p => p != null).ToArray();
	}

	/// <summary>
	/// Returns null for an unknown project or one without a profile. Per-file overrides are keyed
	/// case-insensitively by full path, with relative entries resolved against the project folder.
	/// Example: "src\a.cpp" in C:\p\x.vcxproj becomes C:\p\src\a.cpp.
	/// </summary>
	internal ProjectSnapshot CreateSnapshot(string project, ObservableEngineStatus status)
	{
		lock (_projects)
		{
			if (!_projects.TryGetValue(project, out var ptr))
				return null;

			var snapshot = new ProjectSnapshot(status, _languageService);
			var profile = ptr.Profile;
			if (profile == null)
				return null;

			string projectDir = Path.GetDirectoryName(ptr.FullPath);
			var argOverrides = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
			if (profile.PerFileConfigurations != null)
			{
				foreach (var cfg in profile.PerFileConfigurations)
				{
					string fullPath;
					if (NativeProjectBackEnd.IsAbsolutePath(cfg.FilePathRelativeToProject))
						fullPath = cfg.FilePathRelativeToProject;
					else
						fullPath = Path.GetFullPath(Path.Combine(projectDir, cfg.FilePathRelativeToProject));
					argOverrides[fullPath] = cfg.CompilerArgumentsOverride?.AllFlags;
				}
			}

			foreach (var file in ptr.SourceFiles)
			{
				var fileSnapshot = new ProjectSnapshot.FileSnapshot { FullPath = file.Key, IncludedInBuild = file.Value };
				fileSnapshot.ArgsOverride = argOverrides.GetOrDefault(fileSnapshot.FullPath);
				snapshot.AllFiles.Add(fileSnapshot);
			}

			snapshot.CFLAGS = profile.DefaultCFLAGS?.Flags;
			snapshot.CXXFLAGS = profile.DefaultCXXFLAGS?.Flags;
			snapshot.ConfigurationAndPlatform = profile.ConfigurationAndPlatform;
			snapshot.FullPath = ptr.FullPath;
			return snapshot;
		}
	}

	/// <summary>
	/// Null marks every project. RequestRecheck only sets a flag; the actual reload happens on the
	/// next MonitorProjects tick through NeedsRecheck.
	/// </summary>
	internal void InvalidateProjects(string project)
	{
		lock (_projects)
		{
			if (project == null)
			{
				foreach (var p in _projects)
					p.Value.RequestRecheck();
				return;
			}

			if (_projects.TryGetValue(project, out var ptr))
				ptr.RequestRecheck();
		}
	}

	internal ProjectBackEnd GetBackEnd(string project, bool makeMostRecent = true)
	{
		return GetProjectWrapper(project, makeMostRecent)?.BackEnd;
	}

	internal IProjectWrapper GetProjectWrapper(string project, bool makeMostRecent = true)
	{
		lock (_projects)
		{
			if (_projects.TryGetValue(project, out var ptr))
			{
				if (makeMostRecent)
					_mostRecentProject = project;
				return ptr;
			}
			return null;
		}
	}

	/// <summary>
	/// With exactly one project, its back end is returned. Otherwise the most recently picked one
	/// is used. GetBackEnd takes the same lock again, which Monitor allows on the same thread.
	/// </summary>
	internal ProjectBackEnd GetDefaultBackEnd()
	{
		lock (_projects)
		{
			if (_projects.Count == 1)
			{
				foreach (var p in _projects)
					return p.Value.BackEnd;
			}

			if (_mostRecentProject != null)
				return GetBackEnd(_mostRecentProject, true);

			return null;
		}
	}

	/// <summary>
	/// The hierarchy argument is ignored, and every wrapper is told. HierarchyProjectWrapper
	/// reattaches only when its active configuration name actually changed, while
	/// ClangProjectWrapper does nothing.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
	{
		if (_useAutomationToIterateOverProjects)
		{
			List<ProjectWrapper> projects = new List<ProjectWrapper>();
			lock(_projects)
				projects.AddRange(_projects.Values);

			foreach(var p in projects)
				p.OnConfigurationChanged();
		}
		return VSConstants.S_OK;
	}

	/// <summary>
	/// This and the other UpdateSolution callbacks return S_OK without acting.
	/// </summary>
	public int UpdateSolution_Begin(ref int pfCancelUpdate)
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_Cancel()
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
	{
		return VSConstants.S_OK;
	}

	public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
	{
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Returns false for a project path that is not loaded.
	/// </summary>
	public bool CanAccessSettings(string Project)
	{
		ProjectWrapper ptr;
		lock (_projects)
		{
			if (!_projects.TryGetValue(Project, out ptr))
				return false;
		}
		return _projectArgsExtractor.CanAccessJalsaVioSettings(ptr.Profile);
	}

	public IProjectSettingsAccessor GetSettingsAccessor(string Project)
	{
		ProjectWrapper ptr;
		lock (_projects)
		{
			if (!_projects.TryGetValue(Project, out ptr) || ptr == null)
				return null;
		}
		return _projectArgsExtractor.AccessJalsaVioSettings(ptr.Profile, ptr.CollectIdeInfo());
	}

	/// <summary>
	/// Stores the fallback key used by FindBackEndForPath when no project lists a file.
	/// </summary>
	public void SetRequestedPath(string OpenedFile)
	{
		_mostRecentProjectName = OpenedFile;
	}

	/// <summary>
	/// If the extractor reports changed settings, the project is reattached, the user is told, and
	/// OperationCanceledException aborts the caller's search.
	/// </summary>
	public void OnMultiFileSearchStarting(string project, GeneralSearchOptions options)
	{
		ProjectWrapper ptr;
		lock (_projects)
		{
			if (!_projects.TryGetValue(project, out ptr) || ptr == null)
				return;
		}

		bool changed = false;
		_projectArgsExtractor.OnMultiFileSearchOperationStarting(ptr.Hierarchy, ptr.Profile, this, options.HasFlag(GeneralSearchOptions.ForceSearchRefresh), ref changed);

		if (changed)
		{
			RequestReattach(ptr.Hierarchy);
			MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Information);
			throw new OperationCanceledException();
		}
	}

	private static bool IsPrimarySearchEngine(ProjectWrapper ptr)
	{
		if (ptr.BackEnd != null)
			return true;
		return ptr is ClangProjectWrapper;
	}

	/// <summary>
	/// True only when at least one project is loaded and every wrapper has a back end or is a
	/// ClangProjectWrapper.
	/// </summary>
	public bool HasUnattachedProjects()
	{
		lock(_projects)
			return _projects.Count > 0 && _projects.Values.FirstOrDefault(p => !IsPrimarySearchEngine(p)) == null;
	}

	public IClangJalsaVioCompatibleProject[] GetClangProjects()
	{
		lock (_projects)
			return _projects.Values.OfType<ClangProjectWrapper>().Select(p => p.clangProject).ToArray();
	}

	/// <summary>
	/// Carries why a wrapper must be rebuilt, plus an optional profile and file list that
	/// WrapExistingProject uses in place of rebuilding them. IsForced makes the rebuild recheck
	/// open files.
	/// </summary>
	class ReattachRequest
	{
		public readonly ReattachReason Reason;
		public bool IsForced;
		public JalsaVioProfile Profile;
		public SourceFileCollection Files;

		public ReattachRequest(ReattachReason reason, JalsaVioProfile profile = null, SourceFileCollection files = null)
		{
			Reason = reason;
			Profile = profile;
			Files = files;
		}
	}

	enum ReattachReason
	{
		TooManyFilesChanged,
		StartedSupportingProject,
		StoppedSupportingProject,
		ConfigurationChanged,
		DefaultCFlagsUpdated,
		ProjectSettingsUpdated,
		ExternalSourcesUpdated,
	}

	public interface IProjectWrapper
	{
		ProjectBackEnd BackEnd { get; }
		bool ContainsFile(string path);
	}

	/// <summary>
	/// Common state for a loaded project. sourceFiles maps a file path to whether it is included in
	/// build and is accessed under a lock on itself. PendingRequest signals the monitor that the
	/// wrapper must be rebuilt rather than updated in place.
	/// </summary>
	abstract class ProjectWrapper : IProjectWrapper, IDisposable
	{
		public readonly IVsHierarchy Hierarchy;
		public readonly string FullPath;
		protected readonly JalsaVioProjectManager owner;
		protected readonly SourceFileCollection sourceFiles;
		public bool IsMarkedForReattach;
		/// <summary>
		/// 0 or 1. RequestRecheck sets it, and NeedsRecheck reads and clears it atomically.
		/// </summary>
		int _recheckRequested;

		public abstract void OnFileRenamed(string oldPath, string newPath);
		public abstract void OnConfigurationChanged();
		public abstract void Refresh();
		internal abstract object CollectIdeInfo();

		public ProjectWrapper(JalsaVioProjectManager owner, SourceFileCollection files, JalsaVioProfile profile, ProjectBackEnd backEnd, IVsHierarchy hierarchy, string fullPath)
		{
			this.owner = owner;
			sourceFiles = files;
			Hierarchy = hierarchy;
			Profile = profile;
			BackEnd = backEnd;
			FullPath = fullPath;
		}

		public bool ContainsFile(string path)
		{
			lock (sourceFiles)
				return sourceFiles.ContainsKey(path);
		}

		public JalsaVioProfile Profile { get; protected set; }

		public IEnumerable<KeyValuePair<string, bool>> SourceFiles => sourceFiles;

		public ProjectBackEnd BackEnd { get; }

		public ReattachRequest PendingRequest { get; protected set; }

		public virtual void Dispose()
		{
			owner._logger.DebugFormat("Removing project wrapper for {0}", FullPath);
			BackEnd?.Dispose();
		}

		/// <summary>
		/// Returns true once after a recheck request, clearing the flag. Otherwise it compares each
		/// dependency's last write time with the profile timestamp. Example: a dependency written
		/// after Profile.Timestamp triggers a recheck. Missing files and I/O errors are skipped.
		/// </summary>
		protected bool NeedsRecheck()
		{
			if (Interlocked.Exchange(ref _recheckRequested, 0) != 0)
			{
				owner._logger.DebugFormat("Rechecking configuration for {0} due to a refresh request", FullPath);
				return true;
			}

			if (Profile == null || Profile.DependenciesRelativeToProject == null)
				return false;

			foreach (string dependency in Profile.DependenciesRelativeToProject)
			{
				try
				{
					string fullPath = Path.Combine(Path.GetDirectoryName(FullPath), dependency);
					if (File.Exists(fullPath) && File.GetLastWriteTime(fullPath) > Profile.Timestamp)
					{
						owner._logger.DebugFormat("Rechecking configuration for {0} due to changed {1}", FullPath, fullPath);
						return true;
					}
				}
				catch { }
			}
			return false;
		}

		/// <summary>
		/// Decides between reattaching and updating in place. A first profile, a removed profile or
		/// a new configuration only sets PendingRequest and returns true, keeping the old Profile.
		/// Flag, setting, external-source and per-file differences are applied or recorded, and
		/// then Profile is replaced. The return value tells whether anything changed.
		/// </summary>
		protected bool ApplyProfile(JalsaVioProfile profile, SourceFileCollection files = null)
		{
			// Without a current profile or back end, a non-null profile starts engine support
			// through a forced reattach, and a null one changes nothing.
			if (Profile == null || BackEnd == null)
			{
				if (profile == null)
					return false;
				owner._logger.DebugFormat("{0} will now use the CppEngine", FullPath);
				PendingRequest = new ReattachRequest(ReattachReason.StartedSupportingProject, profile, files) { IsForced = true };
				return true;
			}

			if (profile == null)
			{
				owner._logger.DebugFormat("{0} will no longer use the CppEngine", FullPath);
				PendingRequest = new ReattachRequest(ReattachReason.StoppedSupportingProject);
				return true;
			}

			bool changed = false;
			if (profile.ConfigurationAndPlatform != Profile.ConfigurationAndPlatform)
			{
				PendingRequest = new ReattachRequest(ReattachReason.ConfigurationChanged, profile, files);
				return true;
			}

			if (!Equals(profile.DefaultCFLAGS, Profile.DefaultCFLAGS) || !Equals(profile.DefaultCXXFLAGS, Profile.DefaultCXXFLAGS))
			{
				BackEnd.UpdateDefaultFlags(profile.DefaultCFLAGS, profile.DefaultCXXFLAGS);
				changed = true;
				PendingRequest = new ReattachRequest(ReattachReason.DefaultCFlagsUpdated, profile, files);
			}

			// UpdateSettings runs on every call, and its result decides whether the settings
			// changed.
			if (BackEnd.UpdateSettings(profile.Settings))
			{
				changed = true;
				PendingRequest = new ReattachRequest(ReattachReason.ProjectSettingsUpdated, profile, files);
			}

			if (!SequenceHelpers.AreEqual<string>(profile.ExternalSourceSetFiles, Profile.ExternalSourceSetFiles, null))
			{
				PendingRequest = new ReattachRequest(ReattachReason.ExternalSourcesUpdated, profile, files);
				changed = true;
			}

			string projectDir = Path.GetDirectoryName(FullPath);
			// Old overrides keyed by relative path, case-insensitively. Each entry matched by the
			// new profile is set to null, so any entry left non-null is an override that
			// disappeared.
			var oldOverrides = new Dictionary<string, CompilerFlagsForJalsaVio>(StringComparer.InvariantCultureIgnoreCase);
			if (Profile.PerFileConfigurations != null)
			{
				foreach (var cfg in Profile.PerFileConfigurations)
					oldOverrides[cfg.FilePathRelativeToProject] = cfg.CompilerArgumentsOverride;
			}

			var changes = new List<KeyValuePair<string, CompilerFlagsForJalsaVio>>();
			if (profile.PerFileConfigurations != null)
			{
				foreach (var cfg in profile.PerFileConfigurations)
				{
					CompilerFlagsForJalsaVio oldFlags;
					if (!oldOverrides.TryGetValue(cfg.FilePathRelativeToProject, out oldFlags) || !Equals(oldFlags, cfg.CompilerArgumentsOverride))
					{
						string fullPath;
						if (NativeProjectBackEnd.IsAbsolutePath(cfg.FilePathRelativeToProject))
							fullPath = cfg.FilePathRelativeToProject;
						else
							fullPath = Path.GetFullPath(Path.Combine(projectDir, cfg.FilePathRelativeToProject));
						// Example: old {a.cpp: F1, b.cpp: F2} and new {a.cpp: F1, c.cpp: F3} add
						// c.cpp with F3 here. b.cpp is sent with null flags below, and a.cpp is
						// not sent.
						changes.Add(new KeyValuePair<string, CompilerFlagsForJalsaVio>(fullPath, cfg.CompilerArgumentsOverride));
						changed = true;
					}
					oldOverrides[cfg.FilePathRelativeToProject] = null;
				}
			}

			foreach (var kv in oldOverrides)
			{
				if (kv.Value != null)
				{
					changed = true;
					changes.Add(new KeyValuePair<string, CompilerFlagsForJalsaVio>(NativeProjectBackEnd.IsAbsolutePath(kv.Key) ? kv.Key : Path.GetFullPath(Path.Combine(projectDir, kv.Key)), null));
				}
			}

			// Per-file updates are pushed only when no reattach is pending, because a reattach
			// replaces this back end.
			if (changes.Count > 0 && PendingRequest == null)
				ThreadDispatcher.Background.Enqueue(() => BackEnd.UpdatePerFileFlags(changes));

			Profile = profile;
			return changed;
		}

		public void RequestRecheck()
		{
			_recheckRequested = 1;
		}
	}

	/// <summary>
	/// Wrapper driven by hierarchy events. It subscribes in the constructor and unsubscribes in
	/// Dispose, and it records the configuration it was built for so it can reattach when the
	/// active one differs.
	/// </summary>
	class HierarchyProjectWrapper : ProjectWrapper, IVsHierarchyEvents
	{
		readonly string _configurationName;
		uint _eventsCookie;
		readonly IVsHierarchy _hierarchy;
		ProjectHandle _projectHandle;

		public HierarchyProjectWrapper(JalsaVioProjectManager owner, IVsHierarchy hierarchy, ProjectHandle projectHandle, IVCConfiguration cfg, ProjectBackEnd backEnd, SourceFileCollection files, JalsaVioProfile profile)
			: base(owner, files, profile, backEnd, hierarchy, projectHandle.ProjectFullName)
		{
			_configurationName = cfg.NameIncludingPlatform;
			_projectHandle = projectHandle;
			hierarchy.AdviseHierarchyEvents(this, out _eventsCookie);
			_hierarchy = hierarchy;
			// When the profile asks for it, MSBuild property changes request a recheck on the next
			// monitor tick.
			if ((Profile?.AttachToMSBuildProperties ?? false) && cfg != null)
				cfg.TryRegisterPropertyChangeHandler(OnMSBuildPropertyChanged);
		}

		public override void Dispose()
		{
			base.Dispose();
			if (_eventsCookie != 0)
			{
				_hierarchy.UnadviseHierarchyEvents(_eventsCookie);
				_eventsCookie = 0;
			}
		}

		internal override object CollectIdeInfo()
		{
			return null;
		}

		/// <summary>
		/// Source status is decided by extension on each side: the old path is dropped if it was a
		/// source file and the new one added if it is. The back end is told about the rename in
		/// every case.
		/// </summary>
		public override void OnFileRenamed(string oldPath, string newPath)
		{
			bool wasSource = owner._languageService.IsSourceFileExtension(Path.GetExtension(oldPath));
			bool isSource = owner._languageService.IsSourceFileExtension(Path.GetExtension(newPath));
			if (wasSource)
				RemoveFile(oldPath);
			if (isSource)
				AddFile(newPath);
			BackEnd?.OnFileRenamed(oldPath, newPath);
		}

		/// <summary>
		/// A path that is already listed only logs a warning, with no back end call or list
		/// notification. New files are marked as included in build.
		/// </summary>
		void AddFile(string file)
		{
			lock (sourceFiles)
			{
				if (sourceFiles.ContainsKey(file))
				{
					owner._logger.Warning("{0} already belongs to {1}", file, FullPath);
					return;
				}
				owner._logger.DebugFormat("{0} added to {1}", file, FullPath);
				sourceFiles[file] = true;
			}
			BackEnd?.AddFile(file, true);
			owner.SetProjectsFromMostRecentToFirst(null);
		}

		void RemoveFile(string file)
		{
			lock (sourceFiles)
			{
				if (!sourceFiles.Remove(file))
				{
					owner._logger.Warning("removed {0} does not belong to {1}", file, FullPath);
					return;
				}
				owner._logger.DebugFormat("{0} removed from to {1}", file, FullPath);
			}
			BackEnd?.RemoveFile(file);
			owner.SetProjectsFromMostRecentToFirst(null);
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Any item invalidation is treated as a possible configuration change.
		/// </summary>
		public int OnInvalidateItems(uint itemidParent)
		{
			OnConfigurationChanged();
			return VSConstants.S_OK;
		}

		public override void OnConfigurationChanged()
		{
			IVsProjectCfg[] configs = new IVsProjectCfg[1];
			string configName;
			// Reattaches only when the active configuration's canonical name is readable,
			// non-empty and differs from the recorded one. Any failure leaves the wrapper as it
			// is.
			if (ErrorHandler.Succeeded(owner._projectManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, _hierarchy, configs)) && configs[0] != null && ErrorHandler.Succeeded(configs[0].get_CanonicalName(out configName)) && !string.IsNullOrEmpty(configName) && configName != _configurationName)
			{
				owner._logger.DebugFormat("{0} configuration changed from {1} to {2}", FullPath, _configurationName, configName);
				owner.ReattachWrapper(this);
			}
		}

		/// <summary>
		/// Returns a canonical name only for physical-file items. A COMException leaves the GUID
		/// empty, so the method returns null.
		/// </summary>
		string GetFileName(uint itemid)
		{
			Guid typeGuid = Guid.Empty;
			int hr = 0;
			try
			{
				hr = _hierarchy.GetGuidProperty(itemid, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
			}
			catch (COMException)
			{
			}

			if (ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != typeGuid)
				return null;

			string name;
			hr = _hierarchy.GetCanonicalName(itemid, out name);
			if (!ErrorHandler.Failed(hr))
				return name;
			return null;
		}

		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			string file = GetFileName(itemidAdded);
			if (file == null || !owner._languageService.IsSourceFileExtension(Path.GetExtension(file)))
				return VSConstants.S_OK;
			AddFile(file);
			return VSConstants.S_OK;
		}

		public int OnItemDeleted(uint itemid)
		{
			string file = GetFileName(itemid);
			if (file == null || !owner._languageService.IsSourceFileExtension(Path.GetExtension(file)))
				return VSConstants.S_OK;
			RemoveFile(file);
			return VSConstants.S_OK;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			if (propid == -2048)
			{
				string file = GetFileName(itemid);
				if (file != null && owner._languageService.IsSourceFileExtension(Path.GetExtension(file)))
				{
					// A file that the VC project cannot find counts as excluded from build.
					bool included = !(_projectHandle.GetVcProject().TryGetFileByName(file)?.IsExcludedFromBuild(_configurationName) ?? true);
					lock (sourceFiles)
					{
						bool wasIncluded;
						// An unknown file is warned about but still recorded with its current
						// state. An unchanged state returns early without any notification.
						if (!sourceFiles.TryGetValue(file, out wasIncluded))
							owner._logger.Warning("OnPropertyChanged(): {0} does not belong to {1}", file, FullPath);
						else if (wasIncluded == included)
							return VSConstants.S_OK;

						sourceFiles[file] = included;
						BackEnd?.SetFileIncluded(file, included);
					}
					owner._logger.DebugFormat("{0} is now {1} in {2}", file, included ? "included in build" : "excluded from build", FullPath);
					owner.SetProjectsFromMostRecentToFirst(null);
				}
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Rebuilds the profile only when NeedsRecheck reports a change, and uses the configuration
		/// recorded at creation. ApplyProfile either updates the back end in place or leaves a
		/// PendingRequest for the monitor to act on.
		/// </summary>
		public override void Refresh()
		{
			if (!NeedsRecheck())
				return;
			var profile = owner._projectArgsExtractor.BuildProfileForSupportedCppProject(Project, _configurationName, owner._languageService);
			ApplyProfile(profile, null);
		}

		public Project Project => _projectHandle.GetDteProject();

		void OnMSBuildPropertyChanged(object sender, EventArgs e)
		{
			RequestRecheck();
		}
	}

	/// <summary>
	/// Wrapper for compatible-host projects, which push configuration changes through
	/// IntelliSenseConfigurationChanged instead of hierarchy events.
	/// </summary>
	class ClangProjectWrapper : ProjectWrapper
	{
		public readonly IClangJalsaVioCompatibleProject clangProject;

		public ClangProjectWrapper(JalsaVioProjectManager owner, IVsHierarchy hierarchy, IClangJalsaVioCompatibleProject project, string fullPath, ProjectBackEnd backEnd, SourceFileCollection files, JalsaVioProfile profile)
			: base(owner, files, profile, backEnd, hierarchy, fullPath)
		{
			clangProject = project;
			project.IntelliSenseConfigurationChanged += OnIntelliSenseConfigurationChanged;
		}

		internal override object CollectIdeInfo()
		{
			return clangProject.TryCollectIDELevelInfo();
		}

		/// <summary>
		/// Events without a profile are ignored. File differences are computed case-insensitively.
		/// More than ten combined additions and removals turn into a reattach with the full file
		/// list; for example, 8 added and 3 removed give 11 and trigger it, while 5 and 5 are
		/// applied in place.
		/// </summary>
		void OnIntelliSenseConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs args)
		{
			if (args.Profile == null)
				return;

			if (args.AllFiles != null)
			{
				string[] addedFiles, removedFiles;
				lock (sourceFiles)
				{
					addedFiles = args.AllFiles.Keys.Except(sourceFiles.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
					removedFiles = sourceFiles.Keys.Except(args.AllFiles.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
				}

				if (addedFiles.Length + removedFiles.Length > 10)
				{
					// The reattach is forced unless the event asks for no action on previously
					// opened files.
					PendingRequest = new ReattachRequest(ReattachReason.TooManyFilesChanged, args.Profile, args.AllFiles) { IsForced = args.ActionForPreviouslyOpenedFiles != ExistingFileReattachingMode.None };
				}
				else
				{
					foreach (string file in removedFiles)
					{
						lock (sourceFiles)
							sourceFiles.Remove(file);
						BackEnd?.RemoveFile(file);
					}

					foreach (string file in addedFiles)
					{
						lock (sourceFiles)
							sourceFiles[file] = args.AllFiles[file];
						BackEnd?.AddFile(file, true);
					}

					bool recheckOpenFiles = false;
					if (args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.Always || (removedFiles.Length + addedFiles.Length > 0 && args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.IfFilesChanged))
						recheckOpenFiles = true;

					if (recheckOpenFiles || args.ReparseOpenFiles)
					{
						// Rechecking and reparsing open files are dispatched to the main thread.
						ThreadDispatcher.RunOnMainThread(() =>
						{
							if (recheckOpenFiles)
								owner._languageService.RecheckProjectsForOpenFiles(true);
							if (args.ReparseOpenFiles)
								BackEnd?.ReparseOpenFiles();
						});
					}
				}
			}

			// The profile is applied in place only when no reattach is pending.
			if (PendingRequest == null)
				ApplyProfile(args.Profile, null);
		}

		public override void OnConfigurationChanged()
		{
		}

		/// <summary>
		/// Unsubscribes before disposing the project so no event arrives during teardown. Base
		/// Dispose then disposes the back end.
		/// </summary>
		public override void Dispose()
		{
			clangProject.IntelliSenseConfigurationChanged -= OnIntelliSenseConfigurationChanged;
			((IDisposable)clangProject).Dispose();
			base.Dispose();
		}

		public override void OnFileRenamed(string oldPath, string newPath)
		{
		}

		/// <summary>
		/// Skipped while a reattach is pending. Calling NeedsRecheck clears the recheck flag, and
		/// its result tells the project whether to force a check.
		/// </summary>
		public override void Refresh()
		{
			if (PendingRequest == null)
				clangProject.CheckForChanges(NeedsRecheck());
		}
	}

	/// <summary>
	/// Pairs a wrapper with the request it held when this value was built. Later changes to
	/// PendingRequest are not reflected here.
	/// </summary>
	struct PendingReattach
	{
		public ProjectWrapper Wrapper;
		public ReattachRequest Reattach;

		public PendingReattach(ProjectWrapper wrapper)
		{
			Wrapper = wrapper;
			Reattach = wrapper.PendingRequest;
		}
	}
}
