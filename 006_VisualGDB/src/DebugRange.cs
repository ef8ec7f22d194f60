using System;

/// <summary>
/// One entry of a DWARF .debug_ranges list: a pair of addresses. A pair of zeros ends a list, and
/// a start of all ones selects End as the base address for the entries after it. Entries hold two
/// 4-byte addresses in 32-bit files and two 8-byte addresses in 64-bit ones.
/// </summary>
public struct DebugRange
{
	public ulong Start;
	public ulong End;

	public static readonly DebugRange ZeroRange = new DebugRange(0, 0);

	public DebugRange(ulong start, ulong end)
	{
		Start = start;
		End = end;
	}

	/// <summary>
	/// Reads entry number index of data; a 32-bit base address selection start is widened to all
	/// ones so that BaseAddressSelect does not depend on the entry size.
	/// </summary>
	public DebugRange(byte[] data, int index, int entrySize)
	{
		int offset = index * entrySize;
		if (entrySize == 16)
		{
			Start = BitConverter.ToUInt64(data, offset);
			End = BitConverter.ToUInt64(data, offset + 8);
		}
		else
		{
			uint start = BitConverter.ToUInt32(data, offset);
			Start = start == uint.MaxValue ? ulong.MaxValue : start;
			End = BitConverter.ToUInt32(data, offset + 4);
		}
	}

	public static int GetEntrySize(bool is64Bit) => is64Bit ? 16 : 8;

	public ulong Length => End - Start;

	public bool IsTerminatedEntry => Start == 0 && End == 0;

	public bool BaseAddressSelect => Start == ulong.MaxValue;

	/// <summary>
	/// Writes the entry at offset and moves offset past it; 32-bit entries keep the low 32 bits.
	/// </summary>
	public void Serialize(byte[] data, ref int offset, bool is64Bit)
	{
		if (is64Bit)
		{
			BitConverter.GetBytes(Start).CopyTo(data, offset);
			BitConverter.GetBytes(End).CopyTo(data, offset + 8);
		}
		else
		{
			BitConverter.GetBytes((uint)Start).CopyTo(data, offset);
			BitConverter.GetBytes((uint)End).CopyTo(data, offset + 4);
		}
		offset += GetEntrySize(is64Bit);
	}
}
