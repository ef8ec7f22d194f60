/// <summary>
/// Threads that the session shows in place of the debugger's own (RTOS tasks and the like).
/// </summary>
public interface ThreadPluginBase
{
	int[] ThreadIds { get; }

	string GetThreadName(int thread);

	/// <summary>The thread's program counter; null when the thread is not known.</summary>
	ulong? GetThreadProgramCounter(int threadId);

	int GetCurrentThreadId();

	void SelectThread(int threadId);

	/// <summary>Puts the real registers back; false when that failed.</summary>
	bool ResetThreadState();

	void InvalidateThreads();
}
