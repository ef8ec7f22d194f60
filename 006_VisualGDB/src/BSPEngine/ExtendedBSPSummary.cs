namespace BSPEngine
{
	/// <summary>
	/// An installed BSP as the BSP manager lists it: its folder with the package's ID, version,
	/// target and toolchain, and the multi-version folder it belongs to, if any.
	/// </summary>
	public class ExtendedBSPSummary : BSPSummary
	{
		public readonly BoardSupportPackage BSP;
		public readonly MultiVersionContext MultiVersionContext;
		public ImportedBSPTag ImportedTag;

		public string ID => BSP.PackageID;
		public string Version => BSP.PackageVersion;
		public string GNUTarget => BSP.GNUTargetID;
		public string ToolchainID => BSP.ToolchainID;

		public ExtendedBSPSummary(LoadedBSP bsp, MultiVersionContext context)
			: base(bsp.Directory)
		{
			BSP = bsp.BSP;
			MultiVersionContext = context;
			if (context != null)
			{
				bsp.MultiVersionContext = context;
				context.AllBSPs.Add(this);
			}
		}
	}
}
