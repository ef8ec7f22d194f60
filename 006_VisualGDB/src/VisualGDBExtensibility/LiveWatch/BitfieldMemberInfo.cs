using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Where a bitfield member sits in memory, as the debug information of a structure describes
	/// it: the member is read as an integer of StorageSize bytes (at a byte offset the caller
	/// keeps), and its value is the BitSize bits starting BitOffset bits above the least
	/// significant one (little-endian targets).
	/// </summary>
	public class BitfieldMemberInfo
	{
		/// <summary>The position of the member's lowest bit in the storage unit.</summary>
		public readonly int BitOffset;
		public readonly int BitSize;
		/// <summary>The size of the storage unit read to get the member, in bytes.</summary>
		public readonly int StorageSize;

		public BitfieldMemberInfo(int bitOffset, int bitSize, int storageSize)
		{
			if (bitSize <= 0 || bitSize > 64)
				throw new ArgumentOutOfRangeException(nameof(bitSize));
			BitOffset = bitOffset;
			BitSize = bitSize;
			StorageSize = storageSize;
		}

		/// <summary>The bits of the member within the storage unit.</summary>
		public ulong Mask => (BitSize >= 64 ? ulong.MaxValue : ((1UL << BitSize) - 1)) << BitOffset;

		/// <summary>
		/// Describes a bitfield from the attributes of its DWARF member entry. Older debug
		/// information gives <paramref name="bitOffset"/>, counted from the most significant bit
		/// of a storage unit of <paramref name="byteSize"/> bytes that starts at the member's
		/// byte offset; newer one gives <paramref name="dataBitOffset"/>, counted from the start
		/// of the structure, in which case <paramref name="byteOffset"/> is moved to the storage
		/// unit that holds the member. An absent attribute is -1.
		/// </summary>
		public static BitfieldMemberInfo FromDWARFTag(int bitOffset, int dataBitOffset, int bitSize, int byteSize, ref int byteOffset)
		{
			if (bitSize <= 0)
				throw new ArgumentException("Not a bitfield member: it has no bit size");
			if (byteSize <= 0)
				byteSize = (bitSize + 7) / 8;
			int unitBits = byteSize * 8;

			if (dataBitOffset >= 0)
			{
				// The storage unit is aligned to its own size when the member fits in it;
				// otherwise it starts at the byte holding the member's first bit.
				int start = dataBitOffset / unitBits * unitBits;
				if (dataBitOffset + bitSize > start + unitBits)
					start = dataBitOffset / 8 * 8;
				byteOffset = start / 8;
				return new BitfieldMemberInfo(dataBitOffset - start, bitSize, byteSize);
			}

			if (bitOffset >= 0)
			{
				int shift = unitBits - bitOffset - bitSize;
				if (shift < 0)
					throw new ArgumentException("Bitfield member does not fit its storage unit");
				return new BitfieldMemberInfo(shift, bitSize, byteSize);
			}

			// Without either offset the member starts at the lowest bit of its unit.
			return new BitfieldMemberInfo(0, bitSize, byteSize);
		}

		/// <summary>The member's value from the storage unit's value, sign-extended when <paramref name="signed"/>.</summary>
		public long Extract(ulong storage, bool signed)
		{
			ulong value = (storage & Mask) >> BitOffset;
			if (signed && BitSize < 64 && (value & (1UL << (BitSize - 1))) != 0)
				value |= ulong.MaxValue << BitSize;
			return (long)value;
		}

		/// <summary>The storage unit's value with the member set to <paramref name="value"/>.</summary>
		public ulong Insert(ulong storage, long value)
		{
			return (storage & ~Mask) | (((ulong)value << BitOffset) & Mask);
		}

		public override string ToString() => BitSize + " bit(s) at bit " + BitOffset;
	}
}
