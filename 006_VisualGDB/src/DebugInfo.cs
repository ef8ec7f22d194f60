using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.ELFParser.DwarfConstants;

/// <summary>
/// The compilation units read from the DWARF debug information of one file.
/// </summary>
public class DebugInfo
{
	public readonly CompilationUnit[] CompilationUnits;

	private DebugInfo(CompilationUnit[] units)
	{
		CompilationUnits = units;
	}

	/// <summary>
	/// Reads the units of a file while its debug sections are held loaded. Every unit gets its
	/// unit entry read; with CacheFlags.DebugInfo the entries below it are walked as well, and the
	/// code ranges they give go to the reporter's notifier for that unit.
	/// </summary>
	public class Builder : IDisposable
	{
		private readonly DwarfReader _reader;
		private readonly CacheFlags _flags;
		private readonly IDwarfReporter _reporter;
		private readonly IDisposable _sections;

		public Builder(DwarfReader reader, CacheFlags flags, IDwarfReporter reporter)
		{
			_reader = reader;
			_flags = flags;
			_reporter = reporter;
			_sections = reader.GetSectionsDisposer();
		}

		/// <summary>
		/// A file without .debug_info gives no units. A unit that fails to parse is passed to the
		/// reporter, and the reading goes on only when the reporter asks for it.
		/// </summary>
		public DebugInfo Build()
		{
			var units = new List<CompilationUnit>();
			ObjectFile.BinaryReadHelper info = _reader.InfoSection.Read(false);
			if (info == null)
				return new DebugInfo(units.ToArray());
			DebugEntry[] entries = _reader.ReadInfoEntries();
			for (int i = 0; i < entries.Length; i++)
			{
				bool abort = false;
				IProjectNotifier notifier = _reporter?.OnUnitProgress(entries[i], i, entries.Length, ref abort);
				using (notifier)
				{
					if (abort)
						break;
					try
					{
						units.Add(ReadUnit(info, entries[i], units.Count, notifier));
					}
					catch (Exception ex)
					{
						if (_reporter == null || !_reporter.OnParseError(entries[i], ex))
							throw;
					}
				}
			}
			return new DebugInfo(units.ToArray());
		}

		private CompilationUnit ReadUnit(ObjectFile.BinaryReadHelper info, DebugEntry entry, int index, IProjectNotifier notifier)
		{
			ArrangedDIEs abbreviations = _reader.GetUnitAt(entry.AbbrevOffset);
			var header = new CompilationUnit.RangeListHeader { Version = entry.Version, AddressSize = entry.AddressSize };
			DebugEntry.AttributeList.AttributeValues.AttributeValue unitRanges = null;
			bool walkChildren = (_flags & CacheFlags.DebugInfo) != 0;
			int depth = 0;
			info.Position = (long)entry.FirstEntryOffset;
			while (info.Position < (long)entry.EndOffset)
			{
				uint code = info.ReadULEB128();
				if (code == 0)
				{
					// A zero code ends the children of the entry one level up.
					if (--depth <= 0)
						break;
					continue;
				}
				ArrangedDIEs.Abbreviation abbreviation = abbreviations.Find(code);
				if (abbreviation == null)
					throw new InvalidDataException(string.Format("Unknown abbreviation {0} at 0x{1:x} in .debug_info", code, info.Position));

				ulong? low = null, high = null;
				bool highIsLength = false;
				foreach (var spec in abbreviation.Attributes)
				{
					var value = ReadAttribute(info, entry, spec.Form, spec);
					if (value == null)
						continue;
					if (spec.Attribute == dwarf_attribute.DW_AT_low_pc && value.Form == dwarf_form.DW_FORM_addr)
						low = value.GetValue();
					else if (spec.Attribute == dwarf_attribute.DW_AT_high_pc && value.Form != dwarf_form.DW_FORM_addrx && (value.Form < dwarf_form.DW_FORM_addrx1 || value.Form > dwarf_form.DW_FORM_addrx4))
					{
						// Since DWARF 4 a constant high_pc is the length of the code, not its end.
						high = value.GetValue();
						highIsLength = value.Form != dwarf_form.DW_FORM_addr;
					}
					else if (depth == 0 && spec.Attribute == dwarf_attribute.DW_AT_ranges)
						unitRanges = value;
					else if (depth == 0 && spec.Attribute == dwarf_attribute.DW_AT_addr_base)
						header.DataOffset = value.GetValue();
				}

				if (depth == 0)
				{
					header.TargetAddress = low ?? 0;
					if (!walkChildren)
						break;
				}
				else if (notifier != null && low.HasValue && high.HasValue)
					notifier.AddRangeEntry(low.Value, highIsLength ? low.Value + high.Value : high.Value);

				if (abbreviation.HasChildren)
					depth++;
				else if (depth == 0)
					break;
			}

			var unit = new CompilationUnit(index, entry, header);
			notifier?.ProcessRanges(unit, unitRanges);
			return unit;
		}

