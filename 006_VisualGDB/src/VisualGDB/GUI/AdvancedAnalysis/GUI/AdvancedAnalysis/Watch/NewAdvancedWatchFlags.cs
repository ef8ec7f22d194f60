using System;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	[Flags]
	public enum NewAdvancedWatchFlags
	{
		None = 0,
		/// <summary>
		/// Bit value; add further flags as powers of two so they combine.
		/// </summary>
		SkipOnError = 1,
		/// <summary>
		/// The new watch stays collapsed instead of showing its children at once.
		/// </summary>
		DisableAutoExpand = 2,
	}
}
