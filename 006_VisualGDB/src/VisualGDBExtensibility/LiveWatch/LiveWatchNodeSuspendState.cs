namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// What the tree tells a node about its row: shown or not, suspended by the user, important
	/// (plotted, with a breakpoint or a code label, so it is read even when hidden) and expanded.
	/// </summary>
	public struct LiveWatchNodeSuspendState
	{
		public readonly LiveWatchNodeVisibility Visibility;
		public readonly bool IsSuspended;
		public readonly bool IsImportant;
		public readonly bool IsExpanded;

		public LiveWatchNodeSuspendState(LiveWatchNodeVisibility visibility, bool isSuspended, bool isImportant, bool isExpanded)
		{
			Visibility = visibility;
			IsSuspended = isSuspended;
			IsImportant = isImportant;
			IsExpanded = isExpanded;
		}
	}
}
