namespace BSPEngine
{
	/// <summary>
	/// The contents of EFP.xml: frameworks shipped apart from any BSP.
	/// </summary>
	public class EmbeddedFrameworkPackage
	{
		public string PackageID;
		public string PackageDescription;
		public string PackageVersion;
		public string GNUTargetsRegex;
		public EmbeddedFramework[] Frameworks;
		public FileCondition[] FileConditions;
	}
}
