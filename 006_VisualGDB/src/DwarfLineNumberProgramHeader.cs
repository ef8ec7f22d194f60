/// <summary>
/// The header of a DWARF line number program (.debug_line unit), as LineFileTable reads it. The
/// field names follow the DWARF standard; length and header_length are widened to hold the
/// 64-bit DWARF format (long_offsets).
/// </summary>
public struct DwarfLineNumberProgramHeader
{
	/// <summary>unit_length: the size of the unit after the length field.</summary>
	public ulong length;
	/// <summary>True for the 64-bit DWARF format (the length was 0xffffffff followed by 8 bytes).</summary>
	public bool long_offsets;
	public ushort version;
	/// <summary>Version 5 and later.</summary>
	public byte addressSize;
	/// <summary>Version 5 and later.</summary>
	public byte segmentSelectorSize;
	public uint header_length;
	public byte minimum_instruction_length;
	/// <summary>Version 4 and later; 1 before.</summary>
	public byte maximum_operations_per_instruction;
	public byte default_is_stmt;
	public sbyte line_base;
	public byte line_range;
	public byte opcode_base;
}
