/// <summary>
/// What the package asks of a backend device session.
/// </summary>
internal static class TracingSessionExtensions
{
	/// <summary>
	/// A device session that runs as a service of its own (IRunnableService) goes on after gdb
	/// stops and can reload the build data, so the program console is kept shown at the end.
	/// </summary>
	public static bool CanReloadBuildingData(this ITracingSession device)
	{
		return device is IRunnableService;
	}
}
