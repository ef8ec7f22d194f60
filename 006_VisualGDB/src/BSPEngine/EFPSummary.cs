using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// An installed framework package (EFP.xml): its folder, the package and the filter of GNU
	/// targets it serves (null serves every target).
	/// </summary>
	public class EFPSummary
	{
		public readonly string Directory;
		public readonly EmbeddedFrameworkPackage Package;
		public readonly Regex GNUTargetFilter;

		public string ID => Package.PackageID;

		public EFPSummary(string directory, EmbeddedFrameworkPackage package)
		{
			Directory = directory;
			Package = package;
			if (!string.IsNullOrEmpty(package.GNUTargetsRegex))
				GNUTargetFilter = new Regex(package.GNUTargetsRegex);
		}
	}
}
