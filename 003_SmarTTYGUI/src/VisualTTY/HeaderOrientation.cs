namespace VisualTTY
{
	/// <summary>
	/// The window edge along which a row of tab or session headers is shown.
	/// </summary>
	public enum HeaderOrientation
	{
		Top,
		Left,
		Right,
		Bottom,
	}
}
