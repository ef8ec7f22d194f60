/// <summary>
/// A disassembly reader of the debug session with a current position, read by the IDE's
/// disassembly window through DisassemblyStream.
/// </summary>
public interface DisassemblyProvider
{
	/// <summary>The resolved location (function, source line) shown for the address.</summary>
	BreakpointLocationInfo GetProgramCounterLabel(ulong address);

	ulong GetCurrentInstructionPointer();

	/// <summary>Number of instructions the reader can return; 0 when nothing is available.</summary>
	ulong GetDisassemblyBufferSize();

	/// <summary>Reads up to count lines from the current position, with the requested fields.</summary>
	DisassemblyLine[] ReadDisassemblyStreamContents(int count, DisassemblyDataFields fields);

	/// <summary>Moves the current position by the given number of instructions from the anchor.</summary>
	void PositionDisassemblyStream(SeekAnchor from, ulong address, int instructions);
}
