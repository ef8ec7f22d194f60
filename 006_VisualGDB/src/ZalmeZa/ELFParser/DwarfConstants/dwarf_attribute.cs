namespace ZalmeZa.ELFParser.DwarfConstants
{
	/// <summary>
	/// DW_AT_* codes: the attributes of a debug information entry.
	/// </summary>
	public enum dwarf_attribute
	{
		DW_AT_location = 0x02,
		DW_AT_frame_base = 0x40,
	}
}
