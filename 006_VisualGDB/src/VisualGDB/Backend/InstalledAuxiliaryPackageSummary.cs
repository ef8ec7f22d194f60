using System.Xml.Serialization;

namespace VisualGDB.Backend
{
	/// <summary>
	/// The package.xml written into the folder of an installed auxiliary package: which package and
	/// version the folder holds, so that the installation can be recognized later.
	/// </summary>
	[XmlType("com.dravidor.package.installed")]
	public class InstalledAuxiliaryPackageSummary
	{
		public string PackageID;
		public string PackageVersion;
		public string PackageDescription;
	}
}
