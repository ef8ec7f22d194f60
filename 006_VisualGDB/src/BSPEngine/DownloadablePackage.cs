namespace BSPEngine
{
	/// <summary>
	/// A package entry of a download list: what it is, where it is fetched from and what the
	/// downloaded file must look like.
	/// </summary>
	public class DownloadablePackage
	{
		public string PackageID;
		public string PackageVersion;
		public string PackageDescription;
		public string PackageURL;
		public string PackageLicenseURL;
		public string InstallSubdirectory;
		public long PackageSize;
		public string PackageHash;

		public URLWithParameters[] BuildURLList() => URLWithParameters.FromSingleURL(PackageURL);
	}
}
