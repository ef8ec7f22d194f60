/*
 * Runs an eight-page wizard for a new Linux kernel module project and turns the answers into a
 * project on disk. Every page handler reads from or writes to one shared WizardState:
 * ConfigurePage handlers pull values that earlier pages exported, and ExportData handlers push the
 * page's values back. Because of this, pages depend on being visited in order. When the wizard
 * finishes, imported sources and mapped include directories are gathered.
 * DoRunWizardOrThrowException then builds either an advanced project file or a make-based project.
 * CreateProjectFromWizard skips the UI by filling the state directly.
 */
using System;
using System.IO;
using System.Linq;
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Wizard;
using VisualGDB.Wizard.Common;
using VisualGDB.Wizard.Linux;
using VisualGDB.WPF.Wizards;
using VisualGDB.WPF.Wizards.Linux;
using VisualGDB.WPF.Wizards.Linux.Kernel;
using VisualGDB.WPF.Wizards.Linux.SourceDisposition;
using VisualGDBProjectHelpers;

public class KernelModuleWizard : ProjectWizardBase
{
    /// <summary>
    /// Every handler below is a closure over state, projectName and projectLocation, so state is
    /// only complete once all pages have exported and the finish handler has run.
    /// </summary>
    private WPFWizardWindow CreateWizardWindow(WizardState state, string projectName, string projectLocation)
    {
        // Set before any page runs because the new-disposition page reads ProjectDirectory and may
        // replace it through a ref argument.
        state.ProjectDirectory = projectLocation;
        PageHostContext pageHostContext = new PageHostContext();
        LinuxKernelModuleTypePage.ControllerImpl moduleTypePageController = new LinuxKernelModuleTypePage(projectName).Controller;
        WPFWizardPageController.PageDelegate pageDelegate = delegate
        {
            state.Origin = moduleTypePageController.ProjectType;
            state.UseAdvancedSubsystem = moduleTypePageController.UseAdvancedSubsystem;
        };
        moduleTypePageController.ExportData += pageDelegate;
        WPFWizardPageController.PageDelegate pageDelegate2 = delegate
        {
            state.ProjectTemplate = moduleTypePageController.ProjectTemplate;
        };
        moduleTypePageController.ExportData += pageDelegate2;
        LinuxKernelTargetTypePage.ControllerImpl targetTypePageController = new LinuxKernelTargetTypePage(pageHostContext, false).Controller;
        WPFWizardPageController.PageDelegate exportData = delegate
        {
            state.TargetKernel = targetTypePageController.EffectiveTarget;
            // When the target-type page hides the normal target page, it supplies tested settings
            // itself; otherwise HostSettings come from the target page's export instead.
            if (targetTypePageController.HideNormalTargetPage)
            {
                state.HostSettings = targetTypePageController.TestedTargetSettings;
            }
        };
        targetTypePageController.ExportData += exportData;
        LinuxKernelTargetPage.ControllerImpl targetPageController = new LinuxKernelTargetPage(false).Controller;
        WPFWizardPageController.PageDelegate pageDelegate3 = delegate
        {
            // Uses the kernel exported by the target-type page, so that page must export before
            // this one is configured.
            targetPageController.Initialize(state.TargetKernel);
        };
        targetPageController.ConfigurePage += pageDelegate3;
        WPFWizardPageController.PageDelegate exportData2 = delegate
        {
            state.HostSettings = targetPageController.TargetSettings;
        };
        targetPageController.ExportData += exportData2;
        LinuxKernelConfigurationPage.ControllerImpl configurationPageController = new LinuxKernelConfigurationPage().Controller;
        WPFWizardPageController.PageDelegate exportData3 = delegate
        {
            // Reads the HostSettings exported by either the target-type page or the target page,
            // whichever was enabled.
            configurationPageController.ImportBasicSettings(state.HostSettings.TargetHost, state.HostSettings.BuildHost, state.HostSettings.KernelVersionInfo, state.HostSettings.GdbAction);
        };
        configurationPageController.ConfigurePage += exportData3;
        WPFWizardPageController.PageDelegate exportData4 = delegate
        {
            // Passed by ref so the page can replace the host settings after testing them.
            configurationPageController.TestAndUpdateTargetSettings(ref state.HostSettings);
        };
        configurationPageController.ExportData += exportData4;
        // Shared across pages: the import page fills it on export, and both disposition pages read
        // it when they are configured.
        LinuxImportedSourceIntermediateSettings importedSourceSettings = new LinuxImportedSourceIntermediateSettings();
        LinuxImportSourcePage.ControllerImpl importSourcePageController = new LinuxImportSourcePage().Controller;
        WPFWizardPageController.PageDelegate configurePage = delegate
        {
            importSourcePageController.SetCommonSettings(state.HostSettings.EffectiveHost, projectLocation, state.UseAdvancedSubsystem);
        };
        importSourcePageController.ConfigurePage += configurePage;
        WPFWizardPageController.PageDelegate pageDelegate4 = delegate
        {
            importSourcePageController.ExportSourceSettings(importedSourceSettings, ref state.ImportedProjectSettings);
        };
        importSourcePageController.ExportData += pageDelegate4;
        LinuxSourceDispositionImportPage.ControllerImpl importDispositionController = new LinuxSourceDispositionImportPage(false, LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.Kernel).Controller;
        WPFWizardPageController.PageDelegate configurePage2 = delegate
        {
            // Passes the main source directory only when the import page marked it remote; a local
            // directory becomes an empty string here.
            importDispositionController.SetCommonSettings(state.HostSettings.EffectiveHost, projectLocation, projectName, importedSourceSettings.MainSourceDirectoryIsRemote ? importedSourceSettings.MainSourceDirectory : "", null, state.UseAdvancedSubsystem && state.HostSettings.HasBuildHost);
        };
        importDispositionController.ConfigurePage += configurePage2;
        WPFWizardPageController.PageDelegate configurePage3 = delegate
        {
            // Remote file storage is offered only when the build host settings are valid.
            importDispositionController.AllowStoringFilesRemotely = RemoteHostSettings.IsValid(state.HostSettings.BuildHost);
        };
        importDispositionController.ConfigurePage += configurePage3;
        WPFWizardPageController.PageDelegate exportData5 = delegate
        {
            // Unlike the new-disposition export, ProjectDirectory is passed by value here, so
            // importing never moves the project directory.
            state.SourceDisposition = importDispositionController.ExportCommonSettings(state.ProjectDirectory);
        };
        importDispositionController.ExportData += exportData5;
        LinuxSourceDispositionNewPage.ControllerImpl newDispositionController = new LinuxSourceDispositionNewPage(false, LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.Kernel).Controller;
        WPFWizardPageController.PageDelegate configurePage4 = delegate
        {
            // New projects use projectLocation as the main source directory, while imports use the
            // directory chosen on the import page.
            newDispositionController.SetCommonSettings(state.HostSettings.EffectiveHost, state.ProjectDirectory, projectName, moduleTypePageController.NewProject ? projectLocation : importedSourceSettings.MainSourceDirectory, moduleTypePageController.NewProject, null, state.UseAdvancedSubsystem && state.HostSettings.HasBuildHost, null);
        };
        newDispositionController.ConfigurePage += configurePage4;
        WPFWizardPageController.PageDelegate configurePage5 = delegate
        {
            newDispositionController.AllowStoringFilesRemotely = RemoteHostSettings.IsValid(state.HostSettings.BuildHost);
        };
        newDispositionController.ConfigurePage += configurePage5;
        WPFWizardPageController.PageDelegate exportData6 = delegate
        {
            // The ref argument lets this page change the project directory that
            // DoRunWizardOrThrowException later prefers over its own argument.
            state.SourceDisposition = newDispositionController.ExportCommonSettings(ref state.ProjectDirectory);
        };
        newDispositionController.ExportData += exportData6;
        LinuxKernelDebugSettingsPage.ControllerImpl debugSettingsPageController = new LinuxKernelDebugSettingsPage().Controller;
        WPFWizardPageController.PageDelegate configurePage6 = delegate
        {
            debugSettingsPageController.Initialize(state.HostSettings.TargetHost, state.HostSettings.CreateDebugContext(), state.TargetKernel);
        };
        debugSettingsPageController.ConfigurePage += configurePage6;
        WPFWizardPageController.PageDelegate exportData7 = delegate
        {
            state.ConnectionSettings = debugSettingsPageController.Settings;
        };
        debugSettingsPageController.ExportData += exportData7;
        EventHandler wizardFinishing = delegate
        {
            // Runs at finish, after every export, so the completion result sees the final source
            // disposition and host settings that GenerateSources and the make project read.
            state.CompletionResult = CreateCompletionResult(state);
        };
        WPFWizardWindow wpfwizardWindow = new WPFWizardWindow("New Linux Kernel Module Project", new WPFWizardPageController[]
        {
            moduleTypePageController,
            targetTypePageController,
            targetPageController,
            configurationPageController,
            importSourcePageController,
            importDispositionController,
            newDispositionController,
            debugSettingsPageController
        })
        {
            MinWidth = 900.0,
            MinHeight = 700.0
        };
        wpfwizardWindow.Controller.WizardFinishing += wizardFinishing;
        // Exactly one disposition page is enabled. The new one is used for new projects or local
        // sources, and the import one for imported remote sources. The import-source page is
        // skipped for generated projects.
        EventHandler updatePageVisibility = delegate
        {
            configurationPageController.PageEnabled = !targetPageController.AutoSetupBuild;
            targetPageController.PageEnabled = !targetTypePageController.HideNormalTargetPage;
            if (moduleTypePageController.NewProject || !importSourcePageController.UseRemoteSources)
            {
                newDispositionController.PageEnabled = true;
                importDispositionController.PageEnabled = false;
            }
            else
            {
                newDispositionController.PageEnabled = false;
                importDispositionController.PageEnabled = true;
            }
            importSourcePageController.PageEnabled = (moduleTypePageController.ProjectType != WizardState.SetupMode.Generated);
        };
        wpfwizardWindow.Controller.UpdatePageVisibility += updatePageVisibility;
        // Raised once up front so the initial enabled states match the pages' defaults before the
        // first page shows.
        wpfwizardWindow.Controller.RaiseUpdatePageVisibilityEvent();
        return wpfwizardWindow;
    }

