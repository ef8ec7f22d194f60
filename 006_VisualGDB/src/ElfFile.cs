/*
 * Reads the whole file into memory and parses the header, program header table and section header
 * table with Fields, in the byte order and word size that the header gives. Program headers are
 * read before sections so each allocated section can be matched to the load segment holding it.
 * Section names are filled in only after every section is read, because the name table is itself a
 * section. Section data is read lazily from the in-memory copy. Save copies that image, places
 * changed data, rebuilds load segments only when some allocated section has none, then rewrites
 * the header tables into the copy before writing it out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// An ELF file (32 or 64-bit, either byte order) opened for editing: the contents of its sections
/// can be changed and sections renamed, load addresses can be given to sections, and the program
/// header table can be rebuilt from the allocated sections. Save writes the changes back; section
/// contents that no longer fit in place are moved to the end of the file. Symbols and relocations
/// are read through ObjectFile.
/// </summary>
public class ElfFile
{
	/// <summary>
	/// Standard ELF values: the section type whose contents take no file space, the section flag
	/// bits, and the loadable and program-header-table segment types.
	/// </summary>
	const uint SHT_NOBITS = 8;
	const ulong SHF_WRITE = 1, SHF_ALLOC = 2, SHF_EXECINSTR = 4;
	const uint PT_LOAD = 1, PT_PHDR = 6;

	readonly string _Path;
	/// <summary>
	/// The bytes as first read. Save copies them and never writes here, so ReadBytes and Reader
	/// always see the file as it was loaded, not unsaved edits.
	/// </summary>
	readonly byte[] _Image;
	ObjectFile _Reader;

	public readonly ElfHeader Header;
	public readonly ElfSection[] Sections;
	public readonly ProgramHeaderTable ProgramHeaders;

	/// <summary>The file's header (the name older callers use).</summary>
	public ElfHeader ElfMetadata => Header;

	public ElfFile(string path, ObjectFile.LoadOptions options)
	{
		_Path = path;
		_Image = File.ReadAllBytes(path);
		Header = new ElfHeader(_Image);

		var headers = new List<ProgramHeader>();
		// Entry i starts at the table offset plus i times the entry size; for example, with a
		// 64-bit table at 64 and 56-byte entries, entry 2 is at 176.
		for (int i = 0; i < Header.ProgramHeaderCount; i++)
			headers.Add(ProgramHeader.Read(Header, _Image, (long)Header.ProgramHeaderOffset + i * Header.ProgramHeaderEntrySize));
		ProgramHeaders = new ProgramHeaderTable(headers);

		var sections = new List<ElfSection>();
		for (int i = 0; i < Header.SectionHeaderCount; i++)
			sections.Add(new ElfSection(this, i, SectionHeader.Read(Header, _Image, (long)Header.SectionHeaderOffset + i * Header.SectionHeaderEntrySize)));
		Sections = sections.ToArray();

		// When the index is past the section count, which includes a file with no sections, every
		// section gets an empty name.
		var names = Header.SectionNameTableIndex < Sections.Length ? Sections[Header.SectionNameTableIndex] : null;
		foreach (var section in Sections)
		{
			section.Name = names == null ? "" : ReadString(names.Data, (int)section.Header.NameOffset);
			// The segment is the first PT_LOAD whose file range (or memory range, for NOBITS)
			// holds the whole section; when none does, it stays null, and that makes Save rebuild
			// the program header table.
			if (section.Header.IsAlloc)
				section.AssignedSegment = headers.FirstOrDefault(h => h.Type == PT_LOAD && h.Contains(section.Header));
		}
	}

	/// <summary>
	/// Gives the section a new name: the name is added to the section name table.
	/// </summary>
	public void RenameSection(ElfSection section, string newName)
	{
		// Appends the name and a terminating zero (the new array's last byte is never set) to the
		// end of the name table; the old name's bytes stay where they were. For example, a 20-byte
		// table and ".foo" give a 25-byte table and NameOffset 20. The longer table no longer fits
		// in place, so Save moves it to the end of the file.
		var names = Sections[Header.SectionNameTableIndex];
		byte[] old = names.Data;
		byte[] encoded = System.Text.Encoding.UTF8.GetBytes(newName ?? "");
		byte[] data = new byte[old.Length + encoded.Length + 1];
		Buffer.BlockCopy(old, 0, data, 0, old.Length);
		Buffer.BlockCopy(encoded, 0, data, old.Length, encoded.Length);
		names.Data = data;
		section.Header.NameOffset = (uint)old.Length;
		section.Name = newName;
	}

	/// <summary>The symbols of the file's symbol table.</summary>
	public IEnumerable<SymbolEntry> GetSymbols() => ReadSymbols(ReadOptions.Default);

	public List<SymbolEntry> ReadSymbols(ReadOptions options) => Reader.ReadSymbols(options);

	/// <summary>The relocations of the relocation section with the given index (type 4, RELA, or 9, REL).</summary>
	public ElfRelocation[] ReadRelocations(int sectionIndex, uint sectionType)
	{
		// Looks the section up by index among the sections that ObjectFile read, and throws when
		// there is none.
		var section = Reader.Sections.FirstOrDefault(s => s.Index == sectionIndex) ?? throw new Exception("No section with index " + sectionIndex);
		return Reader.ReadRelocations(section);
	}

	/// <summary>
	/// Made on first use, over a read-only stream on the loaded bytes, so renames and data changes
	/// are not seen by it.
	/// </summary>
	ObjectFile Reader => _Reader ?? (_Reader = new ObjectFile(new MemoryStream(_Image, false), ObjectFile.LoadOptions.Streamed, true, null));

	/// <summary>
	/// Writes the file to <paramref name="path"/> (over the file it was read from when null).
	/// </summary>
	public void Save(string path)
	{
		// A list, so moved section data and a new program header table can be appended.
		var image = new List<byte>(_Image);

		foreach (var section in Sections)
		{
			// Sections whose data was never read or set keep their bytes as copied; NOBITS
			// sections have no bytes in the file.
			if (!section.DataLoaded || section.Header.Type == SHT_NOBITS)
				continue;
			byte[] data = section.Data;
			// Data that fits overwrites the old contents, and the rest of the old range is zeroed.
			// For example, 0xF0 new bytes in a 0x100-byte section leave 0x10 zero bytes, and the
			// size becomes 0xF0.
			if ((ulong)data.Length <= section.Header.OnDiskSize)
			{
				Write(image, (long)section.Header.SectionOffsetInFile, data);
				for (ulong i = (ulong)data.Length; i < section.Header.OnDiskSize; i++)
					image[(int)(section.Header.SectionOffsetInFile + i)] = 0;
			}
			else
			{
				// Longer data is appended at the end, aligned to the section's alignment (0 counts
				// as 1); the old range is left as it was.
				Align(image, Math.Max(1, (long)section.Header.Alignment));
				section.Header.SectionOffsetInFile = (ulong)image.Count;
				image.AddRange(data);
			}
			section.Header.OnDiskSize = (ulong)data.Length;
		}

		var programHeaders = ProgramHeaders.Headers;
		// Rebuilding happens only when an allocated, non-empty section has no segment, because
		// none held it when the file was read or a caller cleared it.
		if (Sections.Any(s => s.Header.IsAlloc && s.Header.OnDiskSize > 0 && s.AssignedSegment == null))
		{
			// The new table is written past the loaded data, so a PHDR entry (which must lie in a
			// loaded segment) is dropped along with the old load segments.
			programHeaders = ProgramHeaders.Headers.Where(h => h.Type != PT_LOAD && h.Type != PT_PHDR).ToList();
			// One PT_LOAD per allocated, non-empty section, in address order; segments of other
			// types are kept as they were.
			foreach (var section in Sections.Where(s => s.Header.IsAlloc && s.Header.OnDiskSize > 0).OrderBy(s => s.Header.VirtualAddress))
			{
				// Flags are always readable (4), plus writable (2) and executable (1) as the
				// section flags say; a writable data section gets 6. A NOBITS section gets file
				// size 0 and its size in memory. The physical address is the one given to the
				// section, else its virtual address.
				var segment = new ProgramHeader
				{
					Type = PT_LOAD,
					FileOffset = section.Header.SectionOffsetInFile,
					VirtualAddress = section.Header.VirtualAddress,
					PhysicalAddress = section.ElfPhysicalAddress ?? section.Header.VirtualAddress,
					FileSize = section.Header.HasInitData ? section.Header.OnDiskSize : 0,
					MemorySize = section.Header.OnDiskSize,
					Flags = 4u | ((section.Header.Flags & SHF_WRITE) != 0 ? 2u : 0u) | ((section.Header.Flags & SHF_EXECINSTR) != 0 ? 1u : 0u),
					Alignment = Math.Max(1, section.Header.Alignment),
				};
				programHeaders.Add(segment);
				section.AssignedSegment = segment;
			}

			// The table goes at the 8-aligned end of the file, as zero bytes filled in below; 56
			// and 32 are the ELF entry sizes for 64-bit and 32-bit files.
			Align(image, 8);
			Header.ProgramHeaderOffset = (ulong)image.Count;
			Header.ProgramHeaderCount = programHeaders.Count;
			Header.ProgramHeaderEntrySize = Header.Is64Bit ? 56 : 32;
			image.AddRange(new byte[programHeaders.Count * Header.ProgramHeaderEntrySize]);
			// Storing the new table and each section's segment means a later Save does not rebuild
			// again unless another section lacks a segment.
			ProgramHeaders.Headers = programHeaders;
		}

		// Headers are written only after all data is placed, since the code above changes their
		// offsets and sizes. The section header table is written at its original offset, which
		// lies inside the copied image.
		var buffer = image.ToArray();
		for (int i = 0; i < programHeaders.Count; i++)
			programHeaders[i].Write(Header, buffer, (long)Header.ProgramHeaderOffset + i * Header.ProgramHeaderEntrySize);
		for (int i = 0; i < Sections.Length; i++)
			Sections[i].Header.Write(Header, buffer, (long)Header.SectionHeaderOffset + i * Header.SectionHeaderEntrySize);
		Header.Write(buffer);

		File.WriteAllBytes(path ?? _Path, buffer);
	}

	/// <summary>
	/// Overwrites bytes already in the list; the caller checks that the data fits in the old range,
	/// so nothing is appended.
	/// </summary>
	static void Write(List<byte> image, long offset, byte[] data)
	{
		for (int i = 0; i < data.Length; i++)
			image[(int)offset + i] = data[i];
	}

	/// <summary>
	/// Pads with zeros until the length is a multiple; for example, 1001 bytes with alignment 8 get
	/// 7 zeros, to 1008.
	/// </summary>
	static void Align(List<byte> image, long alignment)
	{
		while (image.Count % alignment != 0)
			image.Add(0);
	}

	/// <summary>
	/// Reads a zero-terminated UTF-8 string. An offset outside the table gives an empty string, and
	/// a string with no terminator runs to the end of the table.
	/// </summary>
	static string ReadString(byte[] table, int offset)
	{
		if (offset < 0 || offset >= table.Length)
			return "";
		int end = offset;
		while (end < table.Length && table[end] != 0)
			end++;
		return System.Text.Encoding.UTF8.GetString(table, offset, end - offset);
	}

	/// <summary>
	/// Throws when the range runs past the end of the loaded file.
	/// </summary>
	internal byte[] ReadBytes(ulong offset, ulong size)
	{
		if (offset + size > (ulong)_Image.Length)
			throw new Exception(string.Format("Section data at 0x{0:x} is outside of {1}", offset, _Path));
		var result = new byte[size];
		Buffer.BlockCopy(_Image, (int)offset, result, 0, (int)size);
		return result;
	}

	/// <summary>Reads and writes the fields of the file in its byte order.</summary>
	internal static class Fields
	{
		/// <summary>
		/// Builds the value from the most significant byte down. For little-endian bytes 34 12 and
		/// size 2, i=0 reads index 1 (0x12) and i=1 reads index 0, giving 0x1234.
		/// </summary>
		public static ulong Read(byte[] data, long offset, int size, bool bigEndian)
		{
			ulong value = 0;
			for (int i = 0; i < size; i++)
			{
				int index = bigEndian ? i : size - 1 - i;
				value = (value << 8) | data[offset + index];
			}
			return value;
		}

		/// <summary>
		/// Byte i of the value, least significant first, goes to index i (little-endian) or
		/// size-1-i (big-endian); 0x1234 big-endian writes 0x12 then 0x34.
		/// </summary>
		public static void Write(byte[] data, long offset, int size, bool bigEndian, ulong value)
		{
			for (int i = 0; i < size; i++)
			{
				int index = bigEndian ? size - 1 - i : i;
				data[offset + index] = (byte)(value >> (8 * i));
			}
		}
	}

	/// <summary>The ELF file header.</summary>
	public class ElfHeader
	{
		public readonly bool Is64Bit;
		public readonly bool IsBigEndian;
		public readonly ushort Machine;
		public readonly ulong EntryPoint;
		public ulong ProgramHeaderOffset;
		public int ProgramHeaderEntrySize;
		public int ProgramHeaderCount;
		public readonly ulong SectionHeaderOffset;
		public readonly int SectionHeaderEntrySize;
		public readonly int SectionHeaderCount;
		public readonly int SectionNameTableIndex;

		internal ElfHeader(byte[] image)
		{
			// 52 bytes is the size of a 32-bit ELF header. Byte 4 is 2 for 64-bit files and byte 5
			// is 2 for big-endian ones.
			if (image.Length < 52 || image[0] != 0x7F || image[1] != (byte)'E' || image[2] != (byte)'L' || image[3] != (byte)'F')
				throw new Exception("Not an ELF file");
			Is64Bit = image[4] == 2;
			IsBigEndian = image[5] == 2;
			Machine = (ushort)R(image, 18, 2);
			// a is the address width. The entry point is at 24, then the program and section table
			// offsets, then a 4-byte flags field, so p is 40 (32-bit) or 52 (64-bit), and the
			// entry sizes, counts and name table index follow in 2-byte fields.
			int a = Is64Bit ? 8 : 4;
			EntryPoint = R(image, 24, a);
			ProgramHeaderOffset = R(image, 24 + a, a);
			SectionHeaderOffset = R(image, 24 + 2 * a, a);
			int p = 24 + 3 * a + 4;
			ProgramHeaderEntrySize = (int)R(image, p + 2, 2);
			ProgramHeaderCount = (int)R(image, p + 4, 2);
			SectionHeaderEntrySize = (int)R(image, p + 6, 2);
			SectionHeaderCount = (int)R(image, p + 8, 2);
			SectionNameTableIndex = (int)R(image, p + 10, 2);
		}

		ulong R(byte[] image, long offset, int size) => Fields.Read(image, offset, size, IsBigEndian);

		/// <summary>
		/// Writes only the program header table offset, entry size and count, the fields Save
		/// changes; the rest stay as in the copied image.
		/// </summary>
		internal void Write(byte[] image)
		{
			int a = Is64Bit ? 8 : 4;
			Fields.Write(image, 24 + a, a, IsBigEndian, ProgramHeaderOffset);
			int p = 24 + 3 * a + 4;
			Fields.Write(image, p + 2, 2, IsBigEndian, (ulong)ProgramHeaderEntrySize);
			Fields.Write(image, p + 4, 2, IsBigEndian, (ulong)ProgramHeaderCount);
		}
	}

	/// <summary>A section header.</summary>
	public class SectionHeader
	{
		public uint NameOffset;
		public uint Type;
		public ulong Flags;
		public ulong VirtualAddress;
		public ulong SectionOffsetInFile;
		/// <summary>The section's size (for NOBITS sections the size in memory; they take no room in the file).</summary>
		public ulong OnDiskSize;
		public uint Link;
		public uint Info;
		public ulong Alignment;
		public ulong EntrySize;

		/// <summary>The section occupies memory at run time (SHF_ALLOC).</summary>
		public bool IsAlloc => (Flags & SHF_ALLOC) != 0;

		/// <summary>The section's contents are stored in the file (not NOBITS).</summary>
		public bool HasInitData => Type != SHT_NOBITS;

		/// <summary>
		/// 64-bit headers widen the flags, address, offset, size, alignment and entry size fields
		/// to 8 bytes; name, type, link and info stay 4 bytes.
		/// </summary>
		internal static SectionHeader Read(ElfHeader h, byte[] image, long offset)
		{
			bool be = h.IsBigEndian;
			var s = new SectionHeader();
			s.NameOffset = (uint)Fields.Read(image, offset, 4, be);
			s.Type = (uint)Fields.Read(image, offset + 4, 4, be);
			if (h.Is64Bit)
			{
				s.Flags = Fields.Read(image, offset + 8, 8, be);
				s.VirtualAddress = Fields.Read(image, offset + 16, 8, be);
				s.SectionOffsetInFile = Fields.Read(image, offset + 24, 8, be);
				s.OnDiskSize = Fields.Read(image, offset + 32, 8, be);
				s.Link = (uint)Fields.Read(image, offset + 40, 4, be);
				s.Info = (uint)Fields.Read(image, offset + 44, 4, be);
				s.Alignment = Fields.Read(image, offset + 48, 8, be);
				s.EntrySize = Fields.Read(image, offset + 56, 8, be);
			}
			else
			{
				s.Flags = Fields.Read(image, offset + 8, 4, be);
				s.VirtualAddress = Fields.Read(image, offset + 12, 4, be);
				s.SectionOffsetInFile = Fields.Read(image, offset + 16, 4, be);
				s.OnDiskSize = Fields.Read(image, offset + 20, 4, be);
				s.Link = (uint)Fields.Read(image, offset + 24, 4, be);
				s.Info = (uint)Fields.Read(image, offset + 28, 4, be);
				s.Alignment = Fields.Read(image, offset + 32, 4, be);
				s.EntrySize = Fields.Read(image, offset + 36, 4, be);
			}
			return s;
		}

		internal void Write(ElfHeader h, byte[] image, long offset)
		{
			bool be = h.IsBigEndian;
			Fields.Write(image, offset, 4, be, NameOffset);
			Fields.Write(image, offset + 4, 4, be, Type);
			if (h.Is64Bit)
			{
				Fields.Write(image, offset + 8, 8, be, Flags);
				Fields.Write(image, offset + 16, 8, be, VirtualAddress);
				Fields.Write(image, offset + 24, 8, be, SectionOffsetInFile);
				Fields.Write(image, offset + 32, 8, be, OnDiskSize);
				Fields.Write(image, offset + 40, 4, be, Link);
				Fields.Write(image, offset + 44, 4, be, Info);
				Fields.Write(image, offset + 48, 8, be, Alignment);
				Fields.Write(image, offset + 56, 8, be, EntrySize);
			}
			else
			{
				Fields.Write(image, offset + 8, 4, be, Flags);
				Fields.Write(image, offset + 12, 4, be, VirtualAddress);
				Fields.Write(image, offset + 16, 4, be, SectionOffsetInFile);
				Fields.Write(image, offset + 20, 4, be, OnDiskSize);
				Fields.Write(image, offset + 24, 4, be, Link);
				Fields.Write(image, offset + 28, 4, be, Info);
				Fields.Write(image, offset + 32, 4, be, Alignment);
				Fields.Write(image, offset + 36, 4, be, EntrySize);
			}
		}
	}

	/// <summary>A program header (segment).</summary>
	public class ProgramHeader
	{
		public uint Type;
		public uint Flags;
		public ulong FileOffset;
		public ulong VirtualAddress;
		public ulong PhysicalAddress;
		public ulong FileSize;
		public ulong MemorySize;
		public ulong Alignment;

		/// <summary>Whether the section's contents lie in this segment's part of the file (or, for NOBITS, its address in the segment's memory).</summary>
		internal bool Contains(SectionHeader s)
		{
			if (s.HasInitData)
				return s.SectionOffsetInFile >= FileOffset && s.SectionOffsetInFile + s.OnDiskSize <= FileOffset + FileSize;
			return s.VirtualAddress >= VirtualAddress && s.VirtualAddress + s.OnDiskSize <= VirtualAddress + MemorySize;
		}

		/// <summary>
		/// The field order differs between layouts: in 64-bit entries the flags follow the type,
		/// and in 32-bit ones they follow the memory size.
		/// </summary>
		internal static ProgramHeader Read(ElfHeader h, byte[] image, long offset)
		{
			bool be = h.IsBigEndian;
			var p = new ProgramHeader();
			p.Type = (uint)Fields.Read(image, offset, 4, be);
			if (h.Is64Bit)
			{
				p.Flags = (uint)Fields.Read(image, offset + 4, 4, be);
				p.FileOffset = Fields.Read(image, offset + 8, 8, be);
				p.VirtualAddress = Fields.Read(image, offset + 16, 8, be);
				p.PhysicalAddress = Fields.Read(image, offset + 24, 8, be);
				p.FileSize = Fields.Read(image, offset + 32, 8, be);
				p.MemorySize = Fields.Read(image, offset + 40, 8, be);
				p.Alignment = Fields.Read(image, offset + 48, 8, be);
			}
			else
			{
				p.FileOffset = Fields.Read(image, offset + 4, 4, be);
				p.VirtualAddress = Fields.Read(image, offset + 8, 4, be);
				p.PhysicalAddress = Fields.Read(image, offset + 12, 4, be);
				p.FileSize = Fields.Read(image, offset + 16, 4, be);
				p.MemorySize = Fields.Read(image, offset + 20, 4, be);
				p.Flags = (uint)Fields.Read(image, offset + 24, 4, be);
				p.Alignment = Fields.Read(image, offset + 28, 4, be);
			}
			return p;
		}

		internal void Write(ElfHeader h, byte[] image, long offset)
		{
			bool be = h.IsBigEndian;
			Fields.Write(image, offset, 4, be, Type);
			if (h.Is64Bit)
			{
				Fields.Write(image, offset + 4, 4, be, Flags);
				Fields.Write(image, offset + 8, 8, be, FileOffset);
				Fields.Write(image, offset + 16, 8, be, VirtualAddress);
				Fields.Write(image, offset + 24, 8, be, PhysicalAddress);
				Fields.Write(image, offset + 32, 8, be, FileSize);
				Fields.Write(image, offset + 40, 8, be, MemorySize);
				Fields.Write(image, offset + 48, 8, be, Alignment);
			}
			else
			{
				Fields.Write(image, offset + 4, 4, be, FileOffset);
				Fields.Write(image, offset + 8, 4, be, VirtualAddress);
				Fields.Write(image, offset + 12, 4, be, PhysicalAddress);
				Fields.Write(image, offset + 16, 4, be, FileSize);
				Fields.Write(image, offset + 20, 4, be, MemorySize);
				Fields.Write(image, offset + 24, 4, be, Flags);
				Fields.Write(image, offset + 28, 4, be, Alignment);
			}
		}
	}

	/// <summary>The program header table.</summary>
	public class ProgramHeaderTable
	{
		public List<ProgramHeader> Headers;

		internal ProgramHeaderTable(List<ProgramHeader> headers)
		{
			Headers = headers;
		}
	}

	/// <summary>
	/// One section: its header, its contents (read when first asked for; changes are written by
	/// Save), the load address it is given (null to load it where it runs) and the segment that
	/// loads it (null when the program header table is to be rebuilt).
	/// </summary>
	public class ElfSection
	{
		readonly ElfFile _File;
		byte[] _Data;

		public readonly int Index;
		public readonly SectionHeader Header;
		public string Name { get; internal set; }
		public ulong? ElfPhysicalAddress;
		public ProgramHeader AssignedSegment;

		internal ElfSection(ElfFile file, int index, SectionHeader header)
		{
			_File = file;
			Index = index;
			Header = header;
		}

		/// <summary>
		/// Save writes back the data only of sections for which this is true, that is, whose Data
		/// was read or set.
		/// </summary>
		internal bool DataLoaded => _Data != null;

		public byte[] Data
		{
			get
			{
				if (_Data == null)
					_Data = Header.HasInitData ? _File.ReadBytes(Header.SectionOffsetInFile, Header.OnDiskSize) : new byte[0];
				return _Data;
			}
			set
			{
				// Setting null stores an empty array, so Save then gives the section size 0.
				_Data = value ?? new byte[0];
			}
		}

		public override string ToString() => $"{Name} @0x{Header.VirtualAddress:x8}";
	}
}
