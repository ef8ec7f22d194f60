using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// Debugs a native Android app on a device: finds the device and the app's process through adb
/// (launching the app when it does not run), starts the NDK's gdbserver in the app's user with
/// run-as, forwards its port and attaches the NDK's gdb to it as an AndroidGdbSession.
/// </summary>
class AndroidDebugSession : ISessionController, IDisposable
{
	readonly ProjectContext4 _Context;
	readonly AndroidDebugSubsystemSettings _Settings;
	AndroidGdbSession _Session;
	ITerminalSession _GdbServer;
	TargetController _Host;
	AdbCommand.DeviceInfo _Device;

	public AndroidDebugSession(ProjectContext4 context, AndroidDebugSubsystemSettings settings, GDBSessionLaunchOptions options)
	{
		_Context = context;
		_Settings = settings;
	}

	public event ChangeHandler SettingsChanged;

	public DebuggerSession Current => _Session;

	public bool IsReady => _Session != null && _Session.IsTransportReady && !_Session.HasGdbExited;

	/// <summary>gdb runs on this computer.</summary>
	public TargetController Target => _Host;

	public string Title => _Device == null ? _Context.ProjectName : _Context.ProjectName + " on " + _Device.Name;

	public BSPEngine.StepOverInterruptsContext StepContext => null;

	void Log(string text, OutputLineType type = OutputLineType.Info) => _Context.WriteLine(text, type);

