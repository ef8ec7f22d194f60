using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MeldeTia.Tools;
using VisualGDB.Backend.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using static VisualGDB.Backend.Arduino.ArduinoPackageTypes;

/// <summary>
/// The Arduino platforms that the package index files (package_index.json and the
/// package_*_index.json files of extra URLs) offer for installation, and the installed package
/// versions that a newer installed version makes obsolete. Index files are cached in the primary
/// package directory.
/// </summary>
public class PackageIndex
{
	readonly ArduinoPackageManager _Installed;
	readonly List<InstallablePackage> _Packages = new List<InstallablePackage>();
	readonly Dictionary<PackageKey, ArduinoTool> _Tools = new Dictionary<PackageKey, ArduinoTool>();

	/// <summary>
	/// A platform that an index offers. Id is "packager:architecture".
	/// </summary>
	public class InstallablePackage
	{
		readonly PackageIndex _Index;
		public readonly string Packager;
		public readonly ArduinoPlatform Package;

		internal InstallablePackage(PackageIndex index, string packager, ArduinoPlatform platform)
		{
			_Index = index;
			Packager = packager;
			Package = platform;
		}

		public string Id => Packager + ":" + Package.architecture;
		public string Version => Package.version;
		public string Title => Package.name + " " + Package.version;

		/// <summary>
		/// The installer of a platform that is not unpacked from the index's archives but set up
		/// by its own installer (into a hardware directory outside the Arduino root); null for
		/// an ordinary package.
		/// </summary>
		public VisualGDB.Common_GUI.WPF.ISpecialPlatformInstaller SpecialInstaller { get; internal set; }

		/// <summary>
		/// The archives to fetch: the platform itself and every tool it depends on that is not
		/// installed yet, each unpacked into packages/packager/(hardware|tools)/name/version.
		/// </summary>
		public ArduinoPackageDownload[] CreateDownloadJobs()
		{
			string root = _Index.PackagesDirectory ?? throw new Exception("No Arduino package directory is configured");
			var jobs = new List<ArduinoPackageDownload>
			{
				new ArduinoPackageDownload
				{
					PackageName = Package.name,
					Url = Package.url,
					TargetDirectory = Path.Combine(root, Packager, "hardware", Package.architecture, Package.version),
				}
			};

			foreach (ArduinoDependency dependency in Package.toolsDependencies.EnsureNotNull())
			{
				PackageKey key = new PackageKey(dependency);
				if (_Index._Installed?.GetInstalledPath(key) != null)
					continue;
				if (!_Index._Tools.TryGetValue(key, out ArduinoTool tool))
					throw new Exception("The package index does not describe the tool " + key);

				ArduinoToolPackage archive = tool.systems.EnsureNotNull().FirstOrDefault(s => IsWindowsHost(s.host));
				if (archive.url == null)
					throw new Exception("No Windows package of " + key + " is available");

				jobs.Add(new ArduinoPackageDownload
				{
					PackageName = tool.name + " " + tool.version,
					Url = archive.url,
					TargetDirectory = Path.Combine(root, dependency.packager, "tools", tool.name, tool.version),
				});
			}

			return jobs.ToArray();
		}

		static bool IsWindowsHost(string host) => host != null && (host.EndsWith("-mingw32") || host.EndsWith("-w64-mingw32"));

		public override string ToString() => Id + " " + Version;
	}

	/// <summary>
	/// An installed version of a platform or tool for which a newer version is installed too.
	/// The cleanup window lists them with a check box each.
	/// </summary>
	public class OutdatedPackage
	{
		public string Name { get; set; }
		public string Version { get; set; }
		public string Location { get; set; }
		public bool IsChecked { get; set; }

		public override string ToString() => Name + " " + Version;
	}

	/// <param name="settings">Global Arduino settings naming the package directories.</param>
	/// <param name="installed">Installed packages; null builds the list from the settings.</param>
	internal PackageIndex(ArduinoSettings settings, ArduinoPackageManager installed)
	{
		_Installed = installed ?? new ArduinoPackageManager(settings ?? throw new ArgumentNullException(nameof(settings)));
	}

