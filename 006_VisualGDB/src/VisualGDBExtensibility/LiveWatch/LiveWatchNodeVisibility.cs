namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Whether the row of a node is on screen.
	/// </summary>
	public enum LiveWatchNodeVisibility
	{
		Hidden,
		Loaded,
	}
}
