using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;

/// <summary>
/// Finds the kernel environment of the distribution a machine runs, from its /etc/os-release (ID
/// and ID_LIKE) and the version of its running kernel: Fedora and the RHEL family (CentOS, Rocky,
/// AlmaLinux, Oracle Linux) get their yum/dnf kernel environments. A distribution that has no
/// kernel environment here gives null.
/// </summary>
internal static class DistroDetector
{
	static readonly string[] RedHatFamily = { "centos", "rhel", "rocky", "almalinux", "ol" };

	public static IKernelReleaseSource Detect(IBuildSettingsAccess session)
	{
		Dictionary<string, string> osRelease = ReadOsRelease(session);
		osRelease.TryGetValue("ID", out string id);
		osRelease.TryGetValue("ID_LIKE", out string idLike);
		osRelease.TryGetValue("NAME", out string name);
		osRelease.TryGetValue("VERSION_ID", out string version);
		var info = new LinuxDistributionInfo(name ?? id, version);

		var kernel = new KernelVersion
		{
			Version = FirstLine(session, "uname", "-v"),
			Release = FirstLine(session, "uname", "-r"),
		};
		if (!kernel.IsValid)
			throw new Exception("Cannot detect the version of the running kernel");

		string[] like = (idLike ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		if (id == "fedora")
			return new FedoraKernelBuildEnvironment(kernel, info);
		if (RedHatFamily.Contains(id) || like.Any(l => RedHatFamily.Contains(l)))
			return new CentOSKernelBuildEnvironment(kernel, info);
		return null;
	}

	/// <summary>
	/// The KEY=value lines of /etc/os-release, with the quotes around values removed; empty when
	/// the file cannot be read.
	/// </summary>
	static Dictionary<string, string> ReadOsRelease(IBuildSettingsAccess session)
	{
		var result = new Dictionary<string, string>();
		string text;
		try
		{
			text = session.ReadSetting("/etc/os-release");
		}
		catch
		{
			return result;
		}

		foreach (string rawLine in (text ?? "").Split('\n'))
		{
			string line = rawLine.Trim();
			int idx = line.IndexOf('=');
			if (line.StartsWith("#") || idx <= 0)
				continue;
			result[line.Substring(0, idx)] = line.Substring(idx + 1).Trim().Trim('"', '\'');
		}
		return result;
	}

	static string FirstLine(IBuildSettingsAccess session, string command, string arguments)
	{
		CommandResult2 result = session.CreateTask(command, arguments);
		if (!result.Success)
			return null;
		string line = (result.StandardOutput ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
		return line;
	}
}
