/*
 * Runs the new-embedded-project wizard: it checks a license feature, shows a multi-page form, and
 * then builds the project from one shared EmbeddedWizardState. Page event handlers write the
 * user's choices into that state object. When the dialog returns OK, the code either writes a
 * standalone .vgdbcmake project file or initializes a Visual Studio project (MSBuild or Makefile
 * based). For a Visual Studio project it writes an embedded profile XML, adds sources from an
 * import, sample, template or generated main file, and generates settings for each configuration.
 * The form's completion handler runs before any files are written; it computes system variables,
 * include directories and macros, and installs framework packages a test framework needs. The
 * hasHackedUpFrameworkSettings field carries a decision made while creating the profile through to
 * the later per-configuration settings callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio;
using BSPEngine;
using System.Runtime.InteropServices;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Embedded;
using VisualGDB.WPF.Wizards;

namespace VisualGDB.Wizard.Embedded
{
    /// <summary>
    /// Exposed to COM with a fixed GUID as its class identity, so changing the GUID changes the
    /// identity that COM clients see.
    /// </summary>
    [ComVisible(true)]
    [Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
    public class EmbeddedProjectWizardImpl : WizardBase
    {
        /// <summary>
        /// Set by CreateEmbeddedProfileAndBuildInfo when an in-place BSP template supplies its own
        /// BSP subdirectory. Read later in OnSettingsFileCreated to refresh include directories and
        /// macros once each settings file exists. It is instance state, so it keeps its value for
        /// the lifetime of this wizard object.
        /// </summary>
        bool hasHackedUpFrameworkSettings;

        /// <summary>
        /// Configuration applier for MSBuild projects. After the base pass-2 work, it lays build
        /// settings taken from an imported third-party project over each configuration.
        /// </summary>
        private class MsBuildConfigurationApplier : IndividualConfigurationSettings
        {
            /// <summary>
            /// Assigned after construction; while it is null, ApplyPass2 does only the base work.
            /// </summary>
            public BSPEngine.ImportedExternalProject ImportedProject;
            /// <summary>
            /// Variables used to expand paths in the imported settings; the wizard passes the
            /// dictionary built by its framework completion.
            /// </summary>
            readonly Dictionary<string, string> sysVars;

            public MsBuildConfigurationApplier(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain, ActionsOnBuild actions, ZalmeZa.Commands.RemoteHostSettings remoteHost, TclScriptAnalyzerBase scriptAnalyzer, Dictionary<string, string> sysVars)
                : base(toolchain, actions, remoteHost, scriptAnalyzer, false)
            {
                this.sysVars = sysVars;
            }

            public override void ApplyPass2(ProjectHandle project, IVCConfiguration c)
            {
                base.ApplyPass2(project, c);
                // Imported paths are resolved relative to the folder holding the project file, not
                // the wizard's project directory.
                string VSProjectDirectory = Path.GetDirectoryName(project.ProjectFilePath);
                if (ImportedProject?.Configurations != null)
                {
                    // With exactly one imported configuration, that one is applied to every
                    // configuration whatever its name. With several, the one whose Name equals the
                    // configuration name is used, e.g. Release to Release, and a configuration
                    // without a match gets nothing because cfg is null.
                    ImportedExternalProject.ImportedConfiguration cfg = ImportedProject.Configurations.Length == 1 ? ImportedProject.Configurations[0] : ImportedProject.Configurations.FirstOrDefault(x => x.Name == c.GetConfigurationName());
                    if (cfg?.Settings != null)
                    {
                        BSPBasedProject.BuildSystemInfo info = ImportedProjectHelpers.GetInfo(cfg.Settings, sysVars, VSProjectDirectory);
                        // Runs after base.ApplyPass2, so the imported build-system info is written
                        // on top of what the base pass set.
                        info.Apply(c);
                    }
                }
            }
        }

        /// <summary>
        /// A license refusal and a user cancel both end by throwing OperationCanceledException. A
        /// null return is used only by the CMake project-system path, which hands the created file
        /// to the run context through SetExistingProject instead.
        /// </summary>
        public override IVCProject DoRunWizardOrThrowException(WizardRunContext cmdline, string projectDirectory, string projectName)
        {
            // The license check runs before any UI is built; on refusal it shows the error and
            // aborts the same way a cancel does.
            if (!LicenseChecker.IsEnabled(LicenseChecker.VisualKernelFeature.EmbeddedProjects, false))
            {
                MessageBoxService.ReportError("Your edition of VisualKernel does not support embedded projects.");
                throw new OperationCanceledException();
            }

            // data is the single state object that every page handler writes into; it is read here
            // only after the dialog has closed.
            EmbeddedWizardState data = new EmbeddedWizardState();
            EmbeddedWizardForm wiz = createVSWizard(data, projectName, projectDirectory);
            wiz.Icon = Properties.Resources.hammer;
            wiz.HelpIcon = Properties.Resources.mainIcon;
            // Only an OK result goes on. Any other result is logged as a cancel telemetry event
            // and aborts.
            if (wiz.ShowDialog() != DialogResult.OK)
            {
                TelemetryLogger.TrackEvent("ecancel");
                throw new OperationCanceledException();
            }
            TelemetryLogger.TrackEvent("cembedded");

            // The type page may redirect the directory, e.g. to the folder of an imported project
            // file when moving the project is chosen.
            if (data.VSProjectDirectory != null)
                projectDirectory = data.VSProjectDirectory;

            // CMake project-system path: no Visual Studio project is initialized. A .vgdbcmake
            // file named after ProjectNameBase is written into the project directory instead.
            if (data.UseCMakeProjectSystem)
            {
                Directory.CreateDirectory(projectDirectory);
                var prj = Path.Combine(projectDirectory, data.ProjectNameBase + ".vgdbcmake");
                // The writer serves as the edit context for the profile, the sources and the
                // settings, and is disposed only after the settings and file filters have been
                // saved.
                using (var prjEng = new ProjectFileWriter(prj))
                {
                    var buildInfo = CreateEmbeddedProfileAndBuildInfo(data, prjEng, projectDirectory, cmdline);
                    // firstSettings exists only to satisfy the ref parameter of the shared
                    // generator, which fills it on its first call.
                    VisualGDBProjectSettings2 firstSettings = null;
                    // Called once with a null configuration; with no configuration name, the
                    // imported-project lookup inside succeeds only when exactly one imported
                    // configuration exists.
                    var settings = GenerateProjectSettingsHandlingImportedProjectsAndFrameworksAndStuff(data, prjEng, null, true, projectDirectory, buildInfo, ref firstSettings, null, data.Completion.SystemVariables);
                    settings.SaveAsOrThrow(prj, true);
                    UpdateMSBuildFiles(null, prjEng, settings);
                    // SavedFileName is meaningful only after SaveAsOrThrow, so these calls and the
                    // filter-state save must stay after the save.
                    cmdline.SetImportedSourceCodeDirectory(null);
                    cmdline.SetExistingProject(settings.SavedFileName);
                    ExtensionHost.RealGlobalExtenders.FileFilters.SaveFileFilterState(settings.SavedFileName);
                }

                return null;
            }
            else
            {
                // Uses the directory and name base as the type page left them, which may differ
                // from the method's arguments when an imported project is moved or renamed.
                ProjectHandle prj = cmdline.InitializeProject(projectDirectory, data.ProjectNameBase, data.UseMSBuild ? new MSBuildProjectHelper() : null);

                // Unlike the CMake path, which clears it, this path registers the project
                // directory as the imported source directory.
                cmdline.SetImportedSourceCodeDirectory(projectDirectory);

                // For Makefile projects, the BSP and toolchain package IDs and versions are
                // recorded in a separate edit block before the main one opens; MSBuild projects
                // skip this.
                if (!data.UseMSBuild)
                {
                    BSPEngine.BoardSupportPackage bsp = data.MCUSettings.SelectedMCU.BSP.BSP;
                    VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain = data.MCUSettings.SelectedToolchain;
                    using (IProjectEditContext vc = prj.WriteShortFormsPropertyPagesBlock(null))
                        vc.NotifyBSPAndToolchain(new GalleRio.ProjectPackageInformation { BSP_ID = bsp.PackageID, BSP_VERSION = bsp.PackageVersion, ToolchainID = toolchain.Key.ID, ToolchainVersion = toolchain.Key.Version.ToString() });
                }

                // All remaining edits share one edit context, in this order: profile and sources,
                // then settings for each configuration, then the update that needs the first
                // configuration's settings.
                using (IProjectEditContext proj = prj.WriteShortFormsPropertyPagesBlock(null))
                {
                    BuildSettingsContext buildInfo = CreateEmbeddedProfileAndBuildInfo(data, proj, projectDirectory, cmdline);
                    var firstSettings = GenerateSettingsForAllConfigurations(data, proj, buildInfo, prj, projectDirectory, cmdline);
                    UpdateMSBuildFiles(prj, proj, firstSettings);
                }
                return prj.CurrentProject;
            }
        }

        /// <summary>
        /// Lets the project hook of a settings updater react to project creation, using the given
        /// settings. It does nothing when settings is null, e.g. when no configuration produced
        /// any. With a null project, as on the CMake path, no connection context is parsed.
        /// </summary>
        private void UpdateMSBuildFiles(ProjectHandle project, IProjectEditContext proj, VisualGDBProjectSettings2 settings)
        {
            if (settings != null)
            {
                using (var updater = new SettingsUpdater(settings, null, project == null ? null : CommandLineConnectionContext.Parse(project, false), false, null, Emulator.DefaultEmulator))
                {
                    ProjectHook hook = updater.Hook as ProjectHook;
                    if (hook != null)
                        hook.OnProjectCreated(project, proj, false);
                }
            }
        }

        /// <summary>
        /// Maps a GCC -std= value to its MSBuild option by scanning the known variants, e.g.
        /// "gnu11" matches the variant whose CompilerOption is "-std=gnu11". Returns null when no
        /// variant matches, and callers then keep their current flag.
        /// </summary>
        static string TranslateLanguageStandard(string flag)
        {
            foreach (CLanguageStandard x in Windows.CLanguageStandardTypeConverter.availableVariants)
            {
                if (x.CompilerOption == "-std=" + flag)
                    return x.MSBuildOption;
            }
            return null;
        }

        /// <summary>
        /// Chooses the frameworks and their configuration, adds the frameworks a selected test
        /// framework requires, and writes the embedded profile XML into dir. It then extends the
        /// system variables with sample framework variables and hands over to source population,
        /// which returns the build-system context. The framework source is picked in priority
        /// order: imported third-party project, CMake import, configured sample, template.
        /// </summary>
        private BuildSettingsContext CreateEmbeddedProfileAndBuildInfo(EmbeddedWizardState data, IProjectEditContext proj, string dir, WizardRunContext cmdline)
        {
            List<PreprocessorMacro> preprocessorMacros = new List<PreprocessorMacro>();
            string[] frameworks = null;
            Dictionary<string, string> frameworkConfig = null;
            if (data.Imported3rdPartyProject != null)
            {
                frameworks = data.Imported3rdPartyProject.ReferencedFrameworks;
                frameworkConfig = data.Imported3rdPartyProject.FrameworkConfiguration;
            }
            else if (data.ProjectType == EmbeddedProjectType.ImportCMake)
            {
                // A CMake import references no frameworks, but it gets empty collections rather
                // than null.
                frameworks = new string[0];
                frameworkConfig = new Dictionary<string, string>();
            }
            else if (data.SelectedSample?.Sample?.Sample != null)
            {
                frameworks = data.SelectedSample.Sample.Sample.RequiredFrameworks;
                frameworkConfig = data.SelectedSample.FrameworkParameters;
            }
            else if (data.ProjectType == EmbeddedProjectType.FromTemplate && data.ProjectTemplate != null)
            {
                frameworks = data.ProjectTemplate.Profile.ReferencedFrameworks;
                frameworkConfig = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(data.ProjectTemplate.Profile.FrameworkProperties);
            }

            TestFrameworkReference testFramework = null;
            // The test framework's default configuration combines its Common and Embedded property
            // lists, with the Embedded list imported second.
            if (data.TestFrameworkObject != null)
            {
                TestFrameworkDefinition definition = data.TestFrameworkObject;
                PropertyList properties = new PropertyList();
                properties.Import(definition?.Common?.ConfigurableProperties);
                properties.Import(definition?.Embedded?.ConfigurableProperties);
                testFramework = new TestFrameworkReference { FrameworkID = data.TestFrameworkObject.ID, Configuration = properties.GetDefaultPropertyValues() };

                // A requirement may carry a version after '@'; only the part before '@' is kept as
                // the ID, and the whole string is passed as the fallback.
                string[] testFrameworkIDs = definition.Embedded.RequiredFrameworks?.Select(x => StringHelpers.GetPartBefore(x, '@', x)).ToArray();
                // Test framework IDs are combined with whatever framework list was chosen above,
                // which may still be null.
                frameworks = LoadedBSP.Combine(frameworks, testFrameworkIDs);
                if (testFrameworkIDs != null)
                {
                    if (frameworkConfig == null)
                        frameworkConfig = new Dictionary<string, string>();

                    // Copies the default property values of each required framework known for the
                    // MCU's toolchain into frameworkConfig, overwriting same-named keys from the
                    // sample or template. IDs not known for that toolchain are skipped.
                    Dictionary<string, EmbeddedFramework> knownFrameworks = ExtensionHost.FrameworkRegistry.GetFrameworksForToolchain(data.MCUSettings.SelectedMCU.BSP.Toolchain).ToDictionary(f => f.ID, f => f);
                    foreach (string id in testFrameworkIDs)
                    {
                        EmbeddedFramework framework;
                        if (knownFrameworks.TryGetValue(id, out framework) && framework.ConfigurableProperties != null)
                        {
                            foreach (KeyValuePair<string, string> kv in framework.ConfigurableProperties.GetDefaultPropertyValues())
                                frameworkConfig[kv.Key] = kv.Value;
                        }
                    }
                }
            }

            EmbeddedProfile profile = EmbeddedProfileHelpers.CreateEmbeddedProfile(data.MCUSettings.SelectedMCU, frameworks, frameworkConfig, testFramework);
            // Imported project paths are rewritten relative to the project directory before the
            // profile is saved.
            if (data.Imported3rdPartyProject != null)
                profile.ImportedProject = ImportedProjectHelpers.MakeProjectRelative(dir, data.Imported3rdPartyProject);

            // For the in-place BSP, a template whose profile uses the same BSP supplies its BSP
            // subdirectory. The flag then makes OnSettingsFileCreated refresh include directories
            // and macros once the settings files exist.
            if (profile.BspID == "com.visualgdb.bsp.in-place" && data.ProjectTemplate != null)
            {
                if (data.ProjectTemplate?.Profile?.BspID == profile.BspID)
                {
                    profile.BSPSubdirectory = data.ProjectTemplate.Profile.BSPSubdirectory;
                    hasHackedUpFrameworkSettings = true;
                }
            }

            // The profile is written before any settings are generated; its file name comes from
            // the MCU settings.
            XmlTools.SaveObject(profile, Path.Combine(dir, data.MCUSettings.GetEmbeddedProfileFileName()), PropertyEntry.EntryTypes);

            // vars is the completion's own dictionary, not a copy. Entries added below are
            // therefore also seen by every later use of data.Completion.SystemVariables, including
            // settings generation and sample copying.
            Dictionary<string, string> vars = data.Completion.SystemVariables;
            // When several sample frameworks define the same variable, the one listed last wins.
            if (data.SelectedSample != null && data.SelectedSample.Frameworks != null)
            {
                foreach (EmbeddedFramework framework in data.SelectedSample.Frameworks)
                {
                    if (framework.AdditionalSystemVars != null)
                    {
                        foreach (SysVarEntry entry in framework.AdditionalSystemVars)
                            vars[entry.Key] = entry.Value;
                    }
                }
            }

            return FixupLinuxFilesAndReturnBuildInfo(data, proj, dir, preprocessorMacros, vars);
        }

        /// <summary>
        /// Sets up every configuration through the MSBuild or the Makefile setup helper, passing a
        /// callback that generates each configuration's settings. Returns the settings from the
        /// first callback run, or null if the callback never ran.
        /// </summary>
        private VisualGDBProjectSettings2 GenerateSettingsForAllConfigurations(EmbeddedWizardState data, IProjectEditContext proj, BuildSettingsContext buildInfo, ProjectHandle prj, string dir, WizardRunContext cmdline)
        {
            VisualGDBProjectSettings2 firstSettings = null;
            Dictionary<string, string> vars = data.Completion.SystemVariables;

            if (data.UseMSBuild)
            {
                VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain = data.MCUSettings.SelectedToolchain;
                // The applier gets no remote host and a no-op actions-on-build set; its job is to
                // lay imported-project settings over each MSBuild configuration.
                var imports = new MsBuildConfigurationApplier(toolchain, new ActionsOnBuild(new NoActionsOnBuild()), null, new ImportedTclScriptAnalyzer(), vars);
                // Minimal optimization is requested only when the MCU's bug data explicitly says
                // so; a null anywhere along the chain counts as false.
                imports.MinimalOptimizationNeeded = data.MCUSettings.SelectedMCU?.ExpandedMCU?.Bugs?.RequiresMinimalOptimization == true;
                imports.ImportedProject = data.Imported3rdPartyProject;

                // Defaults: the StaticLibrary tag only for a new static library, and the C
                // standard chosen on the type page.
                var msBuildInfo = new WizardBase.MSBuildHandlingEngine
                {
                    BaseCFIPart = imports,
                    ProjectTypeConditionTag = data.ProjectType == EmbeddedProjectType.NewStaticLibrary ? "StaticLibrary" : "",
                    CLanguageStandardFlag = data.CLanguageStandardFlags?.MSBuildOption,
                };

                // A template with MSBuild settings replaces the tag according to its target type;
                // other target types keep the tag set above, and the template is kept for
                // applying.
                if (data.ProjectType == EmbeddedProjectType.FromTemplate)
                {
                    if (data.ProjectTemplate?.BuildSettings is Backend.UserProjectTemplate.MSBuildSettingsTemplate msb)
                    {
                        switch (msb.ProjectType)
                        {
                            case ProjectTargetType.Executable:
                                msBuildInfo.ProjectTypeConditionTag = "";
                                break;
                            case ProjectTargetType.StaticLibrary:
                                msBuildInfo.ProjectTypeConditionTag = "StaticLibrary";
                                break;
                        }
                        msBuildInfo.NativeTemplate = new WizardBase.NativeTemplateForApply(msb);
                    }
                }
                // For new projects from a sample, the sample's language standards replace the page
                // choice only when they translate; an unknown standard leaves the earlier flag.
                // The C++ flag is not set in the initializer, so only a sample can supply it here.
                if (data.ProjectType == EmbeddedProjectType.NewELF || data.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                {
                    if (data.SelectedSample?.Sample?.Sample != null)
                    {
                        msBuildInfo.CLanguageStandardFlag = TranslateLanguageStandard(data.SelectedSample.Sample.Sample.CLanguageStandard) ?? msBuildInfo.CLanguageStandardFlag;
                        msBuildInfo.CPPLanguageStandardFlag = TranslateLanguageStandard(data.SelectedSample.Sample.Sample.CPPLanguageStandard) ?? msBuildInfo.CPPLanguageStandardFlag;
                        if (data.SelectedSample.Sample.Sample.AdditionalIncludeDirectories != null)
                            msBuildInfo.RawIncludeDirsBeforeImports = VariableHelper.ExpandVariables(data.SelectedSample.Sample.Sample.AdditionalIncludeDirectories, vars, null);
                        if (data.SelectedSample.Sample.Sample.PreprocessorMacros != null)
                            msBuildInfo.RawMacrosBeforeImports = VariableHelper.ExpandVariables(data.SelectedSample.Sample.Sample.PreprocessorMacros, vars, null);
                    }
                }

                // The callback captures the local firstSettings, so the first configuration
                // processed fills it, and that value is returned below.
                SetupMSBuildConfigurations(prj, proj, (cfg, isLib) => GenerateProjectSettingsHandlingImportedProjectsAndFrameworksAndStuff(data, proj, cfg, isLib, dir, buildInfo, ref firstSettings, null, vars), cmdline, msBuildInfo, true, new WizardBase.AdditionalMSBuildFile[0]);
            }
            else
            {
                // The make setup also passes a MakeConfigurationInfo to the callback, which uses
                // it to append include directories and macros.
                SetupMakeConfigurations(prj, proj, (cfg, isLib, makeInfo) => GenerateProjectSettingsHandlingImportedProjectsAndFrameworksAndStuff(data, proj, cfg, isLib, dir, buildInfo, ref firstSettings, makeInfo, vars), dir, data.ProjectNameBase, data.BuildIntelliSenseSetup(dir));
            }
            return firstSettings;
        }

        /// <summary>
        /// Only when the in-place BSP subdirectory was taken from a template, re-derives the
        /// include directories and macros of each Makefile configuration after its settings file is
        /// created. The configuration info is loaded before the update and saved after it. Other
        /// configuration kinds get only the base handling.
        /// </summary>
        protected override void OnSettingsFileCreated(ProjectHandle project, IProjectEditContext g, IVCConfiguration c, VisualGDBProjectSettings2 settings)
        {
            base.OnSettingsFileCreated(project, g, c, settings);
            if (hasHackedUpFrameworkSettings)
            {
                if (c is IMakeConfiguration make)
                {
                    using (var eng = new SettingsUpdater(settings, null, CommandLineConnectionContext.Parse(project, false), false, null, Emulator.DefaultEmulator))
                    {
                        string errorText;
                        MakeConfigurationInfo info = MakeConfigurationInfo.Load(project, make, out errorText);
                        List<string> updatedFiles;
                        eng.UpdateIncludeDirectoriesAndMacros(info, out updatedFiles);
                        info.Save(project, make);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the project's source files according to the project type and returns the
        /// build-system context for settings generation. CMake imports get a CMake context, and
        /// Makefile-based new, imported and template projects get a generated Makefile.
        /// Custom-build imports, MSBuild projects of the listed types and templates with custom
        /// build settings get null.
        /// </summary>
        BuildSettingsContext FixupLinuxFilesAndReturnBuildInfo(EmbeddedWizardState data, IProjectEditContext proj, string dir, List<PreprocessorMacro> preprocessorMacros, Dictionary<string, string> vars)
        {
            if (data.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || data.ProjectType == EmbeddedProjectType.ImportCMake)
            {
                // Files collected on the import page are merged unless importing was turned off;
                // ImportWithSubdirs decides whether subfolders are included.
                if (data.AllSourceFiles != null && data.ImportedSourceMode != SourceImportMode.DoNotImport)
                {
                    bool recurse = data.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;
                    data.AllSourceFiles.MergeIntoEditableProject(proj, recurse, false);
                }
                if (data.ProjectType == EmbeddedProjectType.ImportCMake)
                    return new CMakeBuildInfoForUserExtension(data.ImportSourceDir, data.CMakeImportSettings);
            }
            else
            {
                // The output extension is .a for static libraries and .elf otherwise; it is
                // appended to the name base to form the generated Makefile's target.
                string ext = data.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ".a" : ".elf";

                ConfiguredSample sample = data.SelectedSample;

                {
                    // Exactly one source population branch runs, tried in this order: third-party
                    // import, import into a new Makefile, sample, template, generated main file.
                    if (data.ProjectType == EmbeddedProjectType.Imported3rdParty && data.Imported3rdPartyProject != null)
                    {
                        // The imported project's whole root directory is scanned and merged
                        // recursively, regardless of the import mode.
                        VirtualDirRecord ext2 = EmbeddedProfileHelpers.AnalyzeDirectory(data.Imported3rdPartyProject.RootDirectory);
                        ext2.MergeIntoEditableProject(proj, true, false);
                    }
                    else if (data.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile)
                    {
                        bool recurse = data.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;
                        // When copying, the source tree is copied into the project directory and
                        // rescanned there, so project entries point at the copies. Otherwise the
                        // previously collected files are added where they are.
                        if (data.CopyImportedSources)
                        {
                            FileSystemHelpers.CopyDirectoriesRecursively(data.ImportSourceDir, dir, null);
                            VisualGDB.Common_GUI.WPF.DirectoryEnumerationWindow.FindSourcesInDir(dir, false, null, null, false).MergeIntoEditableProject(proj, recurse, false);
                        }
                        else
                            data.AllSourceFiles.MergeIntoEditableProject(proj, recurse, false);
                    }
                    else if (data.SelectedSample != null)
                        CopySampleFiles(proj, dir, sample, !data.GenerateCPPFiles, vars, data.Completion.TestPlatform);
                    else if (data.ProjectType == EmbeddedProjectType.FromTemplate && data.ProjectTemplate != null)
                    {
                        // The template package is extracted into the project directory before its
                        // virtual folder tree is copied into the project.
                        data.ProjectTemplate?.ExtractPackageContents(dir);
                        CopyVirtualDirectoryTreeIntoProject(proj.GetSourceProject(), data.ProjectTemplate.RootVirtualFolder);
                    }
                    else
                    {
                        // Fallback when nothing else supplies sources: one main file named after
                        // the project, e.g. name base "blink" with C++ chosen gives blink.cpp. It
                        // is extracted from a library or an executable resource template and added
                        // to Sources.
                        string s = data.ProjectNameBase;
                        if (data.GenerateCPPFiles)
                            s += ".cpp";
                        else
                            s += ".c";
                        if (data.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                            ExtractResourceFile("main_lib.c", Path.Combine(dir, s));
                        else
                            ExtractResourceFile("main_embedded.c", Path.Combine(dir, s));
                        proj.GetFolders().Sources.addFile(s, null, false);
                    }
                }
                // MSBuild projects of these types need no build-system context, because their
                // configurations are set up by the MSBuild helper.
                switch (data.ProjectType)
                {
                    case EmbeddedProjectType.NewELF:
                    case EmbeddedProjectType.NewStaticLibrary:
                    case EmbeddedProjectType.Imported3rdParty:
                    case EmbeddedProjectType.ImportIntoNewMakefile:
                    case EmbeddedProjectType.FromTemplate:
                        if (data.UseMSBuild)
                            return null;
                        break;
                }

                // A template with custom build settings gets no generated Makefile either.
                if ((data?.ProjectTemplate?.BuildSettings) is Backend.UserProjectTemplate.CustomBuildSettingsTemplate)
                    return null;

                // Otherwise a file named Makefile is generated for the name base plus extension,
                // e.g. blink.elf, honoring the bin, hex and multi-threaded build options.
                return ServiceLocator.Get<GeneratedMakefileWizard>().CreateNewProject(proj, dir, data.ProjectNameBase + ext, data.MCUSettings.SelectedMCU, data.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ProjectTargetType.StaticLibrary : ProjectTargetType.Executable, data.GenerateBin, data.GenerateIntelHex, data.MultiThreadedBuild, "Makefile");
            }

            // Reached only for ImportWithCustomBuild, since CMake imports returned above.
            return null;
        }

        /// <summary>
        /// Copies a configured sample into dir and registers its files with the project. Ignore and
        /// binary lists are keyed by full path under the sample directory and compared
        /// case-insensitively. When the sample has no directory, no adder is created, and only the
        /// test sample files, BSP sources and explicit copies are handled.
        /// </summary>
        internal static void CopySampleFiles(IProjectEditContext p, string dir, ConfiguredSample sample, bool AddExampleSource, Dictionary<string, string> fileVars, VisualGDB.TestEngine.TestFrameworkDefinition.TestPlatform testFramework)
        {
            Dictionary<string, bool> binaryFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
            Dictionary<string, bool> ignoredFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
            EmbeddedProjectSample sa = sample.Sample.Sample;

            EmbeddedSampleAdder eng = null;
            if (sample.Sample.Directory != null)
            {
                if (sa.IgnoredFiles != null)
                    foreach (string s in sa.IgnoredFiles)
                        ignoredFiles[Path.Combine(sample.Sample.Directory, s)] = true;
                if (sa.BinaryFiles != null)
                    foreach (string s in sa.BinaryFiles)
                        binaryFiles[Path.Combine(sample.Sample.Directory, s)] = true;
                // The sample's own sample.xml is never copied into the project.
                ignoredFiles[Path.Combine(sample.Sample.Directory, "sample.xml")] = true;
                eng = new EmbeddedSampleAdder(fileVars, sample.Parameters, binaryFiles, ignoredFiles, VariableHelper.ExpandVariables(sample.Sample.Directory, fileVars, null), dir)
                {
                    CopyFilesExplicitly = AddExampleSource,
                    DoNotUpgradeToCPP = sample.Sample.Sample.DoNotUpgradeCToCpp,
                    TestFramework = testFramework,
                    SkipFileExpansion = sample.Sample.AllFilesCopiedAsIs,
                };
            }

            // Files of a related test sample are copied flat into dir, keeping only the file name.
            // The source path is expanded with an extra dictionary that maps PROJECTNAME to its
            // placeholder text, while the target name is expanded with fileVars alone.
            VisualGDB.TestEngine.TestFrameworkDefinition.TestFrameworkSample tsf = sample.Sample.RelatedTestSample as VisualGDB.TestEngine.TestFrameworkDefinition.TestFrameworkSample;
            if (tsf?.Files != null)
            {
                var vars = new Dictionary<string, string>();
                vars["PROJECTNAME"] = "$$PROJECTNAME$$";
                foreach (var rawName in tsf.Files)
                {
                    string expandedName = VariableHelper.ExpandVariables(rawName, fileVars, vars);
                    string expandedShortName = VariableHelper.ExpandVariables(rawName, fileVars, null);
                    string outName = Path.Combine(dir, Path.GetFileName(expandedShortName));
                    // File.Copy without the overwrite flag throws if the target already exists.
                    File.Copy(expandedName, outName);
                    p.GetFolders().Sources.addFile(Path.GetFileName(expandedShortName), null, false);
                }
            }

            // Unless the sample opts out of implicit copying, the adder copies the sample's files
            // into the project folders. Both adder calls are skipped when there is no sample
            // directory.
            if (!sample.Sample.NoImplicitCopy)
                eng?.CopySampleFiles(p.GetFolders(), "");
            if (testFramework != null)
                eng?.CopyTestFrameworkFiles();
            // Sources provided by the BSP are referenced where they are, not copied.
            if (sa.AdditionalSourcesFromBSP != null)
                CopyAdditionalSources(sa.AdditionalSourcesFromBSP, p.GetFolders().Sources, fileVars, dir);

            // Explicit copies create missing target directories and overwrite existing files. They
            // are added to Headers for .h or .hpp (case-insensitive) and to Sources otherwise,
            // using paths relative to dir.
            if (sa.AdditionalSourcesToCopy != null)
            {
                foreach (AdditionalSourceFile s in sa.AdditionalSourcesToCopy)
                {
                    string src = VariableHelper.ExpandVariables(s.SourcePath, fileVars, null);
                    string dst = Path.Combine(dir, VariableHelper.ExpandVariables(s.TargetFileName ?? Path.GetFileName(src), fileVars, null));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.Copy(src, dst, true);
                    if (!s.DoNotAddToSolutionExplorer)
                    {
                        string ext = Path.GetExtension(dst).ToLower();
                        if (ext == ".h" || ext == ".hpp")
                            p.GetFolders().Headers.addFile(PathDisplayHelper.RemoveBaseDir(dir, dst, false), null, false);
                        else
                            p.GetFolders().Sources.addFile(PathDisplayHelper.RemoveBaseDir(dir, dst, false), null, false);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively mirrors a virtual source tree as project folders. Each level becomes a
        /// folder, named "Shared sources" when unnamed, and its files are added by their
        /// variable-expanded path relative to dir. Nothing is copied on disk.
        /// </summary>
        private static void CopyAdditionalSources(VirtualSourceDir sourceDir, IProjectFolderEditContext p, Dictionary<string, string> vars, string dir)
        {
            IProjectFolderEditContext d = p.addFolder(sourceDir.Name ?? "Shared sources", null);
            if (sourceDir.Files != null)
                foreach (string s in sourceDir.Files)
                {
                    string src = VariableHelper.ExpandVariables(s, vars, null);
                    d.addFile(PathDisplayHelper.RemoveBaseDir(dir, src, false), null, false);
                }
            if (sourceDir.Subdirs != null)
                foreach (VirtualSourceDir x in sourceDir.Subdirs)
                    CopyAdditionalSources(x, d, vars, dir);
        }

        #region Project settings

        /// <summary>
        /// Generator for each configuration's settings, shared by the CMake, MSBuild and Makefile
        /// paths. It starts from the state's settings. When a build-system context exists, it
        /// merges default, sample and imported tool flags into build information. It then appends
        /// completion and imported include directories and macros to makeInfo, records the first
        /// settings produced, and applies template source exclusions.
        /// </summary>
        private VisualGDBProjectSettings2 GenerateProjectSettingsHandlingImportedProjectsAndFrameworksAndStuff(EmbeddedWizardState data, IProjectEditContext proj, IVCConfiguration c, bool isLib, string dir, BuildSettingsContext b, ref VisualGDBProjectSettings2 firstSettings, MakeConfigurationInfo makeInfo, Dictionary<string, string> vars)
        {
            VisualGDBProjectSettings2 sss = data.GenerateProjectSettings(c, isLib, dir, data.ProjectNameBase);

            if (b != null)
            {
                // A build-system context works only with a Makefile configuration or with none
                // (the CMake path passes null); any other configuration kind throws.
                if (c != null && !(c is IMakeConfiguration))
                    throw new Exception("External build systems can only be used with Makefile configurations");

                ToolFlags flags;

                if (isLib)
                    flags = data.MCUSettings.ToolFlags.Merge(DefaultSettingsForStaticLibraries);
                else
                    flags = data.MCUSettings.ToolFlags.Merge(DefaultSettingsForExecutables);

                BSPEngine.EmbeddedProjectSample sa = data.SelectedSample?.Sample?.Sample;
                if (sa != null)
                {
                    // Sample standards are appended as raw flags, e.g. "c11" adds " -std=c11" to
                    // CFLAGS. This is the Makefile counterpart of the translation done for
                    // MSBuild.
                    if (sa.CLanguageStandard != null)
                        flags.CFLAGS += " -std=" + sa.CLanguageStandard;
                    if (sa.CPPLanguageStandard != null)
                        flags.CXXFLAGS += " -std=" + sa.CPPLanguageStandard;
                    if (sa.AdditionalIncludeDirectories != null)
                        flags.IncludeDirectories = LoadedBSP.Combine(flags.IncludeDirectories, VariableHelper.ExpandVariables(sa.AdditionalIncludeDirectories, vars, null));
                    if (sa.PreprocessorMacros != null)
                        flags.PreprocessorMacros = LoadedBSP.Combine(flags.PreprocessorMacros, VariableHelper.ExpandVariables(sa.PreprocessorMacros, vars, null));
                }

                if (data.Imported3rdPartyProject != null)
                {
                    // Same selection rule as the MSBuild applier; with a null configuration only
                    // the single-configuration case matches.
                    var cfg = data.Imported3rdPartyProject.Configurations?.Length == 1 ? data.Imported3rdPartyProject.Configurations[0] : data.Imported3rdPartyProject.Configurations?.FirstOrDefault(x => x.Name == c?.GetConfigurationName());
                    if (cfg?.Settings != null)
                        flags = flags.Merge(ImportedProjectHelpers.ToMSBuildResultToolFlags(cfg.Settings, vars, dir));
                }

                VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain = data.MCUSettings.SelectedToolchain;
                // The cast yields null when c is null, as on the CMake path.
                sss.Build = b.CreateBuildInformationForNewProject(proj, (IMakeConfiguration)c, isLib, toolchain, flags, data.MCUSettings.ToolchainTestResult, BSPEngine.ToolchainType.Embedded, null, makeInfo, null, null);
            }

            // Only Makefile setups pass a makeInfo with generated data. Completion directories go
            // into the generated list as project paths and into RawIncludeDirs as raw paths.
            if (makeInfo?.GeneratedMacrosAndIncludeDirs != null)
            {
                makeInfo.GeneratedMacrosAndIncludeDirs.PreprocessorMacros.AddRange(data.Completion.PreprocessorMacros);
                makeInfo.GeneratedMacrosAndIncludeDirs.RawIncludeDirs.AddRange(data.Completion.IncludeDirs.Select(x => x.ProjectPath));
                makeInfo.RawIncludeDirs.AddRange(data.Completion.IncludeDirs.Select(x => x.RawPath));

                // Here only the first imported configuration is used, whichever configuration is
                // being generated. Its include directories are expanded and made relative to dir,
                // and its macros are parsed from A=B form.
                ImportedExternalProject.ImportedConfiguration cfg = data.Imported3rdPartyProject?.Configurations?.FirstOrDefault();
                if (cfg?.Settings?.IncludeDirectories != null)
                {
                    string[] dirs = cfg.Settings.IncludeDirectories.Select(x => PathDisplayHelper.RemoveBaseDir(dir, VariableHelper.ExpandVariables(x, vars, null), false)).ToArray();
                    makeInfo.GeneratedMacrosAndIncludeDirs.AppendRelativeIncludeDirsFromList(dirs);
                    makeInfo.RawIncludeDirs.AddRange(dirs);
                }
                if (cfg?.Settings?.PreprocessorMacros != null)
                {
                    var ser = cfg.Settings.PreprocessorMacros.Select(x => PreprocessorMacro.FromAEqualsBForm(VariableHelper.ExpandVariables(x, vars, null), false)).ToArray();
                    makeInfo.GeneratedMacrosAndIncludeDirs.PreprocessorMacros.AddRange(ser);
                    makeInfo.ImportedMacros.AddRange(ser);
                }
            }
            // Set only once, by whichever configuration is generated first.
            if (firstSettings == null)
                firstSettings = sss;
            if (data.ProjectType == EmbeddedProjectType.FromTemplate && data.ProjectTemplate != null)
                ApplySourceExclusionSettings(sss, data.ProjectTemplate);
            return sss;
        }

        #endregion

        #region Project type page

        /// <summary>
        /// Builds the page list and wires each page to the shared state. Showing handlers set a
        /// page up from earlier choices, and Leaving or ExportData handlers copy results back.
        /// Pages read data that earlier pages wrote, so their order in the array matters.
        /// </summary>
        private EmbeddedWizardForm createVSWizard(EmbeddedWizardState data, string ProjectNameBase, string vsProjectDirectory)
        {
            // These defaults also serve as the values the type page's export restores when no
            // import redirects them.
            data.VSProjectDirectory = vsProjectDirectory;
            data.ProjectNameBase = ProjectNameBase;

            EmbeddedProjectTypePage.ControllerImpl typePage = new EmbeddedProjectTypePage(ProjectNameBase).Controller;
            typePage.ExportData += delegate { data.ProjectType = typePage.ProjectType; data.CMakeProjectSystemEnabled = typePage.UseAdvancedCMake; data.UseMSBuild = typePage.UseMSBuild; data.CLanguageStandardFlags = typePage.SelectedLanguageStandard; data.GenerateBin = typePage.GenerateBin; data.GenerateIntelHex = typePage.GenerateHex; data.GenerateCPPFiles = typePage.EffectiveGenerateCPP; data.CopyImportedSources = typePage.CopyImportedFiles; data.MultiThreadedBuild = typePage.MultiThreadedBuild; data.ProjectTemplate = typePage.ProjectTemplate; data.TestFrameworkObject = typePage.TestFrameworkObject; data.Imported3rdPartyProject = typePage.ImportedProject; 
                // For a third-party import, the project may move next to the original project file
                // and take the imported name, or that file's name without extension when the
                // import has none. Any other type restores the passed-in values, undoing an
                // earlier import choice.
                if (data.Imported3rdPartyProject != null && data.ProjectType == EmbeddedProjectType.Imported3rdParty)
                {
                    if (typePage.MoveImportedProject)
                        data.VSProjectDirectory = Path.GetDirectoryName(data.Imported3rdPartyProject.OriginalProjectFile);
                    else
                        data.VSProjectDirectory = vsProjectDirectory;
                    if (typePage.RenameImportedProject)
                        data.ProjectNameBase = data.Imported3rdPartyProject.ProjectName ?? Path.GetFileNameWithoutExtension(data.Imported3rdPartyProject.OriginalProjectFile);
                    else
                        data.ProjectNameBase = ProjectNameBase;
                }
                else
                {
                    data.VSProjectDirectory = vsProjectDirectory;
                    data.ProjectNameBase = ProjectNameBase;
                }
            };

            MCUSelectionPageController mcuPage = new MCUSelectionPageController();
            // Set up afresh each time it shows, from the template, MSBuild choice, language
            // standard and imported project chosen on the type page.
            mcuPage.Showing += delegate { mcuPage.Setup(data.ProjectTemplate, data.UseMSBuild, data.CLanguageStandardFlags, data.Imported3rdPartyProject, data.VSProjectDirectory); };
            mcuPage.Leaving += delegate { data.MCUSettings = mcuPage.SelectedSettings; };

            ImportedExistingSourcesController iesc = new ImportedExistingSourcesController();
            iesc.Leaving += delegate { data.ImportedSourceMode = iesc.ImportMode; data.ImportSourceDir = iesc.SourceDirectory; };

            CustomBuildImportPageController customBuildPage = new CustomBuildImportPageController(false);
            // Toolchain candidates come from the selected MCU's BSP toolchain, so this page
            // depends on the MCU page having been left first.
            customBuildPage.Showing += delegate { customBuildPage.Setup(ToolchainHelpers.GetPossibleExternalToolchains(data.MCUSettings.SelectedMCU.BSP.Toolchain, false), data.ImportSourceDir); };
            customBuildPage.Leaving += delegate { data.ImportBuildCommand = customBuildPage.BuildCommand; data.ImportCleanCommand = customBuildPage.CleanCommand; data.ImportedExecutableToDebug = customBuildPage.ExecutableToDebug; data.BuildDirectory = customBuildPage.BuildDirectory; };

            SampleSelectionPageController samplePage = new SampleSelectionPageController();
            samplePage.Showing += delegate { samplePage.Setup(data.MCUSettings.SelectedMCU == null ? null : data.MCUSettings.SelectedMCU.BSP, data.MCUSettings.SelectedMCU, data.TestFrameworkObject); };
            samplePage.Leaving += delegate { data.SelectedSample = samplePage.SelectedSample; data.SelectedVendorSample = samplePage.SelectedVendorSample; };

            DebugMethodPageController debugMethodPage = new DebugMethodPageController();
            debugMethodPage.Showing += delegate { debugMethodPage.Setup(data.MCUSettings.SelectedMCU, data.ProjectTemplate); };
            debugMethodPage.Leaving += delegate { data.SelectedDebugMethod = debugMethodPage.SelectedDebugMethod; };

            CMakeToolchainConfigurationEngine cmakeEngine = new CMakeToolchainConfigurationEngine();
            cmakeEngine.Showing += delegate
            {
                cmakeEngine.Setup(data.MakeToolchainDefinition(), data.VSProjectDirectory, null, null, null, null, data.CMakeProjectSystemEnabled);
                cmakeEngine.MCU = data.MCUSettings.SelectedMCU;
            };
            cmakeEngine.Leaving += delegate 
            { 
                data.ImportedSourceMode = cmakeEngine.ImportMode;
                data.ImportSourceDir = cmakeEngine.SourceDirectory;
                data.CMakeImportSettings = cmakeEngine.GeneratorInfo;
                // The OS chosen on the CMake page replaces the toolchain test result's OS only
                // when both exist.
                if (data.MCUSettings.ToolchainTestResult != null && cmakeEngine.OSToUse != null)
                    data.MCUSettings.ToolchainTestResult.OSToUse = cmakeEngine.OSToUse;
            };

            AdvancedSettingsPageController advSettings = new AdvancedSettingsPageController();
            // Both advanced pages export into the same AdvancedSettings by ref, in page order.
            advSettings.Leaving += delegate { advSettings.ExportSettings(ref data.AdvancedSettings); };

            AdvancedBuildPageController advBuild = new AdvancedBuildPageController();
            advBuild.Leaving += delegate { advBuild.ExportSettings(ref data.AdvancedSettings); };

            // Page order: the handlers above rely on it, e.g. the sample and debug pages read the
            // MCU stored when the MCU page was left.
            WizardPageBase[] pages = new WizardPageBase[] { new ControllerWrapper(typePage), mcuPage, iesc, customBuildPage, samplePage, cmakeEngine, debugMethodPage, advSettings, advBuild };

            EmbeddedWizardForm wizard = new EmbeddedWizardForm("New Embedded Project", pages);
            wizard.HelpHandler = MessageBoxService.ShowHelp;
            // Framework completion is computed when the user finishes, before the dialog returns.
            // Its exceptions (unknown test framework, missing or failed package install) are
            // thrown from this handler.
            wizard.CompletionRequested += delegate
            {
                data.Completion = BuildFrameworkCompletion(data);
            };
            // Enablement is recomputed from the type page's current values. Advanced pages need
            // EnableAdvancedPages and no template, and the build page also excludes static
            // libraries. Import pages follow the import type, the debug page is off for static
            // libraries, and the sample page follows the new-project choice.
            wizard.PageVisibilityUpdateRequested += delegate
            {
                advSettings.IsEnabled = typePage.EnableAdvancedPages && typePage.ProjectType != EmbeddedProjectType.FromTemplate;
                advBuild.IsEnabled = typePage.EnableAdvancedPages && typePage.ProjectType != EmbeddedProjectType.NewStaticLibrary && typePage.ProjectType != EmbeddedProjectType.FromTemplate;
                iesc.IsEnabled = typePage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || typePage.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile;
                cmakeEngine.IsEnabled = typePage.ProjectType == EmbeddedProjectType.ImportCMake;
                customBuildPage.IsEnabled = typePage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild;
                debugMethodPage.IsEnabled = typePage.ProjectType != EmbeddedProjectType.NewStaticLibrary;
                samplePage.IsEnabled = typePage.RadioButtons.NewProject;
            };
            wizard.InitializePages();
            return wizard;
        }

        #endregion

        /// <summary>
        /// Resolves a test framework named by a template and applies vendor sample MCU
        /// configuration. It then installs missing or outdated framework packages that the test
        /// framework requires. Finally it gathers the effective frameworks and builds the system
        /// variables plus include directories and macros from the frameworks, the BSP's conditional
        /// flags and the test platform.
        /// </summary>
        private FrameworkCompletion BuildFrameworkCompletion(EmbeddedWizardState data)
        {
            if (data.ProjectType == EmbeddedProjectType.FromTemplate)
            {
                // A template's test framework is looked up by ID only when none was picked on the
                // type page; an unknown ID aborts completion.
                if (data.ProjectTemplate?.Profile?.TestFrameworkID != null && data.TestFrameworkObject == null)
                {
                    KeyValuePair<TestFrameworkDefinition, string> testFramework = ExtensionHost.GetTestFrameworks().FirstOrDefault(kv => kv.Key.ID == data.ProjectTemplate.Profile.TestFrameworkID);
                    if (testFramework.Key == null)
                        throw new Exception("Unknown test framework: " + data.ProjectTemplate.Profile.TestFrameworkID);
                    data.TestFrameworkObject = testFramework.Key;
                }
            }

            // Vendor sample entries overwrite matching keys in the selected MCU's configuration.
            VisualGDBProjectHelpers.PropertyDictionary.KeyValue[] mcuConfiguration = data.SelectedVendorSample?.Configuration.MCUConfiguration?.Entries;
            if (mcuConfiguration != null)
            {
                foreach (VisualGDBProjectHelpers.PropertyDictionary.KeyValue entry in mcuConfiguration)
                    data.MCUSettings.SelectedMCU.Configuration[entry.Key] = entry.Value;
            }

            if ((data.TestFrameworkObject?.Embedded?.RequiredFrameworks?.Length ?? 0) > 0)
            {
                Dictionary<string, EmbeddedFramework> knownFrameworks = ExtensionHost.FrameworkRegistry.GetFrameworksForToolchain(data.MCUSettings.SelectedMCU.BSP.Toolchain).ToDictionary(f => f.ID, f => f);
                bool needNewerVersions = false;
                Dictionary<string, bool> missingFrameworks = new Dictionary<string, bool>();

                foreach (string requiredFramework in data.TestFrameworkObject.Embedded.RequiredFrameworks)
                {
                    KeyValuePair<string, string> idAndVersion = StringHelpers.SplitAt(requiredFramework, '@', requiredFramework, null);
                    EmbeddedFramework existing;
                    if (!knownFrameworks.TryGetValue(idAndVersion.Key, out existing))
                        missingFrameworks[idAndVersion.Key] = false;
                    else if (idAndVersion.Value != null)
                    {
                        if (VersionComparer.Compare(existing.RelatedEFP?.Package?.PackageVersion, idAndVersion.Value) < 0)
                        {
                            missingFrameworks[idAndVersion.Key] = false;
                            needNewerVersions = true;
                        }
                    }
                }

                if (missingFrameworks.Count > 0)
                {
                    // The flag passed to GetPackageCatalog is true on the second pass, or on both
                    // passes when newer versions are needed. If a framework is still unfound on
                    // the second pass, it throws. Once all are found, their packages are installed
                    // and reloaded and the loop ends. Zero installed packages throws.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        DownloadablePackageCatalog catalog = PackageCatalogManager.GetPackageCatalog(needNewerVersions || pass == 1, PackageCatalogManager.CatalogFlags.None);
                        Dictionary<DownloadablePackageCatalog.EFPSummary, bool> packagesToInstall = new Dictionary<DownloadablePackageCatalog.EFPSummary, bool>();
                        if (catalog?.Packages != null)
                        {
                            foreach (DownloadablePackageCatalog.PackageSummary package in catalog.Packages)
                            {
                                DownloadablePackageCatalog.EFPSummary efp = package as DownloadablePackageCatalog.EFPSummary;
                                if (efp?.Frameworks != null)
                                {
                                    foreach (EmbeddedFramework framework in efp.Frameworks)
                                    {
                                        // A null framework ID is looked up as an empty string. A
                                        // package is queued once if any of its frameworks is
                                        // missing; the queue is rebuilt on every pass.
                                        if (missingFrameworks.ContainsKey(framework.ID ?? ""))
                                        {
                                            missingFrameworks[framework.ID] = true;
                                            packagesToInstall[efp] = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (missingFrameworks.Values.Contains(false))
                        {
                            if (pass != 0)
                                throw new Exception("Don't know how to install " + missingFrameworks.FirstOrDefault(kv => !kv.Value).Key);
                        }
                        else
                        {
                            int installedCount = PackageInstaller.InstallPackages(packagesToInstall.Keys.Select(p => p.ToInstallationJob(null)).ToList(), false).Count;
                            if (installedCount > 0)
                            {
                                ExtensionHost.ReloadPackages();
                                break;
                            }
                            throw new Exception("Package download failed");
                        }
                    }
                }
            }

            IEnumerable<EmbeddedFramework> frameworks = null;
            Dictionary<string, string> frameworkConfig = null;
            ProjectHook.FrameworkResolver resolver = null;

            // Frameworks come from the sample when it has any, otherwise from a template's
            // references resolved against the selected MCU.
            if (data.SelectedSample?.Frameworks != null)
            {
                frameworks = data.SelectedSample.Frameworks;
                frameworkConfig = data.SelectedSample.FrameworkParameters;
            }
            else if (data.ProjectType == EmbeddedProjectType.FromTemplate && data.ProjectTemplate != null)
            {
                if (resolver == null)
                    resolver = new ProjectHook.FrameworkResolver(data.MCUSettings.SelectedMCU);
                frameworks = resolver.ResolveFrameworks(data.ProjectTemplate.Profile.ReferencedFrameworks);
                frameworkConfig = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(data.ProjectTemplate.Profile.FrameworkProperties);
            }

            // Test framework dependencies are resolved by ID and appended after the frameworks
            // chosen above, with duplicates dropped by Distinct.
            if (data.TestFrameworkObject?.Embedded?.RequiredFrameworks != null)
            {
                if (resolver == null)
                    resolver = new ProjectHook.FrameworkResolver(data.MCUSettings.SelectedMCU);
                IEnumerable<string> testFrameworkIDs = data.TestFrameworkObject?.Embedded?.RequiredFrameworks.Select(x => StringHelpers.GetPartBefore(x, '@', x));
                IEnumerable<EmbeddedFramework>[] frameworkLists = new IEnumerable<EmbeddedFramework>[] { frameworks, resolver.ResolveFrameworks(testFrameworkIDs) };
                frameworks = CollectionHelpers.ConcatAll(frameworkLists).Distinct().ToArray();
            }

            FrameworkCompletion completion = new FrameworkCompletion();
            // Variables start from the MCU's build-system dictionary, or an empty one with no MCU,
            // and the project name entries are then added. SYS:VSAMPLE_DIR uses forward slashes,
            // e.g. C:\BSP with Samples becomes C:/BSP/Samples.
            Dictionary<string, string> vars = data.MCUSettings.SelectedMCU != null ? data.MCUSettings.SelectedMCU.BuildSystemDictionary(ExtensionHost.FrameworkRegistry.SystemDirectories) : new Dictionary<string, string>();
            vars["SYS:PRJWIZARD:PROJECTNAMEBASE"] = data.ProjectNameBase;
            vars["PROJECTNAME"] = data.ProjectNameBase;
            if (data.MCUSettings.SelectedMCU?.BSP?.BSP?.VendorSampleDirectoryPath != null)
                vars["SYS:VSAMPLE_DIR"] = Path.Combine(data.MCUSettings.SelectedMCU.BSP.Directory, data.MCUSettings.SelectedMCU?.BSP?.BSP?.VendorSampleDirectoryPath).Replace('\\', '/');
            completion.SystemVariables = vars;

            if (frameworks != null)
            {
                foreach (EmbeddedFramework framework in frameworks)
                    completion.AddFlags(framework.AdditionalIncludeDirs, framework.AdditionalPreprocessorMacros, vars, frameworkConfig);

                // BSP conditional flags are evaluated only when a framework list exists. Each
                // condition is tested against the variables, the framework configuration and the
                // frameworks keyed by ID.
                if (data.MCUSettings.SelectedMCU.BSP.BSP.ConditionalFlags != null)
                {
                    Dictionary<string, EmbeddedFramework> frameworkDictionary = EmbeddedProfileHelpers.BuildFrameworkDictionary(frameworks);
                    foreach (ConditionalToolFlags flags in data.MCUSettings.SelectedMCU.BSP.BSP.ConditionalFlags)
                    {
                        if (flags.FlagCondition.IsTrue(vars, frameworkConfig, frameworkDictionary))
                            completion.AddFlags(flags.Flags?.IncludeDirectories, flags.Flags?.PreprocessorMacros, vars, frameworkConfig);
                    }
                }
            }

            // The test platform found for the chosen test framework and embedded toolchains adds
            // its own include directories and macros, and is kept on the completion for sample
            // copying.
            completion.TestPlatform = TestPlatformLocator.GetPlatform(data.TestFrameworkObject, ToolchainType.Embedded);
            if (completion.TestPlatform != null)
                completion.AddFlags(completion.TestPlatform.AdditionalIncludeDirs, completion.TestPlatform.AdditionalPreprocessorMacros, vars, frameworkConfig);
            return completion;
        }
    }
}
