using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Flags of an updated node state.
	/// </summary>
	[Flags]
	public enum LiveWatchVariableStateFlags
	{
		None = 0,
		/// <summary>The shown children no longer match the value (e.g. a pointer changed).</summary>
		ChildrenOutdated = 1,
		/// <summary>The node can be read again on request.</summary>
		CanRefresh = 2,
	}
}
