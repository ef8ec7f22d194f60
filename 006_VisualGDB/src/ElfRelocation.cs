/// <summary>
/// One entry of an ELF relocation section: the place at Offset in the relocated section is fixed
/// up by relocation Type using symbol number SymbolIndex. The default value stands for no
/// relocation.
/// </summary>
public struct ElfRelocation
{
	public ulong Offset;
	public uint Type;
	public int SymbolIndex;

	/// <summary>
	/// False when no symbol is referenced, which includes the default value.
	/// </summary>
	public bool HasTarget => SymbolIndex != 0;

	/// <summary>The symbol number (the name the coverage detacher uses for SymbolIndex).</summary>
	public int target_struc_index => SymbolIndex;

	/// <summary>The relocated place (the name the coverage detacher uses for Offset).</summary>
	public ulong target_offset => Offset;
}
