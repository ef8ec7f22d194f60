using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// A folder that holds several versions of one BSP, one version a subfolder (marked by
	/// MultipleBSPVersions.txt).
	/// </summary>
	public class MultiVersionContext
	{
		public string Directory;

		/// <summary>Every version found in the folder; each summary made with this context adds itself.</summary>
		public readonly List<ExtendedBSPSummary> AllBSPs = new List<ExtendedBSPSummary>();
	}
}
