/// <summary>
/// The debug session the add-in's windows follow now, as the memory tool windows reach it.
/// </summary>
internal partial class AddInController
{
	/// <summary>The link to the session attached at its start; null while no session is attached.</summary>
	public TracingHost GetActiveSession()
	{
		return tracingHost?.Session == null ? null : tracingHost;
	}

	internal partial class TracingHost
	{
		/// <summary>The attached session, as the engine side of the memory windows uses it.</summary>
		public DebugSession DebugEngine => Session;
	}
}
