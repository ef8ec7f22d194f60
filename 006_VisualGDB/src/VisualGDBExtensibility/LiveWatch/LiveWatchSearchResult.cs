namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// How a Live Watch node matches the filter text: not at all, by itself, or through one of
	/// its children (so it stays visible and is expanded to show them).
	/// </summary>
	public enum LiveWatchSearchResult
	{
		NoMatch,
		DirectMatch,
		ChildMatch,
	}
}
