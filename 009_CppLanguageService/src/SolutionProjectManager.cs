/*
 * Tracks the C/C++ projects loaded in the IDE solution and keeps one compiler-flags session per
 * project, so that a source file path can be mapped to the session that parses it. Project load,
 * unload, rename, configuration and solution events feed TryAttachProject and DetachProject. These
 * replace entries in the projects dictionary, which is keyed by project path without regard to
 * case. A background thread polls each wrapper once a second; a wrapper that detects changed
 * settings records a ReattachRequest, and the manager queues a detach-and-attach cycle for it on
 * the thread pool. The projects dictionary is shared by several threads and is touched only under
 * its own lock, and removed wrappers are disposed after that lock is released.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor;
using MeldeTia.Tools;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal class SolutionProjectManager : IDisposable, IVsUpdateSolutionEvents, IMultiProjectInformationProvider
{
	/// <summary>
	/// Compared against each hierarchy's type GUID and passed to GetProjectEnum. A hierarchy of
	/// another type is handled only when it implements IClangJalsaVioCompatibleProjectHost.
	/// </summary>
	private static readonly Guid vcProjectKind = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	private readonly IProjectArgumentExtractor argumentExtractor;

	private readonly EnvDTE.DTE dte;

	public const string VisualGdbFolderName = ".visualgdb";

	/// <summary>
	/// Cookie from AdviseUpdateSolutionEvents. Dispose unadvises it and sets it to zero, so a
	/// second Dispose skips the call.
	/// </summary>
	private uint updateSolutionEventsCookie;

	/// <summary>
	/// Attached wrappers keyed by project file path without regard to case, so differently cased
	/// paths to one project share a single entry. Every access must hold the lock on this
	/// dictionary.
	/// </summary>
	private readonly Dictionary<string, ProjectWrapper> projects = new Dictionary<string, ProjectWrapper>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// Set by GetEngineForPath and GetProjectWrapper. GetActiveEngine falls back to it when more
	/// than one project is attached.
	/// </summary>
	private string lastUsedProjectPath;

	/// <summary>
	/// Last value reported through HasProjects. The setter compares against it so the language
	/// service hears only about real transitions.
	/// </summary>
	private bool hasProjects;

	/// <summary>
	/// Set by SetRequestedProject. GetEngineForPath uses it as a last resort when no attached
	/// project lists the file.
	/// </summary>
	private string requestedProject;

	private string solutionPath;

	private readonly IVcProjectResolver projectResolver;

	/// <summary>
	/// Signalled by Dispose. The background loop waits on it with a one-second timeout, so setting
	/// it both ends polling and wakes the thread early.
	/// </summary>
	private readonly ManualResetEvent shutdownEvent = new ManualResetEvent(false);

	private readonly ICompilerFlagsSessionFactory sessionFactory;

	/// <summary>
	/// Hierarchies whose active configuration was not available when they loaded. OnSolutionOpened
	/// retries them, and DetachProject and OnSolutionClosed drop them. Only the keys matter, and
	/// the dictionary is guarded by its own lock.
	/// </summary>
	private Dictionary<IVsHierarchy, bool> pendingHierarchies = new Dictionary<IVsHierarchy, bool>();

	private readonly EngineLogger.ILogScope log;

	private readonly CppLanguageService.CppLanguageServiceObject languageService;

	/// <summary>
	/// True only for the DTE version strings 8.0 and 9.0. It gates AddExistingProjects and the
	/// broadcast in OnActiveProjectCfgChange.
	/// </summary>
	private readonly bool isLegacyVisualStudio;

	private readonly IVsSolution solution;

	private readonly IVsSolutionBuildManager buildManager;

	private readonly EnvDTE.ProjectItemsEvents projectItemsEvents;

	/// <summary>
	/// The language service is called before the field changes, so during OnHasProjectsChanged the
	/// field still holds the old value. Assigning the current value produces no call.
	/// </summary>
	private bool HasProjects
	{
		set
		{
			if (hasProjects != value)
			{
				languageService.OnHasProjectsChanged(value, SolutionPath);
				hasProjects = value;
			}
		}
	}

	private readonly Thread backgroundThread;

	public event EventHandler SolutionClosed;

	public event EventHandler ProjectsChanged;

	/// <summary>
	/// Wires the event sources before starting the background thread. Hierarchy open and close
	/// events drive attach and detach, Initialized and Shutdown bracket the solution, and
	/// ItemRenamed forwards file renames to the owning wrapper. The thread finds an empty
	/// dictionary until something is attached.
	/// </summary>
	public SolutionProjectManager(CppLanguageService.CppLanguageServiceObject languageService, EnvDTE.DTE dte, IProjectArgumentExtractor argumentExtractor, ICompilerFlagsSessionFactory sessionFactory)
	{
		this.argumentExtractor = argumentExtractor;
		this.dte = dte;
		this.sessionFactory = sessionFactory;
		this.languageService = languageService;
		log = languageService.LogManager.CreateContext(EngineLogger.Component.ProjectLifetimeTracker, null, false);
		projectResolver = languageService.Host.VCProjectWrapperFactory;
		// This is an exact string comparison, so any other version string counts as non-legacy.
		if (dte.Version == "8.0" || dte.Version == "9.0")
		{
			isLegacyVisualStudio = true;
		}

		ServiceProvider serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);
		solution = (IVsSolution)serviceProvider.GetService(typeof(SVsSolution));
		buildManager = (IVsSolutionBuildManager)serviceProvider.GetService(typeof(SVsSolutionBuildManager));
		// Registers this object for update-solution callbacks; of those, only
		// OnActiveProjectCfgChange does any work.
		buildManager.AdviseUpdateSolutionEvents(this, out updateSolutionEventsCookie);
		projectItemsEvents = ((EnvDTE80.Events2)dte.Events).ProjectItemsEvents;
		projectItemsEvents.ItemRenamed += OnProjectItemRenamed;
		languageService.Host.ProjectLoadMonitor.HierarchyOpened += OnProjectLoaded;
		languageService.Host.ProjectLoadMonitor.HierarchyClosed += OnProjectUnloading;
		languageService.Host.ProjectLoadMonitor.Initialized += OnSolutionOpened;
		languageService.Host.ProjectLoadMonitor.Shutdown += OnSolutionClosed;
		backgroundThread = new Thread(BackgroundThreadProc);
		backgroundThread.Start();
	}

	/// <summary>
	/// Attaches projects that were loaded before this manager existed, but only on legacy versions;
	/// elsewhere it returns at once and relies on load-monitor events. Each hierarchy goes through
	/// OnProjectLoaded, so ProjectsChanged is raised once per project.
	/// </summary>
	public void AddExistingProjects()
	{
		if (!isLegacyVisualStudio)
		{
			return;
		}

		IVsSolution vsSolution = (IVsSolution)new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte).GetService(typeof(SVsSolution));
		Guid projectKind = vcProjectKind;
		// A failed HRESULT or a null enumerator ends the method quietly.
		if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(vsSolution.GetProjectEnum(1u, ref projectKind, out IEnumHierarchies enumerator)) || enumerator == null)
		{
			return;
		}
		IVsHierarchy[] hierarchies = new IVsHierarchy[1];
		// Fetches one hierarchy per call and stops on a failed call, a fetch count other than one,
		// or a null slot.
		while (Microsoft.VisualStudio.ErrorHandler.Succeeded(enumerator.Next(1u, hierarchies, out uint fetched))
			   && fetched == 1
			   && hierarchies[0] != null)
		{
			OnProjectLoaded(hierarchies[0], false);
		}
	}

	/// <summary>
	/// Each pass copies the wrappers under the lock and calls CheckForChanges outside it, so slow
	/// profile rebuilds do not block lookups on other threads. Wrappers that hold a PendingRequest
	/// after the pass are handed to OnProjectsChanged, which queues the reattach work. An exception
	/// in a pass is logged, and the loop continues until shutdownEvent is set.
	/// </summary>
	private void BackgroundThreadProc()
	{
		while (!shutdownEvent.WaitOne(1000))
		{
			try
			{
				List<ProjectWrapper> list;
				lock (projects)
				{
					list = projects.Values.ToList();
				}
				foreach (ProjectWrapper item in list)
				{
					item.CheckForChanges();
				}
				// PendingReattach captures each wrapper's PendingRequest as it stands now,
				// including requests set in earlier passes. Entries with a null request are
				// dropped here.
				List<PendingReattach> pendingList = (from wrapper in list
								  select new PendingReattach(wrapper) into pending
								  where pending.Request != null
								  select pending).ToList();
				if (pendingList.Count > 0)
				{
					OnProjectsChanged(pendingList);
				}
			}
			catch (Exception ex)
			{
				log.LogException(ex, "while trying to update compiler flags for a project");
			}
		}
	}

	/// <summary>
	/// Guid.ToString yields the hyphenated form without braces, so the braces are trimmed from Kind
	/// and case is ignored before comparing with the physical-file item type.
	/// </summary>
	private void OnProjectItemRenamed(EnvDTE.ProjectItem item, string oldName)
	{
		try
		{
			if (StringComparer.InvariantCultureIgnoreCase.Compare(item.Kind.Trim('{', '}'), VSConstants.GUID_ItemType_PhysicalFile.ToString()) != 0)
			{
				return;
			}
			ProjectWrapper value;
			lock (projects)
			{
				projects.TryGetValue(item.ContainingProject.FullName, out value);
			}
			if (value != null)
			{
				string newPath = item.get_FileNames(0);
				// The old full path is rebuilt from the new path's directory and oldName. For
				// example, newPath C:\p\src\b.cpp with oldName a.cpp gives C:\p\src\a.cpp.
				value.OnItemRenamed(Path.Combine(Path.GetDirectoryName(newPath), oldName), newPath);
			}
			// ProjectsChanged is raised even when no wrapper owns the containing project.
			OnProjectsChanged();
		}
		catch (Exception ex)
		{
			log.LogException(ex, "while handling ItemRenamed event");
		}
	}

	/// <summary>
	/// Builds a wrapper for a native project file. It returns null for other extensions, when the
	/// active configuration is not available yet, or when that configuration is missing from the
	/// project's list. Every file with a supported extension is collected, and a session is opened
	/// in a database directory derived from project macros. If no profile is produced, or session
	/// creation throws or returns null, a wrapper without an engine is still returned so that the
	/// project stays listed.
	/// </summary>
	private ProjectWrapper CreateVcProjectWrapper(IVsHierarchy hierarchy, string projectPath)
	{
		// ToLower makes the extension check case-insensitive, so Foo.VCXPROJ is accepted.
		string extension = Path.GetExtension(projectPath).ToLower();
		if (extension != ".vcproj" && extension != ".vcxproj")
		{
			return null;
		}
		IVsProjectCfg[] configs = new IVsProjectCfg[1];
		// When the active configuration cannot be found, the hierarchy is parked in
		// pendingHierarchies so that OnSolutionOpened can retry it later.
		if (Microsoft.VisualStudio.ErrorHandler.Failed(buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, configs)) || configs[0] == null)
		{
			lock (pendingHierarchies)
			{
				pendingHierarchies[hierarchy] = true;
				return null;
			}
		}
		string activeConfiguration;
		if (Microsoft.VisualStudio.ErrorHandler.Failed(configs[0].get_CanonicalName(out activeConfiguration)) || string.IsNullOrEmpty(activeConfiguration))
		{
			return null;
		}
		object extObject = null;
		// The automation object must be an EnvDTE.Project. Any other type throws, and
		// TryAttachProject catches and logs the exception.
		hierarchy.GetProperty(4294967294u, -2027, out extObject);
		EnvDTE.Project dteProject = extObject as EnvDTE.Project;
		if (dteProject == null)
		{
			throw new Exception("Automation object for " + projectPath + " is of an unexpected type");
		}
		IVCProject vcProject = projectResolver.GetVCProject(dte.Solution, dteProject);
		// The match is by exact name including platform, the same form as the canonical name read
		// above.
		IVCConfiguration configuration = vcProject.Configurations.FirstOrDefault((IVCConfiguration cfg) => cfg.NameIncludingPlatform == activeConfiguration);
		if (configuration == null)
		{
			return null;
		}
		SourceFileCollection sourceFileCollection = new SourceFileCollection();
		foreach (IProjectFile projectFile in vcProject.AllFileObjects)
		{
			string fullPath = projectFile.FullPath;
			string fileExtension = Path.GetExtension(fullPath);
			if (languageService.IsSupportedFileExtension(fileExtension))
			{
				// A file with a supported but non-source extension is stored with false. It still
				// counts for ContainsFile but is not treated as built, and neither is a source
				// file excluded from the active configuration.
				sourceFileCollection[fullPath] = !projectFile.IsExcludedFromBuild(activeConfiguration) && languageService.IsSourceFileExtension(fileExtension);
			}
		}
		log.Log("{0}: found {1} source files", new object[2] { projectPath, sourceFileCollection.Count });
		ProjectContext projectContext = new ProjectContext(projectResolver, solution, dteProject);
		JalsaVioProfile jalsaVioProfile = argumentExtractor.BuildProfileForSupportedCppProject(dteProject, configuration.NameIncludingPlatform, languageService);
		if (jalsaVioProfile != null)
		{
			try
			{
				// Both macros are expanded in one call, joined by a pipe, and the result is split
				// back into a base and an explicit directory. A null expansion becomes an empty
				// string.
				string[] directories = (configuration.ExpandMacros("$(DravidorCodeDBDirectoryBase)|$(DravidorCodeDBDirectory)") ?? "").Split(new char[1] { '|' });
				string baseDirectory = directories.TryGet(0);
				string explicitDirectory = directories.TryGet(1);
				string databaseDirectory;
				// An explicit directory is used as is. Otherwise a base directory gets
				// CodeDBFolderName and the project name appended. With neither, a folder under the
				// solution directory is used. Relative values resolve against the project's
				// directory.
				if (!string.IsNullOrEmpty(explicitDirectory))
				{
					if (!Path.IsPathRooted(explicitDirectory))
					{
						explicitDirectory = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectPath), explicitDirectory));
					}
					databaseDirectory = explicitDirectory;
				}
				else if (string.IsNullOrEmpty(baseDirectory))
				{
					// Example: solution C:\s\a.sln, folder name X, project P and configuration
					// Debug|Win32 give C:\s\.visualgdb\X\P-Debug-Win32. The pipe is replaced with
					// a dash so the name is a valid folder.
					databaseDirectory = string.Format("{0}\\{1}\\{2}", Path.GetDirectoryName(dte.Solution.FullName).TrimEnd('\\') + "\\.visualgdb", languageService.Settings.Indexing.Other.CodeDBFolderName, vcProject.Name + "-" + configuration.NameIncludingPlatform.Replace('|', '-'));
				}
				else
				{
					if (!Path.IsPathRooted(baseDirectory))
					{
						baseDirectory = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectPath), baseDirectory));
					}
					// Unlike the default layout, this path has no configuration suffix, so every
					// configuration of the project maps to one directory under the base.
					databaseDirectory = string.Format("{0}\\{1}\\{2}", baseDirectory.TrimEnd('\\'), languageService.Settings.Indexing.Other.CodeDBFolderName, vcProject.Name);
				}
				ICompilerFlagsSession session = sessionFactory.CreateSession(databaseDirectory, projectPath, sourceFileCollection, jalsaVioProfile, null, null);
				if (session != null)
				{
					return new HierarchyProjectWrapper(this, hierarchy, projectContext, configuration, session, sourceFileCollection, jalsaVioProfile);
				}
			}
			catch (Exception ex)
			{
				log.LogException(ex, "while trying to create a project back-end for " + projectPath);
			}
		}
		else
		{
			log.Info2("Clang IntelliSense not enabled for " + projectPath);
		}
		// Reached when no profile exists, when session creation threw, or when it returned null.
		// The wrapper carries neither engine nor profile, so ShouldRecheck reports a change only
		// after an explicit recheck request.
		return new HierarchyProjectWrapper(this, hierarchy, projectContext, configuration, null, sourceFileCollection, null);
	}

	/// <summary>
	/// Accepts a hierarchy whose type GUID matches vcProjectKind or that implements
	/// IClangJalsaVioCompatibleProjectHost. Any existing wrapper for the same path is removed and
	/// disposed before the new one is built, so the path has no entry in between. On success the
	/// wrapper is stored, HasProjects is set, previousDefines is passed to the new engine, and open
	/// files are rechecked if the request asks for it. Any exception is logged and reported as
	/// false.
	/// </summary>
	private bool TryAttachProject(IVsHierarchy hierarchy, List<string> previousDefines = null, ReattachRequest request = null)
	{
		try
		{
			hierarchy.GetGuidProperty(4294967294u, -1004, out var typeGuid);
			if (typeGuid != vcProjectKind && !(hierarchy is IClangJalsaVioCompatibleProjectHost))
			{
				return false;
			}
			ProjectWrapper wrapper = null;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(((IVsProject)hierarchy).GetMkDocument(4294967294u, out var projectPath));
			ProjectWrapper oldWrapper;
			bool hasOtherProjects;
			lock (projects)
			{
				projects.TryGetValue(projectPath, out oldWrapper);
				projects.Remove(projectPath);
				// This is read under the same lock as the removal, so HasProjects can be restored
				// correctly if no new wrapper gets built.
				hasOtherProjects = projects.Count > 0;
			}
			oldWrapper?.Dispose();
			string reasonText = "";
			if (request != null)
			{
				reasonText = $" (reattach reason: {request.Reason})";
			}
			using (log.BeginOperation("Wrapping " + projectPath + reasonText))
			{
				if (typeGuid == vcProjectKind)
				{
					wrapper = CreateVcProjectWrapper(hierarchy, projectPath);
				}
				else
				{
					IClangJalsaVioCompatibleProjectHost clangJalsaVioCompatibleProjectHost = hierarchy as IClangJalsaVioCompatibleProjectHost;
					if (clangJalsaVioCompatibleProjectHost != null)
					{
						IClangJalsaVioCompatibleProject project = clangJalsaVioCompatibleProjectHost.Project;
						if (project != null)
						{
							project.Initialize(languageService.GetCFLAGSFilters(), languageService.SupportedFileExtensions);
							// A reattach request carries the profile and file map already produced
							// by the project, so they are reused. A first attach asks the project
							// for both.
							JalsaVioProfile jalsaVioProfile = request?.Profile ?? project.BuildInitialJalsaVioProfile();
							SourceFileCollection sourceFileCollection = request?.Files ?? project.GetAllSourceFiles();
							ICompilerFlagsSession session = null;
							if (jalsaVioProfile != null)
							{
								string solutionFile = dte.Solution.FullName;
								// An unsaved solution has an empty FullName. In that case the
								// project path is used, and the database directory is derived from
								// the project's folder.
								if (solutionFile == "")
								{
									solutionFile = projectPath;
								}
								session = sessionFactory.CreateSession(project.GetCodeDatabaseDirectory(Path.GetDirectoryName(solutionFile), languageService.Settings.Indexing.Other.CodeDBFolderName), projectPath, sourceFileCollection, jalsaVioProfile, project.RemoteFSAccessor as RemoteFileIndex, project);
							}
							wrapper = new CompatibleProjectWrapper(this, hierarchy, project, projectPath, session, sourceFileCollection, jalsaVioProfile);
						}
					}
				}
			}
			// No wrapper means the project is not supported, so HasProjects reflects only the
			// projects that remain.
			if (wrapper == null)
			{
				HasProjects = hasOtherProjects;
				return false;
			}
			lock (projects)
			{
				projects[projectPath] = wrapper;
			}
			HasProjects = true;
			// During a reattach, previousDefines comes from the detached engine; on a first attach
			// it is null.
			wrapper?.Engine?.AddIncludes(previousDefines);
			if (request != null && request.RequiresFileReopen)
			{
				languageService.RecheckProjectsForOpenFiles(true);
			}
			return true;
		}
		catch (Exception ex)
		{
			log.LogException(ex, "while trying to extract project compiler arguments");
			return false;
		}
	}

	/// <summary>
	/// Collects every wrapper whose file list contains filePath and optionally records each project
	/// path and engine in matches. One match is returned directly. Several matches are resolved by
	/// MultipleMatchMode between the last wrapper with an engine and the last without one. For URL
	/// paths (containing ://), a project whose engine knows the file is used when no list matches.
	/// After that only the requested project is tried, and null means no owner.
	/// </summary>
	public ICompilerFlagsSession GetEngineForPath(string filePath, List<KeyValuePair<string, ICompilerFlagsSession>> matches = null)
	{
		lock (projects)
		{
			List<ProjectWrapper> list = new List<ProjectWrapper>();
			bool isUrl = filePath.Contains("://");
			ProjectWrapper urlOwner = null;
			foreach (KeyValuePair<string, ProjectWrapper> item in projects)
			{
				if (item.Value.ContainsFile(filePath))
				{
					list.Add(item.Value);
					matches?.Add(new KeyValuePair<string, ICompilerFlagsSession>(item.Key, item.Value.Engine));
				}
				else if (isUrl && item.Value.Engine?.ContainsFile(filePath) == true)
				{
					urlOwner = item.Value;
				}
			}
			if (list.Count == 0 && isUrl && urlOwner != null)
			{
				return urlOwner.Engine;
			}
			if (list.Count == 1)
			{
				lastUsedProjectPath = list[0].FullPath;
				return list[0].Engine;
			}
			if (list.Count > 0)
			{
				ProjectWrapper withoutEngine = null;
				ProjectWrapper withEngine = null;
				foreach (ProjectWrapper item2 in list)
				{
					if (item2.Engine != null)
					{
						withEngine = item2;
					}
					else
					{
						withoutEngine = item2;
					}
				}
				// Example: matches A (with engine) and B (without) under MultipleMatchMode 0
				// return A's engine. Any other mode selects B and returns its null engine. When
				// only one kind is present, that kind is chosen.
				ProjectWrapper selected = withoutEngine ?? withEngine;
				if (withoutEngine != null && withEngine != null)
				{
					selected = ((languageService.Settings.Other.MultipleMatchMode != 0) ? withoutEngine : withEngine);
				}
				lastUsedProjectPath = selected.FullPath;
				return selected.Engine;
			}
			if (requestedProject != null && projects.TryGetValue(requestedProject, out var value))
			{
				return value.Engine;
			}
			return null;
		}
	}

	/// <summary>
	/// Drops every wrapper and discards hierarchies still waiting for a configuration.
	/// SolutionClosed is raised before the cached path is cleared, so handlers still see the old
	/// SolutionPath.
	/// </summary>
	private void OnSolutionClosed()
	{
		RemoveAllProjects();
		lock (pendingHierarchies)
		{
			if (pendingHierarchies.Count > 0)
			{
				log.LogWarning("Found {0} pending projects while closing solution", pendingHierarchies.Count);
			}
			pendingHierarchies.Clear();
		}
		SolutionClosed?.Invoke(this, EventArgs.Empty);
		SolutionPath = null;
	}

	/// <summary>
	/// Empties the dictionary under the lock and disposes the removed wrappers after releasing it,
	/// because disposal calls into each session and, for compatible projects, into the project
	/// object.
	/// </summary>
	private void RemoveAllProjects()
	{
		List<ProjectWrapper> list;
		lock (projects)
		{
			list = projects.Values.ToList();
			projects.Clear();
		}
		foreach (ProjectWrapper item in list)
		{
			item.Dispose();
		}
		HasProjects = false;
		OnProjectsChanged();
	}

	/// <summary>
	/// The flag argument is ignored, and ProjectsChanged is raised whether or not the attach
	/// succeeded.
	/// </summary>
	private void OnProjectLoaded(IVsHierarchy hierarchy, bool unused)
	{
		TryAttachProject(hierarchy);
		OnProjectsChanged();
	}

	/// <summary>
	/// The pending set is copied and cleared under the lock. A hierarchy that fails again is added
	/// back by CreateVcProjectWrapper for a later retry. Afterwards the solution directory is read
	/// and cached in SolutionPath.
	/// </summary>
	private void OnSolutionOpened()
	{
		List<IVsHierarchy> list = new List<IVsHierarchy>();
		lock (pendingHierarchies)
		{
			list.AddRange(pendingHierarchies.Keys);
			pendingHierarchies.Clear();
		}
		if (list.Count > 0)
		{
			foreach (IVsHierarchy item in list)
			{
				OnProjectLoaded(item, false);
			}
		}
		solution.GetSolutionInfo(out var _, out var solutionDirectory, out var _);
		SolutionPath = solutionDirectory;
	}

	private void OnProjectUnloading(IVsHierarchy hierarchy, bool unused)
	{
		DetachProject(hierarchy, null);
	}

	/// <summary>
	/// Removes the hierarchy's wrapper and returns the defines its engine held, so a following
	/// attach can restore them. A native project's path comes from its automation object's
	/// FullName; a compatible host's path comes from GetMkDocument. During a reattach, HasProjects
	/// is left alone so it does not drop to false between detach and attach. An invalid engine
	/// marks the request as needing open files reopened.
	/// </summary>
	private List<string> DetachProject(IVsHierarchy hierarchy, ReattachRequest request, bool isReattaching = false)
	{
		lock (pendingHierarchies)
		{
			if (pendingHierarchies.Remove(hierarchy))
			{
				log.LogWarning("A project closed while still pending active configuration determination");
			}
		}
		List<string> result = null;
		hierarchy.GetGuidProperty(4294967294u, -1004, out var typeGuid);
		string projectPath = null;
		if (typeGuid == vcProjectKind)
		{
			object extObject = null;
			hierarchy.GetProperty(4294967294u, -2027, out extObject);
			EnvDTE.Project dteProject = extObject as EnvDTE.Project;
			if (dteProject != null)
			{
				projectPath = dteProject.FullName;
			}
			else
			{
				log.LogWarning("Unsupported project object in OnBeforeCloseProject");
			}
		}
		else if (hierarchy is IClangJalsaVioCompatibleProjectHost)
		{
			IVsProject vsProject = hierarchy as IVsProject;
			// When the host is not an IVsProject, projectPath stays null and nothing is removed,
			// but ProjectsChanged is still raised below.
			if (vsProject != null && Microsoft.VisualStudio.ErrorHandler.Failed(vsProject.GetMkDocument(4294967294u, out projectPath)))
			{
				log.LogWarning("Failed to extract project name from custom project object in OnBeforeCloseProject");
			}
		}
		if (projectPath != null)
		{
			ProjectWrapper value;
			bool hasOtherProjects;
			lock (projects)
			{
				projects.TryGetValue(projectPath, out value);
				projects.Remove(projectPath);
				hasOtherProjects = projects.Count > 0;
			}
			if (!isReattaching)
			{
				HasProjects = hasOtherProjects;
			}
			if (value != null)
			{
				result = value.Engine?.GetDefines();
				if (value.Engine?.IsValid == false && request != null)
				{
					request.RequiresFileReopen = true;
				}
				value.Dispose();
			}
		}
		OnProjectsChanged();
		return result;
	}

	/// <summary>
	/// Signals the poller and waits up to one second before aborting it, so the poller is normally
	/// stopped before the wrappers are disposed. An exception from Abort is swallowed.
	/// </summary>
	public void Dispose()
	{
		shutdownEvent.Set();
		if (!backgroundThread.Join(1000))
		{
			try
			{
				backgroundThread.Abort();
			}
			catch
			{
			}
		}
		if (updateSolutionEventsCookie != 0)
		{
			buildManager.UnadviseUpdateSolutionEvents(updateSolutionEventsCookie);
			updateSolutionEventsCookie = 0u;
		}
		RemoveAllProjects();
	}

	internal void ReattachProject(IVsHierarchy hierarchy)
	{
		Reattach(hierarchy, null);
	}

	/// <summary>
	/// Detach and attach run back to back on the calling thread. The old engine's defines are
	/// handed to the new one, and the request's profile, files and reopen flag shape the new
	/// wrapper. This event is raised in addition to the one DetachProject raises.
	/// </summary>
	private void Reattach(IVsHierarchy hierarchy, ReattachRequest request)
	{
		List<string> previousDefines = DetachProject(hierarchy, request, isReattaching: true);
		TryAttachProject(hierarchy, previousDefines, request);
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Unknown paths are ignored. The hierarchy is read under the lock, and the reattach runs after
	/// the lock is released.
	/// </summary>
	public void ReattachProjectByPath(string projectPath)
	{
		ProjectWrapper value;
		lock (projects)
		{
			if (!projects.TryGetValue(projectPath, out value))
			{
				return;
			}
		}
		ReattachProject(value.Hierarchy);
	}

	private void ReattachWrapper(ProjectWrapper wrapper)
	{
		IVsHierarchy hierarchy = wrapper.Hierarchy;
		ReattachProject(hierarchy);
	}

	/// <summary>
	/// True when any attached wrapper's profile type is KernelRelease; wrappers without a profile
	/// are skipped.
	/// </summary>
	public bool HasKernelReleaseProjects
	{
		get
		{
			lock (projects)
			{
				foreach (KeyValuePair<string, ProjectWrapper> item in projects)
				{
					if (item.Value.Profile?.Type == JalsaVioProfile.SpecialProjectType.KernelRelease)
					{
						return true;
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Reads the solution directory the first time it is needed and caches it. A failing query is
	/// ignored and leaves null, so the next read tries again. OnSolutionClosed resets the value,
	/// and OnSolutionOpened overwrites it.
	/// </summary>
	public string SolutionPath
	{
		get
		{
			if (solutionPath == null && solution != null)
			{
				try
				{
					solution.GetSolutionInfo(out var _, out solutionPath, out var _);
				}
				catch
				{
				}
			}
			return solutionPath;
		}
		private set
		{
			solutionPath = value;
		}
	}

	/// <summary>
	/// Listeners are notified synchronously on the caller's thread, often the background poller.
	/// Reattaches are queued on the thread pool, so the caller does not run the detach and attach
	/// itself.
	/// </summary>
	private void OnProjectsChanged(List<PendingReattach> pendingReattaches = null)
	{
		ProjectsChanged?.Invoke(this, EventArgs.Empty);
		if (pendingReattaches != null && pendingReattaches.Count > 0)
		{
			ServiceHost.ThreadPoolQueue.Enqueue(() => ReattachPending(pendingReattaches));
		}
	}

	/// <summary>
	/// Each wrapper is flagged before its reattach, so a wrapper that shows up again in a later
	/// batch is skipped. The replacement wrapper starts with the flag cleared.
	/// </summary>
	private void ReattachPending(List<PendingReattach> pendingReattaches)
	{
		foreach (PendingReattach pending in pendingReattaches)
		{
			if (!pending.Wrapper.isPendingReattach)
			{
				pending.Wrapper.isPendingReattach = true;
				Reattach(pending.Wrapper.Hierarchy, pending.Request);
			}
		}
	}

	public string[] GetProjectPaths()
	{
		lock (projects)
		{
			return projects.Keys.ToArray();
		}
	}

	/// <summary>
	/// Only engines that are ProjectJalsaVioBackend instances are returned; wrappers without an
	/// engine or with another session type are left out.
	/// </summary>
	public ProjectJalsaVioBackend[] GetEngineProjects()
	{
		lock (projects)
		{
			return projects.Values.Select((ProjectWrapper wrapper) => wrapper.Engine as ProjectJalsaVioBackend).Where((ProjectJalsaVioBackend backend) => backend != null).ToArray();
		}
	}

	/// <summary>
	/// Returns null for an unknown path or a wrapper without a profile. Per-file overrides are
	/// keyed by absolute path so they match the paths in the file list; URL paths are kept as they
	/// are. For example, project C:\p\a.vcxproj with override path src\x.cpp gives the key
	/// C:\p\src\x.cpp. Files without an override get a null ArgsOverride.
	/// </summary>
	internal ProjectSnapshot GetProjectSnapshot(string projectPath, CppLanguageService.ObservableEngineStatus status)
	{
		lock (projects)
		{
			if (!projects.TryGetValue(projectPath, out var value))
			{
				return null;
			}
			ProjectSnapshot projectSnapshot = new ProjectSnapshot(status, languageService);
			JalsaVioProfile jalsaVioProfile = value.Profile;
			if (jalsaVioProfile == null)
			{
				return null;
			}
			string directoryName = Path.GetDirectoryName(value.FullPath);
			Dictionary<string, string[]> dictionary = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
			if (jalsaVioProfile.PerFileConfigurations != null)
			{
				foreach (JalsaVioProfile.PerFileConfiguration perFileConfiguration in jalsaVioProfile.PerFileConfigurations)
				{
					string key = (ProjectJalsaVioBackend.IsUrl(perFileConfiguration.FilePathRelativeToProject) ? perFileConfiguration.FilePathRelativeToProject : Path.GetFullPath(Path.Combine(directoryName, perFileConfiguration.FilePathRelativeToProject)));
					dictionary[key] = perFileConfiguration.CompilerArgumentsOverride?.AllFlags;
				}
			}
			foreach (KeyValuePair<string, bool> item in value.FileInclusions)
			{
				ProjectSnapshot.FileSnapshot fileSnapshot = new ProjectSnapshot.FileSnapshot();
				fileSnapshot.FullPath = item.Key;
				fileSnapshot.IncludedInBuild = item.Value;
				fileSnapshot.ArgsOverride = null;
				fileSnapshot.ArgsOverride = dictionary.GetOrDefault(fileSnapshot.FullPath);
				projectSnapshot.AllFiles.Add(fileSnapshot);
			}
			projectSnapshot.CFLAGS = jalsaVioProfile.DefaultCFLAGS?.Flags;
			projectSnapshot.CXXFLAGS = jalsaVioProfile.DefaultCXXFLAGS?.Flags;
			projectSnapshot.ConfigurationAndPlatform = jalsaVioProfile.ConfigurationAndPlatform;
			projectSnapshot.FullPath = value.FullPath;
			return projectSnapshot;
		}
	}

	/// <summary>
	/// A null path flags every attached project; otherwise only the named one is flagged, and an
	/// unknown path is ignored. ShouldRecheck consumes the flag on a later background pass.
	/// </summary>
	internal void MarkProjectsForRecheck(string projectPath)
	{
		lock (projects)
		{
			if (projectPath == null)
			{
				foreach (KeyValuePair<string, ProjectWrapper> item in projects)
				{
					item.Value.RequestRecheck();
				}
			}
			else if (projects.TryGetValue(projectPath, out var value))
			{
				value.RequestRecheck();
			}
		}
	}

	internal ICompilerFlagsSession GetEngine(string projectPath, bool makeCurrent = true)
	{
		return GetProjectWrapper(projectPath, makeCurrent)?.Engine;
	}

	internal IProjectEngineHandle GetProjectWrapper(string projectPath, bool makeCurrent = true)
	{
		lock (projects)
		{
			if (projects.TryGetValue(projectPath, out var value))
			{
				if (makeCurrent)
				{
					lastUsedProjectPath = projectPath;
				}
				return value;
			}
		}
		return null;
	}

	/// <summary>
	/// With exactly one project, that project's engine is returned regardless of history; otherwise
	/// the last used project's engine is returned, or null. The nested GetEngine call takes the
	/// same lock again, which Monitor permits on the same thread, and it refreshes
	/// lastUsedProjectPath.
	/// </summary>
	internal ICompilerFlagsSession GetActiveEngine()
	{
		lock (projects)
		{
			if (projects.Count == 1)
			{
				foreach (KeyValuePair<string, ProjectWrapper> item in projects)
				{
					return item.Value.Engine;
				}
			}
			if (lastUsedProjectPath != null)
			{
				return GetEngine(lastUsedProjectPath);
			}
			return null;
		}
	}

	/// <summary>
	/// Only legacy versions forward the change to every wrapper. A HierarchyProjectWrapper
	/// reattaches when the active configuration differs from its stored one. Returns S_OK.
	/// </summary>
	public int OnActiveProjectCfgChange(IVsHierarchy _)
	{
		if (isLegacyVisualStudio)
		{
			List<ProjectWrapper> list = new List<ProjectWrapper>();
			lock (projects)
			{
				list.AddRange(projects.Values);
			}
			foreach (ProjectWrapper item in list)
			{
				item.OnConfigurationChanged();
			}
		}
		return 0;
	}

	/// <summary>
	/// This and the remaining update-solution callbacks only satisfy IVsUpdateSolutionEvents and
	/// return S_OK.
	/// </summary>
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

	/// <summary>
	/// Returns false for unknown paths; otherwise the argument extractor decides from the wrapper's
	/// profile, which may be null.
	/// </summary>
	public bool CanAccessSettings(string projectPath)
	{
		ProjectWrapper value;
		lock (projects)
		{
			if (!projects.TryGetValue(projectPath, out value))
			{
				return false;
			}
		}
		return argumentExtractor.CanAccessJalsaVioSettings(value.Profile);
	}

	public IProjectSettingsAccessor GetProjectSettingsAccessor(string projectPath)
	{
		ProjectWrapper value;
		lock (projects)
		{
			if (!projects.TryGetValue(projectPath, out value) || value == null)
			{
				return null;
			}
		}
		// TryCollectInfo returns null for native project wrappers and comes from the project
		// object for compatible ones.
		return argumentExtractor.AccessJalsaVioSettings(value.Profile, value.TryCollectInfo());
	}

	public void SetRequestedProject(string projectPath)
	{
		requestedProject = projectPath;
	}

	/// <summary>
	/// Lets the argument extractor adjust the project before a multi-file search. If it reports a
	/// change, the project is reattached, the user is asked to retry, and
	/// OperationCanceledException aborts the search that was about to start.
	/// </summary>
	public void OnMultiFileSearchStarting(string projectPath, SearchFlags flags)
	{
		ProjectWrapper value;
		lock (projects)
		{
			if (!projects.TryGetValue(projectPath, out value) || value == null)
			{
				return;
			}
		}
		bool result = false;
		argumentExtractor.OnMultiFileSearchOperationStarting(value.Hierarchy, value.Profile, this, (flags & SearchFlags.IgnoreValidityFlags) != 0, ref result);
		if (result)
		{
			ReattachProject(value.Hierarchy);
			MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			throw new OperationCanceledException();
		}
	}

	/// <summary>
	/// Returns false when no projects are attached. A wrapper counts as attached when it has an
	/// engine or is a compatible-project wrapper, even one without a session.
	/// </summary>
	public bool AllProjectsAttached()
	{
		lock (projects)
		{
			return projects.Count > 0 && projects.Values.FirstOrDefault((ProjectWrapper wrapper) => !IsAttached(wrapper)) == null;
		}
	}

	public IClangJalsaVioCompatibleProject[] GetClangProjects()
	{
		lock (projects)
		{
			return (from wrapper in projects.Values.OfType<CompatibleProjectWrapper>()
					select wrapper.clangProject).ToArray();
		}
	}

	private static bool IsAttached(ProjectWrapper wrapper)
	{
		if (wrapper.Engine == null && !(wrapper is CompatibleProjectWrapper))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Describes why a wrapper must be rebuilt and what the rebuild should reuse. Profile and Files
	/// are read only by the compatible-project path of TryAttachProject. RequiresFileReopen is set
	/// by a wrapper or by DetachProject and read after the new wrapper is stored.
	/// </summary>
	private class ReattachRequest
	{
		public readonly ReattachReason Reason;

		public JalsaVioProfile Profile;

		public SourceFileCollection Files;

		public bool RequiresFileReopen;

		public ReattachRequest(ReattachReason reason, JalsaVioProfile profile = null, SourceFileCollection files = null)
		{
			Reason = reason;
			Profile = profile;
			Files = files;
		}
	}

	/// <summary>
	/// Base for one attached project. It holds the file map (path to included-in-build flag), the
	/// current profile and the session, plus the recheck flag and pending request that the
	/// background loop reads. The file map is locked on itself because hierarchy events, the poller
	/// and lookups reach it from different threads.
	/// </summary>
	private abstract class ProjectWrapper : IProjectEngineHandle, IDisposable
	{
		public readonly IVsHierarchy Hierarchy;

		private JalsaVioProfile profile;

		public readonly string FullPath;

		private readonly ICompilerFlagsSession engine;

		protected readonly SolutionProjectManager owner;

		private ReattachRequest pendingRequest;

		public bool isPendingReattach;

		/// <summary>
		/// Nonzero after RequestRecheck. ShouldRecheck clears it with Interlocked.Exchange, so
		/// several requests made before one check collapse into a single recheck.
		/// </summary>
		private int recheckRequested;

		protected readonly SourceFileCollection filesIncluded;

		public ProjectWrapper(SolutionProjectManager owner, SourceFileCollection files, JalsaVioProfile profile, ICompilerFlagsSession engine, IVsHierarchy hierarchy, string fullPath)
		{
			this.owner = owner;
			filesIncluded = files;
			Hierarchy = hierarchy;
			Profile = profile;
			this.engine = engine;
			FullPath = fullPath;
		}

		public abstract void OnItemRenamed(string oldPath, string newPath);

		public abstract void OnConfigurationChanged();

		public abstract void CheckForChanges();

		internal abstract object TryCollectInfo();

		public bool ContainsFile(string filePath)
		{
			lock (filesIncluded)
			{
				return filesIncluded.ContainsKey(filePath);
			}
		}

		public JalsaVioProfile Profile
		{
			get
			{
				return profile;
			}
			protected set
			{
				profile = value;
			}
		}

		public IEnumerable<KeyValuePair<string, bool>> FileInclusions
		{
			get
			{
				return filesIncluded;
			}
		}

		public ICompilerFlagsSession Engine
		{
			get
			{
				return engine;
			}
		}

		public ReattachRequest PendingRequest
		{
			get
			{
				return pendingRequest;
			}
			protected set
			{
				pendingRequest = value;
			}
		}

		public virtual void Dispose()
		{
			owner.log.Log("Removing project wrapper for {0}", FullPath);
			Engine?.Dispose();
		}

		/// <summary>
		/// Returns true when a recheck was requested, or when a dependency listed in the profile,
		/// resolved against the project directory, exists and was last written after
		/// Profile.Timestamp. For example, a dependency written at 10:05 against a timestamp of
		/// 10:00 triggers a recheck. A missing file or an I/O error counts as unchanged.
		/// </summary>
		protected bool ShouldRecheck()
		{
			if (Interlocked.Exchange(ref recheckRequested, 0) != 0)
			{
				owner.log.Log("Rechecking configuration for {0} due to a refresh request", FullPath);
				return true;
			}
			if (Profile == null || Profile.DependenciesRelativeToProject == null)
			{
				return false;
			}
			foreach (string dependency in Profile.DependenciesRelativeToProject)
			{
				try
				{
					string dependencyPath = Path.Combine(Path.GetDirectoryName(FullPath), dependency);
					if (File.Exists(dependencyPath) && File.GetLastWriteTime(dependencyPath) > Profile.Timestamp)
					{
						owner.log.Log("Rechecking configuration for {0} due to changed {1}", FullPath, dependencyPath);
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
		/// Compares a freshly built profile with the current one and chooses between a full
		/// reattach and an in-place update. Gaining or losing support, a new configuration and
		/// platform, changed default flags, settings the engine reports as changed, or a different
		/// external source set each record a PendingRequest, and the last assignment wins. Per-file
		/// overrides are diffed and pushed to the engine only when no reattach is pending. The new
		/// profile is stored once the end is reached.
		/// </summary>
		protected bool UpdateProfile(JalsaVioProfile newProfile, SourceFileCollection newFiles = null)
		{
			// With no profile or engine yet, a non-null profile means the project has just become
			// supported, and the resulting reattach also reopens files.
			if (Profile == null || Engine == null)
			{
				if (newProfile == null)
				{
					return false;
				}
				owner.log.Log("{0} will now use the CppEngine", FullPath);
				PendingRequest = new ReattachRequest(ReattachReason.StartedSupportingProject, newProfile, newFiles) { RequiresFileReopen = true };
				return true;
			}
			if (newProfile == null)
			{
				owner.log.Log("{0} will no longer use the CppEngine", FullPath);
				PendingRequest = new ReattachRequest(ReattachReason.StoppedSupportingProject);
				return true;
			}
			bool changed = false;
			if (newProfile.ConfigurationAndPlatform != Profile.ConfigurationAndPlatform)
			{
				PendingRequest = new ReattachRequest(ReattachReason.ConfigurationChanged, newProfile, newFiles);
				return true;
			}
			// Default flags are merged into the live engine at once, and a reattach is still
			// requested. A later request below may replace this reason.
			if (!Equals(newProfile.DefaultCFLAGS, Profile.DefaultCFLAGS) || !Equals(newProfile.DefaultCXXFLAGS, Profile.DefaultCXXFLAGS))
			{
				Engine.MergeFlags(newProfile.DefaultCFLAGS, newProfile.DefaultCXXFLAGS);
				changed = true;
				PendingRequest = new ReattachRequest(ReattachReason.DefaultCFlagsUpdated, newProfile, newFiles);
			}
			// ApplySettings runs on every update and applies as it goes; only a true result counts
			// as a change.
			if (Engine.ApplySettings(newProfile.Settings))
			{
				changed = true;
				PendingRequest = new ReattachRequest(ReattachReason.ProjectSettingsUpdated, newProfile, newFiles);
			}
			if (!CollectionHelpers.ArraysEqual<string>(newProfile.ExternalSourceSetFiles, Profile.ExternalSourceSetFiles, null))
			{
				PendingRequest = new ReattachRequest(ReattachReason.ExternalSourcesUpdated, newProfile, newFiles);
				changed = true;
			}
			string projectDirectory = Path.GetDirectoryName(FullPath);
			// Old overrides are keyed by project-relative path without regard to case. Each entry
			// seen in the new profile is set to null below, so any entry still non-null afterwards
			// was dropped.
			Dictionary<string, CompilerFlagsForJalsaVio> oldOverrides = new Dictionary<string, CompilerFlagsForJalsaVio>(StringComparer.InvariantCultureIgnoreCase);
			if (Profile.PerFileConfigurations != null)
			{
				foreach (JalsaVioProfile.PerFileConfiguration configuration in Profile.PerFileConfigurations)
				{
					oldOverrides[configuration.FilePathRelativeToProject] = configuration.CompilerArgumentsOverride;
				}
			}
			List<KeyValuePair<string, CompilerFlagsForJalsaVio>> changes = new List<KeyValuePair<string, CompilerFlagsForJalsaVio>>();
			if (newProfile.PerFileConfigurations != null)
			{
				foreach (JalsaVioProfile.PerFileConfiguration configuration in newProfile.PerFileConfigurations)
				{
					CompilerFlagsForJalsaVio oldFlags;
					// A path that is new or has different flags is queued under its absolute path.
					// Example: old {a.cpp: F1, b.cpp: F2} and new {a.cpp: F1, c.cpp: F3} queue
					// c.cpp with F3, and the next loop adds b.cpp with null.
					if (!oldOverrides.TryGetValue(configuration.FilePathRelativeToProject, out oldFlags) || !Equals(oldFlags, configuration.CompilerArgumentsOverride))
					{
						string filePath = ProjectJalsaVioBackend.IsUrl(configuration.FilePathRelativeToProject) ? configuration.FilePathRelativeToProject : Path.GetFullPath(Path.Combine(projectDirectory, configuration.FilePathRelativeToProject));
						changes.Add(new KeyValuePair<string, CompilerFlagsForJalsaVio>(filePath, configuration.CompilerArgumentsOverride));
						changed = true;
					}
					oldOverrides[configuration.FilePathRelativeToProject] = null;
				}
			}
			foreach (KeyValuePair<string, CompilerFlagsForJalsaVio> entry in oldOverrides)
			{
				if (entry.Value != null)
				{
					changed = true;
					// A dropped override is sent with null flags to clear it; its key becomes a path
					// the same way as for the changed entries above.
					changes.Add(new KeyValuePair<string, CompilerFlagsForJalsaVio>(ProjectJalsaVioBackend.IsUrl(entry.Key) ? entry.Key : Path.GetFullPath(Path.Combine(projectDirectory, entry.Key)), null));
				}
			}
			// When a reattach is pending, the rebuilt wrapper starts from a fresh profile, so
			// per-file changes are not sent to the old engine.
			if (changes.Count > 0 && PendingRequest == null)
			{
				ServiceHost.ThreadPoolQueue.Enqueue(() => Engine.SetProjectFlags(changes));
			}
			Profile = newProfile;
			return changed;
		}

		/// <summary>
		/// A plain write; the poller's Interlocked.Exchange picks it up on its next pass.
		/// </summary>
		public void RequestRecheck()
		{
			recheckRequested = 1;
		}
	}

	/// <summary>
	/// Wrapper for a native project tracked through hierarchy events. Added, deleted and renamed
	/// items update the file map and engine, and a property change can flip a file's build flag.
	/// The configuration name is fixed at construction, so a different active configuration is
	/// handled by replacing the wrapper, not by updating it.
	/// </summary>
	private class HierarchyProjectWrapper : ProjectWrapper, IVsHierarchyEvents
	{
		private readonly string configurationName;

		private uint hierarchyEventsCookie;

		private readonly IVsHierarchy hierarchy;

		private ProjectContext projectContext;

		public HierarchyProjectWrapper(SolutionProjectManager owner, IVsHierarchy hierarchy, ProjectContext projectContext, IVCConfiguration configuration, ICompilerFlagsSession engine, SourceFileCollection files, JalsaVioProfile profile)
			: base(owner, files, profile, engine, hierarchy, projectContext.FullName)
		{
			configurationName = configuration.NameIncludingPlatform;
			this.projectContext = projectContext;
			hierarchy.AdviseHierarchyEvents(this, out hierarchyEventsCookie);
			this.hierarchy = hierarchy;
			// An MSBuild property change only flags a recheck; the profile is rebuilt later by the
			// background poll.
			if ((Profile?.AttachToMSBuildProperties ?? false) && configuration != null)
			{
				configuration.TryRegisterPropertyChangeHandler(OnMSBuildPropertyChanged);
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			if (hierarchyEventsCookie != 0)
			{
				hierarchy.UnadviseHierarchyEvents(hierarchyEventsCookie);
				hierarchyEventsCookie = 0u;
			}
		}

		internal override object TryCollectInfo()
		{
			return null;
		}

		/// <summary>
		/// Removal and addition depend on each side's extension separately, so renaming from a
		/// source extension to a non-source one only removes the old path.
		/// </summary>
		public override void OnItemRenamed(string oldPath, string newPath)
		{
			bool oldIsSource = owner.languageService.IsSourceFileExtension(Path.GetExtension(oldPath));
			bool newIsSource = owner.languageService.IsSourceFileExtension(Path.GetExtension(newPath));
			if (oldIsSource)
			{
				OnFileRemoved(oldPath);
			}
			if (newIsSource)
			{
				OnFileAdded(newPath);
			}
			Engine?.AddDefine(oldPath, newPath);
		}

		/// <summary>
		/// New files are recorded as included in the build. A path already present is only logged,
		/// and the engine is not told again.
		/// </summary>
		private void OnFileAdded(string filePath)
		{
			lock (filesIncluded)
			{
				if (filesIncluded.ContainsKey(filePath))
				{
					owner.log.LogWarning("{0} already belongs to {1}", filePath, FullPath);
					return;
				}
				owner.log.Log("{0} added to {1}", filePath, FullPath);
				filesIncluded[filePath] = true;
			}
			Engine?.SetFileState(filePath, true);
			owner.OnProjectsChanged();
		}

		/// <summary>
		/// Paths not in the map are only logged; the engine and listeners are notified only after
		/// an actual removal.
		/// </summary>
		private void OnFileRemoved(string filePath)
		{
			lock (filesIncluded)
			{
				if (!filesIncluded.Remove(filePath))
				{
					owner.log.LogWarning("removed {0} does not belong to {1}", filePath, FullPath);
					return;
				}
				owner.log.Log("{0} removed from to {1}", filePath, FullPath);
			}
			Engine?.RemoveFile(filePath);
			owner.OnProjectsChanged();
		}

		public int OnInvalidateIcon(IntPtr hicon)
		{
			return 0;
		}

		/// <summary>
		/// Treated as a possible configuration switch; nothing happens unless the active
		/// configuration name differs from the stored one.
		/// </summary>
		public int OnInvalidateItems(uint itemidParent)
		{
			OnConfigurationChanged();
			return 0;
		}

		/// <summary>
		/// Reattaches when the active configuration's canonical name is non-empty and differs from
		/// the stored one, for example stored Debug|Win32 against active Release|Win32. Failed or
		/// empty lookups leave the wrapper unchanged.
		/// </summary>
		public override void OnConfigurationChanged()
		{
			IVsProjectCfg[] configs = new IVsProjectCfg[1];
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(owner.buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, configs)) && configs[0] != null && Microsoft.VisualStudio.ErrorHandler.Succeeded(configs[0].get_CanonicalName(out string newConfiguration)) && !string.IsNullOrEmpty(newConfiguration) && newConfiguration != configurationName)
			{
				owner.log.Log("{0} configuration changed from {1} to {2}", FullPath, configurationName, newConfiguration);
				owner.ReattachWrapper(this);
			}
		}

		/// <summary>
		/// Returns the canonical name only for physical-file items. A COMException leaves the type
		/// GUID empty, so the item is rejected, and a failed name lookup also yields null.
		/// </summary>
		private string GetPhysicalFilePath(uint itemId)
		{
			Guid typeGuid = Guid.Empty;
			int hr = 0;
			try
			{
				hr = hierarchy.GetGuidProperty(itemId, -1004, out typeGuid);
			}
			catch (COMException)
			{
			}
			if (Microsoft.VisualStudio.ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != typeGuid)
			{
				return null;
			}
			string canonicalName;
			hr = hierarchy.GetCanonicalName(itemId, out canonicalName);
			if (!Microsoft.VisualStudio.ErrorHandler.Failed(hr))
			{
				return canonicalName;
			}
			return null;
		}

		/// <summary>
		/// Items that are not physical files, or that have a non-source extension, are ignored;
		/// S_OK is returned in every case.
		/// </summary>
		public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			string filePath = GetPhysicalFilePath(itemidAdded);
			if (filePath == null || !owner.languageService.IsSourceFileExtension(Path.GetExtension(filePath)))
			{
				return 0;
			}
			OnFileAdded(filePath);
			return 0;
		}

		public int OnItemDeleted(uint itemid)
		{
			string filePath = GetPhysicalFilePath(itemid);
			if (filePath == null || !owner.languageService.IsSourceFileExtension(Path.GetExtension(filePath)))
			{
				return 0;
			}
			OnFileRemoved(filePath);
			return 0;
		}

		public int OnItemsAppended(uint itemidParent)
		{
			return 0;
		}

		/// <summary>
		/// Only one property id is handled, and only for physical source files. The new state is
		/// read back from the project for the stored configuration.
		/// </summary>
		public int OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			if (propid == -2048)
			{
				string filePath = GetPhysicalFilePath(itemid);
				if (filePath != null && owner.languageService.IsSourceFileExtension(Path.GetExtension(filePath)))
				{
					// A file that can no longer be found is treated as excluded. As elsewhere, the
					// stored value is true when the file is
					// included in the build.
					bool newState = !(projectContext.GetVcProject().TryGetFileByName(filePath)?.IsExcludedFromBuild(configurationName) ?? true);
					lock (filesIncluded)
					{
						bool oldState;
						// A file missing from the map is logged and then still stored with its new
						// state, because execution falls through to the assignment.
						if (!filesIncluded.TryGetValue(filePath, out oldState))
						{
							owner.log.LogWarning("OnPropertyChanged(): {0} does not belong to {1}", filePath, FullPath);
						}
						else if (oldState == newState)
						{
							// When the state did not change, this return skips the engine call,
							// the log entry and ProjectsChanged.
							return 0;
						}
						filesIncluded[filePath] = newState;
						Engine?.SetIncludeEnabled(filePath, newState);
					}
					owner.log.Log("{0} is now {1} in {2}", filePath, newState ? "included in build" : "excluded from build", FullPath);
					owner.OnProjectsChanged();
				}
			}
			return 0;
		}

		/// <summary>
		/// Rebuilds the profile only when ShouldRecheck says so, using the configuration captured
		/// at construction. UpdateProfile then either applies the changes in place or records a
		/// request that the background loop collects.
		/// </summary>
		public override void CheckForChanges()
		{
			if (!ShouldRecheck())
			{
				return;
			}
			JalsaVioProfile newProfile = owner.argumentExtractor.BuildProfileForSupportedCppProject(Project, configurationName, owner.languageService);
			UpdateProfile(newProfile);
		}

		public EnvDTE.Project Project
		{
			get
			{
				return projectContext.GetDteProject();
			}
		}

		private void OnMSBuildPropertyChanged(object sender, EventArgs e)
		{
			RequestRecheck();
		}
	}

	/// <summary>
	/// Wrapper for projects exposed through IClangJalsaVioCompatibleProjectHost. The project object
	/// raises configuration events carrying a full profile and file map, and this wrapper applies
	/// them. The wrapper owns the project object and disposes it.
	/// </summary>
	private class CompatibleProjectWrapper : ProjectWrapper
	{
		public readonly IClangJalsaVioCompatibleProject clangProject;

		public CompatibleProjectWrapper(SolutionProjectManager owner, IVsHierarchy hierarchy, IClangJalsaVioCompatibleProject clangProject, string fullPath, ICompilerFlagsSession engine, SourceFileCollection files, JalsaVioProfile profile)
			: base(owner, files, profile, engine, hierarchy, fullPath)
		{
			this.clangProject = clangProject;
			clangProject.IntelliSenseConfigurationChanged += OnIntelliSenseConfigurationChanged;
		}

		internal override object TryCollectInfo()
		{
			return clangProject.TryCollectIDELevelInfo();
		}

		/// <summary>
		/// Events without a profile are ignored. The incoming file map is diffed against the
		/// current one without regard to case. More than 10 added plus removed files switch to a
		/// full reattach: 8 added and 3 removed (11) request one, while 4 added and 2 removed are
		/// applied in place. Reopening and reparsing are then posted to the UI thread.
		/// </summary>
		private void OnIntelliSenseConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs args)
		{
			if (args.Profile == null)
			{
				return;
			}
			if (args.AllFiles != null)
			{
				string[] addedFiles;
				string[] removedFiles;
				lock (filesIncluded)
				{
					// Both differences are taken in one locked section, so they describe the same
					// state of the map.
					addedFiles = args.AllFiles.Keys.Except(filesIncluded.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
					removedFiles = filesIncluded.Keys.Except(args.AllFiles.Keys, StringComparer.InvariantCultureIgnoreCase).ToArray();
				}
				if (addedFiles.Length + removedFiles.Length > 10)
				{
					// Any reattaching mode other than the zero value asks for open files to be
					// reopened after the rebuild.
					PendingRequest = new ReattachRequest(ReattachReason.TooManyFilesChanged, args.Profile, args.AllFiles) { RequiresFileReopen = args.ActionForPreviouslyOpenedFiles != 0 };
				}
				else
				{
					foreach (string removedFile in removedFiles)
					{
						lock (filesIncluded)
						{
							filesIncluded.Remove(removedFile);
						}
						Engine?.RemoveFile(removedFile);
					}
					foreach (string addedFile in addedFiles)
					{
						lock (filesIncluded)
						{
							filesIncluded[addedFile] = args.AllFiles[addedFile];
						}
						Engine?.SetFileState(addedFile, true);
					}
					bool reopenFiles = false;
					// Always reopens unconditionally, while IfFilesChanged reopens only when the
					// diff was non-empty.
					if (args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.Always || (removedFiles.Length + addedFiles.Length > 0 && args.ActionForPreviouslyOpenedFiles == ExistingFileReattachingMode.IfFilesChanged))
					{
						reopenFiles = true;
					}
					if (reopenFiles || args.ReparseOpenFiles)
					{
						ServiceHost.PostToUIThread(() =>
						{
							if (reopenFiles)
							{
								owner.languageService.RecheckProjectsForOpenFiles(true);
							}
							if (args.ReparseOpenFiles)
							{
								Engine?.Invalidate();
							}
						});
					}
				}
			}
			// A pending request, whether set above or earlier, means the rebuilt wrapper will take
			// the new profile, so UpdateProfile is skipped.
			if (PendingRequest == null)
			{
				UpdateProfile(args.Profile);
			}
		}

		/// <summary>
		/// Empty; this wrapper reacts only to the project's IntelliSenseConfigurationChanged event
		/// and to polling.
		/// </summary>
		public override void OnConfigurationChanged()
		{
		}

		/// <summary>
		/// Unsubscribes before disposing the project, so no event reaches the wrapper during
		/// teardown; the base then disposes the session.
		/// </summary>
		public override void Dispose()
		{
			clangProject.IntelliSenseConfigurationChanged -= OnIntelliSenseConfigurationChanged;
			clangProject.Dispose();
			base.Dispose();
		}

		public override void OnItemRenamed(string oldPath, string newPath)
		{
		}

		/// <summary>
		/// While a reattach is pending the project is not polled, and ShouldRecheck is not called,
		/// so a requested recheck is kept for a later pass.
		/// </summary>
		public override void CheckForChanges()
		{
			if (PendingRequest == null)
			{
				clangProject.CheckForChanges(ShouldRecheck());
			}
		}
	}

	/// <summary>
	/// Pairs a wrapper with the request it held when the background pass ran; a null Request marks
	/// nothing pending.
	/// </summary>
	private struct PendingReattach
	{
		public ProjectWrapper Wrapper;

		public ReattachRequest Request;

		public PendingReattach(ProjectWrapper wrapper)
		{
			Wrapper = wrapper;
			Request = wrapper.PendingRequest;
		}
	}

	/// <summary>
	/// Stored in ReattachRequest and shown in the log operation name when a project is rewrapped.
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

	/// <summary>
	/// Narrow view of a wrapper returned by GetProjectWrapper: its session, which may be null, and
	/// whether a path is in its file map.
	/// </summary>
	public interface IProjectEngineHandle
	{
		ICompilerFlagsSession Engine { get; }

		bool ContainsFile(string filePath);
	}
}
