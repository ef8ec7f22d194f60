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
	/// <summary>
	/// The types of all units; a global ScopedIndex is a position in this list.
	/// </summary>
	public readonly DataType[] Types;

	private DebugInfo(CompilationUnit[] units, DataType[] types = null)
	{
		CompilationUnits = units;
		Types = types ?? new DataType[0];
		foreach (CompilationUnit unit in units)
			unit.Owner = this;
		foreach (DataType type in Types)
			type.Owner = this;
	}

	/// <summary>
	/// Null for a local or invalid index and for one outside the list.
	/// </summary>
	public DataType FindType(ScopedIndex index)
	{
		int i = index.ToIndex();
		return i >= 0 && i < Types.Length ? Types[i] : null;
	}

	public string GetTypeName(ScopedIndex index) => FindType(index)?.Name;

	/// <summary>
	/// Position of the first type of that name; a definition is preferred over a declaration. -1
	/// when no type has the name.
	/// </summary>
	public int IndexOfType(string name)
	{
		int found = -1;
		for (int i = 0; i < Types.Length; i++)
		{
			if (Types[i].Name != name)
				continue;
			if (!Types[i].IsDeclaration)
				return i;
			if (found < 0)
				found = i;
		}
		return found;
	}

	/// <summary>
	/// Types by name; where a name repeats, a definition wins over a declaration, else the first.
	/// </summary>
	public Dictionary<string, DataType> GetTypesByName()
	{
		var result = new Dictionary<string, DataType>();
		foreach (DataType type in Types)
		{
			if (string.IsNullOrEmpty(type.Name))
				continue;
			DataType existing;
			if (!result.TryGetValue(type.Name, out existing) || (existing.IsDeclaration && !type.IsDeclaration))
				result[type.Name] = type;
		}
		return result;
	}

	/// <summary>
	/// Writes the units (headers and entries) and the types; Load reads them back in this order.
	/// </summary>
	public void Save(BinaryWriter writer)
	{
		writer.Write(CompilationUnits.Length);
		foreach (CompilationUnit unit in CompilationUnits)
		{
			DebugEntry e = unit.Entry;
			writer.Write(unit.Index);
			writer.Write(e.Offset);
			writer.Write(e.FirstEntryOffset);
			writer.Write(e.EndOffset);
			writer.Write(e.Version);
			writer.Write(e.Is64BitFormat);
			writer.Write(e.AbbrevOffset);
			writer.Write(e.AddressSize);
			writer.Write(e.RefAddrSize);
			writer.Write(unit.Header.Version);
			writer.Write(unit.Header.AddressSize);
			writer.Write(unit.Header.TargetAddress);
			writer.Write(unit.Header.DataOffset);
			writer.Write(unit.Entries.Length);
			foreach (CompilationUnit.DebugEntry entry in unit.Entries)
				entry.Write(writer);
		}
		writer.Write(Types.Length);
		foreach (DataType type in Types)
			type.Write(writer);
	}

	public static DebugInfo Load(BinaryReader reader)
	{
		var units = new CompilationUnit[reader.ReadInt32()];
		for (int i = 0; i < units.Length; i++)
		{
			int index = reader.ReadInt32();
			var e = new DebugEntry
			{
				Offset = reader.ReadUInt64(),
				FirstEntryOffset = reader.ReadUInt64(),
				EndOffset = reader.ReadUInt64(),
				Version = reader.ReadUInt16(),
				Is64BitFormat = reader.ReadBoolean(),
				AbbrevOffset = reader.ReadUInt64(),
				AddressSize = reader.ReadByte(),
				RefAddrSize = reader.ReadInt32(),
			};
			var header = new CompilationUnit.RangeListHeader
			{
				Version = reader.ReadUInt16(),
				AddressSize = reader.ReadByte(),
				TargetAddress = reader.ReadUInt64(),
				DataOffset = reader.ReadUInt64(),
			};
			units[i] = new CompilationUnit(index, e, header) { Entries = new CompilationUnit.DebugEntry[reader.ReadInt32()] };
			for (int j = 0; j < units[i].Entries.Length; j++)
				units[i].Entries[j] = CompilationUnit.DebugEntry.Read(reader);
		}
		var types = new DataType[reader.ReadInt32()];
		for (int i = 0; i < types.Length; i++)
			types[i] = DataType.Read(reader);
		return new DebugInfo(units, types);
	}

	/// <summary>
	/// Reads the units of a file while its debug sections are held loaded. Every unit gets its
	/// unit entry read; with CacheFlags.DebugInfo the entries below it are walked as well: its
	/// functions, variables and named types become the unit's Entries, and the code ranges they
	/// give go to the reporter's notifier for that unit.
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
			var entries = new List<CompilationUnit.DebugEntry>();
			// Tags of the entries that hold the one being read, to tell locals of a function.
			var parents = new Stack<uint>();
			info.Position = (long)entry.FirstEntryOffset;
			while (info.Position < (long)entry.EndOffset)
			{
				uint code = info.ReadULEB128();
				if (code == 0)
				{
					// A zero code ends the children of the entry one level up.
					if (--depth <= 0)
						break;
					parents.Pop();
					continue;
				}
				ArrangedDIEs.Abbreviation abbreviation = abbreviations.Find(code);
				if (abbreviation == null)
					throw new InvalidDataException(string.Format("Unknown abbreviation {0} at 0x{1:x} in .debug_info", code, info.Position));

				ulong? low = null, high = null;
				bool highIsLength = false;
				var die = new CompilationUnit.DebugEntry { TypeIndex = ScopedIndex.Invalid, DefinedType = ScopedIndex.Invalid, IsLocal = parents.Contains(SubprogramTag) || parents.Contains(LexicalBlockTag) };
				foreach (var spec in abbreviation.Attributes)
				{
					long start = info.Position;
					var value = ReadAttribute(info, entry, spec.Form, spec);
					if (depth > 0)
						ReadEntryAttribute(info, entry, spec, start, value, ref die);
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

				if (depth > 0 && (abbreviation.Tag == SubprogramTag || abbreviation.Tag == VariableTag || (Array.IndexOf(NamedTypeTags, abbreviation.Tag) >= 0 && die.Name != null)))
				{
					if (low.HasValue)
					{
						die.HasAddress = true;
						die.Address = low.Value;
						die.Size = high.HasValue ? (uint)(highIsLength ? high.Value : high.Value - low.Value) : 0;
					}
					die.IsType = abbreviation.Tag != SubprogramTag && abbreviation.Tag != VariableTag;
					entries.Add(die);
				}

				if (abbreviation.HasChildren)
				{
					depth++;
					parents.Push(abbreviation.Tag);
				}
				else if (depth == 0)
					break;
			}

			var unit = new CompilationUnit(index, entry, header) { Entries = entries.ToArray() };
			notifier?.ProcessRanges(unit, unitRanges);
			return unit;
		}

		private const uint SubprogramTag = 0x2e, VariableTag = 0x34, LexicalBlockTag = 0x0b;
		// Class, enumeration, structure, typedef, union and base types.
		private static readonly uint[] NamedTypeTags = { 0x02, 0x04, 0x13, 0x16, 0x17, 0x24 };

		/// <summary>
		/// Takes what a variable, function or type entry tells from one of its attributes; start is
		/// where the attribute's bytes begin.
		/// </summary>
		private void ReadEntryAttribute(ObjectFile.BinaryReadHelper info, DebugEntry entry, ArrangedDIEs.AttributeSpec spec, long start, DebugEntry.AttributeList.AttributeValues.AttributeValue value, ref CompilationUnit.DebugEntry die)
		{
			ulong number = value?.GetValue() ?? 0;
			switch (spec.Attribute)
			{
				case dwarf_attribute.DW_AT_name:
					die.Name = ReadName(info, spec.Form, start, number);
					break;
				case dwarf_attribute.DW_AT_linkage_name:
				case dwarf_attribute.DW_AT_MIPS_linkage_name:
					die.LinkageName = ReadName(info, spec.Form, start, number);
					break;
				case dwarf_attribute.DW_AT_decl_line:
					die.DeclLine = (int)number;
					break;
				case dwarf_attribute.DW_AT_external:
					die.IsExternal = number != 0;
					break;
				case dwarf_attribute.DW_AT_declaration:
					die.IsDeclaration = number != 0;
					break;
				case dwarf_attribute.DW_AT_artificial:
					die.IsArtificial = number != 0;
					break;
				case dwarf_attribute.DW_AT_inline:
					// Any entry with DW_AT_inline is the abstract root of an inlined function.
					die.IsAbstract = true;
					break;
				case dwarf_attribute.DW_AT_ranges:
					die.HasRanges = value != null;
					die.RangesOffset = number;
					break;
				case dwarf_attribute.DW_AT_location:
					// A static variable: an expression that is DW_OP_addr and its address alone.
					if (spec.Form != dwarf_form.DW_FORM_exprloc && spec.Form != dwarf_form.DW_FORM_block1)
						break;
					long end = info.Position;
					info.Position = start;
					ulong length = spec.Form == dwarf_form.DW_FORM_block1 ? info.ReadByte() : info.ReadULEB128();
					if (length == (ulong)entry.AddressSize + 1 && info.ReadByte() == 0x03)
					{
						die.HasAddress = true;
						die.Address = info.ReadAddress(entry.AddressSize);
					}
					info.Position = end;
					break;
			}
		}

		/// <summary>
		/// A string held in the entry itself or in .debug_str/.debug_line_str; null for other forms.
		/// </summary>
		private string ReadName(ObjectFile.BinaryReadHelper info, dwarf_form form, long start, ulong offset)
		{
			ObjectFile.BinaryReadHelper strings = form == dwarf_form.DW_FORM_string ? info : form == dwarf_form.DW_FORM_strp ? _reader.StringSection.Read(false) : form == dwarf_form.DW_FORM_line_strp ? _reader.LineStringSection.Read(false) : null;
			if (strings == null)
				return null;
			long saved = info.Position;
			strings.Position = form == dwarf_form.DW_FORM_string ? start : (long)offset;
			string result = strings.ReadString();
			info.Position = saved;
			return result;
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
					r.Position = r.ReadByte() + r.Position; // the length is read before the position it moves
					return null;
				case dwarf_form.DW_FORM_block2:
					r.Position = r.ReadUInt16() + r.Position;
					return null;
				case dwarf_form.DW_FORM_block4:
					r.Position = (long)r.ReadAddress(4) + r.Position;
					return null;
				case dwarf_form.DW_FORM_block:
				case dwarf_form.DW_FORM_exprloc:
					r.Position = (long)ReadUnsignedLEB128(r) + r.Position;
					return null;
				default:
					throw new InvalidDataException(string.Format("Unsupported DWARF form 0x{0:x} at 0x{1:x}", (int)form, dataOffset));
			}

			ulong value = r.ReadAddress(size);
			if (spec.Attribute == dwarf_attribute.DW_AT_ranges && (form == dwarf_form.DW_FORM_sec_offset || form == dwarf_form.DW_FORM_data4 || form == dwarf_form.DW_FORM_data8))
				return new DebugEntry.RangeListAttribute(form, value, dataOffset, size);
			return new DebugEntry.AttributeList.AttributeValues.AttributeValue(form, value);
		}

		private static ulong ReadUnsignedLEB128(ObjectFile.BinaryReadHelper r) => ObjectFile.BinaryReadHelper.DecodeLEB128(r.ReadByte, false);

		public void Dispose()
		{
			_sections.Dispose();
		}
	}
}
