using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend;

public static partial class PackageDownloader
{
	/// <summary>
	/// Installs the catalog packages without asking, as unattended runs do: each goes into its
	/// default folder. Returns the packages that were installed; a package the catalog gives no
	/// installation job for is skipped.
	/// </summary>
	public static List<DownloadEntry> DownloadUpdatesIfAvailableInAutomatedMode(DownloadablePackageCatalog.PackageSummary[] packages, bool throwOnError)
	{
		var jobs = packages.Where(p => p != null).Select(p => p.ToInstallationJob(null)).Where(j => j != null).ToList();
		if (jobs.Count == 0)
			return new List<DownloadEntry>();
		return InstallPackages(jobs, throwOnError);
	}
}
