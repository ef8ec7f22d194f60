/// <summary>
/// The per-thread state the stack frames of a thread are formatted with.
/// </summary>
public class ThreadState
{
}
