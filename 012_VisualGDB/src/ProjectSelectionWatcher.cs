/*
 * Tracks Visual Studio selection and startup-project changes and manages a package's menu commands
 * around them. The constructor subscribes to selection events and adds a placeholder MenuCommand
 * for each descriptor whose visibility rule passes the gating flags. The Register and Add methods
 * later swap each placeholder for the real command through ReplaceCommand. Startup-project
 * changes, either pushed to OnElementValueChanged or pulled by RefreshStartupProject, update
 * CurrentProject and raise ProjectChanged. ApplyProjectSettings then pushes project settings into
 * the commands and handlers collected during registration, and Dispose unadvises the selection
 * events.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

internal class ProjectSelectionWatcher : IVsSelectionEvents, IDisposable
{
    private readonly Microsoft.VisualStudio.Shell.OleMenuCommandService commandService;
    private readonly IVsMonitorSelection monitorSelection;
    private uint selectionEventsCookie;
    /// <summary>
    /// Project-aware commands that passed the gating in RegisterGuidCommand; ApplyProjectSettings
    /// reapplies project-specific visibility to each of them.
    /// </summary>
    protected List<ProjectAwareMenuCommand> visibilityCommands = new List<ProjectAwareMenuCommand>();
    /// <summary>
    /// Each handler receives the project settings in ApplyProjectSettings, after the command
    /// visibility pass.
    /// </summary>
    protected List<SettingsAwareHandler> settingsHandlers = new List<SettingsAwareHandler>();

    /// <summary>
    /// Maps a UI context cookie to the listeners whose d_2 flag mirrors that context's active
    /// state; several listeners can share one cookie.
    /// </summary>
    Dictionary<uint, List<UiContextListener>> contextListeners = new Dictionary<uint, List<UiContextListener>>();
    /// <summary>
    /// Placeholders keyed by CommandID. An entry lives only until ReplaceCommand installs the real
    /// command for that ID, so a remaining entry means the command was never replaced.
    /// </summary>
    Dictionary<System.ComponentModel.Design.CommandID, System.ComponentModel.Design.MenuCommand> placeholderCommands = new Dictionary<System.ComponentModel.Design.CommandID, System.ComponentModel.Design.MenuCommand>();
    /// <summary>
    /// Gating flags fixed at construction: they decide which descriptors get placeholders and which
    /// project-aware commands RegisterGuidCommand hides.
    /// </summary>
    readonly bool primaryEnabled;
    readonly bool secondaryEnabled;
    readonly bool extendedEnabled;

    /// <summary>Whether the main command set is switched on (the session host reports it as CommandsAvailable).</summary>
    public bool CommandsEnabled => primaryEnabled;
    /// <summary>
    /// Raised before a placeholder re-dispatches and when the settings command runs.
    /// </summary>
    Action commandInvoking;

    public ProjectSelectionWatcher(Microsoft.VisualStudio.Shell.OleMenuCommandService menuCommandService, IVsMonitorSelection selection, CommandDescriptor2[] descriptors)
    {
        commandService = menuCommandService;
        monitorSelection = selection;
        // The cookie is kept so Dispose can unadvise exactly this subscription.
        monitorSelection.AdviseSelectionEvents(this, out selectionEventsCookie);

        Guid contextGuid = new Guid("{ADFC4E60-0397-11D1-9F4E-00A0C911004F}");
        // Caches this context's cookie so OnCmdUIContextChanged can mirror its state into
        // IsProjectContextActive.
        monitorSelection.GetCmdUIContextCookie(ref contextGuid, out projectContextCookie);
        // Starts with every bit set; the registry read below can overwrite it.
        FeatureFlags.FeatureFlag flags = unchecked((FeatureFlags.FeatureFlag)(-1));
        try
        {
            // CreateSubKey opens the key or creates it if absent; any exception in this block is
            // swallowed and construction continues with the default.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\VisualKernel\Settings");
            object value = key.GetValue("FlagsV4");
            if (value is int)
                flags = (FeatureFlags.FeatureFlag)(int)((int)value ^ 0xEBAE8A68L /* 3969194280 */);
        }
        catch
        {
        }
        // The gating values are fixed here (primary and secondary on, extended off) and copied
        // into readonly fields, so later registration uses the same values.
        bool primary = true;
        bool secondary = true;
        bool extended = false;
        primaryEnabled = primary;
        secondaryEnabled = secondary;
        extendedEnabled = extended;

        // With the values above, a descriptor with rule d gets no placeholder, while rules e and a
        // do.
        foreach (CommandDescriptor2 descriptor in descriptors)
            if (descriptor.IsVisible(primary, secondary, extended))
            {
                // The ID is built from the enum type's GUID and the value's number, e.g.
                // (CommandGroupId)4139 becomes (typeof(CommandGroupId).GUID, 4139).
                System.ComponentModel.Design.CommandID id = new System.ComponentModel.Design.CommandID(descriptor.Command.GetType().GUID, Convert.ToInt32(descriptor.Command));
                System.ComponentModel.Design.MenuCommand placeholder = new System.ComponentModel.Design.MenuCommand(OnPlaceholderCommand, id);
                placeholderCommands[id] = placeholder;
                commandService.AddCommand(placeholder);
            }
    }
    /// <summary>
    /// Pairs a hierarchy with its automation project; both are null when the startup project value
    /// is not a hierarchy.
    /// </summary>
    public struct ProjectSelection
    {
        public IVsHierarchy Hierarchy;
        public EnvDTE.Project Project;

        public ProjectSelection(IVsHierarchy hierarchy, Project project)
        {
            this.Hierarchy = hierarchy;
            this.Project = project;
        }
    }

    /// <summary>
    /// Handler for placeholders that are still invoked: raises CommandInvoking, then re-dispatches
    /// the ID only when a real command has taken it over.
    /// </summary>
    private void OnPlaceholderCommand(object sender, EventArgs e)
    {
        try
        {
            commandInvoking?.Invoke();

            System.ComponentModel.Design.MenuCommand command = sender as System.ComponentModel.Design.MenuCommand;
            // The command counts as not replaced if its ID is still in placeholderCommands or the
            // service still returns this very placeholder. Re-dispatching therefore happens only
            // once another command owns the ID.
            if (placeholderCommands.ContainsKey(command.CommandID) || commandService.FindCommand(command.CommandID) == command)
                throw new Exception(string.Format("Command for {0} was not replaced!", command.CommandID));

            // GlobalInvoke routes the ID through the shell, so the replacement command handles it.
            commandService.GlobalInvoke(command.CommandID);
        }
        catch (Exception ex)
        {
            // Every failure, including the not-replaced case, is reported here instead of being
            // propagated to the shell.
            ErrorReporter2.y(ex);
        }
    }

    Action<ProjectSelection> projectChanged;
    ProjectSelection currentProject;
    public event Action<ProjectSelection> ProjectChanged
    {
        // Lock-free subscribe: combines with a snapshot and retries if another thread changed the
        // field between the read and CompareExchange.
        add { Action<ProjectSelection> combined = null; Action<ProjectSelection> current; do { current = projectChanged; combined = (Action<ProjectSelection>)Delegate.Combine(current, value); } while (current != System.Threading.Interlocked.CompareExchange<Action<ProjectSelection>>(ref projectChanged, combined, current)); }

        remove { Action<ProjectSelection> combined = null; Action<ProjectSelection> current; do { current = projectChanged; combined = (Action<ProjectSelection>)Delegate.Remove(current, value); } while (current != System.Threading.Interlocked.CompareExchange<Action<ProjectSelection>>(ref projectChanged, combined, current)); }
    }

    public ProjectSelection CurrentProject
    {
        get
        {
            return currentProject;
        }
        private set
        {
            currentProject = value;
        }
    }

    private readonly uint projectContextCookie;
    /// <summary>
    /// Sets d_2 on every listener registered for the cookie. Listener exceptions are swallowed, so
    /// the project-context flag is still updated and S_OK is still returned.
    /// </summary>
    public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
    {
        try
        {
            List<UiContextListener> listeners;
            if (contextListeners.TryGetValue(dwCmdUICookie, out listeners) && listeners != null)
                foreach (UiContextListener listener in listeners)
                    listener.d_2 = fActive != 0;
        }
        catch
        {
        }

        if (dwCmdUICookie == projectContextCookie)
            IsProjectContextActive = fActive != 0;

        return Microsoft.VisualStudio.VSConstants.S_OK;
    }
    IVsHierarchy selectedHierarchy;
    public IVsHierarchy SelectedHierarchy
    {
        get
        {
            return selectedHierarchy;
        }
        private set
        {
            selectedHierarchy = value;
        }
    }
    bool isProjectContextActive;
    public bool IsProjectContextActive
    {
        get
        {
            return isProjectContextActive;
        }
        private set
        {
            isProjectContextActive = value;
        }
    }
    /// <summary>
    /// Handles only startup-project changes. A null or non-hierarchy value still publishes a
    /// selection whose hierarchy and project are both null.
    /// </summary>
    public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
    {
        if (elementid == ((uint)Microsoft.VisualStudio.VSConstants.VSSELELEMID.SEID_StartupProject))
        {
            object extObject = null;
            IVsHierarchy hierarchy = varValueNew as IVsHierarchy;
            if (hierarchy != null)
                hierarchy.GetProperty(Microsoft.VisualStudio.VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject);

            SetCurrentProject(hierarchy, extObject as EnvDTE.Project);
        }

        return Microsoft.VisualStudio.VSConstants.S_OK;
    }
    /// <summary>
    /// CurrentProject is set before ProjectChanged fires, so handlers reading it see the new
    /// selection.
    /// </summary>
    private void SetCurrentProject(IVsHierarchy hierarchy, Project project)
    {
        ProjectSelection selection = new ProjectSelection(hierarchy, project);
        this.CurrentProject = selection;

        projectChanged?.Invoke(selection);
    }
    /// <summary>
    /// Records only the new hierarchy; the item id, multi-selection and selection container are
    /// ignored.
    /// </summary>
    public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
    {
        SelectedHierarchy = pHierNew;

        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the automation object of the current item. If there is none and the hierarchy is a
    /// HierarchyBase, it returns an ItemKey for the item instead. Returns null when there is no
    /// hierarchy or anything throws.
    /// </summary>
    public object GetSelectedItem()
    {
        try 
        {	        
            object extObject = null;
            IntPtr hierarchyPointer, containerPointer;
            uint itemId;
            IVsMultiItemSelect multiSelect;
            monitorSelection.GetCurrentSelection(out hierarchyPointer, out itemId, out multiSelect, out containerPointer);

            if (hierarchyPointer != IntPtr.Zero)
            {
                // The raw IUnknown pointer is wrapped as a managed IVsHierarchy; the as-cast
                // yields null if it does not implement that interface.
                IVsHierarchy hierarchy = System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(hierarchyPointer, typeof(IVsHierarchy)) as IVsHierarchy;
                if (hierarchy != null)
                    hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject);

                // Fallback for hierarchies that expose no automation object for the item.
                if (extObject == null)
                {
                    HierarchyBase ownHierarchy = hierarchy as HierarchyBase;
                    if (ownHierarchy != null)
                        return new ItemKey(ownHierarchy, itemId);
                }
            }
            return extObject;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Replaces targat command with another VSCommand
    /// </summary>
    private void ReplaceCommand(System.ComponentModel.Design.MenuCommand command)
    {
        System.ComponentModel.Design.MenuCommand placeholder;

        // An ID with no placeholder is simply added; otherwise the placeholder is removed first so
        // the ID is free for the real command.
        if (placeholderCommands.TryGetValue(command.CommandID, out placeholder))
        {
            // Dropping the dictionary entry is what lets OnPlaceholderCommand treat the ID as
            // replaced.
            placeholderCommands.Remove(command.CommandID);
            commandService.RemoveCommand(placeholder);
        }

        commandService.AddCommand(command);
    }

    /// <summary>
    /// Does nothing for an empty GUID or a failed cookie lookup (negative HRESULT). The listener's
    /// flag is seeded from the current context state rather than waiting for the next change.
    /// </summary>
    private void RegisterContextListener(Guid contextGuid, UiContextListener listener)
    {
        if (contextGuid == Guid.Empty)
            return;

        unchecked
        {
            uint cookie;

            if (monitorSelection.GetCmdUIContextCookie(ref contextGuid, out cookie) < 0)
                return;

            if (contextListeners.ContainsKey(cookie))
                contextListeners[cookie].Add(listener);
            else
                contextListeners[cookie] = new List<UiContextListener>() { listener };

            int active;
            if (monitorSelection.IsCmdUIContextActive(cookie, out active) >= 0)
                listener.d_2 = active != 0;
        }
    }

    /// <summary>
    /// A project-aware command is hidden and left out of visibilityCommands when its rule needs a
    /// flag that is off. For example, UsesDefaultVisibility with extendedEnabled false hides it for
    /// good, since ApplyProjectSettings never reaches it. Every command is still installed and
    /// listens to its context.
    /// </summary>
    public void RegisterGuidCommand(ExecutableMenuCommand command)
    {
        ProjectAwareMenuCommand projectAware = command as ProjectAwareMenuCommand;

        if (projectAware != null)
        {
            if (projectAware.UsesDefaultVisibility && !extendedEnabled)
                projectAware.IsVisibleRequested = false;
            else if (projectAware.VisibilityRule == ProjectAwareMenuCommand.VisibilityCondition.PreserveCurrent && !primaryEnabled)
                projectAware.IsVisibleRequested = false;
            else if (projectAware.VisibilityRule == ProjectAwareMenuCommand.VisibilityCondition.PreserveCurrentAlt && !secondaryEnabled)
                projectAware.IsVisibleRequested = false;
            else
                visibilityCommands.Add(projectAware);
        }

        ReplaceCommand(command);
        RegisterContextListener(command.CommandGuid, command);
    }

    /// <summary>
    /// Installs the command and ties its state to the UI context named by its CommandGuid.
    /// </summary>
    public void RegisterMenuItem(PackageMenuCommand command)
    {
        ReplaceCommand(command);
        RegisterContextListener(command.CommandGuid, command);
    }

    /// <summary>
    /// Installs the command without a context listener.
    /// </summary>
    public void AddPlainCommand(DynamicMenuItem command)
    {
        ReplaceCommand(command);
    }

    /// <summary>
    /// Replaces or adds each command of the set in enumeration order.
    /// </summary>
    public void AddCommandGroup(MenuCommandSet commandSet)
    {
        foreach (System.ComponentModel.Design.MenuCommand command in commandSet.Commands)
            ReplaceCommand(command);
    }

    /// <summary>
    /// Zeroing the cookie makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        if (monitorSelection != null && selectionEventsCookie != 0)
        {
            monitorSelection.UnadviseSelectionEvents(selectionEventsCookie);
            selectionEventsCookie = 0;
        }
    }

    /// <summary>
    /// The first exception stops the remaining commands and handlers and is only logged.
    /// </summary>
    public void ApplyProjectSettings(AndroidProjectKind kind, VisualGDB.VisualGDBProjectSettings2 settings)
    {
        try
        {
            foreach (ProjectAwareMenuCommand command in visibilityCommands)
                command.ApplyProjectSpecificVisibility(kind, settings, extendedEnabled);

            foreach (SettingsAwareHandler handler in settingsHandlers)
                handler.a(settings);
        }
        catch (Exception ex)
        {
            Diagnostics2.DebugLog.h(ex, "failed to handle startup project change");
        }
    }

    public void Reset()
    {}

    /// <summary>
    /// ID 4161 is not in CommandTable, so the command is added directly instead of through
    /// ReplaceCommand.
    /// </summary>
    public void AddSettingsCommand()
    {
        System.ComponentModel.Design.CommandID id = new System.ComponentModel.Design.CommandID(typeof(CommandGroupId).GUID, 4161);
        commandService.AddCommand(new System.ComponentModel.Design.MenuCommand(new System.EventHandler(this.OnSettingsCommand), id));
    }

    /// <summary>
    /// Pulls the current startup project. It publishes only when the project object differs by
    /// reference from the stored one; a null hierarchy or failed property lookup leaves
    /// CurrentProject unchanged.
    /// </summary>
    public void RefreshStartupProject()
    {
        try
        {
            object value;

            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(monitorSelection.GetCurrentElementValue((uint)Microsoft.VisualStudio.VSConstants.VSSELELEMID.SEID_StartupProject, out value)))
            {
                IVsHierarchy hierarchy = value as IVsHierarchy;

                if (hierarchy != null)
                {
                    object extObject;
                    if (Microsoft.VisualStudio.ErrorHandler.Succeeded(hierarchy.GetProperty(Microsoft.VisualStudio.VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject)))
                    {
                        EnvDTE.Project project = extObject as EnvDTE.Project;
                        if (project != this.CurrentProject.Project)
                        {
                            this.SetCurrentProject(hierarchy, project);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.VsLog.h(ex, "failed to handle startup project change");
        }
    }

    private void OnSettingsCommand(object sender, EventArgs e)
    {
        ServiceLocator.j2(new System.Threading.ThreadStart(RaiseCommandInvoking));
    }

    private void RaiseCommandInvoking()
    {
        commandInvoking?.Invoke();
    }

    public event Action CommandInvoking
    {
        // Same compare-and-swap retry loop as ProjectChanged, applied to commandInvoking.
        add { Action combined = null; Action current; do { current = commandInvoking; combined = (Action)Delegate.Combine(current, value); } while (current != System.Threading.Interlocked.CompareExchange<Action>(ref commandInvoking, combined, current)); }

        remove { Action combined = null; Action current; do { current = commandInvoking; combined = (Action)Delegate.Remove(current, value); } while (current != System.Threading.Interlocked.CompareExchange<Action>(ref commandInvoking, combined, current)); }
    }
}