    /// <summary>
    /// Builds a state without UI. It uses a VM connection whose file is the host name, a source
    /// transfer using the default masks split on ';', and the first template, or null if there is
    /// none. Origin keeps its default Generated, so GenerateSources never reads the
    /// CompletionResult that this state leaves unset. A null template makes GenerateSources write a
    /// generated main file and Makefile instead.
    /// </summary>
    public static VisualGDBProjectSettings2 CreateProjectFromWizard(RemoteHostSettings host, string projectDirectory, string projectName)
    {
        return new KernelModuleWizard().CreateAdvancedProject(projectDirectory, projectName, new WizardState
        {
            ProjectDirectory = projectDirectory,
            HostSettings = new KernelTargetSettings
            {
                TargetHost = host
            },
            ConnectionSettings = new KernelConnectionSettings.VirtualMachine
            {
                Type = "QEMU",
                VMFile = host.HostName
            },
            SourceDisposition = new LinuxSourceDispositionSettings
            {
                SourceTransferRecord = new SourceTransferAction
                {
                    FileMasks = HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks.Split(';').ToList(),
                    RemoteHost = host
                }
            },
            ProjectTemplate = new KernelModuleProjectTemplates(KernelToolsLocator.Instance.ToolsDirectory, projectName).Templates.FirstOrDefault()
        });
    }

