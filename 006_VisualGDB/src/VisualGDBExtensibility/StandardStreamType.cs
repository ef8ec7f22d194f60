namespace VisualGDBExtensibility
{
	/// <summary>
	/// The standard stream a line of an asynchronous process came from.
	/// </summary>
	public enum StandardStreamType
	{
		StdOut,
		StdError,
	}
}
