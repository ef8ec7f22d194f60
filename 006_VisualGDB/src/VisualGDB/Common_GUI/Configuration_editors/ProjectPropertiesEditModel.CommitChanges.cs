/*
 * Commits the properties editor's edits. The selected page is saved, pending changes are applied
 * to the project, the page state is written back, and then the settings file is saved. An optional
 * transform request runs against a freshly built ProjectContext3, after which the pages are marked
 * for rebuilding. Unless ForCommit is set, the page list is rebuilt when needed and the page with
 * the previously selected title is reselected. When a transform targets a VisualGDB project, the
 * file save waits until after that reselection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        public void CommitChanges(bool ForCommit = false, OneWayTransformRequest transformRequest = null, string savedFileName = null, Action beforeSaving = null)
        {
            SaveAttempted = true;
            bool rebuildPages = false;
            SaveResult? saveResult = null;
            VisualGDBProjectSettings2 settingsBeforeEditing = editContext.projectSettings;

            // The file name falls back from the argument to the settings' SavedFileName, then
            // savedNameFallback, then fileName; the first non-null value wins.
            if (savedFileName == null)
                savedFileName = settingsBeforeEditing.SavedFileName ?? editContext.savedNameFallback ?? editContext.fileName;

            if (currentSettings != null)
            {
                // Only an initialized model with a selected page saves that page; otherwise
                // unapplied pending changes mean the page list is stale, so it is marked for
                // rebuilding.
                if (isInitialized && selectedPageItem != null)
                {
                    using (EditScope scope = new EditScope(this))
                        saveResult = SaveSettings(selectedPageItem, scope);
                }
                else if (!currentSettings.PendingChanges.IsEmpty)
                {
                    rebuildPages = true;
                }

                currentSettings.ApplyPendingChanges(project.Item, project);
                // Build context is reapplied only when the page save reports that the toolchain
                // was tested.
                if (saveResult.HasValue && saveResult.Value.ToolchainTested)
                {
                    List<string> list_string;
                    currentSettings.ApplyBuildContext(activePageState.BuildContext, out list_string);
                    activePageState.OnBuildContextChanged(null, ProjectOptionFlags.None);
                }
                activePageState.SaveTo(project);
            }

            bool saveDeferred = false;
            if (beforeSaving != null)
                beforeSaving.Invoke();

            // For a transformed VisualGDB project the file is written at the end instead of here;
            // otherwise a non-null debuggerSetup means no settings file is written.
            if (transformRequest != null && currentSettings.IsVisualGdbProject)
                saveDeferred = true;
            else if (debuggerSetup == null)
                SaveSettingsFile(savedFileName);

            isInitialized = false;
            if (transformRequest != null)
            {
                // The transform works on a context rebuilt from settingsBeforeEditing, so changes
                // still pending would be lost; the commit aborts instead.
                if (currentSettings != null && currentSettings.PendingChanges != null && !currentSettings.PendingChanges.IsEmpty)
                    throw new Exception("Internal error: cannot commit some of the pending changes. Please re-open the properties dialog.");

                CompletionFlag completion = new CompletionFlag();
                currentSettings = new ProjectContext3(settingsBeforeEditing, null, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
                transformRequest.Invoke(project, currentSettings, completion);

                IGdbSessionHost sessionHost = HostHelpers.AppServices.ProjectRegistry;
                if (sessionHost != null)
                    sessionHost.ResetBuildPane();

                // A second context is built after the transform. Build context is reapplied only
                // if the transform set its completion flag, and any failure is shown in a dialog
                // rather than rethrown.
                currentSettings = new ProjectContext3(settingsBeforeEditing, null, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
                if (completion.IsCompleted)
                {
                    try
                    {
                        List<string> list_string1;
                        currentSettings.ApplyBuildContext(activePageState.BuildContext, out list_string1);
                        activePageState.SaveTo(project);
                    }
                    catch (Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                    }
                }
                rebuildPages = true;
            }

            if (!ForCommit)
            {
                if (currentSettings != null)
                {
                    PageSelector selector = new PageSelector();
                    selector.Title = selectedPageItem?.Text;
                    if (rebuildPages)
                    {
                        using (EditScope scope = new EditScope(this))
                            BuildPages(currentSettings, scope);
                    }
                    // Pages are matched by the previous selection's title; if none match, pages[0]
                    // is used, which needs a non-empty list.
                    SelectedPage = pages.FirstOrDefault<IOnDemandPropertyPage>(selector.Matches) ?? pages[0];
                }
            }

            if (saveDeferred)
                SaveSettingsFile(savedFileName);

            Unsaved = false;
        }
    }
}
