namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// What one update of a node read: its value text and icon, and the name, type and children
	/// when they changed (null means unchanged).
	/// </summary>
	public class LiveWatchNodeState
	{
		public string Value;
		public LiveWatchNodeIcon Icon;
		public LiveWatchVariableStateFlags Flags;
		public string NewName;
		public string NewType;
		public ILiveWatchNode[] NewChildren;
	}
}
