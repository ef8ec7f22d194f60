/*
 * Provides the shared machinery for running a remote Linux program under Valgrind and attaching
 * GDB to it through vgdb. The constructor creates a unique remote directory holding a FIFO that
 * Valgrind writes its log into. StartValgrind launches Valgrind and a `cat` reader of that FIFO as
 * two captured remote actions, then starts a thread that runs the subclass's ProcessOutput. After
 * that thread returns, it closes the remote connection and disposes both processes. The expected
 * order is CreateVgdbCommand, then ConfigureGdbTarget, then ReadTargetInfo. Dispose can come at
 * any point and runs teardown on a new thread.
 */
using System;
using System.Threading;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Linux_Packages;
using VisualGDBExtensibility;

abstract class ValgrindProfilerBase : Analyzer, IDisposable
{
    protected const string LogFileName = "valgrind.log";
    readonly RemoteGdbDebugSubsystem.LaunchCommand LinuxEngine;
    protected readonly string LogDirectory;
    protected readonly string ValgrindPath;
    protected readonly TargetController RemoteShell;
    protected readonly ProjectContext4 DebugSubsystem;
    DebuggerSession _Controller;
    bool _IsTerminated;
    protected ProcessOutputStream RemoteConsole;
    protected ProcessOutputStream ValgrindConsole;
    ISession _ValgrindProcess;
    ISession _SlaveProcess;
    bool _IsStarted;
    protected abstract string ToolArguments { get; }

    protected abstract void ProcessOutput();
    protected abstract int GdbPort { get; }

    protected DebuggerSession Gdb { get { return _Controller; } private set { _Controller = value; } }
    protected bool IsStopping { get { return _IsTerminated; } private set { _IsTerminated = value; } }

    /// <summary>
    /// Stays true until StartValgrind runs. While it is true, BeginDispose must tear down the data
    /// sources itself, because no output thread exists yet to do it.
    /// </summary>
    bool _HasOwnValgrindThread = true;

    protected ValgrindProfilerBase(ProjectContext4 settingsCallback)
    {
        var engine = settingsCallback.DebugSubsystem as RemoteGdbDebugSubsystem;
        if(engine == null)
            throw new Exception("Cannot start Linux profiling on a non-Linux debug subsystem");
        LinuxEngine = engine.BuildLaunchCommand();

        // The GUID gives each profiling session its own directory. The log FIFO and the
        // --vgdb-prefix files of different runs therefore never collide.
        LogDirectory = LinuxEngine.Session.TempDirectory + "/" + Guid.NewGuid().ToString();
        if (!LinuxEngine.Session.SubscribeOutput(LogDirectory, null))
            throw new Exception("Failed to create " + LogDirectory);
        ValgrindPath = GetRedirectedValgrind(LinuxEngine.Session);
        // The log file is a FIFO rather than a regular file. The `cat` action started in
        // StartValgrind streams Valgrind's log live as it is written.
        if(!LinuxEngine.Session.Succeeds("mkfifo", '\"' + LogDirectory + "/" + LogFileName + '\"', null, null, null, -1, CommandFlags.None))
            throw new Exception("Failed to a FIFO for valgrind log in " + LogDirectory);

        RemoteShell = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(LinuxEngine.Session.RemoteSettings, AccessFlags8.None, null);
        DebugSubsystem = settingsCallback;
    }
     
    /// <summary>
    /// A configured executable path wins. Otherwise the user is offered a package install on the UI
    /// thread, and "valgrind" is returned whether or not the install was accepted or succeeded.
    /// </summary>
    static string GetRedirectedValgrind(TargetController connection)
    {
        string path = (connection.Backend as IHostConnectionInfo)?.HostSettings.ValgrindExecutable;
        if (!string.IsNullOrEmpty(path))
            return path;

        HostHelpers.InvokeBlocking(() =>
        {
            var package = new PackageInstaller(connection.RemoteSettings, HostHelpers.AppServices.HostConnectionFactory);
            string status;
            if (!package.IsPackageInstalled(LinuxPackages.Valgrind, out status) && MessageDialogs.AskYesNo("The target Linux machine is missing the 'valgrind' package required for profiling. Do you want to install it automatically?", new object[0]))
                package.InstallPackagesInteractive(new TestableLinuxPackage[] { LinuxPackages.Valgrind }, null);
        });


        return "valgrind";
    }

