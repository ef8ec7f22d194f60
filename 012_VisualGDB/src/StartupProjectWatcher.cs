/*
 * Tracks the startup project and pushes its detected project kind and settings into the package's
 * command manager. Refresh runs detection on StartupProject and passes the result to the
 * overridable ApplyProjectSettings. It runs when the startup project changes, and when a hierarchy
 * update arrives with an active solution configuration name different from the last one seen;
 * HierarchyChanged is raised on every update either way. CmdUiContextFlag wraps reading and
 * setting one command UI context through a cookie fetched once.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.VSPackage;

/// <summary>
/// Follows the startup project and applies its settings whenever it or the active configuration changes.
/// </summary>
internal class StartupProjectWatcher
{
    protected readonly DTE Dte;
    public readonly VisualGDBPackageCommon Package;
    internal Project StartupProject;
    private string lastConfigurationName;

    protected StartupProjectWatcher(DTE dte, VisualGDBPackageCommon package)
    {
        Dte = dte;
        Package = package;
        package.GetService<SVsShellMonitorSelection, IVsMonitorSelection>();
    }

    public event Action<IVsHierarchy> HierarchyChanged;

    /// <summary>
    /// Runs the same detection as Refresh but returns only the settings, without applying them.
    /// </summary>
    public VisualGDBProjectSettings2 GetProjectSettings()
    {
        VisualGDBProjectSettings2 settings;
        ProjectTypeDetector.GetProjectKind(Dte, StartupProject, out settings);
        return settings;
    }

    protected void OnStartupProjectChanged(ProjectSelectionWatcher.ProjectSelection selection)
    {
        StartupProject = selection.Project;
        Refresh();
    }

    /// <summary>
    /// The base version ignores projectPath; overrides receive it alongside the kind and settings.
    /// </summary>
    protected virtual void ApplyProjectSettings(AndroidProjectKind kind, VisualGDBProjectSettings2 settings, string projectPath)
    {
        Package.CommandManager.ApplyProjectSettings(kind, settings);
    }

    public void Refresh()
    {
        try
        {
            VisualGDBProjectSettings2 settings;
            AndroidProjectKind kind = ProjectTypeDetector.GetProjectKind(Dte, StartupProject, out settings);
            // StartupProject may be null, in which case a null path is passed; any exception is
            // caught so a failed detection does not escape Refresh.
            ApplyProjectSettings(kind, settings, StartupProject?.FullName);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.h(ex, "failed to handle startup project change");
        }
    }

    protected void OnHierarchyUpdated(IVsHierarchy hierarchy)
    {
        // Subscribers are notified before the configuration check, so they see every update, not
        // only those that trigger a refresh.
        HierarchyChanged?.Invoke(hierarchy);
        Solution solution = Dte.Solution;
        if (solution == null)
            return;

        string configurationName = solution.SolutionBuild.ActiveConfiguration.Name;
        // Refreshes only when the active configuration name changes, e.g. Debug to Release; the
        // first update refreshes for any non-null name because lastConfigurationName starts null.
        if (configurationName == lastConfigurationName)
            return;

        lastConfigurationName = configurationName;
        Refresh();
    }

    /// <summary>
    /// Reads and sets a command UI context.
    /// </summary>
    public class CmdUiContextFlag
    {
        private readonly IVsMonitorSelection monitorSelection;
        /// <summary>
        /// Looked up once in the constructor and reused for every read and write of the context.
        /// </summary>
        private uint cookie;

        public CmdUiContextFlag(IVsMonitorSelection monitorSelection, Guid contextGuid)
        {
            this.monitorSelection = monitorSelection;
            if (monitorSelection != null)
                monitorSelection.GetCmdUIContextCookie(ref contextGuid, out cookie);
        }

        public bool IsContextActive
        {
            get
            {
                // Without a selection monitor the context reads as inactive and writes are
                // ignored.
                if (monitorSelection == null)
                    return false;
                int active;
                monitorSelection.IsCmdUIContextActive(cookie, out active);
                return active != 0;
            }
            set
            {
                if (monitorSelection == null)
                    return;
                monitorSelection.SetCmdUIContext(cookie, value ? 1 : 0);
            }
        }
    }
}
