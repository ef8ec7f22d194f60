using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia;

namespace VisualGDB.VM
{
	/// <summary>
	/// Sets up a VMware machine for kernel debugging: its .vmx file gets the GDB stub switched on,
	/// and once the machine runs again, the stub's port is read back from the machine's vmware.log.
	/// The request names the .vmx file (Name) and whether the guest is 64-bit (IsEnabled).
	/// </summary>
	public class VMWareHelpers
	{
		/// <summary>The log line in which the stub reports its port; group 1 is the port.</summary>
		readonly SerializableRegex _ListeningLine;

		public VMWareHelpers(SerializableRegex listeningLine)
		{
			_ListeningLine = listeningLine;
		}

		static string StubKey(bool is64Bit) => "debugStub.listen.guest" + (is64Bit ? "64" : "32");

		/// <summary>
		/// Switches the GDB stub on in the machine's .vmx file (the machine must be stopped or
		/// suspended, or VMware writes its own copy back). Other lines stay as they are; a key
		/// that is there already gets the new value.
		/// </summary>
		public static void Install(BuildOptions request)
		{
			string vmx = request.Name ?? throw new ArgumentException("No VMware machine file given");
			var lines = File.ReadAllLines(vmx).ToList();
			SetValue(lines, StubKey(request.IsEnabled), "TRUE");
			// Breakpoints set by the debugger are hidden from the guest, so its own integrity
			// checks do not see them.
			SetValue(lines, "debugStub.hideBreakpoints", "TRUE");
			File.WriteAllLines(vmx, lines.ToArray(), new UTF8Encoding(false));
		}

		static void SetValue(List<string> lines, string key, string value)
		{
			string line = key + " = \"" + value + "\"";
			for (int i = 0; i < lines.Count; i++)
			{
				int eq = lines[i].IndexOf('=');
				if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.InvariantCultureIgnoreCase))
				{
					lines[i] = line;
					return;
				}
			}
			lines.Add(line);
		}

		/// <summary>The log VMware writes beside the machine's .vmx file while it runs.</summary>
		public static string AutoInstallVMLogFilePath(string vmxFile)
		{
			return Path.Combine(Path.GetDirectoryName(vmxFile), "vmware.log");
		}

		/// <summary>
		/// The port the machine's GDB stub listens on, from the last report in its log (a report
		/// naming the guest's bitness wins over one that names none); 0 while none is there.
		/// </summary>
		public int DetectDebugPort(string vmxFile, bool is64Bit)
		{
			string log = AutoInstallVMLogFilePath(vmxFile);
			if (!File.Exists(log))
				return 0;

			string[] lines;
			// VMware keeps the log open for writing while the machine runs.
			using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var reader = new StreamReader(stream))
				lines = reader.ReadToEnd().Split('\n');

			string wanted = is64Bit ? "64" : "32", other = is64Bit ? "32" : "64";
			int port = 0;
			foreach (var line in lines)
			{
				var match = _ListeningLine.Match(line);
				if (!match.Success || match.Groups.Length < 2 || !int.TryParse(match.Groups[1].Content, out int found))
					continue;
				if (line.Contains("guest" + other) && !line.Contains("guest" + wanted))
					continue;
				port = found;
			}
			return port;
		}
	}
}
