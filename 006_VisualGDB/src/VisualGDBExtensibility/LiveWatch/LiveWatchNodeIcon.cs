namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// The icon a Live Watch node shows next to its name.
	/// </summary>
	public enum LiveWatchNodeIcon
	{
		None,
		Error,
	}
}
