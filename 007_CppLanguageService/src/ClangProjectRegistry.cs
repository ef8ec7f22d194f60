/*
 * Tracks the projects of the open solution, keeping one wrapper per project path that holds its
 * source files with include-in-build flags, a compiler profile and an optional code-database back
 * end. Opening a project wraps it (WrapProject), closing it unregisters and disposes the wrapper,
 * and Reattach does both in turn, carrying the old back end's open files and an optional
 * ReattachInfo into the new wrapper. TerminateCode asks every wrapper to refresh its profile about
 * once per second, and wrappers that recorded a ReattachInfo are handed to ApplyPendingReattaches
 * through RaiseEngineStatusChanged. The _projects dictionary is shared by all these paths and
 * locked on itself, while wrappers are disposed outside that lock. Lookups such as
 * GetProjectForFile choose a back end for a file and remember the chosen project as the active
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using GalleRio;
using GalleRio.CppEngine;

/// <summary>
/// Of the update-solution callbacks, only OnActiveProjectCfgChange does any work; the others just
/// return 0 (S_OK).
/// </summary>
internal class ClangProjectRegistry : IDisposable, IVsUpdateSolutionEvents, IMultiProjectInformationProvider
{
	private readonly IProjectArgumentExtractor _projectExtractor;
	private readonly DTE _dte;
	private readonly VcProjectLoader _vsHelper;
	private readonly CodeDbBackEndFactory _codeDBFactory;
	private readonly EngineLogger.ILogScope _log;
	private readonly CppLanguageEngine _languageService;
	readonly IVsSolution _solution;
	private readonly IVsSolutionBuildManager _buildManager;
	private readonly ProjectItemsEvents _itemsEvents;

	/// <summary>
	/// Cookie from advising the build manager; zero means not advised, and Dispose unadvises and
	/// resets it to zero.
	/// </summary>
	uint _slnCookie = 0;
	/// <summary>
	/// When false, LoadExistingProjects does nothing and active-configuration changes are not
	/// forwarded to wrappers.
	/// </summary>
	private readonly bool _requiresHooks;
	/// <summary>
	/// Set by Dispose; the TerminateCode loop polls it and ends once it is signalled.
	/// </summary>
	readonly ManualResetEvent _terminationEvent = new ManualResetEvent(false);
	private readonly System.Threading.Thread _workerThread;
	/// <summary>
	/// Keyed by project full path with the default, case-sensitive string comparer; the dictionary
	/// is also the lock object for every access to it.
	/// </summary>
	Dictionary<string, ProjectWrapper> _projects = new Dictionary<string, ProjectWrapper>();
	/// <summary>
	/// Used as a set of hierarchies whose active configuration could not yet be found when wrapped;
	/// the bool value is always true.
	/// </summary>
	readonly Dictionary<IVsHierarchy, bool> _pendingProjects = new Dictionary<IVsHierarchy, bool>();
	/// <summary>
	/// Written whenever GetProjectForFile or GetProjectConfig resolves a project, and read by
	/// GetActiveConfig when more than one project is loaded.
	/// </summary>
	string _lastProjectPathWithActiveConfiguration;
	/// <summary>
	/// Set only through SetActiveProjectPath, and read only by GetProjectForFile when no project
	/// contains the file.
	/// </summary>
	string _lastSelectedProjectPath;

	public void LoadExistingProjects()
	{
		if (!_requiresHooks)
			return;

		var projectService = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)_dte).GetService(typeof(SVsSolution)) as IVsSolution;
		// Copied into a local because a static readonly field cannot be passed by ref.
		Guid projectTypeGuid = kernelRelease;
		IEnumHierarchies ppEnum;
		if (ErrorHandler.Succeeded(projectService.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_ALLPROJECTS, ref projectTypeGuid, out ppEnum)) && ppEnum != null)
		{
			IVsHierarchy[] projArray = new IVsHierarchy[1];
			uint fetched;
			// Fetches one hierarchy per call and stops on a failed call, on zero items returned or
			// on a null entry; each project is wrapped as if it had just been opened.
			while (ErrorHandler.Succeeded(ppEnum.Next(1, projArray, out fetched)) && fetched == 1 && projArray[0] != null)
				OnAfterOpenProject(projArray[0], false);
		}
	}

	/// <summary>
	/// WaitOne returns false after each one-second timeout, so the body runs about once per second
	/// until Dispose sets the event; exceptions are logged so a single failure does not end the
	/// loop.
	/// </summary>
	void TerminateCode()
	{
		while (!_terminationEvent.WaitOne(1000))
		{
			try
			{
				List<ProjectWrapper> projects;
				// Copies the wrappers under the lock so RefreshProfile runs without holding
				// _projects.
				lock (_projects)
					projects = _projects.Values.ToList();

				foreach (var p in projects)
				{
					p.RefreshProfile();
				}
				// A wrapper keeps its ReattachInfo until it is replaced, so it may show up again
				// on later polls; isRechecking in ApplyPendingReattaches prevents a second
				// reattach of the same wrapper.
				var pendingUpdates = projects.Select(p => new PendingReattach(p)).Where(p => p.info != null).ToList();
				if (pendingUpdates.Count > 0)
					RaiseEngineStatusChanged(pendingUpdates);
			}
			catch (Exception ex)
			{
				_log.LogException(ex, "while trying to update compiler flags for a project");
			}
		}
	}

	private void ApplyPendingReattaches(List<PendingReattach> pendingReattaches)
	{
		foreach (var s in pendingReattaches)
		{
			// Setting the flag before Reattach means repeated pending entries for this wrapper are
			// skipped; the new wrapper built by Reattach starts with the flag false.
			if (!s.wrapper.isRechecking)
			{
				s.wrapper.isRechecking = true;
				var hierarchy = s.wrapper.hierarchy;
				Reattach(hierarchy, s.info);
			}
		}
	}

	void OnItemRenamed(EnvDTE.ProjectItem item, string oldName)
	{
		try
		{
			// Kind is a braced GUID string, while Guid.ToString gives lowercase text without
			// braces, so the braces are trimmed and the comparison ignores case; anything that is
			// not a physical file is skipped.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(item.Kind.Trim('{', '}'), VSConstants.GUID_ItemType_PhysicalFile.ToString()) != 0)
				return;

			ProjectWrapper project;
			// ContainingProject.FullName has to equal the key WrapProject stored, or the rename is
			// not applied to any wrapper.
			lock (_projects)
				_projects.TryGetValue(item.ContainingProject.FullName, out project);

			if (project != null)
			{
				// oldName holds only a file name, so the old path is rebuilt in the new file's
				// folder, e.g. newPath C:\src\b.cpp with oldName a.cpp gives C:\src\a.cpp.
				string newPath = item.get_FileNames(0);
				project.OnFileRenamed(Path.Combine(Path.GetDirectoryName(newPath), oldName), newPath);
			}

			// Raised even when no wrapper matched the project.
			RaiseEngineStatusChanged();
		}
		catch (Exception ex)
		{
			_log.LogException(ex, "while handling ItemRenamed event");
		}
	}

	/// <summary>
	/// Returns null for extensions other than .vcproj/.vcxproj, for a missing active configuration
	/// (queued as pending) or for a configuration with no match; past those checks a wrapper is
	/// always returned, with a back end only when a profile exists and the factory returns one.
	/// </summary>
	ProjectWrapper WrapKernelReleaseProject(IVsHierarchy hrySource, string path)
	{
		string cfgName;
		// Lower-casing lets "App.VCXPROJ" pass the extension check.
		string ext = Path.GetExtension(path).ToLower();
		if (ext != ".vcproj" && ext != ".vcxproj")
			return null;


		var pcfgs = new IVsProjectCfg[1];
		// When no active configuration can be found yet, the hierarchy is queued in
		// _pendingProjects so CheckClosesPendingRecheckProjectsAndRaiseLoaded can try it again.
		if (ErrorHandler.Failed(_buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hrySource, pcfgs)) || pcfgs[0] == null)
		{
			lock (_pendingProjects)
				_pendingProjects[hrySource] = true;

			return null;
		}
		// The canonical name is matched against NameIncludingPlatform, which has the form
		// "Debug|Win32".
		if (ErrorHandler.Failed(pcfgs[0].get_CanonicalName(out cfgName)) || string.IsNullOrEmpty(cfgName))
			return null;


		object o = null;
		hrySource.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ExtObject, out o);
		Project   proj    = o as Project;
		if (proj == null)
			throw new Exception("Automation object for " + path + " is of an unexpected type");

		IVCProject    vcproj = _vsHelper.d(_dte.Solution,    proj);
		IVCConfiguration cfg = vcproj.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == cfgName);

		if (cfg == null)
			return null;

		// Every file with a known extension is tracked; its value is true only when it is not
		// excluded from build in cfgName and its extension is enabled, so known but disabled files
		// stay listed as false.
		SourceFileCollection sources = new SourceFileCollection();
		foreach (var f in vcproj.AllFileObjects)
		{
			string fn = f.FullPath;
			string fext = Path.GetExtension(fn);
			if (_languageService.IsKnownSource(fext))
			{
				sources[fn] = !f.IsExcludedFromBuild(cfgName) && _languageService.IsEnabledSource(fext);
			}
		}

		_log.LogInfoFormat("{0}: found {1} source files", path, sources.Count);
		VcProjectProvider projectProvider = new VcProjectProvider(_vsHelper, _solution, proj);
		// A null profile means the engine is not enabled for this project; the wrapper is still
		// built further down without a back end, so the project's files remain tracked.
		JalsaVioProfile sampleProfile = _projectExtractor.BuildProfileForSupportedCppProject(proj, cfg.NameIncludingPlatform, _languageService);

		if(sampleProfile != null)
		try
		{
			string codeDBFolder = cfg.ExpandMacros("$(DravidorCodeDBDirectoryBase)");
			string codeDBProjectFolderName;
			// With no macro value the database goes under the solution folder, e.g. C:\w\s.sln,
			// folder CodeDB, project App and Debug|x64 give C:\w\CodeDB\App-Debug-x64, with '|'
			// replaced because it cannot appear in a path.
			if (string.IsNullOrEmpty(codeDBFolder))
				codeDBProjectFolderName = $"{Path.GetDirectoryName(_dte.Solution.FullName).TrimEnd('\\')}\\{_languageService.Settings.Indexing.Other.CodeDBFolderName}\\{vcproj.Name}-{cfg.NameIncludingPlatform.Replace('|', '-')}";
			else
			{
				// A relative macro value is resolved against the project folder, e.g.
				// C:\w\app\App.vcxproj with ..\db gives C:\w\db\CodeDB\App; this branch adds no
				// configuration suffix.
				if (!Path.IsPathRooted(codeDBFolder))
					codeDBFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), codeDBFolder));
				codeDBProjectFolderName = $"{codeDBFolder.TrimEnd('\\')}\\{_languageService.Settings.Indexing.Other.CodeDBFolderName}\\{vcproj.Name}";
			}
			var accessor = _codeDBFactory.a(codeDBProjectFolderName, path, sources, sampleProfile, null, null);
			if (accessor != null)
				return new HierarchyProjectWrapper(this, hrySource, projectProvider, cfg, accessor, sources, sampleProfile);
		}
		catch (Exception ex)
		{
			// After a failure, control falls through to the wrapper without a back end below.
			_log.LogException(ex, "while trying to create a project back-end for " + path);
		}
		else
			_log.LogInfo($"Clang IntelliSense not enabled for {path}");
		return new HierarchyProjectWrapper(this, hrySource, projectProvider, cfg, null, sources, null);
	}

	/// <summary>
	/// Returns true only when a new wrapper was stored; the finally block updates the enabling
	/// state on every path, including the early false return and exceptions.
	/// </summary>
	bool WrapProject(IVsHierarchy hrySource, List<string> recheckConfigImpactedProjectNames = null, ReattachInfo context = null)
	{
		try
		{
			Guid kindGuid;
			hrySource.GetGuidProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_TypeGuid, out kindGuid);
			// Only VC projects (by type GUID) and hosts implementing
			// IClangJalsaVioCompatibleProjectHost are handled; everything else returns false.
			if (kindGuid != kernelRelease && !(hrySource is IClangJalsaVioCompatibleProjectHost))
				return false;

			ProjectWrapper wrapper = null;
			string path;
			// This document path is the _projects key and must match Project.FullName as used by
			// UnregisterProject and OnItemRenamed for VC projects.
			ErrorHandler.ThrowOnFailure((hrySource as IVsProject).GetMkDocument((uint)VSConstants.VSITEMID.Root, out path));
			ProjectWrapper existingWrapper = null;
			// The old entry is removed before the new wrapper is built, so a failed wrap leaves no
			// stale wrapper; disposal happens outside the lock.
			lock (_projects)
			{
				_projects.TryGetValue(path, out existingWrapper);
				_projects.Remove(path);
			}
			if (existingWrapper != null)
				existingWrapper.Dispose();

			string reason = "";
			if (context != null)
				reason = $" (reattach reason: {context.Reason})";

			using(_log.TrackOperation("Wrapping " + path + reason))
			{
				if (kindGuid == kernelRelease)
					wrapper = WrapKernelReleaseProject(hrySource, path);
				else if (hrySource is IClangJalsaVioCompatibleProjectHost ccsHost)
				{
					var ccProj = ccsHost.Project;
					if (ccProj != null)
					{
						ccProj.Initialize(_languageService.GetCFLAGSFilters(), _languageService.SourceExtensions);
						// During a reattach the profile and file list carried in ReattachInfo are
						// reused instead of being built again from the host project.
						var profile = context?.Profile ?? ccProj.BuildInitialJalsaVioProfile();
						var sources = context?.Files   ?? ccProj.GetAllSourceFiles();
						CodeDatabaseBackEnd codeDB = null;
						if (profile != null)
						{
							string solutionPath = _dte.Solution.FullName;
							// An unsaved solution has an empty FullName, so the project path is
							// used instead and GetDirectoryName returns the project's folder.
							if(solutionPath == "")
								solutionPath = path;
							codeDB = _codeDBFactory.a(ccProj.GetCodeDatabaseDirectory(Path.GetDirectoryName(solutionPath), _languageService.Settings.Indexing.Other.CodeDBFolderName), path, sources, profile, ccProj.RemoteFSAccessor as ItemResolver, ccProj);
						}
						wrapper = new ClangProjectWrapper(this, hrySource, ccProj, path, codeDB, sources, profile);
					}
				}
			}
			if (wrapper == null)
				return false;
			lock (_projects)
				_projects[path] = wrapper;
			if (wrapper != null)
				wrapper.backEnd?.HookOpenFiles(recheckConfigImpactedProjectNames);
			// IsForced is set for StartedSupportingProject and, depending on the project's
			// reattach mode, for TooManyFilesChanged, and it turns automatic reparsing back on.
			if(context != null && context.IsForced)
				_languageService.SetAutoReparse(true);

			return true;
		}
		catch (Exception ex)
		{
			_log.LogException(ex, "while trying to extract project compiler arguments");
			return false;
		}
		finally
		{
			UpdateEngineEnablingState();
		}
	}

	/// <summary>
	/// Checks every wrapper for the file; one match is returned directly, and several matches are
	/// split into those with and those without a back end, with the last of each kind in dictionary
	/// order kept.
	/// </summary>
	public CodeDatabaseBackEnd GetProjectForFile(string sourcePath, List<KeyValuePair<string, CodeDatabaseBackEnd>> allMatchingDBsBeforePrioritization = null)
	{
		lock (_projects)
		{
			var matches = new List<ProjectWrapper>();
			foreach (var pair in _projects)
				if (pair.Value.ContainsFile(sourcePath))
				{
					matches.Add(pair.Value);
					// The caller's list receives every match, including ones with a null back end,
					// before any choice is made.
					if (allMatchingDBsBeforePrioritization != null)
						allMatchingDBsBeforePrioritization.Add(new KeyValuePair<string, CodeDatabaseBackEnd>(pair.Key, pair.Value.backEnd));
				}

			if (matches.Count == 1)
			{
				_lastProjectPathWithActiveConfiguration = matches[0].projectPath;
				return matches[0].backEnd;
			}
			else if (matches.Count > 0)
			{
				ProjectWrapper bestMatchWithJalsaVio = null;
				ProjectWrapper bestWrapperWithPriority = null;
				foreach (var m in matches)
				{
					if (m.backEnd != null)
						bestMatchWithJalsaVio = m;
					else
						bestWrapperWithPriority = m;
				}

				ProjectWrapper bestMatch;
				if(bestMatchWithJalsaVio != null && bestWrapperWithPriority != null)
				{
					// Picking the wrapper without a back end makes the method return null,
					// although its path is still recorded as the active configuration.
					if(_languageService.Settings.Other.MultipleMatchMode == MultiplicityPriority.PreferOverridesWithJalsaVio)
						bestMatch = bestMatchWithJalsaVio;
					else
						bestMatch = bestWrapperWithPriority;
				}
				else
					bestMatch = bestMatchWithJalsaVio ?? bestWrapperWithPriority;
				_lastProjectPathWithActiveConfiguration = bestMatch.projectPath;
				return bestMatch.backEnd;

			}
			else if (_lastSelectedProjectPath != null && _projects.TryGetValue(_lastSelectedProjectPath, out var selectedProjectWrapper))
			{
				return selectedProjectWrapper.backEnd;
			}
			else
				return null;
		}
	}

	public event EventHandler SolutionClosed;

	void OnSolutionClosing()
	{
		// Wrappers are disposed and pending hierarchies dropped before SolutionClosed is raised,
		// so handlers see an empty registry.
		CloseWrappedProjects();
		lock (_pendingProjects)
		{
			if (_pendingProjects.Count > 0)
				_log.LogWarningFormat("Found {0} pending projects while closing solution", _pendingProjects.Count);
			_pendingProjects.Clear();
		}
		SolutionClosed?.Invoke(this, EventArgs.Empty);
	}

	void UpdateEngineEnablingState()
	{
		int count;
		lock (_projects)
			count = _projects.Values.Count(HasJalsaVio);

		_languageService.RaiseProgress(count);
	}

	void CheckClosesPendingRecheckProjectsAndRaiseLoaded()
	{
		List<IVsHierarchy> projects = new List<IVsHierarchy>();
		lock (_pendingProjects)
		{
			// The pending set is copied and cleared under the lock first, because wrapping again
			// can put a hierarchy back into _pendingProjects while its configuration is still
			// unavailable.
			projects.AddRange(_pendingProjects.Keys);
			_pendingProjects.Clear();
		}

		if (projects.Count > 0)
			foreach (var p in projects)
				OnAfterOpenProject(p, false);
	}

	void OnBeforeCloseProject(IVsHierarchy hierarchy, bool removed)
	{
		UnregisterProject(hierarchy);
	}

	/// <summary>
	/// Resolves the path the same way WrapProject does for each kind of project, disposes the
	/// wrapper and returns its back end's open file names, or null; for other kinds of project the
	/// path stays null, but the events are still raised.
	/// </summary>
	public List<string> UnregisterProject(IVsHierarchy hierarchy)
	{
		lock (_pendingProjects)
		{
			if (_pendingProjects.Remove(hierarchy))
				_log.LogWarningFormat("A project closed while still pending active configuration determination");
		}

		List<string> cachedResult = null;

		Guid kindGuid;
		hierarchy.GetGuidProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_TypeGuid, out kindGuid);
		string path = null;
		if (kindGuid == kernelRelease)
		{
			object o = null;
			hierarchy.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_ExtObject, out o);
			if (o is Project prj)
				path = prj.FullName;
			else
				_log.LogWarningFormat("Unsupported project object in OnBeforeCloseProject");
		}
		else if (hierarchy is IClangJalsaVioCompatibleProjectHost)
		{
			if (hierarchy is IVsProject proj && ErrorHandler.Failed(proj.GetMkDocument((uint)VSConstants.VSITEMID.Root, out path)))
				_log.LogWarningFormat("Failed to extract project name from custom project object in OnBeforeCloseProject");
		}

		if (path != null)
		{
			ProjectWrapper pw = null;
			lock (_projects)
			{
				_projects.TryGetValue(path, out pw);
				_projects.Remove(path);
			}
			if (pw != null)
			{
				// Open file names are read before Dispose, because disposing the wrapper disposes
				// its back end.
				cachedResult = pw.backEnd?.GetOpenFileNames();
				pw.Dispose();
			}
		}

		RaiseEngineStatusChanged();

		UpdateEngineEnablingState();
		return cachedResult;
	}

	void RaiseEngineStatusChanged(List<PendingReattach> pendingReattaches = null)
	{
		// ProjectsChanged is raised on the caller's thread; pending reattaches are passed as a
		// closure to BackgroundDispatcher.BackgroundScheduler rather than applied inline.
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
		if (pendingReattaches != null && pendingReattaches.Count > 0)
			BackgroundDispatcher.BackgroundScheduler.c(() => ApplyPendingReattaches(pendingReattaches));
	}

	public void Dispose()
	{
		// Signals the TerminateCode loop, waits up to one second for _workerThread, then aborts it
		// and ignores any exception from Abort.
		_terminationEvent.Set();
		if (!_workerThread.Join(1000))
			try { _workerThread.Abort(); } catch { }

		if (_slnCookie != 0)
		{
			_buildManager.UnadviseUpdateSolutionEvents(_slnCookie);
			_slnCookie = 0;
		}

		CloseWrappedProjects();
	}

	internal void ReattachProjectHierarchy(IVsHierarchy hierarchy)
	{
		Reattach(hierarchy, null);
	}

	void Reattach(IVsHierarchy hierarchy, ReattachInfo context)
	{
		// Unregistering first disposes the old back end and returns its open files, which
		// WrapProject hands to the new back end.
		List<string> dependentProjects = UnregisterProject(hierarchy);
		WrapProject(hierarchy, dependentProjects, context);
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
	}

	void OnAfterOpenProject(IVsHierarchy hierarchy, bool added)
	{
		WrapProject(hierarchy, null, null);
		RaiseEngineStatusChanged();
	}

	public void ReattachProjectByPath(string path)
	{
		ProjectWrapper wrapper;
		lock (_projects)
		{
			// Unknown paths are ignored; the reattach runs after the lock has been released.
			if (!_projects.TryGetValue(path, out wrapper))
				return;
		}
		ReattachProjectHierarchy(wrapper.hierarchy);
	}

	void ReattachWrapper(ProjectWrapper wrapper)
	{
		ReattachProjectHierarchy(wrapper.hierarchy);
	}

	void CloseWrappedProjects()
	{
		List<ProjectWrapper> prjs = null;
		// The list is taken and cleared under the lock, and each wrapper is then disposed outside
		// it.
		lock (_projects)
		{
			prjs = _projects.Values.ToList();
			_projects.Clear();
		}

		foreach (var p in prjs)
		{
			p.Dispose();
		}

		RaiseEngineStatusChanged();
	}

	public event EventHandler ProjectsChanged;

	public bool HasKernelReleaseProjects
	{
		get
		{
			lock (_projects)
			{
				foreach (var pair in _projects)
					if (pair.Value.Profile?.Type == JalsaVioProfile.SpecialProjectType.KernelRelease)
						return true;

				return false;
			}
		}
	}

	public string[] GetProjectPaths()
	{
		lock (_projects)
		{
			return _projects.Keys.ToArray();
		}
	}

	public JalsaVioBackend[] GetCompilerArgProjects()
	{
		lock (_projects)
		{
			// Only back ends that are JalsaVioBackend instances are returned; other back ends and
			// null back ends are filtered out.
			return _projects.Values.Select(p => p.backEnd as JalsaVioBackend).Where(b => b != null).ToArray();
		}
	}

	internal ProjectSnapshot CreateProjectSnapshot(string projectPath, CppLanguageService.ObservableEngineStatus observableStatus)
	{
		lock (_projects)
		{
			// Returns null for an unknown path or a null profile.
			if (!_projects.TryGetValue(projectPath, out var wrapper))
				return null;
			var ret = new ProjectSnapshot(observableStatus, _languageService);
			var profile = wrapper.Profile;
			if (profile == null)
				return null;
			var dir = Path.GetDirectoryName(wrapper.projectPath);
			var overrideSource = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
			if (profile.PerFileConfigurations != null)
				foreach (var o in profile.PerFileConfigurations)
				{
					string key;
					// URL keys stay as they are and other keys are resolved against the project
					// folder, e.g. C:\p with src\a.cpp gives C:\p\src\a.cpp; keys ignore case and
					// a later duplicate replaces an earlier one.
					if (JalsaVioBackend.IsUrl(o.FilePathRelativeToProject))
						key = o.FilePathRelativeToProject;
					else
						key = Path.GetFullPath(Path.Combine(dir, o.FilePathRelativeToProject));
					overrideSource[key] = o.CompilerArgumentsOverride?.ToArray();
				}
			// Every tracked file is listed, including those excluded from build (IncludedInBuild
			// false).
			foreach (var f in wrapper.FileInclusions)
			{
				var snap = new ProjectSnapshot.FileSnapshot
				{
					FullPath = f.Key,
					IncludedInBuild = f.Value,
					ArgsOverride = null,
				};
				snap.ArgsOverride = overrideSource.GetOrDefault(snap.FullPath);
				ret.AllFiles.Add(snap);
			}
			ret.CFLAGS   = profile.DefaultCFLAGS?.ToArray();
			ret.CXXFLAGS = profile.DefaultCXXFLAGS?.ToArray();
			ret.ConfigurationAndPlatform = profile.ConfigurationAndPlatform;
			ret.FullPath = wrapper.projectPath;
			return ret;
		}
	}

	/// <summary>
	/// Only sets flags; the recheck itself happens on the next poll, when NeedsRecheck sees the
	/// flag. A null path marks every project.
	/// </summary>
	internal void ForceRecheck(string projectPath)
	{
		lock(_projects)
		{
			if(projectPath == null)
			{
				foreach(var p in _projects)
					p.Value.MarkForRefresh();
			}
			else if(_projects.TryGetValue(projectPath, out var p))
				p.MarkForRefresh();
		}
	}

	internal CodeDatabaseBackEnd GetProjectConfig(string projectPath, bool setActiveProjectOnSuccess = true)
	{
		lock (_projects)
		{
			if (_projects.TryGetValue(projectPath, out var wrapper))
			{
				if (setActiveProjectOnSuccess)
					_lastProjectPathWithActiveConfiguration = projectPath;
				return wrapper.backEnd;
			}
			return null;
		}
	}

	internal CodeDatabaseBackEnd GetActiveConfig()
	{
		lock (_projects)
		{
			// With exactly one project its back end is returned whatever the last active path is;
			// GetProjectConfig re-enters the same lock, which Monitor allows.
			if (_projects.Count == 1)
				foreach (var p in _projects)
					return p.Value.backEnd;
			if (_lastProjectPathWithActiveConfiguration != null)
				return GetProjectConfig(_lastProjectPathWithActiveConfiguration);
			return null;
		}
	}

	/// <summary>
	/// HierarchyProjectWrapper reattaches only if its configuration name changed, and
	/// ClangProjectWrapper ignores the call; the wrappers are copied first so the calls run outside
	/// the lock.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
	{
		if (_requiresHooks)
		{
			var allWrappers = new List<ProjectWrapper>();
			lock (_projects)
			{
				allWrappers.AddRange(_projects.Values);
			}
			foreach (var w in allWrappers)
			{
				w.OnConfigurationChanged();
			}
		}
		return 0;
	}

	public int UpdateSolution_Begin(ref int pfCancelUpdate)
	{
		return 0;
	}

	public int UpdateSolution_Cancel()
	{
		return 0;
	}

	public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
	{
		return 0;
	}

	public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
	{
		return 0;
	}

	public bool CanAccessSettings(string realpath)
	{
		ProjectWrapper wrapper;
		lock(_projects)
		{
			// An unknown project has no accessible settings.
			if (!_projects.TryGetValue(realpath, out wrapper))
				return false;
		}
		return _projectExtractor.CanAccessJalsaVioSettings(wrapper.Profile);
	}

	public IProjectSettingsAccessor GetProjectSettingsAccessor(string realpath)
	{
		ProjectWrapper wrapper;
		lock(_projects)
		{
			if (!_projects.TryGetValue(realpath, out wrapper) || wrapper == null)
				return null;
		}
		return _projectExtractor.AccessJalsaVioSettings(wrapper.Profile, wrapper.GetIdeInfo());
	}

	public void SetActiveProjectPath(string path)
	{
		_lastSelectedProjectPath = path;
	}

	public void OnSearchStarting(string realpath, SearchMode reason)
	{
		ProjectWrapper wrapper;
		lock(_projects)
		{
			if (!_projects.TryGetValue(realpath, out wrapper) || wrapper == null)
				return;
		}
		bool projectReconfigured = false;
		// The ImplFileLookup bit is tested with a mask, so other search flags may be set at the
		// same time.
		_projectExtractor.OnMultiFileSearchOperationStarting(wrapper.hierarchy, wrapper.Profile, this, (reason & SearchMode.ImplFileLookup) != 0, ref projectReconfigured);
		if(projectReconfigured)
		{
			// If the extractor changed the project, it is rebuilt and the current search is
			// stopped by throwing OperationCanceledException after the user is told to retry.
			ReattachProjectHierarchy(wrapper.hierarchy);
			MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Information);
			throw new OperationCanceledException();
		}
	}

	private static bool HasJalsaVio(ProjectWrapper wrapper)
	{
		if (wrapper.backEnd != null)
			return true;
		// A Clang project counts as supported even when it has no back end.
		if (wrapper is ClangProjectWrapper)
			return true;
		return false;
	}

	public bool HasUnattachedProjects()
	{
		lock (_projects)
		{
			// True only when at least one project exists and every project has JalsaVio; the name
			// does not match this result.
			return _projects.Count > 0 && _projects.Values.FirstOrDefault(p => !HasJalsaVio(p)) == null;
		}
	}

	public IClangJalsaVioCompatibleProject[] GetClangProjects()
	{
		lock (_projects)
		{
			return _projects.Values.OfType<ClangProjectWrapper>().Select(w => w.clangProject).ToArray();
		}
	}

	/// <summary>
	/// Type GUID that chooses the VC path in WrapProject and UnregisterProject and filters the
	/// enumeration in LoadExistingProjects.
	/// </summary>
	static readonly Guid kernelRelease = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	/// <summary>
	/// Carries a reattach reason that is used in logging, the profile and files for the new wrapper
	/// to reuse, and IsForced, which re-enables auto reparse after wrapping.
	/// </summary>
	private class ReattachInfo
	{
		public readonly ReattachReason Reason;
		public JalsaVioProfile Profile;
		public SourceFileCollection Files;
		public bool IsForced;

		public ReattachInfo(ReattachReason reason, JalsaVioProfile profile = null, SourceFileCollection files = null)
		{
			Reason = reason;
			Profile = profile;
			Files = files;
		}
	}

	/// <summary>
	/// Base for per-project state shared by both wrapper kinds; a non-null ReattachInfo means the
	/// wrapper should be replaced rather than updated in place.
	/// </summary>
	private abstract class ProjectWrapper : IDisposable
	{
		public readonly IVsHierarchy hierarchy;
		public readonly string projectPath;
		public readonly CodeDatabaseBackEnd backEnd;
		protected readonly ClangProjectRegistry owner;
		/// <summary>
		/// Set once a reattach has been scheduled for this wrapper, so it is not scheduled again.
		/// </summary>
		public bool isRechecking;
		/// <summary>
		/// 1 after MarkForRefresh and 0 once NeedsRecheck has consumed the request; it is an int so
		/// Interlocked.Exchange can be used.
		/// </summary>
		private int refreshRequested;

		public abstract void OnFileRenamed(string oldPath, string newPath);
		public abstract void OnConfigurationChanged();
		public abstract void RefreshProfile();
		internal abstract object GetIdeInfo();

		public bool ContainsFile(string path)
		{
			// The collection instance itself is the lock for all file-set changes.
			lock (sourceFiles)
				return sourceFiles.ContainsKey(path);
		}

		public JalsaVioProfile Profile { get; protected set; }

		public IEnumerable<KeyValuePair<string, bool>> FileInclusions
		{
			get { return sourceFiles; }
		}

		public ReattachInfo ReattachInfo { get; protected set; }

		public virtual void Dispose()
		{
			owner._log.LogInfoFormat("Removing project wrapper for {0}", projectPath);
			backEnd?.Dispose();
		}

		/// <summary>
		/// The constructor replaces this initial value with the caller's collection, so the wrapper
		/// and the caller share that instance.
		/// </summary>
		protected readonly SourceFileCollection sourceFiles = new SourceFileCollection();

		public ProjectWrapper(ClangProjectRegistry owner, SourceFileCollection files, JalsaVioProfile profile, CodeDatabaseBackEnd backEnd, IVsHierarchy hierarchy, string projectPath)
		{
			this.owner = owner;
			sourceFiles = files;
			this.hierarchy = hierarchy;
			Profile = profile;
			this.backEnd = backEnd;
			this.projectPath = projectPath;
		}

		/// <summary>
		/// The exchange clears the request atomically, so one MarkForRefresh produces one recheck;
		/// otherwise a dependency written after Profile.Timestamp (e.g. 10:05 against 10:00)
		/// triggers a recheck, and errors on a single dependency are ignored.
		/// </summary>
		protected bool NeedsRecheck()
		{
			if (Interlocked.Exchange(ref refreshRequested, 0) != 0)
			{
				owner._log.LogInfoFormat("Rechecking configuration for {0} due to a refresh request", projectPath);
				return true;
			}

			if (Profile == null || Profile.DependenciesRelativeToProject == null)
				return false;

			foreach (var dependency in Profile.DependenciesRelativeToProject)
			{
				try
				{
					string fullPath = Path.Combine(Path.GetDirectoryName(projectPath), dependency);
					if (File.Exists(fullPath) && File.GetLastWriteTime(fullPath) > Profile.Timestamp)
					{
						owner._log.LogInfoFormat("Rechecking configuration for {0} due to changed {1}", projectPath, fullPath);
						return true;
					}
				}
				catch
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Start, stop and configuration changes return at once with a ReattachInfo; flag, settings
		/// and external-source changes keep going, and each overwrites ReattachInfo, so
		/// ExternalSourcesUpdated beats ProjectSettingsUpdated, which beats DefaultCFlagsUpdated.
		/// </summary>
		protected bool UpdateProfile(JalsaVioProfile newProfile, SourceFileCollection files = null)
		{
			// Without a current profile or back end the previous wrapper was not using the engine,
			// so any new profile means switching the engine on.
			if (Profile == null || backEnd == null)
			{
				if (newProfile == null)
					return false;
				owner._log.LogInfoFormat("{0} will now use the CppEngine", projectPath);
				ReattachInfo = new ReattachInfo(ReattachReason.StartedSupportingProject, newProfile, files) { IsForced = true };
				return true;
			}

			if (newProfile == null)
			{
				owner._log.LogInfoFormat("{0} will no longer use the CppEngine", projectPath);
				ReattachInfo = new ReattachInfo(ReattachReason.StoppedSupportingProject, null, null);
				return true;
			}

			bool changed = false;
			if (newProfile.ConfigurationAndPlatform != Profile.ConfigurationAndPlatform)
			{
				ReattachInfo = new ReattachInfo(ReattachReason.ConfigurationChanged, newProfile, files);
				return true;
			}

			if (!CompilerFlagsForJalsaVio.Equals(newProfile.DefaultCFLAGS, Profile.DefaultCFLAGS) || !CompilerFlagsForJalsaVio.Equals(newProfile.DefaultCXXFLAGS, Profile.DefaultCXXFLAGS))
			{
				// The new default flags go to the back end at once, even though a reattach is also
				// requested.
				backEnd.ProjectFlagsChanged(newProfile.DefaultCFLAGS, newProfile.DefaultCXXFLAGS);
				changed = true;
				ReattachInfo = new ReattachInfo(ReattachReason.DefaultCFlagsUpdated, newProfile, files);
			}

			// Called on every update, and it reports whether the settings actually changed.
			if (backEnd.UpdateProjectSettings(newProfile.Settings))
			{
				changed = true;
				ReattachInfo = new ReattachInfo(ReattachReason.ProjectSettingsUpdated, newProfile, files);
			}

			if (!Enumerables.d<string>(newProfile.ExternalSourceSetFiles, Profile.ExternalSourceSetFiles))
			{
				ReattachInfo = new ReattachInfo(ReattachReason.ExternalSourcesUpdated, newProfile, files);
				changed = true;
			}

			string dir = Path.GetDirectoryName(projectPath);
			// Old overrides are keyed by relative path with case ignored.
			var oldOverrides = new Dictionary<string, CompilerFlagsForJalsaVio>(StringComparer.InvariantCultureIgnoreCase);
			if (Profile.PerFileConfigurations != null)
				foreach (var cfg in Profile.PerFileConfigurations)
					oldOverrides[cfg.FilePathRelativeToProject] = cfg.CompilerArgumentsOverride;

			var changedFiles = new List<KeyValuePair<string, CompilerFlagsForJalsaVio>>();
			if (newProfile.PerFileConfigurations != null)
			{
				foreach (var cfg in newProfile.PerFileConfigurations)
				{
					if (!oldOverrides.TryGetValue(cfg.FilePathRelativeToProject, out var oldFlags) || !CompilerFlagsForJalsaVio.Equals(oldFlags, cfg.CompilerArgumentsOverride))
					{
						string fullPath;
						if (JalsaVioBackend.IsUrl(cfg.FilePathRelativeToProject))
							fullPath = cfg.FilePathRelativeToProject;
						else
							fullPath = Path.GetFullPath(Path.Combine(dir, cfg.FilePathRelativeToProject));
						changedFiles.Add(new KeyValuePair<string, CompilerFlagsForJalsaVio>(fullPath, cfg.CompilerArgumentsOverride));
						changed = true;
					}
					// Setting the entry to null marks it as seen, so the loop below handles only
					// overrides that disappeared from the new profile.
					oldOverrides[cfg.FilePathRelativeToProject] = null;
				}
			}

			foreach (var kv in oldOverrides)
			{
				if (kv.Value != null)
				{
					changed = true;
					string fullPath;
					if (JalsaVioBackend.IsUrl(kv.Key))
						fullPath = kv.Key;
					else
						fullPath = Path.GetFullPath(Path.Combine(dir, kv.Key));
					// A removed override is reparsed with null flags, so the file falls back to
					// the defaults.
					changedFiles.Add(new KeyValuePair<string, CompilerFlagsForJalsaVio>(fullPath, null));
				}
			}

			// Per-file reparses run only when no reattach is pending, because a reattach replaces
			// the back end anyway.
			if (changedFiles.Count > 0 && ReattachInfo == null)
				BackgroundDispatcher.BackgroundScheduler.c(() => backEnd.ReparseFiles(changedFiles));

			// The profile is replaced even when a reattach is pending.
			Profile = newProfile;
			return changed;
		}

		public void MarkForRefresh()
		{
			refreshRequested = 1;
		}
	}

	private class HierarchyProjectWrapper : ProjectWrapper, IVsHierarchyEvents
	{
		/// <summary>
		/// Canonical configuration name from wrap time; OnConfigurationChanged compares the current
		/// active name against it.
		/// </summary>
		private readonly string configurationName;
		private uint hierarchyEventsCookie;
		private readonly IVsHierarchy advisedHierarchy;
		private VcProjectProvider projectProvider;

		public HierarchyProjectWrapper(ClangProjectRegistry owner, IVsHierarchy hierarchy, VcProjectProvider projectProvider, IVCConfiguration configuration, CodeDatabaseBackEnd backEnd, SourceFileCollection files, JalsaVioProfile profile)
			: base(owner, files, profile, backEnd, hierarchy, projectProvider.FullName)
		{
			configurationName = configuration.NameIncludingPlatform;
			this.projectProvider = projectProvider;
			// The cookie is kept so Dispose can unadvise; a zero cookie means nothing is left to
			// undo.
			hierarchy.AdviseHierarchyEvents(this, out hierarchyEventsCookie);
			advisedHierarchy = hierarchy;
			// The handler only marks the wrapper for refresh, so the profile is rebuilt on the
			// next poll.
			if ((Profile?.AttachToMSBuildProperties ?? false) && configuration != null)
				configuration.TryRegisterPropertyChangeHandler(OnMSBuildPropertyChanged);
		}

		public override void Dispose()
		{
			base.Dispose();
			if (hierarchyEventsCookie != 0)
			{
				advisedHierarchy.UnadviseHierarchyEvents(hierarchyEventsCookie);
				hierarchyEventsCookie = 0;
			}
		}

		internal override object GetIdeInfo()
		{
			return null;
		}

		public override void OnFileRenamed(string oldPath, string newPath)
		{
			// Only enabled extensions count, so renaming a.txt to a.cpp adds the new file without
			// removing anything.
			bool oldIsSource = owner._languageService.IsEnabledSource(Path.GetExtension(oldPath));
			bool newIsSource = owner._languageService.IsEnabledSource(Path.GetExtension(newPath));
			if (oldIsSource)
				RemoveFile(oldPath);
			if (newIsSource)
				AddFile(newPath);
			backEnd?.ReplaceBackendForRename(oldPath, newPath);
		}

		private void AddFile(string path)
		{
			lock (sourceFiles)
			{
				// Duplicates are logged and ignored; a newly added file is always treated as
				// included in build.
				if (sourceFiles.ContainsKey(path))
				{
					owner._log.LogWarningFormat("{0} already belongs to {1}", path, projectPath);
					return;
				}
				owner._log.LogInfoFormat("{0} added to {1}", path, projectPath);
				sourceFiles[path] = true;
			}
			backEnd?.AttachFile(path, true);
			owner.RaiseEngineStatusChanged();
		}

		private void RemoveFile(string path)
		{
			lock (sourceFiles)
			{
				if (!sourceFiles.Remove(path))
				{
					owner._log.LogWarningFormat("removed {0} does not belong to {1}", path, projectPath);
					return;
				}
				owner._log.LogInfoFormat("{0} removed from to {1}", path, projectPath);
			}
			backEnd?.RemoveFile(path);
			owner.RaiseEngineStatusChanged();
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return 0;
		}

		public int OnInvalidateItems(uint itemidParent)
		{
			// Any item invalidation is handled as a possible change of active configuration.
			OnConfigurationChanged();
			return 0;
		}

		public override void OnConfigurationChanged()
		{
			var pcfgs = new IVsProjectCfg[1];
			string newConfigurationName;
			// Reattaches only when the active configuration can be read, is non-empty and differs
			// from the name recorded at wrap time.
			if (ErrorHandler.Succeeded(owner._buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, advisedHierarchy, pcfgs)) && pcfgs[0] != null && ErrorHandler.Succeeded(pcfgs[0].get_CanonicalName(out newConfigurationName)) && !string.IsNullOrEmpty(newConfigurationName) && newConfigurationName != configurationName)
			{
				owner._log.LogInfoFormat("{0} configuration changed from {1} to {2}", projectPath, configurationName, newConfigurationName);
				owner.ReattachWrapper(this);
			}
		}

		private string GetPhysicalFilePath(uint itemId)
		{
			Guid typeGuid = Guid.Empty;
			int hr = 0;
			try
			{
				hr = advisedHierarchy.GetGuidProperty(itemId, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
			}
			catch (COMException)
			{
			}
			// If GetGuidProperty throws, hr stays 0 and typeGuid stays Empty, so the type check
			// returns null.
			if (ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != typeGuid)
				return null;

			string name;
			hr = advisedHierarchy.GetCanonicalName(itemId, out name);
			if (!ErrorHandler.Failed(hr))
				return name;
			return null;
		}

		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			string path = GetPhysicalFilePath(itemidAdded);
			if (path == null || !owner._languageService.IsEnabledSource(Path.GetExtension(path)))
				return 0;
			AddFile(path);
			return 0;
		}

		public int OnItemDeleted(uint itemid)
		{
			string path = GetPhysicalFilePath(itemid);
			if (path == null || !owner._languageService.IsEnabledSource(Path.GetExtension(path)))
				return 0;
			RemoveFile(path);
			return 0;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return 0;
		}

		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			// A change of overlay icon is the trigger for reading the file's build exclusion
			// again.
			if (propid == (int)__VSHPROPID.VSHPROPID_OverlayIconIndex)
			{
				string path = GetPhysicalFilePath(itemid);
				if (path != null && owner._languageService.IsEnabledSource(Path.GetExtension(path)))
				{
					// A file the project cannot find is treated as included.
					bool included = !(projectProvider.GetVcProject().TryGetFileByName(path)?.IsExcludedFromBuild(configurationName) ?? false);
					lock (sourceFiles)
					{
						bool wasIncluded;
						// An unknown file is logged but still added with the new flag below.
						if (!sourceFiles.TryGetValue(path, out wasIncluded))
							owner._log.LogWarningFormat("OnPropertyChanged(): {0} does not belong to {1}", path, projectPath);
						else if (wasIncluded == included)
							return 0;

						sourceFiles[path] = included;
						backEnd?.NotifyFileChanged(path, included);
					}
					owner._log.LogInfoFormat("{0} is now {1} in {2}", path, included ? "included in build" : "excluded from build", projectPath);
					owner.RaiseEngineStatusChanged();
				}
			}
			return 0;
		}

		public override void RefreshProfile()
		{
			if (!NeedsRecheck())
				return;
			// A null profile here leads UpdateProfile to request StoppedSupportingProject if the
			// wrapper had a back end.
			JalsaVioProfile profile = owner._projectExtractor.BuildProfileForSupportedCppProject(Project, configurationName, owner._languageService);
			UpdateProfile(profile, null);
		}

		public Project Project
		{
			get { return projectProvider.GetProject(); }
		}

		private void OnMSBuildPropertyChanged(object sender, EventArgs e)
		{
			MarkForRefresh();
		}
	}

	private class ClangProjectWrapper : ProjectWrapper
	{
		public readonly IClangJalsaVioCompatibleProject clangProject;

		public ClangProjectWrapper(ClangProjectRegistry owner, IVsHierarchy hierarchy, IClangJalsaVioCompatibleProject project, string path, CodeDatabaseBackEnd backEnd, SourceFileCollection files, JalsaVioProfile profile)
			: base(owner, files, profile, backEnd, hierarchy, path)
		{
			clangProject = project;
			project.IntelliSenseConfigurationChanged += OnIntelliSenseConfigurationChanged;
		}

		internal override object GetIdeInfo()
		{
			return clangProject.TryCollectIDELevelInfo();
		}

		private void OnIntelliSenseConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs args)
		{
			if (args.Profile == null)
				return;

			if (args.AllFiles != null)
			{
				string[] addedFiles, removedFiles;
				lock (sourceFiles)
				{
					// Differences ignore case; e.g. 7 added plus 4 removed is 11, over the limit
					// of 10, which requests a full reattach instead of updating file by file.
					addedFiles = args.AllFiles.Keys.Except(sourceFiles.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
					removedFiles = sourceFiles.Keys.Except(args.AllFiles.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
				}

				if (addedFiles.Length + removedFiles.Length > 10)
				{
					ReattachInfo = new ReattachInfo(ReattachReason.TooManyFilesChanged, args.Profile, args.AllFiles) { IsForced = args.ActionForPreviouslyOpenedFiles != ExistingFileReattachingMode.None };
				}
				else
				{
					foreach (var file in removedFiles)
					{
						lock (sourceFiles)
							sourceFiles.Remove(file);
						backEnd?.RemoveFile(file);
					}

					foreach (var file in addedFiles)
					{
						lock (sourceFiles)
							sourceFiles[file] = args.AllFiles[file];
						backEnd?.AttachFile(file, true);
					}

					// Auto reparse is enabled with mode Always, or with IfFilesChanged when at
					// least one file was added or removed.
					if (args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.Always || (removedFiles.Length + addedFiles.Length > 0 && args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.IfFilesChanged))
						BackgroundDispatcher.g(EnableAutoReparse);
				}
			}

			// While a reattach is pending, the new profile travels in ReattachInfo instead of
			// being applied here.
			if (ReattachInfo == null)
				UpdateProfile(args.Profile, null);
		}

		public override void OnConfigurationChanged()
		{
		}

		public override void Dispose()
		{
			// The handler is removed before the project is disposed, so no event reaches a
			// disposed wrapper.
			clangProject.IntelliSenseConfigurationChanged -= OnIntelliSenseConfigurationChanged;
			((IDisposable)clangProject).Dispose();
			base.Dispose();
		}

		public override void OnFileRenamed(string oldPath, string newPath)
		{
		}

		public override void RefreshProfile()
		{
			// Polling stops once a reattach is pending, and in that case NeedsRecheck is not
			// called, so a refresh request is not consumed.
			if (ReattachInfo == null)
				clangProject.CheckForChanges(NeedsRecheck());
		}

		private void EnableAutoReparse()
		{
			owner._languageService.SetAutoReparse(true);
		}
	}

	private struct PendingReattach
	{
		public ProjectWrapper wrapper;
		public ReattachInfo info;

		/// <summary>
		/// ReattachInfo is copied at construction time; later changes on the wrapper are not seen.
		/// </summary>
		public PendingReattach(ProjectWrapper wrapper)
		{
			this.wrapper = wrapper;
			info = wrapper.ReattachInfo;
		}
	}

	/// <summary>
	/// Only logged by WrapProject as the reattach reason; it does not change how the wrapper is
	/// rebuilt.
	/// </summary>
	private enum ReattachReason
	{
		TooManyFilesChanged,
		StartedSupportingProject,
		StoppedSupportingProject,
		ConfigurationChanged,
		DefaultCFlagsUpdated,
		ProjectSettingsUpdated,
		ExternalSourcesUpdated,
	}
}
