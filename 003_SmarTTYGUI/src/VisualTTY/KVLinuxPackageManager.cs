/*
 * Reads package lists from an RPM-based remote machine. rpm gives the installed packages; the
 * detected dnf or yum tool then marks upgradeable ones and adds packages that are only available.
 * Tool detection runs once and is cached in the instance. GetCommandLineForPackageOperation also
 * relies on that cache, so it builds yum commands until Probe or a query has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VisualTTY
{
	/// <summary>
	/// The RPM package manager (dnf, or yum where there is no dnf) of a remote machine: the
	/// installed packages come from rpm, the installable and upgradeable ones from the package
	/// manager's lists.
	/// </summary>
	public class KVLinuxPackageManager : ILinuxPackageManagerClient
	{
		/// <summary>
		/// Null until first asked. An empty string means neither dnf nor yum was found, so the
		/// lookup is not repeated.
		/// </summary>
		string _Tool;

		string Tool(ISSHCommandRunner session)
		{
			if (_Tool == null)
			{
				var output = session.RunCommand("if command -v dnf >/dev/null 2>&1; then echo dnf; elif command -v yum >/dev/null 2>&1; then echo yum; fi");
				_Tool = output?.Select(l => l.Trim()).FirstOrDefault(l => l == "dnf" || l == "yum") ?? "";
			}
			return _Tool;
		}

		public int Probe(ISSHCommandRunner session)
		{
			if (Tool(session).Length == 0)
				return 0;
			var rpm = session.RunCommand("command -v rpm >/dev/null 2>&1 && echo rpm-found");
			// Scores 9 when a dnf or yum tool and rpm both exist, otherwise 0.
			return rpm != null && rpm.Any(l => l.Trim() == "rpm-found") ? 9 : 0;
		}

		// "name.arch  version  repository"
		static readonly Regex ListLine = new Regex(@"^(\S+)\.([A-Za-z0-9_]+)\s+(\S+)\s+\S+\s*$");

		public LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner session, bool includeDescriptions)
		{
			string tool = Tool(session);
			if (tool.Length == 0)
				return null;
			string format = includeDescriptions ? "%{NAME}\\t%{VERSION}-%{RELEASE}\\t%{ARCH}\\t%{SUMMARY}\\n" : "%{NAME}\\t%{VERSION}-%{RELEASE}\\t%{ARCH}\\n";
			var installedLines = session.RunCommand("rpm -qa --qf '" + format + "' 2>/dev/null");
			if (installedLines == null)
				return null;

			// Keyed by name alone, so a second installed architecture of the same name replaces
			// the first.
			var packages = new Dictionary<string, LinuxPackageInfo>(StringComparer.Ordinal);
			foreach (var line in installedLines)
			{
				var fields = line.Split('\t');
				if (fields.Length < 3 || fields[0].Length == 0)
					continue;
				packages[fields[0]] = new LinuxPackageInfo
				{
					ID = fields[0] + "." + fields[2],
					Name = fields[0],
					Version = fields[1],
					Description = fields.Length > 3 ? fields[3] : null,
					State = LinuxPackageInfo.PackageState.Installed,
				};
			}

			// check-update lines only change names already installed, replacing their version with
			// the newer one. A failed command yields an empty list and changes nothing.
			foreach (var line in session.RunCommand(tool + " -q check-update 2>/dev/null") ?? new string[0])
			{
				// The line "bash.x86_64  5.1-2  updates" gives name bash, architecture x86_64 and
				// version 5.1-2. The greedy first group backs off to the last dot that is followed
				// by an architecture.
				var match = ListLine.Match(line);
				if (match.Success && packages.TryGetValue(match.Groups[1].Value, out var package))
				{
					package.State = LinuxPackageInfo.PackageState.Upgradeable;
					package.Version = match.Groups[3].Value;
				}
			}

			foreach (var line in session.RunCommand(tool + " -q list available 2>/dev/null") ?? new string[0])
			{
				var match = ListLine.Match(line);
				// Skips names already present, so an installed or upgradeable package is never
				// turned back into Available.
				if (!match.Success || packages.ContainsKey(match.Groups[1].Value))
					continue;
				string name = match.Groups[1].Value;
				packages[name] = new LinuxPackageInfo { ID = name + "." + match.Groups[2].Value, Name = name, Version = match.Groups[3].Value, State = LinuxPackageInfo.PackageState.Available };
			}

			return packages.Values.OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
		}

		public string GetCommandLineForPackageOperation(LinuxPackageInfo[] packages, LinuxPackageInfo.PackageAction action, PackageCommitOptions options)
		{
			if (packages == null || packages.Length == 0 || action == LinuxPackageInfo.PackageAction.None)
				return null;
			// Falls back to yum when no tool has been detected yet or none was found.
			string tool = string.IsNullOrEmpty(_Tool) ? "yum" : _Tool;
			string verb = action == LinuxPackageInfo.PackageAction.Install ? "install" : "remove";
			string yes = options?.AssumeYes == true ? " -y" : "";
			return tool + " " + verb + yes + " " + string.Join(" ", packages.Select(p => RF2LinuxPackageManager.PackageName(p)));
		}
	}
}