	/// <summary>adb of the configured SDK; throws naming the SDK location when it is not there.</summary>
	static string FindAdb()
	{
		string adb = AndroidSdkTools.AdbPath;
		if (string.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath) || adb == null)
			throw new Exception("Cannot find the Android SDK: no SDK location is set in the Android settings, so adb cannot be started.");
		if (!File.Exists(adb))
			throw new Exception("Cannot find adb of the Android SDK at " + adb + ". Please check the Android SDK location in the settings.");
		return adb;
	}

	AndroidManifest LoadManifest(out string path)
	{
		path = _Context.BuildSettings?.GetManifestPath(_Context.CommandTransformer);
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			throw new Exception("Cannot find AndroidManifest.xml of the project" + (string.IsNullOrEmpty(path) ? "" : " at " + path));
		return new AndroidManifest(path, false);
	}

	/// <summary>The output lines of a shell command on the device (without the exit-code line); null when it fails.</summary>
	static List<string> Shell(AdbCommand adb, string command, string arguments)
	{
		var lines = new List<string>();
		if (!adb.RunCommand(command, arguments, null, null, adb.TargetDevice.SerialNumber, (text, type) => { lock (lines) lines.Add(text); }))
			return null;
		return lines.Where(l => !l.StartsWith("__exit_code=") && !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim()).ToList();
	}

	static int FindProcess(AdbCommand adb, string name)
	{
		var pids = Shell(adb, "pidof", name);
		int pid;
		if (pids == null || pids.Count == 0 || !int.TryParse(pids[0].Split(' ')[0], out pid))
			return 0;
		return pid;
	}

	/// <summary>Starts the app's activity ("am start"); throws with adb's output when it fails.</summary>
	void LaunchApp(AdbCommand adb, AndroidManifest manifest)
	{
		string activity = string.IsNullOrEmpty(_Settings.StartupActivity) ? manifest.LauncherActivity : _Settings.StartupActivity;
		if (string.IsNullOrEmpty(activity))
			throw new Exception("AndroidManifest.xml of " + manifest.PackageName + " names no activity to start");
		string arguments = "-n " + manifest.PackageName + "/" + activity + (string.IsNullOrEmpty(_Settings.LaunchAMStartParameters) ? "" : " " + _Settings.LaunchAMStartParameters);
		Log("am start " + arguments);
		var output = Shell(adb, "am start", arguments);
		if (output == null || output.Any(l => l.StartsWith("Error")))
			throw new Exception("Failed to start " + activity + " on " + _Device.Name + (output == null ? "" : ": " + string.Join(" ", output)));
	}

	/// <summary>
	/// The ID of the process to debug: a running instance of the app (or of the service named in
	/// the settings) when the settings say to attach to it, else a newly launched app.
	/// </summary>
	int GetProcess(AdbCommand adb, AndroidManifest manifest)
	{
		string name = string.IsNullOrEmpty(_Settings.ServiceProcessToAttach) ? manifest.PackageName : _Settings.ServiceProcessToAttach;
		int pid = FindProcess(adb, name);
		if (pid != 0)
		{
			bool attach = _Settings.AlreadyRunningDecision == VisualGDBProjectHelpers.AlreadyRunningDecision.Attach ||
				(_Settings.AlreadyRunningDecision == VisualGDBProjectHelpers.AlreadyRunningDecision.Ask && MessageDialogs.AskYesNo("{0} is already running on {1}. Attach to the running instance? (No restarts it)", name, _Device.Name));
			if (attach)
				return pid;
			Shell(adb, "am force-stop", manifest.PackageName);
		}
		else if (!string.IsNullOrEmpty(_Settings.ServiceProcessToAttach))
			throw new Exception("The service process " + name + " is not running on " + _Device.Name);

		LaunchApp(adb, manifest);
		DateTime start = DateTime.Now;
		while ((pid = FindProcess(adb, name)) == 0)
		{
			if ((DateTime.Now - start).TotalMilliseconds > _Settings.GDBServerStartupTimeout)
				throw new Exception(name + " did not start on " + _Device.Name + " within " + _Settings.GDBServerStartupTimeout + " msec");
			Thread.Sleep(200);
		}
		return pid;
	}

	static string GetArchitecture(string abi)
	{
		if (abi.StartsWith("armeabi"))
			return "arm";
		if (abi == "arm64-v8a")
			return "arm64";
		return abi;
	}

	/// <summary>The gdb of the launch settings, else the one of the NDK toolchain for the ABI.</summary>
	string FindGdb(string ndk, string abi)
	{
		if (!string.IsNullOrEmpty(_Settings.LaunchGDBSettings?.GDBExe))
			return _Context.CommandTransformer.ResolveMacros(_Settings.LaunchGDBSettings.GDBExe);
		try
		{
			string toolchain = new ToolchainRegistry(ndk).FindToolchain(abi, _Settings.ToolchainWithGDB, null);
			string gdb = toolchain == null ? null : Directory.GetFiles(Path.Combine(toolchain, "prebuilt"), "*-gdb.exe", SearchOption.AllDirectories).FirstOrDefault();
			if (gdb == null)
				gdb = Directory.GetFiles(Path.Combine(ndk, "prebuilt"), "gdb.exe", SearchOption.AllDirectories).FirstOrDefault();
			if (gdb != null)
				return gdb;
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
		throw new Exception("Cannot find gdb for " + abi + " in the Android NDK at " + ndk + ". Please check the NDK location in the settings or set GDB in the debug settings.");
	}

	/// <summary>
	/// Starts gdbserver in the app's user (run-as) attached to the process, listening on the
	/// remote port; with the run-as workaround the app starts it itself and nothing is started.
	/// </summary>
	void StartGdbServer(string adbPath, AdbCommand adb, string package, int pid, string abi)
	{
		if (_Settings.EnableRunAsWorkaround)
		{
			Log("gdbserver is started by the app (run-as workaround)");
			return;
		}

		string local = string.IsNullOrEmpty(_Settings.GDBServer) ? NdkTools.BuildGdbServerPath(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath, GetArchitecture(abi)) : _Context.CommandTransformer.ResolveMacros(_Settings.GDBServer);
		if (local == null || !File.Exists(local))
			throw new Exception("Cannot find gdbserver for " + abi + (local == null ? " (no Android NDK location is set)" : " at " + local));

		const string pushed = "/data/local/tmp/vgdb-gdbserver";
		adb.FilePush(local, pushed, _Device, (text, type) => Log(text, type));
		Shell(adb, "chmod", "755 " + pushed);
		// run-as starts in the app's data folder, where the app's user may run the copy.
		if (Shell(adb, "run-as", package + " cp " + pushed + " gdbserver") == null || Shell(adb, "run-as", package + " chmod 700 gdbserver") == null)
			throw new Exception("Cannot copy gdbserver into the folder of " + package + " with run-as. Is the app built as debuggable?");

		var command = new CommandLineAction { Command = adbPath, Arguments = "-s " + _Device.SerialNumber + " shell run-as " + package + " ./gdbserver :" + _Settings.RemotePort + " --attach " + pid };
		Log(command.Command + " " + command.Arguments);
		bool launcherMissing;
		_GdbServer = new ProcessExitTracker(command, "gdbserver", null, false, out launcherMissing, true, false) { l_2 = true };
		_Context.Consoles.RegisterConsole(ConsoleManager.ConsoleType.GdbServer, ConsoleManager.MessageSource.GdbStub, _GdbServer, null);

		var server = new LaunchResult(null)
		{
			tool = _GdbServer,
			settings = new VisualGDBProjectHelpers.CommonGDBServerSettings { SuccessfullyStartedRegex = "Listening on port", StartTimeout = _Settings.GDBServerStartupTimeout }
		};
		GdbDebugSession2.WaitForServerStart(server);
		if (!_GdbServer.IsRunning)
			throw new Exception("gdbserver exited on " + _Device.Name + ": " + _GdbServer.AllText);
		if (_Settings.AdditionalGDBServerStartupDelay > 0)
			Thread.Sleep(_Settings.AdditionalGDBServerStartupDelay);
	}

	/// <summary>
	/// The session start: the SDK's adb, the device, the app's package and process, gdbserver on
	/// the device and its forwarded port, then gdb with the app's symbols attached to it.
	/// </summary>
	public void ApplySettings(DebugCustomizationSettings customization, bool needToReset)
	{
		string adbPath = FindAdb();
		_Device = DeviceActions.GetDeviceFromAndroidTargetName(_Settings.PreferredDevice);
		var adb = new AdbCommand(adbPath, _Device);
		Log("Debugging on " + _Device.Name);

		string abi = Shell(adb, "getprop", "ro.product.cpu.abi")?.FirstOrDefault();
		string api = Shell(adb, "getprop", "ro.build.version.sdk")?.FirstOrDefault();
		if (string.IsNullOrEmpty(abi))
			throw new Exception("Cannot read the ABI of " + _Device.Name);

		string manifestPath;
		var manifest = LoadManifest(out manifestPath);
		string package = manifest.PackageName;
		if (!manifest.HasPermission("android.permission.INTERNET"))
			Log("AndroidManifest.xml does not ask for android.permission.INTERNET, so gdbserver may not be able to listen on a port in the app's user.", OutputLineType.Warning);
		int pid = GetProcess(adb, manifest);
		Log(package + " runs as process " + pid);

		string ndk = HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath;
		string gdb = FindGdb(ndk, abi);
		StartGdbServer(adbPath, adb, package, pid, abi);
		if (!adb.ForwardTcpPort(_Settings.LocalPort, _Settings.RemotePort))
			throw new Exception("Cannot forward port " + _Settings.LocalPort + " to port " + _Settings.RemotePort + " of " + _Device.Name);

		// The system's app_process, linker and libc come from the device (kept in a per-device
		// cache), the app's libraries with symbols from the ndk-build output beside the manifest.
		string appProcess = _Settings.AppProcess == AppProcessExecutableType.Explicit32Bit ? "app_process32" : _Settings.AppProcess == AppProcessExecutableType.Explicit64Bit ? "app_process64" : "app_process";
		bool is64 = abi.Contains("64");
		var cache = new DeviceCache(_Device.SerialNumber, abi, api);
		foreach (string file in new[] { "/system/bin/" + appProcess, is64 ? "/system/bin/linker64" : "/system/bin/linker", (is64 ? "/system/lib64" : "/system/lib") + "/libc.so" })
			cache.EnsureDownloaded(file, adb);
		string projectDir = Path.GetDirectoryName(manifestPath);
		var launch = new DeviceActions.LaunchSettings
		{
			Device = _Device,
			PackageName = package,
			AdbProcessID = pid,
			Port = _Settings.LocalPort,
			AdbPort = _Settings.LocalPort,
			ApplicationSymbolsPath = Path.Combine(projectDir, "obj\\local\\" + abi),
			ExecutablesDir = Path.Combine(projectDir, "libs\\" + abi),
			Process = _GdbServer,
		};

		_Host = new TargetController(new LocalTarget());
		var gdbSettings = _Settings.AdditionalGDBSettings;
		_Session = new AndroidGdbSession(gdbSettings, launch, gdbSettings.EnableAsyncExecutionMode && _Settings.EnableThreadNameWatcher, !_Settings.EnableRunAsWorkaround, _Settings.SharedLibraryBreakpointWorkaroundMode, null);
		SettingsChanged?.Invoke(_Session);
		var command = new CommandLineAction { Command = gdb, Arguments = "--interpreter mi", WorkingDirectory = projectDir, Environment = _Settings.LaunchGDBSettings?.GDBEnvironment };
		Log(command.Command + " " + command.Arguments);
		var gdbProcess = new AsyncCommandRunner(command, _Session, ProjectInfo2.FindAgentExecutable(false), _Settings.GenerateCtrlBreakInsteadOfCtrlC, _Context, false);
		gdbProcess.Start();
		_Session.AttachTransport(gdbProcess, false);
		if (gdbSettings.EnableAsyncExecutionMode)
			_Session.ReplaceStopHandler(new InterruptCommand(_Session));

		string searchPath = string.Join(";", new[] { launch.ApplicationSymbolsPath, cache.CacheDirectory, _Settings.AdditionalSearchPath }.Where(p => !string.IsNullOrEmpty(p)));
		_Session.ExecuteCommand("-file-exec-and-symbols \"{0}\"", Path.Combine(cache.CacheDirectory, appProcess).Replace('\\', '/'));
		_Session.ExecuteCommand("-gdb-set solib-search-path {0}", searchPath.Replace('\\', '/'));

		var startup = _Settings.AdditionalStartupCommands;
		foreach (string c in startup.GDBPreStartupCommands ?? new string[0])
			_Session.ExecuteUserCommand(_Context.CommandTransformer.ResolveMacros(c));
		_Session.BeginStartupWait("Attaching to " + package);
		try
		{
			if (!_Session.ConnectToRemoteTarget(_Settings.LocalPort))
				throw new Exception("gdb could not connect to gdbserver on port " + _Settings.LocalPort);
		}
		finally
		{
			_Session.EndStartupWait();
		}
		foreach (string c in startup.GDBStartupCommands ?? new string[0])
			_Session.ExecuteUserCommand(_Context.CommandTransformer.ResolveMacros(c));
		_Session.StartupCommands = startup.GDBFinalizationCommands;
	}

	/// <summary>gdbserver stops the app when it attaches; the session goes on from there.</summary>
	public void Reset()
	{
		string error;
		if (!_Session.ResumeContinue(out error))
			throw new Exception(error);
	}

	/// <summary>Without debugging, the app is started on the device; adb's output goes to the log.</summary>
	public void RunLaunchCommand(GdbConsoleLog log)
	{
		_Device = DeviceActions.GetDeviceFromAndroidTargetName(_Settings.PreferredDevice);
		var adb = new AdbCommand(FindAdb(), _Device);
		string manifestPath;
		LaunchApp(adb, LoadManifest(out manifestPath));
		log?.AddLine(null, ToggleState.Off, TokenKind.String, "Started on " + _Device.Name, null, DateTime.Now);
	}

	public void Refresh()
	{
	}

	public IEnumerable<IHighLevelLanguageEngine> GetLanguageEngines()
	{
		return null;
	}

	public void TryGetRange(int threadId, int register, out uint result)
	{
		DebugSubsystemBase.ReadRegister(_Session, threadId, register, out result);
	}

	/// <summary>The gdb session ends gdbserver with itself; gdbserver alone is ended when gdb never started.</summary>
	public void Dispose()
	{
		if (_Session != null)
			_Session.Dispose();
		else
			_GdbServer?.Dispose();
		_Host?.Dispose();
	}
}