    /// <summary>
    /// Source files are enumerated only for imported projects whose import mode actually imports.
    /// The local alternative directory is used, falling back to the project directory.
    /// </summary>
    private LinuxWizardCompletionResult CreateCompletionResult(WizardState state)
    {
        LinuxWizardCompletionResult linuxWizardCompletionResult = new LinuxWizardCompletionResult();
        if (state.Origin == WizardState.SetupMode.Imported && state.ImportedProjectSettings.SourceMode != SourceImportMode.DoNotImport)
        {
            string text = state.SourceDisposition.AlternativeSourceDirectory_Local;
            if (string.IsNullOrEmpty(text))
            {
                text = state.ProjectDirectory;
            }

            // A missing directory silently leaves ImportedSourceFiles null. An existing directory
            // that fails to enumerate is an error instead.
            if (Directory.Exists(text))
            {
                linuxWizardCompletionResult.ImportedSourceFiles = DirectoryEnumerationWindow.FindSourcesInDir(text, true, null, null, false);
                if (linuxWizardCompletionResult.ImportedSourceFiles == null)
                {
                    throw new Exception("Failed to enumerate source files in " + text);
                }
            }
        }

        // Include directories are mapped only when sources are not accessed directly in a remote
        // directory. The forced includes are filled through the out argument in the same call.
        if (state.SourceDisposition.RemoteDirectoryForDirectAccess == null)
        {
            linuxWizardCompletionResult.MappedIncludeDirs =
                LinuxProjectWizard.GetMappedIncludeDirs(null, state.HostSettings.CompilerSpecs, state.HostSettings.EffectiveHost, default(CommonAdvancedSettings), out linuxWizardCompletionResult.MappedForcedIncludes);
        }

        return linuxWizardCompletionResult;
    }

