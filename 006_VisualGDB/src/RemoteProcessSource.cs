using System.Collections.Generic;

/// <summary>
/// The processes of a remote machine, read with ps.
/// </summary>
internal class RemoteProcessSource : ProcessSource
{
	readonly TargetController _Host;

	public RemoteProcessSource(TargetController host)
	{
		_Host = host;
	}

	public override string MachineName => _Host.TargetHostName;

	public override IEnumerable<ProcessInfo> a_2()
	{
		var result = new List<ProcessInfo>();
		// "pid=" and "args=" suppress the header line, so every line is "<pid> <command line>".
		var lines = _Host.ExecuteLines("ps", "-eo pid=,args=", null, null, -1, true);
		if (lines == null)
			return result;
		foreach (var rawLine in lines)
		{
			string line = rawLine.Trim();
			int space = line.IndexOf(' ');
			if (space <= 0)
				continue;
			if (!int.TryParse(line.Substring(0, space), out int pid))
				continue;
			string args = line.Substring(space + 1).Trim();
			// The program is the first word of the command line.
			int end = args.IndexOf(' ');
			result.Add(new ProcessInfo(end == -1 ? args : args.Substring(0, end), pid));
		}
		return result;
	}
}
