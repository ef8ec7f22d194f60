using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// What the user can do with a Live Watch node.
	/// </summary>
	[Flags]
	public enum LiveWatchCapabilities
	{
		None = 0,
		CanHaveChildren = 1,
		CanSetValue = 2,
		CanPlotValue = 4,
		CanSetBreakpoint = 8,
		CanSuspendExplicitly = 16,
		/// <summary>
		/// Suspending the node suspends its children; the node counts as suspended when all its
		/// suspendable children are.
		/// </summary>
		SuspendingOperatesRecursively = 32,
	}
}
