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
		/// <summary>
		/// The package was made from a framework of a project on its own, not shipped with a BSP.
		/// </summary>
		public bool IsStandAlone;
		public EmbeddedFramework[] Frameworks;
		public FileCondition[] FileConditions;
	}
}
