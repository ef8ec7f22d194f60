namespace SmarTTY.GUI
{
	/// <summary>
	/// Filter for the package list; the attributes supply the display labels.
	/// </summary>
	public enum PackageTypeFilter
	{
		[PaintDescription("All")] All,
		[PaintDescription("Installed packages")] Installed,
		[PaintDescription("Updates")] Updates,
	}
}
