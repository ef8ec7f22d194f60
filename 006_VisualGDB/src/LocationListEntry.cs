/// <summary>
/// One entry of a DWARF location list: the address range [StartOffset, EndOffset) and the
/// location program that holds there, found at Position in the list section. A default entry
/// (a range over the whole address space) applies where no other entry does.
/// </summary>
public struct LocationListEntry
{
	public readonly ulong StartOffset, EndOffset;
	/// <summary>Offset of the program in the location list section.</summary>
	public readonly long Position;
	public readonly int Length;
	/// <summary>The program's bytes; null when the list was read without them.</summary>
	public readonly byte[] Program;

	public LocationListEntry(ulong startOffset, ulong endOffset, long position, int length, byte[] program)
	{
		StartOffset = startOffset;
		EndOffset = endOffset;
		Position = position;
		Length = length;
		Program = program;
	}

	/// <summary>The program to evaluate; null for an empty (default-constructed) entry.</summary>
	public byte[] WhereFound => Program;

	public bool IsDefault => StartOffset == 0 && EndOffset == ulong.MaxValue;

	public bool Includes(ulong address) => IsDefault || (address >= StartOffset && address < EndOffset);

	public override string ToString() => string.Format("0x{0:x8}-0x{1:x8} <{2}-byte program>", StartOffset, EndOffset, Length);
}
