/*
 * Drives a gdb session against a remote or cross target on top of the shared debug session base.
 * Before gdb starts, it sets the shared-library search path, sysroot, debug-file directory, symbol
 * filtering and index cache. When the environment is ready, it arranges a terminal for program
 * output and binds gdb's inferior tty to it. Deployment items come from the primary target plus
 * dependent artifacts, with debug symbols optionally stripped first. The same settings feed
 * environment setup for both debug launches and launches without gdb. It also collects
 * code-coverage directories, picks a profiler and builds gcov reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using System.IO;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The fields keep the constructor arguments for the overrides below. The watcher field is set in
/// OnBeforeGdbStart and stopped in Dispose.
/// </summary>
class RemoteGdbDebugSubsystem : DebugSubsystemBase
{
    GDBSessionLaunchOptions _LaunchParameters;
    RemoteDebugSubsystemSettings _Settings;
    TipSource.SharedLibraryWatcher _JsonSession;

    public RemoteGdbDebugSubsystem(ProjectContext4 session, RemoteDebugSubsystemSettings settings, GDBSessionLaunchOptions launchParameters) : base(session, settings, launchParameters)
    {
        _LaunchParameters = launchParameters;
        _Settings = settings;
    }

    /// <summary>
    /// Fills the environment of a tool launch. It creates the environment if absent, sets DISPLAY
    /// from the X11 mode and builds LD_LIBRARY_PATH. BuildLaunchCommand also calls it with
    /// DebugTool.GDBServer, so a launch without gdb gets the same variables.
    /// </summary>
    protected override void ConfigureEnvironment(DebugTool tool, CommandLineAction action)
    {
        if (action.Environment == null)
            action.Environment = new ModifiedEnvirionment();

        // Remote sets DISPLAY to :0 and Disabled sets it to an empty string; any other mode leaves
        // DISPLAY untouched.
        switch (_Settings.X11WindowMode)
        {
            case VisualGDBProjectHelpers.X11Mode.Remote:
                action.Environment.Set("DISPLAY", ":0");
                break;
            case VisualGDBProjectHelpers.X11Mode.Disabled:
                action.Environment.Set("DISPLAY", "");
                break;
        }

        List<string> ldLibraryPath = new List<string>();
        // The setting is macro-resolved and split on ';', so "/opt/a;/opt/b" gives two entries; an
        // empty piece from a trailing ';' is kept.
        if (!string.IsNullOrEmpty(_Settings.LdLibraryPath))
            ldLibraryPath.AddRange(CurrentSession.CommandTransformer.ResolveMacros(_Settings.LdLibraryPath).Split(';'));
        var prj = ((ProjectInfo2)CurrentSession).BuildInfo as IDELevelProjectInfoForDebugging;

        if (prj != null && prj.ExtraLibrariesForLDLibraryPath != null)
        {
            // Each extra library adds its directory, not its file path, and only once, so two
            // libraries in /usr/local/lib add a single /usr/local/lib entry.
            foreach (var lib in prj.ExtraLibrariesForLDLibraryPath)
            {
                var dir = PathHelper.GetUnixDirectoryName(CurrentSession.CommandTransformer.ResolveMacros(lib));
                if (ldLibraryPath.IndexOf(dir) == -1)
                    ldLibraryPath.Add(dir);
            }
        }

        // The variable is written only when some directory was collected and either the tool is
        // gdbserver or DebuggerProcess is null. Example: "/opt/a;/opt/b" plus
        // /usr/local/lib/libx.so gives /opt/a, /opt/b and /usr/local/lib, joined with ':' together
        // with a %LD_LIBRARY_PATH% entry.
        if (ldLibraryPath.Count > 0)
            if (tool == DebugTool.GDBServer || DebuggerProcess == null)
                action.Environment.Set("LD_LIBRARY_PATH", string.Join(":", ldLibraryPath.AppendSlow("%LD_LIBRARY_PATH%").ToArray()));
    }

    /// <summary>
    /// Returns the directory part of a path, using Unix rules when a primary host is valid and
    /// Windows rules otherwise. Null stays null.
    /// </summary>
    string _GetDirectoryPath(string filePath)
    {
        if (filePath == null)
            return null;
        if (((ProjectContext4)CurrentSession).HasValidPrimaryHost)
            return PathHelper.GetUnixDirectoryName(filePath);
        else
            return Path.GetDirectoryName(filePath);
    }

    /// <summary>
    /// Points gdb's solib-search-path at the directory of the target binary and of each dependent
    /// artifact built on the session's default remote host. Nothing happens without a valid
    /// secondary host.
    /// </summary>
    void _EnsureDebugSiblingDirectories()
    {
        if (!((ProjectContext4)CurrentSession).HasValidSecondaryHost)
            return;
        string binary = CurrentSession.CommandTransformer.ResolveMacros("$(TargetPath)");
        // The binary's directory goes first, empty results are dropped and duplicates are removed,
        // so a library built next to the executable adds no second entry.
        string[] additional = ((((ProjectInfo2)CurrentSession).BuildInfo as IDELevelProjectInfoForDebugging)?.DependentArtifacts).EnsureNotNull().Where(_IsLocalArtifact).Select(_GetArtifactLocation).PrependSlow(_GetDirectoryPath(binary)).Where(d => !string.IsNullOrEmpty(d)).Distinct().ToArray();
        if (additional.Length > 0)
        {
            // With a primary host the directories are joined by ':'. Otherwise they are joined by
            // ';' and backslashes become slashes, so C:\b\out and C:\b\lib become
            // C:/b/out;C:/b/lib.
            if (((ProjectContext4)CurrentSession).HasValidPrimaryHost)
                CurrentDriver.ExecuteCommand("-gdb-set solib-search-path {0}", string.Join(":", additional));
            else
                CurrentDriver.ExecuteCommand("-gdb-set solib-search-path {0}", string.Join(";", additional).Replace('\\', '/'));
        }
    }

    /// <summary>
    /// Chooses how a running target is interrupted. A SendBreakCommand is used when the debugger
    /// process settings ask for Ctrl+C, a GdbServerTargetStub when the driver's transport is ready,
    /// and a plain interrupt otherwise. Because of this order, the explicit setting wins over
    /// transport state.
    /// </summary>
    protected override AsyncStopHandler CreateBreakCommand()
    {
        if (DebuggerProcess?.settings?.SendCtrlCToGDBServer == true)
            return new SendBreakCommand(DebuggerProcess.tool);
        else if (CurrentDriver.IsTransportReady)
            return new GdbServerTargetStub();

        return new InterruptCommand(CurrentDriver);
    }

    /// <summary>
    /// Configures gdb in order: the library search path, then sysroot and debug-file-directory when
    /// a secondary host exists, then, behind the Admin feature flag, symbol filtering, the
    /// shared-library watcher and the index cache.
    /// </summary>
    protected override void OnBeforeGdbStart()
    {
        _EnsureDebugSiblingDirectories();

        if (((ProjectContext4)CurrentSession).HasValidSecondaryHost)
        {
            var sysroot = CurrentDriver.GetGdbSetting("sysroot");
            // gdb's "target:" value and an empty value both count as no sysroot, so the
            // toolchain's sysroot is tried instead.
            if (sysroot == "target:" || sysroot == "")
                sysroot = null;

            if (sysroot == null)
            {
                try
                {
                    // The toolchain's sysroot is combined with the toolchain location and sent
                    // with forward slashes. gdb is then queried again, so later steps use the
                    // value gdb actually holds. Any failure here is only logged and does not stop
                    // the launch.
                    string tc = CurrentSession.Toolchain2.ExtraToolchainFlags.SysrootPath;
                    if (tc != null)
                    {
                        string fullDir = Path.Combine(CurrentSession.Toolchain2.Location, tc).Replace('\\', '/');
                        CurrentDriver.ExecuteCliCommand("-gdb-set sysroot " + fullDir);
                        sysroot = CurrentDriver.GetGdbSetting("sysroot");
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogHandlers.Error(ex, "Failed to set gdb's sysroot");
                }
            }

            string dfd = CurrentDriver.GetGdbSetting("debug-file-directory");
            // debug-file-directory is moved under the sysroot unless it already starts with it,
            // ignoring case. Example: sysroot C:\tc\sysroot with /usr/lib/debug becomes
            // C:/tc/sysroot/usr/lib/debug.
            if (sysroot != null && dfd != null && !dfd.StartsWith(sysroot, StringComparison.CurrentCultureIgnoreCase))
                CurrentDriver.ExecuteCommand("-gdb-set debug-file-directory {0}/usr/lib/debug", sysroot.Replace('\\', '/'));
        }

        if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
        {
            // Missing shared-library settings mean that all symbols load. A filter is installed
            // only when loading all symbols is off, and the same flag is passed to the watcher
            // connection.
            bool loadSymbols = _Settings.SharedLibrarySymbols?.LoadAllSymbols ?? true;
            if (!loadSymbols)
                CurrentDriver.SolibFilter = new SharedLibrarySymbolFilter(_Settings.SharedLibrarySymbols);

            _JsonSession = HostHelpers.AppServices.ProjectRegistry?.JsonServerManager?.RemoteJsonServerManager?.Connect(((ProjectInfo2)CurrentSession).ProjectSettings2.SavedFileName, !loadSymbols);
            // Console timing and target-launch events are forwarded only when a watcher connection
            // was obtained.
            if (_JsonSession != null)
            {
                ((GdbSession)CurrentDriver).ConsoleTimingReported += _JsonSession.OnOutputProcessed;
                CurrentDriver.OnLaunchedTargetProcess += _JsonSession.OnLaunchedTargetProcess;
            }

            // The index directory comes from the settings or, when unset, the default symbol cache
            // for this host kind. It is macro-resolved and sent with forward slashes before the
            // cache is switched on.
            if (_Settings.IndexDebugSymbols)
            {
                string indexDir = CurrentSession.CommandTransformer.ResolveMacros(_Settings.SymbolIndexDirectory ?? RemoteDebugSession.GetSymbolCacheDirectory(((ProjectContext4)CurrentSession).HasValidSecondaryHost));
                CurrentDriver.ExecuteCommand("-gdb-set index-cache directory {0}", indexDir.Replace('\\', '/'));
                CurrentDriver.ExecuteCommand("-gdb-set index-cache on");
            }
        }
    }

    /// <summary>
    /// Returns a profiler only when a session exists and the Admin feature is on. Linux profiling
    /// options in the launch parameters select the callgrind profiler; otherwise configured dynamic
    /// analysis selects the memcheck profiler; otherwise it returns null.
    /// </summary>
    protected override Analyzer CreateCustomDebugHandler()
    {
        if (CurrentSession != null && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
        {
            if (_LaunchParameters?.ProfilingSettings?.Linux != null)
                return new CallgrindProfiler(CurrentSession, _LaunchParameters.ProfilingSettings);
            else if (_Settings.DynamicAnalysis != null)
                return new ValgrindMemcheckProfiler(CurrentSession, _Settings.DynamicAnalysis);
            else
                return null;
        }
        else
            return null;
    }

    /// <summary>
    /// Sets up where the debugged program's console goes and binds gdb's inferior tty to it. It
    /// does nothing when DebuggerProcess is set, and only prints a note when TTY creation is
    /// suppressed.
    /// </summary>
    protected override void OnGdbEnvironmentReady(TargetController controller, ModifiedEnvirionment env)
    {
        if (DebuggerProcess != null)
            return;
        if (_Settings.SuppressTTYCreation)
        {
            var console = new ConsoleSession("Console");
            console.WriteLine("Program console creation disabled via settings.\n");
            NotifyTextReceived(console, ConsoleManager.MessageSource.Info);
            return;
        }

        // The stream starts in the parent directory of the StackUsageDatabasePath path; the
        // custom-terminal branch replaces this with the terminal program's directory.
        var parms = new ProcessOutputStream() { WorkingDirectory = PathHelper.GetParentDirectory(CurrentSession.StackUsageDatabasePath) };

        controller = controller ?? this.LocalConnection;

        string tty;
        // A custom terminal is started through StartPseudoTerminal, which returns the tty path it
        // reports or null. The stream's Action records the resolved program and environment.
        if (!string.IsNullOrEmpty(_Settings.CustomTerminalProgram))
        {
            ((ProjectInfo2)CurrentSession).WriteLine("Launching custom terminal", OutputLineType.Info);
            ((ProjectInfo2)CurrentSession).WriteLine(_Settings.CustomTerminalProgram.ToString(), OutputLineType.Info);
            string tp = CurrentSession.CommandTransformer.ResolveMacros(_Settings.CustomTerminalProgram);
            tty = StartPseudoTerminal(controller, parms, tp, env);
            if (tty != null)
                parms.TextReceived("Program output is forwarded to " + _Settings.CustomTerminalProgram, ReceiveSource.Stderr2);

            parms.WorkingDirectory = PathHelper.GetParentDirectory(tp);
            parms.Action = new CommandLineAction() { Command = tp, Environment = env };
        }
        else
        {
            // Without a custom terminal, the backend creates the command and reports the tty
            // through the out parameter. If that fails on a non-local controller, tty is cleared
            // so gdb is not bound, and a message says output won't be forwarded.
            var pp = controller.Backend.CreateCommand(parms, out tty);
            if (pp != null)
                parms.Session = pp;
            else if (!controller.IsLocal)
            {
                tty = null;
                parms.TextReceived("Cannot create a temporary PTS tty. Program output won't be forwarded.", ReceiveSource.Stderr2);
            }
        }

        NotifyTextReceived(parms, ConsoleManager.MessageSource.Info);
        if (tty != null)
        {
            // A path that is empty, contains a space or does not start with /dev raises a warning;
            // "/dev/pts/3" passes, while "Welcome /dev/pts/3" does not. Accepting opens help and
            // cancels the launch. Declining continues with the path as given.
            if (string.IsNullOrEmpty(tty) || tty.Contains(" ") || !tty.StartsWith("/dev"))
            {
                string message = "Warning: suspicious Pseudo-TTY path detected: {0}. This can be caused by incorrectly configured SSHD server. Do you want to see instructions on fixing it?";
                if (MessageDialogs.AskWarning(message, tty))
                {
                    Process.Start("https://kb.example/?ProblemID=motd");
                    throw new OperationCanceledException();
                }
            }
            // Only a non-null tty is sent to gdb; when tty is null no inferior tty command is
            // issued.
            CurrentDriver.ExecuteCommand("-inferior-tty-set {0}", tty);
        }
    }

    /// <summary>
    /// Turns one artifact into a deployment item. It returns null for a null artifact, a Never
    /// condition, a static library while static-library deployment is off, or another deployment
    /// host while deploying to different targets is off; GetDeploymentItems drops these nulls.
    /// </summary>
    GdbDebugSession2.DeploymentItem CreateDeploymentItem(DependentArtifact dep, bool forceNoStrip)
    {
        if (dep == null)
            return null;

        if (dep.DeploymentCondition == RemoteDebugSubsystemSettings.DeploymentCondition.Never)
        {
            Logger.FileOperations.Debug("Deployment disabled for " + dep.BuildPath);
            return null;
        }

        FileTransferAction action = new FileTransferAction() { SourceHost = dep.BuildHost, SourceFilePath = dep.BuildPath, DestinationHost = dep.DeploymentHost, DestinationFilePath = dep.DeploymentPath };
        // Stripping needs the setting, an artifact marked as holding debug symbols, and no
        // forceNoStrip. Any failure is logged and the unstripped file is deployed.
        if (_Settings.StripDebugSymbolsDuringDeployment && dep.ContainsDebugSymbols && !forceNoStrip)
        {
            try
            {
                var manager = ((ProjectContext4)CurrentSession).DefaultHostContext;
                if (manager.PathExists(action.SourceFilePath))
                {
                    // The stripped copy sits beside the source, so out/app becomes
                    // out/app-stripped. If a stat fails, the defaults favour a rebuild: an
                    // unreadable stripped file counts as oldest and an unreadable source as
                    // newest.
                    string strippedFile = action.SourceFilePath + "-stripped";
                    // The stripped copy is rebuilt only when missing or not newer than the source,
                    // comparing modification times.
                    if (!manager.PathExists(strippedFile) || (FileSystemExtensions.RunOrDefault(manager.Provider.StatFile(strippedFile))?.ModifiedTime ?? DateTime.MinValue) <= (FileSystemExtensions.RunOrDefault(manager.Provider.StatFile(action.SourceFilePath))?.ModifiedTime ?? DateTime.MaxValue))
                    {
                        try
                        {
                            string objcopy = CurrentSession?.Toolchain2?.ComputedToolchain?.OBJCOPY;
                            if (objcopy == null)
                                throw new Exception("Failed to determine the toolchain's objcopy executable");

                            // The $(ToolchainDir) placeholder is replaced with the toolchain
                            // location. objcopy then runs on the default host with the toolchain
                            // environment, and its output is logged at debug level.
                            objcopy = objcopy.Replace("$(ToolchainDir)", CurrentSession.Toolchain2.Location);

                            if (!manager.Succeeds(objcopy, "--strip-debug \"" + action.SourceFilePath + "\" \"" + strippedFile + "\"", null, CurrentSession.Toolchain2.ComputedToolchain.Environment, (line, type) => Logger.DefaultLogHandlers.Debug(line), -1, CommandFlags.None))
                                throw new Exception("Failed to strip debug symbols. Objcopy failed.");
                        }
                        catch
                        {
                            // A failed strip deletes any partial copy, so a later run cannot take
                            // it as up to date. The exception is then rethrown to the outer
                            // handler.
                            FileHelper.DeleteFileIfExists(strippedFile);
                            throw;
                        }
                    }

                    // The source path switches to the stripped copy only after stripping succeeded
                    // or the copy was already current.
                    action.SourceFilePath = strippedFile;
                }
            }
            catch(Exception ex)
            {
                Logger.DefaultLogHandlers.Error(ex, "failed to strip debug symbols from " + action.SourceFilePath);
            }
        }

        if (!HostHelpers.AppServices.AppSettings.Common.Files.DeployStaticLibraries)
        {
            if (dep.BuildPath?.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                Logger.FileOperations.Debug("Skipping deployment of static library: " + dep.BuildPath);
                return null;
            }
        }

        if (!HostHelpers.AppServices.AppSettings.Common.Files.DeployToDifferentTargets && !dep.DeploymentHost.Equals(CurrentSession.AlternateRemoteHost))
        {
            Logger.FileOperations.Debug("Skipping deployment of " + dep.BuildPath + " due to mismatching deployment host");
            return null;
        }

        // Variables in the transfer action are expanded only after all the skip checks have
        // passed.
        action = CurrentSession.CommandTransformer.ExpandVariables(action);

        // The item name is computed lazily from the gdbserver command built for the artifact's
        // machine, and a missing condition becomes Auto.
        var f = new GdbDebugSession2.DeploymentItem(dep.ShortProjectName) { Action2 = action, NameProvider = () => Strategy.BuildServerCommand(new GdbDebugSession2.LaunchStrategy.LaunchContext(dep.MachineToRunGDBServer)).Command };
        f.Condition = dep.DeploymentCondition ?? RemoteDebugSubsystemSettings.DeploymentCondition.Auto;
        return f;
    }

    public bool IsCodeCoverageEnabled => _Settings.CodeCoverage?.Enabled == true;

    /// <summary>
    /// Gathers coverage directory sets from three sources in order: per-artifact coverage in the
    /// build info, the build subsystem's coverage for the main project unless it was already
    /// queried, and extra directories from the settings. Returns null when coverage is off or there
    /// is no session.
    /// </summary>
    public override CoverageDirectorySet[] GetCoverageDirectories()
    {
        var session = CurrentSession;
        if (!IsCodeCoverageEnabled || session == null)
            return null;

        var result = new List<CoverageDirectorySet>();
        var codeCoverageTools = (((ProjectInfo2)CurrentSession).BuildInfo as IDELevelProjectInfoForDebugging)?.CodeCoverage;
        foreach (var coverageInfo in codeCoverageTools.EnsureNotNull())
        {
            if (coverageInfo != null && coverageInfo.Directories.BuildTimeDirectoryOnBuildMachine != null)
            {
                _ConvertCoveragePaths(session, coverageInfo);
                // The build-time directory is checked again because _ConvertCoveragePaths rewrites
                // it.
                if (coverageInfo.Directories.BuildTimeDirectoryOnBuildMachine != null)
                    result.Add(coverageInfo.Directories);
            }
        }

        if ((((ProjectInfo2)CurrentSession).BuildInfo as IDELevelProjectInfoForDebugging)?.CodeCoverageForMainProjectQueried != true)
        {
            var bt = CurrentSession.GetBuildSubsystemAs<ICodeCoverageSource>(false);
            if (bt != null)
            {
                CodeCoverageInfo info = bt.GetCoverage(CurrentSession);
                _ConvertCoveragePaths(session, info);
                if (info != null)
                    result.Add(info.Directories);
            }
        }

        foreach (var extra in _Settings.CodeCoverage.ExtraCoverageFileDirectories.EnsureNotNull())
        {
            // Extra entries that lack a build-time or runtime directory are skipped.
            if (extra.BuildTimeDirectory == null || extra.RuntimeDirectory == null)
                continue;
            result.Add(new CoverageDirectorySet { BuildTimeDirectoryOnBuildMachine = CurrentSession.CommandTransformer.ResolveMacros(extra.BuildTimeDirectory), RunTimeDirectoryOnTarget = CurrentSession.CommandTransformer.ResolveMacros(extra.RuntimeDirectory), BaseDirectoryOnWindowsMachine = CurrentSession.CommandTransformer.ResolveMacros(extra.BaseDirectory) });
        }
        return result.ToArray();
    }

    /// <summary>
    /// Rewrites build-time coverage paths. With a primary host, local directories are mapped to
    /// remote paths and the base directory becomes the alternative note directory. Without one,
    /// remote build directories are mapped to local ones. Null info is ignored.
    /// </summary>
    void _ConvertCoveragePaths(ProjectContext4 session, CodeCoverageInfo info)
    {
        if (info == null)
            return;

        if (((ProjectContext4)CurrentSession).HasValidPrimaryHost)
        {
            if (info.BuildTimeDirectoryIsLocal)
            {
                info.Directories.AlternativeNoteFileDirectoryOnBuildMachine = session.PathMapper.MapLocalPath(info.Directories.BaseDirectoryOnWindowsMachine, CurrentSession.CommandTransformer);
                info.Directories.BuildTimeDirectoryOnBuildMachine = session.PathMapper.MapLocalPath(info.Directories.BuildTimeDirectoryOnBuildMachine, CurrentSession.CommandTransformer);
            }
        }
        else
        {
            if (!info.BuildTimeDirectoryIsLocal)
                info.Directories.BuildTimeDirectoryOnBuildMachine = session.PathMapper.MapRemotePath(info.Directories.BuildTimeDirectoryOnBuildMachine, null, CurrentSession.CommandTransformer, SourcePathMapper.SourceLookupMode.LocalOnly);
        }
    }

    /// <summary>
    /// Summarizes the items that would be deployed with stripping allowed; a null list yields an
    /// empty array.
    /// </summary>
    public GdbDebugSession2.DeployedItemSummary[] GetDeployedItems() => GetDeploymentItems(false).EnsureNotNull().Select(i => i.ToSummary()).ToArray();

    /// <summary>
    /// Returns null without a secondary host or when the deployment mode is Never. Otherwise it
    /// returns the primary target followed by the dependent artifacts.
    /// </summary>
    protected override List<GdbDebugSession2.DeploymentItem> GetDeploymentItems(bool forceNoStrip = false)
    {
        if (!((ProjectContext4)CurrentSession).HasValidSecondaryHost || _Settings.DeploymentMode == RemoteDebugSubsystemSettings.DeploymentCondition.Never)
            return null;

        var artifacts = new List<DependentArtifact>();

        var prj = ((ProjectInfo2)CurrentSession).BuildInfo as IDELevelProjectInfoForDebugging;
        // The primary target is added only when the build info does not already list it first. A
        // failure is rethrown with a hint to check the settings and rebuild.
        if (prj?.FirstDependentArtifactIsPrimaryTarget != true)
        {
            try
            {
                artifacts.Add(MakePrimaryTargetArtifact(CurrentSession, Strategy, _Settings.DeploymentMode));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + " while trying to deploy your executable. Please check your project settings and rebuild the project.", ex);
            }
        }
        artifacts.AddRange((prj?.DependentArtifacts).EnsureNotNull());

        // MakePrimaryTargetArtifact may return null. CreateDeploymentItem maps that to null and
        // WhereNotNull removes it, so a missing output path only drops the main binary.
        return artifacts.Select(a => CreateDeploymentItem(a, forceNoStrip)).WhereNotNull().ToList();
    }

    public override bool KeepConsoleAfterExit => _Settings.KeepConsoleAfterExit;

    protected override bool RequiresSudo => _Settings.RunGDBUnderSudo;

    /// <summary>
    /// Builds the main output artifact: built at StackUsageDatabasePath on the default remote host,
    /// deployed to TargetOutputPath on the alternate remote host. Logs a warning and returns null
    /// when either path is empty.
    /// </summary>
    static DependentArtifact MakePrimaryTargetArtifact(ProjectContext4 sessionImpl, GdbDebugSession2.LaunchStrategy strategy, RemoteDebugSubsystemSettings.DeploymentCondition condition)
    {
        string bp = sessionImpl.StackUsageDatabasePath;
        string dp = sessionImpl.TargetOutputPath;
        if (string.IsNullOrEmpty(bp))
        {
            ((ProjectInfo2)sessionImpl).WriteLine("Main project output undefined for " + Path.GetFileNameWithoutExtension(((ProjectInfo2)sessionImpl).ProjectSettings2.SavedFileName) + ". Skipping...", OutputLineType.Warning);
            return null;
        }
        if (string.IsNullOrEmpty(dp))
        {
            ((ProjectInfo2)sessionImpl).WriteLine("No deployment path specified for " + bp + ". Skipping...", OutputLineType.Warning);
            return null;
        }

        var dep = new DependentArtifact();
        dep.ContainsDebugSymbols = true;
        dep.BuildHost = sessionImpl.DefaultRemoteHost;
        dep.BuildPath = bp;
        dep.DeploymentHost = sessionImpl.AlternateRemoteHost;
        dep.DeploymentPath = dp;
        // The condition comes from the project's debug settings. It is null when those are of
        // another type, and CreateDeploymentItem treats null as Auto.
        dep.DeploymentCondition = (((ProjectInfo2)sessionImpl).ProjectConfiguration.Debug as RemoteDebugSubsystemSettings)?.DeploymentMode;
        dep.MachineToRunGDBServer = sessionImpl.EffectiveHostSettings;
        dep.ShortProjectName = sessionImpl.ProjectName;
        return dep;
    }

    /// <summary>
    /// Starts a terminal program and returns the tty path of the shell inside it, or null. A
    /// disowned launch is tried first. If that throws, a script uploaded to the temp directory
    /// writes `tty` output to a .tty file and sleeps to keep the terminal open, the program is
    /// started with "-e sh &lt;script&gt;", and the file is polled.
    /// </summary>
    public static string StartPseudoTerminal(TargetController controller, ProcessOutputStream parms, string programPath, ModifiedEnvirionment env)
    {
        try
        {
            return DisownTtyLauncher.LaunchDisowned(controller, parms, programPath, env);
        }
        catch
        {
        }

        string ttyFile = null;

        string tempFolder = controller.TempDirectory;
        // The script name carries the current process id, so process 1234 writes to a file ending
        // in -1234.tty.
        string ttyPipeName = "VisualGDBSession-" + Process.GetCurrentProcess().Id.ToString();
        if (!controller.UploadTextFile(tempFolder, ttyPipeName, string.Format("tty > {1}/{0}.tty && sleep 1024d", ttyPipeName, tempFolder)))
            return null;

        controller.IsDirectory(tempFolder + "/" + ttyPipeName + ".tty");

        ISession handle = controller.StartCapturedProcess(parms, programPath, "-e sh " + tempFolder + "/" + ttyPipeName, null, env, CommandFlags.None);
        if (handle == null)
            return null;

        var startTime = DateTime.Now;
        // Polls for at most 10 seconds. A terminal that has exited ends the wait with an X11 hint,
        // and a file with exactly one line is taken as the tty path.
        while ((DateTime.Now - startTime).TotalSeconds < 10)
        {
            List<string> rawResult = controller.ExecuteLines("cat", tempFolder + "/" + ttyPipeName + ".tty", null, null, -1, true);

            if (!parms.IsRunning)
            {
                parms.TextReceived("VisualKernel: cannot start " + programPath + ".\nEnsure that you have X11 installed and configured.", ReceiveSource.Stderr2);
                return null;
            }

            if (rawResult != null && rawResult.Count == 1)
            {
                ttyFile = rawResult[0];
                break;
            }
        }

        // On success the stream takes over the terminal session. Otherwise the session is disposed
        // so the terminal does not linger.
        if (ttyFile != null)
        {
            parms.Session = handle;
            return ttyFile;
        }
        else
        {
            handle.Dispose();
            return null;
        }
    }

    public override void RunLaunchCommand(GdbConsoleLog log)
    {
        this.BuildLaunchCommand().Run();
    }

    /// <summary>
    /// Builds the shell command that runs the program on the remote host: environment assignments,
    /// an optional cd into the working directory, then the program and its arguments. Throws when
    /// the host cannot be connected, and deploys first when the settings ask for it.
    /// </summary>
    public LaunchCommand BuildLaunchCommand()
    {
        EnsureConnections();
        var client = CurrentSession.GetRemoteHost(CurrentSession.EffectiveHostSettings, false);
        if (client == null)
            throw new Exception("Cannot connect to remote host");

        if (_Settings.DeployWhenLaunchedWithoutDebugging)
            DeployProjectFiles();

        VisualGDBProjectHelpers.GDBLaunchParametersNewInstanceBase info = GdbServerLaunchSettings;
        string wd = "";

        string binary;
        // For Python launches, the script path is mapped to its remote path when a secondary host
        // exists, and the command is the interpreter followed by that path.
        if (info is VisualGDBProjectHelpers.GDBLaunchParametersPython)
        {
            string program = (info as VisualGDBProjectHelpers.GDBLaunchParametersPython).DebuggedProgram;
            if (((ProjectContext4)CurrentSession).HasValidSecondaryHost && CurrentSession != null)
                program = CurrentSession.PathMapper.MapLocalPath(CurrentSession.CommandTransformer.ResolveMacros(program), CurrentSession.CommandTransformer);
            binary = CurrentSession.CommandTransformer.ResolveMacros((info as VisualGDBProjectHelpers.GDBLaunchParametersPython).PythonExecutable + " " + program);
        }
        else
            binary = CurrentSession.CommandTransformer.ResolveMacros(((ProjectContext4)CurrentSession).HasValidSecondaryHost ? CurrentSession.TargetOutputPath : CurrentSession.StackUsageDatabasePath);

        // Example: working directory /home/u/app and arguments -v give the prefix cd "/home/u/app"
        // && and the command <binary> -v.
        if (!string.IsNullOrEmpty(info?.WorkingDirectory))
            wd = string.Format("cd \"{0}\" && ", CurrentSession.CommandTransformer.ResolveMacros(info.WorkingDirectory));

        if (!string.IsNullOrEmpty(info?.ProgramArguments))
            binary = binary + " " + CurrentSession.CommandTransformer.ResolveMacros(info.ProgramArguments);

        HostWideSettingsStore.HostSettings bs = ((ProjectInfo2)CurrentSession).connectionFactory.HostDirectoryResolver.GetSettings(client.RemoteSettings.HostName);

        // The launch environment goes through ConfigureEnvironment as gdbserver, so DISPLAY and
        // LD_LIBRARY_PATH match a debug launch.
        CommandLineAction defaultAction = new CommandLineAction() { Command = "", Environment = ModifiedEnvirionment.FromSingleString(info?.ProgramEnvironment) };
        ConfigureEnvironment(DebugTool.GDBServer, defaultAction);
        StringBuilder quotedEnv = new StringBuilder();
        // Host-wide variables come first, then launch variables. Each becomes a shell assignment
        // suited to the remote host type and is placed before the cd prefix.
        foreach (var rec in CollectionUtilities.Concat(new IEnumerable<ModifiedEnvirionment.Record>[] { bs.Environment?.Records, defaultAction.Environment?.Records }))
        {
            string val = CurrentSession.CommandTransformer.ResolveMacros(rec.Value);
            RemoteSession? remoteSession = (client.Backend as IHostConnectionInfo)?.HostName?.Provider;
            quotedEnv.Append(RemoteFileSystem.GetModifiedEnvironmentExecCommand(remoteSession.GetValueOrDefault(), rec.VariableName, val));
        }

        wd = quotedEnv.ToString() + wd;
        return new LaunchCommand() { Command = binary, Prefix = wd, Session = client };
    }

    /// <summary>
    /// A ready-to-run remote launch: Prefix holds the environment and cd parts, and Command holds
    /// the program line. Run joins them and starts a terminal job over the controller's SSH
    /// connection with verbose output.
    /// </summary>
    public struct LaunchCommand
    {
        public string Prefix, Command;
        public TargetController Session;
        public void Run()
        {
            SshConnectionWorker worker = (Session.Backend as IHostConnectionInfo).HostName;
            SmarTTYLauncher.LaunchSmarTTYJob(worker, (Session.Backend as IHostConnectionInfo).SshSettings, Prefix + Command, DebugOutputFlags.IsVerbose);
        }
    }

    /// <summary>
    /// Releases the base session, then the remote connection, then stops the shared-library watcher
    /// if one was connected.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        RemoteConnection?.Dispose();
        _JsonSession?.Stop();
    }

    /// <summary>
    /// Builds a report only when coverage directories exist and a report directory is set. gcov
    /// comes from the override or from the toolchain next to gcc, and a missing gcov throws.
    /// autoRun calls StartBuild; otherwise Execute runs.
    /// </summary>
    public void GenerateCoverageReport(bool autoRun)
    {
        if (CoverageDirectories != null && _Settings.CodeCoverage.CoverageReportDirectory != null)
        {
            string executable;
            if (!string.IsNullOrEmpty(_Settings.CodeCoverage.GCovExecutableOverride))
                executable = CurrentSession.CommandTransformer.ResolveMacros(_Settings.CodeCoverage.GCovExecutableOverride);
            else
            {
                var localPath = CurrentSession.Toolchain2?.ComputedToolchain?.GetToolPathBasedOnGCCPath("gcov");
                if (localPath == null)
                    throw new Exception("Failed to locate gcov executable. Please try specifying it manually via Coverage Settings.");
                executable = localPath;
            }

            var dh = new CoverageReportBuilder(LocalConnection?.RemoteSettings, RemoteConnection?.RemoteSettings, CoverageDirectories, executable, CurrentSession.CommandTransformer.ResolveMacros(_Settings.CodeCoverage.CoverageReportDirectory), ((ProjectInfo2)CurrentSession).ProjectSettings2.SavedFileName);
            if (autoRun)
                dh.StartBuild();
            else
                dh.Execute();
        }
    }

    /// <summary>
    /// An artifact counts as local when it was built on the session's default remote host; only
    /// these feed solib-search-path.
    /// </summary>
    bool _IsLocalArtifact(DependentArtifact artifact) => artifact.IsSameBuildMachine(((ProjectContext4)CurrentSession).DefaultRemoteHost);
    string _GetArtifactLocation(DependentArtifact artifact) => _GetDirectoryPath(artifact.BuildPath);

    /// <summary>
    /// Decides per shared library whether gdb loads its symbols, keyed by file name. Entries
    /// without a name are skipped, and a repeated name keeps its last value.
    /// </summary>
    private class SharedLibrarySymbolFilter : SharedLibrarySymbolPolicy
    {
        bool _LoadSymbolsForUnknownLibraries;
        Dictionary<string, bool> _KnownLibraries = new Dictionary<string, bool>();

        public SharedLibrarySymbolFilter(SharedLibrarySymbolSettings settings)
        {
            foreach (var entry in settings.KnownLibraries.EnsureNotNull())
            {
                if (entry.Name != null)
                    _KnownLibraries[entry.Name] = entry.LoadSymbols;
            }
            _LoadSymbolsForUnknownLibraries = settings.LoadSymbolsForUnknownLibraries;
        }

        /// <summary>
        /// Looks up only the file name, case-sensitively. For example, /usr/lib/libfoo.so.1 matches
        /// an entry libfoo.so.1, and an unlisted library gets the unknown-library default.
        /// </summary>
        public bool ShouldLoadSymbols(string libraryPath)
        {
            bool result;
            if (!_KnownLibraries.TryGetValue(PathHelper.GetFileName(libraryPath) ?? "", out result))
                result = _LoadSymbolsForUnknownLibraries;
            return result;
        }
    }
}
