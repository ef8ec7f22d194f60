/*
 * Connects a CMake project to the toolchain, IntelliSense and build-settings machinery. Settings
 * are read from CMakeLists through a short-lived BuildFlagTypes executor, but pending values held
 * in the toolchain settings object take priority over what is on disk. Those values are merged
 * into one ToolFlags set that feeds GCC specs, runners, templates and snapshots. Edits flow the
 * other way: they are first gathered into a CMakeToolchainSettings object by MergeIncludeDirs or
 * ApplyCompilerFlags, and SetState then writes them into CMakeLists and the toolchain file and
 * applies per-target linker settings. Per-file flags are imported separately from the compile
 * commands file.
 */
using System;
using System.Collections.Generic;
using GalleRio;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using GalleRio.CppEngine;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using static VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Backend.NewToolchainEngine;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System.IO;
using System.Linq;

internal class CMakeBuildSubsystem2 : IDebugStateReader, IToolchainConfigurator, IStateHolder, IDisposable
{
    protected CMakeBuildSubsystemSettings buildSettings;
    protected ProjectContext4 projectInfo;
    protected IBuildContext2 specsProvider;
    private CMakeBuildSubsystem cmakeSubsystem;
    /// <summary>
    /// Pending settings that override the values parsed from CMakeLists; when null, every lookup
    /// falls back to the file.
    /// </summary>
    private CMakeToolchainSettings toolchainSettings;

    public bool RequiresHostBuild => false;
    public ManagedToolchain DefaultToolchain => toolchainSettings?.Toolchain;

    private readonly bool UsesOriginalIncludeFlagsFormat = true;

    public CMakeBuildSubsystem2(ProjectContext4 project, CMakeBuildSubsystemSettings cmakeSettings, IBuildContext2 specsProvider, CMakeBuildSubsystem subsystem, CMakeToolchainSettings toolchainSettings)
    {
        buildSettings = cmakeSettings;
        projectInfo = project;
        this.specsProvider = specsProvider;
        cmakeSubsystem = subsystem;
        this.toolchainSettings = toolchainSettings;
    }

    public void Dispose()
    {
    }

    public string CMakeListsPath => cmakeSubsystem.GetProjectFilePath(projectInfo);

    /// <summary>
    /// Re-bases the CMakeLists path from the main project's location to the importing project's
    /// location, then stores only its directory on the given settings object.
    /// </summary>
    public void UpdateMakefilePath(string mainProjectLocation, string importingProjectLocation, BuildSubsystemSettingsBase settings)
    {
        string old = buildSettings.RelativeSourceDirectory + "\\CMakeLists.txt", mapped = old;
        MakeBuildSubsystem2.ComputeRelativePath(mainProjectLocation, importingProjectLocation, old, ref mapped);
        (settings as CMakeBuildSubsystemSettings).RelativeSourceDirectory = PathHelper.GetDirectoryName(mapped);
    }

    /// <summary>
    /// Each of the three parts comes from the pending toolchain settings when that part has a
    /// value, and otherwise from the executor. Note that Arguments is gated on BuildType but takes
    /// Configuration.
    /// </summary>
    public CMakeBuildSubsystem.CMakeFileInfo ResolveBuildParameters()
    {
        using (var executor = CreateExecutor())
        {
            var config = new CMakeBuildSubsystem.CMakeFileInfo();

            config.Command = toolchainSettings != null && toolchainSettings.OptionalPlatform.HasValue ?
                toolchainSettings.OptionalPlatform.Value : executor.GetCommonFlags();

            config.Arguments = toolchainSettings != null && toolchainSettings.BuildType.HasValue ?
                toolchainSettings.Configuration : executor.GetBuildTypeFlags(buildSettings.ConfigurationType.ToString());

            config.Options = toolchainSettings != null && toolchainSettings.OptionalRevision.HasValue ?
                toolchainSettings.OptionalRevision.Value : executor.GetTargetLinkSettings(buildSettings.MainCMakeTarget);

            config.Lines = executor.GetLines();

            return config;
        }
    }

