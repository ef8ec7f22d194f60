/*
 * Looks up packages of a chosen summary type in a catalog cached on the instance.
 * EnumeratePackages searches the cached catalog first and, only when nothing matches, reloads it
 * with refresh requested and searches again. The Find methods take the first match by ID, or by ID
 * and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class ExplorerViewModel
{
    public IEnumerable<_Ty> EnumeratePackages<_Ty>(Predicate<_Ty> filter, bool excludeOldVersions = true) where _Ty : VisualGDB.Backend.DownloadablePackageCatalog.PackageSummary
    {
        // Pass 0 searches the cached catalog; pass 1 runs only if pass 0 yielded nothing.
        for (int pass = 0; pass < 2; pass++)
        {
            bool refresh = pass == 1;

            // Because && binds tighter than ||, this loads when there is no catalog, or on pass 1
            // until a refresh has been done.
            if (this.catalog == null || !this.catalogRefreshed && refresh)
            {
                this.catalog = PackageCatalogManager.GetPackageCatalog(refresh, PackageCatalogManager.CatalogFlags.None);
            }

            if (refresh)
            {
                this.catalogRefreshed = true;
            }

            bool found = false;
            foreach (_Ty s in this.catalog.Packages.OfType<_Ty>())
            {
                // Old versions are skipped before the filter is called when excludeOldVersions is
                // set.
                if (excludeOldVersions && s.IsOldVersion || !filter(s))
                {
                    continue;
                }

                found = true;
                yield return s;
            }

            // Stopping here means pass 1 never yields items a second time.
            if (found)
            {
                yield break;
            }
        }
    }

    public _Ty FindFirstPackage<_Ty>(Predicate<_Ty> filter, bool excludeOldVersions = true) where _Ty : VisualGDB.Backend.DownloadablePackageCatalog.PackageSummary
    {
        return this.EnumeratePackages<_Ty>(filter, excludeOldVersions).FirstOrDefault<_Ty>();
    }

    public _Ty FindPackageById<_Ty>(string packageId) where _Ty : VisualGDB.Backend.DownloadablePackageCatalog.PackageSummary
    {
        return this.FindFirstPackage<_Ty>(p => p.PackageID == packageId, true);
    }

    public _Ty FindPackageByIdAndVersion<_Ty>(string packageId, string packageVersion) where _Ty : VisualGDB.Backend.DownloadablePackageCatalog.PackageSummary
    {
        // This passes false so that an older version can still match.
        return this.FindFirstPackage<_Ty>(p => p.PackageID == packageId && p.PackageVersion == packageVersion, false);
    }

    /// <summary>
    /// The package with the ID in the given version; with no version given, the current version
    /// of the package.
    /// </summary>
    public _Ty FindBSP<_Ty>(string packageId, string packageVersion) where _Ty : VisualGDB.Backend.DownloadablePackageCatalog.PackageSummary
    {
        if (string.IsNullOrEmpty(packageVersion))
            return this.FindPackageById<_Ty>(packageId);
        return this.FindPackageByIdAndVersion<_Ty>(packageId, packageVersion);
    }

    public ExplorerViewModel()
    {
    }

    private VisualGDB.Backend.DownloadablePackageCatalog catalog;
    /// <summary>
    /// Once set, later pass-1 searches reuse the catalog without refreshing.
    /// </summary>
    private bool catalogRefreshed = false;
}
