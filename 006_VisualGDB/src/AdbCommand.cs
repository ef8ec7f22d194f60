using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VisualGDB.Backend;
using ZalmeZa.Commands;

/// <summary>
/// Runs the Android Debug Bridge (adb) of the Android SDK: lists the connected devices, runs
/// shell commands on a device, copies files to and from it, forwards ports and reads its log
/// (LogCat). Commands go to TargetDevice unless a device is given with the call; with neither,
/// adb picks the only connected device.
/// </summary>
public partial class AdbCommand
{
	/// <summary>A device adb reports as connected.</summary>
	public class DeviceInfo
	{
		/// <summary>The serial number adb names the device by ("emulator-5554").</summary>
		public string m_name;
		/// <summary>The Android version the device runs ("9").</summary>
		public string m_version;
		/// <summary>The model name, for the user ("Pixel 3").</summary>
		public string m_name_sub;

		public string Name => string.IsNullOrEmpty(m_name_sub) ? m_name : m_name_sub + " (" + m_name + ")";

		/// <summary>The serial number that adb's -s option takes.</summary>
		public string SerialNumber => m_name;

		public override string ToString() => Name;
	}

	/// <summary>Log priorities, in the order of the LogCat window's level filter.</summary>
	public enum LogLevel
	{
		Verbose,
		Debug,
		Info,
		Warn,
		Error,
		Assert,
	}

	/// <summary>One line of the device log.</summary>
	public class LogEntry
	{
		public LogLevel Level;
		public string Time;
		public string PID;
		public string TID;
		public string Tag;
		public string Message;

		public override string ToString() => string.Format("{0} {1} {2} {3} {4}: {5}", Time, PID, TID, FormatLogLevel(Level), Tag, Message);
	}

	/// <summary>
	/// A running "adb logcat" that passes the device log to a LogCat window line by line, in the
	/// "threadtime" format the window parses (date, time, PID, TID, level, tag, message).
	/// </summary>
	public class LogcatSession : DeviceSession
	{
		readonly AdbCommand _Adb;
		readonly DeviceInfo _Device;

		public LogcatSession(AdbCommand adb, DeviceInfo device, ControllerBase controller)
			: base(adb.AdbPath, adb.DeviceArguments(device) + "logcat -v threadtime", null, null, controller, null, false, null, true)
		{
			_Adb = adb;
			_Device = device;
		}

		public DeviceInfo Device => _Device;

		public void StartLogCatMonitor() => Start();

		/// <summary>A new, not yet started session of the same device that reports to <paramref name="controller"/>.</summary>
		public LogcatSession UpgradeSessionType(ControllerBase controller) => new LogcatSession(_Adb, _Device, controller);
	}

	/// <summary>The full path of adb.exe.</summary>
	public readonly string AdbPath;

	/// <summary>The device the calls without a device of their own go to; null lets adb pick the only one.</summary>
	public DeviceInfo TargetDevice { get; set; }

	public AdbCommand(string adbPath, DeviceInfo targetDevice)
	{
		AdbPath = adbPath ?? throw new ArgumentNullException(nameof(adbPath));
		TargetDevice = targetDevice;
	}

	static string Quote(string arg)
	{
		if (arg == null)
			return "\"\"";
		if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
			return arg;
		return "\"" + arg.Replace("\"", "\\\"") + "\"";
	}

	/// <summary>"-s serial " for the device, or for TargetDevice when none is given; empty when neither is set.</summary>
	string DeviceArguments(DeviceInfo device)
	{
		string serial = (device ?? TargetDevice)?.m_name;
		return string.IsNullOrEmpty(serial) ? "" : "-s " + Quote(serial) + " ";
	}

	string DeviceArguments(string deviceName)
	{
		if (string.IsNullOrEmpty(deviceName))
			return DeviceArguments((DeviceInfo)null);
		return "-s " + Quote(deviceName) + " ";
	}

	/// <summary>
	/// Runs adb with <paramref name="arguments"/> and waits for it. Every output line goes to
	/// <paramref name="output"/> (error output as errors) and is returned in <paramref name="lines"/>.
	/// </summary>
	int Run(string arguments, OutputLineHandler2 output, out List<string> lines)
	{
		var collected = new List<string>();
		var info = new ProcessStartInfo(AdbPath, arguments)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = Encoding.UTF8,
		};