    /// <summary>
    /// Pending configuration flags are returned only when the requested build type is the pending
    /// one; any other type is read from CMakeLists.
    /// </summary>
    public BuildFlagTypes.CMakeArgumentList GetConfigurationFlags(CMakeBuildSubsystemSettings.CMakeBuildType configurationType)
    {
        if (toolchainSettings != null && configurationType == toolchainSettings.BuildType)
            return toolchainSettings.Configuration;

        using (var executor = CreateExecutor())
            return executor.GetBuildTypeFlags(configurationType.ToString());
    }

    /// <summary>
    /// Pending link options are returned only for the name stored in SettingsFile, and only when
    /// they have a value.
    /// </summary>
    public BuildFlagTypes.CMakeOptions GetTargetInfo(string name)
    {
        if (toolchainSettings != null && name == toolchainSettings.SettingsFile && toolchainSettings.OptionalRevision.HasValue)
            return toolchainSettings.OptionalRevision.Value;

        using (var executor = CreateExecutor())
            return executor.GetTargetLinkSettings(name);
    }

    /// <summary>
    /// Applies every mapping in turn as a plain substring replace, so "${CMAKE_SOURCE_DIR}/lib/a.a"
    /// with the source-dir key mapped to "" becomes "lib/a.a". A null path passes through
    /// unchanged.
    /// </summary>
    private static string MapPath(string path, IEnumerable<KeyValuePair<string, string>> mapping)
    {
        if (null == path)
            return null;

        foreach (var kv in mapping)
            if (path.Contains(kv.Key))
                path = path.Replace(kv.Key, kv.Value);
        return path;
    }

    /// <summary>
    /// Converts a CMake sysroot-relative directory into the GCC "=" prefix form, e.g.
    /// "${CMAKE_SYSROOT}/usr/include" becomes "=/usr/include"; other paths are returned as they
    /// are.
    /// </summary>
    public static string NormalizeSysroot(string dir)
    {
        if (dir.StartsWith("${CMAKE_SYSROOT}"))
            return "=" + dir.Substring("${CMAKE_SYSROOT}".Length);
        return dir;
    }

    /// <summary>
    /// Inverse of NormalizeSysroot: "=/usr/include" becomes "${CMAKE_SYSROOT}/usr/include". It is
    /// applied before anything is written back to CMakeLists.
    /// </summary>
    public static string ExpandSysroot(string dir)
    {
        if (dir.StartsWith("="))
            return "${CMAKE_SYSROOT}" + dir.Substring(1);
        return dir;
    }

    /// <summary>
    /// Merges common, build-type and target link settings into one ToolFlags set. The build type
    /// prefers the pending value over the configured one.
    /// </summary>
    private ToolFlags GetCMakeCompilerFlags()
    {
        var parameters = ResolveBuildParameters();
        CMakeBuildSubsystemSettings.CMakeBuildType buildType;
        if (toolchainSettings != null && toolchainSettings.BuildType.HasValue)
            buildType = toolchainSettings.BuildType.Value;
        else
            buildType = buildSettings.ConfigurationType;

        string cflags = parameters.Command.CFlags, cxxflags = parameters.Command.CXXFlags;
        // Every build type other than DEBUG gets -DNDEBUG, added to both the C and C++ flags.
        if (buildType != CMakeBuildSubsystemSettings.CMakeBuildType.DEBUG)
        {
            cflags += " -DNDEBUG";
            cxxflags += " -DNDEBUG";
        }

        // Source-dir prefixes are stripped so that linker inputs and library directories become
        // project-relative.
        var pathMaps = new Dictionary<string, string> { { "${CMAKE_SOURCE_DIR}/", "" } };
        string[] linkFlags = CollectionUtilities.SelectToArray<string, string>(parameters.Options.LinkerFlags, s => MapPath(s, pathMaps));

        string addlibdirs = MapPath(parameters.Command.LinkerFlags, pathMaps);

        var result = new ToolFlags();

        result.CFLAGS = LoadedBSP.Combine(cflags, parameters.Arguments.CFlags, " ");
        result.CXXFLAGS = LoadedBSP.Combine(cxxflags, parameters.Arguments.CXXFlags, " ");
        // Quotes are trimmed before normalizing, so "\"${CMAKE_SYSROOT}/inc\"" becomes "=/inc".
        result.IncludeDirectories = CollectionUtilities.SelectToArray<string, string>(parameters.Command.IncludeDirectories, s => NormalizeSysroot(s.Trim('"')));
        result.PreprocessorMacros = parameters.Command.PreprocessorMacros;

        // The library-directory string is split on single spaces; a null string gives a null array
        // rather than an empty one.
        result.AdditionalLibraryDirectories = addlibdirs == null ? null : addlibdirs.Split(' ');
        result.LDFLAGS = linkFlags == null ? null : string.Join(" ", linkFlags);
        return result;
    }

