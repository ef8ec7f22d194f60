namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Whether the program's X11 windows are shown through the SSH connection.
	/// </summary>
	public enum X11Mode
	{
		Disabled,
		Remote,
	}
}
