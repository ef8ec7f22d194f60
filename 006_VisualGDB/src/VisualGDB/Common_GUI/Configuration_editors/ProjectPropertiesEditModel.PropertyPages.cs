/*
 * Builds, selects and exports the property pages of a project configuration editor.
 * BuildPropertyPageList assembles the page tags for a settings context. PropertyPages builds the
 * pages lazily and restores the last selected page by its text. The SelectedPage setter saves the
 * outgoing page, then creates and imports the new one. GetCurrentSettings exports the selected
 * page into the project settings and rebuilds currentSettings from them. The counters exportDepth
 * and loadedPageCount block reentrant selection during an export and stop settings events raised
 * during a page load from marking the model unsaved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using GalleRio;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel: INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// When a debugger setup is edited, the info comes from the current settings' BuildInfo,
        /// which gives null if currentSettings is null or BuildInfo has another type. Otherwise a
        /// new one is created from the project item.
        /// </summary>
        virtual protected IDELevelProjectInfoForPropertyEditing CollectIDELevelInfo()
        {
            if (debuggerSetup != null)
                return ((ProjectInfo2)currentSettings)?.BuildInfo as IDELevelProjectInfoForPropertyEditing;

            return ProjectInfoFactory.CreatePropertyEditingInfo(project.Item, false);
        }

        virtual protected void SaveSettingsFile(string fileName)
        {
            // This call throws on failure, so the edited files below are written only after the
            // settings file has been saved.
            editContext.projectSettings.SaveAsOrThrow(fileName, true);
            // Files edited on the pages are written together with the settings that refer to them.
            currentSettings?.UnsavedFiles.SaveAll();
        }

        /// <summary>
        /// Asks for confirmation only when the configuration is not already make-based. Declining
        /// returns before anything is converted.
        /// </summary>
        public void RepairConfiguration()
        {
            if (project.Settings == null)
                throw new Exception("Cannot repair non-VC++ configurations");

            if (project.Settings?.IsMakefileConfiguration != true)
            {
                if (!MessageDialogs.AskWarning("The " + project.Project.NameIncludingPlatform + " configuration will be converted to a make-based configuration. All Microsoft Compiler/Linker settings will be lost. Do you want to continue?", new object[0]))
                    return;
            }

            IMakeConfiguration conf2repair = project.Settings.ConvertToMakefileConfiguration();

            // Points the main executable at the edit context's file name inside the project
            // directory; for example, a fileName of C:\x\app.elf gives $(ProjectDir)app.elf. The
            // flag is then cleared, so a later repair skips this step.
            if (editContext.isEnabled)
            {
                conf2repair.MainExecutable = "$(ProjectDir)" + Path.GetFileName(editContext.fileName);
                editContext.isEnabled = false;
            }

            // The flag is cleared after the call, so a second repair skips this step, as above.
            if (editContext.isSaved)
            {
                g(conf2repair);
                editContext.isSaved = false;
            }

            // Raises RepairHint so bound views re-read it after the conversion.
            propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs("RepairHint"));
        }

        /// <summary>
        /// Display order comes from sorting with CompareByOrder at the end, not from the order of
        /// the Add calls. With a debugger setup, only subsystem pages of kind c and the admin debug
        /// customization page are included.
        /// </summary>
        private static List<ConfigExporter> BuildPropertyPageList(ProjectContext3 settings, PageHost model, IProjectConfigurationView conf, bool addDebuggerGeneralTab, AlternateDebuggerSetup debugSetup)
        {
            bool isMakeBased = conf?.Settings is IMakeConfiguration;
            // A null conf or null settings gives false here, as does a macro that expands to empty
            // text.
            bool hasSettingsFile = !string.IsNullOrEmpty(conf?.Settings?.ExpandMacros("$(VisualGDBSettingsFile)"));
            bool isCMake = conf?.Item is CMakeProject;

            List<ConfigExporter> rv = new List<ConfigExporter>();

            foreach (SubsystemKind s in new[] { SubsystemKind.b, SubsystemKind.a, SubsystemKind.c })
            {
                if (debugSetup != null && s != SubsystemKind.c)
                    continue;

                IResourceHolder propertyPages = settings.GetSubsystemByKind(s);
                IValueConverter2 converter = settings.GetFactoryByKind(s);
                IStateHolder state = settings.GetStateHolder(s);
                // The subsystem's resources are applied to a collector. Each page it gathers
                // becomes a tag that carries this subsystem's kind, state holder and converter.
                var collector = new PageCollector(settings);
                propertyPages.Apply(collector);

                foreach (IPropertyPageProvider2 wellKnownPage in collector)
                    rv.Add(new ConfigExporter.ConfigurationPageTag(settings.PendingChanges, debugSetup) { Kind = s, StateHolder = state, Factory = converter, pageSettings = wellKnownPage });
            }

            if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                rv.Add(new ConfigExporter.DebugCustomizationPageTag(new DebugCustomizationPropertyPage.Stub(), debugSetup));
            if (debugSetup == null)
            {
                if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                {
                    rv.Add(new ConfigExporter.StandalonePageTag(new UserVariablesPropertyPage.Stub()));
                    if (isMakeBased || hasSettingsFile || isCMake)
                        rv.Add(new ConfigExporter.StandalonePageTag(new BuildCustomizationPropertyPage.Stub()));

                    if (addDebuggerGeneralTab)
                        rv.Add(new ConfigExporter.StandalonePageTag(new DebuggerSetupsSettingsPage.Stub()));
                    rv.Add(new ConfigExporter.StandalonePageTag(new CustomShortcutsPropertyPage.Stub()));
                }

                // Special toolchains always get the terminal page. Other toolchains get it only
                // when the admin flag is on, and the constructor argument differs between the two
                // cases.
                if (settings.UsesSpecialToolchain)
                    rv.Add(new ConfigExporter.StandalonePageTag(new RawTerminalSettingsPage.Stub(true)));
                else if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                    rv.Add(new ConfigExporter.StandalonePageTag(new RawTerminalSettingsPage.Stub(false)));

                // Make-based configurations get the directories page. Other configurations get the
                // MSBuild page only with a valid primary host and either a settings file or a
                // CMake project.
                if (isMakeBased)
                    rv.Add(new ConfigExporter.SettingsPageTag(model) { pageSettings = new IntelliSenseDirectoriesPage.PageFactory() });
                else if (settings.HasValidPrimaryHost && (hasSettingsFile || isCMake))
                    rv.Add(new ConfigExporter.SettingsPageTag(model) { pageSettings = new MSBuildIntelliSenseSettingsPage.Stub() });

                rv.Add(new ConfigExporter.SettingsPageTag(model) { pageSettings = new IntelliSenseSettingsPage.Stub() });
                rv.Add(new ConfigExporter.SettingsPageTag(model) { pageSettings = new CodeAnalyzersSettingsPage.Stub() });
            }

            rv.Sort(ConfigExporter.CompareByOrder);
            return rv;
        }

        public ProjectContext3 GetCurrentSettings()
        {
            // isInitialized is true only after a change has been recorded since the last page
            // load, so an unedited page is not exported. A nonzero exportDepth stops nested calls
            // from exporting again.
            if (isInitialized && exportDepth == 0)
            {
                var page = SelectedPage;
                if (page != null)
                {
                    var ptag = page as ConfigExporter;
                    if (ptag != null)
                    {
                        try
                        {
                            // The raised depth also makes SelectedPage ignore assignments made
                            // during Export. The finally restores the depth even if Export throws.
                            ++exportDepth;
                            ptag.Export(currentSettings, editContext.projectSettings);

                            // Rebuilds the context from the settings the page has just written,
                            // passing the previous context to the constructor.
                            currentSettings = new ProjectContext3(editContext.projectSettings, currentSettings, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
                        }
                        finally
                        {
                            --exportDepth;
                        }
                    }
                }
            }

            return currentSettings;
        }

        private void MarkChanged(ProjectOptionFlags flags)
        {
            // Changes reported while a page is loading are ignored, so importing values into a
            // page does not mark the model unsaved. The flags argument is not consulted.
            if (loadedPageCount > 0)
                return;

            isInitialized = true;
            Unsaved = true;
        }

        private void OnSettingsChanged(object sender, ProjectOptionFlags flags)
        {
            MarkChanged(flags);
        }

        public IOnDemandPropertyPage SelectedPage
        {
            get
            {
                return selectedPageItem;
            }
            set
            {
                // Reselecting the same page, assigning null, or assigning during an export are all
                // ignored without an error.
                if (value == selectedPageItem)
                    return;

                if (value == null)
                    return;

                if (exportDepth != 0)
                    return;

                var newpage = value as ConfigExporter;
                if (newpage == null)
                    throw new ArgumentException("Selected property page is not a PropertyPageTagBase");

                if (selectedPageItem != null)
                {
                    // The outgoing page is saved only if edits were recorded. A save failure is
                    // reported, and the switch still goes ahead.
                    if (isInitialized)
                    {
                        // The outgoing page is saved before the new one is created, and only when
                        // edits were recorded since the last load. The guard may replace the
                        // target page, so newpage is re-read from guard.TargetPage afterwards.
                        using (var guard = new EditScope(this) { TargetPage = newpage })
                        {
                            try
                            {
                                SaveSettings(selectedPageItem, guard);
                            }
                            catch (Exception ex)
                            {
                                MessageDialogs.HandleException(ex);
                            }
                            newpage = guard.TargetPage;
                        }
                    }
                }

                FrameworkElement wpf = null;

                try
                {
                    // While loadedPageCount is positive, MarkChanged ignores events raised during
                    // creation and import. isInitialized is also cleared in the finally, so the
                    // new page starts with no pending edits.
                    ++loadedPageCount;
                    isInitialized = false;

                    newpage.CreatePageIfMissing(currentSettings, new SettingsChangedHandler(OnSettingsChanged), this, Context);

                    if (editContext.projectSettings != null)
                    {
                        wpf = newpage.WPFControl as FrameworkElement;
                        // A control that is not yet loaded gets its values imported on its Loaded
                        // event, reading currentSettings as it stands when that event fires.
                        if (wpf != null && !wpf.IsLoaded)
                            wpf.Loaded += (o1, e1) => newpage.Import(currentSettings, editContext.projectSettings);
                        else
                            newpage.Import(currentSettings, editContext.projectSettings);
                    }

                    // The last page name is stored separately for debugger-setup editing and
                    // normal editing, matching the lookup in PropertyPages.
                    if (debuggerSetup != null)
                        CommonGUIPreferences.Instance.LastSelectedPageNameForDebugSetup = newpage.Text;
                    else
                        CommonGUIPreferences.Instance.LastSelectedPageName = newpage.Text;
                }
                catch (Exception ex)
                {
                    // A page whose creation or import throws is replaced by a FailedPageTag
                    // holding the exception, so the selection still changes.
                    newpage = new FailedPageTag(ex);
                }
                finally
                {
                    --loadedPageCount;
                    isInitialized = false;
                }

                selectedPageItem = newpage;
                propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs("SelectedPage"));
            }
        }

        public ObservableCollection<IOnDemandPropertyPage> PropertyPages
        {
            get
            {
                // The pages are built once, under an edit scope. Then the page whose Text matches
                // the remembered name is selected, skipping failed pages, or the first page if
                // none matches.
                if (pages == null)
                {
                    string savedSelection;

                    using (var scope = new EditScope(this))
                        BuildPages(null, scope);

                    CommonGUIPreferences.Refresh();
                    if (debuggerSetup == null)
                        savedSelection = CommonGUIPreferences.Instance.LastSelectedPageName;
                    else
                        savedSelection = CommonGUIPreferences.Instance.LastSelectedPageNameForDebugSetup;

                    try
                    {
                        SelectedPage = pages.FirstOrDefault(x => (x.Text == savedSelection) && !(x is FailedPageTag)) ?? pages.FirstOrDefault();
                    }
                    catch
                    {
                        // If that selection throws, the first page is tried instead. An empty list
                        // yields null, which the setter ignores.
                        SelectedPage = pages.FirstOrDefault();
                    }
                }

                return pages;
            }
        }

        /// <summary>
        /// Sets the selection and raises SelectedPage without the save, load and preference steps
        /// that the SelectedPage setter performs.
        /// </summary>
        private void SetSelectedPageItem(ConfigExporter newValue)
        {
            this.selectedPageItem = newValue;
            propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs("SelectedPage"));
        }
    }
}
