namespace VisualGDB.Backend
{
	/// <summary>
	/// The kind of a diagnostic output line; Debug lines are shown only with verbose output on.
	/// </summary>
	public enum OutputMessageKind
	{
		Info,
		Warning,
		Error,
		Debug,
	}
}
