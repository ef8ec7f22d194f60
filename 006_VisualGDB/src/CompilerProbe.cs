/*
 * Probes a toolchain and its target machine by running a fixed sequence of checks and collecting
 * the outcome in a ToolchainTestResult. RunToolchainChecks drives the whole sequence. It checks
 * the connection and packages, resolves compiler flags, checks host specs and the compiler, and
 * checks gdbserver on the target. It then compiles and links a small C program, deploys it, runs
 * it, compares environments and measures clock offset. Each step ends with exactly one
 * ReportTaskCompletion, FlagTaskAsSkipped or SkipCurrentTask call on the IBuildTask, so the calls
 * must stay in the same order as CheckStepNames. CompilerFlags is shared state: ImportSpecs may
 * replace it, and the link retry loop may edit it in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ManagedLibSSH2.QuickSync;

using ZalmeZa.Commands;
using System.Windows.Forms;
using VisualGDB.Linux_Packages;

class CompilerProbe : ProbeBase
{
    public CompilerProbe(TargetController _client, TargetController _clientBuild, VariableManager workflows, VisualGDB.Backend.NewToolchainEngine.ManagedToolchain _mt, BSPEngine.ToolFlags _tf, string _tempDirectory, string _toolchainDirectory, IEnumerable<TestableLinuxPackage> _requiredLinuxPackages, IToolFlagsResolver _flagsResolver, bool _skipAllTests) : 
        base(_client, workflows, _mt, _tf, false)
    {
        // RemoteHost is the machine that runs the test program. When it is null, the gdbserver and
        // deployment steps are skipped and the program is run through ToolchainClient instead.
        this.RemoteHost = _clientBuild;
		RemoteDirectory = workflows?.RemotePathToPath(_tempDirectory) ?? _tempDirectory;
		ToolchainDirectory = _toolchainDirectory;
		RequiredLinuxPackages = _requiredLinuxPackages;
        FlagsResolver = _flagsResolver;
		SkipAllTests = _skipAllTests;
        // The extra flags are prefixed with a space so they can be appended directly after the
        // compile and link arguments.
        ToolchainFlags2 extraFlags = _mt?.ExtraToolchainFlags ?? default(ToolchainFlags2);
        m_AdditionalLdFlags = " " + extraFlags.BuildFlags(ToolchainVariables.All, _mt.Location);
        if (extraFlags.ExtraFlags != null)
            CompilerFlags = CompilerFlags.Merge(new BSPEngine.ToolFlags() { COMMONFLAGS = extraFlags.ExtraFlags });
    }

    const string TestFile = "VisualGDB_ToolchainTestProgram";

    /// <summary>
    /// The order of these entries must match the order in which RunToolchainChecks reports or skips
    /// tasks on the monitor.
    /// </summary>
    public static string[] CheckStepNames = new string[] {
		"Checking installed packages...",
		"Preparing build subsystem...",
		"Checking C compiler...",
		"Checking C++ compiler...",
        "Checking GDB debugger...",
        "Checking Make...",
		"Importing specs...",
        "Checking gdbserver...",
		"Compiling test program...",
		"Linking test program...",
		"Deploying test program...",
		"Running test program...",
		"Checking environment consistency...",
		"Checking clock offset..." };

    /// <summary>
    /// Accumulates results across all probe steps. The step that fails last owns Exception, and
    /// ClockOffset stays 0 unless a mismatch beyond tolerance is measured.
    /// </summary>
    public class ToolchainTestResult : CompilerFlagsInfo
    {
        public bool IsRemoteReady;
        public bool IsMacHost;
        public EnvironmentChecker.VariableMismatchRecord[] LocalMismatches;
        public EnvironmentChecker.VariableMismatchRecord[] RemoteMismatches;
        public int ClockOffset;
        public List<string> LogLines = new List<string>();
    };

    /// <summary>
    /// Raised when the test source files cannot be created on a non-local build machine. It keeps
    /// the host name and directory so a caller can point the user at the place to clean up.
    /// </summary>
    public class ToolchainSourceSendException : Exception
    {
        public readonly string HostName;
        public readonly string RemoteDirectory;

        public ToolchainSourceSendException(string _fileName, string _remoteDirectory, string _hostName)
            : base("Cannot send " + _fileName + " sources to " + _remoteDirectory + ". Please cleanup your temporary directory on the build computer and ensure that it is writable.")
        {
            HostName = _hostName;
            RemoteDirectory = _remoteDirectory;
        }
    }

    /// <summary>
    /// Returns true if any line contains the substring. A null output array, such as from a command
    /// that could not run, counts as no match.
    /// </summary>
    static bool ContainsOutput(string[] _output, string _subsstring)
    {
        if (_output == null)
            return false;
        foreach (var line in _output)
            if (line.Contains(_subsstring))
                return true;
        return false;
    }

    /// <summary>
    /// Uploads a one-line C program, compiles it to an object file, then links it with the
    /// effective LDFLAGS. It returns the executable path on the toolchain machine. It reports two
    /// task completions, one for compiling and one for linking.
    /// </summary>
    string BuildTestProgram(IBuildTask _monitor, ref ToolchainTestResult _report)
    {
        // The program's exit code depends only on the first character of its first argument. This
        // lets the run step check that the binary actually executed. With no argument, it exits
        // with 0.
        string testcontents = "int main(int argc, char *argv[]) {if (argc < 2) return 0; return (argv[1][0] * 67663) & 0x7F;}";
        var sourceFile = ToolchainClient.UploadTempFile(TestFile + ".c", testcontents, true);
        var objFile = ToolchainClient.UploadTempFile(TestFile + ".o", "", true);
        var exeFile = ToolchainClient.UploadTempFile(TestFile, "", true);
        string wdir = ToolchainDirectory;
        // If the toolchain directory does not exist on the build machine, the command runs without
        // an explicit working directory.
        if (!ToolchainClient.FileExists(ToolchainDirectory))
            wdir = null;
        // A local failure and a remote failure produce different exceptions. Only the remote one
        // carries host details.
        if (sourceFile == null || objFile == null || exeFile == null)
        {
            if (ToolchainClient.IsLocal)
                throw new Exception("Failed to create temporary files to test the toolchain. Ensure that your temporary directory is writable.");
            throw new ToolchainSourceSendException(TestFile, ToolchainClient.TempDirectory, ToolchainClient.RemoteSettings.HostName);
        }
        ToolchainClient.IsDirectory(objFile);
        ToolchainClient.IsDirectory(exeFile);

        OutputCapture capture = new OutputCapture(_monitor);
        string compilerargs = $"-c \"{sourceFile}\" -o \"{objFile}\" {CompilerFlags.GetEffectiveCFLAGS(false)}" + m_AdditionalLdFlags;
        CommandLineAction act = new CommandLineAction() { Command = BuildEnvironment.GCC, Arguments = compilerargs, WorkingDirectory = wdir, Environment = BuildEnvironment.Environment };
        int cmdres;
        var result = ToolchainClient.ExecuteArray(out cmdres, act.Command, act.Arguments, act.WorkingDirectory, act.Environment, 10000, false, capture.AppendLine);
        ToolchainClient.IsDirectory(sourceFile);
        if (cmdres != 0)
            throw new ToolProbeException(act, ToolchainClient.RemoteSettings, "Failed to compile a test program", result, cmdres, new CommandLogEntry[0]);

        _monitor.ReportTaskCompletion(true);

        // Up to three link attempts. After a failure, only two known linker complaints are
        // handled: linker groups are disabled, or the -Wl,-gc-sections option is stripped from
        // LDFLAGS. Any other error stops the loop, and the failure is thrown below. Each change is
        // logged in _report.LogLines so the adjusted flags are visible to the caller.
        for (int linkTry = 0; linkTry < 3; linkTry++)
        {
            string linkerargs = string.Format("{0} \"{1}\" -o \"{2}\" {3} {4}", CompilerFlags.StartGroup, objFile, exeFile, CompilerFlags.EffectiveLDFLAGS, CompilerFlags.EndGroup) + m_AdditionalLdFlags;
            act.Arguments = linkerargs;

            result = ToolchainClient.ExecuteArray(out cmdres, act.Command, act.Arguments, act.WorkingDirectory, act.Environment, 10000, false, capture.AppendLine);
            if (cmdres == 0)
                break;

            if (CompilerFlags.EnableLinkerGroups && ContainsOutput(result, "unknown option: --start-group"))
            {
                CompilerFlags.EnableLinkerGroups = false;
                _report.LogLines.Add("--start-group");
            }
            else if ((CompilerFlags.LDFLAGS?.Contains("-gc-sections") ?? false) && ContainsOutput(result, "unknown option: -gc-sections"))
            {
                CompilerFlags.LDFLAGS = CompilerFlags.LDFLAGS.Replace("-Wl,-gc-sections", "");
                _report.LogLines.Add("-gc-sections");
            }
            else
                break;
        }
        ToolchainClient.IsDirectory(objFile);
        if (cmdres != 0)
            throw new ToolProbeException(act, ToolchainClient.RemoteSettings, "Failed to link a test program", result, cmdres, new CommandLogEntry[0]);

        // A zero exit code is not trusted on its own. The executable must also exist, otherwise
        // linking counts as failed.
        if (!ToolchainClient.PathExists(exeFile))
            throw new ToolProbeException(act, ToolchainClient.RemoteSettings, "Failed to link a test program", result, cmdres, new CommandLogEntry[] { new CommandLogEntry(exeFile, "(empty)", true) });


        _monitor.ReportTaskCompletion(true);
        return exeFile;
    }

    /// <summary>
    /// Runs every probe step in step order and returns the collected result. Most failures are
    /// stored in res.Exception instead of being thrown, so later steps can still run. Exceptions do
    /// propagate from the package, version and flag-import steps, and from a declined ownership
    /// prompt as OperationCanceledException.
    /// </summary>
    public ToolchainTestResult RunToolchainChecks(IBuildTask _monitor)
    {
		// uname is only queried on a remote toolchain machine, so a local host never counts as a
		// Mac host.
		bool isDarwin = !ToolchainClient.IsLocal && ToolchainClient.ExecuteFirstLine("uname", "", null, null, -1, true) == "Darwin";
        var packages = CheckConnectionsAndPackages(_monitor);

        ImportSpecs(_monitor);
        OutputCapture capture = new OutputCapture(_monitor);
        // Task indices are computed relative to the base StepNames length. Offsets 0, 3, 4 and 5
        // line up with the gdbserver, deployment, run and environment-consistency entries of
        // CheckStepNames. Flagging them early marks steps that will not run.
        int firstTargetTask = ProbeBase.StepNames.Length + 3;
        if (RemoteHost == null)
        {
            _monitor.FlagTaskAsSkipped(firstTargetTask);
            _monitor.FlagTaskAsSkipped(firstTargetTask + 3);
        }
        if (SkipAllTests)
        {
            _monitor.FlagTaskAsSkipped(firstTargetTask + 4);
            _monitor.FlagTaskAsSkipped(firstTargetTask + 5);
        }

        var hd = CheckHostSpecs(_monitor, packages);
        ToolchainTestResult res = new ToolchainTestResult();
        res.HaveSpecs = hd.HaveSpecs;
        res.HasGDB = hd.HasGDB;
        res.IsMacHost = isDarwin;
        res.InstalledLinuxPackages = hd.InstalledLinuxPackages;

        try
        {
            // The compiler check is retried up to three times while it returns null. An exception
            // ends the retries and is recorded on the result.
            for (int tries = 0; tries < 3 && res.HaveCompiler == null; tries++)
                res.HaveCompiler = CheckTargetCompiler("c++");
        }
        catch (Exception ex)
        {
            RecordException(res, ex);
        }
        _monitor.ReportTaskCompletion(res.HaveCompiler != null);

        if (RemoteHost != null)
        {
            try
            {
                int cmdres;
                // gdbserver counts as present only if it starts with --help and exits with code 0.
                // Any exception leaves IsRemoteReady false.
                var res1 = RemoteHost.ExecuteArray(out cmdres, "gdbserver", "--help", null, null, 10000, false, capture.AppendLine);
                if (res1 != null && cmdres == 0)
                    res.IsRemoteReady = true;
            }
            catch { }
            _monitor.ReportTaskCompletion(res.IsRemoteReady);
        }
        else _monitor.SkipCurrentTask();

        string deployedTestProgram = null;

        bool testBuildFailed = false;
        try
        {
            deployedTestProgram = BuildTestProgram(_monitor, ref res);
            if (deployedTestProgram == null)
                throw new Exception("Cannot build a test program");
        }
        catch (Exception ex)
        {
            testBuildFailed = true;
            res.Exception = ex;
        }

        // By default the program runs where it was built. The deployment branch below switches
        // both the path and the controller to the target.
        string toolPath = deployedTestProgram;
        TargetController loc = ToolchainClient;

        if (RemoteHost != null && !testBuildFailed)
        {
            // If the remote directory is not writable, the user may be asked to fix ownership.
            // Declining the prompt cancels the whole probe.
            if (!PermissionChecker.IsWritable(RemoteHost, RemoteDirectory))
            {
                var permissions = PermissionChecker.GetPermissions(RemoteHost, RemoteDirectory);
                if (!string.IsNullOrEmpty(permissions.Text) && !permissions.SkipReport && !_monitor.InvokeGUIAction<bool>(() => ShowOwnershipPrompt(permissions)))
                    throw new System.OperationCanceledException();
            }

            toolPath = RemoteDirectory + "/VisualGDB_ToolchainTestProgram_Deployed";
            VisualGDBProjectHelpers.FileTransferAction act = new VisualGDBProjectHelpers.FileTransferAction() { SourceFilePath = deployedTestProgram, DestinationFilePath = toolPath };
            FileTransferHelper.TransferFileWithProgress(act, workflows, ToolchainClient, RemoteHost, capture.AppendLine, null);
            // The uploaded file and its execute bit are both verified. Either failure returns
            // immediately, and the remaining tasks are then not reported.
            if (!RemoteHost.Succeeds("test", "-f \"" + toolPath + "\"", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None))
            {
                res.Exception = new Exception(toolPath + " was successfully uploaded, but is missing on target. Please check your file system for errors.");
                return res;
            }
            if (!RemoteHost.Succeeds("chmod", "a+x '" + toolPath + "'", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None))
            {
                res.Exception = new Exception("Cannot flag " + toolPath + " as executable. Please check your access rights.");
                return res;
            }

            _monitor.ReportTaskCompletion(true);
            loc = RemoteHost;
			ToolchainClient.IsDirectory(deployedTestProgram);
        }
        else
            _monitor.SkipCurrentTask();
			
		// When all tests are skipped, only the current task is skipped here. The later tasks were
		// already flagged as skipped near the start.
		if (SkipAllTests)
		{
			_monitor.SkipCurrentTask();
		}
        else
        {
            int environmentCheckTimeout = HostHelpers.AppServices.AppSettings.Common.Other.EnvironmentCheckTimeout;
            if (!testBuildFailed)
            {
                // Each character gives a different expected exit code. For 'T' (84): 84 * 67663 =
                // 5683692, and 5683692 & 0x7F = 108. Any mismatch returns early with the exit
                // codes in the header.
                char[] chars = new char[] { 'T', 'e', 's', 't' };
                foreach (var ch in chars)
                {
                    CommandLineAction act = new CommandLineAction() { Command = toolPath, Arguments = new string(ch, 1) };
                    int cmdres;
                    var result = loc.ExecuteArray(out cmdres, act.Command, act.Arguments, null, null, 10000, false, capture.AppendLine);
                    int expectedValue = (ch * 67663) & 0x7F;
                    if (cmdres != expectedValue)
                    {
                        loc.IsDirectory(toolPath);

                        // A "cannot execute binary file" message usually points at a
                        // target-architecture mismatch, so it gets its own explanation.
                        if (ContainsOutput(result, "cannot execute binary file"))
                            res.Exception = new ToolProbeException(act, loc.RemoteSettings, "Test program cannot be started", result, cmdres, new CommandLogEntry[0]) { Header = "Please ensure that the toolchain target (e.g. ARM) is correct for " + loc.RemoteSettings.HostName };
                        else
                            res.Exception = new ToolProbeException(act, loc.RemoteSettings, "Test program appears inconsistent", result, cmdres, new CommandLogEntry[0]) { Header = $"Expected return code: {expectedValue}. Actual return code: {cmdres}." };

                        return res;
                    }
                }
                loc.IsDirectory(toolPath);
                _monitor.ReportTaskCompletion(true);
            }
            else
                _monitor.SkipCurrentTask();

            CheckRemoteSpecs(res, environmentCheckTimeout);
            _monitor.ReportTaskCompletion(true);

            // A tolerance of -1 turns off the clock-offset step. A measurement failure is only
            // logged and reported as a failed task.
            if (HostHelpers.AppServices.AppSettings.Common.SSH.ClockOffsetTolerance != -1)
            {
                try
                {
                    res.ClockOffset = MeasureClockOffset(ToolchainClient);
                    _monitor.ReportTaskCompletion(true);
                }
                catch (Exception ex)
                {
                    Logger.TraceLog.WarnException(ex, "failed to detect clock offset");
                    _monitor.ReportTaskCompletion(false);
                }
            }
            else
                _monitor.SkipCurrentTask();
        }

        return res;
    }

    /// <summary>
    /// Returns false only when the dialog is cancelled. If applying ownership fails, the error is
    /// shown but true is still returned, so the probe continues.
    /// </summary>
    bool ShowOwnershipPrompt(PermissionChecker.PermissionInfo _permissions)
    {
        using (var form = new OwnershipDialog(_permissions.Text, string.IsNullOrEmpty(_permissions.Package) ? "(unknown)" : _permissions.Package))
        {
            if (form.ShowModal() != DialogResult.OK)
                return false;
            try
            {
                PermissionChecker.ApplyOwnership(RemoteHost, RemoteDirectory, _permissions, form.EnteredText);
            }
            catch (Exception ex) { MessageDialogs.HandleException(ex); }
            return true;
        }
    }

    /// <summary>
    /// Estimates the clock offset between the local machine and _client by comparing two timestamps
    /// in one remote directory listing. One file is uploaded from a local temp directory; the other
    /// is created on the remote side with echo. It returns 0 when there is no host connection info,
    /// when environment checks are suppressed, when either file is missing from the listing, or
    /// when the difference is within tolerance.
    /// </summary>
    public static int MeasureClockOffset(TargetController _client)
    {
        var host = _client?.Backend as IHostConnectionInfo;
        if (host?.HostName == null || host.HostSettings.SuppressEnvironmentChecks)
            return 0;

        var tmpDirPath = HostHelpers.CreateTempFilePath();
        // The generated temp path is used as a directory, so any file already at that path is
        // removed first.
        if (System.IO.File.Exists(tmpDirPath))
            System.IO.File.Delete(tmpDirPath);
        System.IO.Directory.CreateDirectory(tmpDirPath);
        try
        {
            var windowsFile = Path.Combine(tmpDirPath, "TransferredFile");

            // A fresh GUID subdirectory keeps concurrent or leftover measurements from colliding.
            // It is removed with rm -rf right after the listing.
            string tmpRemoteDirectory = _client.TempDirectory + "/" + Guid.NewGuid().ToString();
            File.WriteAllText(windowsFile, "This file is used to check clock offset on " + host.SshSettings?.HostName);

            var transfer = new DeploymentPlan() { Target = tmpDirPath, Destination = tmpRemoteDirectory, Source = SyncDirection.Upload, OverwriteTrigger = QuickSyncOverwriteTrigger.Always };
            _client.Succeeds("mkdir -p \"" + tmpRemoteDirectory + "\"", "", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None);
            _client.SyncDirectoryWithReporter(transfer, null, null, null);

            _client.Succeeds("echo", "NewFile > \"" + tmpRemoteDirectory + "/CreatedFile\"", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None);

            var info = HostHelpers.AppServices.HostConnectionFactory.ListDirectory(host.HostName, tmpRemoteDirectory, null, OverwriteMode.ListOnly, null);
            _client.Succeeds("rm", "-rf \"" + tmpRemoteDirectory + "\"", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None);

            var windowsTime = info.Root?.Files?.FirstOrDefault(a => a.Name == "TransferredFile");
            var linuxTime = info.Root?.Files?.FirstOrDefault(a => a.Name == "CreatedFile");
            if (windowsTime.HasValue && linuxTime.HasValue)
            {
                int offset = linuxTime.Value.TimeOffset - windowsTime.Value.TimeOffset;
                if (Math.Abs(offset) > HostHelpers.AppServices.AppSettings.Common.SSH.ClockOffsetTolerance)
                {
                    //Round off to the nearest multiple of 30 seconds

                    int roundedMinutes = (int)(Math.Round(offset / 30.0) * 30);
                    int delta = Math.Abs(offset - roundedMinutes);
                    if (delta < HostHelpers.AppServices.AppSettings.Common.SSH.ClockOffsetTolerance)
                        offset = roundedMinutes;

                    return offset;
                }
            }
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they cannot hide the measured result or an
                // earlier exception.
                PackageDownloader.DeleteDirectory(tmpDirPath);
            }
            catch { }
        }
        return 0;
    }

    /// <summary>
    /// Compares environments on the toolchain machine and then on the target. Each is skipped when
    /// it has no host name or its checks are suppressed. A failure on the target overwrites any
    /// exception stored earlier, including one from the toolchain-machine check.
    /// </summary>
    void CheckRemoteSpecs(ToolchainTestResult _res, int _environmentCheckTimeout)
    {
        var host = ToolchainClient?.Backend as IHostConnectionInfo;
        if (host?.HostName != null && !host.HostSettings.SuppressEnvironmentChecks)
            try
            {
                var worker = host.HostName;
                _res.LocalMismatches = EnvironmentChecker.FindEnvironmentMismatches(ToolchainClient, worker, _environmentCheckTimeout);
            }
            catch (Exception ex)
            {
                _res.Exception = ex;
            }

        host = RemoteHost?.Backend as IHostConnectionInfo;
        if (host?.HostName != null && !host.HostSettings.SuppressEnvironmentChecks)
            try
            {
                var worker = host.HostName;
                _res.RemoteMismatches = EnvironmentChecker.FindEnvironmentMismatches(RemoteHost, worker, _environmentCheckTimeout);
            }
            catch (Exception ex)
            {
                _res.Exception = ex;
            }
    }

    /// <summary>
    /// The resolver may replace CompilerFlags entirely, and every later compile, link and spec dump
    /// uses the result. A null result stops the probe.
    /// </summary>
    void ImportSpecs(IBuildTask _monitor)
    {
        if (FlagsResolver != null)
            CompilerFlags = FlagsResolver.ResolveFlags(ToolchainClient, RemoteHost, mt, CompilerFlags, _monitor);
        if (CompilerFlags == null)
            throw new Exception("Cannot determine effective GCC flags");
        _monitor.ReportTaskCompletion(true);
    }

    /// <summary>
    /// On a remote toolchain machine, the GCC invocation is written to a script file and run with
    /// ${SHELL}, after sourcing the environment setup file if one is set. If the run returns null,
    /// the temp directory's permissions are checked, and the user may fix ownership, after which
    /// the script runs once more.
    /// </summary>
    protected override string[] GetDumpedGdbSettings(string _lang)
    {
        string gccContentFlags = CompilerFlags.GetEffectiveCFLAGS(true);
        if (ToolchainClient.IsLocal)
            return base.GetDumpedGdbSettings(_lang);

        string guid = "dump-gdb-settings-" + Guid.NewGuid().ToString();
        string tempdir = ToolchainClient.TempDirectory + "/VisualGDB/";

        // An empty stdin is piped into GCC, so only the flag-dependent dump output is produced.
        string arguments = "echo | " + BuildEnvironment.GCC + " " + _lang + " " + gccContentFlags;

        using (var log = Logger.ErrorLog2.CreateDebugLog())
        {
            if (!string.IsNullOrEmpty(BuildEnvironment.EnvironmentSetupFile))
                arguments = ". " + BuildEnvironment.EnvironmentSetupFile + "\n" + arguments;
			log?.Log(arguments);

            ToolchainClient.UploadTextFile(tempdir, guid, arguments);
            int cmdres;
            var res = ToolchainClient.ExecuteArray(out cmdres, "${SHELL}", tempdir + guid, null, BuildEnvironment.Environment, 10000, true, null);
            if (res == null)
            {
                var reportData = PermissionChecker.GetPermissions(ToolchainClient, tempdir);
                if (!string.IsNullOrEmpty(reportData.Text) && !reportData.SkipReport)
                {
                    using (var form = new OwnershipDialog(reportData.Text, string.IsNullOrEmpty(reportData.Package) ? "(unknown)" : reportData.Package))
                        if (form.ShowModal() == DialogResult.OK)
                            try 
                            { 
                                PermissionChecker.ApplyOwnership(ToolchainClient, tempdir, reportData, form.EnteredText);
                                res = ToolchainClient.ExecuteArray(out cmdres, "${SHELL}", tempdir + guid, null, BuildEnvironment.Environment, 10000, true, null); //Re-run the spec check
                            }
                            catch (Exception ex) { MessageDialogs.HandleException(ex); }
                }
            }

            if (res != null && log != null)
                foreach (var s in res)
                    log.Log(s);
            ToolchainClient.IsDirectory(tempdir + guid);
            return res;
        }
    }

    /// <summary>
    /// Runs the pre-build checks. First, on a remote toolchain machine, it checks that an echoed
    /// GUID comes back unchanged. Extra text such as a login banner fails this check. Next, it
    /// installs missing packages, and last it checks the target's version against the toolchain's
    /// regex. The result is the installed-package map, which is null when no packages were required
    /// or the settings are invalid.
    /// </summary>
    Dictionary<string, string> CheckConnectionsAndPackages(IBuildTask _monitor)
    {
        if (ToolchainClient != null && !ToolchainClient.IsLocal)
        {
            string marker = Guid.NewGuid().ToString();
            string echoed = ToolchainClient.ExecuteFirstLine("echo", marker, null, null, -1, true);
            if (echoed != marker)
            {
                // Only a user who asks for instructions cancels the probe. Otherwise the mismatch
                // is ignored and the checks go on.
                if (_monitor.InvokeGUIAction<bool>(() => MessageDialogs.AskWarning("Warning: your Linux machine appears to produce some extra output on SSH sessions that can confuse VisualKernel. Do you want to see instructions on fixing it?", new object[0])))
                {
                    Process.Start("http://support.example/KB/?ProblemID=motd");
                    throw new System.OperationCanceledException();
                }
            }
        }

        Dictionary<string, string> installedPackages = null;
        if (RequiredLinuxPackages != null && ToolchainClient != null && RemoteHostSettings.IsValid(ToolchainClient.RemoteSettings))
        {
            var installer = new PackageInstaller(ToolchainClient.RemoteSettings, HostHelpers.AppServices.HostConnectionFactory);
            installedPackages = installer.InstallMissingPackages(RequiredLinuxPackages.ToArray(), _monitor);
        }

        BSPEngine.Toolchain toolchain = mt?.BSPToolchain?.Toolchain;
        if (toolchain != null && toolchain.TargetVersionCheckCommand != null && toolchain.TargetVersionCheckRegex != null && RemoteHost != null && !RemoteHost.IsLocal)
        {
            // The command is split at the first space into program and arguments; the arguments
            // keep their leading space. A command with no space runs with empty arguments.
            int idx = toolchain.TargetVersionCheckCommand.IndexOf(' ');
            if (idx == -1)
                idx = toolchain.TargetVersionCheckCommand.Length;
            List<string> output = RemoteHost.ExecuteLines(toolchain.TargetVersionCheckCommand.Substring(0, idx), toolchain.TargetVersionCheckCommand.Substring(idx), null, null, -1, true);
            _monitor.AppendLogLine("Running " + toolchain.TargetVersionCheckCommand + "...");
            if (output == null)
                throw new Exception("Failed to run '" + toolchain.TargetVersionCheckCommand + "' on the target");

            // The target passes if at least one output line matches the regex. Every line is
            // logged, and the full output is put into the error message.
            bool matched = false;
            Regex rgVersion = new Regex(toolchain.TargetVersionCheckRegex);
            foreach (var line in output)
            {
                _monitor.AppendLogLine(line);
                if (rgVersion.IsMatch(line))
                    matched = true;
            }

            if (!matched)
                throw new Exception("The target system image does not match the selected toolchain:\r\n    Command: " + toolchain.TargetVersionCheckCommand + "\r\n    Output:\r\n    " + string.Join("\r\n    ", output.ToArray()) + "\r\n");
        }

        _monitor.ReportTaskCompletion(true);
        return installedPackages;
    }

    /// <summary>
    /// A null value means there is no separate target, which turns off deployment and gdbserver
    /// checks and the target environment comparison.
    /// </summary>
    protected TargetController RemoteHost;
    /// <summary>
    /// Set from the temp directory, translated through the variable manager when one is given.
    /// </summary>
    protected string RemoteDirectory;
    protected string ToolchainDirectory;
    IToolFlagsResolver FlagsResolver;
    IEnumerable<TestableLinuxPackage> RequiredLinuxPackages;
    string m_AdditionalLdFlags;
	/// <summary>
	/// When true, the run, environment and clock steps are skipped. The build and deployment steps
	/// still run.
	/// </summary>
	readonly bool SkipAllTests;
}