    /// <summary>
    /// Each caller wraps the executor in a using block, so CMakeLists is parsed fresh for every
    /// query.
    /// </summary>
    private BuildFlagTypes CreateExecutor()
    {
        return new BuildFlagTypes(CMakeListsPath, null);
    }

    /// <summary>
    /// True only when no project-mode settings are attached.
    /// </summary>
    public bool HasToolchain => buildSettings.ProjectModeSettings == null;

    /// <summary>
    /// Returns null when the project has no toolchain. Otherwise it builds a ToolchainContext from
    /// the CMake flags, asks the specs provider for GCC specs, and appends the include directories
    /// to them in "=" sysroot form.
    /// </summary>
    public RawGCCSpecs GetRawGccSpecs(IBuildContext2 context)
    {
        ManagedToolchain toolchain = projectInfo.Toolchain2;
        if (toolchain == null) return null;

        var flags = GetCMakeCompilerFlags();
        // With an override active there is no alternate host, so "/tmp" is used as the log
        // directory.
        TargetController host = projectInfo.HasOverride ? null : projectInfo.AlternateHostContext;
        string log = host == null ? "/tmp" : host.TempDirectory;

        var e = new ToolchainContext(projectInfo.DefaultHostContext, host, projectInfo.CommandTransformer, toolchain, flags, log, projectInfo.ExecutablePath, null, null, projectInfo.HasOverride);
        RawGCCSpecs specs = specsProvider.GetRawGccSpecs(e);

        if (specs != null)
            specs.AppendRelativeIncludeDirsFromList(flags.IncludeDirectories?.Select(NormalizeSysroot));
        return specs;
    }

    /// <summary>
    /// The target kind defaults to Executable. A shared target becomes SharedLibrary, and a target
    /// declared by any command other than add_executable (compared case-insensitively) becomes
    /// StaticLibrary. A missing main target stays Executable.
    /// </summary>
    public ConfigurationSettings CreateMakefileReader()
    {
        var builder = new CMakeProjectBuilder(projectInfo.ProjectDirectory, null, null, false);
        ProjectTargetType kind = ProjectTargetType.Executable;
        using (var cfgExec = CreateExecutor())
        {
            var target = cfgExec.FindTarget(buildSettings.MainCMakeTarget);
            if (null != target)
            {
                if (target.IsShared)
                    kind = ProjectTargetType.SharedLibrary;
                else if (StringComparer.InvariantCultureIgnoreCase.Compare(target.Command.Name, "add_executable") != 0)
                    kind = ProjectTargetType.StaticLibrary;
            }
        }

        return new CMakeBuildTarget(builder, buildSettings, kind, projectInfo.ProjectSettings2.ConfigurationName, projectInfo.ProjectDirectory);
    }

    public object GetState()
    {
        return new CMakeToolchainSettings();
    }

