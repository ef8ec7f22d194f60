/*
 * Adapts a CMake project to the build host by turning its settings into directories, CMake command
 * lines with merged environments, a debug target path, property pages and a generated toolchain
 * file. The debug target comes from IDE CMake info, from Android settings, from an explicit
 * setting, from parsing CMakeLists.txt, or from asking the user in a dialog. Prepare writes its
 * dialog result into ExplicitDebugTarget, which ComputeCommand then returns on later calls. When
 * the settings carry an Android extension, an Android delegate supplies the build runner, an extra
 * property page and extra configuration variables.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDBProjectHelpers;
using MeldeTia.Tools;

class CMakeBuildSubsystem : IBuildStepHost, IResourceHolder, IDisposable, IPostInitializable, IPropertyPageProvider
{
    /// <summary>
    /// Name of the file that GetCompileCommandsPath looks for in the build directory.
    /// </summary>
    public const string CompileCommandsFileName = "compile_commands.json";
    public const string CcacheEnvVariable = "CCACHE_EXE";
    protected VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings BuildSettings;
    protected ProjectInfo2 Project;
    protected IRemoteSession Subsystem;
    
    readonly AndroidBuildDelegate androidCMakeUtils;

    public const string NinjaExePath = "$(VISUALGDB_DIR)/ninja.exe";
    /// <summary>
    /// Name of the local toolchain file that GenerateToolchainFile uses when the project has a
    /// valid primary host.
    /// </summary>
    public const string ToolchainFileName = "toolchain.cmake";

    public bool IsEnabled => true;

    public string OutputDirectory
    {
        get
        {
            // An empty or "." relative directory maps to the bare source directory, so no "/." is
            // appended; "src" gives "$(SourceDir)/src".
            if (string.IsNullOrEmpty(BuildSettings.RelativeSourceDirectory) || BuildSettings.RelativeSourceDirectory == ".")
                return "$(SourceDir)";

            return "$(SourceDir)/" + BuildSettings.RelativeSourceDirectory;
        }
    }

    public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings Settings => BuildSettings;

    public CMakeBuildSubsystem(ProjectInfo2 project, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings settings, IRemoteSession subsystem)
    {
        BuildSettings = settings;
        Project = project;
        Subsystem = subsystem;
        // The Android delegate exists only when the settings carry an Android extension;
        // GetEnvironment, Apply, SetConfigurationDirectory and GetAndroidExtension all check it
        // for null.
        var subextension = BuildSettings.ProjectModeSettings?.AndroidExtension;
        if (subextension != null)
            androidCMakeUtils = new AndroidBuildDelegate(project, subextension, subsystem);
    }

    public CommandLineAction CreateCommand(ProjectContext4 config, BuildPaths cfg, bool addBuildLog = false)
    {
        // The working directory is the configuration's build path plus BinaryDirectory, and the
        // invocation's arguments are appended after the command's own.
        var cmd = BuildSettings.CMakeCommand.Clone();
        cmd.WorkingDirectory = GetBuildDirectory(config);

        cmd.AppendArguments(cfg.Arguments);
        ApplyEnvironment(config, cmd, cfg);

        // Finish passes true here, so the Ninja progress command is also passed through the
        // configuration's command transformer.
        if (addBuildLog)
            cmd = config.CommandTransformer.t(cmd, true);

        return cmd;
    }

    /// <summary>
    /// A project counts as plain CMake when it has no effective extension; ApplyEnvironment passes
    /// this flag to the toolchain's environment query.
    /// </summary>
    public bool IsPlainCMakeProject => BuildSettings.ProjectModeSettings?.EffectiveExtension==null;

    public void ApplyEnvironment(ProjectContext4 config, CommandLineAction cmd, BuildPaths cfg)
    {
        if (!config.HasValidPrimaryHost && config != null)
        {
            if (config.Toolchain2?.ComputedToolchain?.IsCygwin == true)
            {
                cmd.Environment = ModifiedEnvirionment.Merge(new ModifiedEnvirionment(new string[]
                {
                    "PATH", string.Format(@"{0}\bin;{0}\usr\bin;%PATH%", config.Toolchain2.Location)
                }), cmd.Environment, true);
            }
        }

        // The toolchain environment is merged with the command's existing environment, and the
        // invocation's own variables are merged in last, after both.
        cmd.Environment = ModifiedEnvirionment.Merge(config?.Toolchain2?.ComputedToolchain?.GetEnvironment(IsPlainCMakeProject, config?.DefaultRemoteHost?.Transport ?? default(TransportType)), cmd.Environment, true);
        if (cfg.EnvironmentVariables != null)
            cmd.Environment = ModifiedEnvirionment.Merge(cmd.Environment, new ModifiedEnvirionment()
            {
                Records = cfg.EnvironmentVariables.Select(r => new ModifiedEnvirionment.Record(r.Name, r.Value)).ToList()
            }, true);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// An explicit output file name in CMakeLists.txt wins; otherwise the target kind picks the
    /// name, so a shared "foo" becomes libfoo.so on Linux or libfoo.dll elsewhere, an
    /// add_executable "app" becomes app or app.exe, and any other target becomes libfoo.a. An
    /// unknown target gives an empty string.
    /// </summary>
    public static string ResolveTargetFileName(string cmakeListsTxt, string cmakeTargetName, bool isLinux)
    {
        using (var txt = new BuildFlagTypes(cmakeListsTxt, null))
        {
            if (!string.IsNullOrEmpty(txt.OutputFileName))
                return txt.OutputFileName;

            string targetFileName = "";
            var proj = txt.FindTarget(cmakeTargetName);
            if (proj!=null)
            {
                targetFileName = proj.OutputName;
                if (proj.IsShared)
                    targetFileName = "lib" + targetFileName + (isLinux ? ".so" : ".dll");
                else if (StringComparer.InvariantCultureIgnoreCase.Compare(proj.Command.Name, "add_executable") == 0)
                    targetFileName += isLinux ? "" : ".exe";
                else
                    targetFileName = "lib" + targetFileName + ".a";
            }

            return targetFileName;
        }
    }

    public string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding info)
    {
        // The checks go in order of precedence: IDE CMake info, an Android debugger, an explicit
        // target, and only then the parsed CMakeLists.txt.
        if (info?.CMakeInfo!=null)
            return "$(SelectedCMakeTarget)";

        if (Project.ProjectSettings2.Debug is AndroidDebugSubsystemSettings)
            return "main.apk";

        if (BuildSettings.ExplicitDebugTarget != null)
            return BuildSettings.ExplicitDebugTarget;

        var CMakeListsTxt = Path.Combine(Path.Combine(variables.ExpandMacros("$(LocalSourceDir)"), BuildSettings.RelativeSourceDirectory), "CMakeLists.txt");
        string targetFileName = ResolveTargetFileName(CMakeListsTxt, BuildSettings.MainCMakeTarget, Subsystem is LinuxProjectSubsystem);
        // An empty result tells Prepare that no target could be resolved and the user must be
        // asked.
        if (string.IsNullOrEmpty(targetFileName))
            return "";

        // The resolved file is placed under the binary directory, for example
        // "$(BuildDir)/build/app.exe".
        return string.Format("$(BuildDir)/{0}/{1}", BuildSettings.BinaryDirectory, targetFileName);
    }

    public BSPEngine.ToolchainKey ToolchainKey => BuildSettings.ToolchainID;
    
    public BuildRunner GetEnvironment(ProjectContext4 config)
    {
        // When the Android delegate exists, it supplies the runner; otherwise a CMake executor is
        // created, with the Linux flag set from the subsystem type.
        if (androidCMakeUtils != null)
            return androidCMakeUtils.GetEnvironment(config);

        return new CMakeBuildExecutor(config, BuildSettings, this, Subsystem is LinuxProjectSubsystem);
    }

    public IToolchainConfigurator CreateStep(ProjectContext4 config, IBuildContext2 context, object toolchainSettings)
    {
        // Settings that are not CMakeToolchainSettings reach the step as null because of the "as"
        // cast.
        return new CMakeBuildSubsystem2(config, BuildSettings, context, this, toolchainSettings as CMakeToolchainSettings);
    }

    public void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding info, ref string notFirstRunConfigurationValue, out bool modified)
    {
        var target = ComputeCommand(Subsystem, variables, mapping, info);
        // The dialog appears only when ComputeCommand finds no target; cancelling it throws
        // OperationCanceledException, and arguments from an earlier run are shown again.
        if (String.IsNullOrEmpty(target))
        {
            var buildDir = variables.ExpandMacros("$(BuildDir)");
            var host = variables.p(Subsystem.HostSettings);
            var params_ = new ProjectPathDialog(host, notFirstRunConfigurationValue != null, null, buildDir);
            if (notFirstRunConfigurationValue != null)
                params_.Arguments = notFirstRunConfigurationValue;

            if (params_.ShowDialog() != DialogResult.OK)
                throw new OperationCanceledException();
            
            var id = Project.ProjectSettings2.ConfigurationName;
            // The arguments entered are written back through the ref parameter, so the next call
            // can pass them in.
            notFirstRunConfigurationValue = params_.Arguments;
            // The chosen executable is stored relative to the build directory with forward
            // slashes, so only '/' is found by the searches below.
            var adjusted = "$(BuildDir)\\" + PathUtils.GetRelativePath(buildDir, params_.Executable, false);
            adjusted = adjusted.Replace('\\', '/');
            // A first path segment equal to the configuration name is replaced by a macro. With id
            // "Debug", "$(BuildDir)/Debug/app" has slashes at 11 and 17, 17 equals 11+5+1, and the
            // result is "$(BuildDir)/$(ConfigurationName)/app".
            if (!string.IsNullOrEmpty(id))
            {
                var slash = adjusted.IndexOfAny(new char[] { '/', '\\' });
                if (slash != -1)
                {
                    var slash2 = adjusted.IndexOfAny(new char[] { '/', '\\' }, slash + 1);
                    if (slash2 == slash + id.Length + 1 && adjusted.Substring(slash + 1, slash2 - slash - 1) == id)
                        adjusted = adjusted.Substring(0, slash + 1) + "$(ConfigurationName)" + adjusted.Substring(slash2);
                }
            }

            BuildSettings.ExplicitDebugTarget = adjusted;
            modified = true;
        }
        else
            modified = false;
    }

    public void Register(BuildDirectoryOption requested)
    {
        // For owner kind c, the binary directory is used unless the context is the CMake message
        // parser, which keeps its own directory; every other owner gets the bare build directory.
        if (requested.Owner == BuildTargetKind.c)
        {
            if (requested.Context is CMakeMessageParser) 
                return;

            requested.SetDirectoryOverride("$(BuildDir)/" + BuildSettings.BinaryDirectory, false);
        }
        else
            requested.SetDirectoryOverride("$(BuildDir)", false);
    }

    public void Finish(IBuildMessageSource fixture, ProjectContext4 config)
    {
        var buildSystem = BuildSettings.DetermineBuildSystem();
        // Only Ninja builds get a progress factory, which is given the full build command; the
        // CMake message parser is added for every build system.
        if (buildSystem == KnownBuildSubsystem.Ninja)
            fixture.Register(new NinjaProgressFactory(fixture.Regexes, CreateCommand(config, CreateInvocation(config, OptionFlags.Build), true)));
        fixture.Handle(new CMakeMessageParser(fixture.Regexes));
    }

    public void Apply(IDataSink list)
    {
        // The CMake page is always added; the ESP-IDF, Android and test framework pages depend on
        // the extension, the delegate, the Admin feature flag and the subsystem type.
        if (BuildSettings.ProjectModeSettings?.ESPIDFExtension != null)
            list.Add(new ESPIDFProjectPropertyPage.Stub());
        list.Add(new CMakeBuildPropertyPage.Stub());

        if (androidCMakeUtils != null)
            list.Add(new AndroidGradleBuildPropertyPage.AndroidGradleBuildPageProvider());

        if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false)
            && !(Subsystem is IBspBuildContext) && !TestFrameworkPropertyPage.IsUnsupportedProjectSubsystem(Subsystem))
            list.Add(new TestFrameworkPropertyPage.Stub());
    }

    public string GetProjectFilePath(ProjectContext4 config)
    {
        // Without a local project directory there is no CMakeLists.txt path to return, so this
        // throws.
        if (config.ProjectDirectory==null)
            throw new Exception("Project template creation is not supported for projects accessed directly via SSH.");

        return Path.Combine(Path.Combine(config.ProjectDirectory, BuildSettings.RelativeSourceDirectory), "CMakeLists.txt");
    }
    
    public string GetCompileCommandsPath(ProjectContext4 config)
    {
        // Returns null when export is off. With a valid primary host, the project's BuildDirectory
        // is used; otherwise the path is macro-expanded under the binary directory.
        if (!BuildSettings.ExportCompileCommands)
            return null;

        if (config.HasValidPrimaryHost)
            return Path.Combine(((ProjectInfo2)config).BuildDirectory, CompileCommandsFileName);
        else
            return config.CommandTransformer.ExpandMacros("$(BuildDir)/" + BuildSettings.BinaryDirectory + "/" + CompileCommandsFileName);
    }

    internal string GetBuildDirectory(ProjectContext4 config)
    {
        // Trailing separators are trimmed so that exactly one '/' joins the parts; "/build/" and
        // "bin" give "/build/bin" before macros are expanded.
        return config.CommandTransformer.ExpandMacros(config.ExecutablePath.TrimEnd('/','\\') +"/"+ BuildSettings.BinaryDirectory);
    }

    public BuildPaths CreateInvocation(ProjectContext4 config, OptionFlags toolset)
    {
        var parameters = new CMakeConfigBuilder(config, toolset, BuildSettings, this);
        return parameters.CreateConfiguration();
    }

    public void GenerateToolchainFile(ProjectContext4 config, string remotePath, bool computeFastHash)
    {
        string tempLocal = remotePath;
        // With a valid primary host, the file is built locally and uploaded to remotePath;
        // otherwise remotePath itself is written.
        if (config.HasValidPrimaryHost)
            tempLocal = Path.Combine(((ProjectInfo2)config).BuildDirectory, ToolchainFileName);

        // The hash is the build key, plus "|testfw=<id>" for non-embedded projects with a test
        // framework; any failure while reading the framework is swallowed, leaving the build key
        // alone.
        string toolchainHash = config.BuildKey.ToString();
        TestFrameworkInfo testFramework = null;
        try
        {
            if (!config.IsEmbeddedProject2)
                testFramework = config.Toolchain;

            if (testFramework?.Definition?.ID!=null)
                toolchainHash = toolchainHash + "|testfw=" + testFramework.Definition.ID;
        }
        catch
        {
        }
        
        var hashFile = Path.ChangeExtension(tempLocal, ".id");
        // Regeneration is skipped when both files exist and the stored hash matches, except when
        // there is a primary host and computeFastHash is set.
        if (File.Exists(tempLocal) && !(config.HasValidPrimaryHost && computeFastHash) && File.Exists(hashFile) && File.ReadAllText(hashFile)==toolchainHash)
            return;

        CMakeBuildSystemDefinition.WriteToolchainFile(tempLocal, config.Toolchain2, config.ToolchainKind, config.DefaultRemoteHost?.Transport ?? default(TransportType), BuildSettings.CMakeSystemName, config.IsEmbeddedProject2, testFramework);
        // The hash is written only after the toolchain file has been written, so a failed write
        // leaves the old hash out of date and the next call regenerates the file.
        File.WriteAllText(hashFile, toolchainHash);
        if (BspPriorityComparer.IsArmToolchain(config.Toolchain2))
            RemoteUploader.CheckToolchainHost(config);
        
        if (config.HasValidPrimaryHost)
        {
            var contents = config.DefaultHostContext.ReadTextIfExists(remotePath);
            // An upload is attempted only when the remote contents differ, and never when
            // EvaluateOptionalFlag returns false. After a first failure, SubscribeOutput is called
            // on the parent directory and the upload is retried once.
            if (contents != File.ReadAllText(tempLocal))
            {
                if (config.EvaluateOptionalFlag() != false && !config.DefaultHostContext.UploadPair(remotePath, tempLocal, null))
                {
                    config.DefaultHostContext.SubscribeOutput(PathHelper.GetDirectoryName(remotePath), null);
                    if (!config.DefaultHostContext.UploadPair(remotePath, tempLocal, null))
                    {
                        // Deleting the local copy makes File.Exists fail on the next call, so the
                        // cache check cannot skip a file that never reached the host.
                        FileHelper.DeleteFileIfExists(tempLocal);
                        throw new Exception("Failed to upload " + tempLocal + " to " + remotePath);
                    }
                }
            }
        }
    }

    void IPostInitializable.ExportBuildVariables(VariableManager variables) => SetConfigurationDirectory(variables);

    public void SetConfigurationDirectory(VariableManager context)
    {
        // Same path as Register and the non-host branch of GetCompileCommandsPath use: $(BuildDir)
        // plus BinaryDirectory.
        context.SetVariable("CMakeConfigurationDir", "$(BuildDir)/"+BuildSettings.BinaryDirectory);
        androidCMakeUtils?.SetConfigurationDirectory(context);
    }

    public AndroidExtension GetAndroidExtension()
    {
        return androidCMakeUtils;
    }

    public static bool IsFlagSet(ProjectContext4 config)
    {
        return config.IsVisualGdbProject;
    }

    /// <summary>
    /// Holds one parsed CMake command with its arguments, options and source lines; it has no logic
    /// of its own.
    /// </summary>
    public class CMakeFileInfo
    {
        public BuildFlagTypes.CMakeCommandInfo Command;
        public BuildFlagTypes.CMakeArgumentList Arguments;
        public BuildFlagTypes.CMakeOptions Options;
        public string[] Lines;
    }
}