	public IEnumerable<InstallablePackage> Packages => _Packages;

	/// <summary>Where packages are unpacked: the "packages" folder of the primary download directory.</summary>
	string PackagesDirectory => _Installed.PrimaryPackageDirectory == null ? null : Path.Combine(_Installed.PrimaryPackageDirectory, "packages");

	string CacheDirectory => _Installed.PrimaryPackageDirectory;

	void Load(string jsonText)
	{
		var list = (ArduinoPackageList)JsonDeserializer.ReadValue(typeof(ArduinoPackageList), JsonParser.Parse(jsonText), false);
		foreach (ArduinoPackage package in list?.packages.EnsureNotNull() ?? new ArduinoPackage[0])
		{
			foreach (ArduinoPlatform platform in package.platforms.EnsureNotNull())
			{
				// A later index replaces the same platform version of an earlier one.
				_Packages.RemoveAll(p => p.Packager == package.name && p.Package.architecture == platform.architecture && p.Version == platform.version);
				_Packages.Add(new InstallablePackage(this, package.name, platform));
			}
			foreach (ArduinoTool tool in package.tools.EnsureNotNull())
				_Tools[new PackageKey(package, tool)] = tool;
		}
	}

	/// <summary>
	/// Reads the index files kept in the package directory from earlier updates. Unreadable files
	/// are logged and skipped.
	/// </summary>
	public void LoadCachedIndexes()
	{
		string dir = CacheDirectory;
		if (dir == null || !Directory.Exists(dir))
			return;

		foreach (string file in Directory.GetFiles(dir, "package_*.json"))
		{
			try
			{
				Load(File.ReadAllText(file));
			}
			catch (Exception ex)
			{
				Logger.ErrorLog.HandleException(ex, "failed to read " + file);
			}
		}
	}

	/// <summary>
	/// Downloads each index, keeps a copy in the package directory (named after the last part of
	/// the URL) and loads it. With ignoreErrors a failed download only skips that index.
	/// </summary>
	public void UpdateIndexes(IEnumerable<string> urls, bool ignoreErrors)
	{
		foreach (string url in urls.EnsureNotNull())
		{
			try
			{
				string text;
				using (var client = new WebClient())
					text = client.DownloadString(url);
				Load(text);

				string dir = CacheDirectory;
				if (dir != null)
				{
					Directory.CreateDirectory(dir);
					string name = Path.GetFileName(new Uri(url).LocalPath);
					if (!name.StartsWith("package_") || !name.EndsWith(".json"))
						name = "package_" + name + ".json";
					File.WriteAllText(Path.Combine(dir, name), text);
				}
			}
			catch (Exception ex)
			{
				if (!ignoreErrors)
					throw;
				Logger.ErrorLog.HandleException(ex, "failed to update the Arduino package index from " + url);
			}
		}
	}

	/// <summary>
	/// Installed versions of a platform or tool older than the newest installed version of the
	/// same packager and name.
	/// </summary>
	public OutdatedPackage[] GetOutdatedPackages()
	{
		_Installed.RefreshInstalledPackages(true);
		var comparer = new VersionComparer(false);
		var result = new List<OutdatedPackage>();
		var groups = _Installed.InstalledPackagePaths
			.Where(kv => kv.Key.Version != null)
			.GroupBy(kv => (kv.Key.Packager + ":" + kv.Key.Name).ToLowerInvariant());

		foreach (var group in groups)
		{
			var versions = group.OrderBy(kv => kv.Key.Version, comparer).ToArray();
			for (int i = 0; i < versions.Length - 1; i++)
				result.Add(new OutdatedPackage
				{
					Name = versions[i].Key.Packager + ":" + versions[i].Key.Name,
					Version = versions[i].Key.Version,
					Location = versions[i].Value,
					IsChecked = true,
				});
		}
		return result.ToArray();
	}
}
