/*
 * Runs the new-Linux-project wizard and turns the user's choices into a project on disk.
 * CreateWizardWindow builds eleven page controllers that share one LinuxWizardState through a
 * WizardHandlers instance: each page's ConfigurePage handler copies state into the page and its
 * ExportData handler copies the page back into state. UpdatePageVisibility enables or disables
 * pages from the project-type and target choices, and WizardFinishing fills state.Completion with
 * enumerated sources and mapped include directories. DoRunWizardOrThrowException then either
 * writes a .vgdbcmake project for the CMake project system or creates an MSBuild or Make project
 * through CreateProject, whose SettingsGenerator callbacks call CreateProjectSettings for each
 * configuration. Cancelling, or declining to continue after an error, ends in
 * OperationCanceledException.
 */
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// Wizard entry point for Linux projects; the ProjectWizardBase helpers (CreateMSBuildProject,
/// CreateMakeProject, ImportVirtualFolder) do the generic project creation, and this class supplies
/// the Linux-specific state, build subsystems and settings.
/// </summary>
public class LinuxProjectWizard : ProjectWizardBase {
    /// <summary>
    /// Set by DoRunWizardOrThrowException when an imported project's sources were downloaded from
    /// the remote machine, and read by OnConfigurationCreated, which then saves a source cache for
    /// each configuration created afterwards.
    /// </summary>
    private bool generateSourceCache;

