/*
 * Holds the choices made in the Linux project wizard and turns them into VisualGDB project
 * settings. GenerateProjectSettings builds the project, build and debug subsystem settings for one
 * configuration. The source mapping depends on whether builds run on Windows. Build settings come
 * from MSBuild, a user template's custom or exported CMake settings, or a generated make build.
 * Debug settings come from the template or from the toolchain's GDB launch parameters. Derived
 * properties such as MakefileTargetType, IsImportedProject, ProjectOutputExtension and
 * NewProjectBuildSystem map ProjectType and the chosen template onto values those steps use.
 * Completion is not serialized and must be assigned before CopyTestFrameworkSamples runs, because
 * that method reads it without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using static VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Linux_Packages;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Common;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Common;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Linux
{
    /// <summary>
    /// The public fields hold the wizard's choices; members marked XmlIgnore are left out of XML
    /// serialization.
    /// </summary>
    public class LinuxWizardState : CommonWizardState
    {
        public LinuxProjectType ProjectType;
        public LinuxTargetSettings TargetSettings;
        public LinuxSourceDispositionSettings SourceDispositionSettings;
        public LinuxImportedProjectSettings ImportedSettings;
        public VisualGDB.WPF.Wizards.Common.PythonWizardSettings PythonSettings;
        public ProjectTemplate NewProjectTemplate;
        public LinuxUserProjectTemplate UserTemplate;
        public TestFrameworkDefinition TestFramework;

        public RemoteHostSettings BuildHost => TargetSettings.BuildHost;

        [XmlIgnore]
        internal List<PreprocessorMacro> PreprocessorMacros
        {
            get
            {
                // Returns null when the toolchain has not been tested or produced no specs, so
                // callers must accept null.
                if (TargetSettings.ToolchainTestResult == null || TargetSettings.ToolchainTestResult.Specs == null)
                    return null;
                return TargetSettings.ToolchainTestResult.Specs.PreprocessorMacros;
            }
        }

        public ProjectTargetType MakefileTargetType
        {
            get
            {

                // Python projects build a shared library. FromTemplate takes the user template's
                // target type and falls back to the enum's default value when the template or its
                // build settings are missing. Every other type, the import types included, builds
                // an executable.
                switch (ProjectType)
                {
                    case LinuxProjectType.NewDynamicLibrary:
                    case LinuxProjectType.Python:
                        return ProjectTargetType.SharedLibrary;
                    case LinuxProjectType.NewStaticLibrary:
                        return ProjectTargetType.StaticLibrary;
                    case LinuxProjectType.FromTemplate:
                        return UserTemplate?.BuildSettings?.ProjectType ?? default(ProjectTargetType);
                    default:
                        return ProjectTargetType.Executable;
                }
            }
        }

        public string MSBuildTargetType
        {
            get
            {
                // Only the two library kinds map to an MSBuild name; executables and any other
                // type give null. For example, Python resolves to SharedLibrary and so gives
                // "DynamicLibrary".
                switch (MakefileTargetType)
                {
                    case ProjectTargetType.Executable:
                        break;
                    case ProjectTargetType.SharedLibrary:
                        return "DynamicLibrary";
                    case ProjectTargetType.StaticLibrary:
                        return "StaticLibrary";
                    default:
                        break;
                }

                return null;
            }
        }

        internal VisualGDBProjectSettings2 GenerateProjectSettings(IProjectEditContext ectx, IVCConfiguration cfg, bool isDebug, string projectPath, string projectName)
        {
            // The toolchain is used unconditionally below, for make commands and for the GDB
            // launch settings.
            if (TargetSettings.Toolchain == null)
                throw new Exception("Toolchain not defined");

            var newSettings = new VisualGDBProjectSettings2();
            SourceDirMapping sourceDirMapping;
            // Remote builds see sources through Unix-style remote paths. Windows builds use the
            // toolchain's own mapping when it has one, and MinGW-style slashes otherwise.
            if (!TargetSettings.BuildOnWindows)
                sourceDirMapping = new SourceDirMapping {PathStyle = GDBPathStyle.RemoteUnix};
            else if (TargetSettings.Toolchain != null && TargetSettings.Toolchain.SourceDirMapping != null)
                sourceDirMapping = TargetSettings.Toolchain.SourceDirMapping;
            else
                sourceDirMapping = new SourceDirMapping {PathStyle = GDBPathStyle.MinGWUnixSlash};

            // BuildHost stays null for Windows builds, so build commands run locally.
            var proj = new LinuxProjectSubsystemSettings
            {
                CustomSourceDirectories = sourceDirMapping,
                BuildHost = TargetSettings.BuildOnWindows ? null : TargetSettings.BuildHost,
                DeploymentHost = TargetSettings.DeployHost,
                MainSourceTransferCommand = SourceDispositionSettings.SourceTransferRecord,
                DirectAccessDirectory = SourceDispositionSettings.RemoteDirectoryForDirectAccess,
                MountInfo = SourceDispositionSettings.MountRecord,
                SkipDeploymentTests = TargetSettings.SkipDeploymentTests,
            };

            // Template flags replace the defaults. For the transfer command, only the four listed
            // fields are overwritten, and only when both records exist, so the wizard's other
            // transfer fields are kept.
            if (UserTemplate?.ProjectSettings != null)
            {
                proj.IgnoreFileTransferErrors = UserTemplate.ProjectSettings.IgnoreFileTransferErrors;
                proj.AllowChangingHostForMainCommands = UserTemplate.ProjectSettings.AllowChangingHostForMainCommands;
                proj.SkipBuildIfNoSourceFilesChanged = UserTemplate.ProjectSettings.SkipBuildIfNoSourceFilesChanged;
                proj.RemoveRemoteDirectoryOnClean = UserTemplate.ProjectSettings.RemoveRemoteDirectoryOnClean;

                if (UserTemplate.ProjectSettings.MainSourceTransferCommand != null && proj.MainSourceTransferCommand != null)
                {
                    proj.MainSourceTransferCommand.IncludeSubdirectories = UserTemplate.ProjectSettings.MainSourceTransferCommand.IncludeSubdirectories;
                    proj.MainSourceTransferCommand.TransferNewFilesOnly = UserTemplate.ProjectSettings.MainSourceTransferCommand.TransferNewFilesOnly;
                    proj.MainSourceTransferCommand.FileMasks = UserTemplate.ProjectSettings.MainSourceTransferCommand.FileMasks;
                    proj.MainSourceTransferCommand.SelectedDirectories = UserTemplate.ProjectSettings.MainSourceTransferCommand.SelectedDirectories;
                }
            }

            // Imported CMake projects built on Windows keep their build directory as a local path.
            if (ProjectType == LinuxProjectType.ImportCMakeProject && TargetSettings.BuildOnWindows)
                proj.MainSourceDirectoryForLocalBuilds = SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars;

            // Stores null rather than the literal "$(ProjectDir)" as the mount's local directory.
            if (proj.MountInfo != null && proj.MountInfo.LocalDirectory == "$(ProjectDir)")
                proj.MountInfo.LocalDirectory = null;

            BuildSubsystemSettingsBase buildSettings;
            // Precedence: the MSBuild flag first, then a template's explicit custom build
            // settings, then a template with exported CMakeLists, and only then a generated
            // make-based build.
            if (UseMSBuild)
            {
                buildSettings = new MSBuildSubsystemSettings
                {
                    ProjectFile = Path.GetFileName(ectx.FullProjectPath),
                    ToolchainID = TargetSettings.ManagedToolchain.Key
                };
            }
            else if ((UserTemplate?.BuildSettings as CustomBuildSettingsTemplate)?.OptionalCustomBuildSettings != null)
            {
                // The template's settings object is reused directly, not rebuilt.
                buildSettings = (UserTemplate?.BuildSettings as CustomBuildSettingsTemplate)?.OptionalCustomBuildSettings;
            }
            else if (UserTemplate?.BuildSettings is CMakeBuildSettingsTemplate cmakeBsInfo && cmakeBsInfo.CMakeListsExported)
            {
                buildSettings = cmakeBsInfo.BuildSettings;
                // This assignment changes the template's own settings object, which buildSettings
                // also refers to. CMakeLists is then generated for this configuration name;
                // Windows builds have no build host, so the default transport type is passed.
                var cmake = (TargetSettings.ExternalBuildSettings as CMakeProjectBuilder.CMakeToolchainSettings)?.CMakePath;
                if (cmake != null && cmakeBsInfo.BuildSettings.CMakeCommand != null)
                    cmakeBsInfo.BuildSettings.CMakeCommand.Command = cmake;
                CMakeBuildSubsystem2.GenerateCMakeListsFile(ectx, cfg.Name, TargetSettings.ManagedToolchain, ToolchainType.Linux, cmakeBsInfo.BuildSettings, TargetSettings.BuildHost?.Transport ?? default(TransportType));
            }
            else
            {
                var cb = new BasicCustomBuildSubsystemSettings() { ToolchainID = TargetSettings.ManagedToolchain.Key };

                // An empty alternative directory means the build runs in the source directory.
                if (string.IsNullOrEmpty(SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars))
                    cb.MainBuildDirectory = "$(SourceDir)";
                else
                    cb.MainBuildDirectory = SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars;

                // FromTemplate also counts as imported here, so it takes ImportedSettings'
                // commands, and either of those may be null. New projects get make commands from
                // the toolchain: a null target for build, "clean" for clean. A project template
                // may then rewrite those commands and set the output name, with
                // $$PROJECTNAMEBASE$$ replaced by the project name.
                if (IsImportedProject)
                {
                    cb.BuildCommand = ImportedSettings.BuildCommand?.ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
                    cb.CleanCommand = ImportedSettings.CleanCommand?.ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
                }
                else
                {
                    cb.BuildCommand = TargetSettings.Toolchain.GenerateMakeCommand(null, isDebug).ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
                    cb.CleanCommand = TargetSettings.Toolchain.GenerateMakeCommand("clean", isDebug).ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
                    if (NewProjectTemplate != null)
                    {
                        NewProjectTemplate.ReplaceBuildCommand(ref cb.BuildCommand, isDebug, TargetSettings.BuildOnWindows);
                        NewProjectTemplate.ReplaceCleanCommand(ref cb.CleanCommand, isDebug, TargetSettings.BuildOnWindows);
                        cb.AbsoluteTargetPath = NewProjectTemplate.PrimaryOutputName?.Replace("$$PROJECTNAMEBASE$$", projectName);
                    }
                }

                // This overrides any template output name. For a project "foo", NewDynamicLibrary
                // gives "$(ConfigurationName)/foo.so" and NewApp gives "$(ConfigurationName)/foo".
                // Static libraries get no target path. An imported relative path "bin/app" becomes
                // "$(BuildDir)/bin/app", while "/opt/app" or an empty value is kept as is. Python
                // and FromTemplate keep whatever was set above.
                switch (ProjectType)
                {
                    case LinuxProjectType.NewApp:
                    case LinuxProjectType.NewDynamicLibrary:
                    case LinuxProjectType.NewUnitTest:
                        cb.AbsoluteTargetPath = "$(ConfigurationName)/" + projectName + ProjectOutputExtension;
                        break;
                    case LinuxProjectType.NewStaticLibrary:
                        cb.AbsoluteTargetPath = null;
                        break;
                    case LinuxProjectType.ImportExistingProject:
                    case LinuxProjectType.ImportCMakeProject:
                        if (!string.IsNullOrEmpty(ImportedSettings.MainExecutable_RelativeToBuild) && ImportedSettings.MainExecutable_RelativeToBuild[0] != '/')
                            cb.AbsoluteTargetPath = "$(BuildDir)/" + ImportedSettings.MainExecutable_RelativeToBuild;
                        else
                            cb.AbsoluteTargetPath = ImportedSettings.MainExecutable_RelativeToBuild;
                        break;
                }

                buildSettings = cb;
            }


            RemoteDebugSubsystemSettings debugSettings;
            // A template's debug settings are used unchanged, which skips all launch-parameter
            // generation below.
            if (UserTemplate?.DebugSettings != null)
            {
                debugSettings = UserTemplate.DebugSettings;
            }
            else
            {
                debugSettings = new RemoteDebugSubsystemSettings();
                // Starts from the toolchain's launch parameters, with $(TargetPath) as the
                // debugged program.
                var gcs = TargetSettings.Toolchain.BuildGDBLaunchSettings("$(TargetPath)", "", null);

                // Python debugging swaps in Python launch parameters only when the template names
                // a main script and Python settings exist; otherwise the native parameters remain.
                if (ProjectType == LinuxProjectType.Python)
                {
                    if (NewProjectTemplate?.MainPythonScript != null && PythonSettings != null)
                    {
                        var env = gcs.ProgramEnvironment;
                        // Environment entries are joined with "|". For example, "A=1" becomes
                        // "A=1|PYTHONPATH=%PYTHONPATH%:$(DeployDir)" when deploying, and
                        // PYTHONPATH points at the per-configuration source subdirectory when not
                        // deploying.
                        if (!string.IsNullOrEmpty(env))
                            env += "|";
                        if (TargetSettings.DeployHost == null)
                            env += "PYTHONPATH=%PYTHONPATH%:$(SourceDir)/$(ConfigurationName)";
                        else
                            env += "PYTHONPATH=%PYTHONPATH%:$(DeployDir)";

                        gcs = new GDBLaunchParametersPython
                        {
                            DebuggedProgram = "$(SourceDir)/" + NewProjectTemplate.MainPythonScript.Replace("$$PROJECTNAMEBASE$$", projectName),
                            ProgramArguments = gcs.ProgramArguments,
                            WorkingDirectory = gcs.WorkingDirectory,
                            GDBEnvironment = gcs.GDBEnvironment,
                            ProgramEnvironment = env,
                            PythonExecutable = PythonSettings.PythonExecutable,
                            StepAndBreakpointSupport = PythonSettings.StepAndBreakpointSupport
                        };

                        // The cast holds because gcs was just replaced with
                        // GDBLaunchParametersPython inside this same branch.
                        if (TargetSettings.DeployHost != null)
                            ((GDBLaunchParametersPython) gcs).DeployedScriptDirectory = "$(LocalSourceDir)";
                    }
                }

                // A deployment path is set only when both the deploy host and its directory are
                // known.
                if (TargetSettings.DeployHost != null && TargetSettings.DeploymentDirectory != null)
                    debugSettings.DeploymentTargetPath = TargetSettings.DeploymentDirectory + "/$(TargetFileName)";

                // Imported projects override the working directory and arguments only with
                // non-empty values.
                if (IsImportedProject)
                {
                    if (!string.IsNullOrEmpty(ImportedSettings.DebugWorkingDir_Encoded))
                        gcs.WorkingDirectory = ImportedSettings.DebugWorkingDir_Encoded;

                    if (!string.IsNullOrEmpty(ImportedSettings.MainExecutableArgs))
                        gcs.ProgramArguments = ImportedSettings.MainExecutableArgs;
                }

                debugSettings.LaunchGDBSettings = gcs;

            }

            // Advanced settings are applied after the if/else, so they also change a template's
            // debug settings object.
            newSettings.ConfigurationName = isDebug ? "Debug" : "Release";
            if (!AdvancedSettings.GDBStartup.IsEmpty)
                debugSettings.AdditionalStartupCommands = AdvancedSettings.GDBStartup;
            if (AdvancedSettings.AdvancedGDBSettings != null)
                debugSettings.AdditionalGDBSettings = AdvancedSettings.AdvancedGDBSettings;

            // An alternative mapping from advanced settings replaces the one chosen at the top of
            // this method.
            if (AdvancedSettings.AlternativeSourceDirMapping != null)
                proj.CustomSourceDirectories = AdvancedSettings.AlternativeSourceDirMapping;

            // The Apple and Python adjustments change AdditionalGDBSettings only when it is
            // present.
            if (TargetSettings.ToolchainTestResult != null && TargetSettings.ToolchainTestResult.IsAppleToolchain && debugSettings.AdditionalGDBSettings != null)
                debugSettings.AdditionalGDBSettings.UseAppleExtensions = true;

            if (ProjectType == LinuxProjectType.Python && debugSettings.AdditionalGDBSettings != null)
                debugSettings.AdditionalGDBSettings.StepIntoNewInstanceEntry = "";

            // With the CMake project system, arguments and working directory come from the CMake
            // target selected at debug time; this applies only to new-instance launch parameters.
            if (UseCMakeProjectSystem)
            {
                if (debugSettings.LaunchGDBSettings is GDBLaunchParametersNewInstanceBase gp)
                {
                    gp.ProgramArguments = "$(SelectedCMakeTargetArgs)";
                    gp.WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)";
                }
            }

            newSettings.Project = proj;
            newSettings.Build = buildSettings;
            newSettings.Debug = debugSettings;

            // Under the CMake project system the test framework settings are embedded directly.
            // Otherwise they are referenced by file name: "MyProj" gives "MyProj.vkrnlsettings",
            // but ChangeExtension replaces a last dotted part, so "app.v2" gives
            // "app.vkrnlsettings".
            if (Completion?.TestFramework?.Definition != null)
            {
                if (UseCMakeProjectSystem)
                {
                    newSettings.CommonSettings = GenerateCommonSettings();
                }
                else
                {
                    newSettings.CommonSettingsFile = Path.ChangeExtension(projectName, ".vkrnlsettings");
                }
            }

            return newSettings;
        }

        /// <summary>
        /// Returns null when no test framework was chosen; otherwise it stores the framework's
        /// variables as a property dictionary under the fixed subdirectory "TestFramework".
        /// </summary>
        public VisualGDBCommonSettings GenerateCommonSettings()
        {
            // Only Definition is read, so callers must check it is non-null first, as
            // GenerateProjectSettings does.
            if (Completion?.TestFramework != null)
                return new VisualGDBCommonSettings
                {
                    TestFrameworkID = Completion.TestFramework.Definition.ID,
                    TestFrameworkSettings = PropertyDictionary.MakePropertyDictionary(Completion.TestFramework.Variables),
                    TestFrameworkSubdirectory = "TestFramework"
                };
            return null;
        }

        public string ProjectOutputExtension
        {
            get
            {
                // Used when building target paths, e.g. "$(ConfigurationName)/foo" plus ".so".
                switch (ProjectType)
                {
                    case LinuxProjectType.NewApp:
                    case LinuxProjectType.NewUnitTest:
                        return "";
                    case LinuxProjectType.NewDynamicLibrary:
                    case LinuxProjectType.Python:
                        return ".so";
                    case LinuxProjectType.NewStaticLibrary:
                        return ".a";
                    default:
                        return "";
                }
            }
        }

        public bool IsImportedProject
        {
            get
            {
                // Only the five "new" types count as non-imported; FromTemplate, both import types
                // and any other value count as imported.
                switch (ProjectType)
                {
                    case LinuxProjectType.NewApp:
                    case LinuxProjectType.NewStaticLibrary:
                    case LinuxProjectType.NewDynamicLibrary:
                    case LinuxProjectType.Python:
                    case LinuxProjectType.NewUnitTest:
                        return false;
                    default:
                        return true;
                }
            }
        }

        public ToolFlags ExtraFlags
        {
            get
            {
                // Imported projects get no extra flags; for new projects they start from the
                // template's flags.
                if (IsImportedProject)
                    return null;

                var flags = NewProjectTemplate?.ExtraFlags;

                var pythonIncludeDir = PythonSettings?.PythonIncludeDir;
                if (pythonIncludeDir != null)
                {
                    // When there is no valid build host, or the compiler is not plain "gcc", the
                    // include path is made sysroot-relative: "/usr/include/py" becomes
                    // "${CMAKE_SYSROOT}/usr/include/py" for CMake and "=/usr/include/py"
                    // otherwise, since GCC resolves a leading "=" against the sysroot.
                    if (!RemoteHostSettings.IsValid(TargetSettings.BuildHost) || TargetSettings.Toolchain?.GCC != "gcc")
                    {
                        if (NewProjectTemplate.BuildSystem == ExternalBuildSystemType.CMake)
                            pythonIncludeDir = "${CMAKE_SYSROOT}" + pythonIncludeDir;
                        else
                            pythonIncludeDir = "=" + pythonIncludeDir;
                    }

                    // The library name is the last path component, so ".../python3.8" links
                    // "python3.8"; this flag set is merged with the template's flags.
                    var extraFlags = new ToolFlags {IncludeDirectories = new[] {pythonIncludeDir}, AdditionalLibraries = new[] {PathHelper.GetFileName(pythonIncludeDir)}};
                    flags = extraFlags.Merge(flags);
                }

                return flags;
            }
        }

        public RawGCCSpecs SpecsWithExtraFlags
        {
            get
            {

                // The toolchain's specs may be null here. Only Python projects add the extra
                // includes and defines, with a relative sysroot resolved against the BSP toolchain
                // directory, e.g. "C:\tc" plus "sysroot" gives "C:\tc\sysroot".
                var specs = new RawGCCSpecs(TargetSettings.ToolchainTestResult?.Specs);
                if (ProjectType == LinuxProjectType.Python)
                {
                    if (PythonSettings?.PythonIncludeDir != null)
                    {
                        var sysroot = TargetSettings.Toolchain?.BSPToolchainObject?.Toolchain?.RelativeSysrootPath;
                        if (sysroot != null)
                            sysroot = Path.Combine(TargetSettings.Toolchain.BSPToolchainObject.Directory, sysroot);

                        specs.ImportExplicitIncludesAndDefines(ExtraFlags, sysroot);
                    }
                }

                return specs;
            }
        }

        /// <summary>
        /// Not serialized; in this file, GenerateProjectSettings, GenerateCommonSettings and
        /// CopyTestFrameworkSamples read its TestFramework.
        /// </summary>
        [XmlIgnore]
        internal LinuxWizardCompletionResult Completion;
        public ExternalBuildSystemType NewProjectBuildSystem
        {
            get
            {
                // A user template takes priority over a project template. Make and MSBuild
                // templates, and CMake templates without exported CMakeLists, report Make. QMake
                // templates report QMake. Any other template, including a CMake template with
                // exported CMakeLists, falls through to None. A project template whose IsCMake is
                // set reports CMake, whatever its BuildSystem says.
                if (UserTemplate != null)
                {
                    if (UserTemplate.BuildSettings is MakeBuildSettingsTemplate || UserTemplate.BuildSettings is MSBuildSettingsTemplate)
                        return ExternalBuildSystemType.Make;
                    if (UserTemplate.BuildSettings is CMakeBuildSettingsTemplate cm && !cm.CMakeListsExported)
                        return ExternalBuildSystemType.Make;
                    if (UserTemplate.BuildSettings is QMakeBuildSettingsTemplate)
                        return ExternalBuildSystemType.QMake;
                }
                else if (NewProjectTemplate != null)
                {
                    if (NewProjectTemplate.IsCMake)
                        return ExternalBuildSystemType.CMake;
                    return NewProjectTemplate.BuildSystem;
                }

                return ExternalBuildSystemType.None;
            }
        }
        
        /// <summary>
        /// Selects MSBuild build settings ahead of every other build option in
        /// GenerateProjectSettings.
        /// </summary>
        public bool UseMSBuild;
        public CLanguageStandard CLanguageStandardFlags;
        public bool CMakeProjectSystemEnabled;

        public bool UseNinja;

        public bool PlaceAllObjectFilesTogether;

        /// <summary>
        /// FromTemplate projects count as imported, so apart from ImportCMakeProject only new
        /// projects whose build system resolves to CMake qualify.
        /// </summary>
        public bool UseCMakeProjectSystem => CMakeProjectSystemEnabled && (ProjectType == LinuxProjectType.ImportCMakeProject || (!IsImportedProject && NewProjectBuildSystem == ExternalBuildSystemType.CMake));

        public TestableLinuxPackage[] RequiredPackages
        {
            get
            {
                // The user template's package list wins over the project template's. Ninja is
                // added for CMake templates or MSBuild when UseNinja is set, and CMake is added
                // when the CMake project system is used. The result is null when no list exists
                // and nothing is added.
                var value = UserTemplate?.RequiredPackages ?? NewProjectTemplate?.RequiredLinuxPackages;
                var r = value;
                if (NewProjectTemplate?.BuildSystem == ExternalBuildSystemType.CMake || UseMSBuild)
                {
                    if (UseNinja)
                        r = r.EnsureNotNull().AppendSlow(LinuxPackages.Ninja).ToArray();
                }

                if (NewProjectTemplate?.BuildSystem == ExternalBuildSystemType.CMake && UseCMakeProjectSystem)
                    r = r.EnsureNotNull().AppendSlow(LinuxPackages.CMake).ToArray();
                return r;
            }
        }

        public string EffectiveNinjaPath
        {
            get
            {
                // Windows builds use the ninja.exe under the VISUALGDB_DIR variable; remote builds
                // call the bare command name "ninja" on the host.
                if (!UseNinja)
                    return null;
                if (TargetSettings.BuildOnWindows)
                    return "$(VISUALGDB_DIR)/ninja.exe";
                return "ninja";
            }
        }

        internal IToolchainValidator CreateProjectHelper()
        {
            // Only CMake and QMake get a helper: user templates are checked first, a project
            // template's CMake helper gets no explicit CMake command, and its QMake variant
            // selects the mkspecs. All other cases return null.
            if (UserTemplate != null)
            {
                if (UserTemplate.BuildSettings is CMakeBuildSettingsTemplate ct)
                    return new CMakeProjectBuilder.CMakeConfigurationStep(ct.BuildSettings?.CMakeCommand?.Command, CMakeProjectSystemEnabled);
                if (UserTemplate.BuildSettings is QMakeBuildSettingsTemplate qt)
                    return new ProjectFileContext.MkspecsLocator(qt.BuildSettings?.QtSettings);
                return null;
            }
            else if (NewProjectTemplate != null)
            {
                switch (NewProjectTemplate.BuildSystem)
                {
                    case ExternalBuildSystemType.QMake:
                        return new ProjectFileContext.MkspecsLocator(NewProjectTemplate.BuildSystemVariant);
                    case ExternalBuildSystemType.CMake:
                        return new CMakeProjectBuilder.CMakeConfigurationStep(null, CMakeProjectSystemEnabled);
                    default:
                        return null;
                }
            }

            return null;
        }


        /// <summary>
        /// Only the first sample is used. Each source path is expanded with absolute-path test
        /// variables, and only its file name has $$PROJECTNAME$$ replaced. For project "Foo",
        /// "$$PROJECTNAME$$Tests.cpp" is copied to "FooTests.cpp" in the project directory,
        /// overwriting any existing file, and the name is added to the Sources folder. The
        /// variables used are returned.
        /// </summary>
        public Dictionary<string, string> CopyTestFrameworkSamples(string projectName, string projectPath, IProjectEditContext ectx)
        {
            var vars = HostHelpers.GetTestPathVariables(HostHelpers.TestPathStyle.AbsolutePath);
            if (Completion.TestFramework?.Platform?.Samples?.Length > 0)
            {
                var sample = Completion.TestFramework.Platform.Samples[0];
                foreach (var f in sample.Files.EnsureNotNull())
                {
                    var src = VariableHelper.ExpandVariables(f, vars);

                    var bn = Path.GetFileName(src).Replace("$$PROJECTNAME$$", projectName);
                    var dest = Path.Combine(projectPath, bn);
                    File.Copy(src, dest, true);
                    ectx.CategorizedFolders.Sources.AddFile(bn);
                }
            }

            return vars;
        }
    }

    /// <summary>
    /// Results gathered when the wizard finishes; of its fields, only TestFramework is read in this
    /// file.
    /// </summary>
    class LinuxWizardCompletionResult
    {
        public List<string> MappedIncludeDirs;
        public List<string> MappedForcedIncludes;
        public VirtualDirRecord ImportedSourceFiles;
        public TestFrameworkInfo TestFramework;
    }
}
