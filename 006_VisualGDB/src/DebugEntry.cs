using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The header of one unit in .debug_info: where it lies, its DWARF version and format, the
/// abbreviation table its entries use and the size of an address.
/// </summary>
public class DebugEntry
{
	/// <summary>
	/// Offsets in .debug_info of the unit header, of its first entry and of the byte after it.
	/// </summary>
	public ulong Offset, FirstEntryOffset, EndOffset;
	public ushort Version;
	/// <summary>
	/// 64-bit DWARF: section offsets take 8 bytes instead of 4.
	/// </summary>
	public bool Is64BitFormat;
	public ulong AbbrevOffset;
	public byte AddressSize;
	/// <summary>
	/// Size of a DW_FORM_ref_addr value: an address in DWARF 2, a section offset later.
	/// </summary>
	public int RefAddrSize;

	public int OffsetSize => Is64BitFormat ? 8 : 4;

	/// <summary>
	/// Reads a section offset: 8 bytes in the 64-bit DWARF format, 4 otherwise, byte-swapped when
	/// the file's byte order differs from the host's. what names the field in the error thrown
	/// when the data ends early.
	/// </summary>
	public static ulong ReadOffset(ObjectFile.BinaryReadHelper reader, byte[] buffer, bool longOffsets, bool swap, string what)
	{
		int size = longOffsets ? 8 : 4;
		if (reader.Read(buffer, 0, size) != size)
			throw new IOException("Cannot read DWARF " + what);
		ArrayEndianness.ReverseBytes(swap, buffer, 0, size);
		return longOffsets ? BitConverter.ToUInt64(buffer, 0) : BitConverter.ToUInt32(buffer, 0);
	}

	/// <summary>
	/// Reads every unit header from the reader's position to the end of the section. Units of
	/// DWARF 5 skeletons and type units have their extra header fields skipped; a unit that runs
	/// past the end of the section throws.
	/// </summary>
	public static DebugEntry[] GetAllCompilationUnitInfos(ObjectFile.BinaryReadHelper r, int bytesInPointer)
	{
		var result = new List<DebugEntry>();
		long sectionLength = r.GetData().Length;
		while (!r.EndOfStream)
		{
			var entry = new DebugEntry { Offset = (ulong)r.Position };
			ulong length = r.ReadAddress(4);
			if (length == 0xffffffff)
			{
				entry.Is64BitFormat = true;
				length = r.ReadAddress(8);
			}
			entry.EndOffset = (ulong)r.Position + length;
			if (entry.EndOffset > (ulong)sectionLength)
				throw new InvalidDataException(string.Format("Unit at 0x{0:x} runs past the end of .debug_info", entry.Offset));
			entry.Version = r.ReadUInt16();
			if (entry.Version >= 5)
			{
				byte unitType = r.ReadByte();
				entry.AddressSize = r.ReadByte();
				entry.AbbrevOffset = r.ReadAddress(entry.OffsetSize);
				// DW_UT_skeleton and DW_UT_split_compile carry an 8-byte unit id; DW_UT_type and
				// DW_UT_split_type an 8-byte signature and the offset of the type entry.
				if (unitType == 4 || unitType == 5)
					r.Position += 8;
				else if (unitType == 2 || unitType == 6)
					r.Position += 8 + entry.OffsetSize;
			}
			else
			{
				entry.AbbrevOffset = r.ReadAddress(entry.OffsetSize);
				entry.AddressSize = r.ReadByte();
			}
			entry.RefAddrSize = entry.Version == 2 ? bytesInPointer : entry.OffsetSize;
			entry.FirstEntryOffset = (ulong)r.Position;
			result.Add(entry);
			r.Position = (long)entry.EndOffset;
		}
		return result.ToArray();
	}

	public class AttributeList
	{
		/// <summary>
		/// The value of one attribute of an entry, as its form encodes it.
		/// </summary>
		public abstract class AttributeValues
		{
			public readonly ZalmeZa.ELFParser.DwarfConstants.dwarf_form Form;

			protected AttributeValues(ZalmeZa.ELFParser.DwarfConstants.dwarf_form form)
			{
				Form = form;
			}

			/// <summary>
			/// A value held as a number: a constant, an address, a flag, a reference or a section
			/// offset.
			/// </summary>
			public class AttributeValue : AttributeValues
			{
				private readonly ulong _value;

				public AttributeValue(ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, ulong value)
					: base(form)
				{
					_value = value;
				}

				public ulong GetValue() => _value;
			}
		}
	}

	/// <summary>
	/// A DW_AT_ranges value that is an offset into the range list section, with where its bytes
	/// lie in .debug_info so that it can be rewritten in place.
	/// </summary>
	public class RangeListAttribute : AttributeList.AttributeValues.AttributeValue
	{
		public readonly int DataOffset, Size;

		public RangeListAttribute(ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, ulong value, int dataOffset, int size)
			: base(form, value)
		{
			DataOffset = dataOffset;
			Size = size;
		}
	}
}
