namespace BSPEngine
{
	/// <summary>
	/// The contents of EDP.xml: debug methods and the BSPs and toolchains they apply to (each
	/// filter is a regex; a missing filter admits everything).
	/// </summary>
	public class EmbeddedDebugPackage
	{
		public string PackageID;
		public string PackageDescription;
		public string PackageVersion;
		public string GNUTargetFilter;
		public string ToolchainIDFilter;
		public string BSPFilter;
		public string NegativeBSPFilter;
		public DebugMethod[] SupportedDebugMethods;
		/// <summary>
		/// The assembly in the package folder that holds the controller classes its methods name;
		/// null when the methods need no code of their own.
		/// </summary>
		public string ExtensionDLL;
	}
}
