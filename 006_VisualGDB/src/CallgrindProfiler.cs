/*
 * Runs a program under valgrind's callgrind tool and turns its output into a .sprofreport file by
 * streaming it into the external valgrind2sprof converter. The constructor picks where callgrind
 * writes: a FIFO made with mkfifo in LogDirectory, or a host temp file on LXSS targets. It then
 * builds the tool arguments from that path and the settings. ProcessOutput reads that output,
 * either from the temp file or through cat on a connected target, starts the converter on the
 * first data, feeds it every chunk and opens the report when it exits. CaptureSnapshot builds a
 * report mid-run through gdb's monitor dump. BeginDispose writes to the FIFO if no output started,
 * so a pending open on its other end can complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using MeldeTia.Tools;

partial class CallgrindProfiler : ValgrindProfilerBase
{
    /// <summary>
    /// Static, so it is shared by every CallgrindProfiler; each constructor call overwrites it, and
    /// ToolArguments returns what the latest constructor built.
    /// </summary>
    static string toolArguments;
    LanlaLix.LanlaLixSettings settings;
    private string logPath;
    private string reportPath;
    /// <summary>
    /// Starts true and holds the last value given to InstrumentationEnabled, whether or not a gdb
    /// session was there to receive it.
    /// </summary>
    private bool instrumentationOn;
    /// <summary>
    /// Set once, on the first non-empty chunk, together with outputStarted; BeginDispose waits on
    /// outputStarted for up to 2 s to decide whether the FIFO needs writing to.
    /// </summary>
    private bool outputSeen;
    private ManualResetEvent outputStarted;
    /// <summary>
    /// Fixed in the constructor from the RemoteShell backend type; it selects temp file or FIFO in
    /// the constructor, ProcessOutput, CaptureSnapshot and BeginDispose.
    /// </summary>
    private bool isLxss;
    /// <summary>
    /// Only created on LXSS targets, so it stays null otherwise; it is released in
    /// DisposeProcesses.
    /// </summary>
    HostHelpers.TempFileHandle logFile;
    protected override string ToolArguments
    {
        get
        {
            return toolArguments;
        }
    }
    protected override int GdbPort
    {
        get
        {
            return this.settings.Linux.GDBPort;
        }
    }
    /// <summary>
    /// Needs Linux profiling settings; the project context and the profiler are both disposed as
    /// soon as ShowProgressWindow returns.
    /// </summary>
    public static void RunProfiling(VisualGDB.VisualGDBProjectSettings2 projectSettings, VisualGDB.GDBSessionLaunchOptions options)
    {
        if (options.ProfilingSettings?.Linux == null)
        {
            throw new ArgumentNullException("Linux profiling settings not specified");
        }
        using (var context = new ProjectContext4(projectSettings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, options.ProjectInfo))
        {
            using (var profiler = new CallgrindProfiler(context, options.ProfilingSettings))
            {
                profiler.ShowProgressWindow();
            }
        }
    }
    /// <summary>
    /// Base processes are disposed first, then the temp log; the null check covers FIFO targets,
    /// where logFile is never created.
    /// </summary>
    protected override void DisposeProcesses()
    {
        base.DisposeProcesses();
        logFile?.Dispose();
    }
    public CallgrindProfiler(ProjectContext4 context, LanlaLix.LanlaLixSettings settings) : base(context)
    {
        this.instrumentationOn = true;
        this.outputStarted = new ManualResetEvent(false);
        this.isLxss = RemoteShell.Backend is LxssTargetBackend;
        if (!this.isLxss)
        {
            // On non-LXSS targets callgrind writes into a named pipe, so ProcessOutput can read
            // the output while it is written.
            this.logPath = LogDirectory + "/callgrind.out";
            // The path is quoted for the remote shell; if mkfifo fails, construction stops with an
            // exception.
            if (!RemoteShell.Succeeds("mkfifo", "\"" + this.logPath + "\""))
            {
                throw new Exception("Failed to a FIFO for callgrind log in " + LogDirectory);
            }
        }
        else
        {
            // On LXSS, callgrind writes straight into a host temp file, which valgrind is given
            // through its Unix-normalized path.
            this.logFile = HostHelpers.CreateTempFile();
            this.logPath = PathHelper.NormalizeUnixPath(logFile.FilePath);
        }
        // Example: logPath /tmp/l/callgrind.out, SeparateCallers 2 and ExtraValgrindFlags "-v"
        // give --tool=callgrind --callgrind-out-file="/tmp/l/callgrind.out" --separate-callers=2
        // -v.
        toolArguments = (@"--tool=callgrind --callgrind-out-file=""" + this.logPath + @"""");
        // A value of zero or below adds no --separate-callers flag.
        if (settings.Linux.SeparateCallers > 0)
            toolArguments += string.Format(" --separate-callers={0}", settings.Linux.SeparateCallers);
        if (!DataExtensions.IsNullOrEmpty(settings.Linux.ExtraValgrindFlags))
            toolArguments += " " + settings.Linux.ExtraValgrindFlags;
        // Splitting on invalid file-name characters and joining with '_' replaces each one, e.g.
        // session "a:b" becomes "a_b.sprofreport" in SessionFileDirectory.
        this.reportPath = Path.Combine(settings.SessionFileDirectory, string.Join("_", settings.SessionName.Split(Path.GetInvalidFileNameChars())) + ".sprofreport");
        // Stored last; the lines above use the parameter, while GdbPort and ConfigureGdbTarget
        // later read this field.
        this.settings = settings;
    }
    public event InstrumentationHandler InstrumentationToggled;
    /// <summary>
    /// Setting the value stores it even with no debugger session, but sends "mon instrumentation"
    /// and raises InstrumentationToggled only while Gdb is set.
    /// </summary>
    public bool InstrumentationEnabled
    {
        get
        {
            return this.instrumentationOn;
        }
        set
        {
            this.instrumentationOn = value;
            // With Gdb null the using gets null, which C# allows, and the body then skips both the
            // monitor command and the event.
            using (Gdb?.RequestStopLease(false))
            {
                // Sends valgrind's gdbserver monitor command instrumentation on/off, which makes
                // callgrind start or stop collecting.
                this.Gdb?.ExecuteUserCommand("mon instrumentation " + (value ? "on" : "off"));
                if (this.Gdb != null)
                    this.InstrumentationToggled?.Invoke(this, value);
            }
        }
    }
    public override void ConfigureGdbTarget(DebuggerSession debugger, ProjectContext4 context)
    {
        base.ConfigureGdbTarget(debugger, context);
        // In this mode collection is turned off as soon as the gdb target is configured; the
        // monitor command goes out only if Gdb is already set.
        if (this.settings.Linux.Mode == LanlaLix.LinuxProfilingMode.DebugAndPrepareProfiling)
        {
            this.InstrumentationEnabled = false;
        }
    }
    /// <summary>
    /// Makes up to 5 attempts to read the callgrind stream into one converter process, which is
    /// started on the first chunk. The loop stops once a converter exists. Closing the converter's
    /// stdin then marks the end of input. After that the status text is updated, the method waits
    /// for the converter to exit and the report is opened even if conversion failed.
    /// </summary>
    protected override void ProcessOutput()
    {
        Process converter = null;
        FileStream rawCopy = null;
        try
        {
            for (int attempt = 0; attempt < 5 && converter == null; attempt++)
            {
                // A 1 MiB buffer is allocated on each attempt and reused for every read in that
                // attempt.
                byte[] buffer = new byte[1048576];
                string path = this.logPath;
                int read;
                if (isLxss)
                {
                    var localLog = this.logFile?.FilePath;
                    if (localLog == null)
                        throw new Exception("Log file not created");

                    // FileShare.ReadWrite lets valgrind keep writing the temp file while it is
                    // being read here.
                    using (FileStream stream = new FileStream(localLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        while (true)
                        {
                            read = stream.Read(buffer, 0, buffer.Length);
                            // The file grows while valgrind runs, so end of data means wait,
                            // unless valgrind has exited or the profiler is stopping. This spins
                            // on Read with no delay.
                            if (read == 0)
                            {
                                if (!IsValgrindRunning || IsStopping)
                                    break;
                                continue;
                            }

                            if (!this.outputSeen)
                            {
                                this.outputSeen = true;
                                this.outputStarted.Set();
                            }
                            if (converter == null)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(this.reportPath));
                                converter = this.StartConverter("-", null);
                                HostHelpers.InvokeBlocking(new ThreadStart(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText("Analyzing profiler output...")));
                                if (HostHelpers.AppServices.AppSettings.Common.Profiling.KeepRawValgrindReports)
                                    rawCopy = File.Create(Path.ChangeExtension(this.reportPath, ".callgrind"));
                            }
                            if (rawCopy != null)
                                rawCopy.Write(buffer, 0, read);
                            converter.StandardInput.BaseStream.Write(buffer, 0, read);
                        }
                        // Moves to the next attempt; if data arrived and a converter was started,
                        // the for condition ends the loop, and the throw at the bottom is never
                        // reached on LXSS.
                        continue;
                    }
                }
                ConnectedTarget target;
                // On a connected target, remote cat on the FIFO streams callgrind's output as
                // valgrind writes it, and the attempt lasts until cat exits.
                if ((target = RemoteShell.Backend as ConnectedTarget) != null)
                {
                    using (var command = target.Connection.StartCommand("cat \"" + path + "\""))
                    {
                        int received;
                        while (!command.HasExited)
                        {
                            received = command.OutputStream.Read(buffer, 0, buffer.Length);
                            if (received > 0)
                            {
                                // If the profiler is stopping before any output has arrived, the
                                // method returns without starting a converter or reporting.
                                if (IsStopping && !outputSeen)
                                    return;
                                if (!outputSeen)
                                {
                                    outputSeen = true;
                                    outputStarted.Set();
                                }
                                if (converter == null)
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(this.reportPath));
                                    // The converter reads from stdin ("-") and writes reportPath;
                                    // it is started once and kept for any later attempts.
                                    converter = this.StartConverter("-", null);
                                    HostHelpers.InvokeBlocking(new ThreadStart(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText("Analyzing profiler output...")));
                                    if (HostHelpers.AppServices.AppSettings.Common.Profiling.KeepRawValgrindReports)
                                        rawCopy = File.Create(Path.ChangeExtension(this.reportPath, ".callgrind"));
                                }
                                if (rawCopy != null)
                                    rawCopy.Write(buffer, 0, received);
                                converter.StandardInput.BaseStream.Write(buffer, 0, received);
                            }
                        }
                        // Example log line: "Valgrind reader process (attempt #0) exited with code
                        // 0, valgrind process has exited, report conversion started".
                        var message = string.Format("Valgrind reader process (attempt #{0}) exited with code {1}, valgrind process ", attempt, command.ExitCode);
                        if (!IsValgrindRunning)
                            message += "has exited";
                        else
                            message += "is still running";
                        message += ", ";
                        if (converter == null)
                            message += "no output detected";
                        else
                            message += "report conversion started";
                        Diagnostics2.ProfilerLog.h(message);
                        // The loop repeats only while no converter exists, so reading restarts
                        // only if cat produced nothing.
                        continue;
                    }
                }
                // Reached only when the backend is neither LXSS nor a ConnectedTarget.
                throw new Exception("Don't know how to fetch " + path + " for this target");
            }
            // All 5 attempts ended without a single non-empty chunk.
            if (converter == null)
                throw new Exception("Failed to read any meaningful callgrind output from " + this.logPath);

            // Closing stdin gives the converter end of input; it has to happen before WaitForExit,
            // or the converter would keep waiting for more data.
            converter.StandardInput.BaseStream.Close();
            Diagnostics2.ProfilerLog.h("Finished sending data to profiler report converter");
            HostHelpers.InvokeBlocking(new ThreadStart(this.ReportBuilding));
            converter.WaitForExit();
            Diagnostics2.ProfilerLog.h("Profiler report converter exited with code " + converter.ExitCode);
            // A nonzero exit code only shows an error; ReportCreated still runs and opens
            // reportPath.
            if (converter.ExitCode != 0)
                MessageDialogs.ShowError(@"Failed to convert profiler report. Use View->Other Windows->VisualKernel Diagnostics Console to view details.");
            HostHelpers.InvokeBlocking(new ThreadStart(ReportCreated));
        }
        finally
        {
            rawCopy?.Dispose();
        }
    }
    /// <summary>
    /// input "-" makes the converter read stdin; otherwise it is a quoted file path. The 64-bit
    /// executable is picked on a 64-bit system.
    /// </summary>
    private Process StartConverter(string input = "-", string outputPath = null)
    {
        Process process = new Process();
        // Example: input "-", reportPath C:\r\a.sprofreport and session "a" give the arguments -
        // "C:\r\a.sprofreport" "a".
        process.StartInfo = new ProcessStartInfo()
        {
            FileName = HostHelpers.GetAssemblyRelativePath(Environment.Is64BitOperatingSystem ? "valgrind2sprof64.exe" : "valgrind2sprof32.exe"),
            Arguments = input + " \"" + (outputPath ?? this.reportPath) + "\" \"" + settings.SessionName + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        Diagnostics2.ProfilerLog.h("Starting profiling report converter: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
        process.Start();
        // Handlers are attached before BeginErrorReadLine and BeginOutputReadLine, because
        // asynchronous line reading starts only with those calls, so no converter line is lost.
        process.OutputDataReceived += this.OnConverterOutput;
        process.ErrorDataReceived += this.OnConverterOutput;
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        return process;
    }
    private void OnConverterOutput(object sender, DataReceivedEventArgs e)
    {
        // Null Data marks the end of a redirected stream and is not logged.
        if (e.Data != null)
        {
            Diagnostics2.ProfilerLog.h(e.Data);
        }
    }
    public void ShowProgressWindow()
    {
        var window = new VisualGDB.WPF.Profiler.LinuxProfilingProgressWindow(this);
        // Valgrind is started with the window's callbacks before the window is shown.
        this.StartValgrind(window.ValgrindInstanceCallabcks, window.ValgrindLogReaderCallbacks, false);
        HostHelpers.ShowWindowDialog(window);
    }
    /// <summary>
    /// Returns a temp file holding a report of callgrind's state so far. While gdb holds a stop
    /// lease, LogDirectory is listed before and after monitor dump. The single new file that starts
    /// with the callgrind output name is downloaded and converted into the result. The caller owns
    /// the returned handle; on any exception it is disposed before rethrowing.
    /// </summary>
    public HostHelpers.TempFileHandle CaptureSnapshot()
    {
        if (this.Gdb == null)
            throw new Exception("Cannot build a profiling state snapshot without an active session");

        HostHelpers.TempFileHandle result = HostHelpers.CreateTempFile();
        using (HostHelpers.TempFileHandle dump = HostHelpers.CreateTempFile())
        {
            try
            {
                using (this.Gdb.RequestStopLease(false))
                {
                    List<string> before = RemoteShell.ExecuteLines("ls", @"-1 """ + LogDirectory + @"""", null, null, 10000, true);
                    if (before == null)
                        throw new Exception("Failed to list " + LogDirectory);
                    if (this.Gdb.ExecuteUserCommand("monitor dump")?.Succeeded != true)
                        throw new Exception("Failed to dump valgrind state");
                    List<string> after = RemoteShell.ExecuteLines("ls", @"-1 """ + LogDirectory + @"""", null, null, 10000, true);
                    if (after == null)
                        throw new Exception("Failed to list " + LogDirectory);
                    // Exactly one new entry named after the callgrind output file is expected;
                    // zero or several means the dump cannot be identified.
                    string[] created = after.Except(before).Where(s => s.StartsWith(Path.GetFileName(logPath))).ToArray();
                    if (created.Length != 1)
                    {
                        if (this.isLxss)
                            throw new Exception("Live snapshots are not supported on LXSS targets yet");
                        else
                            throw new Exception("Failed to locate the newly created dump file in " + LogDirectory);
                    }
                    string error;
                    if (!RemoteShell.TryDownload(PathHelper.Combine(LogDirectory, created[0]), dump.FilePath, out error, null))
                        throw new Exception("Failed to fetch " + LogDirectory + "/" + created[0] + ": " + error);
                    // The converter writes into result.FilePath instead of reportPath, so the
                    // session report is left untouched.
                    Process converter = this.StartConverter($"\"{dump}\"", result.FilePath);
                    // A conversion that ends within 500 ms shows no UI; a longer one waits under a
                    // progress dialog, with converter.Kill passed as its abort action.
                    if (!converter.WaitForExit(500))
                    {
                        HostHelpers.RunWithProgress(new ThreadStart(() => converter.WaitForExit()), "Converting Valgrind report", "Converting Valgrind report...", true, new ThreadStart(() => converter.Kill()));
                    }

                    if (converter.ExitCode != 0)
                        throw new Exception("Profiler report converter exited with code " + converter.ExitCode);
                    return result;
                }
            }
            catch
            {
                // Releases the half-built result so a failed snapshot leaves no temp file to the
                // caller.
                result?.Dispose();
                throw;
            }
        }
    }
    /// <summary>
    /// If no output arrived within 2 s and the log is a FIFO, a separate thread writes to it; base
    /// disposal then continues without waiting for that thread.
    /// </summary>
    protected override void BeginDispose()
    {
        if (!this.outputStarted.WaitOne(2000))
        {
            if (!this.isLxss)
            {
                new Thread(new ThreadStart(UnblockFifo)).Start();
            }
        }
        base.BeginDispose();
    }
    private void ReportBuilding()
    {
        // Runs through HostHelpers.InvokeBlocking from ProcessOutput, after the converter's input
        // has been closed.
        HostHelpers.AppServices.ProjectRegistry.SetStatusText("Building " + reportPath + "...");
    }
    private void ReportCreated()
    {
        HostHelpers.AppServices.ProjectRegistry.SetStatusText("Profiling report created.");
        // Opens the converted report as a document once the converter has exited.
        HostHelpers.AppServices.ProjectRegistry?.OpenDocuments(new[] { reportPath });
    }
    private void UnblockFifo()
    {
        try
        {
            // The command is echo with a redirection into logPath, which opens the FIFO for
            // writing; any exception is swallowed because this runs on a thread with no caller.
            RemoteShell.Succeeds("echo", "> " + logPath);
        }
        catch
        {
        }
    }
}
