/// <summary>
/// Whether a thread of the debugged program was created or has exited.
/// </summary>
public enum ThreadEventKind
{
    ThreadCreated,
    ThreadExited,
}
