namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A Live Watch node that can tell whether it or its children match the filter text of the
	/// Live Watch window; nodes without it are hidden while a filter is set.
	/// </summary>
	public interface ISearchableLiveWatchNode : ILiveWatchNode
	{
		LiveWatchSearchResult MatchesFilter(LiveWatchFilterRequest request);
	}
}