    public override IVCProject DoRunWizardOrThrowException(IProjectService projectService, string projectDirectory, string projectName)
    {
        // When the feature flag is off, the user sees an error and creation is cancelled the same
        // way as a dismissed wizard.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Auditor, false))
        {
            MessageDialogs.ShowError(
                "Your edition of VisualKernel does not support kernel projects.");
            throw new OperationCanceledException();
        }

        WizardState state = new WizardState();
        // GetValueOrDefault turns a null dialog result into false, so closing the window counts as
        // cancelling.
        if (HostHelpers.ShowWindowDialog(CreateWizardWindow(state, projectName, projectDirectory)).GetValueOrDefault() != true)
        {
            VisualKernelConstants.IncrementUsageCounter("lkmcancel");
            throw new OperationCanceledException();
        }

        VisualKernelConstants.IncrementUsageCounter("lkmodule");
        // Prefers the directory the new-disposition page may have rewritten through its ref
        // export.
        if (state.ProjectDirectory != null)
        {
            projectDirectory = state.ProjectDirectory;
        }

        IVCProject iVCProject = null;
        // The advanced path writes the project file itself, then has the project service open it
        // and invalidates the cached configuration. iVCProject stays null on this branch.
        if (state.UseAdvancedSubsystem)
        {
            VisualGDBProjectSettings2 settings = CreateAdvancedProject(projectDirectory, projectName, state);
            projectService.Open(null);
            projectService.Find(settings.SavedFileName);
            HostHelpers.AppServices.ProjectRegistry.InvalidateProjectConfiguration(settings.SavedFileName);
        }
        else
        {
            IProjectConfiguration projectConfiguration = projectService.Create(projectDirectory, projectName, null);
            // The edit context is disposed before NativeProject is read below.
            using (IProjectEditContext editContext = projectConfiguration.GetEditContext(null))
            {
                GenerateSources(state, editContext, projectDirectory, projectName);
                BuildProjectContext buildProjectContext = new BuildProjectContext(state.CompletionResult.MappedIncludeDirs, state.CompletionResult.MappedForcedIncludes, state.HostSettings.CompilerSpecs);
                // Inserted at index 0 so the compatibility header path is searched before the
                // mapped include directories.
                buildProjectContext.IncludeDirectories.Insert(0, KernelToolsLocator.Instance.KernelCompatHeaderPath);
                // The callback ignores its arguments and rebuilds the settings from state each
                // time it is invoked.
                CreateMakeProject(projectConfiguration, editContext, new MakeCallback((makeConfiguration, flag, context) => state.BuildProjectSettings(projectDirectory)), projectDirectory, projectName, buildProjectContext);
            }

            iVCProject = projectConfiguration.NativeProject;
        }

        string kernelRelease = state.HostSettings.Release?.Directory;
        // Only when a release directory is known and no separate build host is used is the release
        // file opened. Any failure is swallowed so the already-created project is still returned.
        if (kernelRelease != null && !state.HostSettings.HasBuildHost)
        {
            try
            {
                string text = Path.Combine(kernelRelease, "KernelRelease.vkrnlrelease");
                if (File.Exists(text))
                {
                    projectService.Find(text);
                }
            }
            catch
            {
            }
        }

        return iVCProject;
    }

