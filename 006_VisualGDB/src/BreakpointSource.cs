/// <summary>
/// An ELF section header with its fields widened to 64 bits, so that 32-bit and 64-bit object
/// files are read the same way (SectionHeader32, SectionHeader64).
/// </summary>
internal interface BreakpointSource
{
	/// <summary>The offset of the section's name in the section name string table.</summary>
	uint Name { get; set; }
	uint Type { get; set; }
	ulong Flags { get; set; }
	/// <summary>The section's address in memory when it is loaded.</summary>
	ulong Address { get; set; }
	/// <summary>The section's offset in the file.</summary>
	ulong Offset { get; set; }
	ulong Size { get; set; }
	uint Link { get; set; }
	uint Info { get; set; }
	ulong Alignment { get; set; }
	/// <summary>The size of one entry of a section that holds a table.</summary>
	ulong EntrySize { get; set; }
}
