/*
 * Describes one build request as a BuildJob and carries it between processes as a single string of
 * NUL-separated fields. BuildRunner2 then executes the request on top of BuildClientBase. The
 * constructor turns the job into project info and a log sink, along with an optional wait handle
 * for the parent process. RunBuild2 publishes project variables and lets plugins veto the build.
 * It then dispatches on the build mode in CustomPerformBuild and reports the outcome to plugins
 * and to the environment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Builder;
using VisualGDB.ProjectEngine;
using VisualGDBExtensibility;

internal class BuildRunner2 : BuildClientBase
{
    private readonly BuildJob _arguments;

    public class BuildJob
    {
        public string JobId;
        public string ProjectPath;
        public BuildJobSettings Settings;

        private const char RecordSeparator = '\0';

        /// <summary>
        /// A separator goes before every token except the first, and null or empty tokens become
        /// empty fields. For example, ("a", null, "c") becomes "a\0\0c", which keeps field
        /// positions stable. A value that itself contains '\0' would split into extra fields on
        /// Deserialize.
        /// </summary>
        private static string Serialize(params string[] tokens)
        {
            StringBuilder result = new StringBuilder();
            int count = 0;
            foreach (var t in tokens)
            {
                if (count++ != 0)
                    result.Append(RecordSeparator);
                if (!string.IsNullOrEmpty(t))
                    result.Append(t);
            }

            return result.ToString();
        }

        public string Serialize()
        {
            // The field order here is the positional contract that Deserialize reads back, so both
            // methods must change together.
            return Serialize(JobId, ProjectPath, Settings.ProjectRoot, Settings.Configuration, Settings.Platform,
                Settings.OutputDirectory, Settings.IntermediateDirectory, Settings.TargetName, Settings.ToolchainPath, Settings.Toolchain);
        }

        public static BuildJob Deserialize(string commandLine)
        {
            if (commandLine == null)
                throw new Exception("Invalid empty build job string");

            // Split keeps empty entries, so fields written as empty by Serialize come back as
            // empty strings, not null.
            var tokens = commandLine.Split(RecordSeparator);

            if (tokens.Length < 9)
                throw new Exception("Invalid build job string: " + commandLine);

            var result = new BuildJob
            {
                JobId = tokens[0],
                ProjectPath = tokens[1],
                Settings = new BuildJobSettings
                {
                    ProjectRoot = tokens[2],
                    Configuration = tokens[3],
                    Platform = tokens[4],
                    OutputDirectory = tokens[5],
                    IntermediateDirectory = tokens[6],
                    TargetName = tokens[7],
                    ToolchainPath = tokens[8],
                    Toolchain = tokens[9],
                },
            };
            return result;
        }
    }

    public struct BuildJobSettings
    {
        public string OutputDirectory;
        public string ToolchainPath;
        public string IntermediateDirectory;
        public string TargetName;
        public string Configuration;
        public string Platform;
        public string ProjectRoot;
        public string Toolchain;
    }

    public static IDELevelProjectInfoForDebugging CreateProjectInfo(BuildJob job)
    {
        return ProjectInfoFactory.CreateProjectInfoFromReferences(job.Settings.ProjectRoot, job.ProjectPath, job.Settings.Configuration, job.Settings.Platform, job.Settings.IntermediateDirectory);
    }

    /// <summary>
    /// A non-empty TargetName is used as the name of a manual-reset event handle. Otherwise a
    /// non-zero pidOverride is wrapped as a process wait handle. If the process lookup fails, as
    /// GetProcessById does for a process that is not running, the exception is swallowed and null
    /// is returned.
    /// </summary>
    static EventWaitHandle DetermineParentBuildProcessId(BuildJob args, int pidOverride)
    {
        if (!string.IsNullOrEmpty(args.Settings.TargetName))
            return new EventWaitHandle(false, EventResetMode.ManualReset, args.Settings.TargetName);

        if (pidOverride != 0)
        {
            try
            {
                var proc = Process.GetProcessById(pidOverride);
                if (proc != null)
                    return new ProcessWaitHandle(proc);
            }
            catch
            {
            }
        }

        return null;
    }

    public BuildRunner2(VisualGDBProjectSettings2 settings, BuildJob arguments, IFormattedBuildLogLineSink logSink,
         
        BuildMode buildMode, 
        int pidOverride = default(int),
        bool disableCache = false)

        : base(settings, CreateProjectInfo(arguments),
              new BuildLogSink(logSink, new BuildLogRequest(AdvancedBuildLogSinkRequestTypeFromBuildMode(buildMode), settings, arguments.ProjectPath), DetermineParentBuildProcessId(arguments, pidOverride), disableCache, null), false)
    {
        _arguments = arguments;
    }

    private static AdvancedBuildLogSinkRequestType AdvancedBuildLogSinkRequestTypeFromBuildMode(BuildMode buildMode)
    {
        // Plain and MSBuild variants share a request type. Every other mode, such as PreBuild or
        // Launch, is logged as Auxiliary.
        switch (buildMode)
        {
            case BuildMode.Build:
            case BuildMode.MSBuild:
                return AdvancedBuildLogSinkRequestType.Build;
            case BuildMode.Clean:
            case BuildMode.MSBuildClean:
                return AdvancedBuildLogSinkRequestType.Clean;
            default:
                return AdvancedBuildLogSinkRequestType.Auxiliary;
        }
    }

    protected override void OnBeforeBuild()
    {
        Context.ResolveMakefileLineToProjectFileMapping(_arguments.Settings.ProjectRoot, _arguments.ProjectPath, _arguments.Settings.Configuration, _arguments.Settings.Platform);
    }
    /// <summary>
    /// Handles the modes that need special treatment and sends everything else to RunBuild. A false
    /// return stops at the first failed step.
    /// </summary>
    bool CustomPerformBuild(BuildMode buildMode, BuildJob args)
    {
        if (buildMode == BuildMode.Clean)
        {
            // The result of RunBuild is not used here. Clean reports true whenever RunBuild
            // returns without throwing.
            RunBuild(buildMode);
            return true;
        }
        else if (buildMode == BuildMode.MSBuildClean)
        {
            var subsystem = Context.Subsystem as MSBuildSubsystem;
            if (subsystem == null)
                throw new Exception("MSBuild projects must have the MSBuild subsystem selected in VisualGDB Project Properties.");
            // The remote clean runs inside ReloadForCleaning, and a false from that wrapper is
            // reported as a failed build.
            if (!Context.ReloadForCleaning(() => subsystem.CleanRemote(args.Settings.OutputDirectory, args.Settings.ToolchainPath)))
                return false;
            return true;
        }
        else if (buildMode == BuildMode.MSBuild)
        {
            bool triggersChanged = false;
            var ss = Context.Subsystem as MSBuildSubsystem;
            if (ss == null)
                throw new Exception("MSBuild projects must have the MSBuild subsystem selected in VisualGDB Project Properties.");
            // The order matters: files are saved first, then the change check runs, then pre-build
            // actions. Pre-build actions therefore still run even when the build commands below
            // are skipped.
            if (!Context.SaveIfNeeded(false))
                return false;

            if (!Context.ChangeTracker.CheckProjectForModifiedFiles(false, out triggersChanged))
                return false;

            if (!Context.ExecuteOptionalParameterlessPreBuildActions(false))
                return false;

            // When the change tracker sets this flag, the remote makefile build is skipped and the
            // build counts as successful.
            if (triggersChanged)
            {
                Context.WriteLine(
                    "No relevant source files have been changed. Skipping build commands to save time. You can disable this feature via VisualKernel Project Properties.", OutputLineType.Info);
                return true;
            }


            return ss.BuildRemoteMakefile(args.Settings.OutputDirectory, args.Settings.ToolchainPath, args.Settings.Toolchain);
        }
        else if (buildMode == BuildMode.PreBuild)
        {
            return Context.ExecuteOptionalParameterlessPreBuildActions(false);
        }
        else if (buildMode == BuildMode.PostBuild)
        {
            return Context.ExecuteOptionalParameterlessPostBuildActions(false);
        }
        else if (buildMode == BuildMode.PreClean)
        {
            // A missing BSP or CustomBuild section passes null actions to ExecuteActions.
            return Context.ExecuteActions(Context._BSP?.CustomBuild?.PreCleanActions, false);
        }
        else if (buildMode == BuildMode.PostClean)
        {
            return Context.ExecuteActions(Context._BSP?.CustomBuild?.PostCleanActions, false);
        }
        else
            return RunBuild(buildMode);
    }

    static VirtualProjectBuildType ConvertBuildModeToVirtualProjectBuildType(BuildMode buildMode)
    {
        // RunTests and Launch count as Build for the environment. Any mode not listed, for example
        // PreBuild, also falls back to Build.
        switch (buildMode)
        {
            case BuildMode.Build:
            case BuildMode.RunTests:
            case BuildMode.Launch:
            case BuildMode.MSBuild:
                return VirtualProjectBuildType.Build;

            case BuildMode.Rebuild:
                return VirtualProjectBuildType.Rebuild;

            case BuildMode.Clean:
            case BuildMode.MSBuildClean:
                return VirtualProjectBuildType.Clean;
        }

        return VirtualProjectBuildType.Build;
    }

    public bool RunBuild2(BuildMode buildMode)
    {
        var args = _arguments;
        // Variable registration is best effort: any exception becomes a warning, and the build
        // continues without the variables.
        try
        {
            if (!string.IsNullOrEmpty(args.ProjectPath))
            {
                Context.ExpandEnvironmentVariables.SetValue("ProjectFileName", Path.GetFileName(args.ProjectPath));
                Context.ExpandEnvironmentVariables.SetValue("ProjectName", Path.GetFileNameWithoutExtension(args.ProjectPath));
                Context.ExpandEnvironmentVariables.SetValue("ProjectPath", args.ProjectPath);
            }
            if (!string.IsNullOrEmpty(args.Settings.Configuration))
                Context.ExpandEnvironmentVariables.SetValue("Configuration", args.Settings.Configuration);
            if (!string.IsNullOrEmpty(args.Settings.Platform))
                Context.ExpandEnvironmentVariables.SetValue("Platform", args.Settings.Platform);
        }
        catch (Exception ex)
        {
            Context.WriteLine("Failed to register additional build variables: " + ex.Message, OutputLineType.Warning);
        }


        bool skipped = false;
        if (Context.PluginListManager != null)
            Context.PluginListManager.OnProjectBuildStarting(buildMode, ref skipped);
        // A plugin skip returns success right away. OnProjectBuildDone and
        // environment.SetBuildMode are then not called for this run.
        if (skipped)
        {
            Context.WriteLine("Build extension requested to skip normal build commands.", OutputLineType.Raw);
            return true;
        }

        var ret = CustomPerformBuild(buildMode, args);
        Context.PluginListManager?.OnProjectBuildDone(buildMode, ret);

        // The result is recorded with the mode translated to the environment's own build type, so
        // for example MSBuildClean is stored as Clean.
        environment.SetBuildMode(ConvertBuildModeToVirtualProjectBuildType(buildMode), ret);
        return ret;
    }
}
