/*
 * Runs a debug session that opens connections to a default host and an optional alternate host,
 * deploys build outputs, starts a GDB server and then GDB, and wires GDB's stop handling and
 * startup commands. ApplySettings drives the whole path. It opens connections through
 * EnsureConnections, creates the handler and the LaunchStrategy, and deploys and synchronizes
 * files. It then clears coverage data, starts the server through LaunchGDBServer and starts GDB
 * through SetupGDBCommandLine. Derived classes customize the launch through virtual hooks for
 * deployment items, environment, break command, custom handler, sudo and coverage directories. The
 * connections and the custom handler are shared state that Dispose releases.
 */
using Dravidor;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;

internal partial class GdbDebugSession2 : GdbSessionControllerBase
{
    /// <summary>
    /// Connection to the session's default remote host, opened once by EnsureConnections. Dispose
    /// always disposes it.
    /// </summary>
    protected TargetController LocalConnection;
    /// <summary>
    /// Connection to the alternate remote host when that host's settings are valid; otherwise it is
    /// the same object as LocalConnection. It hosts the GDB server and the coverage cleanup
    /// commands.
    /// </summary>
    protected TargetController RemoteConnection;
    /// <summary>
    /// True only when RemoteConnection was opened separately. Dispose checks it so that a shared
    /// connection is disposed once, through LocalConnection.
    /// </summary>
    protected bool OwnsRemoteConnection;

    public TargetController Target { get { return LocalConnection; } }
    public TargetController RemoteTarget { get { return RemoteConnection; } }

    /// <summary>
    /// The base implementation supplies no adapter and returns null; a derived class can override
    /// it to return one.
    /// </summary>
    public virtual SourcePathMapper CreateLaunchAdapter(VariableManager variables) { return null; }

    // Events

    public event ChangeHandler SettingsChanged;

    /// <summary>
    /// ApplySettings calls this instead of OnGdbEnvironmentReady when a remote console command is
    /// configured, passing the expanded command to subscribers.
    /// </summary>
    protected void NotifySessionConfigured(DebuggerSession session)
    {
        SettingsChanged?.Invoke(session);
    }

    /// <summary>
    /// Debug settings given to the constructor. They supply the launch parameters, the additional
    /// GDB settings and the startup command lists used throughout the launch.
    /// </summary>
    private DirectDebugSubsystemSettingsBase m_ProjectDebugSettings;
    /// <summary>
    /// Dump file from the launch options, or null. It is passed to LaunchStrategy.Create.
    /// </summary>
    private string m_DebuggedDumpFile;
    /// <summary>
    /// Created in ApplySettings. Reset, LaunchGDBServer and SetupGDBCommandLine dereference it, so
    /// they need ApplySettings to have created it first.
    /// </summary>
    private LaunchStrategy m_Helper;
    /// <summary>
    /// Result of CreateCustomDebugHandler, which may be null. It is handed to the strategy, exposed
    /// through GetService and disposed in Dispose.
    /// </summary>
    private Analyzer m_RemoteConnectionStack;
    /// <summary>
    /// Set once the local connection is opened, so later calls to EnsureConnections return without
    /// opening connections again.
    /// </summary>
    private bool m_GDBHostPrepared;

    protected GdbDebugSession2(ProjectContext4 controller, DirectDebugSubsystemSettingsBase settings,
        GDBSessionLaunchOptions launchOptions)
        : base(controller)
    {
        m_ProjectDebugSettings = settings;
        // Remaps the server port only when the static OriginalGdbServerPort is positive and the
        // settings' port equals it. For example, with an original port of 2345 and an assigned
        // port of 2350, a settings port of 2345 becomes 2350, while 3000 stays unchanged. The
        // settings object itself is modified.
        if (OriginalGdbServerPort > 0 && settings != null && settings.LaunchGDBSettings is VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer && (settings.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer).GDBServerPort == OriginalGdbServerPort)
        {
            (settings.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer).GDBServerPort = AssignedGdbServerPort;
        }
        // A null launch options object leaves no dump file.
        m_DebuggedDumpFile = launchOptions == null ? null : launchOptions.DebuggedDumpFile;
    }

