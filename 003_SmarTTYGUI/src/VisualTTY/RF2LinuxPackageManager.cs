/*
 * Reads package lists from a Debian-style remote machine. dpkg-query gives every package dpkg
 * knows, with its status. apt-mark and apt list then tag automatic and upgradeable packages, and
 * apt-cache adds names that dpkg does not know as available. RawState collects comma-separated
 * tags such as installed,automatic,upgradable alongside State. Command lines are built for
 * apt-get, and each name is checked by PackageName, which the RPM manager also uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VisualTTY
{
	/// <summary>
	/// The Debian package manager (dpkg and apt) of a remote machine: the installed packages come
	/// from dpkg-query, the installable ones from apt-cache, the upgradeable ones from apt.
	/// </summary>
	public class RF2LinuxPackageManager : ILinuxPackageManagerClient
	{
		public int Probe(ISSHCommandRunner session)
		{
			var output = session.RunCommand("command -v dpkg-query >/dev/null 2>&1 && command -v apt-get >/dev/null 2>&1 && echo apt-found");
			// Scores 10 when both dpkg-query and apt-get exist, otherwise 0.
			return output != null && output.Any(l => l.Trim() == "apt-found") ? 10 : 0;
		}

		/// <summary>
		/// For "curl/stable 7.88 amd64 [upgradable from: 7.74]" this takes curl as the name and
		/// 7.88 as the new version.
		/// </summary>
		static readonly Regex UpgradableLine = new Regex(@"^([^/\s]+)/\S+\s+(\S+)");

		public LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner session, bool includeDescriptions)
		{
			string format = includeDescriptions ? "${Package}\\t${Version}\\t${db:Status-Abbrev}\\t${binary:Summary}\\n" : "${Package}\\t${Version}\\t${db:Status-Abbrev}\\n";
			var installedLines = session.RunCommand("dpkg-query -W -f='" + format + "' 2>/dev/null");
			if (installedLines == null)
				return null;

			var packages = new Dictionary<string, LinuxPackageInfo>(StringComparer.Ordinal);
			foreach (var line in installedLines)
			{
				var fields = line.Split('\t');
				if (fields.Length < 3 || fields[0].Length == 0)
					continue;
				// Status abbreviations starting with ii or hi count as installed. Others, such as
				// rc for a removed package with its configuration left, stay Available with no
				// RawState.
				bool installed = fields[2].StartsWith("ii") || fields[2].StartsWith("hi");
				packages[fields[0]] = new LinuxPackageInfo
				{
					ID = fields[0],
					Name = fields[0],
					Version = fields[1],
					Description = fields.Length > 3 ? fields[3] : null,
					State = installed ? LinuxPackageInfo.PackageState.Installed : LinuxPackageInfo.PackageState.Available,
					RawState = installed ? "installed" : null,
				};
			}

			// Packages apt installed only as dependencies of others are marked "automatic".
			foreach (var line in session.RunCommand("apt-mark showauto 2>/dev/null") ?? new string[0])
			{
				// Only installed packages get the automatic tag; entries whose RawState is null
				// are skipped.
				if (packages.TryGetValue(line.Trim(), out var package) && package.RawState != null)
					package.RawState += ",automatic";
			}

			foreach (var line in session.RunCommand("apt list --upgradable 2>/dev/null") ?? new string[0])
			{
				// A matching known package takes the new version. Its RawState gains an upgradable
				// tag, and becomes installed,upgradable when it was null.
				var match = UpgradableLine.Match(line);
				if (match.Success && packages.TryGetValue(match.Groups[1].Value, out var package))
				{
					package.State = LinuxPackageInfo.PackageState.Upgradeable;
					package.Version = match.Groups[2].Value;
					package.RawState = (package.RawState ?? "installed") + ",upgradable";
				}
			}

			foreach (var line in session.RunCommand("apt-cache pkgnames 2>/dev/null") ?? new string[0])
			{
				string name = line.Trim();
				// Skips blank lines, names containing a space and names already listed, so
				// apt-cache never overrides dpkg data.
				if (name.Length == 0 || name.Contains(" ") || packages.ContainsKey(name))
					continue;
				packages[name] = new LinuxPackageInfo { ID = name, Name = name, State = LinuxPackageInfo.PackageState.Available };
			}

			return packages.Values.OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
		}

		public string GetCommandLineForPackageOperation(LinuxPackageInfo[] packages, LinuxPackageInfo.PackageAction action, PackageCommitOptions options)
		{
			if (packages == null || packages.Length == 0 || action == LinuxPackageInfo.PackageAction.None)
				return null;
			string verb = action == LinuxPackageInfo.PackageAction.Install ? "install" : "remove";
			string yes = options?.AssumeYes == true ? " -y" : "";
			return "apt-get " + verb + yes + " " + string.Join(" ", packages.Select(p => PackageName(p)));
		}

		internal static string PackageName(LinuxPackageInfo package)
		{
			// Prefers ID, which for RPM packages carries the architecture, such as bash.x86_64.
			string name = package.ID ?? package.Name;
			// Allows only a letter or digit first, then letters, digits and the characters + . _ :
			// -, so each name stays one shell word. Any other name throws before a command line is
			// built.
			if (!Regex.IsMatch(name, @"^[A-Za-z0-9][A-Za-z0-9+._:\-]*$"))
				throw new ArgumentException("Not a package name: " + name);
			return name;
		}
	}
}
