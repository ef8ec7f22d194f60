/*
 * Finds running processes on a target by executable name and kills them after asking the user, and
 * moves aside local files that can't be overwritten. PIDs come from pidof, or from pgrep when
 * pidof yields none. TerminateRunning asks for confirmation, then sends SIGKILL to each process or
 * to a matching process in its pstree output. It reports success only if a fresh lookup finds none
 * left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

static class ProcessKiller
{
	static bool Kill(TargetController con, int PID, bool dash9)
	{
		// The dash9 flag only turns off the exit-code check; the command is the same SIGKILL
		// either way.
		return con.Succeeds("kill", "-s KILL " + PID, null, null, null, -1, dash9 ? CommandFlags.DoNotCheckErrorCode : CommandFlags.None);
	}

	public static bool TerminateRunning(TargetController con, string processname, string processNameRegexPattern, IBuildTask onConfirmation)
	{
		string name = PathHelper.GetFileName(processname);

		string text2 = null;
		List<int> pids = GetPids(con, name);
		if (pids.Count == 0)
			return false;
		// The prompt shows "PID = 812" for one process or "PIDs = 812, 913" for several.
		if (pids.Count == 1)
			text2 = "PID = " + pids[0];
		else
		{
			text2 = null;
			foreach (var pid in pids)
			{
				if (text2 == null)
					text2 = pid.ToString();
				else
					text2 = String.Concat(text2, ", ", pid);
			}
			text2 = "PIDs = " + text2;
		}
		if (onConfirmation != null ? onConfirmation.InvokeGUIAction<bool>(delegate
									{
										return MessageDialogs.AskWarning("{0} cannot be overwritten because it's already running ({1}). Do you want to try terminating it?", processname, text2);
									}) : MessageDialogs.AskWarning("{0} cannot be overwritten because it's already running ({1}). Do you want to try terminating it?", processname, text2))
		{
			ProcessTracker tracker = new ProcessTracker(con);
			foreach (var pid in pids)
			{
				int kill_pid = pid;
				try
				{
					// With pattern "gdbserver", a pstree line containing "gdbserver(812)-"
					// switches the target to PID 812. Any failure keeps the original PID.
					string str4 = con.ExecuteFirstLine("pstree", "-psAl " + pid, null, null, -1, true);
					if (str4 != null)
					{
						Regex regex = new Regex(processNameRegexPattern + @"\(([0-9]+)\)-");
						Match match = regex.Match((str4));
						if (match.Success)
							kill_pid = int.Parse(match.Groups[1].ToString());
					}
				}
				catch { }
				if (!Kill(con, kill_pid, false))
				{
					if (!Kill(con, kill_pid, true))
						throw new Exception("Cannot kill PID " + kill_pid + ". Try killing it manually.");
				}
			}
			pids = GetPids(con, name);
			return pids.Count == 0;
		}
		return false;
	}

	private static List<int> GetPids(TargetController connection, string name)
	{
		List<int> pids = new List<int>();

		//first try pidof
		var outData = connection.ExecuteLines("pidof", "\"" + name + "\"", null, null, -1, true);
		if (outData != null)
		{
			foreach (var str in outData)
			{
				if (str != null)
				{
					// pidof prints all PIDs on one space-separated line, so "812 913" gives both.
					foreach (var s in str.Split(' '))
					{
						int pid;
						if (int.TryParse(s, out pid))
							pids.Add(pid);
					}
				}
			}
		}
		if (pids.Count == 0)
		{
			//some minimal shells may not have a builtin pidof. Try pgrep instead
			outData = connection.ExecuteLines("pgrep", "'(^|/)" + name + "'", null, null, -1, true);
			if (outData != null)
			{
				foreach (var str in outData)
				{
					int pid;
					if (int.TryParse(str, out pid))
						pids.Add(pid);
				}
			}
		}
		return pids;
	}

	public static void RenameToBackup(string file)
	{
		try
		{
			if (!File.Exists(file))
				return;
			// If the file can be opened for writing it is truncated to empty and kept. Up to 20
			// renames are tried only when that throws, as for a locked file.
			using (File.CreateText(file))
				return;
		}
		catch { }
		for (int i = 0; i < 20; i++)
		{
			// For example "app.exe" becomes "app.old00", then "app.old01", first deleting an
			// existing file of that name.
			string newname = Path.ChangeExtension(file, string.Format(".old{0:d2}", i));
			try
			{
				if (File.Exists(newname))
					File.Delete(newname);
				File.Move(file, newname);
				return;
			}
			catch { }
		}
	}
}
