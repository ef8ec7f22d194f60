using System.Text.RegularExpressions;

namespace BSPEngine
{
	/// <summary>
	/// An installed debug package (EDP.xml) as the BSP manager keeps it: its folder, the filters
	/// that say which BSPs and toolchains it serves, and the IDs of its debug methods.
	/// </summary>
	public class DMSPSummary
	{
		public string Directory;
		public Regex GNUTargetFilter, ToolchainIDFilter, BSPFilter, NegativeBSPFilter;
		public string[] AvailableMethods;
	}
}
