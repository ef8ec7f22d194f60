/// <summary>
/// Why the debugged program stopped, as shown to the user: the thread that stopped and the kind
/// of event. Plugins that know more (e.g. a named break request) replace it with a derived form.
/// </summary>
public abstract class StopEventInfo
{
	public readonly int ThreadId;
	public readonly StopEventKind Kind;

	protected StopEventInfo(int threadId, StopEventKind kind)
	{
		ThreadId = threadId;
		Kind = kind;
	}

	/// <summary>A stop with a name to show, e.g. the request that broke into the program.</summary>
	public class Named : StopEventInfo
	{
		public readonly string Name;

		public Named(int threadId, StopEventKind kind, string name)
			: base(threadId, kind)
		{
			Name = name;
		}

		public override string ToString() => Name;
	}
}
