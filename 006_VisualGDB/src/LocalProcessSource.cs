using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// The processes of this computer.
/// </summary>
public class LocalProcessSource : ProcessSource
{
	public override string MachineName => System.Environment.MachineName;

	public override IEnumerable<ProcessInfo> a_2()
	{
		var result = new List<ProcessInfo>();
		foreach (var process in Process.GetProcesses())
		{
			using (process)
			{
				string path;
				// System processes and those of other users refuse access to their modules; their
				// name stands in for the path.
				try
				{
					path = process.MainModule?.FileName ?? process.ProcessName;
				}
				catch
				{
					path = process.ProcessName;
				}
				result.Add(new ProcessInfo(path, process.Id));
			}
		}
		return result;
	}
}
