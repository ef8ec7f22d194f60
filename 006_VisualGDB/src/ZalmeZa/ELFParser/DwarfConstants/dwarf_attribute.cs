namespace ZalmeZa.ELFParser.DwarfConstants
{
	/// <summary>
	/// DW_AT_* codes: the attributes of a debug information entry.
	/// </summary>
	public enum dwarf_attribute
	{
		DW_AT_location = 0x02,
		DW_AT_name = 0x03,
		DW_AT_low_pc = 0x11,
		DW_AT_high_pc = 0x12,
		DW_AT_inline = 0x20,
		DW_AT_artificial = 0x34,
		DW_AT_decl_line = 0x3b,
		DW_AT_declaration = 0x3c,
		DW_AT_external = 0x3f,
		DW_AT_frame_base = 0x40,
		DW_AT_ranges = 0x55,
		DW_AT_linkage_name = 0x6e,
		DW_AT_addr_base = 0x73,
		DW_AT_MIPS_linkage_name = 0x2007,
	}
}