    /// <summary>
    /// Commits a pending CMakeToolchainSettings. Disk writes happen only when the project has a
    /// directory: first CMakeLists, then the toolchain file. After that, command options and
    /// per-target linker overrides are applied.
    /// </summary>
    public void SetState(IBuildContext context, object state)
    {
        CMakeToolchainSettings storage = TypedCast.Cast<CMakeToolchainSettings>(state);
        context.UpdateToolchainDescriptor(storage.Descriptor);
        if (context.Project.ProjectDirectory != null)
        {
            using (var executor = CreateExecutor())
            {
                // Include directories were stored in "=" form, so they are expanded back to
                // ${CMAKE_SYSROOT} before being written into CMakeLists.
                if (storage.OptionalPlatform?.IncludeDirectories != null)
                {
                    BuildFlagTypes.CMakeCommandInfo platform = storage.OptionalPlatform.Value;
                    platform.IncludeDirectories = platform.IncludeDirectories.Select(ExpandSysroot).ToArray();
                    storage.OptionalPlatform = platform;
                }

                executor.WriteSettings(storage.OptionalPlatform, storage.BuildType.HasValue ? storage.BuildType.Value.ToString() : null, storage.Configuration, storage.SettingsFile, storage.OptionalRevision);
                if (storage.Descriptor != null && !projectInfo.IsVisualGdbProject)
                    executor.WriteTestFramework(projectInfo.Toolchain, new ResultCallback<IEnumerable<string>, IEnumerable<string>, Dictionary<string, string>, TestFrameworkInfo>(RewriteTestFrameworkPaths));
                // Save runs after both writes, so the settings and the test-framework edits land
                // in CMakeLists together.
                executor.Save();
            }

            if (storage.Toolchain != null)
            {
                // When the flag is set the toolchain file is left alone, and only the toolchain ID
                // is updated.
                if (!CMakeBuildSubsystem.IsFlagSet(projectInfo))
                {
                    string cacheFileName = CMakeBuildSystemDefinition.GetToolchainFileName(projectInfo.ProjectSettings2.ConfigurationName, projectInfo.BuildInfo?.CMakeInfo != null);
                    string configCacheFilePath = Path.Combine(context.Project.ProjectDirectory, cacheFileName);
                    IProjectEditContext editContext = context.EditContext;

                    // The file entry is removed first, so a toolchain that ships its own file
                    // leaves neither the entry nor the file on disk. The other branch rewrites the
                    // file and adds the entry back.
                    editContext.CategorizedFolders.Sources.RemoveFileByName(cacheFileName);
                    if (CMakeBuildSystemDefinition.HasOwnToolchainFile(storage.Toolchain.ComputedToolchain))
                    {
                        if (File.Exists(configCacheFilePath))
                            File.Delete(configCacheFilePath);
                    }
                    else
                    {
                        RemoteHostSettings host = context.Project.DefaultRemoteHost;
                        // Without a remote host, the default transport type is used.
                        TransportType transport = host == null ? default(TransportType) : host.Transport;
                        CMakeBuildSystemDefinition.WriteToolchainFile(configCacheFilePath, storage.Toolchain, context.Project.ToolchainKind, transport, buildSettings.CMakeSystemName, projectInfo.IsEmbeddedProject2, null);
                        editContext.CategorizedFolders.Sources.AddFile(cacheFileName, null, false);
                    }
                }

                buildSettings.ToolchainID = storage.Toolchain.Key;
            }
        }

        if (storage.Options != null)
            (specsProvider as ICommandHandler)?.Process(storage.Options);

        if (storage.Overrides != null)
        {
            var defaults = context.Configuration?.GetReport() as ProjectBase;
            if (defaults != null)
            {
                foreach (var entry in storage.Overrides)
                {
                    CMakeTargetItem target;
                    // An empty key, which ApplyCompilerFlags stores for a null target name,
                    // selects the startup target.
                    if (string.IsNullOrEmpty(entry.Key))
                        target = defaults.GetStartupTarget(true);
                    else
                        target = defaults.Targets.FirstOrDefault(t => t.Label == entry.Key);

                    // An override whose label matches no target aborts the rest of the loop with
                    // an exception; any overrides already applied stay applied.
                    if (target == null)
                        throw new Exception("Could not find a target object for " + entry.Key);

                    defaults.EditManager.ApplyLinkerSettings(target.Target2, entry.Value);
                }
            }
        }
    }

    public CompilerFlags2 CreateRunner()
    {
        return CompilerFlags2.Create(GetCMakeCompilerFlags(), new string[] { CMakeListsPath });
    }

    public CMakeBuildSubsystemSettings BuildSettings => buildSettings;

    public string CompileCommandsPath => cmakeSubsystem.GetCompileCommandsPath(projectInfo);

