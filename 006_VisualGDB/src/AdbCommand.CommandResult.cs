using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend;

public partial class AdbCommand
{
	/// <summary>
	/// Access to the files of one Android device for the remote file dialogs: the commands they
	/// list folders with run in a shell on the device through adb, and RootOfMappedFolder names
	/// the device (the dialogs' title and the key their last folder is remembered under).
	/// </summary>
	public class CommandResult
	{
		readonly AdbCommand _Adb;
		readonly string _DeviceName;

		CommandResult(AdbCommand adb, string deviceName)
		{
			_Adb = adb;
			_DeviceName = deviceName;
		}

		/// <summary>The access to the device with this serial number (null: the only connected device).</summary>
		public static CommandResult Get(string deviceName) => new CommandResult(new AdbCommand(AndroidSdkTools.AdbPath, null), deviceName);

		public string RootOfMappedFolder => _DeviceName;

		/// <summary>
		/// Runs the command in a shell on the device and waits for it; the session handed back holds
		/// its output lines, its error lines and its exit code.
		/// </summary>
		public void Handle(string command, string arguments, ref ILogSession session)
		{
			var result = new DeviceCommandOutput();
			string script = command + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments) + "; echo " + ExitCodeMarker + "$?";
			int adbExitCode = _Adb.Run(_Adb.DeviceArguments(_DeviceName) + "shell " + Quote(script), (line, type) =>
			{
				if (type == OutputLineType.RawStderr)
					result.Errors.Add(line);
				else
					result.Entries.Add(line);
			}, out List<string> ignored);

			// Older adb versions do not pass on the exit code of the shell, so the shell echoes it.
			string exitLine = result.Entries.LastOrDefault(l => l.StartsWith(ExitCodeMarker));
			if (exitLine != null)
			{
				result.Entries.Remove(exitLine);
				result.Count = int.TryParse(exitLine.Substring(ExitCodeMarker.Length).Trim(), out int code) ? code : -1;
			}
			else
				result.Count = adbExitCode != 0 ? adbExitCode : -1;
			session = result;
		}

		const string ExitCodeMarker = "__exit_code=";
	}

	/// <summary>The output of a command that has run to its end on a device.</summary>
	class DeviceCommandOutput : ILogSession
	{
		public readonly List<string> Errors = new List<string>();

		/// <summary>The exit code of the command.</summary>
		public int Count { get; set; }

		/// <summary>The command has ended already, so there is nothing to wait for.</summary>
		public bool TryWrite(int index) => true;

		public List<string> Entries { get; } = new List<string>();

		/// <summary>The error lines, joined with "\n".</summary>
		public string FilePath => string.Join("\n", Errors);

		/// <summary>The command has ended, so its input is gone; text sent to it is dropped.</summary>
		public void Append(string text)
		{
		}

		public void Dispose()
		{
		}
	}
}
