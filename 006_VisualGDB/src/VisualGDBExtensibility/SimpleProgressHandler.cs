namespace VisualGDBExtensibility
{
	/// <summary>
	/// Reports how much of a transfer is done.
	/// </summary>
	public delegate void SimpleProgressHandler(long done, long total);
}
