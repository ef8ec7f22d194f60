/*
 * Runs the embedded project wizard and turns the user's answers into a project on disk.
 * ShowProjectWizard wires the wizard pages to one EmbeddedWizardState. When the wizard finishes,
 * BuildCompletionData resolves frameworks, installs missing packages and builds the named build
 * variables. DoRunWizardOrThrowException then takes one of two paths. For CMake it writes a
 * settings file and possibly CMakeLists.txt. Otherwise it creates a native project and lets
 * CreateBuildSubsystem, CreateProjectConfigurations and GenerateSettingsForWizard fill in sources,
 * profile and per-configuration settings. The state's NamedBuildVariables dictionary is shared and
 * updated in place by several of these steps, so their order matters.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.TestEngine;
using VisualGDB.WPF.Wizards;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Embedded;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Windows;

/// <summary>
/// COM-visible wizard entry point built on ProjectWizardBase. The instance field
/// usesInPlaceBspFromTemplate is set while the build subsystem is created and read later in
/// OnConfigurationCreated. The same instance must therefore serve the whole run.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
public class EmbeddedProjectWizard : ProjectWizardBase
{
    /// <summary>
    /// Debug flags merged into the MCU's tool flags by GenerateSettingsForWizard, but only when the
    /// selected toolchain subtype is IAR. Other toolchains use the flag sets from
    /// ProjectWizardBase.
    /// </summary>
    public static BSPEngine.ToolFlags DebugToolFlags = new BSPEngine.ToolFlags() { CFLAGS = "-On", CXXFLAGS = "-On", PreprocessorMacros = new string[] { "DEBUG=1" } };
    /// <summary>
    /// Release counterpart of DebugToolFlags, also used only for IAR toolchains; it defines both
    /// NDEBUG=1 and RELEASE=1.
    /// </summary>
    public static BSPEngine.ToolFlags ReleaseToolFlags = new BSPEngine.ToolFlags() { CFLAGS = "-Oh", CXXFLAGS = "-Oh", PreprocessorMacros = new string[] { "NDEBUG=1", "RELEASE=1" } };

    /// <summary>
    /// Set by CreateBuildSubsystem when both the new profile and the chosen template use the
    /// in-place BSP ID. OnConfigurationCreated then re-applies the build context to each Makefile
    /// configuration.
    /// </summary>
    private bool usesInPlaceBspFromTemplate;

    /// <summary>
    /// Returns the created native project, or null on the CMake path, where the project is opened
    /// through projectService instead. Cancelling the wizard, or lacking the required feature,
    /// surfaces as OperationCanceledException. A page may ask for a different wizard; in that case
    /// the work is handed off and that wizard's project is returned.
    /// </summary>
    public override IVCProject DoRunWizardOrThrowException(IProjectService projectService, string solutionPath, string projectPath)
    {
        // When the feature gate flag is off, an error is shown and the call ends as a cancellation
        // rather than opening the wizard.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Reader, false))
        {
            MessageDialogs.ShowError("Your edition of VisualKernel does not support embedded projects.");
            throw new OperationCanceledException();
        }

        // Single state object shared by all wizard pages and by every later generation step.
        var state = new EmbeddedWizardState();
        bool? wizardResult;
        try
        {
            wizardResult = ShowProjectWizard(state, projectPath, solutionPath);
        }
        catch (AnotherWizardRequestedException ex)
        {
            // A page threw AnotherWizardRequestedException to switch wizards. The session creates
            // the project with the requested wizard. If that yields null, the original exception
            // is rethrown.
            var otherProject = HostHelpers.AppServices.Session.CreateProject(ex.RequestedWizard, projectService, solutionPath, projectPath);
            if (otherProject == null)
                throw;
            return otherProject;
        }

        // A null dialog result counts as cancel, the same as false.
        if (!wizardResult.GetValueOrDefault())
        {
            VisualKernelConstants.IncrementUsageCounter("ecancel");
            throw new OperationCanceledException();
        }

        VisualKernelConstants.IncrementUsageCounter("cembedded");

        // VSProjectDirectory may have been redirected by the project type page, for example to the
        // imported project's own directory, so it replaces the solution path for everything below.
        if (state.VSProjectDirectory != null)
            solutionPath = state.VSProjectDirectory;

        // CMake projects bypass projectService.Create entirely. A .vgdbcmake settings file named
        // after ProjectNameBase is written into the target directory, and that file is then
        // opened.
        if (state.EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.CMake)
        {
            Directory.CreateDirectory(solutionPath);
            string vgdbProjectPath = Path.Combine(solutionPath, state.ProjectNameBase + ".vgdbcmake");

            using (var sourceContext = new ProjectEditSession(vgdbProjectPath, null))
            {
                // Creating the build subsystem also adds sources, generates configuration files
                // and fills embeddedProfile. That profile is needed later by GenerateCMakeProject.
                var buildSubsystem = CreateBuildSubsystem(state, sourceContext, solutionPath, projectPath, projectService, out var embeddedProfile);
                VisualGDBProjectSettings2 projectToSave = null;

                // A null configuration with debug=true yields one settings object for the whole
                // CMake project. projectToSave receives the first generated settings but is not
                // used afterwards.
                var settings = GenerateSettingsForWizard(state, sourceContext, null, true, solutionPath, buildSubsystem, ref projectToSave, null, state.Completion.NamedBuildVariables);
                settings.SaveAsOrThrow(vgdbProjectPath, true);

                // Template-based projects already carry their own files, so CMakeLists generation
                // and configuration refresh are skipped for them.
                if (state.ProjectType != EmbeddedProjectType.FromTemplate || state.ProjectTemplate == null)
                {
                    if (state.IsBSPBasedCMakeProject)
                        GenerateCMakeProject(solutionPath, projectPath, state, settings, vgdbProjectPath, sourceContext, embeddedProfile);
                    else
                        RefreshProjectConfiguration(null, sourceContext, settings);
                }

                // Opens the project and then looks up the saved settings file. The registry's
                // cached configuration for that file is invalidated so it is re-read.
                projectService.Open(null);
                projectService.Find(settings.SavedFileName);
                HostHelpers.AppServices.ProjectRegistry.InvalidateProjectConfiguration(settings.SavedFileName);
            }

            return null;
        }

        // For non-CMake subsystems a VS project is created. MSBuild projects pass
        // MSBuildSystemOptions; other subsystems pass null.
        IProjectConfiguration result = projectService.Create(solutionPath, state.ProjectNameBase, state.EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.MSBuild ? new MSBuildSystemOptions() : null);
        projectService.Open(solutionPath);

        // Non-MSBuild projects record which BSP and toolchain package (ID and version) they were
        // created from.
        if (state.EffectiveProjectSubsystem != NewEmbeddedProjectSubsystem.MSBuild)
        {
            // Assumes an MCU and toolchain were chosen on the MCU page; a null selection would
            // throw here.
            var mcu = state.MCUSettings.SelectedMCU.BSP.BSP;
            var toolchain = state.MCUSettings.SelectedToolchain;
            using (var ctx = result.GetEditContext(null))
                ctx.SetPackageInformation(new ProjectPackageInformation
                {
                    BSP_ID = mcu.PackageID,
                    BSP_VERSION = mcu.PackageVersion,
                    ToolchainID = toolchain.Key.ID,
                    ToolchainVersion = toolchain.Key.Version.ToString()
                });
        }

        // Build subsystem creation, per-configuration settings and the final refresh all run
        // inside one edit context.
        using (var editContext = result.GetEditContext(null))
        {
            var buildSubsystem = CreateBuildSubsystem(state, editContext, solutionPath, projectPath, projectService, out _);
            var projectSettings = CreateProjectConfigurations(state, editContext, buildSubsystem, result, solutionPath, projectService);
            RefreshProjectConfiguration(result, editContext, projectSettings);
        }

        return result.NativeProject;
    }

    /// <summary>
    /// Writes CMakeLists.txt for a BSP-based CMake project, then has BspCMakeImporter write the BSP
    /// target file next to it. For an imported third-party project it also registers the original
    /// project location. If source groups are imported, a path mapping is set up and the settings
    /// file is re-saved.
    /// </summary>
    protected virtual void GenerateCMakeProject(string dir, string projectPath, EmbeddedWizardState m, VisualGDB.VisualGDBProjectSettings2 generatedSettings,
            string vgdbProjectPath, ProjectEditSession file, EmbeddedProfile profileObject)
    {
        var args = new BspCMakeImporter.TargetBuildOptions();
        string declareTestFramework = "", testFrameworkParameters = "";
        // When a test framework is chosen, find_test_framework() is placed in CMakeLists.txt
        // before the target declaration.
        if (m.TestFrameworkObject != null)
            declareTestFramework = "find_test_framework()\r\n\r\n";

        string projectName = null;
        PathMapping projectPathMapping = null;
        if (m.ProjectType == EmbeddedProjectType.Imported3rdParty && m.Imported3rdPartyProject != null)
        {
            // The imported project's own name is used as the CMake name; the project path is the
            // fallback.
            projectName = m.Imported3rdPartyProject.ProjectName ?? projectPath;
            string oldProjectDir = PathUtils.GetRelativePath(dir, m.Imported3rdPartyProject.OriginalProjectFile, false);
            // Common directory of all source files already added to the edit session, resolved to
            // absolute paths against its base directory.
            string allSourcesRoot = PathUtils.FindCommonBaseDirectory(file.SourceFiles.Select(f => Path.GetFullPath(Path.Combine(file.BaseDirectory, f.ExpandedFullPath))));
            string commonRoot = null;
            string oldRootDir = Path.GetDirectoryName(m.Imported3rdPartyProject.OriginalProjectFile);
            // A common root of length 3 or less, such as "C:\", is not used. The root is also used
            // only if the original project file lies under it. Otherwise oldRootDir stays the
            // project file's directory and no LEVEL is written.
            if (allSourcesRoot != null && allSourcesRoot.Length > 3 && PathUtils.IsPathUnderBase(m.Imported3rdPartyProject.OriginalProjectFile, allSourcesRoot))
            {
                // LEVEL is the number of directories between the common root and the project file.
                // Example: root "C:\src\proj" and file "C:\src\proj\sub\a.proj" leave
                // "\sub\a.proj", which has 2 separators, giving level 1.
                int level = m.Imported3rdPartyProject.OriginalProjectFile.Substring(allSourcesRoot.Length).Count(c => c == '\\' || c == '/') - 1;
                commonRoot = $"\r\n\tLEVEL {level}";
                oldRootDir = allSourcesRoot;
            }
            // Appends a register_imported_project call with the project name, the project path
            // relative to the new directory in forward-slash form, and an optional LEVEL line.
            declareTestFramework += $"register_imported_project(NAME {projectName}\r\n\tPATH " + (CMakeNode.QuoteIfNeeded(oldProjectDir.Replace('\\', '/'))) + commonRoot + ")\r\n";

            if (HostHelpers.AppServices.AppSettings.Embedded.Other.ImportSourceGroups)
            {
                // The location variable is named after the project and maps the old root
                // directory, so the imported virtual folders can be expressed relative to it.
                projectPathMapping = PathMapping.CreateLocationVariable(dir, oldRootDir, projectName);
                var targetSettings = ((CMakeBuildSubsystemSettings)generatedSettings.Build).ProjectModeSettings;
                targetSettings.TargetSpecificSettings = new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings[]
                {
                    new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings()  { TargetID = projectName, RootVirtualSourceFolder = file.ConvertVSFolder(projectPathMapping)},
                };
                // The settings were already saved by the caller. Saving again here persists the
                // target-specific virtual folder root.
                generatedSettings.SaveAsOrThrow(vgdbProjectPath, true);
            }
        }

        // A static library target is built for new static library projects. It is also built for
        // imported projects whose first configuration is a static library.
        args.BuildAsLibrary = m.ProjectType == EmbeddedProjectType.NewStaticLibrary ||
                (m.ProjectType == EmbeddedProjectType.Imported3rdParty && m.Imported3rdPartyProject?.Configurations?.FirstOrDefault()?.IsStaticLibrary == true);

        string cmakeLists = Path.Combine(dir, "CMakeLists.txt");
        var targetFunction = args.BuildAsLibrary ? "add_bsp_based_library" : "add_bsp_based_executable";
        // The generated file holds the minimum CMake version from app settings, a project using
        // the C, C++ and ASM languages, find_bsp(), any test framework or import lines, and a
        // single add_bsp_based_library or add_bsp_based_executable call.
        File.WriteAllText(cmakeLists, $"cmake_minimum_required(VERSION {HostHelpers.AppServices.AppSettings.CMake.MinimumVersion})\r\n\r\nproject({projectPath} LANGUAGES C CXX ASM)\r\n\r\nfind_bsp()\r\n\r\n" +
            $"{declareTestFramework}{targetFunction}()\r\n{testFrameworkParameters}");
        // The linker script path uses the BSP root placeholder, converted into the CMake-side
        // variable form.
        args.LinkerScript = TranslateBspRoot(m.EffectiveLinkerScript);

        // Sample-specific build options apply only to new executables and libraries, and only when
        // a sample was selected.
        if (m.ProjectType == EmbeddedProjectType.NewELF || m.ProjectType == EmbeddedProjectType.NewStaticLibrary)
        {
            if (m.SelectedSample?.Sample?.Sample != null)
            {
                // The language standard picked on the project type page is applied first. It sets
                // the C++ or the C standard depending on the CPP flag.
                if (m.CLanguageStandardFlags != null)
                {
                    if (m.CLanguageStandardFlags.CPP)
                        args.CxxStandard = BuildFlagTypes.StandardOptionFromVCXProj(m.CLanguageStandardFlags.CompilerOption, true);
                    else
                        args.CStandard = BuildFlagTypes.StandardOptionFromVCXProj(m.CLanguageStandardFlags.CompilerOption, false);
                }
                // A standard declared by the sample overrides the page's choice. The ?? keeps the
                // earlier value when the sample's standard cannot be converted.
                args.CStandard = BuildFlagTypes.StandardOptionFromVCXProj(m.SelectedSample.Sample.Sample.CLanguageStandard, false) ?? args.CStandard;
                args.CxxStandard = BuildFlagTypes.StandardOptionFromVCXProj(m.SelectedSample.Sample.Sample.CPPLanguageStandard, true) ?? args.CxxStandard;
                // Verbose output is turned on only when the sample declares both a C standard
                // starting with "c" and a C++ standard starting with "c++".
                if ((m.SelectedSample.Sample.Sample.CLanguageStandard?.StartsWith("c") ?? false) && (m.SelectedSample.Sample.Sample.CPPLanguageStandard?.StartsWith("c++") ?? false))
                    args.VerboseOutput = true;

                // Include directories are expanded with the named build variables. Escaped
                // variables are passed so that they survive as placeholders rather than being
                // replaced.
                if (m.SelectedSample.Sample.Sample.AdditionalIncludeDirectories != null)
                    args.IncludeDirectories = VariableHelper.ExpandVariables(m.SelectedSample.Sample.Sample.AdditionalIncludeDirectories, m.Completion.NamedBuildVariables, ConfigurationRefresher.GetEscapedVariables(m.Completion.NamedBuildVariables));
                if (m.SelectedSample.Sample.Sample.PreprocessorMacros != null)
                    args.Defines = VariableHelper.ExpandVariables(m.SelectedSample.Sample.Sample.PreprocessorMacros, m.Completion.NamedBuildVariables, null);
                if (!m.SelectedSample.Sample.Sample.LibrarySearchDirectories.IsNullOrEmpty())
                {
                    // Each library directory becomes a -L flag. Any remaining $(ProjectDir)
                    // becomes the CMake source directory. For example, "$(ProjectDir)/lib" turns
                    // into "-L${CMAKE_CURRENT_SOURCE_DIR}/lib".
                    var relativeSearchDirs = m.SelectedSample.Sample.Sample.LibrarySearchDirectories.ArraySelect(x => "-L" + VariableHelper.ExpandVariables(x, m.Completion.NamedBuildVariables, null).Replace("$(ProjectDir)", "${CMAKE_CURRENT_SOURCE_DIR}"));
                    args.ExtraLinkFlags = LoadedBSP.Combine(args.ExtraLinkFlags, string.Join(" ", relativeSearchDirs), " ");
                }
            }
        }

        // Only imported third-party projects pass the named build variables along for macro
        // expansion in the target file.
        if (m.ProjectType == EmbeddedProjectType.Imported3rdParty && m.Imported3rdPartyProject != null)
            args.MacroVariables = m.Completion.NamedBuildVariables;

        args.OutputBinary = m.GenerateBin;
        args.OutputHex = m.GenerateIntelHex;
        args.GenerateMapFile = true;
        // The configurable project file selected on the MCU page is recorded as the source project
        // path.
        args.SourceProjectPath = m.MCUSettings.ConfigurableProjectFileName;
        // IAR toolchains get "--vfe --semihosting" appended to any existing extra link flags.
        if (m.MCUSettings.SelectedToolchain?.BSPToolchain?.Toolchain?.Subtype == ToolchainSubtype.IAR)
            args.ExtraLinkFlags = LoadedBSP.Combine(args.ExtraLinkFlags, "--vfe --semihosting", " ");

        BspCMakeImporter.WriteBspTargetFile(profileObject, cmakeLists, projectPath, file, args, projectPathMapping);
    }

    /// <summary>
    /// With null settings nothing happens. Otherwise a project context is built from the settings,
    /// with property-editing info only when a VS project exists. The refresh runs only if its build
    /// context is a ConfigurationRefresher.
    /// </summary>
    void RefreshProjectConfiguration(IProjectConfiguration project, IProjectEditContext editContext, VisualGDBProjectSettings2 settings)
    {
        if (settings != null)
        {
            using (var context = new ProjectContext3(settings, null, project == null ? null : ProjectInfoFactory.CreatePropertyEditingInfo(project, false), false, null, DeploymentStage.None, null))
            {
                if (context.BuildContext is ConfigurationRefresher refresher)
                    refresher.RefreshConfiguration(project, editContext, false, null, null);
            }
        }
    }

    /// <summary>
    /// Maps a GCC-style standard name to its MSBuild option. It scans the known standards for one
    /// whose compiler option equals "-std=" plus the name, so "gnu99" matches "-std=gnu99". It
    /// returns null when nothing matches.
    /// </summary>
    private static string GetMSBuildLanguageStandard(string standard)
    {
        foreach (CLanguageStandard option in KnownFiles.LanguageStandards.Value)
        {
            if (option.CompilerOption == "-std=" + standard)
                return option.MSBuildOption;
        }
        return null;
    }

    /// <summary>
    /// Picks the frameworks and framework properties, adds test-framework requirements and writes
    /// the embedded profile, which is also returned through profile. It then merges framework
    /// system variables into the shared variable dictionary and generates configuration files.
    /// Finally it delegates to CreateBuildSubsystemFactory, which adds sources and returns the
    /// build subsystem, or null.
    /// </summary>
    private IBuildSubsystemFactory CreateBuildSubsystem(EmbeddedWizardState state, IProjectEditContext editContext, string projectDir, string projectName, IProjectService projectService, out EmbeddedProfile profile)
    {
        var macros = new List<PreprocessorMacro>();
        string[] frameworks = null;
        Dictionary<string, string> frameworkProperties = null;

        // Framework sources are tried in a fixed order. First an imported third-party project,
        // then a CMake import (which gets empty sets), then a selected sample, then a template.
        // The first match wins.
        if (state.Imported3rdPartyProject != null)
        {
            frameworks = state.Imported3rdPartyProject.ReferencedFrameworks;
            frameworkProperties = state.Imported3rdPartyProject.FrameworkConfiguration?.ToDictionary(null);
        }
        else if (state.ProjectType == EmbeddedProjectType.ImportCMake)
        {
            frameworks = new string[0];
            frameworkProperties = new Dictionary<string, string>();
        }
        else if (state.SelectedSample?.Sample?.Sample != null)
        {
            frameworks = state.SelectedSample.Sample.Sample.RequiredFrameworks;
            frameworkProperties = state.SelectedSample.FrameworkParameters;
            if (state.IsBSPBasedCMakeProject)
            {
                // For BSP-based CMake projects, each sample framework's configurable defaults are
                // computed from the sample page's dictionary. A framework without configurable
                // properties contributes an empty set.
                Func<EmbeddedFramework, IEnumerable<KeyValuePair<string, string>>> getDefaults = fw => fw.ConfigurableProperties?.GetDefaultPropertyValues(state.DictionaryForComputingDefaultValues) ?? new Dictionary<string, string>();
                IEnumerable<KeyValuePair<string, string>> defaultValues = frameworks != null ? frameworks.SelectMany(_ => state.SelectedSample.Frameworks.EnsureNotNull().SelectMany(getDefaults)) : null;
                // The defaults gathered above are passed to Subtract together with the sample's
                // chosen properties, and the result replaces frameworkProperties.
                frameworkProperties = frameworkProperties.Subtract(defaultValues);
                // When the sample names no frameworks, every framework of the BSP that is
                // compatible with the selected MCU is listed. If no MCU ID is known, all of them
                // are listed, each reference ID once.
                if (frameworks == null)
                {
                    string mcuId = state.MCUSettings.SelectedMCU?.ExpandedMCU?.ID;
                    frameworks = state.MCUSettings.SelectedMCU?.BSP?.BSP?.Frameworks?.Where(fw => mcuId == null || fw.IsCompatibleWithMCU(mcuId)).Select(fw => fw.IDForReferenceList).Distinct().ToArray();
                }
            }
        }
        else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
        {
            frameworks = state.ProjectTemplate.Profile.ReferencedFrameworks;
            frameworkProperties = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(state.ProjectTemplate.Profile.FrameworkProperties);
        }

        ToolchainDescriptor testFrameworkDescriptor = null;
        if (state.TestFrameworkObject != null)
        {
            var testFramework = state.TestFrameworkObject;
            var properties = new PropertyList();
            // Configurable properties of the test framework feed the descriptor only for non-CMake
            // projects. CMake projects get a descriptor with defaults from an empty property list.
            if (!state.IsBSPBasedCMakeProject)
            {
                properties.Import(testFramework?.Common?.ConfigurableProperties);
                properties.Import(testFramework?.Embedded?.ConfigurableProperties);
            }
            testFrameworkDescriptor = new ToolchainDescriptor { Name = state.TestFrameworkObject.ID, Properties = properties.GetDefaultPropertyValues() };

            string[] requiredFrameworks = testFramework.Embedded.RequiredFrameworks?.Select(x => SizeFormatter.GetPartBeforeChar(x, '@', x)).ToArray();
            frameworks = LoadedBSP.Combine(frameworks, requiredFrameworks);
            if (requiredFrameworks != null)
            {
                if (frameworkProperties == null)
                    frameworkProperties = new Dictionary<string, string>();

                if (state.IsBSPBasedCMakeProject)
                {
                    // CMake projects need the test framework registered from its installed
                    // directory. If the directory cannot be found, the run fails with an exception
                    // naming the framework.
                    HostHelpers.LoadTestFramework(state.TestFrameworkObject.ID, out string testFrameworkDir);
                    FrameworkRegistry.RegisterTestFramework(state.TestFrameworkObject, testFrameworkDir ?? throw new Exception("Could not locate " + state.TestFrameworkObject.ID), false);
                }

                var frameworksById = new Dictionary<string, EmbeddedFramework>();
                // Every embedded framework package for the BSP toolchain is registered, and its
                // frameworks are indexed by ID. On a duplicate ID the package loaded last wins.
                foreach (var efp in HostHelpers.BspManager.LoadEmbeddedFrameworks(state.MCUSettings.SelectedMCU.BSP.Toolchain))
                {
                    foreach (var fw in (efp?.Package?.Frameworks).EnsureNotNull())
                        frameworksById[fw.ID] = fw;
                    FrameworkRegistry.RegisterPackage(efp.Package, efp.Directory, false);
                }

                foreach (var id in requiredFrameworks)
                {
                    // For non-CMake projects, defaults of each required test framework are written
                    // into frameworkProperties. Existing keys with the same name are overwritten.
                    if (frameworksById.TryGetValue(id, out var fw) && fw.ConfigurableProperties != null && !state.IsBSPBasedCMakeProject)
                    {
                        foreach (var kv in fw.ConfigurableProperties.GetDefaultPropertyValues())
                            frameworkProperties[kv.Key] = kv.Value;
                    }
                }
            }
        }

        profile = EmbeddedProjectSubsystem.CreateProfile(state.MCUSettings.SelectedMCU, frameworks, frameworkProperties, testFrameworkDescriptor);
        if (state.Imported3rdPartyProject != null)
            profile.ImportedProject = ImportedProjectHelper.ConvertImportedProject(projectDir, state.Imported3rdPartyProject);

        // When both the profile and the chosen template use the in-place BSP ID, the template's
        // BSP subdirectory is reused. The instance flag is also set so OnConfigurationCreated can
        // re-apply the build context.
        if (profile.BspID == "com.visualgdb.bsp.in-place" && state.ProjectTemplate != null)
        {
            if (state.ProjectTemplate?.Profile?.BspID == profile.BspID)
            {
                profile.BSPSubdirectory = state.ProjectTemplate.Profile.BSPSubdirectory;
                usesInPlaceBspFromTemplate = true;
            }
        }

        // Only non-CMake projects keep the profile as a separate XML file in the project
        // directory. CMake projects pass it on to GenerateCMakeProject instead.
        if (!state.IsBSPBasedCMakeProject)
            XmlTools.SaveObject(profile, Path.Combine(projectDir, state.MCUSettings.GetEmbeddedProfileFileName()), PropertyEntry.EntryTypes);

        // This is the same dictionary object held by state.Completion. The writes below are
        // visible to every later step that reads the completion variables.
        var variables = state.Completion.NamedBuildVariables;
        IEnumerable<string> generatedFiles = null;
        if (state.SelectedSample?.Frameworks != null)
        {
            bool hasGeneratedFiles = false;
            foreach (var fw in state.SelectedSample.Frameworks)
            {
                if (fw.AdditionalSystemVars != null)
                {
                    foreach (var v in fw.AdditionalSystemVars)
                        variables[v.Key] = v.Value;
                }
                // Configuration files are generated once, for all sample frameworks together, if
                // at least one framework declares generated files or fragments.
                if (fw.GeneratedConfigurationFiles != null || fw.GeneratedConfigurationFragments != null)
                    hasGeneratedFiles = true;
            }

            if (hasGeneratedFiles)
                generatedFiles = ConfigurationRefresher.GenerateConfigurationFiles(projectDir, state.SelectedSample.Frameworks, variables, state.SelectedSample.FrameworkParameters);
        }

        // The macros list is passed still empty.
        return CreateBuildSubsystemFactory(state, editContext, projectDir, projectName, macros, variables, generatedFiles);
    }

    /// <summary>
    /// Creates the debug and release configurations through either the MSBuild or the Makefile
    /// path. Each one gets settings from GenerateSettingsForWizard. The settings of the first
    /// configuration created are returned, so the caller can run the refresh on them.
    /// </summary>
    private VisualGDBProjectSettings2 CreateProjectConfigurations(EmbeddedWizardState state, IProjectEditContext editContext, IBuildSubsystemFactory buildSubsystem, IProjectConfiguration project, string projectDir, IProjectService projectService)
    {
        VisualGDBProjectSettings2 firstSettings = null;
        var variables = state.Completion.NamedBuildVariables;

        if (state.EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.MSBuild)
        {
            var toolchain = state.MCUSettings.SelectedToolchain;
            var request = default(ProjectWizardBase.BuildRequest);
            // The configurator is built against a local target. It later applies imported
            // per-configuration toolchain settings in ImportedProjectBuilder.ApplyConfiguration.
            var builder = new ImportedProjectBuilder(toolchain, new TargetController(new LocalTarget()), null, new BuildVariableResolver(), variables);
            builder.RequiresMinimalOptimization = state.MCUSettings.SelectedMCU?.ExpandedMCU?.Bugs?.RequiresMinimalOptimization == true;
            builder.ImportedProject = state.Imported3rdPartyProject;
            request.Configurator = builder;
            // An empty configuration type means an application; "StaticLibrary" is used only for
            // new static library projects. Later steps may override it.
            request.ConfigurationType = state.ProjectType != EmbeddedProjectType.NewStaticLibrary ? "" : "StaticLibrary";
            request.CLanguageStandard = state.CLanguageStandardFlags?.MSBuildOption;
            string workarounds = toolchain?.BSPToolchain?.Toolchain?.Workarounds ?? "";
            // A toolchain whose workarounds string contains "nodebugmacro", in any letter case,
            // suppresses the debug macro. A missing workarounds string counts as empty.
            request.SuppressDebugMacro = workarounds.IndexOf("nodebugmacro", StringComparison.InvariantCultureIgnoreCase) != -1;

            if (state.ProjectType == EmbeddedProjectType.FromTemplate)
            {
                // MSBuild templates dictate the target type and output settings. Template types
                // other than Executable and StaticLibrary leave the earlier configuration type
                // unchanged.
                if (state.ProjectTemplate?.BuildSettings is VisualGDB.Backend.UserProjectTemplate.MSBuildSettingsTemplate template)
                {
                    switch (template.ProjectType)
                    {
                        case ProjectTargetType.Executable:
                            request.ConfigurationType = "";
                            break;
                        case ProjectTargetType.StaticLibrary:
                            request.ConfigurationType = "StaticLibrary";
                            break;
                    }
                    request.OutputSettings = new ProjectWizardBase.MSBuildTemplateSettings(template, state.PlaceAllObjectFilesTogether);
                }
            }

            if (state.ProjectType == EmbeddedProjectType.NewELF || state.ProjectType == EmbeddedProjectType.NewStaticLibrary)
            {
                var sample = state.SelectedSample?.Sample?.Sample;
                if (sample != null)
                {
                    // Standards from the sample win over the page's C standard. A null result from
                    // the lookup keeps the earlier value.
                    request.CLanguageStandard = GetMSBuildLanguageStandard(sample.CLanguageStandard) ?? request.CLanguageStandard;
                    request.CPPLanguageStandard = GetMSBuildLanguageStandard(sample.CPPLanguageStandard) ?? request.CPPLanguageStandard;
                    if (sample.AdditionalIncludeDirectories != null)
                        request.IncludeDirectories = VariableHelper.ExpandVariables(sample.AdditionalIncludeDirectories, variables, ConfigurationRefresher.GetEscapedVariables(variables));
                    if (sample.PreprocessorMacros != null)
                        request.PreprocessorMacros = VariableHelper.ExpandVariables(sample.PreprocessorMacros, variables, null);
                    // Replaces any output settings chosen earlier with the bin, hex, batch-file
                    // and object-placement choices from the project type page.
                    request.OutputSettings = new ProjectWizardBase.BinaryOutputSettings(state.GenerateBin, state.GenerateIntelHex, state.GenerateBatchFile, state.PlaceAllObjectFilesTogether);
                    if (sample.LibrarySearchDirectories != null)
                        request.LibraryDirectories = VariableHelper.ExpandVariables(sample.LibrarySearchDirectories, variables, ConfigurationRefresher.GetEscapedVariables(variables));
                }
            }

            request.LinkerScript = TranslateBspRoot(state.EffectiveLinkerScript);

            // Imported projects become static libraries when their first configuration is one,
            // even if a template set something else.
            if (state.ProjectType == EmbeddedProjectType.Imported3rdParty)
            {
                if (state.Imported3rdPartyProject?.Configurations?.FirstOrDefault()?.IsStaticLibrary == true)
                    request.ConfigurationType = "StaticLibrary";
            }

            // firstSettings is passed by ref into every configuration callback. The first call
            // stores its result there, and that value is what this method returns.
            CreateMSBuildProject(project, editContext, (cfg, debug) => GenerateSettingsForWizard(state, editContext, cfg, debug, projectDir, buildSubsystem, ref firstSettings, null, variables), projectService, request, true, new ProjectWizardBase.ExtraOption[0]);
        }
        else
        {
            CreateMakeProject(project, editContext, (cfg, debug, buildContext) => GenerateSettingsForWizard(state, editContext, cfg, debug, projectDir, buildSubsystem, ref firstSettings, buildContext, variables), projectDir, state.ProjectNameBase, state.BuildIntelliSenseSetup(projectDir));
        }

        return firstSettings;
    }

    /// <summary>
    /// Rewrites the BSP root placeholder into build-variable form. For example
    /// "$$SYS:BSP_ROOT$$/ld/x.ld" becomes "$(BSP_ROOT)/ld/x.ld". Null stays null.
    /// </summary>
    private string TranslateBspRoot(string path)
    {
        return path?.Replace("$$SYS:BSP_ROOT$$", "$(BSP_ROOT)");
    }

    /// <summary>
    /// After the base handling, and only for in-place BSP templates, each Makefile configuration
    /// gets a build context built from the project. The generated settings are applied to it, and
    /// it is saved back.
    /// </summary>
    protected override void OnConfigurationCreated(IProjectConfiguration project, IProjectEditContext editContext, IVCConfiguration configuration, VisualGDBProjectSettings2 settings)
    {
        base.OnConfigurationCreated(project, editContext, configuration, settings);
        if (usesInPlaceBspFromTemplate && configuration is IMakeConfiguration makeConfiguration)
        {
            using (var context = new ProjectContext3(settings, null, ProjectInfoFactory.CreatePropertyEditingInfo(project, false), false, null, DeploymentStage.None, null))
            {
                var buildContext = BuildProjectContext.Create(project, makeConfiguration, out string _);
                context.ApplyBuildContext(buildContext, out List<string> _);
                buildContext.Save(project, makeConfiguration);
            }
        }
    }

    /// <summary>
    /// Adds source files to the edit context according to the project type. It returns null for
    /// custom-build imports, for template custom builds and for non-Make subsystems. CMake imports
    /// get a CMakeProjectBuilder, and the remaining cases get an embedded Makefile build subsystem.
    /// </summary>
    private IBuildSubsystemFactory CreateBuildSubsystemFactory(EmbeddedWizardState state, IProjectEditContext editContext, string projectDir, string projectName, List<PreprocessorMacro> macros, Dictionary<string, string> variables, IEnumerable<string> generatedFiles)
    {
        if (state.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || state.ProjectType == EmbeddedProjectType.ImportCMake)
        {
            // Import modes add the scanned files unless the user chose not to import.
            // Subdirectories are kept only in ImportWithSubdirs mode.
            if (state.AllSourceFiles != null && state.ImportedSourceMode != SourceImportMode.DoNotImport)
            {
                bool withSubdirs = state.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;
                state.AllSourceFiles.MergeIntoEditableProject(editContext, withSubdirs, false);
            }

            if (state.ProjectType == EmbeddedProjectType.ImportCMake)
                return new CMakeProjectBuilder(state.ImportSourceDir, state.CMakeImportSettings, null, true);
            return null;
        }

        // The target name is the project name with ".a" for static libraries and ".elf" for
        // everything else.
        string extension = state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ".a" : ".elf";
        var sample = state.SelectedSample;

        if (state.ProjectType == EmbeddedProjectType.Imported3rdParty && state.Imported3rdPartyProject != null)
        {
            var rootDir = EmbeddedProjectSubsystem.BuildVirtualDirRecord(state.Imported3rdPartyProject.RootDirectory);
            rootDir.MergeIntoEditableProject(editContext, true, false);
        }
        else if (state.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile)
        {
            bool withSubdirs = state.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;
            if (state.CopyImportedSources)
            {
                // Copying mode duplicates the whole import directory into the project directory
                // and rescans the copy. The scan result collected by the wizard is not used for
                // this.
                FileHelper.CopyDirectory(state.ImportSourceDir, projectDir, null);
                DirectoryEnumerationWindow.FindSourcesInDir(projectDir, false, null, null, false).MergeIntoEditableProject(editContext, withSubdirs, false);
            }
            else
                state.AllSourceFiles.MergeIntoEditableProject(editContext, withSubdirs, false);
        }
        else if (state.SelectedSample != null)
        {
            CopySampleFiles(editContext, projectDir, sample, !state.GenerateCPPFiles, variables, state.Completion.TestPlatform);
        }
        else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
        {
            // The template's packaged files are extracted first, so that its virtual folder tree
            // can be imported relative to the project directory.
            state.ProjectTemplate?.ExtractPackageContents(projectDir, projectName);
            ImportVirtualFolder(editContext.RootFolder, state.ProjectTemplate.RootVirtualFolder, projectDir, projectName);
        }
        else
        {
            // No sample, template or import was given, so a single main file named after the
            // project is created. The choice between .c and .cpp follows the page setting.
            string mainFile = state.ProjectNameBase;
            if (state.GenerateCPPFiles)
                mainFile += ".cpp";
            else
                mainFile += ".c";

            // The built-in main file is written only for GCC toolchains with no configurable
            // project file. Otherwise no main file is added.
            if (BspPriorityComparer.GetBspToolchainSubtype(state.MCUSettings.SelectedToolchain) == ToolchainSubtype.GCC && state.MCUSettings.ConfigurableProjectFileName == null)
            {
                if (state.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                    ExtractResourceFile("main_lib.c", Path.Combine(projectDir, mainFile));
                else
                    ExtractResourceFile("main_embedded.c", Path.Combine(projectDir, mainFile));
                editContext.CategorizedFolders.Sources.AddFile(mainFile, null, false);
            }
        }

        // Generated configuration files are sorted into Sources or Headers by type. Files that are
        // neither are not added.
        foreach (var file in generatedFiles.EnsureNotNull())
        {
            if (ProjectBase.IsSourceFile(file))
                editContext.CategorizedFolders.Sources.AddFile(file, null, false);
            else if (ProjectBase.IsHeaderFile(file))
                editContext.CategorizedFolders.Headers.AddFile(file, null, false);
        }

        var type = state.ProjectType;
        if (type == EmbeddedProjectType.NewELF || type == EmbeddedProjectType.NewStaticLibrary || type == EmbeddedProjectType.Imported3rdParty ||
            type == EmbeddedProjectType.ImportIntoNewMakefile || type == EmbeddedProjectType.FromTemplate)
        {
            // These project types get a build subsystem object only under the Make subsystem. For
            // MSBuild and CMake the configurations are built elsewhere.
            if (state.EffectiveProjectSubsystem != NewEmbeddedProjectSubsystem.Make)
                return null;
        }

        if (state?.ProjectTemplate?.BuildSettings is VisualGDB.Backend.UserProjectTemplate.CustomBuildSettingsTemplate)
            return null;

        // The embedded build subsystem descriptor creates Makefile-based target settings. They use
        // the project name, extension, MCU, target type, bin/hex outputs and multithreading
        // choice.
        return SettingsSerializers.FindSubsystem<EmbeddedBuildSubsystemDescriptor>().CreateTargetBuildSettings(editContext, projectDir, state.ProjectNameBase + extension, state.MCUSettings.SelectedMCU,
            state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ProjectTargetType.StaticLibrary : ProjectTargetType.Executable,
            state.GenerateBin, state.GenerateIntelHex, state.MultiThreadedBuild, "Makefile");
    }

    /// <summary>
    /// Copies a BSP sample into the project and adds the copied files to the edit context. Related
    /// test sample files are copied too, along with shared BSP sources and the extra files the
    /// sample lists. The copier exists only when the sample has a directory; without one the
    /// implicit copy and main-file injection are skipped.
    /// </summary>
    internal static void CopySampleFiles(IProjectEditContext editContext, string projectDir, ConfiguredSample configuredSample, bool keepCFiles, Dictionary<string, string> variables, TestFrameworkDefinition.TestPlatform testPlatform)
    {
        // Both lookups are keyed by full path under the sample directory and ignore letter case.
        var binaryFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        var ignoredFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        var sample = configuredSample.Sample.Sample;
        SampleFileCopier copier = null;

        if (configuredSample.Sample.Directory != null)
        {
            if (sample.IgnoredFiles != null)
            {
                foreach (var file in sample.IgnoredFiles)
                    ignoredFiles[Path.Combine(configuredSample.Sample.Directory, file)] = true;
            }
            if (sample.BinaryFiles != null)
            {
                foreach (var file in sample.BinaryFiles)
                    binaryFiles[Path.Combine(configuredSample.Sample.Directory, file)] = true;
            }
            // The sample descriptor file itself is always excluded from copying.
            ignoredFiles[Path.Combine(configuredSample.Sample.Directory, "sample.xml")] = true;

            var newCopier = new SampleFileCopier(variables, configuredSample.Parameters, binaryFiles, ignoredFiles, VariableHelper.ExpandVariables(configuredSample.Sample.Directory, variables, null), projectDir)
            {
                KeepCExtension = keepCFiles,
                DoNotUpgradeCToCpp = configuredSample.Sample.Sample.DoNotUpgradeCToCpp
            };
            newCopier.Platform = testPlatform;
            newCopier.CopyAllFilesAsIs = configuredSample.Sample.AllFilesCopiedAsIs;
            copier = newCopier;
        }

        string[] testFiles = (configuredSample.Sample.RelatedTestSample as TestFrameworkDefinition.TestFrameworkSample)?.Files;
        if (testFiles != null)
        {
            var overrides = new Dictionary<string, string>();
            // Overriding PROJECTNAME with its own placeholder keeps "$$PROJECTNAME$$" literal in
            // the source path. The target name, expanded without the override, gets the real
            // project name.
            overrides["PROJECTNAME"] = "$$PROJECTNAME$$";
            foreach (var file in testFiles)
            {
                string sourcePath = VariableHelper.ExpandVariables(file, variables, overrides);
                string expandedPath = VariableHelper.ExpandVariables(file, variables, null);
                string targetPath = Path.Combine(projectDir, Path.GetFileName(expandedPath));
                // This copy does not overwrite, so a test file whose name already exists in the
                // project directory makes File.Copy throw.
                File.Copy(sourcePath, targetPath);
                editContext.CategorizedFolders.Sources.AddFile(Path.GetFileName(expandedPath), null, false);
            }
        }

        if (!configuredSample.Sample.NoImplicitCopy)
            copier?.CopyFiles(editContext.CategorizedFolders, "");

        // Test framework hooks are injected into the main file only when a test platform exists
        // and a copier was created.
        if (testPlatform != null)
            copier?.InjectIntoMainFile();

        if (sample.AdditionalSourcesFromBSP != null)
            AddSharedSources(sample.AdditionalSourcesFromBSP, editContext.CategorizedFolders.Sources, variables, projectDir);

        if (sample.AdditionalSourcesToCopy != null)
        {
            foreach (var source in sample.AdditionalSourcesToCopy)
            {
                string sourcePath = VariableHelper.ExpandVariables(source.SourcePath, variables, null);
                // Target names default to the source file name and may contain variables. Their
                // parent directories are created before copying, and existing files are
                // overwritten.
                string targetPath = Path.Combine(projectDir, VariableHelper.ExpandVariables(source.TargetFileName ?? Path.GetFileName(sourcePath), variables, null));
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Copy(sourcePath, targetPath, true);

                if (!source.DoNotAddToSolutionExplorer)
                {
                    string ext = Path.GetExtension(targetPath).ToLower();
                    // Only .h and .hpp, compared case-insensitively, count as headers; every other
                    // extension goes into Sources.
                    if (ext == ".h" || ext == ".hpp")
                        editContext.CategorizedFolders.Headers.AddFile(PathUtils.GetRelativePath(projectDir, targetPath, false), null, false);
                    else
                        editContext.CategorizedFolders.Sources.AddFile(PathUtils.GetRelativePath(projectDir, targetPath, false), null, false);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors a BSP virtual directory tree as nested project folders. An unnamed root becomes
    /// "Shared sources". Each file reference carries its fully expanded path and a form with
    /// escaped variables kept.
    /// </summary>
    private static void AddSharedSources(VirtualSourceDir dir, IProjectFolderEditContext parent, Dictionary<string, string> variables, string projectDir)
    {
        var folder = parent.AddFolder(dir.Name ?? "Shared sources", null);
        if (dir.Files != null)
            folder.ReplaceContents(dir.Files.ArraySelect(f => new FlexibleFileReference(VariableHelper.ExpandVariables(f, variables, null), VariableHelper.ExpandVariables(f, variables, ConfigurationRefresher.GetEscapedVariables(variables)))));

        if (dir.Subdirs != null)
        {
            foreach (var subdir in dir.Subdirs)
                AddSharedSources(subdir, folder, variables, projectDir);
        }
    }

    /// <summary>
    /// Builds settings for one configuration, where cfg null means one settings object for the
    /// whole project. It merges toolchain, sample and imported-project flags into the build
    /// subsystem settings and adds completion and imported include directories and macros to the
    /// build context. The first result is stored in wizardProject.
    /// </summary>
    private VisualGDBProjectSettings2 GenerateSettingsForWizard(EmbeddedWizardState m, IProjectEditContext editContext, IVCConfiguration cfg, bool debug, string projectDir, IBuildSubsystemFactory buildSubsystem, ref VisualGDBProjectSettings2 wizardProject, BuildProjectContext buildContext, Dictionary<string, string> dictionaryForComputingDefaultValues)
    {
        VisualGDBProjectSettings2 result = m.GenerateProjectSettings(cfg, debug, projectDir, m.ProjectNameBase);

        if (buildSubsystem != null)
        {
            // Only Makefile configurations can carry these build subsystem settings; any other VS
            // configuration type raises an exception.
            if (cfg != null && !(cfg is IMakeConfiguration))
                throw new Exception("External build systems can only be used with Makefile configurations");

            var toolchain = m.MCUSettings.SelectedToolchain;
            ToolFlags flags;
            // IAR merges this class's debug/release flag sets. Other toolchains use
            // ProjectWizardBase.MSBuildToolFlags for debug and MakeToolFlags for release.
            if (toolchain?.BSPToolchain?.Toolchain?.Subtype == ToolchainSubtype.IAR)
                flags = m.MCUSettings.ToolFlags.Merge(debug ? DebugToolFlags : ReleaseToolFlags);
            else
                flags = m.MCUSettings.ToolFlags.Merge(debug ? ProjectWizardBase.MSBuildToolFlags : ProjectWizardBase.MakeToolFlags);
            var sample = m.SelectedSample?.Sample?.Sample;
            // Sample standards are appended as -std switches. For example, a C standard of "gnu11"
            // adds " -std=gnu11" to CFLAGS.
            if (sample != null && sample.CLanguageStandard != null)
                flags.CFLAGS += " -std=" + sample.CLanguageStandard;
            if (sample != null && sample.CPPLanguageStandard != null)
                flags.CXXFLAGS += " -std=" + sample.CPPLanguageStandard;
            if (!string.IsNullOrEmpty(sample?.LinkerScript))
                flags.LinkerScript = TranslateBspRoot(sample.LinkerScript);
            if (sample?.LibrarySearchDirectories != null)
                flags.AdditionalLibraryDirectories = LoadedBSP.Combine(flags.AdditionalLibraryDirectories, VariableHelper.ExpandVariables(sample.LibrarySearchDirectories, dictionaryForComputingDefaultValues, null));
            if (sample?.AdditionalIncludeDirectories != null)
                flags.IncludeDirectories = LoadedBSP.Combine(flags.IncludeDirectories, VariableHelper.ExpandVariables(sample.AdditionalIncludeDirectories, dictionaryForComputingDefaultValues, null));
            if (sample?.PreprocessorMacros != null)
                flags.PreprocessorMacros = LoadedBSP.Combine(flags.PreprocessorMacros, VariableHelper.ExpandVariables(sample.PreprocessorMacros, dictionaryForComputingDefaultValues, null));

            if (m.Imported3rdPartyProject != null)
            {
                ImportedExternalProject.InvariantProjectBuildSettings importedSettings;
                // A single imported configuration supplies settings for every configuration.
                // Otherwise the one whose name matches cfg is used, and no match means no imported
                // flags.
                if (m.Imported3rdPartyProject.Configurations?.Length == 1)
                    importedSettings = m.Imported3rdPartyProject.Configurations[0].Settings;
                else
                    importedSettings = m.Imported3rdPartyProject.Configurations?.FirstOrDefault(c => c.Name == cfg?.Name)?.Settings;

                if (importedSettings != null)
                    flags = flags.Merge(ImportedProjectHelper.CreateToolFlags(importedSettings, dictionaryForComputingDefaultValues, projectDir, true));
            }

            result.Build = buildSubsystem.CreateSubsystemSettings(editContext, cfg as IMakeConfiguration, debug, toolchain, flags, m.MCUSettings.ToolchainTestResult, ToolchainType.Embedded, null, buildContext, null, null);
        }

        // Only Makefile builds pass a build context. Completion macros and include directories go
        // into both its embedded profile and its own lists.
        if (buildContext?.EmbeddedProfile != null)
        {
            buildContext.EmbeddedProfile.PreprocessorMacros.AddRange(m.Completion.Macros);
            buildContext.EmbeddedProfile.RawIncludeDirs.AddRange(m.Completion.AdditionalIncludeDirs.Select(d => d.RelativePath));
            buildContext.IncludeDirectories.AddRange(m.Completion.AdditionalIncludeDirs.Select(d => d.FullPath));

            var firstConfig = m.Imported3rdPartyProject?.Configurations?.FirstOrDefault();
            if (firstConfig?.Settings?.IncludeDirectories != null)
            {
                // Imported include directories are expanded and then made relative to the project
                // directory before being added.
                var includes = firstConfig.Settings.IncludeDirectories.Select(d => PathUtils.GetRelativePath(projectDir, VariableHelper.ExpandVariables(d, dictionaryForComputingDefaultValues, null), false)).ToArray();
                buildContext.EmbeddedProfile.AppendRelativeIncludeDirsFromList(includes);
                buildContext.IncludeDirectories.AddRange(includes);
            }

            if (firstConfig?.Settings?.PreprocessorMacros != null)
            {
                // Imported macros in NAME=VALUE form are expanded and parsed into macro objects.
                var macros = firstConfig.Settings.PreprocessorMacros.Select(d => PreprocessorMacro.FromAEqualsBForm(VariableHelper.ExpandVariables(d, dictionaryForComputingDefaultValues, null), false)).ToArray();
                buildContext.EmbeddedProfile.PreprocessorMacros.AddRange(macros);
                buildContext.PreprocessorMacros.AddRange(macros);
            }
        }

        if (wizardProject == null)
            wizardProject = result;

        // Template build settings are applied last, so they override what was generated above.
        if (m.ProjectType == EmbeddedProjectType.FromTemplate && m.ProjectTemplate != null)
            ApplyTemplateBuildSettings(result, m.ProjectTemplate);
        return result;
    }

    /// <summary>
    /// Builds the wizard window and connects each page to the shared state. ConfigurePage handlers
    /// feed earlier answers into a page, and ExportData handlers copy the page's answers back.
    /// Returns the dialog result; the completion data is built only when the wizard finishes.
    /// </summary>
    internal virtual bool? ShowProjectWizard(EmbeddedWizardState result, string projectPath, string solutionPath)
    {
        // Defaults set before the dialog opens, so pages shown before the project type page
        // exports still see a directory and name.
        result.VSProjectDirectory = solutionPath;
        result.ProjectNameBase = projectPath;

        var projectTypePage = new EmbeddedProjectTypePage(projectPath).Controller;

        var mcuPage = new EmbeddedMCUSelectionPage().Controller;

        var sourcePage = new LocalSourceImportPage().Controller;
        var buildPage = new LocalImportBuildDebugPage(false).Controller;

        var bspSamplePage = new EmbeddedBSPSamplePage().Controller;
        var cmakeSettings = new CMakeImportSourcePage().Controller;
        var debugSettingsPage = new EmbeddedDebugSettingsPage().Controller;
        var pathMappingPage = new AdvancedPathMappingPage().Controller;

        projectTypePage.ExportData += c =>
        {
            result.ProjectType = projectTypePage.ProjectType;
            result.EffectiveProjectSubsystem = projectTypePage.EffectiveProjectSubsystem;
            result.CLanguageStandardFlags = projectTypePage.SelectedLanguageStandard;
            result.GenerateBin = projectTypePage.GenerateBin;
            result.GenerateIntelHex = projectTypePage.GenerateHex;
            result.GenerateBatchFile = projectTypePage.GenerateBat;
            result.GenerateCPPFiles = projectTypePage.EffectiveGenerateCPP;
            result.CopyImportedSources = projectTypePage.CopyImportedFiles;
            result.MultiThreadedBuild = projectTypePage.MultiThreadedBuild;
            result.ProjectTemplate = projectTypePage.ProjectTemplate;
            result.TestFrameworkObject = projectTypePage.TestFrameworkObject;
            result.Imported3rdPartyProject = projectTypePage.ImportedProject;
            result.PlaceAllObjectFilesTogether = projectTypePage.PlaceAllObjectFilesTogether;

            // Directory and name are reset on each export, so going back and changing the import
            // options does not leave stale values.
            result.VSProjectDirectory = solutionPath;
            result.ProjectNameBase = projectPath;
            if (result.Imported3rdPartyProject != null)
            {
                if (result.ProjectType == EmbeddedProjectType.Imported3rdParty)
                {
                    // Moving the imported project puts the new project next to the original
                    // project file instead of in the solution directory.
                    if (projectTypePage.MoveImportedProject)
                        result.VSProjectDirectory = Path.GetDirectoryName(result.Imported3rdPartyProject.OriginalProjectFile);
                    else
                        result.VSProjectDirectory = solutionPath;

                    // Renaming uses the imported project's name, or the original file name without
                    // extension when it has none.
                    if (projectTypePage.RenameImportedProject)
                        result.ProjectNameBase = result.Imported3rdPartyProject.ProjectName ?? Path.GetFileNameWithoutExtension(result.Imported3rdPartyProject.OriginalProjectFile);
                    else
                        result.ProjectNameBase = projectPath;
                }
            }
        };


        mcuPage.ConfigurePage += c =>
            mcuPage.InitializeFromTemplate(result.ProjectTemplate, result.EffectiveProjectSubsystem, result.CLanguageStandardFlags, result.Imported3rdPartyProject, result.VSProjectDirectory);

        mcuPage.ExportData += c =>
        {
            result.MCUSettings = mcuPage.MCUSettings;
            // STM8 MCUs force the MSBuild subsystem, whatever was picked on the project type page.
            if (mcuPage.IsSTM8)
                result.EffectiveProjectSubsystem = NewEmbeddedProjectSubsystem.MSBuild;
        };

        sourcePage.ExportData += c => { result.ImportedSourceMode = sourcePage.SourceLinkMode; result.ImportSourceDir = sourcePage.SourceRootDirectory; };
        buildPage.ConfigurePage += c => { buildPage.ApplyState(result.MCUSettings.SelectedToolchain, result.ImportSourceDir); };
        buildPage.ExportData += c => { result.ImportBuildCommand = buildPage.BuildCommand; result.ImportCleanCommand = buildPage.CleanCommand; result.ImportedExecutableToDebug = buildPage.ExecutableToDebug; result.BuildDirectory = buildPage.BuildDirectory; };
        bspSamplePage.ConfigurePage += c => bspSamplePage.ApplyState(result.MCUSettings.SelectedMCU?.BSP, result.MCUSettings.SelectedMCU, result.TestFrameworkObject);
        bspSamplePage.ExportData += c => { result.SelectedSample = bspSamplePage.SelectedSample; result.DictionaryForComputingDefaultValues = bspSamplePage.BSPSampleController?.DictionaryForComputingDefaultValues; result.SelectedVendorSample = bspSamplePage.SelectedVendorSample; };

        debugSettingsPage.ConfigurePage += c => { debugSettingsPage.ApplyState(result.MCUSettings.SelectedMCU, result.ProjectTemplate, null); };
        debugSettingsPage.ExportData += c => { result.SelectedDebugMethod = debugSettingsPage.SelectedDebugMethod; };

        cmakeSettings.ConfigurePage += c =>
        {
            // The CMake import page receives a toolchain definition built from the current state.
            // The final flag tells it whether the project uses the CMake subsystem.
            cmakeSettings.Initialize(result.MakeToolchainDefinition(), result.VSProjectDirectory, null, null, null, null, result.EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.CMake);
            cmakeSettings.EmbeddedMCU = result.MCUSettings.SelectedMCU;
        };
        cmakeSettings.ExportData += c =>
        {
            result.ImportedSourceMode = cmakeSettings.SourceImportMode;
            result.ImportSourceDir = cmakeSettings.SourceRootDirectory;
            result.CMakeImportSettings = cmakeSettings.Settings;
            // A specs override from the CMake page replaces the toolchain test result's specs, but
            // only when a test result exists.
            if (result.MCUSettings.ToolchainTestResult != null && cmakeSettings.SpecsOverride != null)
                result.MCUSettings.ToolchainTestResult.Specs = cmakeSettings.SpecsOverride;
        };

        pathMappingPage.ConfigurePage += c =>
        {
            var toolchain = result.MCUSettings.SelectedMCU?.BSP?.Toolchain;
            pathMappingPage.ImportMapping(toolchain == null ? null : ToolchainDefinitionExtensions.ToToolchainDefinition(toolchain, false));
        };
        // The advanced settings field is passed by ref so the page can fill it in place.
        pathMappingPage.ExportData += c => { pathMappingPage.ExportSettings(ref result.AdvancedSettings); };

        var wizard = new WPFWizardWindow("New Embedded Project", new WPFWizardPageController[] { projectTypePage, mcuPage, sourcePage, buildPage, bspSamplePage, cmakeSettings, debugSettingsPage, pathMappingPage }) { Width = 900, Height = 700 };

        // Completion data, including any package installs, is computed as the wizard finishes. An
        // exception thrown there stops the wizard from completing.
        wizard.Controller.WizardFinishing += (_, __) => { result.Completion = BuildCompletionData(result); };
        // Visibility depends only on the project type page. Advanced path mapping is hidden for
        // templates, and the source, CMake and build pages appear only for their import types.
        // Debug settings are hidden for static libraries, and the BSP sample page appears only for
        // new projects.
        wizard.Controller.UpdatePageVisibility += (_, __) =>
        {
            pathMappingPage.PageEnabled = projectTypePage.EnableAdvancedPages && !(projectTypePage.ProjectType == EmbeddedProjectType.FromTemplate);
            sourcePage.PageEnabled = projectTypePage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || projectTypePage.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile;
            cmakeSettings.PageEnabled = projectTypePage.ProjectType == EmbeddedProjectType.ImportCMake;
            buildPage.PageEnabled = projectTypePage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild;

            debugSettingsPage.PageEnabled = projectTypePage.ProjectType != EmbeddedProjectType.NewStaticLibrary;
            bspSamplePage.PageEnabled = projectTypePage.RadioButtons.NewProject;
        };

        // Runs the visibility rules once before showing the window so the initial page set matches
        // the defaults.
        wizard.Controller.RaiseUpdatePageVisibilityEvent();

        return HostHelpers.ShowWindowDialog(wizard);
    }

    /// <summary>
    /// Enumerates names of macros that will be substituted automatically by wizard functions
    /// </summary>
    internal WizardCompletionStatus BuildCompletionData(EmbeddedWizardState state)
    {
        // Templates that name a test framework get it resolved by ID when none was chosen on the
        // page. An unknown ID raises an exception.
        if (state.ProjectType == EmbeddedProjectType.FromTemplate)
        {
            if (state.ProjectTemplate?.Profile?.TestFrameworkID != null && state.TestFrameworkObject == null)
            {
                var tuple = HostHelpers.EnumerateTestFrameworks().FirstOrDefault(x => x.Key.ID == state.ProjectTemplate.Profile.TestFrameworkID);
                if (tuple.Key == null)
                    throw new Exception("Unknown test framework: " + state.ProjectTemplate.Profile.TestFrameworkID);
                state.TestFrameworkObject = tuple.Key;
            }
        }

        // Entries from the selected vendor sample's MCU configuration overwrite matching keys in
        // the selected MCU's configuration.
        if (state.SelectedVendorSample?.Configuration.MCUConfiguration?.Entries != null)
            foreach (var e in state.SelectedVendorSample?.Configuration.MCUConfiguration?.Entries)
                state.MCUSettings.SelectedMCU.Configuration[e.Key] = e.Value;

        if (state.TestFrameworkObject?.Embedded?.RequiredFrameworks?.Length > 0)
        {
            var availableFrameworks = HostHelpers.BspManager.EnumerateFrameworks(state.MCUSettings.SelectedMCU.BSP.Toolchain).ToOverridingDictionary(x => x.ID, x => x, null);
            bool hasOutdated = false;
            var ourRequirements = new Dictionary<string, bool>();
            foreach (var x in state.TestFrameworkObject.Embedded.RequiredFrameworks)
            {
                var parts = SizeFormatter.SplitInHalfAtChar(x, '@', x, null);
                if (!availableFrameworks.TryGetValue(parts.Key, out var real))
                    ourRequirements[parts.Key] = false;
                else if (parts.Value != null && VersionComparer.Compare(real.RelatedEFP?.Package?.PackageVersion, parts.Value, false) < 0)
                {
                    ourRequirements[parts.Key] = false;
                    hasOutdated = true;
                }
            }

            if (ourRequirements.Count > 0)
            {
                // Pass 0 asks for the catalog with the first argument true only when something is
                // outdated; pass 1 always passes true. If a requirement is still unmatched after
                // pass 0, pass 1 runs. After pass 1 an exception names the first unmatched
                // framework.
                for (int pass = 0; pass < 2; pass++)
                {
                    var catalog = PackageCatalogManager.GetPackageCatalog(hasOutdated || pass == 1, PackageCatalogManager.CatalogFlags.None);
                    var installations = new Dictionary<DownloadablePackageCatalog.EFPSummary, bool>();
                    if (catalog?.Packages != null)
                        foreach (var package in catalog.Packages.OfType<DownloadablePackageCatalog.EFPSummary>())
                        {
                            // Old catalog versions are skipped. Every non-old package that
                            // provides a missing framework is queued for installation.
                            if (package?.Frameworks != null && !package.IsOldVersion)
                                foreach (var framework in package.Frameworks)
                                    if (ourRequirements.ContainsKey(framework.ID ?? ""))
                                    {
                                        ourRequirements[framework.ID] = true;
                                        installations[package] = true;
                                    }
                        }

                    if (ourRequirements.Values.Contains(false))
                    {
                        if (pass != 0)
                            throw new Exception("Don't know how to install " + ourRequirements.FirstOrDefault(x => !x.Value).Key);
                    }
                    else
                    {
                        // When every requirement is matched, the queued packages are installed. If
                        // any install succeeds, statics are re-initialized and the loop ends; if
                        // none succeed, an exception is thrown.
                        int successfulCount = PackageDownloader.InstallPackages(installations.Keys.Select(p => p.ToInstallationJob(null)).ToList(), false).Count;
                        if (successfulCount > 0)
                        {
                            HostHelpers.InitializeStatics();
                            break;
                        }
                        throw new Exception("Package download failed");
                    }
                }
            }
        }

        IEnumerable<EmbeddedFramework> frameworks = null;
        Dictionary<string, string> properties = null;
        ConfigurationRefresher.EFPCache cache = null;

        // Frameworks and their properties come from the sample if one was selected, or else are
        // resolved from the template's references.
        if (state.SelectedSample?.Frameworks != null)
        {
            frameworks = state.SelectedSample.Frameworks;
            properties = state.SelectedSample.FrameworkParameters;
        }
        else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
        {
            if (cache == null)
                cache = new ConfigurationRefresher.EFPCache(state.MCUSettings.SelectedMCU);

            frameworks = cache.ResolveFromStringRepresentation(state.ProjectTemplate.Profile.ReferencedFrameworks);
            properties = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(state.ProjectTemplate.Profile.FrameworkProperties);
        }

        if (state.TestFrameworkObject?.Embedded?.RequiredFrameworks != null)
        {
            if (cache == null)
                cache = new ConfigurationRefresher.EFPCache(state.MCUSettings.SelectedMCU);

            // Test framework requirements, stripped of '@' versions, are resolved and added to the
            // framework list without duplicates.
            var testFrameworkRequirements = state.TestFrameworkObject?.Embedded?.RequiredFrameworks.Select(_ => SizeFormatter.GetPartBeforeChar(_, '@', _));
            frameworks = CollectionUtilities.Concat(new IEnumerable<EmbeddedFramework>[] { frameworks, cache.ResolveFromStringRepresentation(testFrameworkRequirements) }).Distinct().ToArray();
        }

        WizardCompletionStatus completion = new WizardCompletionStatus();
        // Variables start from the MCU's build system dictionary, or an empty dictionary when no
        // MCU is selected. This dictionary object is the one later mutated by
        // CreateBuildSubsystem.
        var variables = state.MCUSettings.SelectedMCU != null ? state.MCUSettings.SelectedMCU.BuildSystemDictionary(HostHelpers.BspManager.Directories) : new Dictionary<string, string>();
        variables["SYS:PRJWIZARD:PROJECTNAMEBASE"] = state.ProjectNameBase;
        variables["PROJECTNAME"] = state.ProjectNameBase;

        // The vendor sample directory, when the BSP has one, is published as an absolute path with
        // forward slashes.
        if (state.MCUSettings.SelectedMCU?.BSP?.BSP?.VendorSampleDirectoryPath != null)
            variables["SYS:VSAMPLE_DIR"] = Path.Combine(state.MCUSettings.SelectedMCU.BSP.Directory, state.MCUSettings.SelectedMCU?.BSP?.BSP?.VendorSampleDirectoryPath).Replace('\\', '/');

        completion.NamedBuildVariables = variables;

        if (frameworks != null)
        {
            foreach (var framework in frameworks)
                completion.ApplyToolFlagsAndProperties(framework.AdditionalIncludeDirs, framework.AdditionalPreprocessorMacros, variables, properties);

            // BSP conditional flags are applied only when their condition holds for the current
            // variables, properties and frameworks indexed by ID.
            if (state.MCUSettings.SelectedMCU.BSP.BSP.ConditionalFlags != null)
            {
                var frameworkDictionary = EmbeddedProjectSubsystem.IndexFrameworksById(frameworks);
                foreach (var c in state.MCUSettings.SelectedMCU.BSP.BSP.ConditionalFlags)
                    if (c.FlagCondition.IsTrue(variables, properties, frameworkDictionary))
                        completion.ApplyToolFlagsAndProperties(c.Flags?.IncludeDirectories, c.Flags?.PreprocessorMacros, variables, properties);
            }
        }

        // Adds the test platform's include directories and macros when a test framework produced
        // one.
        completion.TestPlatform = TestFrameworkInfo.CreateTestPlatform(state.TestFrameworkObject, ToolchainType.Embedded);
        if (completion.TestPlatform != null)
            completion.ApplyToolFlagsAndProperties(completion.TestPlatform.AdditionalIncludeDirs, completion.TestPlatform.AdditionalPreprocessorMacros, variables, properties);

        var t = state.MCUSettings.SelectedMCU;
        var debugMethod = state.SelectedDebugMethod;
        // The selected device is remembered together with the debug interface's serial number, or
        // null when no debug method was chosen.
        DeviceFavorites.RememberDevice(t, debugMethod == null ? null : debugMethod.Context.InterfaceSerialNumber);

        return completion;
    }

    /// <summary>
    /// MSBuild configurator for imported projects. After the base configuration it applies the
    /// imported project's toolchain settings, with paths resolved against the new project's
    /// directory.
    /// </summary>
    private class ImportedProjectBuilder : MSBuildProjectConfigurator.ConfigurationHandler
    {
        public ImportedExternalProject ImportedProject;
        private readonly Dictionary<string, string> variables;

        public ImportedProjectBuilder(ManagedToolchain toolchain, TargetController target, RemoteHostSettings host, VariableManager variableManager, Dictionary<string, string> variables)
            : base(toolchain, target, host, variableManager, false, false)
        {
            this.variables = variables;
        }

        public override void ApplyConfiguration(IProjectConfiguration project, IVCConfiguration configuration)
        {
            base.ApplyConfiguration(project, configuration);
            string projectDir = Path.GetDirectoryName(project.OutputPath);
            if (ImportedProject?.Configurations != null)
            {
                // With a single imported configuration it is used for all. Otherwise the
                // configuration matched by name is used, and when no name matches the first
                // configuration is used instead.
                var importedConfiguration = ImportedProject.Configurations.Length == 1
                    ? ImportedProject.Configurations[0]
                    : ImportedProject.Configurations.FirstOrDefault(c => c.Name == configuration.Name);

                if (importedConfiguration == null)
                    importedConfiguration = ImportedProject.Configurations.FirstOrDefault();

                if (importedConfiguration?.Settings != null)
                {
                    // Toolchain settings are created from the imported settings using the
                    // variables given to the constructor, then applied to the VS configuration.
                    var toolchainSettings = ImportedProjectHelper.CreateToolchainSettings(importedConfiguration.Settings, variables, projectDir);
                    toolchainSettings.ApplyTo(configuration);
                }
            }
        }
    }
}
