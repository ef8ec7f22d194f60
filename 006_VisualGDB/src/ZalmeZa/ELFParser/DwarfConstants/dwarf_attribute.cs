namespace ZalmeZa.ELFParser.DwarfConstants
{
	/// <summary>
	/// DW_AT_* codes: the attributes of a debug information entry.
	/// </summary>
	public enum dwarf_attribute
	{
		DW_AT_location = 0x02,
		DW_AT_low_pc = 0x11,
		DW_AT_high_pc = 0x12,
		DW_AT_frame_base = 0x40,
		DW_AT_ranges = 0x55,
		DW_AT_addr_base = 0x73,
	}
}
