/// <summary>
/// Serves memory reads of the session in place of the debugger; null lets the debugger read.
/// </summary>
public interface MemoryReadHook
{
	byte[] ReadMemory(DebuggerSession session, ulong address, int size);
}
