using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Linux_Packages;
using ZalmeZa.Commands;

/// <summary>
/// Checks whether a Linux machine has the packages a feature needs (by the binary, library,
/// directory or test command each package is known by) and installs the missing ones with the
/// machine's package manager (apt-get on Debian-based systems, yum otherwise) through sudo.
/// </summary>
public class PackageInstaller
{
	readonly RemoteHostSettings _Host;
	readonly ConnectionFactory _Connections;

	public PackageInstaller(RemoteHostSettings host, ConnectionFactory connections)
	{
		_Host = host;
		_Connections = connections ?? throw new ArgumentNullException(nameof(connections));
	}

	static string Quote(string text) => "'" + (text ?? "").Replace("'", "'\\''") + "'";

	static bool Succeeds(TargetController target, string shellCommand)
	{
		target.ExecuteCapture(out int exitCode, "sh", "-c " + Quote(shellCommand), null, null, -1, true);
		return exitCode == 0;
	}

	/// <summary>
	/// True when the package is found. status tells by what it was found, or what was missing.
	/// </summary>
	public bool IsPackageInstalled(TestableLinuxPackage package, out string status)
	{
		using (TargetController target = _Connections.OpenTarget(_Host))
			return IsPackageInstalled(target, package, out status);
	}

	bool IsPackageInstalled(TargetController target, TestableLinuxPackage package, out string status)
	{
		if (package.BinaryToCheck != null)
		{
			foreach (string binary in new[] { package.BinaryToCheck }.Concat(package.AlternativeBinaries ?? new string[0]))
				if (Succeeds(target, "command -v " + Quote(binary)))
				{
					status = binary + " found";
					return true;
				}
		}

		if (package.LibraryToCheck != null && Succeeds(target, "ldconfig -p | grep -q " + Quote(package.LibraryToCheck)))
		{
			status = package.LibraryToCheck + " found";
			return true;
		}

		foreach (string directory in package.AlternativeDirectories ?? new string[0])
			if (Succeeds(target, "test -d " + Quote(directory)))
			{
				status = directory + " found";
				return true;
			}

		if (package.CommandLineTests != null && package.CommandLineTests.Length > 0 && package.CommandLineTests.All(t => Succeeds(target, t)))
		{
			status = "tests passed";
			return true;
		}

		status = (package.UserFriendlyName ?? package.ID) + " is not installed";
		return false;
	}

	/// <summary>
	/// Installs the packages that are not found; does nothing when all are present. Returns, for
	/// each package ID, how it was found or that it was installed.
	/// </summary>
	public Dictionary<string, string> InstallMissingPackages(TestableLinuxPackage[] packages, IBuildTask task)
	{
		var result = new Dictionary<string, string>();
		using (TargetController target = _Connections.OpenTarget(_Host))
		{
			var missing = new List<TestableLinuxPackage>();
			foreach (TestableLinuxPackage package in packages ?? new TestableLinuxPackage[0])
			{
				task?.ReportTaskProgress("Checking for " + (package.UserFriendlyName ?? package.ID) + "...");
				if (!IsPackageInstalled(target, package, out string status))
					missing.Add(package);
				else if (package.ID != null)
					result[package.ID] = status;
				task?.AppendLogLine(status);
			}

			if (missing.Count > 0)
			{
				Install(target, missing, task);
				foreach (var package in missing)
					if (package.ID != null)
						result[package.ID] = "installed";
			}
		}
		return result;
	}

	/// <summary>
	/// Checks the packages on the host and installs the missing ones, behind a progress window.
	/// </summary>
	public static void InstallPackages(RemoteHostSettings host, TestableLinuxPackage[] packages)
	{
		var installer = new PackageInstaller(host, HostHelpers.AppServices.HostConnectionFactory);
		HostHelpers.AppServices.ExecuteSafe<int>(task =>
		{
			installer.InstallMissingPackages(packages, task);
			return 0;
		}, "Checking packages", 0, "Checking required packages...");
	}

	/// <summary>
	/// Installs the packages the user chose to install, whether or not they are found. Returns
	/// how many distinct system packages were installed.
	/// </summary>
	public int InstallPackagesInteractive(IEnumerable<LinuxPackage> packages, IBuildTask task)
	{
		using (TargetController target = _Connections.OpenTarget(_Host))
			return Install(target, packages ?? new LinuxPackage[0], task);
	}

	int Install(TargetController target, IEnumerable<LinuxPackage> packages, IBuildTask task)
	{
		bool debian = Succeeds(target, "command -v apt-get");
		string[] names = packages.Select(p => p.GetPackageName(debian)).Where(n => n != null).Distinct().ToArray();
		if (names.Length == 0)
			return 0;

		string command = (debian ? "apt-get install -y " : "yum install -y ") + string.Join(" ", names.Select(Quote));
		task?.ReportTaskProgress("Installing " + string.Join(", ", names) + "...");
		task?.AppendLogLine("sudo -n " + command);

		List<string> output = target.ExecuteCapture(out int exitCode, "sh", "-c " + Quote("sudo -n " + command), null, null, -1, false);
		foreach (string line in output ?? new List<string>())
			task?.AppendLogLine(line);
		if (exitCode != 0)
			throw new Exception(string.Format("Failed to install {0} on {1} (exit code {2})", string.Join(", ", names), RemoteHostSettings.GetUserFriendlyComputerName(_Host), exitCode));
		return names.Length;
	}
}
