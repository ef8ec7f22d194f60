namespace BSPEngine
{
	/// <summary>
	/// The contents of BSP.xml: the package's identity, its MCU families and MCUs, and the frameworks
	/// it ships.
	/// </summary>
	public class BoardSupportPackage
	{
		public string PackageID;
		public string PackageDescription;
		public string PackageVersion;
		public string GNUTargetID;
		/// <summary>
		/// The engine version the package was made for; cached packages of another version are rebuilt.
		/// </summary>
		public string MinimumEngineVersion;
		/// <summary>
		/// When set, the BSP works only with the toolchain of this ID.
		/// </summary>
		public string ToolchainID;
		/// <summary>
		/// The build engine the BSP brings its own scripts for; when set, no CMake script is generated for it.
		/// </summary>
		public string BuildEngineID;
		public string GeneratedMakFileName;
		public string IntelliSenseSetupFile;
		public string BSPSourceFolderName;
		/// <summary>
		/// The folder of the vendor's own samples, relative to the BSP directory; null when the BSP
		/// ships none. Sample paths refer to it as $$SYS:VSAMPLE_DIR$$.
		/// </summary>
		public string VendorSampleDirectoryPath;
		public MCUFamily[] MCUFamilies;
		public MCU[] SupportedMCUs;
		public EmbeddedFramework[] Frameworks;
		public FileCondition[] FileConditions;
		public ConditionalToolFlags[] ConditionalFlags;
		/// <summary>
		/// Sample folders, relative to the BSP folder.
		/// </summary>
		public string[] Examples;
	}
}
