namespace BSPEngine
{
	/// <summary>
	/// A download list as the package server sends it (XML): the packages that together make up
	/// one item, each with its own URL, size and install subdirectory.
	/// </summary>
	public class DownloadablePackageList
	{
		public DownloadablePackage[] Packages;
	}
}
