namespace ZalmeZa.ELFParser.DwarfConstants
{
	/// <summary>
	/// DW_ATE_* codes: the encoding of a base type.
	/// </summary>
	public enum dwarf_encoding
	{
		DW_ATE_address = 0x1,
	}
}
