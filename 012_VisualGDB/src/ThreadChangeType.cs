/// <summary>
/// What happened to a thread of the debugged program.
/// </summary>
public enum ThreadChangeType
{
	Created,
	Stopped,
	Exited,
}
