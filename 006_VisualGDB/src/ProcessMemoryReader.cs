/// <summary>
/// Reads the memory of the debugged program, for serializing the data a tracepoint points at.
/// </summary>
public interface ProcessMemoryReader
{
	/// <summary>Reads count bytes at address into buffer at offset; returns the number read.</summary>
	int ReadMemory(ulong address, byte[] buffer, int offset, int count);

	/// <summary>True when all of the size bytes at address can be read.</summary>
	bool CanAccessMemory(ulong address, long size);
}