		/// <summary>
		/// Reads one attribute value. Forms that hold no number (strings, blocks, expressions)
		/// have their bytes skipped and give null.
		/// </summary>
		private static DebugEntry.AttributeList.AttributeValues.AttributeValue ReadAttribute(ObjectFile.BinaryReadHelper r, DebugEntry entry, dwarf_form form, ArrangedDIEs.AttributeSpec spec)
		{
			int dataOffset = (int)r.Position;
			int size;
			switch (form)
			{
				case dwarf_form.DW_FORM_addr:
					size = entry.AddressSize;
					break;
				case dwarf_form.DW_FORM_data1:
				case dwarf_form.DW_FORM_ref1:
				case dwarf_form.DW_FORM_flag:
				case dwarf_form.DW_FORM_strx1:
				case dwarf_form.DW_FORM_addrx1:
					size = 1;
					break;
				case dwarf_form.DW_FORM_data2:
				case dwarf_form.DW_FORM_ref2:
				case dwarf_form.DW_FORM_strx2:
				case dwarf_form.DW_FORM_addrx2:
					size = 2;
					break;
				case dwarf_form.DW_FORM_strx3:
				case dwarf_form.DW_FORM_addrx3:
					size = 3;
					break;
				case dwarf_form.DW_FORM_data4:
				case dwarf_form.DW_FORM_ref4:
				case dwarf_form.DW_FORM_ref_sup4:
				case dwarf_form.DW_FORM_strx4:
				case dwarf_form.DW_FORM_addrx4:
					size = 4;
					break;
				case dwarf_form.DW_FORM_data8:
				case dwarf_form.DW_FORM_ref8:
				case dwarf_form.DW_FORM_ref_sig8:
				case dwarf_form.DW_FORM_ref_sup8:
					size = 8;
					break;
				case dwarf_form.DW_FORM_strp:
				case dwarf_form.DW_FORM_line_strp:
				case dwarf_form.DW_FORM_strp_sup:
				case dwarf_form.DW_FORM_sec_offset:
					size = entry.OffsetSize;
					break;
				case dwarf_form.DW_FORM_ref_addr:
					size = entry.RefAddrSize;
					break;
				case dwarf_form.DW_FORM_flag_present:
					return new DebugEntry.AttributeList.AttributeValues.AttributeValue(form, 1);
				case dwarf_form.DW_FORM_implicit_const:
					return new DebugEntry.AttributeList.AttributeValues.AttributeValue(form, (ulong)spec.ImplicitConst);
				case dwarf_form.DW_FORM_sdata:
					return new DebugEntry.AttributeList.AttributeValues.AttributeValue(form, (ulong)ArrangedDIEs.ReadSignedLEB128(r));
				case dwarf_form.DW_FORM_udata:
				case dwarf_form.DW_FORM_ref_udata:
				case dwarf_form.DW_FORM_strx:
				case dwarf_form.DW_FORM_addrx:
				case dwarf_form.DW_FORM_loclistx:
				case dwarf_form.DW_FORM_rnglistx:
					return new DebugEntry.AttributeList.AttributeValues.AttributeValue(form, ReadUnsignedLEB128(r));
				case dwarf_form.DW_FORM_indirect:
					return ReadAttribute(r, entry, (dwarf_form)checked((byte)r.ReadULEB128()), spec);
				case dwarf_form.DW_FORM_string:
					r.ReadString();
					return null;
				case dwarf_form.DW_FORM_data16:
					r.Position += 16;
					return null;
				case dwarf_form.DW_FORM_block1:
					r.Position += r.ReadByte();
					return null;
				case dwarf_form.DW_FORM_block2:
					r.Position += r.ReadUInt16();
					return null;
				case dwarf_form.DW_FORM_block4:
					r.Position += (long)r.ReadAddress(4);
					return null;
				case dwarf_form.DW_FORM_block:
				case dwarf_form.DW_FORM_exprloc:
					r.Position += (long)ReadUnsignedLEB128(r);
					return null;
				default:
					throw new InvalidDataException(string.Format("Unsupported DWARF form 0x{0:x} at 0x{1:x}", (int)form, dataOffset));
			}

			ulong value = r.ReadAddress(size);
			if (spec.Attribute == dwarf_attribute.DW_AT_ranges && (form == dwarf_form.DW_FORM_sec_offset || form == dwarf_form.DW_FORM_data4 || form == dwarf_form.DW_FORM_data8))
				return new DebugEntry.RangeListAttribute(form, value, dataOffset, size);
			return new DebugEntry.AttributeList.AttributeValues.AttributeValue(form, value);
		}

		private static ulong ReadUnsignedLEB128(ObjectFile.BinaryReadHelper r)
		{
			ulong value = 0;
			int shift = 0;
			byte b;
			do
			{
				b = r.ReadByte();
				if (shift < 64)
					value |= (ulong)(b & 0x7f) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			return value;
		}

		public void Dispose()
		{
			_sections.Dispose();
		}
	}
}