    /// <summary>
    /// Builds the wizard window and connects every page to one WizardHandlers object. The handlers
    /// need references to all controllers, not just their own, because some of them read other
    /// pages (ExportImportSource reads the target and project-type pages, UpdatePageVisibility
    /// reads several). The order of the controller array passed to the window is the order of the
    /// pages.
    /// </summary>
    private VisualGDB.WPF.Wizards.WPFWizardWindow CreateWizardWindow(VisualGDB.Wizard.Linux.LinuxWizardState state, string projectName, string projectDirectory) {
        LinuxProjectWizard.WizardHandlers handlers = new LinuxProjectWizard.WizardHandlers();
        handlers.wizardState = state;
        handlers.projectDirectory = projectDirectory;
        handlers.projectName = projectName;
        handlers.owner = this;
        // Seeded before any page runs so that the pages which receive VSProjectDirectory by ref
        // (import cross, new source, remote build) start from the caller's directory and may
        // replace it.
        handlers.wizardState.VSProjectDirectory = handlers.projectDirectory;
        // The project-type page only exports data; it needs nothing from the state, so it has no
        // ConfigurePage handler.
        handlers.projectTypeController = new VisualGDB.WPF.Wizards.Linux.LinuxProjectTypePage(handlers.projectName).Controller;
        handlers.projectTypeController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportProjectType);
        handlers.targetController = new VisualGDB.WPF.Wizards.Linux.LinuxTargetPage().Controller;
        handlers.targetController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureTargetPage);
        handlers.targetController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportTargetSettings);
        handlers.importCrossController = new VisualGDB.WPF.Wizards.Linux.LinuxImportCrossPage().Controller;
        handlers.importCrossController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureImportCross);
        handlers.importCrossController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportImportCross);
        // One intermediate object shared between pages: ExportImportSource fills it, and
        // ConfigureSourceDisposition and ConfigureNewSource later read its MainSourceDirectory and
        // MainSourceDirectoryIsRemote.
        handlers.importedSourceSettings = new VisualGDB.Wizard.Linux.LinuxImportedSourceIntermediateSettings();
        handlers.importSourceController = new VisualGDB.WPF.Wizards.Linux.LinuxImportSourcePage().Controller;
        handlers.importSourceController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureImportSource);
        handlers.importSourceController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportImportSource);
        handlers.pythonController = new VisualGDB.WPF.Wizards.Common.PythonWizardPage().Controller;
        handlers.pythonController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigurePython);
        handlers.pythonController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportPython);
        // The import and new variants of the source-disposition page are both built with the same
        // flag and CMake hint mode; UpdatePageVisibility keeps at most one of them enabled at a
        // time.
        handlers.sourceDispositionImportController = new VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionImportPage(true, VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.CMake).Controller;
        handlers.sourceDispositionImportController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureSourceDisposition);
        handlers.sourceDispositionImportController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportSourceDisposition);
        handlers.sourceDispositionNewController = new VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionNewPage(true, VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.CMake).Controller;
        handlers.sourceDispositionNewController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureNewSource);
        handlers.sourceDispositionNewController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportNewSource);
        handlers.remoteBuildController = new VisualGDB.WPF.Wizards.Linux.LinuxImportRemoteBuildPage().Controller;
        handlers.remoteBuildController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureRemoteBuild);
        handlers.remoteBuildController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportRemoteBuild);
        handlers.cmakeController = new VisualGDB.WPF.Wizards.Common.CMakeImportSourcePage().Controller;
        handlers.cmakeController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureCMakeImport);
        handlers.cmakeController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportCMakeImport);
        handlers.pathMappingController = new VisualGDB.WPF.Wizards.Common.AdvancedPathMappingPage().Controller;
        handlers.pathMappingController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigurePathMapping);
        handlers.pathMappingController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportPathMapping);
        handlers.intelliSenseController = new VisualGDB.WPF.Wizards.Common.AdvancedIntelliSensePage().Controller;
        handlers.intelliSenseController.ConfigurePage += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ConfigureIntelliSense);
        handlers.intelliSenseController.ExportData += new VisualGDB.WPF.Wizards.WPFWizardPageController.PageDelegate(handlers.ExportIntelliSense);
        // Eleven pages in a fixed order; pages that do not apply stay in the list and are switched
        // off through PageEnabled rather than removed.
        VisualGDB.WPF.Wizards.WPFWizardWindow window = new VisualGDB.WPF.Wizards.WPFWizardWindow(
            "New Linux Project",
            new VisualGDB.WPF.Wizards.WPFWizardPageController[] { handlers.projectTypeController, handlers.targetController, handlers.importCrossController, handlers.importSourceController, handlers.pythonController, handlers.sourceDispositionImportController, handlers.sourceDispositionNewController, handlers.remoteBuildController, handlers.cmakeController, handlers.pathMappingController, handlers.intelliSenseController }) { MinWidth = 900.0, MinHeight = 700.0 };
        // Completion is computed while the window is finishing, so by the time ShowWindowDialog
        // returns true, state.Completion is filled for DoRunWizardOrThrowException, CreateProject
        // and CreateBuildSubsystem.
        window.Controller.WizardFinishing += new System.EventHandler(handlers.OnWizardFinishing);
        window.Controller.UpdatePageVisibility += new System.EventHandler(handlers.UpdatePageVisibility);
        // Raised once before the window is shown so that the initial enabled flags match the
        // default choices on the project-type and target pages.
        window.Controller.RaiseUpdatePageVisibilityEvent();
        return window;
    }

    /// <summary>
    /// Builds the completion data from the final wizard state: test framework information, the list
    /// of imported source files when they can be reached locally, and the include directories
    /// mapped from the toolchain specs.
    /// </summary>
    private VisualGDB.Wizard.Linux.LinuxWizardCompletionResult CreateCompletionResult(VisualGDB.Wizard.Linux.LinuxWizardState state)
    {
        VisualGDB.Wizard.Linux.LinuxWizardCompletionResult result = new VisualGDB.Wizard.Linux.LinuxWizardCompletionResult();
        // With a test framework chosen, its platform is created for the Linux toolchain type;
        // Variables ends up null when the platform or its configurable properties are missing,
        // because of the null-conditional chain.
        if (state.TestFramework != null) {
            result.TestFramework = new TestFrameworkInfo();
            result.TestFramework.Definition = state.TestFramework;
            result.TestFramework.Platform = TestFrameworkInfo.CreateTestPlatform(state.TestFramework, BSPEngine.ToolchainType.Linux);
            result.TestFramework.Variables = result.TestFramework.Platform?.ConfigurableProperties?.GetDefaultPropertyValues();
        }

        // Sources are enumerated only for imported projects whose source mode asks for import; new
        // projects and DoNotImport leave ImportedSourceFiles unset, and CreateBuildSubsystem then
        // merges nothing.
        if (state.IsImportedProject && state.ImportedSettings.SourceMode != VisualGDB.Wizard.Linux.SourceImportMode.DoNotImport)
        {
           // Falls back to the project directory when no alternative local directory is set; for
           // example, with AlternativeSourceDirectory_Local empty and VSProjectDirectory C:\proj,
           // the scan runs in C:\proj.
           string dir = state.SourceDispositionSettings.AlternativeSourceDirectory_Local;
           if (string.IsNullOrEmpty(dir))
               dir = state.VSProjectDirectory;

           // When the directory cannot be reached, ImportedSourceFiles is left unset rather than
           // failing, so remote-only sources simply are not merged into the project.
           if (System.IO.Directory.Exists(dir))     //If can access sources locally - enumerate them.
           {
               // The last argument is true only when the import page produced CMake settings; a
               // null result is turned into an exception so that a failed scan stops the wizard.
               result.ImportedSourceFiles = VisualGDB.Common_GUI.WPF.DirectoryEnumerationWindow.FindSourcesInDir(dir, false, null, null, state.ImportedSettings.CMake != null);
                if (result.ImportedSourceFiles == null)
                    throw new System.Exception("Failed to enumerate source files in " + dir);
           }
        }

       // With direct remote access no local include mapping is done and the list is empty;
       // MappedForcedIncludes is then left as the result's constructor set it. Otherwise both
       // lists come from GetMappedIncludeDirs.
       if (state.SourceDispositionSettings.RemoteDirectoryForDirectAccess != null)
           result.MappedIncludeDirs = new System.Collections.Generic.List<string>();
       else
           result.MappedIncludeDirs = GetMappedIncludeDirs(state.TargetSettings.Toolchain, state.SpecsWithExtraFlags, state.BuildHost, state.AdvancedSettings, out result.MappedForcedIncludes);

        return result;
    }

    /// <summary>
    /// Maps the compiler's include directories to paths usable on this machine. Without specs it
    /// returns null; without a build host it uses the toolchain's SourceDirMapping; with a build
    /// host it picks the directory list, drops excluded ones, keeps relative ones as they are and
    /// syncs absolute ones from the host, then resolves forced include files. On failure the user
    /// is asked whether to continue; Yes returns whatever was computed so far, No throws
    /// OperationCanceledException.
    /// </summary>
    internal static System.Collections.Generic.List<string> GetMappedIncludeDirs(VisualGDB.Wizard.Toolchains.ToolchainDefinition definition, BSPEngine.RawGCCSpecs specs, ZalmeZa.Commands.RemoteHostSettings buildHost, VisualGDB.Wizard.Common.CommonAdvancedSettings AdvancedSettings, out System.Collections.Generic.List<string> mappedForcedIncludes)
    {
        System.Collections.Generic.List<string> result = null;
        // Set before any work, so the caller gets an empty list even when specs are null or an
        // error is ignored.
        mappedForcedIncludes = new System.Collections.Generic.List<string>();
        if (specs != null)
        {
            // No remote host: the toolchain definition maps the detected directories locally,
            // without any connection.
            if (buildHost == null)
                result = VisualGDB.Wizard.Toolchains.ToolchainDefinition.MapDetectedIncludeDirs(definition.SourceDirMapping, specs, null, null);
            else
            {
                try
                {
                    System.Collections.Generic.IEnumerable<string> dirs = null;
                    if (specs != null)
                        dirs = specs.RawIncludeDirs;
                    // Directories chosen on the advanced page take precedence and are used
                    // unfiltered; only the raw spec directories pass through the host's
                    // excluded-directory registry.
                    if (AdvancedSettings.ImportedIncludeDirectories != null)
                        dirs = AdvancedSettings.ImportedIncludeDirectories;
                    else if (dirs != null)
                    {
                        // Filters against a registry built for this build host; for example, with
                        // raw directories /usr/include and /opt/x/include where the second is
                        // excluded, only /usr/include remains.
                        ExcludedDirsRegistry excludedDirs = new ExcludedDirsRegistry(buildHost);
                        System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                        foreach (string line in dirs)
                        {
                            if (!excludedDirs.IsExcluded(line))
                                list.Add(line);
                        }

                        dirs = list;
                    }

                    // If dirs is still null here, because the specs carry no raw directories and
                    // none were imported, the Where call throws and the error reaches the prompt
                    // below.
                    BuildHelpers helpers = new BuildHelpers();
                    BuildVariableResolver variableResolver = new BuildVariableResolver();

                    // Relative directories come first, unchanged; absolute ones are normalized to
                    // Unix form and synced from the host, and SyncDirectories returns their local
                    // counterparts. RefetchIncludeDirs selects a full Default sync instead of an
                    // Incremental one. For example, ["inc", "/usr/include"] yields "inc" followed
                    // by the local copy of /usr/include.
                    result = dirs.Where(dir => PathHelper.IsRelative(dir)).Concat(helpers.SyncDirectories(buildHost, dirs.Where(dir => !PathHelper.IsRelative(dir)).Select(dir => PathHelper.NormalizeUnixPath(dir)), AdvancedSettings.RefetchIncludeDirs ? BuildHelpers.SyncMode.Default : BuildHelpers.SyncMode.Incremental, AdvancedSettings.AlternativeSourceDirMapping, variableResolver, null, false)).ToList();
                    if (result == null)
                        throw new System.Exception("Failed to import include directories from the Linux machine. Please review the import settings on the Advanced page.");

                    // Forced includes are resolved through one connection opened for all of them
                    // and only when the specs list at least one.
                    SourceFileCache resolver = new SourceFileCache();
                    if (specs.ForcedIncludeFiles != null && specs.ForcedIncludeFiles.Count > 0)
                    {
                        using (TargetController handle = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(buildHost, AccessFlags8.None, null))
                        {
                            foreach (string forcedInclude in specs.ForcedIncludeFiles)
                            {
                                // Each forced include is tried on its own: a file that throws or
                                // resolves to null is skipped, and the remaining files are still
                                // processed.
                                try
                                {
                                    string expanded = resolver.GetSourceFile(handle, forcedInclude, false);
                                    if (expanded != null)
                                        mappedForcedIncludes.Add(expanded);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Yes keeps going with the partial result: null if the failure happened before
                    // the list was built, the full list if only forced-include resolution failed.
                    // Any other answer aborts the wizard.
                    if (MessageDialogs.ShowException("{0}. Ignore and continue?", ex, System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes)
                        throw new System.OperationCanceledException();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Shows the wizard and creates the project. The CMake project system path writes a .vgdbcmake
    /// file and returns null; the other path creates a native project and returns it.
    /// </summary>
    public override GalleRio.IVCProject DoRunWizardOrThrowException(IProjectService projectService, string projectDirectory, string projectName) {
        // Editions without this feature get an error box and the same cancellation exception as a
        // user cancel.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Writer, false)) {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support Linux projects.", new object[0]);
            throw new System.OperationCanceledException();
        }
        VisualGDB.Wizard.Linux.LinuxWizardState state = new VisualGDB.Wizard.Linux.LinuxWizardState();
        VisualGDB.WPF.Wizards.WPFWizardWindow window = this.CreateWizardWindow(state, projectName, projectDirectory);
        // The dialog result is a nullable bool; false and null both count as cancellation and are
        // recorded under a separate usage counter.
        bool? dialogResult = HostHelpers.ShowWindowDialog(window);
        if (dialogResult != true) {
            VisualKernelConstants.IncrementUsageCounter("lcancel");
            throw new System.OperationCanceledException();
        }
        VisualKernelConstants.IncrementUsageCounter("cremote");
        // The pages may have moved the project to another directory; that choice overrides the
        // directory passed in.
        if (state.VSProjectDirectory != null)
            projectDirectory = state.VSProjectDirectory;
        // Recorded here and used later by OnConfigurationCreated once the configurations exist.
        if (state.IsImportedProject && state.SourceDispositionSettings.SourcesDownloadedFromRemoteMachine)
            this.generateSourceCache = true;
        if (state.UseCMakeProjectSystem) {
            // Remembers whether the wizard is creating the directory, so that after a
            // direct-access upload only a directory created by the wizard is emptied.
            bool directoryCreated = !System.IO.Directory.Exists(projectDirectory);
            System.IO.Directory.CreateDirectory(projectDirectory);
            string projectFile = System.IO.Path.Combine(projectDirectory, projectName + ".vgdbcmake");
            // The edit session targets the .vgdbcmake file; the alternative local source
            // directory, possibly null, is passed along with it.
            using (ProjectEditSession editSession = new ProjectEditSession(projectFile, state.SourceDispositionSettings.AlternativeSourceDirectory_Local)) {
                state.CopyTestFrameworkSamples(projectName, projectDirectory, editSession);
                IBuildSubsystemFactory buildSystem = this.CreateBuildSubsystem(state, editSession, projectDirectory, projectName);
                // Called with no configuration, MSBuild-style flags and no build context, so
                // CreateProjectSettings skips the configuration type check and the build-context
                // additions.
                VisualGDB.VisualGDBProjectSettings2 settings = this.CreateProjectSettings(state, editSession, null, true, projectDirectory, projectName, buildSystem, null);
                // With direct remote access, everything written so far into the project directory
                // is uploaded to the remote directory, overwriting files there unconditionally.
                if (state.SourceDispositionSettings.RemoteDirectoryForDirectAccess != null)
                {
                    using (TargetController handle = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(state.BuildHost, AccessFlags8.None, null))
                    {
                        DeploymentPlan syncRequest = new DeploymentPlan()
                        {
                            Source = SyncDirection.Upload,
                            Target = projectDirectory,
                            Destination = state.SourceDispositionSettings.RemoteDirectoryForDirectAccess,
                            OverwriteTrigger = ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always
                        };

                        handle.RunSync(new DeploymentPlan[] { syncRequest }, null, "Uploading files...", null, false);
                    }

                    // After the upload a wizard-created local directory is deleted and recreated
                    // empty, so only the project file saved below remains locally; errors while
                    // deleting are ignored.
                    if (directoryCreated) {
                        try {
                            System.IO.Directory.Delete(projectDirectory, true);
                        } catch {
                        }
                        System.IO.Directory.CreateDirectory(projectDirectory);
                    }
                }

                // Requires the build subsystem settings to be CMake settings; any other type makes
                // the cast throw.
                VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings cmakeSettings = (VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)settings.Build;
                // A project GUID is generated only when the settings do not already carry
                // project-mode settings.
                if (cmakeSettings.ProjectModeSettings == null)
                    cmakeSettings.ProjectModeSettings = new VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeProjectModeSettings() { ProjectGUID = System.Guid.NewGuid() };
                // The deployment directory from the target page is stored in the CMake
                // project-mode settings before saving.
                cmakeSettings.ProjectModeSettings.DeploymentDirectory = state.TargetSettings.DeploymentDirectory;
                // Saves, then asks the project service to open and find the saved file, and
                // invalidates its cached configuration so it is reread from the new file.
                settings.SaveAsOrThrow(projectFile, true);
                projectService.Open(null);
                projectService.Find(settings.SavedFileName);
                HostHelpers.AppServices.ProjectRegistry.InvalidateProjectConfiguration(settings.SavedFileName);
            }
            return null;
        }

        {
            // MSBuild options are passed only for MSBuild projects; Make-style projects get null.
            IProjectConfiguration project = projectService.Create(projectDirectory, projectName, state.UseMSBuild ? new MSBuildSystemOptions() : null);
            projectService.Open(null);
            this.CreateProject(state, project, projectDirectory, projectName, projectService);
            return project.NativeProject;
        }
    }

    /// <summary>
    /// Fills a newly created native project. SettingsGenerator carries the state for the
    /// per-configuration callbacks; the edit context is disposed in the finally block on every
    /// exit, including the early return and exceptions.
    /// </summary>
    private void CreateProject(VisualGDB.Wizard.Linux.LinuxWizardState state, IProjectConfiguration project, string projectDirectory, string projectName, IProjectService projectService) {          //Throws exceptions
        LinuxProjectWizard.SettingsGenerator generator = new LinuxProjectWizard.SettingsGenerator();
        generator.owner = this;
        generator.wizardState = state;
        generator.projectDirectory = projectDirectory;
        generator.projectName = projectName;
        generator.editContext = project.GetEditContext(null);
        try {
            // Must run before the CreateMSBuildProject or CreateMakeProject call below, because
            // the generator callbacks pass generator.buildSystem into CreateProjectSettings.
            generator.buildSystem = this.CreateBuildSubsystem(generator.wizardState, generator.editContext, generator.projectDirectory, generator.projectName);
            if (!generator.wizardState.UseMSBuild) {
                // Non-MSBuild projects record the managed toolchain's ID and version as package
                // information.
                BSPEngine.ToolchainKey toolchainKey = generator.wizardState.TargetSettings.ManagedToolchain.Key;
                generator.editContext.SetPackageInformation(new GalleRio.ProjectPackageInformation() { ToolchainID = toolchainKey.ID, ToolchainVersion = toolchainKey.Version.ToString() });
            }

            if (generator.wizardState.UseMSBuild) {
                // The connection to the build host stays open for the whole CreateMSBuildProject
                // call because the configuration handler is built around it.
                using (TargetController handle = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(generator.wizardState.TargetSettings.BuildHost, AccessFlags8.None, null)) {
                    ProjectWizardBase.BuildRequest request = new ProjectWizardBase.BuildRequest();
                    // When there is no toolchain test result, HaveSpecs is treated as false.
                    request.Configurator = new MSBuildProjectConfigurator.LinuxConfigurationHandler(generator.wizardState.TargetSettings.ManagedToolchain, handle, generator.wizardState.TargetSettings.BuildHost, new BuildVariableResolver(), generator.wizardState.TargetSettings.ToolchainTestResult?.HaveSpecs ?? false, generator.wizardState.UseNinja);
                    request.ConfigurationType = generator.wizardState.MSBuildTargetType;
                    request.CLanguageStandard = generator.wizardState.CLanguageStandardFlags?.MSBuildOption;
                    // Template output settings are used only for projects created from a user
                    // template whose build settings are MSBuild settings.
                    if (generator.wizardState.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.FromTemplate) {
                        if (generator.wizardState.UserTemplate?.BuildSettings is VisualGDB.Backend.UserProjectTemplate.MSBuildSettingsTemplate)
                            request.OutputSettings = new ProjectWizardBase.MSBuildTemplateSettings(generator.wizardState.UserTemplate?.BuildSettings as VisualGDB.Backend.UserProjectTemplate.MSBuildSettingsTemplate, generator.wizardState.PlaceAllObjectFilesTogether);
                    }

                    this.CreateMSBuildProject(project, generator.editContext, new ProjectWizardBase.CompletionCallback(generator.GenerateSettings), projectService, request, true, new ProjectWizardBase.ExtraOption[0]);
                }
            } else {
                // The Make path seeds a BuildProjectContext with the mapped include directories
                // and forced includes from Completion; CreateProjectSettings may add test
                // framework directories and macros to it.
                this.CreateMakeProject(project, generator.editContext, new ProjectWizardBase.MakeCallback(generator.GenerateSettingsWithFlags), generator.projectDirectory, generator.projectName, new BuildProjectContext(generator.wizardState.Completion.MappedIncludeDirs, generator.wizardState.Completion.MappedForcedIncludes, generator.wizardState.SpecsWithExtraFlags));
            }

            // The template's virtual folder tree is imported into the project's root folder.
            if (generator.wizardState.UserTemplate != null)
                ProjectWizardBase.ImportVirtualFolder(generator.editContext.RootFolder, generator.wizardState.UserTemplate.RootVirtualFolder, generator.projectDirectory, generator.projectName);
            System.Collections.Generic.Dictionary<string, string> paramDict = generator.wizardState.CopyTestFrameworkSamples(generator.projectName, generator.projectDirectory, generator.editContext);
            // Test framework file paths are resolved relative to the directory of the project's
            // output path.
            string basePath = System.IO.Path.GetDirectoryName(project.OutputPath);
            System.Collections.Generic.Dictionary<string, string> variableValues = HostHelpers.GetTestPathVariables(HostHelpers.TestPathStyle.MsbuildStyle);
            // Sources and headers go into their own categorized folders; with no test framework
            // every null-conditional argument is null.
            BSPEngine.ConfigurationRefresher.AddTestFrameworkFiles(generator.editContext.CategorizedFolders.Sources, variableValues, generator.wizardState.Completion.TestFramework?.Platform?.AdditionalSourceFiles, basePath, generator.wizardState.Completion.TestFramework?.Definition?.FileConditions, generator.wizardState.Completion.TestFramework?.Variables);
            BSPEngine.ConfigurationRefresher.AddTestFrameworkFiles(generator.editContext.CategorizedFolders.Headers, variableValues, generator.wizardState.Completion.TestFramework?.Platform?.AdditionalHeaderFiles, basePath, generator.wizardState.Completion.TestFramework?.Definition?.FileConditions, generator.wizardState.Completion.TestFramework?.Variables);
            VisualGDB.VisualGDBCommonSettings vgdbProjectSettings = generator.wizardState.GenerateCommonSettings();
            // With no common settings to save the method returns early; the finally block still
            // disposes the edit context.
            if (vgdbProjectSettings == null)
                return;
            vgdbProjectSettings.Save(generator.projectDirectory, generator.projectName);
        } finally {
            if (generator.editContext != null)
                generator.editContext.Dispose();
        }
    }

    /// <summary>
    /// Chooses and prepares the build subsystem. Imported projects merge the enumerated sources and
    /// get a CMake builder only for CMake imports, otherwise null. New projects get their source
    /// directory created, template files copied, and a factory chosen by NewProjectBuildSystem; a
    /// null result means no external build subsystem.
    /// </summary>
    private IBuildSubsystemFactory CreateBuildSubsystem(VisualGDB.Wizard.Linux.LinuxWizardState state, GalleRio.IProjectEditContext editContext, string projectDirectory, string projectName) {
        if (state.TargetSettings.Toolchain == null)
            throw new System.Exception("No toolchain selected");
        if (state.TargetSettings.ToolFlags == null)
            throw new System.Exception("No toolchain flags defined");
        // Only the extension is removed: "app.v2" gives "app"; the template manager uses this base
        // name.
        string baseName = System.IO.Path.GetFileNameWithoutExtension(projectName);
        if (state.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportExistingProject || state.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportCMakeProject) {
            if (state.Completion.ImportedSourceFiles != null) {
                // Subdirectories are merged only for the ImportWithSubdirs mode.
                bool includeSubdirs = state.ImportedSettings.SourceMode == VisualGDB.Wizard.Linux.SourceImportMode.ImportWithSubdirs;
                state.Completion.ImportedSourceFiles.MergeIntoEditableProject(editContext, includeSubdirs, false);
            }
            // The CMake source directory is the alternative local directory when set, else the
            // local source directory derived from VSProjectDirectory.
            if (state.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportCMakeProject)
                return new CMakeProjectBuilder(state.SourceDispositionSettings.AlternativeSourceDirectory_Local ?? state.SourceDispositionSettings.GetLocalSourceDirectory(state.VSProjectDirectory), state.ImportedSettings.CMake, state.EffectiveNinjaPath, false);
            return null;
        } else {
            // Like CreateCompletionResult, an empty or null alternative directory falls back to
            // the project directory, which is then created if needed.
            string sourceDir = state.SourceDispositionSettings.AlternativeSourceDirectory_Local;
            if (string.IsNullOrEmpty(sourceDir))
                sourceDir = projectDirectory;

            System.IO.Directory.CreateDirectory(sourceDir);
            VisualGDB.Wizard.ExternalBuildSystemType buildSystemType = state.NewProjectBuildSystem;
            // A user template takes precedence; the built-in new-project template is used only
            // when there is no user template.
            if (state.UserTemplate != null)
                state.UserTemplate?.ExtractPackageContents(projectDirectory, projectName);
            else if(state.NewProjectTemplate != null)
            {
                // Template errors are reported and swallowed, so the project is still created,
                // just without the template files.
                try
                {
                    LinuxProjectTemplates manager = new LinuxProjectTemplates(baseName)
                    {
                        Platform = state.Completion.TestFramework?.Platform
                    };
                    GalleRio.VirtualDirRecord createdFiles = new GalleRio.VirtualDirRecord();
                    manager.CopyTemplate(sourceDir, state.NewProjectTemplate, createdFiles);
                    manager.InjectIntoMainFile();
                    createdFiles.MergeIntoEditableProject(editContext, true, false);
                }
                catch (System.Exception ex) {
                    MessageDialogs.HandleException(ex);
                }
            }
            
            // Make combined with MSBuild returns null so that no external Make subsystem is
            // attached; the Make, QMake and CMake factories name the output projectName plus
            // ProjectOutputExtension.
            if (buildSystemType == VisualGDB.Wizard.ExternalBuildSystemType.Make) {
                if (state.UseMSBuild)
                    return null;
                string temp = state.SourceDispositionSettings.GetLocalSourceDirectory(state.VSProjectDirectory);
                return SettingsSerializers.FindSubsystem<MakeBuildSubsystem>().CreateMakefileProject(editContext, temp, projectName + state.ProjectOutputExtension, state.MakefileTargetType, "Makefile");
            } else if (buildSystemType == VisualGDB.Wizard.ExternalBuildSystemType.QMake) {
                string temp = state.SourceDispositionSettings.GetLocalSourceDirectory(state.VSProjectDirectory);
                // The QMake project file name is projectName with the .pro extension applied by
                // AppendProExtension.
                return SettingsSerializers.FindSubsystem<QMakeBuildSubsystem>().CreateProject(editContext, temp, projectName + state.ProjectOutputExtension, state.MakefileTargetType, QMakeBuildSubsystem2.AppendProExtension(projectName));
            } else if (buildSystemType == VisualGDB.Wizard.ExternalBuildSystemType.CMake) {
                string temp = state.SourceDispositionSettings.GetLocalSourceDirectory(state.VSProjectDirectory);
                // The creation mode starts from one flag and gains a second one when the chosen
                // template itself declares QMake as its build system.
                CMakeBuildSystemDefinition.ProjectCreationMode mode = CMakeBuildSystemDefinition.ProjectCreationMode.c;
                if (state.NewProjectTemplate?.BuildSystem == VisualGDB.Wizard.ExternalBuildSystemType.QMake)
                    mode |= CMakeBuildSystemDefinition.ProjectCreationMode.a;
                return SettingsSerializers.FindSubsystem<CMakeBuildSystemDefinition>().CreateProject(editContext, temp, projectName + state.ProjectOutputExtension, state.MakefileTargetType, state.ExtraFlags, state.EffectiveNinjaPath, mode);
            } else
                return null;
        }
    }

    /// <summary>
    /// Produces settings for one configuration, or for the whole CMake project when configuration
    /// is null. With a build subsystem it merges the flag sets and creates the subsystem settings;
    /// with a test framework it adds its directories and macros to buildContext, or applies it to
    /// the MSBuild configuration.
    /// </summary>
    private VisualGDB.VisualGDBProjectSettings2 CreateProjectSettings(VisualGDB.Wizard.Linux.LinuxWizardState state, GalleRio.IProjectEditContext editContext, GalleRio.IVCConfiguration configuration, bool useMSBuildFlags, string projectDirectory, string projectName, IBuildSubsystemFactory buildSystem, BuildProjectContext buildContext) {
        VisualGDB.VisualGDBProjectSettings2 settings = state.GenerateProjectSettings(editContext, configuration, useMSBuildFlags, projectDirectory, projectName);
        if (buildSystem != null) {
            // A non-null configuration must be a Make configuration for an external build
            // subsystem; a null configuration passes this check.
            if (configuration != null && !(configuration is GalleRio.IMakeConfiguration))
                throw new System.Exception("Cannot generate an external build configuration for an MSBuild project");
            BSPEngine.ToolFlags flags;
            // Flags are merged in this order: the target page's tool flags, the MSBuild or Make
            // defaults, the wizard's extra flags, then the toolchain's common flags.
            if (useMSBuildFlags)
                flags = state.TargetSettings.ToolFlags.Merge(ProjectWizardBase.MSBuildToolFlags);
            else
                flags = state.TargetSettings.ToolFlags.Merge(ProjectWizardBase.MakeToolFlags);
            flags = flags.Merge(state.ExtraFlags);
            // Null when there is no managed toolchain; the toolchain's extra flags are built for
            // all variables with "$(TOOLCHAIN_ROOT)" passed as the root.
            string toolchainFlags = state.TargetSettings.ManagedToolchain?.ExtraToolchainFlags.BuildFlags(ToolchainVariables.All, "$(TOOLCHAIN_ROOT)");
            if (toolchainFlags != null)
                flags = flags.Merge(new BSPEngine.ToolFlags() { COMMONFLAGS = toolchainFlags });
            settings.Build = buildSystem.CreateSubsystemSettings(editContext, configuration as GalleRio.IMakeConfiguration, useMSBuildFlags, state.TargetSettings.ManagedToolchain, flags, state.TargetSettings.ToolchainTestResult, BSPEngine.ToolchainType.Linux, state.TargetSettings.ExternalBuildSettings, buildContext, state.Completion?.TestFramework, state.TargetSettings.BuildHost);
        }

        // The test framework's include directories and macros reach the build only through
        // buildContext, which is present on the Make path and null for MSBuild and the CMake
        // project system.
        if (state.Completion.TestFramework?.Platform != null)
        {
            System.Collections.Generic.Dictionary<string, string> paramDict = HostHelpers.GetTestPathVariables(HostHelpers.TestPathStyle.MsbuildStyle);
            if (state.Completion.TestFramework.Platform.AdditionalIncludeDirs != null)
            {
                if (buildContext != null)
                    buildContext.IncludeDirectories.AddRange(state.Completion.TestFramework.GetExpandedIncludeDirs(paramDict));
            }
            if (state.Completion.TestFramework.Platform.AdditionalPreprocessorMacros != null)
            {
                if (buildContext != null)
                    buildContext.PreprocessorMacros.AddRange(state.Completion.TestFramework.GetExpandedPreprocessorMacros(paramDict));
            }
            // MSBuild projects apply the test framework to the configuration itself, using the
            // project path and build host.
            if (state.UseMSBuild)
                MSBuildProjectConfigurator.ApplyTestFramework(state.Completion.TestFramework, editContext.FullProjectPath, configuration, state.TargetSettings.BuildHost, "TestFramework");
        }

        // For MSBuild projects with Python settings, the extra flags are appended to the
        // configuration.
        if (state.UseMSBuild && state.PythonSettings != null)
            MSBuildProjectConfigurator.ApplyExtraFlags(configuration, state.ExtraFlags, MSBuildProjectConfigurator.FlagsMode.Append);
        return settings;
    }

    /// <summary>
    /// After the base handling, saves a source cache for the new configuration when the imported
    /// sources came from the remote machine; any failure is ignored, and a source handler of
    /// another type does nothing.
    /// </summary>
    protected override void OnConfigurationCreated(IProjectConfiguration project, GalleRio.IProjectEditContext editContext, GalleRio.IVCConfiguration configuration, VisualGDB.VisualGDBProjectSettings2 settings) {
        base.OnConfigurationCreated(project, editContext, configuration, settings);
        if (this.generateSourceCache) {
            try {
                HostHelpers.AppServices.ProjectRegistry?.SetStatusText("Generating source cache for " + settings.SavedFileName + "...");
                using (ProjectBuildContext buildContext = new ProjectBuildContext(settings, HostHelpers.AppServices.HostConnectionFactory, null, null)) {
                    (buildContext.SourceHandler as SourceTransferHandler)?.SaveSourceCache();
                }
            } catch {
            }
        }
    }

    public LinuxProjectWizard() {
    }

    /// <summary>
    /// Holds the shared wizard state and every page controller. Configure* methods push state
    /// values into one page, Export* methods copy that page's values back into wizardState, and
    /// several of them pass state fields by ref so the page can replace them.
    /// </summary>
    private sealed class WizardHandlers {
        public VisualGDB.Wizard.Linux.LinuxWizardState wizardState;
        public VisualGDB.WPF.Wizards.Linux.LinuxProjectTypePage.ControllerImpl projectTypeController;
        public VisualGDB.WPF.Wizards.Linux.LinuxTargetPage.ControllerImpl targetController;
        public string projectDirectory;
        public VisualGDB.WPF.Wizards.Linux.LinuxImportCrossPage.ControllerImpl importCrossController;
        public VisualGDB.WPF.Wizards.Linux.LinuxImportSourcePage.ControllerImpl importSourceController;
        public VisualGDB.Wizard.Linux.LinuxImportedSourceIntermediateSettings importedSourceSettings;
        public VisualGDB.WPF.Wizards.Common.PythonWizardPage.ControllerImpl pythonController;
        public VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionImportPage.ControllerImpl sourceDispositionImportController;
        public string projectName;
        public VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionNewPage.ControllerImpl sourceDispositionNewController;
        public VisualGDB.WPF.Wizards.Linux.LinuxImportRemoteBuildPage.ControllerImpl remoteBuildController;
        public VisualGDB.WPF.Wizards.Common.CMakeImportSourcePage.ControllerImpl cmakeController;
        public VisualGDB.WPF.Wizards.Common.AdvancedPathMappingPage.ControllerImpl pathMappingController;
        public VisualGDB.WPF.Wizards.Common.AdvancedIntelliSensePage.ControllerImpl intelliSenseController;
        public LinuxProjectWizard owner;

        public WizardHandlers() {
        }

        /// <summary>
        /// Every later page reads these values, so the project type, build system switches,
        /// templates and test framework are all taken from the first page together.
        /// </summary>
        internal void ExportProjectType(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.wizardState.ProjectType = this.projectTypeController.ProjectType;
            this.wizardState.CMakeProjectSystemEnabled = this.projectTypeController.UseCMakeProjectSubsystem;
            this.wizardState.UseNinja = this.projectTypeController.UseNinja;
            this.wizardState.UseMSBuild = this.projectTypeController.UseMSBuild;
            this.wizardState.NewProjectTemplate = this.projectTypeController.SelectedProjectTemplate;
            this.wizardState.CLanguageStandardFlags = this.projectTypeController.CLanguageStandardFlag;
            this.wizardState.UserTemplate = this.projectTypeController.ProjectTemplate;
            this.wizardState.TestFramework = this.projectTypeController.TestFrameworkObject;
            this.wizardState.PlaceAllObjectFilesTogether = this.projectTypeController.PlaceAllObjectFilesTogether;
        }

        internal void ConfigureTargetPage(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.targetController.ApplyProjectType(this.wizardState.ProjectType, this.wizardState.RequiredPackages, this.wizardState.CreateProjectHelper(), this.projectDirectory, this.wizardState.CLanguageStandardFlags, this.wizardState.UserTemplate, this.wizardState.UseMSBuild, this.wizardState.UseNinja);
        }

        /// <summary>
        /// The target page can turn Ninja off after the project-type page enabled it; it can never
        /// turn it on here.
        /// </summary>
        internal void ExportTargetSettings(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.wizardState.TargetSettings = this.targetController.TargetSettings;
            if (this.targetController.CancelNinja)
                this.wizardState.UseNinja = false;
        }

        internal void ConfigureImportCross(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.importCrossController.SetCommonSettings(this.wizardState.TargetSettings.Toolchain, this.wizardState.TargetSettings.DeployHost, this.wizardState.TargetSettings.DeploymentDirectory);
        }

        internal void ExportImportCross(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // The page returns the imported settings and may replace the project directory and
            // source disposition through the ref parameters.
            this.wizardState.ImportedSettings = this.importCrossController.ExportSettings(ref this.wizardState.VSProjectDirectory, ref this.wizardState.SourceDispositionSettings);
        }

        internal void ConfigureImportSource(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // The last argument is true only when the CMake project system is enabled and a CMake
            // project is being imported.
            this.importSourceController.SetCommonSettings(this.wizardState.TargetSettings.BuildHost, this.projectDirectory, this.wizardState.CMakeProjectSystemEnabled && this.wizardState.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportCMakeProject);
        }

        internal void ExportImportSource(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.importSourceController.ExportSourceSettings(this.importedSourceSettings, ref this.wizardState.ImportedSettings);
            // For WSL imports of existing code, the source disposition is built here: whichever
            // side MainSourceDirectory is on, the other side is translated through the distro. For
            // example, a remote /home/u/src gets its Windows path from WSLPathToWindows. A missing
            // distro or a failed translation throws and stops the export.
            if (this.targetController.UseLinuxSubsystem && !this.projectTypeController.IsNewProject) {
                ISourceMapper distro = this.targetController.SelectedWSLDistro ?? throw new System.Exception("Unknown WSL distro");
                string remodir, localdir;
                if (this.importedSourceSettings.MainSourceDirectoryIsRemote) {
                    remodir = this.importedSourceSettings.MainSourceDirectory;
                    localdir = distro.WSLPathToWindows(remodir) ?? throw new System.Exception("Could not find the Windows path corresponding to " + remodir);
                } else {
                    localdir = this.importedSourceSettings.MainSourceDirectory;
                    remodir = distro.WindowsPathToWSL(localdir) ?? throw new System.Exception("Could not find the LXSS path corresponding to " + localdir);
                }
                this.wizardState.SourceDispositionSettings = new VisualGDB.Wizard.Linux.LinuxSourceDispositionSettings() { AlternativeSourceDirectory_Local = localdir, UnexpandedRemoteSourceDirectory = remodir, MountRecord = new VisualGDBProjectHelpers.MountedDirectoryEntry() { LocalDirectory = localdir, RemoteDirectory = remodir, Mode = VisualGDBProjectHelpers.MountMode.UserProvidedMount, RemoteHost = this.wizardState.TargetSettings.BuildHost } };
            }
        }

        internal void ConfigurePython(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // The Python page targets the deploy host, falling back to the build host; its last
            // argument is true when there is no valid build host.
            this.pythonController.SetGlobalSettings(this.wizardState.TargetSettings.DeployHost ?? this.wizardState.TargetSettings.BuildHost, this.wizardState.TargetSettings.Toolchain, !ZalmeZa.Commands.RemoteHostSettings.IsValid(this.wizardState.BuildHost));
        }

        internal void ExportPython(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.wizardState.PythonSettings = this.pythonController.Settings;
        }

        internal void ConfigureSourceDisposition(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // The remote main source directory is passed only when it is remote; otherwise an
            // empty string.
            this.sourceDispositionImportController.SetCommonSettings(this.wizardState.BuildHost, this.projectDirectory, this.projectName, this.importedSourceSettings.MainSourceDirectoryIsRemote ? this.importedSourceSettings.MainSourceDirectory : "", null, this.wizardState.UseCMakeProjectSystem);
        }

        internal void ExportSourceDisposition(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.wizardState.SourceDispositionSettings = this.sourceDispositionImportController.ExportCommonSettings(this.wizardState.VSProjectDirectory);
        }

        internal void ConfigureNewSource(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // For new projects the source directory is the project directory, otherwise the
            // imported main directory; transfer masks are the external build settings' masks, or
            // the app default, combined with the template's masks using ";".
            this.sourceDispositionNewController.SetCommonSettings(this.wizardState.BuildHost, this.projectDirectory, this.projectName, this.projectTypeController.IsNewProject ? this.projectDirectory : this.importedSourceSettings.MainSourceDirectory, this.projectTypeController.IsNewProject, BSPEngine.LoadedBSP.Combine(this.wizardState.TargetSettings.ExternalBuildSettings?.FileTransferMasks ?? HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks, this.wizardState.NewProjectTemplate?.FileTransferMasks, ";"), this.wizardState.UseCMakeProjectSystem, this.wizardState.UserTemplate);
        }

        internal void ExportNewSource(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.wizardState.SourceDispositionSettings = this.sourceDispositionNewController.ExportCommonSettings(ref this.wizardState.VSProjectDirectory);
        }

        internal void ConfigureRemoteBuild(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.remoteBuildController.SetCommonSettings(this.wizardState.TargetSettings.Toolchain, this.wizardState.TargetSettings.BuildHost, this.wizardState.SourceDispositionSettings, this.wizardState.VSProjectDirectory, this.wizardState.TargetSettings.DeployHost, this.wizardState.TargetSettings.DeploymentDirectory);
        }

        internal void ExportRemoteBuild(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // The current source mode is passed in and the whole ImportedSettings object is
            // replaced by the page's result.
            this.wizardState.ImportedSettings = this.remoteBuildController.ExportSettings(ref this.wizardState.SourceDispositionSettings, this.wizardState.ImportedSettings.SourceMode, ref this.wizardState.VSProjectDirectory);
        }

        internal void ConfigureCMakeImport(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            string temp = null;
            // A remote source directory is offered only when not building on Windows: the
            // unexpanded remote source directory, else the direct-access directory.
            if (!this.wizardState.TargetSettings.BuildOnWindows)
                temp = this.wizardState.SourceDispositionSettings.UnexpandedRemoteSourceDirectory ?? this.wizardState.SourceDispositionSettings.RemoteDirectoryForDirectAccess;
            this.cmakeController.Initialize(this.wizardState.TargetSettings.Toolchain, this.wizardState.VSProjectDirectory, this.wizardState.TargetSettings.BuildHost, this.wizardState.TargetSettings.DeployHost, this.wizardState.TargetSettings.DeploymentDirectory, temp, this.wizardState.CMakeProjectSystemEnabled);
            if (!this.wizardState.TargetSettings.BuildOnWindows)
                this.cmakeController.SourceImportMode = this.wizardState.ImportedSettings.SourceMode;
        }

        internal void ExportCMakeImport(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.wizardState.ImportedSettings.CMake = this.cmakeController.Settings;
            if (this.wizardState.TargetSettings.ToolchainTestResult != null && this.cmakeController.SpecsOverride != null)      //Pass back updated specs
                this.wizardState.TargetSettings.ToolchainTestResult.CustomGCCSpecs = this.cmakeController.SpecsOverride;
            // The CMake page's source mode replaces the one set by earlier pages.
            this.wizardState.ImportedSettings.SourceMode = this.cmakeController.SourceImportMode;
            // Without a valid build host the source root becomes the local source directory, and
            // the build directory is stored relative to the project. For example, project C:\p and
            // root C:\p\src give "src", stored as "$(ProjectDir)\src"; a rooted result is stored
            // unchanged.
            if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(this.wizardState.BuildHost)) {
                this.wizardState.SourceDispositionSettings.AlternativeSourceDirectory_Local = this.cmakeController.SourceRootDirectory;
                string temp = PathUtils.GetRelativePath(this.wizardState.VSProjectDirectory, this.cmakeController.SourceRootDirectory, false);
                if (!System.IO.Path.IsPathRooted(temp))
                    temp = "$(ProjectDir)\\" + temp;
                this.wizardState.SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars = temp;
            }
        }

        internal void ConfigurePathMapping(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.pathMappingController.ImportMapping(this.wizardState.TargetSettings.Toolchain);
        }

        internal void ExportPathMapping(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // Both advanced pages write into the same AdvancedSettings object by ref; this one
            // exports first because of the page order.
            this.pathMappingController.ExportSettings(ref this.wizardState.AdvancedSettings);
        }

        internal void ConfigureIntelliSense(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            // The IntelliSense page lists directories from the build host and the toolchain test
            // result.
            this.intelliSenseController.ImportDirs(this.wizardState.TargetSettings.BuildHost, this.wizardState.TargetSettings.ToolchainTestResult);
        }

        internal void ExportIntelliSense(VisualGDB.WPF.Wizards.WPFWizardPageController controller) {
            this.intelliSenseController.ExportSettings(ref this.wizardState.AdvancedSettings);
        }

        internal void OnWizardFinishing(object sender, System.EventArgs e) {
            // Completion is built from the state as left by the last exported page.
            this.wizardState.Completion = this.owner.CreateCompletionResult(this.wizardState);
        }

        /// <summary>
        /// Recomputes which pages apply. For example, with a cross compiler and
        /// ImportExistingProject, only the import-cross page is enabled among the import pages;
        /// both source-disposition pages, remote build, import source and IntelliSense are off.
        /// Without a cross compiler, a new project or local sources use the new-source page, remote
        /// imports use the import page, and WSL disables both.
        /// </summary>
        internal void UpdatePageVisibility(object sender, System.EventArgs e) {
            this.importCrossController.PageEnabled = this.targetController.UseCrossCompiler && this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportExistingProject;
            if (this.targetController.UseCrossCompiler) {
                this.sourceDispositionImportController.PageEnabled = this.sourceDispositionNewController.PageEnabled = false;
                this.sourceDispositionNewController.PageEnabled = false;
            } else if (this.projectTypeController.IsNewProject || !this.importSourceController.UseRemoteSources) {
                this.sourceDispositionNewController.PageEnabled = !this.targetController.UseLinuxSubsystem;
                this.sourceDispositionImportController.PageEnabled = false;
            } else {
                this.sourceDispositionNewController.PageEnabled = false;
                this.sourceDispositionImportController.PageEnabled = !this.targetController.UseLinuxSubsystem;
            }
            this.remoteBuildController.PageEnabled = !this.targetController.UseCrossCompiler && this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportExistingProject;
            this.importSourceController.PageEnabled = !this.targetController.UseCrossCompiler && (this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportExistingProject || this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportCMakeProject);
            // The advanced pages need EnableAdvancedPage and are never shown for projects created
            // from a template; IntelliSense is also hidden with a cross compiler.
            this.pathMappingController.PageEnabled = this.projectTypeController.EnableAdvancedPage && !(this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.FromTemplate);
            this.intelliSenseController.PageEnabled = this.projectTypeController.EnableAdvancedPage && !this.targetController.UseCrossCompiler && !(this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.FromTemplate);
            this.cmakeController.PageEnabled = this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.ImportCMakeProject;
            this.pythonController.PageEnabled = this.projectTypeController.ProjectType == VisualGDB.Wizard.Linux.LinuxProjectType.Python;
        }
    }

    /// <summary>
    /// Captures the wizard state and build system so CreateProjectSettings can be passed as the
    /// base class's completion and Make callbacks, which call it once per configuration.
    /// </summary>
    private sealed class SettingsGenerator {
        public LinuxProjectWizard owner;
        public VisualGDB.Wizard.Linux.LinuxWizardState wizardState;
        public string projectDirectory;
        public string projectName;
        public GalleRio.IProjectEditContext editContext;
        public IBuildSubsystemFactory buildSystem;

        public SettingsGenerator() {
        }

        /// <summary>
        /// MSBuild callback: no build context, so test framework directories and macros are applied
        /// only through the configuration.
        /// </summary>
        internal VisualGDB.VisualGDBProjectSettings2 GenerateSettings(GalleRio.IVCConfiguration configuration, bool useMSBuildFlags) {
            return this.owner.CreateProjectSettings(this.wizardState, this.editContext, configuration, useMSBuildFlags, this.projectDirectory, this.projectName, this.buildSystem, null);
        }

        /// <summary>
        /// Make callback: forwards the build context that CreateMakeProject supplies, so
        /// CreateProjectSettings can add test framework directories and macros to it.
        /// </summary>
        internal VisualGDB.VisualGDBProjectSettings2 GenerateSettingsWithFlags(GalleRio.IMakeConfiguration configuration, bool useMSBuildFlags, BuildProjectContext buildContext) {
            return this.owner.CreateProjectSettings(this.wizardState, this.editContext, configuration, useMSBuildFlags, this.projectDirectory, this.projectName, this.buildSystem, buildContext);
        }
    }
}
