namespace VisualGDBExtensibility
{
	/// <summary>
	/// The stream a remote command's text came from.
	/// </summary>
	public enum CommandStreamType
	{
		Stdout,
		Stderr,
	}
}
