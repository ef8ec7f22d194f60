/// <summary>
/// Reads the location lists of DWARF debug information: for a list at an offset, the address
/// ranges and the location expression that holds in each. Each DWARF version's list format has its
/// own reader.
/// </summary>
public abstract class ISampleReader
{
	/// <summary>
	/// The section data that the lists are read from; null when the file has no such section.
	/// </summary>
	internal ObjectFile.BinaryReadHelper Stream;

	/// <summary>
	/// Reads the list at offset; startPC is the base address that list entries are relative to.
	/// </summary>
	public abstract LocationListEntry[] ReadSamples(long offset, ulong startPC, bool readPrograms);
}
