using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB.Backend;

/// <summary>
/// Android device actions shared by the Android pages, the logcat window and the custom
/// actions: picking the device to work with, clearing its log and starting the SDK manager.
/// </summary>
internal static class DeviceActions
{
	/// <summary>
	/// What a debug session knows about the app it debugs: the device it runs on and the process
	/// ID of the app there (0 when unknown).
	/// </summary>
	public class LaunchSettings
	{
		public AdbCommand.DeviceInfo Device;
		public string PackageName;
		/// <summary>The app's process ID on the device; 0 when unknown.</summary>
		public int AdbProcessID;
		/// <summary>The local port forwarded to the device's gdbserver platform.</summary>
		public int Port;
		/// <summary>The local port forwarded to the app's gdbserver.</summary>
		public int AdbPort;
		/// <summary>Where the app's native libraries with symbols are on this machine.</summary>
		public string ApplicationSymbolsPath;
		public string ExecutablesDir;
		/// <summary>The Java side to resume once the native side is attached; null when none waits.</summary>
		public AndroidDebugLaunch.LaunchConfiguration JavaDebugTarget;
		/// <summary>The linker breakpoint of the dynamic library workaround; null when not used.</summary>
		public LinkerBreakpoint Breakpoint;
		/// <summary>The program started on the device for the session (gdbserver); the session ends it when it ends.</summary>
		public ITerminalSession Process;
		/// <summary>The IDs of the processes the app starts that the session expects to see (its threads are named after them).</summary>
		public HashSet<int> ExpectedChildProcesses = new HashSet<int>();
	}

	/// <summary>
	/// Where the dynamic linker is stopped to load the app's libraries: the file offsets of the
	/// linker's entry points (original, subProgramStart) and the run-time addresses they map to
	/// in the app's process (main, subprogram; 0 until mapped).
	/// </summary>
	public class LinkerBreakpoint
	{
		public uint original;
		public uint subProgramStart;
		public uint main;
		public uint subprogram;
	}

	/// <summary>
	/// Starts the Android SDK manager of the configured SDK.
	/// </summary>
	public static void RunSDKManager()
	{
		string path = AndroidSdkTools.SdkManagerPath;
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			throw new Exception("Could not find the Android SDK manager. Please check the Android SDK location in the settings.");
		Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true });
	}

	/// <summary>
	/// Lets the user pick one of the connected devices and shows its log in the logcat window; a
	/// cancelled selection keeps the current device.
	/// </summary>
	public static void SelectDevice(LogcatControl logcat)
	{
		var devices = new AdbCommand(AndroidSdkTools.AdbPath, null).GetDevices();
		if (devices == null || devices.Count == 0)
			throw new Exception("No Android devices are connected");
		var device = DeviceSelectionForm.SelectDevice(devices, out bool _, false);
		if (device != null)
			logcat.Device = device;
	}

	/// <summary>
	/// Clears the log buffer of the device (adb logcat -c).
	/// </summary>
	public static void ClearLogcat(AdbCommand.DeviceInfo device)
	{
		if (device == null)
			throw new Exception("No Android device is selected");
		var errors = new List<string>();
		var adb = new AdbCommand(AndroidSdkTools.AdbPath, null);
		if (!adb.RunCommand("logcat", "-c", null, null, device.SerialNumber, (text, type) => { if (type == OutputLineType.Error) errors.Add(text); }))
			throw new Exception("Failed to clear the log of " + device.Name + (errors.Count > 0 ? ": " + string.Join(Environment.NewLine, errors) : ""));
	}

	/// <summary>
	/// The device a custom action names (by serial number or device name). Without a name, the
	/// only connected device, or the one the user picks when several are connected.
	/// </summary>
	public static AdbCommand.DeviceInfo GetDeviceFromAndroidTargetName(string name)
	{
		var devices = new AdbCommand(AndroidSdkTools.AdbPath, null).GetDevices() ?? new List<AdbCommand.DeviceInfo>();
		if (devices.Count == 0)
			throw new Exception("No Android devices are connected");

		if (string.IsNullOrEmpty(name))
		{
			if (devices.Count == 1)
				return devices[0];
			return DeviceSelectionForm.SelectDevice(devices, out bool _, false) ?? throw new OperationCanceledException();
		}

		return devices.FirstOrDefault(d => string.Equals(d.SerialNumber, name, StringComparison.OrdinalIgnoreCase))
			?? devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
			?? throw new Exception("The Android device " + name + " is not connected");
	}
}