    private VisualGDBProjectSettings2 CreateAdvancedProject(string projectDirectory, string projectName, WizardState state)
    {
        // Records whether this call creates the directory, so that only such a directory is
        // emptied after a remote upload.
        bool flag = !Directory.Exists(projectDirectory);
        Directory.CreateDirectory(projectDirectory);
        // For example, projectName "hello" gives "hello.vkrnlproj" inside projectDirectory.
        string text = Path.Combine(projectDirectory, projectName + ".vkrnlproj");
        using (ProjectEditSession editSession = new ProjectEditSession(text, null))
        {
            GenerateSources(state, editSession, projectDirectory, projectName);
            // With a template, an existing Makefile is updated with the session's .c files,
            // matched case-insensitively. For example, "Main.C" is included and "util.h" is not.
            if (state.ProjectTemplate != null)
            {
                string text2 = Path.Combine(projectDirectory, "Makefile");
                if (File.Exists(text2))
                {
                    MakefileUpdater makefileUpdater = new MakefileUpdater(text2);
                    makefileUpdater.UpdateIfNeeded(
                        editSession.SourceFiles.Select((FlexibleFileReference r) => r.ExpandedFullPath).Where((string f) => f.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase))
                            .ToList(), null, null, null);
                }
            }

            // Built after GenerateSources so the settings reflect the generated files and the
            // final source disposition.
            VisualGDBProjectSettings2 visualGDBProjectSettings = state.BuildProjectSettings(projectDirectory);
            // For direct remote access, the whole project directory is uploaded with overwrite
            // always on. A directory created by this call is then deleted and recreated empty,
            // with delete failures ignored.
            if (state.SourceDisposition.RemoteDirectoryForDirectAccess != null)
            {
                using (TargetController targetController = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(state.HostSettings.BuildHost, AccessFlags8.None, null))
                {
                    DeploymentPlan deploymentPlan = new DeploymentPlan
                    {
                        Source = SyncDirection.Upload,
                        Target = projectDirectory,
                        Destination = state.SourceDisposition.RemoteDirectoryForDirectAccess,
                        OverwriteTrigger =
                            QuickSyncOverwriteTrigger.Always
                    };
                    targetController.RunSync(new DeploymentPlan[] { deploymentPlan }, null,
                        "Uploading project files...", null, false);
                }

                if (flag)
                {
                    try
                    {
                        Directory.Delete(projectDirectory, true);
                    }
                    catch
                    {
                    }

                    Directory.CreateDirectory(projectDirectory);
                }
            }

            // The cast holds because BuildProjectSettings always assigns a
            // LinuxKernelProjectSubsystemSettings to Project.
            LinuxKernelProjectSubsystemSettings linuxKernelProjectSubsystemSettings =
                (LinuxKernelProjectSubsystemSettings)visualGDBProjectSettings.Project;
            // Ensures the saved project has mode settings carrying a fresh GUID.
            if (linuxKernelProjectSubsystemSettings.ProjectModeSettings == null)
            {
                linuxKernelProjectSubsystemSettings.ProjectModeSettings = new LinuxKernelProjectModeSettings
                {
                    ProjectGUID = Guid.NewGuid()
                };
            }

            visualGDBProjectSettings.SaveAsOrThrow(text, true);
            return visualGDBProjectSettings;
        }
    }

    private void GenerateSources(WizardState state, IProjectEditContext editContext, string projectDirectory, string projectName)
    {
        // Strips an extension for template naming, for example "hello.v2" becomes "hello".
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(projectName);
        if (state.Origin == WizardState.SetupMode.Imported)
        {
            // Imported projects only merge the enumerated files, keeping subdirectories only for
            // ImportWithSubdirs. A null file list adds nothing, and no Makefile is written.
            state.CompletionResult.ImportedSourceFiles?.MergeIntoEditableProject(editContext,
                state.ImportedProjectSettings.SourceMode == SourceImportMode.ImportWithSubdirs, false);
            return;
        }

        string text = state.SourceDisposition.AlternativeSourceDirectory_Local;
        if (string.IsNullOrEmpty(text))
        {
            text = projectDirectory;
        }

        Directory.CreateDirectory(text);
        // Decides whether the default Makefile is written. It is cleared only for templates using
        // a non-Make build system, so a failed template copy still gets a default Makefile.
        bool flag = true;
        if (state.ProjectTemplate != null)
        {
            try
            {
                KernelModuleProjectTemplates projectTemplates = new KernelModuleProjectTemplates(
                    KernelToolsLocator.Instance.ToolsDirectory, fileNameWithoutExtension);
                VirtualDirRecord targetVirtualDir = new VirtualDirRecord();
                projectTemplates.CopyTemplate(text, state.ProjectTemplate, targetVirtualDir);
                targetVirtualDir.MergeIntoEditableProject(editContext, true, false);
                if (state.ProjectTemplate.BuildSystem != ExternalBuildSystemType.Make)
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
        else
        {
            // Without a template, a single generated source is written, for example "hello_main.c"
            // for projectName "hello".
            string text2 = projectName + "_main.c";
            File.WriteAllText(Path.Combine(text, text2), LinuxKernelModuleBuilder.GenerateModuleSource(projectName));
            editContext.CategorizedFolders.Sources.AddFile(text2, null, false);
        }

        if (flag)
        {
            // File.CreateText replaces any Makefile that a Make template has just copied into this
            // directory.
            using (StreamWriter streamWriter = File.CreateText(Path.Combine(text, "Makefile")))
            {
                LinuxKernelModuleBuilder.WriteMakefile(streamWriter, projectName, "", BuildSettings2.CreateDefault(true));
            }

            editContext.CategorizedFolders.Sources.AddFile("Makefile", null, false);
        }
    }
}
