using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using VisualTTY;

/// <summary>
/// The machines the local vagrant tool knows of, commands on them, and SSH settings to reach
/// them. Everything goes through the vagrant command line.
/// </summary>
public static class VagrantManager
{
	/// <summary>
	/// One machine from the tool's global status; the default value (no Id) is not valid.
	/// </summary>
	public struct VagrantVm
	{
		public string Id, Name, Provider, State, Path;

		public bool IsValid => Id != null;

		public override string ToString() => (Name ?? Id) + " (" + Path + ") ";
	}

	/// <summary>
	/// Runs vagrant and returns its standard output; every output line also goes to onLine. A
	/// nonzero exit throws with the error output.
	/// </summary>
	static string RunVagrant(string arguments, Action<string> onLine = null, Func<bool> aborted = null, string workingDirectory = null)
	{
		var info = new ProcessStartInfo("vagrant", arguments)
		{
			WorkingDirectory = workingDirectory ?? "",
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		var output = new StringBuilder();
		var error = new StringBuilder();
		using (var process = Process.Start(info))
		{
			process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); onLine?.Invoke(e.Data); } };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (error) error.AppendLine(e.Data); onLine?.Invoke(e.Data); } };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			while (!process.WaitForExit(200))
				if (aborted?.Invoke() == true)
				{
					process.Kill();
					throw new OperationCanceledException();
				}
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception("vagrant " + arguments + " failed: " + error.ToString().Trim());
		}
		return output.ToString();
	}

	/// <summary>
	/// Reads the table that "vagrant global-status" prints: a header, a dashed line, then one
	/// line a machine (id, name, provider, state, directory) up to the first empty line.
	/// </summary>
	public static VagrantVm[] GetMachines()
	{
		var result = new List<VagrantVm>();
		bool inTable = false;
		foreach (var rawLine in RunVagrant("global-status --prune").Split('\n'))
		{
			string line = rawLine.TrimEnd('\r');
			if (!inTable)
			{
				inTable = line.StartsWith("---");
				continue;
			}
			if (line.Trim() == "")
				break;
			var parts = line.Split(new[] { ' ', '\t' }, 5, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 5)
				result.Add(new VagrantVm { Id = parts[0], Name = parts[1], Provider = parts[2], State = parts[3], Path = parts[4].Trim() });
		}
		return result.ToArray();
	}

	/// <summary>
	/// Runs a vagrant command (up, halt, suspend, ...) on the machine, with its output going to
	/// the task's log; aborting the task stops it.
	/// </summary>
	public static void RunCommand(VagrantVm vm, string command, IBuildTask task)
	{
		task?.ReportTaskProgress("vagrant " + command + " " + (vm.Name ?? vm.Id));
		RunVagrant(command + " " + vm.Id, line => task?.AppendLogLine(line), () => task?.IsAborted == true);
	}

	/// <summary>
	/// Makes a new machine from a box ("ubuntu/jammy64") in an empty folder: "vagrant init" writes
	/// its Vagrantfile there and "vagrant up" creates and starts it, with the output going to the
	/// task's log; aborting the task stops it.
	/// </summary>
	public static void CreateMachine(string directory, string box, IBuildTask task)
	{
		Directory.CreateDirectory(directory);
		task?.ReportTaskProgress("vagrant init " + box);
		RunVagrant("init " + box, line => task?.AppendLogLine(line), () => task?.IsAborted == true, directory);
		task?.ReportTaskProgress("vagrant up");
		RunVagrant("up", line => task?.AppendLogLine(line), () => task?.IsAborted == true, directory);
	}

	/// <summary>
	/// SSH settings for a machine named by its id (hostName), from "vagrant ssh-config": its
	/// address and port, user (unless userName is given) and key. Vagrant makes its own host
	/// keys, so they are not checked. In console mode the step is printed.
	/// </summary>
	public static SSHConnectionSettings ParseConnectionString(string hostName, string userName, bool isConsole)
	{
		if (isConsole)
			Console.WriteLine("Querying SSH settings of the Vagrant machine " + hostName + "...");
		var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var rawLine in RunVagrant("ssh-config " + hostName).Split('\n'))
		{
			var parts = rawLine.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 2 && !values.ContainsKey(parts[0]))
				values[parts[0]] = parts[1].Trim().Trim('"');
		}
		if (!values.TryGetValue("HostName", out var address))
			throw new Exception("Vagrant reported no SSH address for " + hostName);
		values.TryGetValue("Port", out var port);
		values.TryGetValue("IdentityFile", out var keyFile);
		return new SSHConnectionSettings
		{
			HostName = string.IsNullOrEmpty(port) ? address : address + ":" + port,
			UserName = !string.IsNullOrEmpty(userName) ? userName : values.TryGetValue("User", out var user) ? user : "vagrant",
			AuthenticationType = keyFile != null ? AuthType.OpenSSHKey : AuthType.Password,
			ExplicitKeyFile = keyFile,
			BypassHostKeyCheck = true,
		};
	}
}
