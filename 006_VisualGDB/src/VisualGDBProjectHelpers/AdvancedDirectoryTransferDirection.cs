namespace VisualGDBProjectHelpers
{
	public enum AdvancedDirectoryTransferDirection
	{
		/// <summary>
		/// From Windows to the target.
		/// </summary>
		Outgoing,
		Incoming,
	}
}
