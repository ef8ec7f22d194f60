namespace ZalmeZa.ELFParser.DwarfConstants
{
	/// <summary>
	/// DW_FORM_* codes: how an attribute or line table field is encoded. The values are read from
	/// the debug information as they are.
	/// </summary>
	public enum dwarf_form : byte
	{
	}
}
