/*
 * Parses the command line, sets up the host context and then either hands a build job to a running
 * IDE or runs it in this process, turning the outcome into the process exit code. Run is the whole
 * flow: CommandLine.Parse checks the arguments and makes paths absolute, and RunJob resolves the
 * project into a BuildRunner2.BuildJob. InitializeHost must run before RunJob because
 * SelectInlineClient reads the inline-builder setting from HostHelpers.DefaultContext, which
 * InitializeHost sets. RunJob tries the IDE first through SelectInlineClient and TryRunInline, and
 * falls back to RunHere only when no IDE was chosen or it could not be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VisualGDB.Builder;
using VisualGDBExtensibility;

namespace VisualGDB
{
    /// <summary>
    /// The command-line program: builds, rebuilds or cleans a project (or runs one of its other
    /// build jobs) without the IDE, or hands the build to a running IDE when asked. The process's
    /// exit code is the result: see the Exit* constants.
    /// </summary>
    public static class EntryPoint
    {
        /// <summary>
        /// These codes are also printed by UsageText through its placeholders, so the help text
        /// always shows the current values.
        /// </summary>
        public const int ExitSuccess = 0;
        public const int ExitBuildFailed = 1;
        public const int ExitWrongArguments = 2;
        public const int ExitError = 3;

        /// <summary>
        /// Runs the command line and ends the process with its exit code (the programs' Main
        /// methods return nothing). The process is ended here because the connection service
        /// threads of the host contexts (the default one and ours) are foreground threads that,
        /// outside MSBuild and undisposed, stop only when the main thread has died, which a runtime
        /// waiting for foreground threads at exit (Mono) never reports.
        /// </summary>
        public static int Main(string[] args)
        {
            int result = Run(args, Console.Out, Console.Error);
            Environment.Exit(result);
            return result;
        }

        /// <summary>
        /// Returns one of the Exit* codes. Help and version are handled before the host is set up,
        /// so they never depend on InitializeHost. A CommandLineException thrown later, such as the
        /// one from SelectInlineClient for /inline without a process id, still maps to
        /// ExitWrongArguments; any other exception maps to ExitError.
        /// </summary>
        internal static int Run(string[] args, TextWriter output, TextWriter errorOutput)
        {
            CommandLine cmdLine;
            try
            {
                cmdLine = CommandLine.Parse(args);
            }
            catch (CommandLineException ex)
            {
                errorOutput.WriteLine("error: " + ex.Message);
                errorOutput.WriteLine("Run '{0} /help' for the list of arguments.", ProgramName);
                return ExitWrongArguments;
            }

            if (cmdLine.ShowHelp)
            {
                output.Write(UsageText);
                return ExitSuccess;
            }

            // The version line is printed before the /version check, so /version prints exactly
            // this text and every job run starts with it.
            output.WriteLine(VersionText);
            if (cmdLine.ShowVersion)
                return ExitSuccess;

            try
            {
                InitializeHost(cmdLine);
                return RunJob(cmdLine, output);
            }
            catch (CommandLineException ex)
            {
                errorOutput.WriteLine("error: " + ex.Message);
                return ExitWrongArguments;
            }
            catch (Exception ex)
            {
                // Exceptions from code called through reflection arrive wrapped in
                // TargetInvocationException; unwrapping to the innermost one gives the message
                // that explains the failure. Only those layers are stripped, and one with a null
                // InnerException is reported as is.
                Exception inner = ex;
                while (inner is TargetInvocationException && inner.InnerException != null)
                    inner = inner.InnerException;

                errorOutput.WriteLine("error: " + inner.Message);
                // The stack trace is printed only when verbose output is on, from the environment
                // or from /verbose.
                if (DebugOutputFlags.IsVerbose)
                    errorOutput.WriteLine(inner.ToString());
                return ExitError;
            }
        }

        /// <summary>
        /// Makes the console host context, over the command-line host, the process's host, and
        /// applies the output switches.
        /// </summary>
        static void InitializeHost(CommandLine cmdLine)
        {
            // The environment settings are loaded first so that /verbose can override them
            // afterwards.
            DebugOutputFlags.LoadFromEnvironment();
            if (cmdLine.Verbose)
                DebugOutputFlags.SetVerbose(true, true);

            // Without /diag the shared diagnostics flag keeps whatever value it already had, but
            // console routing is set either way.
            if (cmdLine.Diagnostics)
                HostHelpers.IsDiagnosticsEnabled = true;
            DebugOutputFlags.RouteDiagnosticsToConsole(cmdLine.Diagnostics);

            // Replaces the process-wide default context; everything after this, including
            // SelectInlineClient's read of the inline-builder setting, uses it.
            HostHelpers.DefaultContext = new HostHelpers.HostContext(new VisualGDBHost.CommandLineHost());
        }

        static int RunJob(CommandLine cmdLine, TextWriter output)
        {
            // The project argument is already the full path of an existing file. The job's JobId
            // is what RunHere later requires to be the path of the project's settings file.
            BuildRunner2.BuildJob job = ProjectPathResolver.ResolveProject(cmdLine.ProjectArgument, cmdLine.Settings);
            ConsoleBuildLogLineSink sink = new ConsoleBuildLogLineSink(output);

            // succeeded is set either by TryRunInline, when the IDE took the build, or by RunHere.
            // builtByIde is false when no client was selected, because the && skips TryRunInline,
            // so the build then runs here.
            bool succeeded = false;
            InlineBuildClient client = SelectInlineClient(cmdLine);
            bool builtByIde = client != null && TryRunInline(client, cmdLine, job, sink, output, out succeeded);
            if (!builtByIde)
                succeeded = RunHere(cmdLine, job, sink, output);

            // The summary uses the mode's enum name, so /build gives '========== Build: succeeded
            // ==========' or '========== Build: failed =========='.
            output.WriteLine("========== {0}: {1} ==========", cmdLine.Mode, succeeded ? "succeeded" : "failed");
            return succeeded ? ExitSuccess : ExitBuildFailed;
        }

        /// <summary>
        /// The IDE to hand the build to: the one that /inline names, or, without /noinline, the one
        /// that started this process (its id in the environment) when the inline builder is on.
        /// </summary>
        static InlineBuildClient SelectInlineClient(CommandLine cmdLine)
        {
            // /inline is a hard request: when CreateFromEnvironment returns no client for the
            // given id or for the environment variable, it is a wrong argument rather than a quiet
            // local build.
            if (cmdLine.Inline)
            {
                var client = InlineBuildClient.CreateFromEnvironment(cmdLine.InlineHostProcessId);
                if (client == null)
                    throw new CommandLineException("/inline needs the process id of the IDE: use /inline:<pid> or set " + InlineBuildHostVariable);
                return client;
            }

            // Without /inline, the build moves to the IDE only when the inline-builder setting is
            // on and /noinline is absent. Passing 0 asks for the IDE whose id is in the
            // environment, and a null result means the build runs here.
            if (cmdLine.NoInline || !HostHelpers.DefaultContext.AppSettings.Common.Build.EnableInlineBuilder)
                return null;

            return InlineBuildClient.CreateFromEnvironment(0);
        }

        /// <summary>
        /// Returns false when the IDE could not be reached and the build may be run here instead;
        /// a build asked for with /inline is not moved, so its failure to connect is an error.
        /// </summary>
        static bool TryRunInline(InlineBuildClient client, CommandLine cmdLine, BuildRunner2.BuildJob job, ConsoleBuildLogLineSink sink, TextWriter output, out bool succeeded)
        {
            try
            {
                if (DebugOutputFlags.IsVerbose)
                    output.WriteLine("Handing the build over to the IDE...");
                // RunBuild's result is the build's success. Any exception, whether from connecting
                // or from the build itself, is handled below.
                succeeded = client.RunBuild(cmdLine.Mode, job, sink);
                return true;
            }
            catch (Exception ex)
            {
                // With /inline the failure is rethrown with the original as its inner exception,
                // so Run reports it as ExitError. Otherwise a warning is printed and RunJob builds
                // here.
                if (cmdLine.Inline)
                    throw new Exception("Cannot hand the build over to the IDE: " + ex.Message, ex);

                output.WriteLine("warning: cannot reach the IDE to build there ({0}); building here.", ex.Message);
                // The out parameter must be assigned on every path; RunJob overwrites it with
                // RunHere's result.
                succeeded = false;
                return false;
            }
        }

        /// <summary>
        /// Builds in this process: reads the project's settings file and runs the job through
        /// BuildRunner2.
        /// </summary>
        static bool RunHere(CommandLine cmdLine, BuildRunner2.BuildJob job, ConsoleBuildLogLineSink sink, TextWriter output)
        {
            // A missing settings file stops with an error such as 'Cannot find the settings file
            // of <project> for Debug|Win32 (<path>)'. The part in parentheses is left out when
            // JobId is empty.
            if (string.IsNullOrEmpty(job.JobId) || !File.Exists(job.JobId))
                throw new Exception(string.Format("Cannot find the settings file of {0} for {1}|{2}{3}. Open the project in the IDE once to create it.",
                    cmdLine.ProjectArgument, job.Settings.Configuration, job.Settings.Platform, string.IsNullOrEmpty(job.JobId) ? "" : " (" + job.JobId + ")"));

            // Running tests and launching are done by the IDE; without it, only the build that
            // comes before them is run.
            BuildMode mode = cmdLine.Mode;
            if (mode == BuildMode.RunTests || mode == BuildMode.Launch)
            {
                output.WriteLine("note: /{0} runs only the build here; the {1} itself needs the IDE (/inline).", mode.ToString().ToLower(), mode == BuildMode.RunTests ? "test run" : "launch");
                // Both the runner's constructor and RunBuild2 get the replaced mode, so they agree
                // on what is run.
                mode = BuildMode.Build;
            }

            // The settings are read from the file checked above; ProjectSettingsFileInfo pairs
            // that file with the project path.
            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(job.JobId, job.ProjectPath));

            // The runner is disposed when the build ends or throws. ParentProcessId is 0 when
            // /parentpid is absent.
            using (var runner = new BuildRunner2(settings, job, sink, mode, cmdLine.ParentProcessId, cmdLine.DisableCache))
                return runner.RunBuild2(mode);
        }

        /// <summary>
        /// Named in SelectInlineClient's error and in UsageText.
        /// </summary>
        const string InlineBuildHostVariable = "VISUALGDB_INLINE_BUILD_HOST_PID";

        /// <summary>
        /// The entry assembly's file name without extension. When there is no entry assembly or its
        /// Location is empty, the first command-line argument, the program's path, is used instead.
        /// </summary>
        static string ProgramName
        {
            get
            {
                string location = Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrEmpty(location))
                    location = Environment.GetCommandLineArgs()[0];
                return Path.GetFileNameWithoutExtension(location);
            }
        }

        static string VersionText
        {
            get
            {
                return string.Format("{0} command-line builder {1} {2}", BuildInfo.ProductName, BuildInfo.ShortVersion, BuildInfo.ReleaseTag).TrimEnd()
                    + Environment.NewLine + BuildInfo.Copyright;
            }
        }

        static string UsageText
        {
            get
            {
                // Placeholders: {0} the version text, {1} the program name, {2} the environment
                // variable, and {3} to {6} the exit codes.
                return string.Format(
@"{0}

Usage: {1} <mode> <project> [options]

Modes (exactly one):
  /build              build the project
  /rebuild            clean the project, then build it
  /clean              remove what the build made
  /msbuild            build a project of the MSBuild subsystem
  /msbuildclean       clean a project of the MSBuild subsystem
  /prebuild, /postbuild, /preclean, /postclean
                      run only the project's actions before or after building or cleaning
  /runtests, /launch  the build before a test run or a launch; the run itself is done by
                      the IDE, so without /inline only the build is run

Project: a .vcxproj or .vcproj file, a .vgdbproj or .vgdbcmake file, or the project's
settings file.

Options:
  /config:<name>        configuration (default: Debug)
  /platform:<name>      platform (default: Win32, or the own platform of a .vgdbproj file)
  /solution:<file>      the solution that the project belongs to
  /outdir:<dir>         output directory (MSBuild subsystem)
  /intdir:<dir>         intermediate directory
  /toolchain:<id>       toolchain (MSBuild subsystem)
  /toolchainpath:<dir>  toolchain directory (MSBuild subsystem)
  /parentpid:<pid>      stop the build when this process exits
  /cancelevent:<name>   stop the build when this named event is set
  /nocache              do not use the build cache
  /inline[:<pid>]       hand the build to the IDE running as process <pid>
                        (default: the id in {2})
  /noinline             build here even when started by the IDE
  /verbose              show more of what is done
  /diag                 show diagnostic output
  /version              show the version
  /help, /?             show this text

Exit code: {3} success, {4} the build failed, {5} a wrong argument, {6} the build could not run.
", VersionText, ProgramName, InlineBuildHostVariable, ExitSuccess, ExitBuildFailed, ExitWrongArguments, ExitError);
            }
        }

        /// <summary>
        /// A wrong or missing argument.
        /// </summary>
        internal class CommandLineException : Exception
        {
            public CommandLineException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// The parsed command line. Switches start with '/' or '-' and take a value after ':';
        /// an argument that starts with '/' and is no known switch but a path (an existing file or
        /// one with another '/') is the project.
        /// </summary>
        internal class CommandLine
        {
            /// <summary>
            /// Filled by Parse. HasMode tells an explicit mode apart from the default value of
            /// Mode.
            /// </summary>
            public BuildMode Mode;
            public bool HasMode;
            public string ProjectArgument;
            /// <summary>
            /// Settings stays null when Parse returns early for /help or /version.
            /// </summary>
            public BuildRunner2.BuildJobSettings Settings;
            /// <summary>
            /// 0 when /parentpid is not given; otherwise a positive id.
            /// </summary>
            public int ParentProcessId;
            public bool DisableCache;
            public bool Inline;
            /// <summary>
            /// 0 when /inline has no value, which makes SelectInlineClient look the IDE up from the
            /// environment.
            /// </summary>
            public int InlineHostProcessId;
            public bool NoInline;
            public bool Verbose;
            public bool Diagnostics;
            public bool ShowVersion;
            public bool ShowHelp;

            /// <summary>
            /// Names are compared in lower case, as TrySplitSwitch produces them. Modes are not
            /// listed here; they are matched against the BuildMode enum.
            /// </summary>
            static readonly string[] ValueSwitches = { "config", "platform", "solution", "outdir", "intdir", "toolchain", "toolchainpath", "parentpid", "cancelevent" };
            static readonly string[] FlagSwitches = { "nocache", "noinline", "verbose", "diag", "version", "help", "?" };

            /// <summary>
            /// Works in two passes: the loop classifies and records each argument, then the checks
            /// after it require a mode and an existing project, make the project and solution paths
            /// absolute and build the BuildJobSettings. Repeating a mode or value switch with the
            /// same value is allowed; a different value is an error. For example '/build a.vcxproj
            /// /config:Release /config:Release' parses, while also adding '/rebuild' or
            /// '/config:Debug' throws.
            /// </summary>
            public static CommandLine Parse(string[] args)
            {
                CommandLine result = new CommandLine();
                Dictionary<string, string> values = new Dictionary<string, string>();

                // A null args array is treated as empty, which then fails with 'No mode given'.
                foreach (string arg in args ?? new string[0])
                {
                    if (string.IsNullOrEmpty(arg))
                        continue;

                    string name, value;
                    if (!TrySplitSwitch(arg, out name, out value))
                    {
                        // Anything that is not a switch is the project, and a second such argument
                        // is an error.
                        if (result.ProjectArgument != null)
                            throw new CommandLineException("Unexpected argument '" + arg + "': the project is already given (" + result.ProjectArgument + ").");
                        result.ProjectArgument = arg;
                        continue;
                    }

                    BuildMode mode;
                    if (TryParseMode(name, out mode))
                    {
                        if (value != null)
                            throw new CommandLineException("/" + name + " takes no value.");
                        // The same mode twice, as in '/build /build', is accepted; two different
                        // modes throw.
                        if (result.HasMode && result.Mode != mode)
                            throw new CommandLineException("Only one mode may be given, not both /" + result.Mode.ToString().ToLower() + " and /" + name + ".");
                        result.Mode = mode;
                        result.HasMode = true;
                    }
                    else if (name == "inline")
                    {
                        result.Inline = true;
                        // '/inline' alone leaves InlineHostProcessId at 0, while '/inline:' with
                        // an empty value fails in ParseProcessId.
                        if (value != null)
                            result.InlineHostProcessId = ParseProcessId(name, value);
                    }
                    else if (ValueSwitches.Contains(name))
                    {
                        // An empty value, as in '/config:', counts as missing.
                        if (string.IsNullOrEmpty(value))
                            throw new CommandLineException("/" + name + " needs a value: /" + name + ":<value>.");
                        string previous;
                        if (values.TryGetValue(name, out previous) && previous != value)
                            throw new CommandLineException("/" + name + " is given twice, with different values.");
                        values[name] = value;
                    }
                    else if (FlagSwitches.Contains(name))
                    {
                        if (value != null)
                            throw new CommandLineException("/" + name + " takes no value.");
                        switch (name)
                        {
                            case "nocache": result.DisableCache = true; break;
                            case "noinline": result.NoInline = true; break;
                            case "verbose": result.Verbose = true; break;
                            case "diag": result.Diagnostics = true; break;
                            case "version": result.ShowVersion = true; break;
                            // The default case covers both 'help' and '?', the only flags left.
                            default: result.ShowHelp = true; break;
                        }
                    }
                    else
                        throw new CommandLineException("Unknown switch '" + arg + "'.");
                }

                // /help and /version skip every later check, so '/version' alone, without a mode
                // or project, is valid.
                if (result.ShowHelp || result.ShowVersion)
                    return result;

                if (result.Inline && result.NoInline)
                    throw new CommandLineException("/inline and /noinline exclude each other.");
                if (!result.HasMode)
                    throw new CommandLineException("No mode given: use /build, /rebuild, /clean or another mode.");
                if (result.ProjectArgument == null)
                    throw new CommandLineException("No project given.");

                // GetFullPath resolves a relative project path against the current directory. From
                // here on ProjectArgument holds the full path, which RunJob and RunHere's messages
                // use.
                string projectPath = Path.GetFullPath(result.ProjectArgument);
                if (!File.Exists(projectPath))
                    throw new CommandLineException("The project " + result.ProjectArgument + " does not exist.");
                result.ProjectArgument = projectPath;

                // The solution becomes the job's ProjectRoot; a missing one is reported with the
                // path as typed.
                string solution = values.ContainsKey("solution") ? Path.GetFullPath(values["solution"]) : null;
                if (solution != null && !File.Exists(solution))
                    throw new CommandLineException("The solution " + values["solution"] + " does not exist.");

                // Switches that were not given leave their setting null.
                result.Settings = new BuildRunner2.BuildJobSettings
                {
                    ProjectRoot = solution,
                    Configuration = GetValue(values, "config"),
                    Platform = GetValue(values, "platform"),
                    OutputDirectory = GetValue(values, "outdir"),
                    IntermediateDirectory = GetValue(values, "intdir"),
                    Toolchain = GetValue(values, "toolchain"),
                    ToolchainPath = GetValue(values, "toolchainpath"),
                    // The build takes the name of its cancellation event from TargetName.
                    TargetName = GetValue(values, "cancelevent"),
                };

                // The parent process id is checked only here, so a bad value is reported only
                // after the other checks pass.
                string pid = GetValue(values, "parentpid");
                if (pid != null)
                    result.ParentProcessId = ParseProcessId("parentpid", pid);

                return result;
            }

            static string GetValue(Dictionary<string, string> values, string name)
            {
                string value;
                return values.TryGetValue(name, out value) ? value : null;
            }

            /// <summary>
            /// Accepts only a positive int: '0', '-5' and 'abc' all throw, and the message names
            /// the switch.
            /// </summary>
            static int ParseProcessId(string name, string value)
            {
                int pid;
                if (!int.TryParse(value, out pid) || pid <= 0)
                    throw new CommandLineException("/" + name + " needs a process id (a positive number), not '" + value + "'.");
                return pid;
            }

            /// <summary>
            /// The name arrives in lower case from TrySplitSwitch, so the comparison must ignore
            /// case to match enum names such as Build. The out value on no match is never used by
            /// the callers.
            /// </summary>
            static bool TryParseMode(string name, out BuildMode mode)
            {
                foreach (BuildMode m in Enum.GetValues(typeof(BuildMode)))
                    if (string.Equals(m.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        mode = m;
                        return true;
                    }

                mode = BuildMode.Build;
                return false;
            }

            /// <summary>
            /// Splits "/name:value" (or "-name:value") into a lower-case name and its value (null
            /// when there is no ':'). Returns false for arguments that are no switch.
            /// </summary>
            static bool TrySplitSwitch(string arg, out string name, out string value)
            {
                name = value = null;
                // Parse skips empty arguments before calling this, so arg[0] always exists.
                if (arg[0] != '/' && arg[0] != '-')
                    return false;

                // Every leading '/' and '-' is removed, so '--build' and '//build' both read as
                // 'build'.
                string body = arg.TrimStart('/', '-');
                int colon = body.IndexOf(':');
                string candidate = (colon < 0 ? body : body.Substring(0, colon)).ToLowerInvariant();

                BuildMode mode;
                // A known name always wins, even when a file of that name exists. Only unknown
                // names starting with '/' are tested as paths: '/home/u/p.vgdbproj' contains
                // another '/' and becomes the project, while '/foo' with no such file or folder is
                // reported as an unknown switch.
                bool known = candidate == "inline" || ValueSwitches.Contains(candidate) || FlagSwitches.Contains(candidate) || TryParseMode(candidate, out mode);
                if (!known && arg[0] == '/' && (File.Exists(arg) || Directory.Exists(arg) || arg.IndexOf('/', 1) >= 0))
                    return false;   // An absolute path of this system, not a switch.

                name = candidate;
                // Only the first ':' splits, so '/config:a:b' gives the value 'a:b'.
                value = colon < 0 ? null : body.Substring(colon + 1);
                return true;
            }
        }
    }
}