    protected bool IsValgrindRunning { get { return _ValgrindProcess?.IsReady ?? false; } }

    protected ValgrindCommands StartValgrind(IPipeEventListener valgrindStdoutCollector, IPipeEventListener valgrindStdErrCollector, bool enableVGDB=false)
    {
        // Valgrind can only be started once per instance, because the log FIFO and the output
        // thread are single-use.
        if(_IsStarted)
            throw new Exception("Valgrind already started");
        _IsStarted = true;
        // Example result: --log-file="<dir>/valgrind.log" --vgdb-prefix="<dir>" --tool=memcheck
        // --leak-check=full. With enableVGDB, --vgdb-error=0 makes Valgrind wait for a GDB
        // connection before running the program.
        string extraArgs = "--log-file=\"" + LogDirectory + "/" + LogFileName + "\" --vgdb-prefix=\"" + LogDirectory + "\" " + ToolArguments;
        if (enableVGDB)
            extraArgs += " --vgdb=yes --vgdb-error=0";
        string fullValgrindCommandLine = LinuxEngine.Prefix + " " + ValgrindPath + " " + extraArgs + " " + LinuxEngine.Command;
            
        Logger.Log2.LogDebug("Launching Valgrind...");

        var commands = new ValgrindCommands
        {
            ValgrindCommand = new CommandLineAction() { Arguments = fullValgrindCommandLine },
            LogCommand = new CommandLineAction() { Arguments = "cat \"" + LogDirectory + "/" + LogFileName + "\"" },
        };

        // The Valgrind process feeds the first collector. The FIFO reader, and so the Valgrind
        // log, feeds the second collector.
        _ValgrindProcess = RemoteShell.StartCapturedAction(valgrindStdoutCollector, commands.ValgrindCommand, CommandFlags.EnableTerminalEmulation);
        _SlaveProcess = RemoteShell.StartCapturedAction(valgrindStdErrCollector, commands.LogCommand, CommandFlags.EnableTerminalEmulation);

        if(valgrindStdoutCollector is ProcessOutputStream aco)
            aco.Action = commands.ValgrindCommand;
        if (valgrindStdErrCollector is ProcessOutputStream bco)
            bco.Action = commands.LogCommand;

        new Thread(ProcessOutputThread).Start();
        // From here on, teardown belongs to the output thread's finally block.
        _HasOwnValgrindThread = false;
        return commands;
    }

