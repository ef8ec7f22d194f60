/*
 * Maps debugger source paths to local copies of source packages that were precompiled into the
 * toolchain, downloading a package on demand. MapRemotePath keeps the base mapping when that file
 * exists. Otherwise it rewrites a path under a package's OriginalDirectory to the same relative
 * path inside the package's local folder, and MapLocalPath does the reverse. GetLocalPackageDir
 * finds or, after asking the user, fetches the package, caching per package ID either the version
 * present or an empty string after a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDBExtensibility;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

internal class EmbeddedSourceResolver : SourcePathMapper
{
	readonly DownloadableSourcePackage[] mPackages;
	readonly string mBaseDir;
	const string mPackageVersionFileName = "package_ver.txt";
	private Dictionary<string, string> downloadedVersions = new Dictionary<string, string>();

	public override string MapRemotePath(string file, TargetController con, VariableManager remoteVars, SourcePathMapper.SourceLookupMode mode = SourcePathMapper.SourceLookupMode.AllowDownload)
	{
		var baseOne = base.MapRemotePath(file, con, remoteVars, mode);
		// Without packages, as when the toolchain has none, the resolver behaves exactly like the
		// base mapper.
		if (baseOne == null || mPackages == null)
			return baseOne;
		// Any exception in this lookup is swallowed, leaving the base mapping as the result.
		try
		{
			if (File.Exists(baseOne))
				return baseOne;
			string full = Path.GetFullPath(baseOne);
			string match = null;
			DownloadableSourcePackage fmatch = null;
			foreach (var package in mPackages)
			{
				// The prefix test ignores case. For example, OriginalDirectory "C:\build\pkg" and
				// mapped path "C:\build\pkg\src\a.c" give "src\a.c", which is looked up under the
				// package's local folder.
				string basedir = package.OriginalDirectory.TrimEnd('/', '\\') + "\\";
				if (full.StartsWith(basedir, StringComparison.InvariantCultureIgnoreCase))
				{
					match = full.Substring(basedir.Length).TrimStart('/', '\\');
					fmatch = package;
					break;
				}
			}
			if (fmatch == null || string.IsNullOrEmpty(match))
				return baseOne;
			string localDir = GetLocalPackageDir(fmatch);
			if (string.IsNullOrEmpty(localDir))
				return baseOne;
			string combinedPath = Path.Combine(localDir, match);
			if (File.Exists(combinedPath))
				baseOne = combinedPath;
		}
		catch
		{ }
		return baseOne;
	}

	public override string MapLocalPath(string remoteFile, VariableManager remoteVars)
	{
		if (mPackages != null && remoteFile != null && remoteFile.StartsWith(mBaseDir, StringComparison.InvariantCultureIgnoreCase))
		{
			// For example "<base>\abc\src\a.c" gives ID "abc" and remainder "src\a.c", mapped to
			// that package's OriginalDirectory plus "src\a.c". An unknown ID, or no separator
			// after the ID, leaves the path unchanged.
			string str = remoteFile.Substring(mBaseDir.Length).TrimStart('\\', '/');
			int idx = str.IndexOfAny(new char[] { '\\', '/' }, 0);
			if (idx != -1)
			{
				string uid = str.Substring(0, idx);
				str = str.Substring(idx + 1);
				foreach (var package in mPackages)
				{
					if (StringComparer.InvariantCultureIgnoreCase.Compare(package.UniqueID, uid) == 0)
					{
						remoteFile = Path.Combine(package.OriginalDirectory, str);
						break;
					}
				}
			}
		}
		return base.MapLocalPath(remoteFile, remoteVars);
	}

	public EmbeddedSourceResolver(ManagedToolchain source) : base(null)
	{
		if (source?.BSPToolchain?.Toolchain != null)
			mPackages = source.BSPToolchain.Toolchain.SourcePackages;
		mBaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VisualGDB\EmbeddedSourcePackages");
	}

	private string GetLocalPackageDir(DownloadableSourcePackage package)
	{
		// IDs containing a slash are rejected so the package folder stays a single directory under
		// the base folder.
		if (package == null || package.Version == null || package.UniqueID == null || package.UniqueID.IndexOfAny(new char[] { '/', '\\' }) != -1)
			return null;
		var packageBase = Path.Combine(mBaseDir, package.UniqueID);
		string dversion;
		// A cached version equal to the package's skips all checks. An empty cached value marks an
		// earlier declined or failed download and returns null without asking again.
		if (!downloadedVersions.TryGetValue(package.UniqueID, out dversion) || dversion != package.Version)
		{
			if (dversion == "")
				return null; //fast-path
			var versionFile = Path.Combine(packageBase, mPackageVersionFileName);
			bool needsDownload = true;
			try
			{
				// An unreadable version file counts as needing a download.
				needsDownload = !File.Exists(versionFile) || File.ReadAllText(versionFile).Trim() != package.Version;
			}
			catch { }
			if (needsDownload)
			{
				try
				{
					if (!MessageDialogs.AskYesNo("You have stepped into the source code of " + package.Name + " that was pre-compiled with your toolchain. VisualKernel can download the source code used to build it and use it for debugging. Proceed with downloading?"))
						throw new OperationCanceledException();


					var wc = HostHelpers.CreateWebClient();
					var packageInfo = wc.DownloadData($@"https://packages.example/hwsupport/src/?id={package.UniqueID}&version={package.Version}");
					var list = XmlTools.LoadObject<DownloadablePackageList>(packageInfo);
					if (list == null || list.Packages == null)
						throw new Exception("No packages found for " + package.UniqueID + "-" + package.Version);

					long totalSize = 0;
					foreach (var p in list.Packages)
						totalSize += p.PackageSize;

					var actsToFetch = new List<PackageDownloader.DownloadEntry>();
					foreach (DownloadablePackage itm in list.Packages)
					{
						var act = new PackageDownloader.DownloadEntry()
						{
							DownloadURLs = itm.BuildURLList(),
							FriendlyName = package.Name + " " + package.Version,
							TargetDirectory = packageBase,
							UnpackIfDownloadSucceedes = true
						};
						actsToFetch.Add(act);
					}
					// Every listed archive is unpacked into the package folder. The version file
					// is written only when InstallPackages reports at least one result.
					int n = PackageDownloader.InstallPackages(actsToFetch, false).Count;
					if (n == 0)
					{
						MessageDialogs.ShowError("Could not install any packages.", n);
						throw new OperationCanceledException();
					}
					File.WriteAllText(versionFile, package.Version);
				}
				catch (Exception ex)
				{
					// Caching an empty string stops later lookups of this package from prompting
					// again.
					downloadedVersions[package.UniqueID] = "";
					MessageDialogs.ReportUnhandled(ex, true);
					return null;
				}
			}

			downloadedVersions[package.UniqueID] = package.Version;
		}

		return packageBase;
	}
}
