/*
 * Builds the CMake cache variables, environment variables, source and build directories, generator
 * and toolchain file for one project configuration, and returns them as a BuildPaths object.
 * CreateConfiguration drives the work: it picks the build type, gathers definitions from mergeable
 * extensions, and works out prefixes and paths. It then calls EnsureReasonableMakeExecutable,
 * LoadCategorySpecificConfigurationVariables and LoadExtraConfigurationVariables, and the last two
 * append to the same two lists it owns. The category step branches on the project-mode extension
 * and hands back a ToolchainFileInfo. CreateConfiguration then anchors that file to a directory
 * and adds it as CMAKE_TOOLCHAIN_FILE, generating the file in the build directory when required.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;

internal class CMakeConfigBuilder
{
    /// <summary>
    /// Used here to resolve the build directory, to check IsPlainCMakeProject and to generate
    /// toolchain files.
    /// </summary>
    private readonly CMakeBuildSubsystem m_MacroResolver;
    ProjectContext4 m_Project;
    /// <summary>
    /// Option flags for this run; only ForceToolchainFileUpdate is checked, to force the toolchain
    /// file to be regenerated.
    /// </summary>
    OptionFlags m_Mode;
    VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings m_Settings;

    /// <summary>
    /// Names of the four CMakeBuildType members (DEBUG, RELEASE, RELWITHDEBINFO, MINSIZEREL),
    /// computed once and matched against custom configuration names.
    /// </summary>
    static string[] m_StandardConfigurations = Enum.GetValues(typeof(VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType)).Cast<object>().Select(x => x.ToString()).ToArray();

    /// <summary>
    /// Maps a configuration name to a CMake build type string. An exact case-insensitive match
    /// keeps the caller's spelling. Failing that, a standard name found inside the name is used,
    /// and with no match at all the key from SizeFormatter.SplitString on a space is taken.
    /// Example: "MyRelease" with Upper contains RELEASE and gives "RELEASE"; "Debug" with Lower
    /// matches exactly and gives "debug".
    /// </summary>
    private static string NormalizeCMakeConfiguration(string name, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ConfigurationTypeCase caseOption)
    {
        if (name == null)
            return null;

        string rv = null, alternativeVersion = null;
        // If several standard names occur inside the name, the last one in enum order becomes the
        // alternative, but an exact match always takes precedence.
        foreach (var std in m_StandardConfigurations)
        {
            if (StringComparer.InvariantCultureIgnoreCase.Compare(std, name) == 0)
                rv = name;
            else if (name.IndexOf(std, StringComparison.InvariantCultureIgnoreCase) != -1)
                alternativeVersion = std;
        }

        if (rv == null)
            rv = alternativeVersion;
        if (rv == null)
            rv = SizeFormatter.SplitString(name, ' ', name, null).Key;

        // UpcaseFirstLetter has no case here, so the chosen text is returned unchanged.
        switch (caseOption)
        {
            case VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ConfigurationTypeCase.Upper:
                return rv.ToUpper();
            case VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ConfigurationTypeCase.Lower:
                return rv.ToLower();
        }
        return rv;
    }

    public CMakeConfigBuilder(ProjectContext4 project, OptionFlags mode, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings settings, CMakeBuildSubsystem macroResolver)
    {
        m_Project = project;
        m_Settings = settings;
        m_Mode = mode;
        m_MacroResolver = macroResolver;
    }

    /// <summary>
    /// Toolchain file chosen by a project mode. UseSourcePath marks the generated toolchain file
    /// name. When that name is relative, the file goes under the build directory if
    /// CMakeBuildSubsystem.IsFlagSet holds, and under the source directory otherwise.
    /// </summary>
    struct ToolchainFileInfo
    {
        public string Path;
        public bool UseSourcePath;

        public ToolchainFileInfo(string path, bool useSourcePath)
        {
            Path = path;
            UseSourcePath = useSourcePath;
        }

        public bool HasPath => !string.IsNullOrEmpty(Path);

        /// <summary>
        /// Null for files with UseSourcePath false, such as the NDK toolchain or an existing file,
        /// so BuildPaths.ToolchainFile stays empty for them even though CMAKE_TOOLCHAIN_FILE is
        /// still set.
        /// </summary>
        public string EffectivePath => UseSourcePath ? Path : null;
    }

    /// <summary>
    /// Order matters here. Android subdirectories are appended to the source directory before the
    /// relative path is computed. Cygwin path mapping runs after the prefixes and the relative path
    /// but before the toolchain path is joined to the mapped directories.
    /// </summary>
    public BuildPaths CreateConfiguration()
    {
        var buildDir = m_MacroResolver.GetBuildDirectory(m_Project);

        var outputVariables = new List<BuildPaths.CMakeVariable>();
        var environmentVars = new List<BuildPaths.CMakeVariable>();
        var projectMode = m_Settings.ProjectModeSettings;
        string buildType;
        // A configuration name override is normalized only when project-mode settings exist;
        // otherwise the enum name of ConfigurationType is used, e.g. RELWITHDEBINFO.
        if (projectMode != null && m_Project.BuildInfo?.ConfigurationNameOverride != null)
            buildType = NormalizeCMakeConfiguration(m_Project.BuildInfo.ConfigurationNameOverride, projectMode.ConfigurationNameCase);
        else
            buildType = m_Settings.ConfigurationType.ToString();

        // Each mergeable CMake extension may replace the build type, with the last non-null
        // BuildTypeOverride winning, and adds its definitions as parsed by CMakeVariable.Parse.
        foreach (var mrs in m_Project.ProjectConfiguration.Extensions.MergeableExtensions.EnsureNotNull().OfType<VisualGDB.Backend.Subsystems.Build.CMake.MergeableCMakeBuildSubsystemSettingsExtension>())
        {
            if (mrs.BuildTypeOverride != null)
                buildType = mrs.BuildTypeOverride;
            foreach (var d in mrs.AdditionalDefinitions.EnsureNotNull())
                outputVariables.Add(BuildPaths.CMakeVariable.Parse(d));
        }

        // Added after the loop so that the value reflects any override.
        outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_BUILD_TYPE", buildType));
        if (m_Settings.ExportCompileCommands && !m_Project.IsVisualGdbProject)
            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_EXPORT_COMPILE_COMMANDS", "ON"));

        // Default relative path from the build directory to the source directory, kept unless
        // BinaryDirectory holds a path separator.
        string relativeToolchainRootDir = "..";

        string sourceDir = PathHelper.NormalizeUnixPath(m_Project.ExecutablePath.Replace('\\', '/'));

        // Set only for plain CMake projects whose computed toolchain has a non-empty location;
        // comparing with false also rejects a null anywhere in the chain.
        if (m_Project.Toolchain2?.ComputedToolchain?.Location?.IsNullOrEmpty() == false && m_MacroResolver.IsPlainCMakeProject)
            outputVariables.Add(new BuildPaths.CMakeVariable("TOOLCHAIN_ROOT", m_Project.Toolchain2.ComputedToolchain.Location.Replace('\\', '/')));

        if (m_Settings.ProjectModeSettings?.EffectiveExtension is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.AndroidSettings android)
        {
            if (!string.IsNullOrEmpty(android.AppSubdirectory))
                sourceDir += "/" + android.AppSubdirectory;
            if (!string.IsNullOrEmpty(android.CMakeListsSubdirectory))
                sourceDir += "/" + android.CMakeListsSubdirectory;
        }

        // A BinaryDirectory containing a slash or backslash is treated as a path, so the relative
        // path from the normalized build directory to the source directory replaces "..".
        if (m_Settings.BinaryDirectory != null && m_Settings.BinaryDirectory.IndexOfAny(new[] { '\\', '/' }) != -1)
        {
            var adjustedDirectory = PathHelper.NormalizeUnixPath(buildDir.Replace('\\', '/'));
            relativeToolchainRootDir = (PathUtils.GetRelativePath(adjustedDirectory, sourceDir, false)).Replace('\\', '/');
        }

        // The host prefix is PrefixOnBuildMachine if set, otherwise buildDir/install when there is
        // a secondary host and a deployment prefix.
        var hostPrefix = m_Settings.PrefixOnBuildMachine;
        if (hostPrefix == null && m_Project.HasValidSecondaryHost && !string.IsNullOrEmpty(m_Settings.OptionalDeploymentPrefix))
            hostPrefix = buildDir + "/install";
        if (!string.IsNullOrEmpty(hostPrefix))
        {
            // On a primary host trailing slashes collapse to one, e.g. "/opt/app//" becomes
            // "/opt/app/"; otherwise only backslashes are turned into slashes.
            if (m_Project.HasValidPrimaryHost)
                hostPrefix = hostPrefix.TrimEnd('/') + "/";
            else
                hostPrefix = hostPrefix.Replace('\\', '/');

            // With a secondary host the build-machine prefix becomes CMAKE_STAGING_PREFIX, which
            // leaves CMAKE_INSTALL_PREFIX for the target deployment prefix added below.
            outputVariables.Add(new BuildPaths.CMakeVariable(m_Project.HasValidSecondaryHost ? "CMAKE_STAGING_PREFIX" : "CMAKE_INSTALL_PREFIX", hostPrefix));
        }

        if (m_Project.HasValidSecondaryHost)
        {
            var targetPrefix = m_Settings.OptionalDeploymentPrefix;
            if (!string.IsNullOrEmpty(targetPrefix))
            {
                targetPrefix = targetPrefix.TrimEnd('/') + "/";
                outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_INSTALL_PREFIX", targetPrefix));
            }
        }

        // For Cygwin toolchains without a primary host, both directories are mapped to GDB source
        // paths, keeping the original path when the mapping returns null.
        if (!m_Project.HasValidPrimaryHost && m_Project.Toolchain2 != null && m_Project.Toolchain2.ComputedToolchain.IsCygwin)
        {
            sourceDir = m_Project.DirectoryMapping.LocalSourcePathToGDBSourcePath(sourceDir, m_Project.CommandTransformer, false) ?? sourceDir;
            buildDir = m_Project.DirectoryMapping.LocalSourcePathToGDBSourcePath(Path.GetFullPath(buildDir), m_Project.CommandTransformer, false) ?? buildDir;
        }

        // Non-null only for local, non-Cygwin toolchains.
        var makePath = EnsureReasonableMakeExecutable();
        if (makePath != null)
            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_MAKE_PROGRAM", makePath));

        // Fills both lists with mode-specific values and returns the toolchain file choice and the
        // Python environment; the extra-variables step then appends to the same lists.
        var resolvedToolchainPath = LoadCategorySpecificConfigurationVariables(outputVariables, environmentVars, makePath, buildDir, out var pythonEnvironment);
        LoadExtraConfigurationVariables(outputVariables, environmentVars);
        if (resolvedToolchainPath.HasPath)
        {
            // A relative path is anchored to a directory. A generated file goes under the build
            // directory and is written there, with the write forced when ForceToolchainFileUpdate
            // is set. Any other relative file is joined to the source directory, e.g. "tc.cmake"
            // with source "C:/proj" gives "C:/proj/tc.cmake". HasPath guarantees that Path[0]
            // exists.
            if (!PathUtils.IsAbsolutePath(resolvedToolchainPath.Path) && resolvedToolchainPath.Path[0] != '/')
            {
                if (resolvedToolchainPath.UseSourcePath && CMakeBuildSubsystem.IsFlagSet(m_Project))
                {
                    resolvedToolchainPath.Path = buildDir + "/" + resolvedToolchainPath.Path;
                    m_MacroResolver.GenerateToolchainFile(m_Project, resolvedToolchainPath.Path, (m_Mode & OptionFlags.ForceToolchainFileUpdate) != 0);
                }
                else
                    resolvedToolchainPath.Path = sourceDir + "/" + resolvedToolchainPath.Path;
            }

            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_TOOLCHAIN_FILE", resolvedToolchainPath.Path));
        }

        // Module and prefix directories are joined with ':' on a primary host and ';' otherwise,
        // then macro-expanded, e.g. {"a","b"} becomes "a;b" locally.
        if (m_Settings.ExtraModuleDirectories != null && m_Settings.ExtraModuleDirectories.Length != 0)
            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_MODULE_PATH", m_Project.CommandTransformer.ExpandMacros(string.Join(m_Project.HasValidPrimaryHost ? ":" : ";", m_Settings.ExtraModuleDirectories)).Replace('\\', '/')));

        if (m_Settings.ExtraPrefixDirectories != null && m_Settings.ExtraPrefixDirectories.Length != 0)
            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_PREFIX_PATH", m_Project.CommandTransformer.ExpandMacros(string.Join(m_Project.HasValidPrimaryHost ? ":" : ";", m_Settings.ExtraPrefixDirectories)).Replace('\\', '/')));

        // Falls back to the application-wide default generator when the project sets none.
        string makefileType = m_Settings.CMakeMakefileType ?? HostHelpers.AppServices.AppSettings.CMake.DefaultCMakeGenerator;

        // Colored makefile output is switched off for every generator except exactly "Ninja".
        if (makefileType != "Ninja")
            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_COLOR_MAKEFILE", "OFF"));

        // User-entered entries are parsed and appended after the generated variables; null or
        // empty entries are skipped.
        foreach (var kv in m_Settings.ExtraConfigurationVariables.EnsureNotNull())
            if (!string.IsNullOrEmpty(kv))
                outputVariables.Add(BuildPaths.CMakeVariable.Parse(kv));

        if (m_Project.IsEmbeddedProject2 && m_Project.BuildInfo != null)
            outputVariables.Add(new BuildPaths.CMakeVariable("PLATFORM", m_Project.BuildInfo.ExplicitPlatformName));

        // Only projects with an embedded backend get LOCALAPPDATA. ARMClang toolchains with a
        // processor set in a CMakeEmbeddedProfile also get CMAKE_SYSTEM_PROCESSOR.
        var creg = m_Project.GetBackendAs<EmbeddedProjectSubsystem>();
        if (creg != null)
        {
            outputVariables.Add(new BuildPaths.CMakeVariable("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).Replace('\\', '/')));
            if (m_Project.Toolchain2?.BSPToolchain?.Toolchain?.Subtype == BSPEngine.ToolchainSubtype.ARMClang)
            {
                if (creg.Profile is CMakeEmbeddedProfile ap && !string.IsNullOrEmpty(ap.ARMClangProcessor))
                    outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_SYSTEM_PROCESSOR", ap.ARMClangProcessor));
            }
        }

        if (m_Settings.UseCCache)
        {
            // The environment records placed in keys are copied into environmentVars; the source
            // directory is passed with backslashes, and the returned tool path is converted back
            // to slashes.
            var keys = new List<ModifiedEnvirionment.Record>();
            var toolPath = CCacheHelper.BuildCCacheEnvironment(keys, sourceDir.Replace('/', '\\'), CCacheHelper.CCacheOptions.None, AppDirectories.ArduinoToolIds.InstallIfMissing);
            foreach (var k in keys)
                environmentVars.Add(new BuildPaths.CMakeVariable(k.VariableName, k.Value));

            outputVariables.Add(new BuildPaths.CMakeVariable("CCACHE_EXE", toolPath.Replace('\\', '/')));
        }

        // RelativeSourceDirectory receives the relative path computed above; ToolchainFile is set
        // only for generated toolchain files.
        return new BuildPaths()
        {
            SourceDirectory = sourceDir,
            BuildDirectory = buildDir,
            RelativeSourceDirectory = relativeToolchainRootDir,
            CacheVariables = outputVariables,
            EnvironmentVariables = environmentVars,
            Generator = makefileType,
            ToolchainFile = resolvedToolchainPath.EffectivePath,
            PythonEnvironment = pythonEnvironment
        };
    }

    /// <summary>
    /// Adds SDKCONFIG for an ESP-IDF build extension, then passes both lists to the
    /// BuildEventHandler backend if there is one, then adds CONF_FILE for an nRF Connect build
    /// extension.
    /// </summary>
    private void LoadExtraConfigurationVariables(List<BuildPaths.CMakeVariable> outputVariables, List<BuildPaths.CMakeVariable> environmentVars)
    {
        if (m_Settings.Extension is VisualGDB.Backend.Subsystems.Build.CMake.ESPIDFCMakeBuildSubsystemSettingsExtension idf)
        {
            // Path.Combine returns SDKConfigFile unchanged when it is absolute; otherwise it is
            // resolved under the project's ExecutablePath, not the Android-adjusted source
            // directory.
            if (!string.IsNullOrEmpty(idf.SDKConfigFile))
                outputVariables.Add(new BuildPaths.CMakeVariable("SDKCONFIG", Path.Combine(m_Project.ExecutablePath, idf.SDKConfigFile).Replace('\\', '/')));
        }

        m_Project.GetBackendAs<BuildEventHandler>()?.b(m_Project, outputVariables, environmentVars);

        if (m_Project.ProjectConfiguration.Extensions.BuildExtension is VisualGDB.Backend.Subsystems.Build.CMake.NRFConnectCMakeBuildSubsystemSettingsExtension nconnect)
        {
            if (!string.IsNullOrEmpty(nconnect.ConfigurationFile))
                outputVariables.Add(new BuildPaths.CMakeVariable("CONF_FILE", nconnect.ConfigurationFile));
        }
    }

    /// <summary>
    /// Branches on the effective project-mode extension. ESP-IDF sets SDK, tool and Python
    /// variables, Android points at the NDK toolchain file, and no extension selects an existing or
    /// generated toolchain file. Any other extension type keeps the default ToolchainFileInfo,
    /// which means no toolchain file.
    /// </summary>
    private ToolchainFileInfo LoadCategorySpecificConfigurationVariables(List<BuildPaths.CMakeVariable> outputVariables, List<BuildPaths.CMakeVariable> environmentVars, string makePath, string buildDir, out PythonEnvironment pythonEnvironment)
    {
        var toolchainPath = default(ToolchainFileInfo);
        var settings = m_Settings.ProjectModeSettings?.EffectiveExtension;

        pythonEnvironment = null;

        if (settings is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ESPIDFSettings idf)
        {
            var dir = EspIdfProjectSubsystem.GetCheckoutProjectPath(m_Project, idf.IDFCheckout);
            // For an ESP-ADF checkout the checkout itself is ADF_PATH, and IDF_PATH is its esp-idf
            // subfolder.
            if (idf.IDFCheckout.Type == VisualGDB.WPF.Embedded.IDFCheckoutDatabase.SDKType.ESPADF)
            {
                environmentVars.Add(new BuildPaths.CMakeVariable("ADF_PATH", dir));
                environmentVars.Add(new BuildPaths.CMakeVariable("IDF_PATH", dir + "/esp-idf"));
            }
            else
                environmentVars.Add(new BuildPaths.CMakeVariable("IDF_PATH", dir));

            var espInfo = new VisualGDB.WPF.Embedded.EspressifToolchainInfo(m_Project?.Toolchain2);
            if (!string.IsNullOrEmpty(espInfo.ToolchainDir))
                environmentVars.Add(new BuildPaths.CMakeVariable("DRAVIDOR_COMPONENTS_DIR", Path.Combine(espInfo.ToolchainDir, "esp-idf\\DravidorComponents").Replace('\\', '/')));

            // Stand-alone tools need Git, Python and an optional virtual environment to be visible
            // through environment variables.
            if (espInfo.UsesStandAloneTools)
            {
                outputVariables.Add(new BuildPaths.CMakeVariable("ESP_PLATFORM", "1"));
                outputVariables.Add(new BuildPaths.CMakeVariable("CCACHE_ENABLE", idf.UseCCache ? "1" : "0"));
                var gitPath = Path.GetDirectoryName(GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.AskToLocate));
                var python = PythonEnvironments.EnsurePython(PythonEnvironments.PythonRequirements.None);
                pythonEnvironment = VisualGDB.WPF.Embedded.IDFCheckoutManager.ProvideVirtualPythonEnvironment(espInfo, dir, VisualGDB.VisualGDBSettings.YesNoAsk.Ask, false);

                environmentVars.Add(new BuildPaths.CMakeVariable("IDF_GIT_DIR", gitPath));
                environmentVars.Add(new BuildPaths.CMakeVariable("IDF_PYTHON_DIR", python.RootPath));

                var venvPathPrefix = "";
                if (pythonEnvironment != null)
                {
                    environmentVars.Add(new BuildPaths.CMakeVariable("IDF_PYTHON_ENV_PATH", pythonEnvironment.RootPath));
                    venvPathPrefix = ";" + pythonEnvironment.RootPath + "\\Scripts";
                }

                // PATH ends with a literal %PATH%. For example, Git dir C:\Git\cmd, venv C:\venv
                // and Python C:\Py give C:\Git\cmd;C:\venv\Scripts;C:\Py;%PATH%.
                environmentVars.Add(new BuildPaths.CMakeVariable("PATH", gitPath + venvPathPrefix + ";" + python.RootPath + ";%PATH%"));
            }

            // An explicit IDFTarget wins; otherwise the target is derived from DeviceID, and
            // nothing is added when normalization returns null.
            if (!string.IsNullOrEmpty(idf.IDFTarget))
                outputVariables.Add(new BuildPaths.CMakeVariable("IDF_TARGET", idf.IDFTarget));
            else if (!string.IsNullOrEmpty(idf.DeviceID))
            {
                var target = EspIdfProjectSubsystem.NormalizeDeviceName(idf.DeviceID, dir);
                if (target != null)
                    outputVariables.Add(new BuildPaths.CMakeVariable("IDF_TARGET", target));
            }

            // An empty array still adds TEST_COMPONENTS with an empty value; only null skips it.
            if (idf.EnabledUnitTests != null)
                outputVariables.Add(new BuildPaths.CMakeVariable("TEST_COMPONENTS", string.Join(" ", idf.EnabledUnitTests)));

            // Passed as an environment variable here, in addition to the cache variable that
            // CreateConfiguration adds.
            if (makePath != null)
                environmentVars.Add(new BuildPaths.CMakeVariable("CMAKE_MAKE_PROGRAM", makePath));
        }
        else if (settings is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.AndroidSettings android)
        {
            // UseSourcePath is false, so the NDK file is used by its absolute path and is not
            // reported as BuildPaths.ToolchainFile.
            toolchainPath = new ToolchainFileInfo(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath.Replace('\\', '/') + "/build/cmake/android.toolchain.cmake", false);
            environmentVars.Add(new BuildPaths.CMakeVariable("JAVA_HOME", HostHelpers.AppServices.AppSettings.Android.Tools.JDKPath));
            environmentVars.Add(new BuildPaths.CMakeVariable("ANDROID_SDK", HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath));
            environmentVars.Add(new BuildPaths.CMakeVariable("ANDROID_NDK", HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath));
            if (m_Project.BuildInfo?.ExplicitPlatformName != null)
                outputVariables.Add(new BuildPaths.CMakeVariable("ANDROID_ABI", m_Project.BuildInfo.ExplicitPlatformName));

            var ndkPathSlashes = HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath.Replace('\\', '/');
            if (m_Project.BuildInfo?.ExplicitPlatformName != null)
                outputVariables.Add(new BuildPaths.CMakeVariable("ANDROID_NDK", ndkPathSlashes));

            outputVariables.Add(new BuildPaths.CMakeVariable("ANDROID_NDK", HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath.Replace('\\', '/')));
            outputVariables.Add(new BuildPaths.CMakeVariable("ANDROID_PLATFORM", android.AndroidPlatform));

            // Android uses the path that HostHelpers.GetAssemblyRelativePath returns for make.exe.
            outputVariables.Add(new BuildPaths.CMakeVariable("CMAKE_MAKE_PROGRAM", HostHelpers.GetAssemblyRelativePath("make.exe")));
        }
        else if (settings == null)
        {
            // An existing toolchain file is macro-expanded and used as given. Otherwise a
            // generated file name is used when a test framework is set, or when the toolchain has
            // no file of its own and toolchain files are not disabled. The name comes from the
            // configuration override or the project's configuration name.
            if (!string.IsNullOrEmpty(m_Settings.ExistingToolchainFile))
                toolchainPath = new ToolchainFileInfo(m_Project.CommandTransformer.ExpandMacros(m_Settings.ExistingToolchainFile), false);
            else if (m_Project.ProjectSettings2.CommonSettings?.TestFrameworkID != null || (!CMakeBuildSystemDefinition.HasOwnToolchainFile(m_Project.Toolchain2?.ComputedToolchain) && !m_Settings.DisableToolchainFile))
                toolchainPath = new ToolchainFileInfo(CMakeBuildSystemDefinition.GetToolchainFileName(m_Project.BuildInfo?.ConfigurationNameOverride ?? m_Project.ProjectSettings2.ConfigurationName, m_Project.IsVisualGdbProject), true);
        }

        // Hands the lists, settings, build directory, make path (in ProjectName) and Python
        // environment (in Toolchain) to the BuildEventHandler backend. Toolchain is read back
        // afterwards, so any environment stored there is what gets returned.
        var extension = new CMakeSettingsHolder()
        {
            Workspace = m_Project,
            Settings = m_Settings,
            ProjectModeSettings = settings,
            Inputs = outputVariables,
            Outputs = environmentVars,
            ProjectName = makePath,
            Toolchain = pythonEnvironment,
            BuildDirectory = buildDir,
        };
        m_Project.GetBackendAs<BuildEventHandler>()?.c(extension);
        pythonEnvironment = extension.Toolchain;

        return toolchainPath;
    }

    /// <summary>
    /// Returns a make path only for local, non-Cygwin toolchains. With no command in the template
    /// result, it falls back to make.exe beside the executing assembly. For a cmd or cmd.exe
    /// command whose arguments start with "/c ", everything after "/c " is taken, trimmed of spaces
    /// and quotes. Example: cmd.exe with /c "C:\tools\make.exe" gives C:/tools/make.exe.
    /// </summary>
    private string EnsureReasonableMakeExecutable()
    {
        if (!m_Project.HasValidPrimaryHost && m_Project.Toolchain2 != null && !m_Project.Toolchain2.ComputedToolchain.IsCygwin)
        {
            var cmdLine = m_Project.CommandTransformer.t(m_Settings.MakeCommandTemplate, true);
            if (string.IsNullOrEmpty(cmdLine?.Command))
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).Replace('\\', '/') + "/make.exe";

            string defaultMake = cmdLine.Command.Trim(' ', '"');
            var extractedCmdLine = defaultMake.EndsWith("cmd", StringComparison.InvariantCultureIgnoreCase) || defaultMake.EndsWith("cmd.exe", StringComparison.InvariantCultureIgnoreCase) ? cmdLine.Arguments.Trim().StartsWith("/c ", StringComparison.InvariantCultureIgnoreCase) ? cmdLine.Arguments.TrimStart().Substring(3).Trim(' ', '"') : defaultMake : defaultMake;

            return extractedCmdLine.Replace('\\', '/');
        }

        return null;
    }
}
