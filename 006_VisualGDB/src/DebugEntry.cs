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

	/// <summary>
	/// Reads one attribute value of the given form from the reader's position (in a unit of this
	/// header: the size of addresses and offsets come from it). Strings give a StringValue, numbers
	/// an AttributeValue; blocks and expressions are passed over and give null, as does every form
	/// when skip is set (the value is read past and dropped).
	/// </summary>
	public AttributeList.AttributeValues ReadAttributeValue(ObjectFile.BinaryReadHelper r, AttributeReadContext context, ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, byte[] buffer, bool skip)
	{
		AttributeList.AttributeValues value = ReadAttributeValue(r, context, form, buffer);
		return skip ? null : value;
	}

	AttributeList.AttributeValues ReadAttributeValue(ObjectFile.BinaryReadHelper r, AttributeReadContext context, ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, byte[] buffer)
	{
		int size;
		switch (form)
		{
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_string:
				return new AttributeList.AttributeValues.StringValue(form, r.ReadString());
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strp:
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_line_strp:
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strp_sup:
				return new AttributeList.AttributeValues.StringValue(form, r.ReadAddress(OffsetSize));
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strx:
				return new AttributeList.AttributeValues.StringValue(form, context.StringOffsetsBase, r.ReadULEB128());
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strx1:
				return new AttributeList.AttributeValues.StringValue(form, context.StringOffsetsBase, r.ReadAddress(1));
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strx2:
				return new AttributeList.AttributeValues.StringValue(form, context.StringOffsetsBase, r.ReadAddress(2));
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strx3:
				return new AttributeList.AttributeValues.StringValue(form, context.StringOffsetsBase, r.ReadAddress(3));
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_strx4:
				return new AttributeList.AttributeValues.StringValue(form, context.StringOffsetsBase, r.ReadAddress(4));
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_data1:
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_flag:
				size = 1;
				break;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_data2:
				size = 2;
				break;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_data4:
				size = 4;
				break;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_data8:
				size = 8;
				break;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_addr:
				size = AddressSize;
				break;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_sec_offset:
				size = OffsetSize;
				break;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_udata:
				return new AttributeList.AttributeValues.AttributeValue(form, r.ReadULEB128());
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_data16:
				// An MD5 checksum of a file (DW_LNCT_MD5): read and passed over.
				r.Position += 16;
				return null;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_block:
				r.Position = r.ReadULEB128() + r.Position;
				return null;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_block1:
				r.Position = r.ReadByte() + r.Position;
				return null;
			case ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_block2:
				r.Position = (long)r.ReadAddress(2) + r.Position;
				return null;
			default:
				throw new InvalidDataException(string.Format("Unsupported DWARF form 0x{0:x} in a line table", (int)form));
		}
		if (r.Read(buffer, 0, size) != size)
			throw new IOException("Cannot read a DWARF attribute value");
		ulong number = 0;
		for (int i = size - 1; i >= 0; i--)
			number = (number << 8) | buffer[i];
		return new AttributeList.AttributeValues.AttributeValue(form, number);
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

			/// <summary>
			/// A string value: held in the entry itself (DW_FORM_string), at an offset into
			/// .debug_str or .debug_line_str (DW_FORM_strp, DW_FORM_line_strp), or by its index in
			/// the unit's string offsets (DW_FORM_strx*).
			/// </summary>
			public class StringValue : AttributeValues
			{
				readonly string _Text;
				readonly ulong _Offset;
				readonly ulong _OffsetsBase;
				readonly bool _Indexed;

				public StringValue(ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, string text)
					: base(form)
				{
					_Text = text;
				}

				public StringValue(ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, ulong offset)
					: base(form)
				{
					_Offset = offset;
				}

				public StringValue(ZalmeZa.ELFParser.DwarfConstants.dwarf_form form, ulong offsetsBase, ulong index)
					: base(form)
				{
					_OffsetsBase = offsetsBase;
					_Offset = index;
					_Indexed = true;
				}

				/// <summary>The text, read from the file's string section when it is not held inline.</summary>
				public string GetString(DwarfReader dwarf)
				{
					if (_Text != null)
						return _Text;
					if (_Indexed)
						throw new InvalidDataException("String index forms need the .debug_str_offsets section, which is not read here");
					var section = Form == ZalmeZa.ELFParser.DwarfConstants.dwarf_form.DW_FORM_line_strp ? dwarf.LineStringSection : dwarf.StringSection;
					var strings = section.Read(true);
					strings.Position = (long)_Offset;
					return strings.ReadString();
				}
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
