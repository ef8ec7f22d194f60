/// <summary>
/// What the IDE host shares between the debug sessions and its debugger windows: the source of
/// the tips the GDB session window shows.
/// </summary>
public class HostDebugContext
{
	public HostDebugContext(TipSource tipSource)
	{
		TipSource = tipSource;
	}

	public TipSource TipSource { get; }
}
