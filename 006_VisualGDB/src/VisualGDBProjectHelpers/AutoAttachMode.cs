namespace VisualGDBProjectHelpers
{
	public enum AutoAttachMode
	{
		AttachByPID,
		/// <summary>
		/// Attaches to the running process of the given executable.
		/// </summary>
		AttachByName,
	}
}
