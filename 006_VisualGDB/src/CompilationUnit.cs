/// <summary>
/// One compilation unit of .debug_info, with the values its range lists are read against.
/// </summary>
public class CompilationUnit
{
	/// <summary>
	/// Position of the unit among the units read.
	/// </summary>
	public readonly int Index;
	public readonly DebugEntry Entry;
	public readonly RangeListHeader Header;

	public CompilationUnit(int index, DebugEntry entry, RangeListHeader header)
	{
		Index = index;
		Entry = entry;
		Header = header;
	}

	/// <summary>
	/// What reading the unit's range lists needs: its DWARF version and address size, its base
	/// address (DW_AT_low_pc of the unit entry) and its DW_AT_addr_base, where its entries in
	/// .debug_addr start.
	/// </summary>
	public class RangeListHeader
	{
		public ushort Version;
		public byte AddressSize;
		public ulong TargetAddress;
		public ulong DataOffset;
	}
}