    /// <summary>
    /// Base disposal runs first. Then the remote connection is disposed (only if owned), then the
    /// local connection and the custom handler, and each field is set to null.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (RemoteConnection != null)
        {
            if (OwnsRemoteConnection)
                RemoteConnection.Dispose();
            RemoteConnection = null;
        }
        if (LocalConnection != null)
        {
            LocalConnection.Dispose();
            LocalConnection = null;
        }
        if (m_RemoteConnectionStack != null)
            m_RemoteConnectionStack.Dispose();
        m_RemoteConnectionStack = null;
    }

    /// <summary>
    /// Port pair shared by all sessions. With the original port at -1, the constructor's
    /// positive-port check fails, so no remapping happens.
    /// </summary>
    internal static int OriginalGdbServerPort = -1;
    internal static int AssignedGdbServerPort = -1;


    /// <summary>
    /// Blocks until the server process stops running, its output matches SuccessfullyStartedRegex,
    /// or StartTimeout milliseconds pass, and then optionally reads the port from the match. It
    /// returns at once for a null context or tool, null settings or a zero timeout.
    /// </summary>
    public static void WaitForServerStart(LaunchResult context)
    {
        if (context == null || context.tool == null)
            return;

        VisualGDBProjectHelpers.CommonGDBServerSettings settings = context.settings;

        using (LoggingRouter.DebugLog logger = Logger.Log3.CreateDebugLog())
        {
            if (settings == null || settings.StartTimeout == 0)
                return;
            logger?.Log($"Waiting for gdb server to start (up to {settings.StartTimeout} msec)...");
            DateTime start = DateTime.Now;
            // An invalid pattern is swallowed and rx stays null. The wait then ends only when the
            // process exits or the time limit is reached, and port detection is skipped.
            Regex rx = null;
            try
            {
                if (!string.IsNullOrEmpty(settings.SuccessfullyStartedRegex))
                    rx = new Regex(settings.SuccessfullyStartedRegex);
            }
            catch
            {
            }

            // The condition is re-evaluated against all output collected so far, so a match
            // printed before waiting began still ends the wait.
            using (ConditionWaitContext waitContext = new ConditionWaitContext
            {
                Text = "Waiting for gdbserver to initialize...",
                TimeLimit = settings.StartTimeout,
                IsCompleted = () => !context.tool.IsRunning || (rx?.IsMatch(context.tool.AllText) ?? false)
            })
            {
                HostHelpers.WaitForCondition(waitContext);
            }
            logger?.Log($"GDBServer started in {(DateTime.Now - start).TotalMilliseconds:f0} msec. IsRunning = {context.tool.IsRunning}, TriggerMatched = {rx?.IsMatch(context.tool.AllText)}");

            // A group index of 0 or less turns off port detection. When it is on, the matched
            // group is parsed as the port and stored in context.port. For example, with group 1 and
            // the output "Listening on port 2345", context.port becomes 2345.
            if (settings.PortGroupIndexInStartedRegex > 0 && rx != null)
            {
                // Matches the whole accumulated output, and only the first match is used.
                var m = rx.Match(context.tool.AllText);
                try
                {
                    if (m.Success)
                        context.port = Int32.Parse(m.Groups[settings.PortGroupIndexInStartedRegex].ToString());
                }
                catch (Exception ex)
                {
                    MessageDialogs.ShowException("Failed to detect GDBServer port from the GDBServer output: {0}. Please check your regex.", ex, MessageBoxButtons.OK);
                }
            }
        }
    }

    /// <summary>
    /// Applies the strategy's session configuration again with the current session, driver, local
    /// connection and handler. It requires that ApplySettings has already set m_Helper.
    /// </summary>
    public virtual void Reset()
    {
        m_Helper.ConfigureSession(CurrentSession, CurrentDriver, LocalConnection, m_RemoteConnectionStack);
    }

    /// <summary>
    /// The default returns null, which DeployProjectFiles treats as nothing to deploy.
    /// </summary>
    protected virtual List<DeploymentItem> GetDeploymentItems(bool forConfiguration = false) { return null; }

    /// <summary>
    /// Called for both the server and the GDB command lines after variable expansion and before
    /// OnDebugToolLaunching. The default leaves them unchanged.
    /// </summary>
    protected virtual void ConfigureEnvironment(DebugTool tool, CommandLineAction commandLine) { }

    /// <summary>
    /// The default null keeps the driver's existing stop handler when neither an explicit break
    /// mode nor async execution mode applies.
    /// </summary>
    protected virtual AsyncStopHandler CreateBreakCommand() { return null; }

    /// <summary>
    /// Runs after GDB has been started and attached, before the stop handler and the startup
    /// commands are applied.
    /// </summary>
    protected virtual void OnBeforeGdbStart() { }

    /// <summary>
    /// Runs only when no remote console command is configured. It receives the host chosen for GDB
    /// (null for local) and the expanded environment.
    /// </summary>
    protected virtual void OnGdbEnvironmentReady(TargetController host, ModifiedEnvirionment environment) { }

    protected LaunchStrategy Strategy { get { return m_Helper; } }

    /// <summary>
    /// Returns the custom handler cast to the requested type, or null when there is no handler or
    /// it does not implement that type.
    /// </summary>
    public _Ty GetService<_Ty>() where _Ty : class { return m_RemoteConnectionStack as _Ty; }

    protected virtual Analyzer CreateCustomDebugHandler() { return null; }

    /// <summary>
    /// Null means no coverage directories. ApplySettings passes the result through EnsureNotNull
    /// before iterating it.
    /// </summary>
    public virtual CoverageDirectorySet[] GetCoverageDirectories() { return null; }

    /// <summary>
    /// Runs the launch steps in a fixed order: connections, handler, strategy, deployment, coverage
    /// cleanup, attach-PID resolution, server launch, GDB launch, hooks, stop handler and commands.
    /// The server starts before GDB because its startup can set the GDBServerPort variable, and the
    /// GDB command is expanded only afterwards.
    /// </summary>
    public virtual void ApplySettings(DebugCustomizationSettings customization, bool forProc7Diag)
    {
        EnsureConnections();
        m_RemoteConnectionStack = CreateCustomDebugHandler();
        m_Helper = LaunchStrategy.Create(m_ProjectDebugSettings.LaunchGDBSettings, CurrentSession, true, m_DebuggedDumpFile);
        DeployProjectFiles();
        CoverageDirectories = GetCoverageDirectories();

        // For each coverage directory, runs a find/grep/xargs pipeline that removes files ending
        // in .gcda. It uses the run-time directory on the target, or the build-time directory when
        // that is null, and runs on RemoteConnection or, if that is null, on LocalConnection.
        foreach (var c in CoverageDirectories.EnsureNotNull())
            (RemoteConnection ?? LocalConnection).Succeeds("find", ". | grep \\.gcda$ | xargs rm", c.RunTimeDirectoryOnTarget ?? c.BuildTimeDirectoryOnBuildMachine, null, null, -1, CommandFlags.None);

        m_Helper.ResolveAttachPid(m_ProjectDebugSettings.LaunchGDBSettings, CurrentSession, LocalConnection, RemoteConnection);

        LaunchGDBServer();

        ModifiedEnvirionment execTargetEnvironment; TargetController execHost;
        SetupGDBCommandLine(out execTargetEnvironment, out execHost);

        OnBeforeGdbStart();

        // A remote console command with a non-empty command string is expanded and sent to
        // SettingsChanged subscribers. Otherwise the environment hook receives GDB's host and
        // environment.
        if (!string.IsNullOrEmpty(customization?.RemoteConsoleCommand?.Command))
            NotifySessionConfigured(CurrentSession.CommandTransformer.ExpandVariables(customization.RemoteConsoleCommand, true));
        else
            OnGdbEnvironmentReady(execHost, execTargetEnvironment);
        {
            AsyncStopHandler stopHandler;
            // Stop handler precedence: a non-default break mode wins, then async execution mode
            // uses an interrupt command, then the overridable CreateBreakCommand. A null result
            // keeps the driver's current handler.
            if (customization != null && customization.BreakMode != VisualGDBProjectHelpers.InferiorBreakMode.Default)
                stopHandler = CreateStopHandler(customization.BreakMode, customization.CustomBreakCommand);
            else if (m_ProjectDebugSettings.AdditionalGDBSettings.EnableAsyncExecutionMode)
                stopHandler = new InterruptCommand(CurrentDriver);
            else
                stopHandler = CreateBreakCommand();
            if (stopHandler != null)
                CurrentDriver.ReplaceStopHandler(stopHandler);

            // User pre-startup commands run before the strategy's own startup commands, and user
            // startup commands run after them, each with macros resolved. Finalization commands
            // are only stored on the driver, which must be a MiSession for that cast.
            if (m_ProjectDebugSettings.AdditionalStartupCommands.GDBPreStartupCommands != null)
                foreach (string c in m_ProjectDebugSettings.AdditionalStartupCommands.GDBPreStartupCommands)
                    CurrentDriver.ExecuteUserCommand(CurrentSession.CommandTransformer.ResolveMacros(c));
            m_Helper.ApplyStartupCommands(CurrentSession, CurrentDriver, DebuggerProcess, m_ProjectDebugSettings.AdditionalStartupCommands, m_RemoteConnectionStack);
            if (m_ProjectDebugSettings.AdditionalStartupCommands.GDBStartupCommands != null)
                foreach (string c in m_ProjectDebugSettings.AdditionalStartupCommands.GDBStartupCommands)
                    CurrentDriver.ExecuteUserCommand(CurrentSession.CommandTransformer.ResolveMacros(c));
            ((MiSession)CurrentDriver).StartupCommands = m_ProjectDebugSettings.AdditionalStartupCommands.GDBFinalizationCommands;
        }
    }

    /// <summary>
    /// Resolves macros in the embedded thread plugin setting each time the property is read.
    /// </summary>
    public string ThreadPluginCommand { get { return CurrentSession.CommandTransformer.ResolveMacros(m_ProjectDebugSettings.EmbeddedThreadPlugin); } }

    /// <summary>
    /// Set by ApplySettings from GetCoverageDirectories and may be null.
    /// </summary>
    protected CoverageDirectorySet[] CoverageDirectories { get; private set; }

    // Supporting methods
    protected void EnsureConnections()
    {
        // The flag is set right after the local connection opens, so if opening the alternate host
        // throws, later calls will not open connections again.
        if (m_GDBHostPrepared)
            return;
        LocalConnection = ((ProjectInfo2)CurrentSession).connectionFactory.OpenTarget(CurrentSession.CommandTransformer.ExpandVariables(((ProjectContext4)CurrentSession).DefaultRemoteHost), AccessFlags8.None, null);
        m_GDBHostPrepared = true;
        // A valid alternate host gets its own owned connection; otherwise the remote connection
        // shares the local one and is not owned.
        if (RemoteHostSettings.IsValid(CurrentSession.AlternateRemoteHost))
        {
            RemoteConnection = ((ProjectInfo2)CurrentSession).connectionFactory.OpenTarget(CurrentSession.CommandTransformer.ExpandVariables(CurrentSession.AlternateRemoteHost), AccessFlags8.None, null);

            OwnsRemoteConnection = true;
        }
        else
        {
            RemoteConnection = LocalConnection;
            OwnsRemoteConnection = false;
        }
    }

    /// <summary>
    /// The default is false. When an override returns true, UseSUDO is added to both the remote
    /// server console and the remote GDB session.
    /// </summary>
    protected virtual bool RequiresSudo { get { return false; } }

    /// <summary>
    /// Builds the server command from the strategy and returns early when it is null. The expanded
    /// command runs in a local console through the agent executable when the host is local or
    /// absent, and otherwise in a terminal-emulated console on the remote host. The resulting
    /// process is then registered, awaited and checked for an early exit.
    /// </summary>
    private void LaunchGDBServer()
    {
        TargetController host = RemoteConnection;
        if (host == null)
            host = LocalConnection;
        CommandLineAction gdbServerCommand = m_Helper.BuildServerCommand(new LaunchStrategy.LaunchContext((ProjectContext4)CurrentSession, m_RemoteConnectionStack)
        {
            Connection = RemoteConnection
        });
        if (gdbServerCommand == null)
            return;
        ((ProjectInfo2)CurrentSession).WriteLine("Launching gdbserver", OutputLineType.Info);
        ((ProjectInfo2)CurrentSession).WriteLine(gdbServerCommand.ToString(), OutputLineType.Info);
        // Expansion happens before ConfigureEnvironment and OnDebugToolLaunching so both see the
        // final command line.
        CommandLineAction gdbserverFixed = CurrentSession.CommandTransformer.ExpandVariables(gdbServerCommand, true);
        ConfigureEnvironment(DebugTool.GDBServer, gdbserverFixed);
        if (CurrentSession != null)
            CurrentSession.OnDebugToolLaunching(DebugTool.GDBServer, gdbserverFixed);

        ITerminalSession gdbServerProcess;
        if (host == null || host.IsLocal)
        {
            string launcher = ProjectInfo2.FindAgentExecutable(true);
            string consoleTitle = "GDBServer console";
            // The console title becomes the command's file name. If parsing the path throws, the
            // default title is kept.
            try
            {
                consoleTitle = Path.GetFileNameWithoutExtension(gdbserverFixed.Command);
            }
            catch
            {
            }
            bool canUseCommandLine;
            gdbServerProcess = new ProcessExitTracker(gdbserverFixed, consoleTitle, launcher, m_ProjectDebugSettings.GenerateCtrlBreakInsteadOfCtrlC, out canUseCommandLine, true, false)
            {
                l_2 = true
            };
        }
        else
        {
            ((ProjectInfo2)CurrentSession).WriteLine("Launching custom program console", OutputLineType.Info);
            CommandFlags termEmuFlags = CommandFlags.EnableTerminalEmulation;
            if (RequiresSudo)
                termEmuFlags |= CommandFlags.UseSUDO;
            // The command is quoted so a path with spaces is checked as one command. Only an
            // explicit false leads to the prompt; null (unknown) proceeds.
            bool? commandAvailable = host.IsCommandAvailable("\"" + gdbserverFixed.Command + "\"");
            if (commandAvailable == false)
            {
                string helpText;
                // Installation advice is given only when the command is the plain name gdbserver;
                // any other command gets a prompt to check the debug settings.
                if (gdbserverFixed.Command == "gdbserver")
                    helpText = "Please install it using the package manager or create another project so that VisualKernel can install it automatically";
                else
                    helpText = "Please double-check your debugging settings.";
                // Answering yes cancels with OperationCanceledException; answering no still opens
                // the console.
                if (HostHelpers.InvokeWithResult<bool>(() => MessageDialogs.AskWarning("GDBServer executable ('{0}') is missing on {1}. {2}. Do you want to cancel debugging?",
                    new object[] { gdbserverFixed.Command, host.RemoteSettings.HostName, helpText })))
                    throw new OperationCanceledException();
            }

            gdbServerProcess = host.OpenConsole(gdbserverFixed, termEmuFlags);
        }
        // Without a process, nothing is registered or awaited.
        if (gdbServerProcess == null)
            return;
        // Falls back to a newly constructed settings object so WaitForServerStart receives
        // non-null settings.
        VisualGDBProjectHelpers.CommonGDBServerSettings settings = m_Helper.GetServerSettings();
        if (settings == null)
            settings = new VisualGDBProjectHelpers.CommonGDBServerSettings();
        SetGdbServer(new LaunchResult(host?.RemoteSettings)
        {
            tool = gdbServerProcess,
            settings = settings
        }, ConsoleManager.MessageSource.GdbStub);
        CurrentSession.Consoles.RegisterConsole(ConsoleManager.ConsoleType.GdbServer, ConsoleManager.MessageSource.GdbStub, DebuggerProcess.tool, DebuggerProcess.classifier);
        WaitForServerStart(DebuggerProcess);
        // A nonzero parsed port is published as the GDBServerPort variable. For example, a matched
        // port of 2345 sets it to "2345" before the GDB command is expanded.
        if (DebuggerProcess.port != 0)
            CurrentSession.CommandTransformer.SetValue("GDBServerPort", DebuggerProcess.port.ToString());

        // If the server has already exited and its output reports a bind failure, the user either
        // picks a new port or kills running servers. Every branch of that dialog ends in
        // OperationCanceledException, so debugging must be started again.
        if (!DebuggerProcess.tool.IsRunning)
        {
            if (DebuggerProcess.tool.AllText.Contains("Can't bind address"))
            {
                // currentPort is null when the launch settings are not of the parameter type that
                // carries a server port.
                Nullable<int> currentPort = m_ProjectDebugSettings.LaunchGDBSettings is VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer ? (Nullable<int>)(m_ProjectDebugSettings.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer).GDBServerPort : new Nullable<int>();
                using (GdbListenErrorForm form = new GdbListenErrorForm(currentPort))
                {
                    if (form.ShowDialog() != DialogResult.OK)
                        throw new OperationCanceledException();
                    Nullable<int> newPort = form.ChosenPort;
                    // A chosen port is written to the settings and saved. With no chosen port,
                    // killall -v is run and the output lines mentioning the command are counted;
                    // for example, two such lines report 2 terminated instances.
                    if (newPort.HasValue)
                    {
                        (m_ProjectDebugSettings.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersWithMainEXEAndOptionalGDBServer).GDBServerPort = newPort.Value;
                        ((ProjectInfo2)CurrentSession).ProjectSettings2.SaveOrThrow();
                        MessageDialogs.ShowInfo("Port changed. Please start debugging again.", new object[0]);
                    }
                    else
                    {
                        List<string> killall = host.ExecuteLines("killall", "-v " + gdbserverFixed.Command, null, null, -1, true);
                        int killed = CollectionUtilities.CountWhere<string>(killall, l => l.Contains(gdbserverFixed.Command));
                        if (killed == 0)
                            MessageDialogs.ShowError("Could not kill any instances of " + gdbserverFixed.Command + ". Please try restarting your target.", new object[0]);
                        else
                            MessageDialogs.ShowInfo("Terminated {0} instances of {1}. Please start debugging again.", new object[] { killed, gdbserverFixed.Command });
                    }

                    throw new OperationCanceledException();
                }
            }
            // For other exits, the dialog shows the exit code and offers the output. Yes aborts;
            // No, or a result that is not a DialogResult, continues with the exited server.
            if (HostHelpers.InvokeWithResult<bool>(() =>
            {
                AdvancedMessageBox exitBox = new AdvancedMessageBox(string.Format("Warning: The gdbserver has exited with code {0}. Do you want to abort debugging?", DebuggerProcess.tool.ExitCode), "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Warning, null, new AdvancedMessageBox.ButtonDescription[] { System.Windows.Forms.DialogResult.Yes, System.Windows.Forms.DialogResult.No });
                exitBox.SetDetailProvider("View gdbserver output", () => DebuggerProcess.tool.AllText);
                HostHelpers.ShowWindowDialog(exitBox);
                object pressed = exitBox.PressedButtonResult;
                if (pressed is DialogResult)
                    return (DialogResult)pressed == DialogResult.Yes;
                return false;
            }))
            {
                throw new OperationCanceledException();
            }
        }
    }

    /// <summary>
    /// Creates the GDB driver, builds and expands the GDB command, and chooses the host GDB runs
    /// on. It then attaches the driver to either a local process or a remote terminal session, and
    /// returns the expanded environment and the chosen host for OnGdbEnvironmentReady.
    /// </summary>
    private void SetupGDBCommandLine(out ModifiedEnvirionment environment, out TargetController gdbHost)
    {
        ((ProjectInfo2)CurrentSession).WriteLine("Launching gdb", OutputLineType.Info);
        // The AppleGdbSession session type is used only when Apple extensions are enabled and the local
        // connection is not on this machine. All other cases use the standard DebuggerSession.
        if (LocalConnection != null && !LocalConnection.IsLocal && m_ProjectDebugSettings.AdditionalGDBSettings.UseAppleExtensions)
            CurrentDriver = new AppleGdbSession(m_ProjectDebugSettings.AdditionalGDBSettings);
        else
            CurrentDriver = new DebuggerSession(m_ProjectDebugSettings.AdditionalGDBSettings, RegularExpressionCollection.BuildGDBSessionProfile());

        // Subscribers see the new driver before the GDB command is built.
        SettingsChanged?.Invoke(CurrentDriver);
        CommandLineAction gdbCommand = m_Helper.BuildGdbCommand(CurrentSession);

        CommandLineAction gdbFixed = CurrentSession.CommandTransformer.ExpandVariables(gdbCommand, true);

        ConfigureEnvironment(DebugTool.GDB, gdbFixed);
        // The toolchain adjusts the command after ConfigureEnvironment and before
        // OnDebugToolLaunching and logging.
        CurrentSession.Toolchain2?.AdjustCommandLineAction(gdbFixed, null);
        if (CurrentSession != null)
            CurrentSession.OnDebugToolLaunching(DebugTool.GDB, gdbFixed);
        CurrentDriver.LogInfo(gdbFixed.CommandLine);
        // An invalid remote host means GDB runs locally (null host). A host equal to the default
        // remote host reuses LocalConnection; any other host is fetched from the session.
        if (!RemoteHostSettings.IsValid(gdbFixed.RemoteHost))
            gdbHost = null;
        else if (gdbFixed.RemoteHost.Equals(((ProjectContext4)CurrentSession).DefaultRemoteHost))
            gdbHost = LocalConnection;
        else
            gdbHost = CurrentSession.GetRemoteHost(gdbFixed.RemoteHost, false);

        if (gdbHost == null || gdbHost.IsLocal)
        {
            // The local GDB process is started before the driver attaches to it as its transport.
            AsyncCommandRunner proc = new AsyncCommandRunner(gdbFixed, (ControllerBase)CurrentDriver, ProjectInfo2.FindAgentExecutable(false), m_ProjectDebugSettings.GenerateCtrlBreakInsteadOfCtrlC, (ConsoleInterrupts.IInterruptTarget)CurrentSession, false);
            proc.Start();
            CurrentDriver.AttachTransport(proc, false);
        }
        else
        {
            ((ProjectInfo2)CurrentSession).WriteLine(gdbCommand.ToString(), OutputLineType.Info);

            // Remote GDB runs with terminal emulation and character echoing disabled, and sudo is
            // added when RequiresSudo is true.
            var flags = CommandFlags.EnableTerminalEmulation | CommandFlags.DisableCharacterEchoing;
            if (RequiresSudo)
                flags |= CommandFlags.UseSUDO;

            IConnection connection = gdbHost.StartSession(CurrentDriver, gdbFixed, flags);
            CurrentDriver.AttachTransport(connection, true);
        }

        environment = gdbFixed.Environment;
    }

    /// <summary>
    /// Null when there are no settings or the launch settings are not a new-instance parameter
    /// type.
    /// </summary>
    protected VisualGDBProjectHelpers.GDBLaunchParametersNewInstanceBase GdbServerLaunchSettings { get { return m_ProjectDebugSettings?.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersNewInstanceBase; } }

    /// <summary>
    /// Always returns null here.
    /// </summary>
    public IEnumerable<IHighLevelLanguageEngine> GetLanguageEngines()
    {
        return null;
    }

    /// <summary>
    /// Deploys the items from GetDeploymentItems under ExecuteSafe with a progress caption, a
    /// silent timeout and the destination file names. Any failure is wrapped in
    /// DeployedItemsException together with per-item summaries, and directory synchronization runs
    /// afterwards.
    /// </summary>
    protected void DeployProjectFiles()
    {
        List<DeploymentItem> items = GetDeploymentItems(false);
        if (!items.IsNullOrEmpty())
        {
            try
            {
                HostHelpers.AppServices.ExecuteSafe<object>(callback => DeployItems(callback, items),
                    "Deploying project output...",
                    HostHelpers.AppServices.AppSettings.Common.GUI.SilentDeploymentTimeoutMsec,
                    CollectionUtilities.ToArray<string>(CollectionUtilities.Select<DeploymentItem, string>(items, i => PathHelper.GetFileName(i.Action2.DestinationFilePath))));
            }
            catch (Exception ex)
            {
                throw new DeployedItemsException(ex,
                    items.ArraySelect(x => x.ToSummary()));
            }
        }

        // Combines the debug-triggered synchronized directories with referenced-project
        // directories whose transfer targets the default remote host, treating null results as
        // empty. Duplicates are removed with the type's comparer before a single sync call.
        SynchronizedDirectory[] dirSRC = CurrentSession.GetSynchronizedDirectories(DirectorySyncTriggers.Debug) ?? new SynchronizedDirectory[0];
        IDELevelProjectInfoForDebugging projectInfo = ((ProjectInfo2)CurrentSession).BuildInfo as IDELevelProjectInfoForDebugging;
        SynchronizedDirectory[] sat = dirSRC.Concat(projectInfo?.SynchronizedDirectoriesFromReferences?.Where(s => s.TransferAction?.RemoteHost?.Equals(((ProjectContext4)CurrentSession).DefaultRemoteHost) == true)
            ?? new List<SynchronizedDirectory>()).ToArray();
        if (sat.Length != 0)
        {
            sat = sat.Distinct(new SynchronizedDirectory.Comparer()).ToArray();
            ((ProjectContext4)CurrentSession).DefaultHostContext.SyncDirectories(sat.ArraySelect(s => s.TransferAction.ToQuickSyncRequest(null)), null, "Synchronizing folders...",
                ((ProjectInfo2)CurrentSession).SyncCache, false);
        }
    }

    /// <summary>
    /// Deploys each item in turn. For each item it resolves the source and destination hosts, skips
    /// the transfer under the Auto condition when the target is already up to date, and otherwise
    /// transfers the file, copies the timestamp and optionally verifies the size. It then makes the
    /// deployed file executable.
    /// </summary>
    private object DeployItems(IBuildTask callback, List<DeploymentItem> items)
    {
        LoggingRouter.DebugLog logger = Logger.Default.CreateDebugLog();
        logger?.Log($"Deploying {items?.Count ?? 0} items...");

        foreach (DeploymentItem item in items)
        {
            // Items without a transfer action are skipped.
            if (item?.Action2 == null)
            {
                logger?.Log("Missing deployment action from " + item.ProjectName + ". Skipping...");
                continue;
            }
            logger?.Log("Deploying output of " + item.ProjectName + "...");

            TargetController targetHost = CurrentSession.GetRemoteHost(item.Action2.DestinationHost, true);
            TargetController sourceHost = CurrentSession.GetRemoteHost(item.Action2.SourceHost, true);

            // Both hosts must resolve; a missing one throws before any transfer for this item.
            if (targetHost == null)
                throw new Exception("Failed to create target for " + item.Action2.DestinationHost);

            if (sourceHost == null)
                throw new Exception("Failed to create target for " + item.Action2.SourceHost);

            string str = string.Format("Checking if {0} needs deployment {1} on {2}...", item.Action2.SourceFilePath, item.Action2.DestinationFilePath, RemoteHostSettings.GetUserFriendlyComputerName(item.Action2.DestinationHost));

            logger?.Log(str);
            ((ProjectInfo2)CurrentSession).WriteLine(str, OutputLineType.Info);

            // The loop repeats only after ProcessKiller has terminated running instances on the
            // target. A successful transfer or an up-to-date skip breaks out, and other failures
            // are rethrown.
            while (true)
            {
                try
                {
                    logger?.Log("Querying stat for " + item.Action2.SourceFilePath);
                    FileSnapshot stat = FileSystemExtensions.RunOrDefault<FileSnapshot>(sourceHost.Provider.StatFile(item.Action2.SourceFilePath));

                    // Under Auto, the transfer is skipped when the sizes are equal and the
                    // modification times differ by less than one second. For example, two
                    // 4096-byte files modified 0.4 s apart are skipped, while 1.2 s apart they are
                    // transferred.
                    if (item.Condition == RemoteDebugSubsystemSettings.DeploymentCondition.Auto)
                    {
                        FileSnapshot targetStat = FileSystemExtensions.RunOrDefault<FileSnapshot>(targetHost.Provider.StatFile(item.Action2.DestinationFilePath));
                        if (stat != null && targetStat != null && stat.Size == targetStat.Size)
                        {
                            if (Math.Abs((stat.ModifiedTime - targetStat.ModifiedTime).TotalSeconds) < 1)
                            {
                                ((ProjectInfo2)CurrentSession).WriteLine(string.Format("Skipping deployment of {1} on {2} as its size/timestamp match the built version.", item.Action2.SourceFilePath, item.Action2.DestinationFilePath, RemoteHostSettings.GetUserFriendlyComputerName(item.Action2.DestinationHost)), OutputLineType.Info);
                                break;
                            }
                        }
                    }
                    logger?.Log("Starting deployment of " + item.Action2.SourceFilePath + "...");
                    // With a callback, output lines and progress go to the build task; without
                    // one, lines go to the console and no progress is reported.
                    if (callback != null)
                        FileTransferHelper.TransferFileWithProgress(item.Action2, CurrentSession.CommandTransformer, sourceHost, targetHost, new OutputLineHandler2(new OutputCapture(callback).AppendLine), (done, total) => callback.ReportTaskProgress(done, total, (string)null));
                    else
                        FileTransferHelper.TransferFileWithProgress(item.Action2, CurrentSession.CommandTransformer, sourceHost, targetHost, (line, type) => Console.WriteLine(line), null);
                    // stat is null when the source could not be queried, so the timestamp copy and
                    // the size check are both skipped.
                    if (stat != null)
                    {
                        // Copying the source modification time makes a later Auto comparison find
                        // matching timestamps.
                        FileSystemExtensions.TryRun(targetHost.Provider.SetFileTime(item.Action2.DestinationFilePath, stat.ModifiedTime));
                        if (HostHelpers.AppServices.AppSettings.Common.SSH.ValidateDeployedFiles)
                        {
                            logger?.Log("Verifying deployed item...");
                            Exception error;
                            FileSnapshot deployedStat = FileSystemExtensions.RunWithError<FileSnapshot>(targetHost.Provider.StatFile(item.Action2.DestinationFilePath), out error);
                            long? nullable = deployedStat?.Size;
                            long size = stat.Size;
                            // Also true when the deployed file could not be queried (null size),
                            // which leads to the "could not verify" message.
                            if (!(nullable.GetValueOrDefault() == size & nullable.HasValue))
                            {
                                // Shows the warning through InvokeBlocking, so deployment waits
                                // for the answer; a cancel there throws out of the loop.
                                HostHelpers.InvokeBlocking(new ThreadStart(() => ReportDeployedSizeMismatch(item.Action2.SourceFilePath, stat.Size, deployedStat?.Size)));
                            }
                        }
                    }


                    logger?.Log("Deployment complete");
                    break;
                }
                catch (Exception ex)
                {
                    logger?.LogException(ex, "Deployment exception");
                    // A missing local source file produces a descriptive error instead of an
                    // attempt to kill processes and retry.
                    if (sourceHost.IsLocal && !File.Exists(item.Action2.SourceFilePath))
                        throw new Exception(string.Format("'{0}' (built by project {1}) does not exist. Please correct your settings.", item.Action2.SourceFilePath, item.ProjectName ?? "(unknown project)"));
                    string targetServerName = "gdbserver";
                    // If the name provider throws, the default gdbserver name is kept.
                    try { targetServerName = item.NameProvider(); } catch { }
                    if (ProcessKiller.TerminateRunning(targetHost, item.Action2.DestinationFilePath, targetServerName, callback))
                    {
                        if (callback != null)
                            callback.AppendLogLine("Terminated previous instances. Retrying...");
                        continue;
                    }
                    else
                    {
                        // Exceptions that implement IExceptionFactory are converted using the
                        // project name; all others are rethrown with their original stack.
                        if (ex is IExceptionFactory factory && item.ProjectName != null)
                            throw factory.CreateException(item.ProjectName);
                        throw;
                    }
                }
            }
            // Checks for an abort after each item and before the chmod.
            if (callback != null && callback.IsAborted)
                throw new OperationCanceledException();
            // Marks the deployed file executable on the target after each transfer or skip.
            targetHost.Succeeds("chmod", "+x \"" + item.Action2.DestinationFilePath + "\"", null, null, null, -1, CommandFlags.None);
            if (callback != null)
                callback.ReportTaskCompletion(true);
        }
        logger?.Log("Deployed all items.");
        return null;
    }

    /// <summary>
    /// Chooses the message by whether the target size is known. The checkbox starts checked when
    /// verification is disabled. A changed checkbox flips the setting and saves it, and any
    /// DialogResult other than Ignore cancels with OperationCanceledException.
    /// </summary>
    static void ReportDeployedSizeMismatch(string filePath, long sourceSize, Nullable<long> targetSize)
    {
        string message;
        if (targetSize != null)
            message = string.Format("The size of {0} after deployment ({1}) does not match the expected size ({2}).\r\nThis could be caused by insufficient permissions or SSH server errors.", PathHelper.GetFileName(filePath), targetSize.Value, sourceSize);
        else
            message = "VisualKernel could not verify the size of " + PathHelper.GetFileName(filePath) + " after deployment.\r\nMost likely, the target is missing the 'stat' tool.";

        AdvancedMessageBox mbox = new AdvancedMessageBox(message, "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Warning, "Disable automatic verification of deployed files", new AdvancedMessageBox.ButtonDescription[] { System.Windows.Forms.DialogResult.Ignore, System.Windows.Forms.DialogResult.Cancel }) { CheckBoxIsChecked = !HostHelpers.AppServices.AppSettings.Common.SSH.ValidateDeployedFiles };
        HostHelpers.ShowWindowDialog(mbox);
        // Equality here means the user toggled the checkbox. For example, with verification
        // enabled the box starts unchecked; checking it sets ValidateDeployedFiles to false and
        // saves.
        if (mbox.CheckBoxIsChecked == HostHelpers.AppServices.AppSettings.Common.SSH.ValidateDeployedFiles)
        {
            HostHelpers.AppServices.AppSettings.Common.SSH.ValidateDeployedFiles = !mbox.CheckBoxIsChecked;
            HostHelpers.AppServices.AppSettings.Save();
        }

        object pressedButtonResult = mbox.PressedButtonResult;
        // A result that is not a DialogResult continues without cancelling.
        if (pressedButtonResult is DialogResult)
        {
            DialogResult result = (DialogResult)pressedButtonResult;
            if (result != DialogResult.Ignore)
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Bindable summary of one deployment item. Its error and status setters raise property-change
    /// notifications, and its path and host properties read from the transfer action.
    /// </summary>
    public class DeployedItemSummary : NotifyPropertyChangedImpl
    {
        public VisualGDBProjectHelpers.FileTransferAction Action;
        public string Project;
        string _LocalError, _RemoteError;
        TrackableTaskStatus _LocalStatus, _RemoteStatus;

        public string SourcePath { get { return Action?.SourceFilePath; } }
        public string SourceHost { get { return RemoteHostSettings.GetUserFriendlyComputerName(Action?.SourceHost); } }
        public string TargetPath { get { return Action?.DestinationFilePath; } }
        public string TargetHost { get { return RemoteHostSettings.GetUserFriendlyComputerName(Action?.DestinationHost); } }

        public string ShortName { get { return PathHelper.GetFileName(Action?.SourceFilePath); } }
        /// <summary>
        /// Null for an empty project; otherwise " (from " followed by the project's file name and a
        /// closing parenthesis.
        /// </summary>
        public string ProjectSuffix => string.IsNullOrEmpty(Project) ? null : " (from " + PathHelper.GetFileName(Project) + ")";

        public string LocalError { get { return _LocalError; } set { _LocalError = value; OnPropertyChanged(nameof(LocalError)); } }
        public string RemoteError { get { return _RemoteError; } set { _RemoteError = value; OnPropertyChanged(nameof(RemoteError)); } }
        public TrackableTaskStatus LocalStatus { get { return _LocalStatus; } set { _LocalStatus = value; OnPropertyChanged(nameof(LocalStatus)); } }
        public TrackableTaskStatus RemoteStatus { get { return _RemoteStatus; } set { _RemoteStatus = value; OnPropertyChanged(nameof(RemoteStatus)); } }

        public bool MatchesFilter(string filter)
        {
            // The source path is matched ignoring case; the target path uses string.Contains,
            // which is ordinal and case-sensitive.
            return SourcePath.ContainsInsensitive(filter) || TargetPath.Contains(filter);
        }

    }

    /// <summary>
    /// One file transfer for DeployItems. It holds the deployment condition and the provider of the
    /// process name used when terminating running instances.
    /// </summary>
    protected class DeploymentItem
    {
        public VisualGDBProjectHelpers.FileTransferAction Action2;
        public ServerNameProvider NameProvider;
        public RemoteDebugSubsystemSettings.DeploymentCondition Condition;
        /// <summary>
        /// Set only through the constructor. DeployItems uses it in log messages and error
        /// messages.
        /// </summary>
        public readonly string ProjectName;

        public DeploymentItem(string projectName)
        {
            ProjectName = projectName;
        }

        public DeployedItemSummary ToSummary()
        {
            return new DeployedItemSummary { Action = Action2, Project = ProjectName };
        }
    }

    /// <summary>
    /// Returns the process name that DeployItems passes to ProcessKiller when a transfer fails.
    /// </summary>
    protected delegate string ServerNameProvider();
}