    /// <summary>
    /// Builds per-file IntelliSense configurations from the CMake compile commands file. Each
    /// source's flags are followed by the profile's default C or C++ flags, chosen by extension.
    /// The file itself is recorded as a dependency of the profile, and this happens even when the
    /// file does not exist yet.
    /// </summary>
    public void ImportCompilerFlags(JalsaVioProfile profile, ICppLanguageService languageService)
    {
        try
        {
            var filters = languageService.GetCFLAGSFilters();
            string cflags = CompileCommandsPath;
            if (!string.IsNullOrEmpty(cflags) && File.Exists(cflags))
            {
                languageService.ReportLogLine(false, "Importing CMake CFLAGS from " + cflags + "...");
                Func<string, string> fileReader = null;
                // The local file reader is supplied only when there is no valid primary host.
                if (!projectInfo.HasValidPrimaryHost)
                    fileReader = File.ReadAllText;

                CFlagsFileParser parser = new CFlagsFileParser(cflags);

                var configs = new List<JalsaVioProfile.PerFileConfiguration>();
                var resolver = new SourcePathResolver(projectInfo);
                CompilerFlagChunkForJalsaVio defaultCFlags = profile.DefaultCFLAGS;
                CompilerFlagChunkForJalsaVio defaultCxxFlags = profile.DefaultCXXFLAGS;

                using (var cache = new CflagsParser.FlagsCache(false))
                {
                    foreach (CFlagsFileParser.ParsedCommand unit in parser.Commands)
                    {
                        try
                        {
                            // Paths that cannot be mapped return null here and are collected by
                            // the resolver, to be reported after the loop.
                            string target = resolver.ResolveLocalPath(unit.FullPath);

                            string rel = PathUtils.GetRelativePath(projectInfo.ProjectFolder, target, false);
                            // Only a ".c" suffix, in any case, counts as C; every other extension
                            // gets the C++ defaults.
                            bool isCSource = rel.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
                            CflagsParser sample = unit.ParseFlags(fileReader, filters);
                            foreach (CflagsParser.CflagsParseResult c in sample.n)
                            {
                                // Each path-bearing argument is rebuilt with its locally resolved
                                // path, and arguments left without a path are dropped.
                                c.j = c.j.Select(arg => arg.c(resolver.ResolveLocalPath(arg.f), false))
                                    .Where(arg => arg.f != null).ToList();
                            }

                            CompilerFlagsForJalsaVio unitFlags = sample.b(cache, null);
                            // Files whose parsed flags are empty get no per-file entry, so they
                            // use the profile defaults.
                            if (!unitFlags.IsEmpty)
                                configs.Add(new JalsaVioProfile.PerFileConfiguration
                                {
                                    FilePathRelativeToProject = rel,
                                    CompilerArgumentsOverride = unitFlags.Concat(isCSource
                                        ? defaultCFlags
                                        : defaultCxxFlags)
                                });
                        }
                        catch (Exception ex1)
                        {
                            // A failure on one file is logged and skipped, so the remaining
                            // commands are still imported.
                            languageService.ReportLogLine(true, "Failed to parse CMake CFLAGS for " + unit.File + ": " + ex1.Message);
                        }
                    }
                }

                foreach (var li in resolver.UnresolvedPaths)
                {
                    languageService.ReportLogLine(true, li + " is not cached on the Windows side. Please cache it via Tools->Linux Source Cache Manager");
                }

                // Entries are appended to any existing per-file configurations rather than
                // replacing them.
                if (configs.Count > 0)
                {
                    profile.PerFileConfigurations = LoadedBSP.Combine(profile.PerFileConfigurations, configs.ToArray());
                    profile.DependenciesRelativeToProject = LoadedBSP.Combine(profile.DependenciesRelativeToProject, new[] { PathUtils.GetRelativePath(projectInfo.ProjectFolder, cflags, false) });
                }
            }
            else if (!string.IsNullOrEmpty(cflags))
            {
                // Failures while recording the missing file as a dependency are ignored, so only
                // the log line is guaranteed.
                try
                {
                    languageService.ReportLogLine(false, cflags + " not found. CMake build flags will be imported when you build the project...");
                    profile.DependenciesRelativeToProject = LoadedBSP.Combine(profile.DependenciesRelativeToProject, new[] { PathUtils.GetRelativePath(projectInfo.ProjectFolder, cflags, false) });
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            languageService.ReportLogLine(true, "Failed to parse compiler_commands.json from CMake: " + ex.Message);
        }
    }

    /// <summary>
    /// Linker scripts are added to the file filter only when they are relative and do not start
    /// with "..". The CMake files folder is always excluded.
    /// </summary>
    public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet b, ProjectSettingsContext context)
    {
        var flags = ProjectWizardBase.NormalizeFlags(GetCMakeCompilerFlags());
        if (!string.IsNullOrEmpty(flags.LinkerScript) && !Path.IsPathRooted(flags.LinkerScript) && !flags.LinkerScript.StartsWith(".."))
            b.Entries.Add(flags.LinkerScript);

        b.ExcludedFiles[CMakeProjectBuilder.CMakeFilesFolderName] = true;

        var bst = new CMakeBuildSettingsTemplate
        {
            Flags = flags,
            BuildSettings = buildSettings,
            CMakeListsExported = true
        };
        return bst;
    }

    /// <summary>
    /// Writes a toolchain file next to the project file unless the toolchain supplies its own. Null
    /// settings, edit context or toolchain make this a no-op.
    /// </summary>
    public static void GenerateCMakeListsFile(IProjectEditContext editContext, string cacheFileName, ManagedToolchain toolchain, ToolchainType toolchainType, CMakeBuildSubsystemSettings cmakeSettings, TransportType transportType)
    {
        if (cmakeSettings == null || editContext == null || toolchain == null) return;

        var configCacheFileName = CMakeBuildSystemDefinition.GetToolchainFileName(cacheFileName, false);
        string configCacheFilePath = Path.Combine(Path.GetDirectoryName(editContext.FullProjectPath), configCacheFileName);
        if (!CMakeBuildSystemDefinition.HasOwnToolchainFile(toolchain.ComputedToolchain))
        {
            CMakeBuildSystemDefinition.WriteToolchainFile(configCacheFilePath, toolchain, toolchainType, transportType, cmakeSettings.CMakeSystemName, false, null);
            // If adding the file under the CMake files folder throws, the file is added at the
            // project root instead.
            try
            {
                IProjectFolderEditContext folder = editContext.RootFolder.AddFolder(CMakeProjectBuilder.CMakeFilesFolderName, null);
                folder.AddFile(configCacheFileName, null, false);
            }
            catch
            {
                editContext.AddFile(configCacheFileName);
            }
        }
    }

    public bool IsSupported => UsesOriginalIncludeFlagsFormat;

    /// <summary>
    /// Appends exported include directories, expanded to ${CMAKE_SYSROOT} form, after the existing
    /// ones, skipping any already present. Existing [a, b] plus [b, c] gives [a, b, c]. The merged
    /// common flags replace the pending platform settings; config is replaced unless it is already
    /// a CMakeToolchainSettings.
    /// </summary>
    public void MergeIncludeDirs(IEnumerable<string> exportedFolderMappings, ref object config)
    {
        exportedFolderMappings = exportedFolderMappings.Select(ExpandSysroot);
        if (!(config is CMakeToolchainSettings))
            config = new CMakeToolchainSettings();

        var parameters = ResolveBuildParameters();
        Dictionary<string, bool> existing = CollectionUtilities.ToDictionaryByName<bool>(parameters.Command.IncludeDirectories, false, null);
        parameters.Command.IncludeDirectories = LoadedBSP.Combine(parameters.Command.IncludeDirectories, CollectionUtilities.WhereSelectToArray<string, string>(exportedFolderMappings, s => s, s => !existing.ContainsKey(s)));
        (config as CMakeToolchainSettings).OptionalPlatform = parameters.Command;
    }

    /// <summary>
    /// Without a target name, and outside this project kind, the flags are appended to the common C
    /// and C++ flags and kept as pending platform settings. Otherwise the whole linker settings are
    /// stored per target, and SetState applies them later.
    /// </summary>
    public void ApplyCompilerFlags(LinkerSettings linkerSettings, string targetName, ref object config)
    {
        TargetCompilerOptions options = linkerSettings.CompilerOptions;
        var storage = config as CMakeToolchainSettings;
        if (storage == null)
            config = storage = new CMakeToolchainSettings();

        if (targetName == null && !projectInfo.IsVisualGdbProject)
        {
            var parameters = ResolveBuildParameters();
            if (!string.IsNullOrEmpty(options.CFlags))
                parameters.Command.CFlags += " " + options.CFlags;
            if (!string.IsNullOrEmpty(options.CxxFlags))
                parameters.Command.CXXFlags += " " + options.CxxFlags;

            storage.OptionalPlatform = parameters.Command;
            return;
        }

        if (storage.Overrides == null)
            storage.Overrides = new Dictionary<string, LinkerSettings>();
        // A null target name is stored as "", which SetState resolves to the startup target; a
        // later call for the same name replaces the earlier entry.
        storage.Overrides[targetName ?? ""] = linkerSettings;
    }

    public ToolFlagsResult GetFlagsSnapshot()
    {
        return new ToolFlagsResult { ToolFlags = GetCMakeCompilerFlags() };
    }

    /// <summary>
    /// With no project report, falls back to the merged CMake flags. A target that is missing or
    /// has no link info gives empty inputs.
    /// </summary>
    public LinkerInputs ReadValue(IProjectConfiguration configuration, string name)
    {
        var defaults = configuration.GetReport() as ProjectBase;
        if (defaults == null)
            return new LinkerInputs(GetCMakeCompilerFlags(), null);

        CMakeTargetItem target = defaults.Targets.FirstOrDefault(t => t.Label == name);
        if (target?.Target2?.Info == null)
            return new LinkerInputs();

        var libraries = new List<string>();
        var libraryDirectories = new List<string>();
        var inputs = new List<string>();
        // Fragments are split on single spaces: "-L/opt/lib -lm main.o" yields directory
        // "/opt/lib", library "m" and input "main.o". Other dash options are ignored.
        foreach (CommandFragment fragment in target.Target2.Info.link.commandFragments.EnsureNotNull())
        {
            foreach (string arg in (fragment.fragment ?? "").Split(' '))
            {
                if (arg.StartsWith("-l"))
                    libraries.Add(arg.Substring(2));
                else if (arg.StartsWith("-L"))
                    libraryDirectories.Add(arg.Substring(2));
                else if (!arg.StartsWith("-"))
                    inputs.Add(arg);
            }
        }

        return new LinkerInputs
        {
            Inputs = inputs.ToArray(),
            Libraries = libraries.ToArray(),
            LibraryDirectories = libraryDirectories.ToArray(),
            StableSourceLocation = target.Target2.Info.link.sysroot.path
        };
    }

    /// <summary>
    /// With a valid primary host, replaces the test-framework base path (base variable + "/" +
    /// framework ID) with the project's configured subdirectory. A missing subdirectory throws, and
    /// the variables must contain SYS:TESTFW_BASE.
    /// </summary>
    private IEnumerable<string> RewriteTestFrameworkPaths(IEnumerable<string> paths, Dictionary<string, string> variables, TestFrameworkInfo framework)
    {
        if (projectInfo.HasValidPrimaryHost)
        {
            if (projectInfo.CommonSettings.TestFrameworkSubdirectory == null)
                throw new Exception("Internal error: test framework subdir undefined");

            string token = variables["SYS:TESTFW_BASE"] + "/" + framework.Definition.ID;
            paths = paths.Select(p => p.Replace(token, projectInfo.CommonSettings.TestFrameworkSubdirectory));
        }
        return paths;
    }

    /// <summary>
    /// Maps remote source paths to local ones and remembers each path that could not be mapped.
    /// </summary>
    private class SourcePathResolver
    {
        private ProjectContext4 project;
        private SharedFolderManager.PathMapping pathMapping;
        private Dictionary<string, bool> unresolvedPaths = new Dictionary<string, bool>();

        public SourcePathResolver(ProjectContext4 project)
        {
            this.project = project;
        }

        public string ResolveLocalPath(string path)
        {
            // The directory mapping is tried first; the host's shared-folder mapping is used only
            // when that fails and a valid primary host exists.
            string mappedLocalPath = project.DirectoryMapping.GDBSourcePathToLocalSourcePath(path, project.CommandTransformer, project.HasValidPrimaryHost, false);
            if (mappedLocalPath == null && project.HasValidPrimaryHost)
            {
                // The host mapping is fetched lazily. A failed fetch is swallowed and leaves the
                // field null, so the fetch is retried on the next call.
                if (pathMapping == null)
                {
                    try
                    {
                        pathMapping = HostHelpers.AppServices.HostConnectionFactory.PathMapper.GetPathMapping(project.DefaultRemoteHost.HostName);
                    }
                    catch { }
                }
                if (pathMapping != null)
                    mappedLocalPath = pathMapping.ToWindowsPath(path);
            }

            if (mappedLocalPath == null)
                unresolvedPaths[path] = true;
            return mappedLocalPath;
        }

        public IEnumerable<string> UnresolvedPaths => unresolvedPaths.Keys;
    }
}
