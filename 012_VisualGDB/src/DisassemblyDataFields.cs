using System;

/// <summary>
/// The parts of each disassembly line that the reader asks the provider for, one flag per field
/// of the IDE's disassembly stream request.
/// </summary>
[Flags]
public enum DisassemblyDataFields
{
	None = 0,
	RetrieveAddress = 0x001,
	RetrieveCodeBytes = 0x002,
	RetrieveOpCode = 0x004,
	RetrieveOperands = 0x008,
	RetrieveFunctionOffsets = 0x010,
	RetrieveLineOffset = 0x020,
	RetrieveFlags = 0x040,
	RetrieveSourceLines = 0x080,
	RetrieveRelativePositions = 0x100,
}
