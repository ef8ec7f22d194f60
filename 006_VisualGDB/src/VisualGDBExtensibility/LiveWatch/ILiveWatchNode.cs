using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A node of the Live Watch tree as a plugin provides it: a variable, a structure member or a
	/// group. The tree polls UpdateState from a background thread and asks for children when the
	/// node is expanded.
	/// </summary>
	public interface ILiveWatchNode : IDisposable
	{
		/// <summary>
		/// Stays the same for the same variable, so expansion and settings survive reloads.
		/// </summary>
		string UniqueID { get; }
		string Name { get; }
		string RawType { get; }
		LiveWatchCapabilities Capabilities { get; }
		LiveWatchPhysicalLocation Location { get; }

		ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason);
		LiveWatchNodeState UpdateState(LiveWatchUpdateContext context);
		void SetValueAsString(string newValue);
		/// <summary>
		/// Tells the node whether it is shown, suspended, important or expanded, so it can stop
		/// reading memory it does not need.
		/// </summary>
		void SetSuspendState(LiveWatchNodeSuspendState state);
	}
}
