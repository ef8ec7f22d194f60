/*
 * Maps a file name to the packages that provide it on a target system, by running that system's
 * package-search tool through a TargetController and parsing its text output. Create probes the
 * target for apt-get and then yum, and returns the matching finder. The apt-get probe is checked
 * first, so apt wins when both are present. Each finder returns an array of path and package
 * pairs; an empty array means no line of output matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

abstract class PackageDatabase
{
	public struct PackageEntry
	{
		public readonly string FilePath;
		public readonly string PackageName;

		public PackageEntry(string filePath, string packageName)
		{
			FilePath = filePath;
			PackageName = packageName;
		}

		public override string ToString()
		{
			return FilePath + " in " + PackageName;
		}
	}

	/// <summary>
	/// Thrown by Create when apt-get exists but apt-file does not.
	/// </summary>
	public class PackageDatabaseException : Exception
	{
		public PackageDatabaseException() : base("apt-file is missing")
		{ }
	}

	private class AptPackageFinder : PackageDatabase
	{
		private TargetController _executor;
		public AptPackageFinder(TargetController executor)
		{
			_executor = executor;
		}

		public override PackageEntry[] FindPackages(string filename)
		{
			// Captures the package before the first colon and an absolute path after the
			// whitespace, e.g. "libfoo-dev: /usr/include/foo.h" gives package libfoo-dev and path
			// /usr/include/foo.h.
			var regex = new Regex(@"([^:]+):[ \t]+(/.*)$");
			// Escapes for a double-quoted shell argument; backslashes go first so the backslashes
			// added for quotes, dollars and backticks are not doubled again.
			var escapedName = filename.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
			var lines = _executor.ExecuteLines("apt-file", "search \"" + escapedName + "\"", null, ModifiedEnvirionment.ForceEnglishLanguage, -1, true);
			var rv = new List<PackageEntry>();
			foreach (var v in lines.EnsureNotNull())
			{
				var m = regex.Match(v);
				if (!m.Success)
					continue;
				var item = new PackageEntry(m.Groups[2].Value, m.Groups[1].Value);
				rv.Add(item);
			}
			return rv.ToArray();
		}
	}

	private class YumPackageFinder : PackageDatabase
	{
		private TargetController _executor;
		public YumPackageFinder(TargetController executor)
		{
			_executor = executor;
		}

		class YumPackage
		{
			public string PackageName;
			public override string ToString()
			{
				return PackageName;
			}
			public List<string> FileNames = new List<string>();
		}

		public override PackageEntry[] FindPackages(string filename)
		{
			var regex = new Regex(@"([^:]+):[ \t]+(/.*)$");
			// Inside single quotes only the quote itself needs escaping, by closing, escaping and
			// reopening the quoted string.
			var escapedName = filename.Replace("'", "'\\''");
			var lines = _executor.ExecuteLines("yum", "whatprovides '*/" + escapedName + "'", null, ModifiedEnvirionment.ForceEnglishLanguage, -1, true);
			int emptyLines = 0;
			YumPackage curItem = null;
			List<YumPackage> items = new List<YumPackage>();
			foreach (var v in lines.EnsureNotNull())
			{
				if (v.Trim() == "")
					emptyLines++;
				else
				{
					int oldEmpty = emptyLines;
					emptyLines = 0;
					int colon = v.IndexOf(':');
					if (colon == -1)
						continue;

					// A line after two or more blank lines starts a new package block, named by
					// the text before its colon.
					if (oldEmpty >= 2)
					{
						if (colon == -1)
							continue;
						var name = v.Substring(0, colon).Trim();

						int tmp;
						// A numeric prefix is taken as an epoch, so the name runs to the next
						// colon instead.
						if (int.TryParse(name, out tmp))
						{
							colon = v.IndexOf(':', colon + 1);
							name = v.Substring(0, colon).Trim();
						}

						curItem = new YumPackage() { PackageName = name };
						items.Add(curItem);
						continue;
					}
					else if (curItem != null)
					{
						switch (v.Substring(0, colon).Trim())
						{
							case "Filename":
								curItem.FileNames.Add(v.Substring(colon + 1).Trim());
								continue;
						}
					}
				}
			}
			// When several packages list the same file, the package whose name sorts last is kept,
			// giving one entry per file.
			return items.SelectMany(i => i.FileNames.Select(m => new { i = i, m = m })).GroupBy(m => m.m).Select(g => new PackageEntry(g.Key, g.OrderBy(x => x.i.PackageName).Last().i.PackageName)).ToArray();
		}
	}

	public static PackageDatabase Create(TargetController executor)
	{
		if (executor.Succeeds("apt-get", "-v", null, null, null, -1, CommandFlags.None))
		{
			if (executor.IsCommandAvailable("apt-file") == false)
				throw new PackageDatabaseException();
			return new AptPackageFinder(executor);
		}
		if (executor.IsCommandAvailable("yum") == true)
			return new YumPackageFinder(executor);

		throw new Exception("Unknown package manager - neither apt-get, nor yum are present");
	}

	public abstract PackageEntry[] FindPackages(string v);
}
