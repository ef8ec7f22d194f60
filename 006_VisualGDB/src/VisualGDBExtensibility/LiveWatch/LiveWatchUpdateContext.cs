namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// How far one update of a node reaches.
	/// </summary>
	public enum LiveWatchUpdateMode
	{
		UpdateNodeOnly,
		UpdateNodeWithChildren,
	}

	/// <summary>
	/// Passed to each node update: whether the children are shown and must be refreshed too, and
	/// whether cached memory contents may be used.
	/// </summary>
	public struct LiveWatchUpdateContext
	{
		public readonly LiveWatchUpdateMode Mode;
		public readonly bool BypassCache;

		public LiveWatchUpdateContext(LiveWatchUpdateMode mode, bool bypassCache)
		{
			Mode = mode;
			BypassCache = bypassCache;
		}
	}
}
