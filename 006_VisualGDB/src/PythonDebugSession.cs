/*
 * Configures and starts a GDB session that debugs the Python interpreter running a script. By
 * default gdb runs the interpreter on the debug host. When Parameters.ProfilingMode is set, the
 * interpreter runs under gdbserver on the target, and gdb loads a local copy of the interpreter
 * and its symbols. The constructor does all the preparation: it builds the breakpoint module,
 * locates the wrapper script, copies the interpreter and its debug symbols into the toolchain
 * sysroot, and deploys the module and scripts. It stores its results in Settings,
 * stackAndStepUtilities and Symbols, which the later overrides read to build the gdbserver and gdb
 * command lines, set up the client and choose the start mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BSPEngine;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;
using VisualGDBProjectHelpers;

partial class PythonDebugSession : GdbSessionBase
{
    /// <summary>
    /// Every override reads these launch settings, so the constructor assigns them before anything
    /// else.
    /// </summary>
    GDBLaunchParametersPython Settings;
    /// <summary>
    /// Stays a default struct with null paths when preparation is skipped or step and breakpoint
    /// support is off. In that case ToCommandArgs adds nothing to the command lines.
    /// </summary>
    WrapperLaunchInfo stackAndStepUtilities;

    public PythonDebugSession(GDBLaunchParametersPython settings, DebugContext p, bool needsPrepare) : base(p)
    {
        Settings = settings;

        if(needsPrepare && Settings.StepAndBreakpointSupport)
            stackAndStepUtilities = PrepareStackAndStepUtilities(p);

        if(Parameters.ProfilingMode)
        {
            // When both the interpreter and its symbols are given for the GDB machine, they are
            // used as they are and nothing is downloaded. Otherwise they are resolved only when
            // needsPrepare is set.
            if (Settings.PythonExeOnGDBMachine != null && Settings.PythonSymbolsOnGDBMachine != null)
            {
                Symbols.PythonExecutableFile = Settings.PythonExeOnGDBMachine;
                Symbols.PythonExecutableSymbols = Settings.PythonSymbolsOnGDBMachine;
            }
            else if (needsPrepare)
            {
                if (String.IsNullOrEmpty(Settings.PythonExecutable))
                    throw new Exception("Python executable not specified in settings");
                string pythonExe = Settings.PythonExecutable;

                // A bare name such as python3 is resolved on the debug host with which. The result
                // must start with '/' or the next check throws.
                if (pythonExe[0] != '/')
                    pythonExe = p.DebugHost.ExecuteAndReturnConsoleOutput("which", pythonExe, null, null, -1, true);

                if (String.IsNullOrEmpty(pythonExe) || pythonExe[0] != '/')
                    throw new Exception("Cannot detect full path of the Python executable");

                DebugLog.DevLog($"Full path of Python executable: {pythonExe}");
                var toolchainDefinition = Parameters.GetToolchainDefinition();
                if (toolchainDefinition?.Location == null)
                    throw new Exception("Cannot detect the build toolchain. Python debugging will not be possible.");

                // The sysroot is looked up in three places in order: the BSP toolchain object's
                // relative sysroot, then Toolchain.xml in the toolchain directory (any load error
                // is swallowed), then SysrootSynchronizationWindow.
                string sysroot = null;
                if (!String.IsNullOrEmpty(toolchainDefinition?.BSPToolchainObject?.Toolchain?.RelativeSysrootPath))
                    sysroot = Path.Combine(toolchainDefinition.BSPToolchainObject.Directory, toolchainDefinition.BSPToolchainObject.Toolchain.RelativeSysrootPath);
                else
                {
                    try
                    {
                        var toolchain = XmlTools.LoadObject<Toolchain>(Path.Combine(toolchainDefinition.Location, "Toolchain.xml"));
                        if (toolchain != null && toolchain.RelativeSysrootPath != null)
                            sysroot = Path.Combine(toolchainDefinition.Location, toolchain.RelativeSysrootPath);
                    }
                    catch
                    {
                    }
                }

                if (sysroot == null)
                    sysroot = SysrootSynchronizationWindow.ExtractAndValidateSysrootDirectory(toolchainDefinition);

                var localFS = Parameters.LocalFS;

                if (String.IsNullOrEmpty(sysroot) || !localFS.DirectoryExists(sysroot))
                    throw new Exception("Invalid sysroot directory: " + sysroot);

                DebugLog.DevLog($"Toolchain sysroot: {sysroot}");

                // Plain concatenation works because pythonExe is absolute. For example, C:\sysroot
                // and /usr/bin/python3 give C:\sysroot/usr/bin/python3, mirroring the target
                // layout inside the sysroot.
                var localPythonPath = sysroot + pythonExe;
                if (!localFS.FileExists(localPythonPath))
                {
                    localFS.CreateDirectory(Path.GetDirectoryName(localPythonPath), null);
                    // A download is attempted only when the file system is local-only. Otherwise
                    // the session stops and the interpreter must be copied by hand.
                    if (localFS.IsLocalOnly)
                    {
                        if (!p.DebugHost.DownloadFileViaSymlinkOrCopy(pythonExe, localPythonPath, out var why, null))
                            throw new Exception($"Cannot download {pythonExe} to {localPythonPath}: {why}");
                    }
                    else
                        throw new Exception($"{localPythonPath} not found. Please download it from the target manually.");
                }

                Symbols.PythonExecutableFile = localPythonPath;
                // Symbols are located only for a local-only file system and only when the
                // interpreter's C library can be identified. Otherwise PythonExecutableSymbols
                // stays unset and ConfigureGdbClient loads no symbol file.
                if (localFS.IsLocalOnly)
                {
                    string info;
                    var toolchainInfo = ArchOperations.ExtractToolchainInfo(localPythonPath, out info);
                    if (toolchainInfo.ClibName != null)
                    {
                        string debugInfoFile = PythonSymbolLocator.GetDefaultDebugInfoLocation(p.DebugHost, pythonExe, toolchainInfo, info);
                        string localDebugInfoFile = sysroot + debugInfoFile;

                        // The user is prompted only when the symbols are in neither the sysroot
                        // nor on the host. The host is checked again after the prompt, so symbols
                        // installed in the meantime let the session continue.
                        if (!localFS.FileExists(localDebugInfoFile) && !p.DebugHost.FileExists(debugInfoFile))
                        {
                            var idea = UserPrompt.AskQuestion(
                                "Your system appears to be missing the Python symbols. Do you want to show instructions on installing them?");

                            if (idea)
                                Process.Start("http://docs.example/support/python-symbols");

                            if (!p.DebugHost.FileExists(debugInfoFile))
                                throw new Exception($"Python symbols for {toolchainInfo.ClibName} not found. Please try installing the python-dbg package manually.");
                        }

                        localFS.CreateDirectory(Path.GetDirectoryName(localDebugInfoFile), null);
                        // If the symbols exist only in the sysroot, the download is skipped and
                        // the existing local copy is used.
                        if (p.DebugHost.FileExists(debugInfoFile) && !p.DebugHost.DownloadFileViaSymlinkOrCopy(debugInfoFile, localDebugInfoFile, out var whyNot, null))
                            throw new Exception($"Cannot download {debugInfoFile} to {localDebugInfoFile}: {whyNot}");

                        DebugLog.DevLog($"Full path of Python symbol file: {localDebugInfoFile}");

                        Symbols.PythonExecutableSymbols = localDebugInfoFile;
                    }
                }
            }
        }

        if (Parameters.ProfilingMode && needsPrepare)
        {
            // ModulePath is null when the module was not built, so deployment is skipped.
            // Otherwise the module is sent from the debug host to $(TargetDir) on the GDB machine.
            if (stackAndStepUtilities.ModulePath != null)
            {
                var deployParams = new FileTransferAction
                {
                    SourceHost = p.DebugHost.RemoteHost,
                    DestinationHost = p.GDB.RemoteHost,
                    SourceFilePath = stackAndStepUtilities.ModulePath,
                    DestinationFilePath = "$(TargetDir)/" + Path.GetFileName(stackAndStepUtilities.ModulePath),
                };

                var profilingBridge = new FileTransferManager(p, null, false, null, false);
                profilingBridge.SubmitAction(deployParams);
            }

            // Only the top-level *.py files of the script directory are uploaded, flat into
            // $(DeployDir). Subdirectories are not copied.
            if (!String.IsNullOrEmpty(Settings.DeployedScriptDirectory))
            {
                DebugLog.DevLog($"Uploading Python scripts from {Settings.DeployedScriptDirectory}...");
                p.DebugHost.UploadFlatFiles(p.GDB.ExpandFileName("$(DeployDir)"),
                    Directory.GetFiles(p.GDB.ExpandFileName(Settings.DeployedScriptDirectory), "*.py").Select(
                        f => new FileTransferItem(Path.GetFileName(f), f)), null, null, null, null);
            }
        }
    }

    /// <summary>
    /// Holds the paths of the wrapper script and the compiled breakpoint module. These are the two
    /// extra arguments placed between the interpreter and the debugged program.
    /// </summary>
    struct WrapperLaunchInfo
    {
        public string ModulePath;
        public string ScriptPath;

        public override string ToString()
        {
            return ScriptPath + " ; " + ModulePath;
        }

        public string ToCommandArgs()
        {
            // If either path is missing, both are dropped together. The trailing space separates
            // the module path from the quoted program that follows it in both command lines.
            if (ScriptPath == null || ModulePath == null)
                return "";
            return $"\"{ScriptPath}\" \"{ModulePath}\" ";
        }
    }

    static WrapperLaunchInfo PrepareStackAndStepUtilities(DebugContext Parameters)
    {
        var utils = new WrapperLaunchInfo();

        // Builds PythonBreakpointModule.c as a shared library with debug info and no optimization.
        utils.ModulePath = SettingsReader.PrepareModule(Parameters, PythonBreakpointModuleKey, "PythonBreakpointModule.c", "-shared -ggdb -O0");

        var wrapperPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PythonDebugWrapper.py");
        // The host is DebugHost, or LocalFS when there is none. When that host is remote, the
        // wrapper goes to its temporary directory, and an existing copy there is reused without
        // uploading again.
        var wrapperInDeployDir = Parameters.DebugHost ?? Parameters.LocalFS;
        if (wrapperInDeployDir != null && !wrapperInDeployDir.IsLocalOnly)
        {
            var destPath = wrapperInDeployDir.RemoteTemporaryDirectory + "/com_example_" + Path.GetFileName(wrapperPath);
            if (!wrapperInDeployDir.FileExists(destPath) &&
                !wrapperInDeployDir.ReplaceRemoteFile(destPath, wrapperPath, null))
            {
                throw new Exception($"Failed to upload {wrapperPath} to {destPath}");
            }
            wrapperPath = destPath;
        }
        else if (wrapperPath.Contains(" "))
        {
            // On a local host, a wrapper path containing a space is replaced by a copy in the
            // project file's directory, overwriting any earlier copy.
            string destPath = Path.Combine(Path.GetDirectoryName(Parameters.ProjectPath), Path.GetFileName(wrapperPath));
            File.Copy(wrapperPath, destPath, true);
            wrapperPath = destPath;
        }

        utils.ScriptPath = wrapperPath;
        return utils;
    }

    public override CommandLineAction CreateProfilerCommand(LaunchOptions target)
    {
        // gdbserver starts the interpreter as a new process here, so attaching to a running one is
        // rejected up front.
        if(target.AlreadyRunningProcessID != null)
            throw new Exception("Please switch debug start settings to 'New instance' in order to profile it.");

        if (!Parameters.ProfilingMode)
            return null;

        string debuggedProgram = Parameters.GDB.ExpandFileName(Settings.DebuggedProgram);
        string scriptDir = Parameters.GDB.ExpandFileName(Settings.DeployedScriptDirectory)?.TrimEnd('/', '\\');

        // Programs under the script directory are redirected to their uploaded copies. With
        // scriptDir C:\proj\scripts, C:\proj\scripts\sub\main.py becomes $(DeployDir)/sub/main.py.
        // Case is ignored, and slashes are normalized in the program path only.
        if (debuggedProgram != null && scriptDir != null && 
            debuggedProgram.Replace('/', '\\').StartsWith(scriptDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                debuggedProgram = "$(DeployDir)/" + debuggedProgram.Substring(scriptDir.Length + 1).Replace('\\', '/');

        // The arguments take the form ":port interpreter [wrapper module] "program" args". The
        // working directory defaults to $(DeployDir), where the scripts were uploaded.
        return new CommandLineAction
        {
            Command = !String.IsNullOrEmpty(Settings.GDBServerOverride) ? Settings.GDBServerOverride : "gdbserver",
            Arguments = $":{Settings.GDBServerPort} {Settings.PythonExecutable} {stackAndStepUtilities.ToCommandArgs()}\"{debuggedProgram}\" {Settings.ProgramArguments}",
            WorkingDirectory = string.IsNullOrEmpty(Settings.WorkingDirectory) ? "$(DeployDir)" : Settings.WorkingDirectory,
            RemoteHost = target.RemoteHost,
            Environment = Settings.ProgramEnvironment == null ? null : ModifiedEnvirionment.FromSingleString(Settings.ProgramEnvironment)
        };
    }

    /// <summary>
    /// Maps .py files between the local script directory passed to the constructor and
    /// $(DeployDir). All other paths go to the base mapper.
    /// </summary>
    public class PythonPathMapper : PathMapperBase
    {
        string LocalRootPath;

        public PythonPathMapper(string scriptDir)
            : base(null)
        {
            LocalRootPath = scriptDir;
        }

        public override string MapLocalToRemotePath(string path, IRemoteFileAccessManager target, PathResolver varSource, PathMapperBase.PathMappingMode flags = PathMapperBase.PathMappingMode.DefaultFlags)
        {
            // Local to remote: the extension and prefix checks ignore case. With LocalRootPath
            // expanding to C:\proj\scripts, C:\proj\scripts\a\b.py becomes the expansion of
            // $(DeployDir)/a/b.py.
            if (path != null && path.EndsWith(".py", StringComparison.CurrentCultureIgnoreCase))
            {
                string remoteScriptDir = varSource.ExpandFileName(LocalRootPath).TrimEnd('/', '\\');
                if (path.Replace('/', '\\').StartsWith(remoteScriptDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                    return varSource.ExpandFileName("$(DeployDir)/" + path.Substring(remoteScriptDir.Length + 1).Replace('\\', '/'));
            }
            return base.MapLocalToRemotePath(path, target, varSource, flags);
        }

        public override string MapRemoteToLocalPath(string path, PathResolver lfs)
        {
            // Remote to local reverses this, but it matches the extension and prefix
            // case-sensitively and with forward slashes only. With DeployDir /deploy,
            // /deploy/a/b.py becomes the expanded root plus \a\b.py, with every slash turned into
            // a backslash.
            if (path != null && path.EndsWith(".py"))
            {
                string scriptDirectoryName = lfs.ExpandFileName("$(DeployDir)").TrimEnd('/', '\\');

                if (path.StartsWith(scriptDirectoryName + "/"))
                    return (lfs.ExpandFileName(LocalRootPath) + "/" + path.Substring(scriptDirectoryName.Length + 1)).Replace('/', '\\');
            }
            return base.MapRemoteToLocalPath(path, lfs);
        }
    };

    public override bool IsPythonDebuggingEnabled
    {
        get
        {
            // Python debugging counts as enabled only in ProfilingMode.
            return Parameters.ProfilingMode;
        }
    }

    public override void StartDebugSession(DebugContext context, GdbSession client, IRemoteFileAccessManager fileAccess, StartupState state)
    {
        // A core dump takes precedence, so nothing is started. In ProfilingMode gdbserver has
        // already launched the interpreter, so the session continues it. Otherwise gdb runs it.
        if (!String.IsNullOrEmpty(Settings.CoreDumpFile))
        {
            LetExeRun(client, SessionStartMode.NoAutoStart, 0);
        }
        else if (Parameters.ProfilingMode)
        {
            LetExeRun(client, SessionStartMode.UsingContinue, 0);
        }
        else
        {
            LetExeRun(client, SessionStartMode.UsingRun, 0);
        }
    }

    public override CommonGDBServerSettings GetGdbServerSettings()
    {
        // Outside ProfilingMode there is no gdbserver to configure. The server counts as started
        // once its output matches "Listening on port", and it is terminated when the session
        // exits.
        if (!Parameters.ProfilingMode)
            return null;
        else
            return new CommonGDBServerSettings
            {
                TerminateGDBServerOnExit = true,
                SuccessfullyStartedRegex = "Listening on port",
            };
    }

    public override void ConfigureGdbClient(DebugContext context, GdbSession client, GdbStartupContext startupContext, GDBStartup startup, StartupState state)
    {
        if (!Parameters.ProfilingMode)
            return;

        // The symbol file chosen by the constructor is loaded with backslashes turned into forward
        // slashes before PrepareDebugSession receives the gdbserver port.
        if (!String.IsNullOrEmpty(Symbols.PythonExecutableSymbols))
            client.ExecuteCommand("{0}", $"-file-symbol-file {Symbols.PythonExecutableSymbols.Replace('\\', '/')}");

        PrepareDebugSession(client, context, Settings.GDBServerPort, false);
    }

    public override CommandLineAction CreateDebugCommand(DebugContext context)
    {
        // In ProfilingMode gdb gets no working directory, since the program's own directory is set
        // on the gdbserver command. Otherwise it defaults to $(TargetDir).
        string workingDirectory = Parameters.ProfilingMode ? null : 
            (string.IsNullOrEmpty(Settings.WorkingDirectory) ? "$(TargetDir)" : Settings.WorkingDirectory);

        var startupParams = PrepareNewInstanceCommandLine(context, Settings, workingDirectory);

        // When this is true, the MI interpreter flags are left out of every argument string below.
        bool useTextArgument = StartupParametersHaveMsysMingw(startupParams);

        if (!Parameters.ProfilingMode)
        {
            // Without ProfilingMode, a core dump is opened against the interpreter. Otherwise
            // --args passes the interpreter, wrapper arguments, program and its arguments. In
            // ProfilingMode gdb only loads the local interpreter copy, or the configured path if
            // no copy was made.
            if (!String.IsNullOrEmpty(Settings.CoreDumpFile))
                startupParams.Arguments = $"{(useTextArgument ? "" : "--interpreter mi")} -c \"{Settings.CoreDumpFile}\" \"{Settings.PythonExecutable}\"";
            else
                startupParams.Arguments = $"{(useTextArgument ? "" : "--interpreter mi --args")} \"{Settings.PythonExecutable}\" {stackAndStepUtilities.ToCommandArgs()}\"{Settings.DebuggedProgram}\" {Settings.ProgramArguments}";
        }
        else
            startupParams.Arguments = $"{(useTextArgument ? "" : "--interpreter mi ")}\"{Symbols.PythonExecutableFile ?? Settings.PythonExecutable}\"";

        // The program environment is merged into gdb's own environment only outside ProfilingMode.
        // In that mode it is set on the gdbserver command instead.
        if (!Parameters.ProfilingMode && startupParams != null && Settings.ProgramEnvironment != null)
            startupParams.Environment = ModifiedEnvirionment.Merge(startupParams.Environment, ModifiedEnvirionment.FromSingleString(Settings.ProgramEnvironment), true);

        return startupParams;
    }
};
