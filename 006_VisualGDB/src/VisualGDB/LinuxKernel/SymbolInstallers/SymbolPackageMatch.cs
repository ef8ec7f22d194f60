namespace VisualGDB.LinuxKernel.SymbolInstallers
{
	/// <summary>
	/// The package that provides symbols (or sources) for a kernel package, and how sure the match
	/// is. Version is null for a match found without a package version.
	/// </summary>
	public class SymbolPackageMatch
	{
		public readonly string PackageID;
		public readonly string Version;
		public readonly PackageMatchLevel Level;

		public SymbolPackageMatch(string packageID, string version, PackageMatchLevel level)
		{
			PackageID = packageID;
			Version = version;
			Level = level;
		}
	}
}
