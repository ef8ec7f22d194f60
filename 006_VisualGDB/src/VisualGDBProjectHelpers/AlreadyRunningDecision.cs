namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// What to do when the Android app is already running on the device; the order is the order
	/// of the property page's choices.
	/// </summary>
	public enum AlreadyRunningDecision
	{
		Ask,
		Relaunch,
		Attach,
	}
}