		using (var process = new Process { StartInfo = info })
		{
			process.OutputDataReceived += (s, e) =>
			{
				if (e.Data == null)
					return;
				lock (collected)
					collected.Add(e.Data);
				output?.Invoke(e.Data, OutputLineType.Raw);
			};
			process.ErrorDataReceived += (s, e) =>
			{
				if (e.Data == null)
					return;
				lock (collected)
					collected.Add(e.Data);
				output?.Invoke(e.Data, OutputLineType.RawStderr);
			};

			try
			{
				process.Start();
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to start " + AdbPath + ": " + ex.Message, ex);
			}
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			process.WaitForExit();
			lines = collected;
			return process.ExitCode;
		}
	}

	int Run(string arguments, OutputLineHandler2 output = null)
	{
		List<string> lines;
		return Run(arguments, output, out lines);
	}

	/// <summary>
	/// The devices that are connected and ready ("adb devices -l"), each with its Android version.
	/// Devices that are offline or not authorized are left out.
	/// </summary>
	public List<DeviceInfo> GetDevices()
	{
		List<string> lines;
		if (Run("devices -l", null, out lines) != 0)
			throw new Exception("Failed to list Android devices: " + string.Join(" ", lines));

		var result = new List<DeviceInfo>();
		var modelRegex = new Regex(@"\bmodel:([^ ]+)");
		foreach (var line in lines)
		{
			if (line.StartsWith("List of devices") || line.StartsWith("*"))
				continue;
			var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 2 || parts[1] != "device")
				continue;

			var device = new DeviceInfo { m_name = parts[0] };
			var model = modelRegex.Match(line);
			if (model.Success)
				device.m_name_sub = model.Groups[1].Value.Replace('_', ' ');

			List<string> version;
			if (Run(DeviceArguments(device) + "shell getprop ro.build.version.release", null, out version) == 0)
				device.m_version = version.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
			result.Add(device);
		}
		return result;
	}

	/// <summary>
	/// Runs <paramref name="command"/> in a shell on the device, in <paramref name="workingDirectory"/>
	/// and with the variables of <paramref name="environment"/> set. False when adb or the command fails.
	/// </summary>
	public bool RunCommand(string command, string arguments, string workingDirectory, ModifiedEnvirionment environment, string deviceName, OutputLineHandler2 output)
	{
		var script = new StringBuilder();
		if (!string.IsNullOrEmpty(workingDirectory))
			script.Append("cd '" + workingDirectory.Replace("'", "'\\''") + "' && ");
		if (environment?.Records != null)
			foreach (var record in environment.Records)
				if (record.Value != null)
					script.Append("export " + record.VariableName + "='" + record.Value.Replace("'", "'\\''") + "' && ");
		script.Append(command);
		if (!string.IsNullOrEmpty(arguments))
			script.Append(" " + arguments);
		// The shell's exit code is echoed, because older adb versions do not return it.
		script.Append("; echo __exit_code=$?");

		List<string> lines;
		int code = Run(DeviceArguments(deviceName) + "shell " + Quote(script.ToString()), output, out lines);
		if (code != 0)
			return false;
		var exitLine = lines.LastOrDefault(l => l.StartsWith("__exit_code="));
		return exitLine != null && exitLine.Trim() == "__exit_code=0";
	}

	/// <summary>Copies a local file or folder to the device ("adb push"); throws when it fails.</summary>
	public void FilePush(string localPath, string remotePath, DeviceInfo device, OutputLineHandler2 output)
	{
		if (Run(DeviceArguments(device) + "push " + Quote(localPath) + " " + Quote(remotePath), output) != 0)
			throw new Exception(string.Format("Failed to copy {0} to {1} on the Android device", localPath, remotePath));
	}

	/// <summary>Copies a file or folder from the device ("adb pull"); throws when it fails.</summary>
	public void FilePull(string remotePath, string localPath, DeviceInfo device, OutputLineHandler2 output)
	{
		if (Run(DeviceArguments(device) + "pull " + Quote(remotePath) + " " + Quote(localPath), output) != 0)
			throw new Exception(string.Format("Failed to copy {0} from the Android device to {1}", remotePath, localPath));
	}

	/// <summary>Copies a file from the device to a local path, creating the local folder.</summary>
	public void Download(string remotePath, string localPath, OutputLineHandler2 output, DeviceInfo device)
	{
		string dir = Path.GetDirectoryName(localPath);
		if (!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);
		FilePull(remotePath, localPath, device, output);
	}

	/// <summary>
	/// Copies <paramref name="files"/> from <paramref name="localDirectory"/> to the same relative
	/// places below <paramref name="remoteDirectory"/>. Stops at the first file that fails and
	/// returns false.
	/// </summary>
	public bool CopyDirectoryToTarget(IEnumerable<LocalUploadFile> files, string localDirectory, string remoteDirectory, string deviceName, OutputLineHandler2 output)
	{
		string deviceArgs = DeviceArguments(deviceName);
		foreach (var file in files ?? Enumerable.Empty<LocalUploadFile>())
		{
			string relativePath = MeldeTia.Tools.PathUtils.GetRelativePath(localDirectory, file.localPath, true).Replace('\\', '/');
			string remotePath = remoteDirectory.TrimEnd('/') + "/" + relativePath;
			if (Run(deviceArgs + "push " + Quote(file.localPath) + " " + Quote(remotePath), output) != 0)
			{
				output?.Invoke("Failed to copy " + file.localPath + " to " + remotePath, OutputLineType.Error);
				return false;
			}
		}
		return true;
	}

	/// <summary>Opens a console window with an interactive shell on the device.</summary>
	public void OpenLinuxShell(DeviceInfo device)
	{
		Process.Start(new ProcessStartInfo(AdbPath, DeviceArguments(device) + "shell") { UseShellExecute = true });
	}

	/// <summary>
	/// The lines of /proc/&lt;pid&gt;/&lt;mapName&gt; of a process on TargetDevice ("maps" gives its
	/// memory map). The file is read as the application's own user when the package is given,
	/// since other users may not read it. Null when it cannot be read.
	/// </summary>
	public string[] GetProcessMemoryMap(string packageName, int processId, string mapName)
	{
		string path = "/proc/" + processId + "/" + mapName;
		List<string> lines;
		if (!string.IsNullOrEmpty(packageName) && Run(DeviceArguments((DeviceInfo)null) + "shell run-as " + packageName + " cat " + path, null, out lines) == 0 && lines.Count > 0 && !lines[0].StartsWith("run-as:"))
			return lines.ToArray();
		if (Run(DeviceArguments((DeviceInfo)null) + "shell cat " + path, null, out lines) == 0 && lines.Count > 0 && !lines[0].Contains("No such file") && !lines[0].Contains("Permission denied"))
			return lines.ToArray();
		return null;
	}

	/// <summary>Forwards the local TCP port to the abstract Unix socket <paramref name="socketName"/> on the device.</summary>
	public bool SetupForwardingWithADB(int localPort, string socketName)
	{
		return Run(DeviceArguments((DeviceInfo)null) + "forward tcp:" + localPort + " localabstract:" + socketName) == 0;
	}

	/// <summary>Forwards the local TCP port to a TCP port on the device ("adb forward tcp:L tcp:R").</summary>
	public bool ForwardTcpPort(int localPort, int remotePort)
	{
		return Run(DeviceArguments((DeviceInfo)null) + "forward tcp:" + localPort + " tcp:" + remotePort) == 0;
	}

	/// <summary>The level of a LogCat priority letter (V, D, I, W, E, F or A); unknown letters count as verbose.</summary>
	public static LogLevel ParseLogLevel(string text)
	{
		switch ((text ?? "").Trim().ToUpperInvariant())
		{
			case "D": return LogLevel.Debug;
			case "I": return LogLevel.Info;
			case "W": return LogLevel.Warn;
			case "E": return LogLevel.Error;
			case "F":
			case "A": return LogLevel.Assert;
			default: return LogLevel.Verbose;
		}
	}

	public static string FormatLogLevel(LogLevel level) => level.ToString().ToLowerInvariant();

	/// <summary>The text color of a log line of the level.</summary>
	public static Color GetLogLineColor(LogLevel level)
	{
		switch (level)
		{
			case LogLevel.Verbose: return Color.Gray;
			case LogLevel.Debug: return Color.DarkBlue;
			case LogLevel.Info: return Color.DarkGreen;
			case LogLevel.Warn: return Color.DarkOrange;
			case LogLevel.Error: return Color.Red;
			default: return Color.DarkRed;
		}
	}
}
