using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend;

public static partial class PackageDownloader
{
	/// <summary>
	/// Installs one auxiliary tool from the package catalog into targetDir, or, with no targetDir,
	/// downloads its installer and runs it.
	/// </summary>
	public static void InstallPackage(AuxiliaryPackageType type, string targetDir)
	{
		var catalog = PackageCatalogManager.GetPackageCatalog(false, PackageCatalogManager.CatalogFlags.None);
		var package = catalog?.Packages?.OfType<DownloadablePackageCatalog.AuxiliaryToolPackageSummary>().FirstOrDefault(p => p.PackageID == type.ToString());
		if (package == null)
			throw new Exception("The package catalog has no " + type + " package");
		InstallPackages(new List<DownloadEntry> { package.ToInstallationJob(targetDir) }, true);
		if (targetDir != null)
			package.CreateSummaryFile(targetDir);
	}
}