    void ProcessOutputThread()
    {
        try
        {
            ProcessOutput();
        }
        catch (Exception ex)
        {
            Logger.Log2.LogException(ex, "failed to process callgrind output");
            HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText("Profiling failed: " + ex.Message));
        }
        finally
        {
            // Passing true makes the processes get disposed on this thread, rather than on another
            // new thread.
            TerminateValgrindDataSources(true);
        }
    }

    public CommandLineAction CreateVgdbCommand(RemoteHostSettings host, string gdbExecutable, string programFile, string commandFile, ModifiedEnvirionment environment, ProjectContext4 settingsObject)
    {
        // Derives vgdb from the Valgrind path: "/usr/bin/valgrind" becomes "/usr/bin/vgdb". Any
        // path not ending in "valgrind" falls back to a bare "vgdb".
        string gdbRunCommand = ValgrindPath;
        if (gdbRunCommand.EndsWith("valgrind"))
            gdbRunCommand = gdbRunCommand.Substring(0, gdbRunCommand.Length - 8) + "vgdb";
        else
            gdbRunCommand = "vgdb";

        RemoteConsole = new ProcessOutputStream() { Caption = "Remote Console" };
        ValgrindConsole = new ProcessOutputStream() { Caption = "Valgrind Diagnostics" };

        StartValgrind(RemoteConsole, ValgrindConsole, true);

        // Waits until the log shows a "\n==" line, or until either stream stops. The checks that
        // follow tell those two outcomes apart.
        ConditionWaitContext ctx = new ConditionWaitContext()
        {
            IsCompleted = IsValgrindLoggingActive,
            TimeLimit = 10000,
            Title = "Waiting for valgrind",
            Text = "Waiting for valgrind to initialize...",
        };
        HostHelpers.WaitForCondition(ctx);

        if (settingsObject is ProjectContext4 context)
        {
            context.Consoles.RegisterConsole(ConsoleManager.ConsoleType.DebugOutput, ConsoleManager.MessageSource.RelativeToStandardGDBDataSource, RemoteConsole, null);
            context.Consoles.RegisterConsole(ConsoleManager.ConsoleType.Output, ConsoleManager.MessageSource.RelativeToStandardGDBDataSource, ValgrindConsole, null);
        }

        if (!ValgrindConsole.IsRunning)
            throw new ToolStartupException(ValgrindConsole.Action, RemoteShell?.RemoteSettings, "Valgrind failed to initialize.", ValgrindConsole.AllText.Split('\n'), ValgrindConsole.ExitCode, null);
        if (!RemoteConsole.IsRunning)
            throw new ToolStartupException(RemoteConsole.Action, RemoteShell?.RemoteSettings, "Valgrind output stream terminated.", RemoteConsole.AllText.Split('\n'), RemoteConsole.ExitCode, null);

        // vgdb uses the same prefix directory so that it finds this Valgrind instance, and it
        // listens on GdbPort for GDB.
        CommandLineAction action = new CommandLineAction { Command = gdbRunCommand, Arguments = $"--vgdb-prefix=\"{LogDirectory}\" --port={GdbPort}", RemoteHost = host, Environment = environment, };
        if(HostHelpers.AppServices.AppSettings.Common.Profiling.DelayBeforeValgrindVgdb  > 0)
        {
            var delay = HostHelpers.AppServices.AppSettings.Common.Profiling.DelayBeforeValgrindVgdb;
            Logger.Log2.LogDebug($"Waiting for {delay} before starting {action}...");
            Thread.Sleep(delay);
        }
        return action;
    }

    public virtual void ConfigureGdbTarget(DebuggerSession controller, ProjectContext4 settingsObject)
    {
        // Requires CreateVgdbCommand, or StartValgrind with console streams, to have run first.
        if(_ValgrindProcess == null || RemoteConsole == null)
            throw new Exception("Cannot start profiling under debugger - Valgrind not running");
        if(_SlaveProcess == null || ValgrindConsole == null)
            throw new Exception("Cannot start profiling under debugger - Valgrind console not being read");

        // A valid alternate host gives "-target-select remote host:port". Otherwise only ":port"
        // is sent, which means the host GDB runs on.
        if(RemoteHostSettings.IsValid(settingsObject.AlternateRemoteHost))
            controller.ExecuteCommand("-target-select remote {0}:{1}", new object[] { settingsObject.AlternateRemoteHost.HostName, GdbPort });
        else
            controller.ExecuteCommand("-target-select remote :{0}", new object[] { GdbPort });

        Gdb = controller;
    }

    public void ReadTargetInfo(DebuggerSession controller, ProjectContext4 settingsObject)
    {
        string result;
        // Resumes the target. The result text is read but not used.
        controller.ResumeContinue(out result);
    }

    void TerminateValgrindDataSources(bool waitForValgrindThread)
    {
        try
        {
            RemoteShell.IsFile(LogDirectory);
            RemoteShell.Dispose();
        }
        catch { }

        // With false, disposal runs on a new thread so that the caller (BeginDispose) does not
        // block on the remote processes.
        if (waitForValgrindThread)
            DisposeProcesses();
        else
            new Thread(DisposeProcesses).Start();
    }

    protected virtual void DisposeProcesses()
    {
        try
        {
            _ValgrindProcess?.TryConnect();
            _ValgrindProcess?.Dispose();
            _SlaveProcess?.TryConnect();
            _SlaveProcess?.Dispose();
        }
        catch { }
    }

    public void Dispose()
    {
        // Teardown runs on a new thread, so Dispose returns at once and may return before cleanup
        // finishes.
        new Thread(BeginDispose).Start();
    }

    public void StopValgrindProcess()
    {
        try
        {
            _ValgrindProcess?.TryConnect();
        }
        catch { }
    }

    protected virtual void BeginDispose()
    {
        IsStopping = true;
        if (_HasOwnValgrindThread)
            TerminateValgrindDataSources(false);
        StopValgrindProcess();
    }

    bool IsValgrindLoggingActive()
    {
        // Treats stopped streams as "done" as well, so the wait ends early on failure instead of
        // running to its time limit.
        return (ValgrindConsole.AllText?.Contains("\n==") ?? false) || !ValgrindConsole.IsRunning || !RemoteConsole.IsRunning;
    }

    protected struct ValgrindCommands
    {
        public CommandLineAction ValgrindCommand;
        public CommandLineAction LogCommand;
    }
}
