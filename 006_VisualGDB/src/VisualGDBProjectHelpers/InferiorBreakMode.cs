namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How a running program is stopped when the user breaks in.
	/// </summary>
	public enum InferiorBreakMode
	{
		Default,
		/// <summary>
		/// Sends Ctrl+C to GDB.
		/// </summary>
		CtrlC,
	}
}
