namespace ZalmeZa.ELFParser.DwarfConstants
{
	/// <summary>
	/// DW_LNCT_* codes: what a field of a DWARF 5 line table directory or file entry holds.
	/// </summary>
	public enum dwarf_file_table_content_type
	{
		DW_LNCT_path = 0x1,
		DW_LNCT_directory_index = 0x2,
	}
}
