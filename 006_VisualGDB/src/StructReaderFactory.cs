/*
 * Supplies field-by-field decoders for two fixed-layout record types, reading each field at a
 * fixed byte offset in the machine's byte order instead of going through the marshaler. GetReader
 * returns null for any other type, so callers need another decoder for those.
 */
using System;

internal static class StructReaderFactory
{
	public static IBinaryDecoder GetReader(Type type)
	{
		if (type == typeof(SectionHeader32))
		{
			return new StructReaderFactory.LargeRecordReader();
		}
		if (type == typeof(Symbol32))
		{
			return new StructReaderFactory.SmallRecordReader();
		}
		return null;
	}

	private class LargeRecordReader : IBinaryDecoder
	{
		public object Decode(byte[] data, int offset)
		{
			// Ten consecutive 4-byte fields at offsets 0 through 36 give the 40-byte record
			// reported by Size; e.g. at offset 80 the entry-size field comes from bytes 116 to
			// 119.
			return new SectionHeader32
			{
				SectionName = BitConverter.ToUInt32(data, offset),
				SectionType = BitConverter.ToUInt32(data, offset + 4),
				SectionFlags = BitConverter.ToUInt32(data, offset + 8),
				SectionAddress = BitConverter.ToUInt32(data, offset + 12),
				SectionOffset = BitConverter.ToUInt32(data, offset + 16),
				SectionSize = BitConverter.ToUInt32(data, offset + 20),
				SectionLink = BitConverter.ToUInt32(data, offset + 24),
				SectionInfo = BitConverter.ToUInt32(data, offset + 28),
				SectionAlignment = BitConverter.ToUInt32(data, offset + 32),
				SectionEntrySize = BitConverter.ToUInt32(data, offset + 36)
			};
		}

		public int Size => 40;
	}

	private class SmallRecordReader : IBinaryDecoder
	{
		public object Decode(byte[] data, int offset)
		{
			// Three 4-byte fields, two single bytes at offsets 12 and 13, then a 2-byte index at
			// 14 fill the 16 bytes reported by Size.
			return new Symbol32
			{
				SymbolName = BitConverter.ToUInt32(data, offset),
				SymbolValue = BitConverter.ToUInt32(data, offset + 4),
				SymbolSize = BitConverter.ToUInt32(data, offset + 8),
				SymbolInfo = data[offset + 12],
				SymbolOther = data[offset + 13],
				SectionIndex = BitConverter.ToUInt16(data, offset + 14)
			};
		}

		public int Size => 16;
	}
}
