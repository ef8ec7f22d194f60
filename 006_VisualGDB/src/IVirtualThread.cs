using System.Collections.Generic;

/// <summary>
/// A thread of the debugged program's RTOS as a thread provider reports it. The thread that is
/// executing now uses the CPU's registers; any other thread gives the register values saved when it
/// was switched out.
/// </summary>
public interface IVirtualThread
{
	string Name { get; }

	int UniqueID { get; }

	bool IsCurrentlyExecuting { get; }

	/// <summary>
	/// Register names and values; null when the thread has none saved.
	/// </summary>
	IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters();
}
