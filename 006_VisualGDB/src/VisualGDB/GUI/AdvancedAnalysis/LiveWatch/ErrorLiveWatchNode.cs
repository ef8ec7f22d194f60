using System;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// Stands in the Live Watch tree for a node that could not be created or listed: it keeps the
	/// ID and name of the failed node and shows the error message as its value.
	/// </summary>
	public class ErrorLiveWatchNode : ILiveWatchNode
	{
		public ErrorLiveWatchNode(string uniqueID, string name, Exception error)
		{
			UniqueID = uniqueID;
			Name = name;
			Error = error;
		}

		public string UniqueID { get; }
		public string Name { get; }
		public Exception Error { get; }

		public string RawType => null;
		public LiveWatchCapabilities Capabilities => LiveWatchCapabilities.None;
		public LiveWatchPhysicalLocation Location => default(LiveWatchPhysicalLocation);

		public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => null;

		public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context)
		{
			return new LiveWatchNodeState { Value = Error?.Message, Icon = LiveWatchNodeIcon.Error, Flags = LiveWatchVariableStateFlags.CanRefresh };
		}

		public void SetValueAsString(string newValue)
		{
			throw new InvalidOperationException("The value of " + Name + " cannot be set: " + Error?.Message);
		}

		public void SetSuspendState(LiveWatchNodeSuspendState state)
		{
		}

		public void Dispose()
		{
		}
	}
}
