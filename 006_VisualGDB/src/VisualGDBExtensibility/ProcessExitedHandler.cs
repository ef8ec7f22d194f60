namespace VisualGDBExtensibility
{
	/// <summary>
	/// exitCode is null when the process ended without reporting one.
	/// </summary>
	public delegate void ProcessExitedHandler(IAsyncProcess sender, int? exitCode);
}
