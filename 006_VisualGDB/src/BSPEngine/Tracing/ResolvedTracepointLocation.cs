namespace BSPEngine.Tracing
{
	/// <summary>
	/// Where a tracepoint is set, once resolved by the session; subclasses compare by value so that
	/// one location gets one low-level tracepoint.
	/// </summary>
	public abstract class ResolvedTracepointLocation
	{
	}
}
