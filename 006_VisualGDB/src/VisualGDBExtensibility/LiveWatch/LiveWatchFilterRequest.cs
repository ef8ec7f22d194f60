namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// The text the user filters the Live Watch tree by.
	/// </summary>
	public class LiveWatchFilterRequest
	{
		public string Filter;
	}
}
