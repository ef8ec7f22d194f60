using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Lists the processes of this machine for the Attach dialog. A process whose executable cannot
/// be read runs as another user: it is listed as needing administrative rights.
/// </summary>
internal class LocalProcessEnumerator
{
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

	public IEnumerable<ProcessList.Entry> EnumerateProcesses()
	{
		var result = new List<ProcessList.Entry>();
		foreach (var process in Process.GetProcesses())
		{
			using (process)
			{
				string path = null, title = null;
				bool requiresRoot = false, is64Bit = false;
				try
				{
					path = process.MainModule?.FileName;
					title = process.MainWindowTitle;
					is64Bit = Is64Bit(process);
				}
				catch
				{
					requiresRoot = true;
				}

				if (path == null)
				{
					try
					{
						path = process.ProcessName;
					}
					catch
					{
						continue;
					}
				}

				result.Add(new ProcessList.Entry(process.Id, path, string.IsNullOrEmpty(title) ? null : title, 0, is64Bit, requiresRoot, "gdb"));
			}
		}
		return result;
	}

	static bool Is64Bit(Process process)
	{
		if (!Environment.Is64BitOperatingSystem)
			return false;
		try
		{
			return IsWow64Process(process.Handle, out bool wow64) && !wow64;
		}
		catch
		{
			return Environment.Is64BitProcess;
		}
	}
}
