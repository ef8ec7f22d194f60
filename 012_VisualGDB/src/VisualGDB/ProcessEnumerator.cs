using System;
using System.Collections.Generic;

/// <summary>
/// Lists the processes of a remote machine for the Attach dialog by running ps through an open
/// target. Each process is reported with its executable, PID, the name to load symbols for and the
/// full command line as its title.
/// </summary>
internal class ProcessEnumerator
{
	/// <summary>Receives one process: its executable, PID, symbol file name and title.</summary>
	public delegate void ReportProcess(string path, int pid, string symname, string title);

	readonly TargetController m_Target;

	const int TimeoutMS = 10000;

	public ProcessEnumerator(TargetController target)
	{
		m_Target = target ?? throw new ArgumentNullException("target");
	}

	/// <summary>
	/// Asks ps for just the PID and the command line of every process ("ps -eo pid,args"). Returns
	/// false when that form is not understood (busybox ps), so the caller can fall back to the full
	/// listing.
	/// </summary>
	public bool RequestAndReadCommandAwareGDBResults(ReportProcess callback)
	{
		List<string> lines = m_Target.ExecuteLines("ps", "-eo pid,args", null, null, TimeoutMS, true);
		if (lines == null || lines.Count == 0)
			return false;

		string[] header = Split(lines[0]);
		if (header.Length < 2 || header[0] != "PID")
			return false;

		ReportLines(lines, 0, 1, callback);
		return true;
	}

	/// <summary>
	/// Runs plain ps (all processes, whatever columns it prints) and takes the PID and COMMAND
	/// columns from its header.
	/// </summary>
	public bool RequestAndReadAllCommandAwareGDBResults(ReportProcess callback)
	{
		List<string> lines = m_Target.ExecuteLines("ps", "", null, null, TimeoutMS, true);
		if (lines == null || lines.Count == 0)
			return false;

		string[] header = Split(lines[0]);
		int pidColumn = Array.IndexOf(header, "PID");
		int commandColumn = Math.Max(Array.IndexOf(header, "COMMAND"), Array.IndexOf(header, "CMD"));
		if (pidColumn < 0 || commandColumn < 0)
			return false;

		ReportLines(lines, pidColumn, commandColumn, callback);
		return true;
	}

	static void ReportLines(List<string> lines, int pidColumn, int commandColumn, ReportProcess callback)
	{
		for (int i = 1; i < lines.Count; i++)
		{
			string[] columns = Split(lines[i]);
			if (columns.Length <= Math.Max(pidColumn, commandColumn))
				continue;
			if (!int.TryParse(columns[pidColumn], out int pid))
				continue;

			string commandLine = string.Join(" ", columns, commandColumn, columns.Length - commandColumn);
			string path = columns[commandColumn];
			// Kernel threads are shown as [name]: there is no executable to attach with.
			if (path.StartsWith("["))
				continue;
			callback(path, pid, path, commandLine);
		}
	}

	static string[] Split(string line)
	{
		return (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
	}
}
