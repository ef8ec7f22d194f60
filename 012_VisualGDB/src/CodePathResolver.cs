using VisualGDBExtensibility;

/// <summary>
/// Target-level services a debug session offers for code and memory: call paths to a location,
/// memory access, the pointer size, a disassembler and source-to-code resolution.
/// </summary>
public interface CodePathResolver
{
	/// <summary>Entries of the call path leading to the location, or null if unknown.</summary>
	CodePathInfo[] GetCodePaths(CodeLocation location);

	/// <summary>Pointer size of the target in bytes (4 or 8).</summary>
	int GetPointerSize();

	/// <summary>
	/// Reads up to count bytes. When nothing can be read, the chunk has no bytes and its effective
	/// address tells where the readable memory begins.
	/// </summary>
	MemoryChunk ReadMemory(ulong address, int count);

	void WriteMemory(ulong address, byte[] data);

	/// <summary>A disassembler positioned at the address, or null if the session has none.</summary>
	DisassemblyProvider GetDisassembler(ulong address, DisassemblyFlags flags);

	CodeLocation ResolveSourceLocation(RawSourceLocation location);

	/// <summary>
	/// The function the address lies in, as "name+0xoffset" (or the name alone at its start);
	/// null when no symbol is known or the offset exceeds maxOffset (0: any offset).
	/// </summary>
	string TryResolveAddress(ulong address, int maxOffset);
}
