namespace BSPEngine
{
	public partial class LoadedBSP
	{
		/// <summary>
		/// The code a package may bring for a debug method; each is null when it brings none.
		/// </summary>
		public partial class LoadedDebugMethod
		{
			public IDebugMethodController Controller;
			public IDebugMethodExtension Extension;
			public ILiveMemoryEngine LiveMemoryEngine;
		}
	}
}
