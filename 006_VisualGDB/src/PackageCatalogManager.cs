using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using BSPEngine;
using VisualGDB.Backend;

/// <summary>
/// Fetches the catalog of downloadable packages from the package server and keeps the last
/// catalog of each kind, so that lookups reuse it until a refresh is asked for.
/// </summary>
public static class PackageCatalogManager
{
	[Flags]
	public enum CatalogFlags
	{
		None = 0,
		/// <summary>
		/// The catalog of kernel and VM images instead of the catalog of tools and board packages.
		/// </summary>
		Kernel = 1,
	}

	const string CatalogURL = "https://packages.example/catalog/";

	static readonly Dictionary<CatalogFlags, DownloadablePackageCatalog> _Catalogs = new Dictionary<CatalogFlags, DownloadablePackageCatalog>();

	/// <summary>
	/// Returns the catalog fetched before unless refresh is set or there is none yet. A failed
	/// download throws and keeps the catalog fetched before.
	/// </summary>
	public static DownloadablePackageCatalog GetPackageCatalog(bool refresh, CatalogFlags flags)
	{
		lock (_Catalogs)
		{
			if (!refresh && _Catalogs.TryGetValue(flags, out var known))
				return known;

			string url = CatalogURL + ((flags & CatalogFlags.Kernel) != 0 ? "?kind=kernel" : "");
			byte[] data;
			using (var client = new WebClient())
				data = client.DownloadData(url);

			DownloadablePackageCatalog catalog;
			using (var stream = new MemoryStream(data))
				catalog = XmlTools.LoadObjectFromStream<DownloadablePackageCatalog>(stream);
			if (catalog == null)
				throw new Exception("The package server returned no catalog");
			_Catalogs[flags] = catalog;
			return catalog;
		}
	}
}
