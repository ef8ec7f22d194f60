/*
 * Keeps one cached ProjectContext per solution hierarchy and hands contexts out by scope: all
 * loaded projects, the startup project or the selected one. Project load monitor events only mark
 * the cache dirty. The next GetAllContexts call then re-enumerates loaded projects, adds contexts
 * for new candidate hierarchies and disposes those no longer present. Each context loads project
 * settings lazily, either from a document host or from the settings file with a timestamp check.
 * It builds a ProjectContextInfo on demand and drops it whenever the settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using static VisualGDB.VisualGDBSettings.CommonSettings;

class ProjectContextTracker : IDisposable
{
	private AddInController _Controller;
	private readonly IVsSolution _Solution;
	/// <summary>
	/// Values can be null for hierarchies rejected by IsCandidateHierarchy, so the cache also
	/// remembers rejected projects and does not re-test them.
	/// </summary>
	Dictionary<IVsHierarchy, CachedProjectContext> _Configs = new Dictionary<IVsHierarchy, CachedProjectContext>();
	ProjectContext _LastStartupConfiguration, _LastActiveConfiguration;
	/// <summary>
	/// Starts true so the first GetAllContexts call enumerates the solution.
	/// </summary>
	private bool _Dirty = true;

	public static readonly Guid ProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	public ProjectContextTracker(AddInController controller)
	{
		_Controller = controller;
		_Solution = controller.Package.GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");

		controller.Package.ProjectLoadMonitor.ItemOpened += OnProjectItemChanged;
		controller.Package.ProjectLoadMonitor.DteProjectOpened += OnProjectAdded;
		controller.Package.ProjectLoadMonitor.ProjectOpenFinished += OnProjectLoaded;
		controller.Package.ProjectLoadMonitor.ProjectClosing += OnProjectUnloaded;

		controller.HierarchyChanged += OnHierarchyRemoved;
	}

	public void OnHierarchyRemoved(IVsHierarchy hierarchy)
	{
		if (hierarchy is null)
			return;

		// Only marks the context for a settings reload; the entry stays cached until a dirty
		// enumeration no longer finds it.
		_Configs.GetOrDefault(hierarchy)?.Invalidate();
	}

	public void InvalidateProject(Project project)
	{
		// Compared by reference against each context's DTE project; null entries are skipped.
		foreach (var k in _Configs)
			if (k.Value?.Project == project)
				k.Value.Invalidate();
	}

	/// <summary>
	/// A hierarchy qualifies if it is a ProjectHierarchy or if its root type GUID equals
	/// ProjectTypeGuid.
	/// </summary>
	static bool IsCandidateHierarchy(IVsHierarchy h)
	{
		if (h is ProjectHierarchy)
			return true;

		Guid g;
		h.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out g);

		if (g == ProjectTypeGuid)
			return true;

		return false;
	}

	public ProjectContext[] GetAllContexts()
	{
		if (_Dirty)
		{
			IEnumHierarchies enumerator;
			var dummy = Guid.Empty;
			// Starts as every cached hierarchy. Each one the enumeration still finds is removed,
			// so what remains afterwards are projects no longer loaded.
			var seen = _Configs.Keys.ToHashSet();

			if (ErrorHandler.Succeeded(_Solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref dummy, out enumerator)))
			{
				if (enumerator != null)
				{
					IVsHierarchy[] a = new IVsHierarchy[1];
					uint count;
					while (ErrorHandler.Succeeded(enumerator.Next(1, a, out count)))
					{
						// Enumeration stops at the first call that yields no hierarchy. Newly
						// added hierarchies never enter seen, so they survive the cleanup below.
						if (count != 1 || a[0] == null)
							break;
						else if (_Configs.TryGetValue(a[0], out var cfg))
							seen.Remove(a[0]);
						else
							_Configs[a[0]] = TryCreate(a[0]);
					}
				}
			}

			// Example: with cache {A, B} and an enumeration yielding A and C, C is added, seen
			// ends as {B}, and B's context is disposed and removed.
			foreach (var v in seen)
			{
				_Configs.GetOrDefault(v)?.Dispose();
				_Configs.Remove(v);
			}

			_Dirty = false;
		}

		// The returned array may hold null entries for non-candidate hierarchies; GetContexts
		// passes it through WhereNotNullArray.
		return _Configs.Values.ToArray();
	}

	private CachedProjectContext TryCreate(IVsHierarchy h)
	{
		return IsCandidateHierarchy(h) ? new CachedProjectContext(this, h) : null;
	}

	public ProjectContext GetStartupContext()
	{
		// The last result is returned while the startup hierarchy stays the same. Otherwise the
		// context is taken from or added to the shared cache, so it is the same object
		// GetAllContexts hands out.
		var startupProject = _Controller.Package.CommandManager.CurrentProject.Hierarchy;

		if (startupProject == _LastStartupConfiguration?.Hierarchy)
			return _LastStartupConfiguration;

		if (startupProject == null)
			_LastStartupConfiguration = null;
		else
			_LastStartupConfiguration = _Configs.GetOrInsert(startupProject, TryCreate);

		return _LastStartupConfiguration;
	}

	public ProjectContext GetSelectedContext()
	{
		// Same caching as GetStartupContext, keyed on the selected hierarchy instead.
		var activeProject = _Controller.Package.CommandManager.SelectedHierarchy;

		if (activeProject == _LastActiveConfiguration?.Hierarchy)
			return _LastActiveConfiguration;

		if (activeProject == null)
			_LastActiveConfiguration = null;
		else
			_LastActiveConfiguration = _Configs.GetOrInsert(activeProject, TryCreate);

		return _LastActiveConfiguration;
	}

	void OnProjectChanged()
	{
		_Dirty = true;
	}

	public ProjectContext[] GetContexts(ProjectScopeFilter scope)
	{
		ProjectContext[] result;

		switch (scope)
		{
			case ProjectScopeFilter.StartupProject:
				result = new[] { GetStartupContext() };
				break;
			case ProjectScopeFilter.ActiveProject:
				result = new[] { GetSelectedContext() };
				break;
			default:
				result = GetAllContexts();
				break;
		}

		return result.WhereNotNullArray();
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// All four load monitor handlers only mark the cache dirty; the real work happens on the next
	/// GetAllContexts call.
	/// </summary>
	void OnProjectItemChanged(HierarchyItemInfo item)
	{
		OnProjectChanged();
	}

	void OnProjectAdded(Project project)
	{
		OnProjectChanged();
	}

	void OnProjectLoaded(IVsHierarchy projectObj, bool flag)
	{
		OnProjectChanged();
	}

	void OnProjectUnloaded(IVsHierarchy projectObj, bool flag)
	{
		OnProjectChanged();
	}

	public class ProjectContext
	{
		private readonly ProjectContextTracker _Owner;
		public readonly IVsHierarchy Hierarchy;
		public readonly HierarchyItemInfo ProjectHandle;
		private VisualGDBProjectSettings2 _CachedSettings;
		private DateTime _SettingsFileTime;
		private DateTime _LastSettingsQueryTime;
		/// <summary>
		/// Set initially, on document host settings changes and by Invalidate; it makes the next
		/// file load re-resolve where the settings file is.
		/// </summary>
		protected bool needsReload;
		private ProjectContextInfo _CachedProjectContext;
		private string _DisplayName;
		private ProjectSettingsFileInfo _SettingsFileInfo;

		protected ProjectContext(ProjectContextTracker owner, IVsHierarchy hierarchy)
		{
			needsReload = true;
			_Owner = owner;
			Hierarchy = hierarchy;
			ProjectHandle = (hierarchy as ProjectHierarchy)?.ItemInfo;

			// Contexts backed by a document host read their settings from it and are told when
			// those settings change.
			if (ProjectHandle is ProjectDocumentHost host)
				host.AddSettingsChangedHandler(OnSettingsChanged);
		}

		public VisualGDBProjectSettings2 Settings
		{
			get => LoadSettings();
		}

		private VisualGDBProjectSettings2 LoadSettings()
		{
			if (ProjectHandle is ProjectDocumentHost host)
				return host.GetSettings();

			// Between reloads, the cached settings are reused until TimeHelper.HasElapsed reports
			// that 3000 has passed since _LastSettingsQueryTime; then the file is checked again.
			if (!needsReload && !TimeHelper.HasElapsed(_LastSettingsQueryTime, 3000))
				return _CachedSettings;

			_CachedSettings = LoadSettingsFromFile();
			// Cleared only here, so the settings file location is re-resolved once per
			// invalidation, while later timed checks only compare the file stamp.
			needsReload = false;
			return _CachedSettings;
		}

		public ProjectContextInfo GetProjectContext(bool forceRecompute = false)
		{
			VisualGDBProjectSettings2 settings = LoadSettings();
			IDELevelProjectInfoForPropertyEditing realProjectInfo = null;

			// Recomputing is only possible for document-host projects. A changed configuration
			// name override or explicit platform, compared with the cached build info, discards
			// the cached context so it is rebuilt.
			if (ProjectHandle is ProjectDocumentHost host && forceRecompute)
			{
				realProjectInfo = host.GetProjectInfoForPropertyEditing(null);

				if (realProjectInfo != null)
				{
					var cachedInfo = ((ProjectInfo2)_CachedProjectContext)?.BuildInfo;

					if (cachedInfo != null && (realProjectInfo.ConfigurationNameOverride != cachedInfo.ConfigurationNameOverride || realProjectInfo.ExplicitPlatformName != cachedInfo.ExplicitPlatformName))
						_CachedProjectContext = null;
				}
			}

			if (_CachedProjectContext == null)
			{
				ProjectHandle handle = ProjectHandle?.GetProjectHandle();
				object projectObj;

				// When the item info gives no handle, the DTE project behind the hierarchy root is
				// wrapped by the controller instead.
				if (handle == null && ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out projectObj)))
				{
					if (projectObj is Project projectFromExt)
						handle = _Owner._Controller.WrapProject(projectFromExt, true);
				}

				_CachedProjectContext = new ProjectContextInfo(settings, null, realProjectInfo ?? LaunchConfigFactory.CreateProjectInfo(handle, true), true, null, ContextFlags.None, null);
			}
			else if (realProjectInfo != null)
			{
				// A cached context whose configuration and platform still match is kept and just
				// receives the fresh IDE-level info.
				Diagnostics2.Verbose.Log("Recomputing IDE-level info for a cached project context...");
				_CachedProjectContext.UpdateIDEProjectInfo(realProjectInfo);
			}

			return _CachedProjectContext;
		}

		public string DisplayName
		{
			get
			{
				object name;
				// The name is cached once read; a failed or null read is retried on the next
				// access.
				if (_DisplayName == null && ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out name)))
					_DisplayName = name?.ToString();

				return _DisplayName;
			}
		}

		public Project Project
		{
			get
			{
				object projectObj;
				if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out projectObj)))
				{
					if (projectObj is Project project)
						return project;
				}

				return null;
			}
		}

		public bool IsCustomized
		{
			get
			{
				// A project counts as customized when it has any custom shortcuts, or failing that
				// a non-empty project extension.
				if ((Settings?.CustomShortcuts?.Shortcuts).IsNullOrEmpty())
					return !string.IsNullOrEmpty(Settings?.ProjectExtension);

				return true;
			}
		}

		public bool MatchesScope(ProjectScopeFilter scope)
		{
			switch (scope)
			{
				case ProjectScopeFilter.StartupProject:
					return _Owner._Controller.Package.CommandManager.CurrentProject.Hierarchy == Hierarchy;
				case ProjectScopeFilter.ActiveProject:
					return _Owner._Controller.Package.CommandManager.SelectedHierarchy == Hierarchy;
				default:
					// The all-projects scope matches any context that has not been disposed.
					return !IsDisposed;
			}
		}

		private VisualGDBProjectSettings2 LoadSettingsFromFile()
		{
			if (needsReload)
			{
				object projectObj;
				if (ErrorHandler.Succeeded(Hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out projectObj)) && projectObj is Project project)
					_SettingsFileInfo = LaunchSettings.GetSettingsFileInfo(ProjectSettingsLocator.GetLaunchSettings(project, false, null));
				else
					_SettingsFileInfo = default(ProjectSettingsFileInfo);
			}

			_LastSettingsQueryTime = DateTime.Now;
			var info = _SettingsFileInfo;

			// A settings file ending in .vkrnlrelease yields null settings.
			if (info.SettingsFile?.EndsWith(".vkrnlrelease") ?? false)
				return null;

			// The same file with the same last write time means the cached settings are current,
			// and the cached project context is kept.
			if (info.SettingsFile == _CachedSettings?.SavedFileName && FileStamp.GetLastWriteTime(info.SettingsFile) == _SettingsFileTime)
				return _CachedSettings;

			((ProjectInfo2)_CachedProjectContext)?.Dispose();
			// The cached project context was built from the old settings, so it is disposed and
			// dropped before loading.
			_CachedProjectContext = null;

			try
			{
				if (!info.SettingsFileExists)
					return null;

				var settings = ProjectSettingsLoader.Load(info);
				// The stamp is recorded only after a successful load; a missing file or failed
				// load returns null and leaves the old stamp.
				_SettingsFileTime = FileStamp.GetLastWriteTime(info.SettingsFile);
				return settings;
			}
			catch (Exception ex)
			{
				Diagnostics2.DebugLog.ReportException(ex, "failed to load settings for project");
			}

			return null;
		}

		public bool IsDisposed { get; private set; }

		/// <summary>
		/// After this the context stops matching the all-projects scope, and its cached project
		/// context is released.
		/// </summary>
		protected void MarkDisposed()
		{
			IsDisposed = true;
			((ProjectInfo2)_CachedProjectContext)?.Dispose();
			_CachedProjectContext = null;
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			needsReload = true;
		}
	}

	private class CachedProjectContext : ProjectContext, IDisposable
	{
		public CachedProjectContext(ProjectContextTracker owner, IVsHierarchy hierarchy) : base(owner, hierarchy)
		{
		}

		public void Dispose()
		{
			MarkDisposed();
		}

		public void Invalidate()
		{
			// Only the next settings read is affected; the cached settings stay in use until then.
			needsReload = true;
		}
	}
}
