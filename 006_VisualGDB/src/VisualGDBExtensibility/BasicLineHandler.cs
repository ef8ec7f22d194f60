namespace VisualGDBExtensibility
{
	/// <summary>
	/// Receives one line of text (e.g. a diagnostic message).
	/// </summary>
	public delegate void BasicLineHandler(string line);
}
