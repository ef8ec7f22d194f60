namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How a custom GDB session starts the program once GDB is connected.
	/// </summary>
	public enum SessionStartMode
	{
		/// <summary>
		/// "run" when GDB started the program itself, "continue" when it attached to a target.
		/// </summary>
		AutoDetect,
		UsingRun,
		UsingContinue,
		/// <summary>
		/// GDB's own startup commands start the program.
		/// </summary>
		NoAutoStart,
		AttachToPID,
	}
}
