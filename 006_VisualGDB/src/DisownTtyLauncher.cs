/*
 * Starts a program on the target that runs a small helper binary, which reports back the terminal
 * device it opened. EnsureDTTYBinary makes sure the helper exists in the target temp directory,
 * uploading its C source and compiling it with gcc when missing. LaunchDisowned then starts the
 * program and polls a session file written by the helper until it yields a process ID and a device
 * path.
 */
using System;
using System.Linq;
using System.IO;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

internal class DisownTtyLauncher
{
	public const string HelperRevision = "r1";

	static string EnsureDTTYBinary(TargetController con)
	{
		var src = HostHelpers.GetTargetToolPath("DisownTTY.c");
		if (!File.Exists(src))
			throw new Exception(src + " not found!");
		// The revision suffix in the binary name means a new revision is built afresh instead of
		// reusing an older binary.
		var bin = con.TempDirectory + @"/VisualGDB-DisownTTY-" + HelperRevision;
		if (!con.Succeeds("test", " -e " + bin, null, null, null, -1, CommandFlags.None)){
			if (!con.TransferFiles("", new[] { new LocalUploadFile(bin + ".c", src) }, null, null, null, null))
				throw new Exception("Cannot upload the sources for the DisownTTY helper program");
			if (!con.Succeeds("gcc", string.Format("{0}.c -o {0} && rm {0}.c", bin), null, null, null, -1, CommandFlags.None))
				throw new Exception("Cannot compile the DisownTTY helper program");
			if (!con.Succeeds("test", "-e " + bin, null, null, null, -1, CommandFlags.None))
				throw new Exception("Cannot find the compiler DisownTTY helper program");
		}

		return bin;
	}

	internal static string LaunchDisowned(TargetController con, ProcessOutputStream file, string processName, ModifiedEnvirionment env)
	{
		string newtty = null;
		string tmpdir = con.TempDirectory;
		string test = "/VisualGDBSession-DisownTTY";
		int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
		// The name carries the local process ID, e.g. "<temp>/VisualGDBSession-DisownTTY4242.tty",
		// so sessions from different local processes read different files.
		string ttyFile = tmpdir + test + pid + ".tty";

		string helperBin = EnsureDTTYBinary(con);

		ISession process = con.StartCapturedProcess(file, processName, string.Format("-e '{0} {1}'", helperBin, ttyFile), null, env, CommandFlags.None);
		if (process == null)
			return null;
		try{
			var start = DateTime.Now;
			while ((DateTime.Now - start).TotalSeconds < 10){
				var content = con.ExecuteLines("cat", ttyFile, null, null, -1, true);
				if (!file.IsRunning){
					file.TextReceived("VisualKernel: cannot start " + processName + ".\nEnsure that you have X11 installed and configured.", ReceiveSource.Stderr2);
					return null;
				}

				// A first line such as "+4321|/dev/pts/3" parses to PID 4321 and device
				// "/dev/pts/3". A missing '+', a missing '|' or a non-numeric PID is raised as a
				// helper error.
				if (content != null && content.Count >= 1){
					var str = content[0];
					if (string.IsNullOrEmpty(str))
						throw new Exception("Unexpected output from DisownTTY");
					if (str[0] != '+')
						throw new Exception("DisownTTY reported an error: " + str);

					str = str.Substring(1);
					var sepOff = str.IndexOf('|');
					if (sepOff == -1)
						throw new Exception("DisownTTY reported an error: " + str);
					var xtermPid = 0;
					if (!int.TryParse(str.Substring(0, sepOff), out xtermPid))
						throw new Exception("DisownTTY reported an error: " + str);

					newtty = str.Substring(sepOff + 1);

					// Ties the spawned program's lifetime to the session: its PID is killed when
					// SessionEnded fires.
					EventHandler killXterm = delegate {
						try{
							con.Succeeds("kill", xtermPid.ToString(), null, null, null, -1, CommandFlags.None);
						} catch{ //just ignore any errors
						}
					};

					file.SessionEnded += killXterm;

					break;
				}
			}

			if (newtty != null){
				file.HelperCommand = process;
				return newtty;
			}

			// No device was reported within 10 seconds, so the started process is disposed and
			// null returned.
			process.Dispose();
			return null;
		} finally{
			con.IsDirectory(ttyFile);
		}
	}
}
