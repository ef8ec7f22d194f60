/*
 * Builds two kinds of menu command lists for the projects chosen by a scope filter: shortcut
 * commands drawn from each customized project's CustomShortcuts, and debug commands drawn from
 * each project's DebuggerSetups. EnumerateCommands is a lazy iterator that yields one
 * CustomShortcutCommand per shortcut, or, when none could be made, one ConfigureShortcutsCommand
 * per project instead. BuildCommands eagerly returns one AlternateDebuggerCommand per setup.
 * Shortcut commands remember both an index and a name and re-check them against the project's live
 * context whenever IsEnabled is read or Execute runs, so a reordered shortcut list still reaches
 * the intended shortcut.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using VisualGDB;
using VisualGDB.Common_GUI.WPF.Property_pages;
using ProjectScopeFilter = VisualGDB.VisualGDBSettings.CommonSettings.ProjectScopeFilter;

/// <summary>
/// Provides the per-project custom shortcut and alternate debugger commands.
/// </summary>
internal class CustomShortcutProvider
{
    private ProjectContextTracker contextTracker;
    private AddInController controller;

    public CustomShortcutProvider(ProjectContextTracker contextTracker, AddInController controller)
    {
        this.contextTracker = contextTracker;
        this.controller = controller;
    }

    /// <summary>
    /// Lazy iterator: nothing below runs until the caller enumerates, and the fallback at the end
    /// is decided only after every context has been walked.
    /// </summary>
    public IEnumerable<IShortcutCommand> EnumerateCommands(bool projectScopeOnly = false)
    {
        if (!FeatureFlags.a(FeatureFlags.FeatureFlag.CustomCommands, false))
            yield break;

        // The scope comes from the shared CustomShortcutScope setting; projectScopeOnly narrows it
        // to the active project regardless of that setting.
        ProjectScopeFilter scope = ServiceLocator.SettingsAccess.p1().Common.GUI.CustomShortcutScope;
        if (projectScopeOnly)
            scope = ProjectScopeFilter.ActiveProject;

        ProjectContextTracker.ProjectContext[] contexts = contextTracker.GetContexts(scope);
        // A display-name suffix is added only when more than one context is in scope, e.g. two
        // projects give labels like "Flash (App)" while a single project gives plain "Flash".
        bool multipleProjects = contexts != null && contexts.Length > 1;
        // Counts commands whose construction succeeded; a count of 0 triggers the fallback at the
        // end.
        int commandCount = 0;

        foreach (ProjectContextTracker.ProjectContext context in DataExtensions.EnsureNotNull<ProjectContextTracker.ProjectContext>(contexts))
        {
            ProjectContextInfo info = null;
            int shortcutCount = 0;
            // Non-customized projects contribute no shortcuts here but still get a configure
            // command in the fallback.
            if (!context.IsCustomized)
                continue;

            try
            {
                info = context.GetProjectContext(false);
                // A null info or a null CustomShortcuts collapses to a count of 0 through
                // GetValueOrDefault.
                shortcutCount = (info?.CustomShortcuts?.GetCount()).GetValueOrDefault();
            }
            catch (Exception ex)
            {
                Diagnostics2.DebugLog.h(ex, "failed to query custom shortcuts for project");
            }

            // If the query threw after info was set, shortcutCount is still 0, so the project is
            // skipped here and the loop moves on to the next context.
            if (info == null || shortcutCount <= 0)
                continue;

            for (int i = 0; i < shortcutCount; i++)
            {
                IShortcutCommand command = null;
                try
                {
                    // The constructor reads the shortcut's name immediately, so a bad index throws
                    // here and only that shortcut is skipped while the rest are still yielded.
                    command = new CustomShortcutCommand(context, i, info, multipleProjects ? " (" + context.DisplayName + ")" : null);
                    commandCount++;
                }
                catch (Exception ex)
                {
                    Diagnostics2.DebugLog.h(ex, "failed to create a custom shortcuts #" + i.ToString());
                }

                if (command != null)
                    yield return command;
            }
        }

        // Fallback: when no shortcut command was created, every context in scope, customized or
        // not, gets a command that opens its shortcut settings, so the result is empty only when
        // no contexts are in scope or the feature check fails.
        if (commandCount == 0)
        {
            foreach (ProjectContextTracker.ProjectContext context in DataExtensions.EnsureNotNull<ProjectContextTracker.ProjectContext>(contexts))
                yield return new ConfigureShortcutsCommand(controller, context);
        }
    }

    public bool HasCustomShortcuts
    {
        get
        {
            // True when at least one context falls in the configured scope; it does not check
            // whether any of them defines shortcuts.
            return !DataExtensions.IsNullOrEmpty<ProjectContextTracker.ProjectContext>(contextTracker.GetContexts(ServiceLocator.SettingsAccess.p1().Common.GUI.CustomShortcutScope));
        }
    }

    public MenuItemModel[] BuildCommands(ProjectScopeFilter filter)
    {
        if (!FeatureFlags.a(FeatureFlags.FeatureFlag.CustomCommands, false))
            return new MenuItemModel[0];

        // For the active-project filter, nothing is returned when the selected hierarchy is an
        // IClangJalsaVioCompatibleProjectHost; other filters proceed as usual.
        if (controller.Package.CommandManager.SelectedHierarchy is IClangJalsaVioCompatibleProjectHost && filter == ProjectScopeFilter.ActiveProject)
            return new MenuItemModel[0];

        List<MenuItemModel> commands = new List<MenuItemModel>();
        ProjectContextTracker.ProjectContext[] contexts = contextTracker.GetContexts(filter);
        foreach (ProjectContextTracker.ProjectContext context in DataExtensions.EnsureNotNull<ProjectContextTracker.ProjectContext>(contexts))
        {
            // Contexts without settings or setups add nothing; the index passed is the setup's
            // position in its own project's array, not in the combined list.
            AlternateDebuggerSetup[] setups = context.Settings?.DebuggerSetups;
            if (setups != null)
            {
                for (int i = 0; i < setups.Length; i++)
                    commands.Add(new AlternateDebuggerCommand(controller, context, setups[i], i));
            }
        }

        return commands.ToArray();
    }

    /// <summary>
    /// Runs one of the custom shortcuts defined for a project.
    /// </summary>
    private class CustomShortcutCommand : IShortcutCommand
    {
        public readonly ProjectContextTracker.ProjectContext project;
        private readonly string suffix;
        private int index;
        /// <summary>
        /// Name captured at construction; TryResolveShortcut uses it to find the shortcut again
        /// when the stored index no longer points at it.
        /// </summary>
        private string name;
        /// <summary>
        /// The info object this command was built from; IsEnabled turns the command off once the
        /// project hands back a different one.
        /// </summary>
        private readonly ProjectContextInfo contextInfo;

        public CustomShortcutCommand(ProjectContextTracker.ProjectContext project, int index, ProjectContextInfo contextInfo, string suffix)
        {
            this.project = project;
            this.suffix = suffix;
            this.index = index;
            name = contextInfo.CustomShortcuts.GetName(index);
            this.contextInfo = contextInfo;
        }

        /// <summary>
        /// Checks the stored index first and scans only when the name there differs. Example: built
        /// as "Erase" at index 1, the list now reads [Erase, Build], so GetName(1) is "Build", the
        /// scan finds "Erase" at 0 and index becomes 0. Two matches fail as ambiguous and none
        /// fails as no longer defined; when the name at the stored index still matches, duplicates
        /// elsewhere are not checked.
        /// </summary>
        public bool TryResolveShortcut(ProjectContextInfo info, out string error)
        {
            string currentName = info.CustomShortcuts.GetName(index);
            if (currentName != name)
            {
                int foundIndex = -1;
                for (int count = info.CustomShortcuts.GetCount(), i = 0; i < count; i++)
                {
                    if (info.CustomShortcuts.GetName(i) == name)
                    {
                        if (foundIndex >= 0)
                        {
                            error = "Ambiguous shortcut name: " + name;
                            return false;
                        }
                        foundIndex = i;
                    }
                }

                if (foundIndex < 0)
                {
                    error = "The shortcut is no longer defined";
                    return false;
                }

                // The index update persists, so later IsEnabled and Execute calls start from the
                // new position.
                index = foundIndex;
            }

            error = null;
            return true;
        }

        public void Execute()
        {
            Diagnostics2.Log.b(string.Format("Running custom shortcut #{0}...", index));
            ProjectContextInfo info = project.GetProjectContext(true);
            if (info == null)
                throw new Exception("Failed to obtain the project context for the action");

            string error;
            // Failures are thrown rather than returned, so the caller of Execute receives the
            // error text as the exception message.
            if (!TryResolveShortcut(info, out error))
                throw new Exception(error);

            info.CustomShortcuts.Run(index);
        }

        public bool IsEnabled
        {
            get
            {
                // Any exception during these checks, including from TryResolveShortcut, makes the
                // command disabled instead of propagating.
                try
                {
                    if (project.IsDisposed)
                        return false;
                    // The scope setting is read on every query, so changing it disables commands
                    // for projects that fall out of scope.
                    if (!project.MatchesScope(ServiceLocator.SettingsAccess.p1().Common.GUI.CustomShortcutScope))
                        return false;

                    ProjectContextInfo info = project.GetProjectContext(false);
                    // A different info object than the one captured at construction keeps this
                    // command disabled.
                    if (info != contextInfo)
                        return false;

                    string error;
                    if (!TryResolveShortcut(info, out error))
                        return false;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public override string ToString()
        {
            // A null suffix concatenates as empty, so single-project labels are just the shortcut
            // name.
            return name + suffix;
        }
    }

    /// <summary>
    /// Opens the custom shortcut settings of a project.
    /// </summary>
    private class ConfigureShortcutsCommand : IShortcutCommand
    {
        private readonly AddInController controller;
        private ProjectContextTracker.ProjectContext project;

        public ConfigureShortcutsCommand(AddInController controller, ProjectContextTracker.ProjectContext project)
        {
            this.controller = controller;
            this.project = project;
        }

        public bool IsEnabled
        {
            get
            {
                // Enabled only while the project matches the current scope setting; disposal of
                // the project is not checked here.
                return project.MatchesScope(ServiceLocator.SettingsAccess.p1().Common.GUI.CustomShortcutScope);
            }
        }

        public void Execute()
        {
            // Hands the project and the shortcuts page type to ExecuteForProject.
            AddInController.GDBProjectProperties.ExecuteForProject(controller, project.Project, typeof(CustomShortcutsPropertyPage.Stub));
        }

        public override string ToString()
        {
            return "Configure shortcuts for " + project.DisplayName + "...";
        }
    }

    /// <summary>
    /// Starts a debug session with one of the project's alternate debugger setups.
    /// </summary>
    private class AlternateDebuggerCommand : MenuItemModel
    {
        /// <summary>
        /// Label copied from the setup at construction and returned unchanged by ToString.
        /// </summary>
        private string commandName;
        private AlternateDebuggerSetup setup;
        private int index;
        private ProjectContextTracker.ProjectContext project;
        private AddInController controller;

        public AlternateDebuggerCommand(AddInController controller, ProjectContextTracker.ProjectContext project, AlternateDebuggerSetup setup, int index)
        {
            commandName = setup.CommandName;
            this.setup = setup;
            this.index = index;
            this.project = project;
            this.controller = controller;
        }

        public void Execute()
        {
            try
            {
                // Options are resolved from the project and the setup's index, not from the setup
                // object; the setup itself is consulted only for EmbeddedAttach.
                GDBSessionLaunchOptions options = LaunchOptionsResolver.Resolve(controller, project.Project, index);
                // EmbeddedAttach is only ever forced on here; when the setup does not ask for it,
                // the resolver's value stands.
                if (setup.EmbeddedAttach)
                    options.EmbeddedAttach = true;
                controller.StartDebugSession(options, false);
            }
            catch (Exception ex)
            {
                // Exceptions are caught and passed to ErrorReporter2, so none leave Execute.
                ErrorReporter2.y(ex);
            }
        }

        public override string ToString()
        {
            return commandName;
        }
    }

    /// <summary>
    /// Adds an enabled state to MenuItemModel for the commands EnumerateCommands yields.
    /// </summary>
    public interface IShortcutCommand : MenuItemModel
    {
        bool IsEnabled { get; }
    }
}
