using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELFSharp.ELF;
using ELFSharp.ELF.Sections;
using ELFSharp.ELF.Segments;

/// <summary>
/// The section table of an ELF file, read through the ELFSharp package; the file stays open until
/// Dispose so that section contents can be read on demand.
/// </summary>
public partial class ObjectFile : IDisposable
{
	private readonly IELF _elf;
	public readonly ElfEncoding[] Sections;

	/// <summary>
	/// Load settings of the reader. With CopyToMemory the file is read into memory and its stream
	/// closed at once, so a long-lived reader does not hold a file that is rebuilt on disk.
	/// Streamed keeps reading from the stream. LoadSymbols is for readers that take the symbols
	/// of a file that may be rewritten while they are open, so it reads the file into memory.
	/// </summary>
	public class LoadOptions
	{
		public readonly bool CopyToMemory;

		private LoadOptions(bool copyToMemory)
		{
			CopyToMemory = copyToMemory;
		}

		public static readonly LoadOptions Streamed = new LoadOptions(false);
		public static readonly LoadOptions InMemory = new LoadOptions(true);
		public static readonly LoadOptions LoadSymbols = new LoadOptions(true);
		/// <summary>For readers that only list the symbols of a file once: the stream is read as it is.</summary>
		public static readonly LoadOptions SymbolsOnly = new LoadOptions(false);
	}

	/// <summary>
	/// True when the file was read as an ELF image with a section table (an object with no
	/// sections carries nothing a reader could use).
	/// </summary>
	public bool LoadSucceeded => Sections != null && Sections.Length > 0;

	/// <summary>See LoadSucceeded.</summary>
	public bool IsValid => LoadSucceeded;

	/// <summary>True when the bytes start with the ELF magic number (0x7F 'E' 'L' 'F').</summary>
	public static bool IsObjectFileHeader(byte[] header)
	{
		return header != null && header.Length >= 4 && header[0] == 0x7F && header[1] == (byte)'E' && header[2] == (byte)'L' && header[3] == (byte)'F';
	}

	public ObjectFile(string path, LoadOptions options, NamedAddress[] relocationFilter)
		: this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), options, true, relocationFilter)
	{
	}

	/// <summary>
	/// Reads the file from a stream, which the reader then owns. With detectRelocations the
	/// section each relocation section applies to (Info) is read as well.
	/// </summary>
	public ObjectFile(Stream file, LoadOptions options, bool detectRelocations, NamedAddress[] relocationFilter)
	{
		if (options != null && options.CopyToMemory)
		{
			var copy = new MemoryStream();
			using (file)
				file.CopyTo(copy);
			copy.Position = 0;
			file = copy;
		}
		_elf = ELFReader.Load(file, true);
		Sections = _elf.Class == Class.Bit32 ? ReadSections((ELF<uint>)_elf) : ReadSections((ELF<ulong>)_elf);
		// The filter gives the addresses that the sections it names were placed at (a module loaded
		// at run time); those sections take them in place of their own.
		foreach (NamedAddress placed in relocationFilter ?? new NamedAddress[0])
			for (int i = 0; i < Sections.Length; i++)
				if (Sections[i].Name == placed.Name)
					Sections[i] = new ElfEncoding(Sections[i]._section, i, placed.Address, Sections[i].Size, Sections[i].LoadAddress);
		bool is64 = _elf.Class == Class.Bit64;
		Header = ReadHeader(file, is64);

		// ELFSharp does not expose sh_info (the section a relocation section applies to), so it
		// is read from the section header table here.
		if (detectRelocations)
		{
			ulong tableOffset = ReadUInt(file, is64 ? 0x28 : 0x20, is64 ? 8 : 4);
			int entrySize = (int)ReadUInt(file, is64 ? 0x3A : 0x2E, 2);
			for (int i = 0; i < Sections.Length; i++)
				Sections[i].Info = (uint)ReadUInt(file, (long)tableOffset + i * entrySize + (is64 ? 0x2C : 0x1C), 4);
		}
	}

	/// <summary>
	/// The ELF file header as stored at the start of the file.
	/// </summary>
	public readonly IHeaderFields Header;

	private IHeaderFields ReadHeader(Stream file, bool is64)
	{
		var ident = new byte[16];
		file.Position = 0;
		if (file.Read(ident, 0, 16) != 16)
			throw new EndOfStreamException("Truncated ELF header");
		IHeaderFields header = is64 ? (IHeaderFields)new ElfHeader64 { Ident = ident } : new ElfHeader32 { Ident = ident };
		int word = is64 ? 8 : 4;
		long pos = 16;
		Func<int, ulong> next = size => { ulong v = ReadUInt(file, pos, size); pos += size; return v; };
		header.Flags = (ushort)next(2);
		header.SectionCount = (ushort)next(2);
		header.Offset = (uint)next(4);
		header.Size = next(word);
		header.Address = next(word);
		header.Length = next(word);
		header.Checksum = (uint)next(4);
		header.Major = (ushort)next(2);
		header.Minor = (ushort)next(2);
		header.Build = (ushort)next(2);
		header.Revision = (ushort)next(2);
		header.Type = (ushort)next(2);
		header.Machine = (ushort)next(2);
		return header;
	}

	/// <summary>
	/// A decoder of records of the given layout type; records are taken in the host's (little-
	/// endian) byte order, so big-endian files are refused.
	/// </summary>
	internal static IBinaryDecoder CreateDecoder(Type recordType, bool bigEndian)
	{
		if (bigEndian)
			throw new NotSupportedException("Decoding records of big-endian files is not supported");
		return new StructMarshaler(recordType);
	}

	/// <summary>
	/// The address of each section, in the order of Sections, as the section symbols (STT_SECTION)
	/// give it; sections without one keep their own address. Null when there are no section
	/// symbols.
	/// </summary>
	public ulong[] ComputeSectionAddresses(SymbolEntry[] symbols)
	{
		ulong[] result = null;
		foreach (var symbol in symbols)
		{
			if (symbol.Kind != HttpStatusCode.Section || symbol.Visibility <= 0 || symbol.Visibility >= Sections.Length)
				continue;
			if (result == null)
				result = Sections.Select(s => s.Address).ToArray();
			result[symbol.Visibility] = symbol.Address;
		}
		return result;
	}

	private ulong ReadUInt(Stream file, long offset, int size)
	{
		var buffer = new byte[size];
		file.Position = offset;
		if (file.Read(buffer, 0, size) != size)
			throw new EndOfStreamException("Truncated ELF section header table");
		return DecodeUInt(buffer, 0, size);
	}

	private ulong DecodeUInt(byte[] data, int offset, int size)
	{
		ulong value = 0;
		for (int i = 0; i < size; i++)
			value |= (ulong)data[offset + i] << (8 * (IsBigEndian ? size - 1 - i : i));
		return value;
	}

	private static ElfEncoding[] ReadSections<T>(ELF<T> elf) where T : struct
	{
		// The load address of a section is found through the loadable segment that holds its run
		// address; zero-data sections (nothing is loaded for them) and sections outside every
		// segment have none.
		var segments = elf.Segments.Where(s => s.Type == SegmentType.Load).Select(s => new
		{
			Address = Convert.ToUInt64(s.Address),
			PhysicalAddress = Convert.ToUInt64(s.PhysicalAddress),
			Size = (ulong)Convert.ToUInt64(s.Size),
		}).ToArray();

		var result = new ElfEncoding[elf.Sections.Count];
		for (int i = 0; i < result.Length; i++)
		{
			Section<T> s = elf.Sections[i];
			ulong address = Convert.ToUInt64(s.LoadAddress), size = Convert.ToUInt64(s.Size);
			bool allocated = (s.Flags & SectionFlags.Allocatable) != 0;
			var segment = allocated && s.Type != SectionType.NoBits ? segments.FirstOrDefault(g => address >= g.Address && address + size <= g.Address + g.Size) : null;
			result[i] = new ElfEncoding(s, i, address, size, segment == null ? (ulong?)null : segment.PhysicalAddress + (address - segment.Address));
		}
		return result;
	}

	/// <summary>
	/// Picks the sections that make up the loaded image, for boards whose memory layout is not
	/// known: the named code section goes to FLASH and the named data and zero-data sections to RAM;
	/// any other section goes to RAM when it is writable and to FLASH otherwise. Sections that are
	/// not loaded or are empty are left out.
	/// </summary>
	public List<LoadedSection> LoadEmbeddedSectionsWithCleanup(string codeSectionName, string dataSectionName, string zeroDataSectionName)
	{
		var result = new List<LoadedSection>();
		foreach (var s in Sections)
		{
			if (!s.HasFileLocation)
				continue;
			LoadedSection.SectionKind kind;
			if (s.Name == codeSectionName)
				kind = LoadedSection.SectionKind.FLASH;
			else if (s.Name == dataSectionName || s.Name == zeroDataSectionName || s.IsWritable)
				kind = LoadedSection.SectionKind.RAM;
			else
				kind = LoadedSection.SectionKind.FLASH;
			result.Add(new LoadedSection(s, kind));
		}
		return result;
	}

	/// <summary>
	/// Size of an address in this file: 4 for 32-bit and 8 for 64-bit ELF files.
	/// </summary>
	public int BytesInPointer => _elf.Class == Class.Bit32 ? 4 : 8;

	public bool IsBigEndian => _elf.Endianess == ELFSharp.Endianess.BigEndian;

	public bool Is64Bit => _elf.Class == Class.Bit64;

	/// <summary>
	/// Thumb code addresses have bit 0 set; this gives the address of the instruction.
	/// </summary>
	public static ulong ClearThumbBit(ulong address) => address & ~1UL;

	/// <summary>
	/// The first section with the given name, or null.
	/// </summary>
	public ElfEncoding FindSection(string name) => Sections.FirstOrDefault(s => s.Name == name);

	/// <summary>
	/// The bytes of a section, or null when section is null.
	/// </summary>
	public byte[] LoadSection(ElfEncoding section) => section?.ReadContents();

	/// <summary>
	/// Reads the symbol table (.symtab), keeping each symbol's position in it as Index and its
	/// section number as Visibility. Symbols with no name, with a '$' name (ARM mapping symbols)
	/// or at address 0 are dropped unless options keep them; in ARM files the Thumb bit is cleared
	/// when options ask for it. Derived X_start/X_end symbols are built by
	/// DwarfReader.ReadSymbolEntries, not here.
	/// </summary>
	public List<SymbolEntry> ReadSymbols(ReadOptions options)
	{
		if (options.BuildDerivedSymbols)
			throw new NotSupportedException("Derived symbols are not built by the plain symbol table reader");
		var result = new List<SymbolEntry>();
		bool isArm = _elf.Machine == Machine.ARM;
		foreach (var table in _elf.GetSections<ISymbolTable>().Where(t => t.Type == SectionType.SymbolTable))
		{
			int index = 0;
			foreach (ISymbolEntry e in table.Entries)
			{
				var symbol = new SymbolEntry
				{
					Name = e.Name,
					Index = index++,
					Address = e is SymbolEntry<uint> a32 ? a32.Value : ((SymbolEntry<ulong>)e).Value,
					Size = e is SymbolEntry<uint> s32 ? s32.Size : ((SymbolEntry<ulong>)e).Size,
					Kind = (HttpStatusCode)(int)e.Type,
					Binding = (SeverityLevel)(int)e.Binding,
					Visibility = e is SymbolEntry<uint> p32 ? p32.PointedSectionIndex : ((SymbolEntry<ulong>)e).PointedSectionIndex,
				};
				if (symbol.Address == 0 && options.SkipZeroAddress)
					continue;
				if (string.IsNullOrEmpty(symbol.Name) && !options.IncludeEmptyNames)
					continue;
				if (!string.IsNullOrEmpty(symbol.Name) && symbol.Name[0] == '$' && !options.IncludeCompilerNames)
					continue;
				if (isArm && options.ClearArmBit)
					symbol.Address = ClearThumbBit(symbol.Address);
				result.Add(symbol);
			}
		}
		return result;
	}

	/// <summary>
	/// A reader over the named section, or null when the file has no such section and required is
	/// false.
	/// </summary>
	public BinaryReadHelper OpenSection(string name, bool required)
	{
		var section = FindSection(name);
		if (section == null && required)
			throw new InvalidDataException("Missing " + name + " section");
		return section == null ? null : new BinaryReadHelper(ReadRelocated(section), IsBigEndian);
	}

	/// <summary>
	/// The bytes of a section that is not loaded (a debug section) with the relocations of a
	/// relocatable file applied, as a linker would: a symbol stands at its value plus the address
	/// of its section (the address a relocation filter gave, or 0). Relocation types other than
	/// the plain 32- and 64-bit ones are left as they are.
	/// </summary>
	private byte[] ReadRelocated(ElfEncoding section)
	{
		byte[] data = section?.ReadContents();
		if (data == null || section.HasFileLocation || Header.Flags != 1)
			return data;
		data = (byte[])data.Clone();
		Dictionary<int, SymbolEntry> symbols = null;
		foreach (ElfEncoding table in Sections.Where(s => s.Info == section.Index && (s.Type == (uint)SectionType.Relocation || s.Type == (uint)SectionType.RelocationAddends)))
		{
			bool withAddend = table.Type == (uint)SectionType.RelocationAddends;
			int word = BytesInPointer;
			byte[] entries = table.ReadContents();
			ElfRelocation[] relocations = ReadRelocations(table);
			symbols = symbols ?? ReadSymbols(ReadOptions.Raw.WithEmptyNames()).GroupBy(x => x.Index).ToDictionary(g => g.Key, g => g.First());
			for (int i = 0; i < relocations.Length; i++)
			{
				ElfRelocation r = relocations[i];
				int size = RelocationSize((int)_elf.Machine, r.Type);
				SymbolEntry symbol;
				if (size == 0 || r.Offset + (ulong)size > (ulong)data.Length || !symbols.TryGetValue(r.SymbolIndex, out symbol))
					continue;
				ulong target = symbol.Address + (symbol.Visibility > 0 && symbol.Visibility < Sections.Length ? Sections[symbol.Visibility].Address : 0);
				ulong value = target + (withAddend ? DecodeUInt(entries, (3 * i + 2) * word, word) : DecodeUInt(data, (int)r.Offset, size));
				for (int b = 0; b < size; b++)
					data[(int)r.Offset + (IsBigEndian ? size - 1 - b : b)] = (byte)(value >> (8 * b));
			}
		}
		return data;
	}

	/// <summary>
	/// Bytes written by the absolute relocation types of common machines: i386, ARM, x86-64,
	/// AArch64 (and its 32-bit ABI) and RISC-V; 0 for any other type.
	/// </summary>
	private int RelocationSize(int machine, uint type)
	{
		switch (machine)
		{
			case 3: return type == 1 ? 4 : 0;
			case 40: return type == 2 ? 4 : 0;
			case 62: return type == 1 ? 8 : type == 10 || type == 11 ? 4 : 0;
			case 183: return Is64Bit ? (type == 257 ? 8 : type == 258 ? 4 : 0) : (type == 1 ? 4 : 0);
			case 243: return type == 1 ? 4 : type == 2 ? 8 : 0;
			default: return 0;
		}
	}

	/// <summary>
	/// Decodes a relocation section (SHT_REL or SHT_RELA); its Info names the section whose
	/// offsets the entries refer to. Other sections give an empty array.
	/// </summary>
	public ElfRelocation[] ReadRelocations(ElfEncoding relocationSection)
	{
		bool withAddend = relocationSection.Type == (uint)SectionType.RelocationAddends;
		if (!withAddend && relocationSection.Type != (uint)SectionType.Relocation)
			return new ElfRelocation[0];
		int word = BytesInPointer;
		int entrySize = word * (withAddend ? 3 : 2);
		byte[] data = relocationSection.ReadContents();
		var result = new ElfRelocation[data.Length / entrySize];
		for (int i = 0; i < result.Length; i++)
		{
			ulong info = DecodeUInt(data, i * entrySize + word, word);
			result[i] = new ElfRelocation
			{
				Offset = DecodeUInt(data, i * entrySize, word),
				// r_info holds the symbol above the type: 8/24 bits in 32-bit files, 32/32 in 64-bit.
				SymbolIndex = (int)(word == 4 ? info >> 8 : info >> 32),
				Type = (uint)(word == 4 ? info & 0xff : info & 0xffffffff),
			};
		}
		return result;
	}

	public virtual void Dispose()
	{
		_elf.Dispose();
	}

	/// <summary>
	/// One entry of the section table.
	/// </summary>
	public class ElfEncoding
	{
		internal readonly ISection _section;
		public readonly string Name;
		public readonly int Index;
		/// <summary>
		/// Run address (sh_addr) and size in memory.
		/// </summary>
		public readonly ulong Address, Size;
		/// <summary>
		/// Where the loader takes the section from, which differs from the run address for an
		/// initialized data section copied from FLASH; null for zero-data sections and for
		/// sections that no loadable segment holds.
		/// </summary>
		public readonly ulong? LoadAddress;
		/// <summary>
		/// sh_type and sh_info; for a relocation section Info is the index of the section it
		/// relocates.
		/// </summary>
		public readonly uint Type;
		public uint Info { get; internal set; }

		internal ElfEncoding(ISection section, int index, ulong address, ulong size, ulong? loadAddress)
		{
			_section = section;
			Name = section.Name;
			Index = index;
			Address = address;
			Size = size;
			LoadAddress = loadAddress;
			Type = (uint)section.Type;
		}

		protected ElfEncoding(ElfEncoding other)
			: this(other._section, other.Index, other.Address, other.Size, other.LoadAddress)
		{
			Info = other.Info;
		}

		/// <summary>
		/// True for non-empty sections that occupy memory in the running program.
		/// </summary>
		public bool HasFileLocation => (_section.Flags & SectionFlags.Allocatable) != 0 && Size > 0;

		/// <summary>
		/// Only sections that occupy memory contain addresses.
		/// </summary>
		public bool Contains(ulong address) => HasFileLocation && address >= Address && address - Address < Size;

		public bool IsWritable => (_section.Flags & SectionFlags.Writable) != 0;

		/// <summary>
		/// The bytes of the section as loaded: a zero-data section gives zeros.
		/// </summary>
		public byte[] ReadContents() => _section.Type == SectionType.NoBits ? new byte[Size] : _section.GetContents();

		public override string ToString() => $"{Name} @0x{Address:x8}";
	}

	/// <summary>
	/// A section found by name whose bytes are read on first use. They stay loaded while any
	/// Acquire scope is open; when the last one ends they are dropped, unless keepLoaded was
	/// given, and Dispose always drops them.
	/// </summary>
	public class ElfSection : IDisposable
	{
		private readonly ObjectFile _file;
		private readonly string _name;
		private readonly bool _keepLoaded;
		private byte[] _data;
		private int _users;

		public ElfSection(ObjectFile file, string name, bool keepLoaded)
		{
			_file = file;
			_name = name;
			_keepLoaded = keepLoaded;
		}

		private byte[] Load()
		{
			lock (this)
				return _data ?? (_data = _file.ReadRelocated(_file.FindSection(_name)));
		}

		public IDisposable Acquire()
		{
			lock (this)
			{
				_users++;
				Load();
			}
			return new ActionDisposable(() =>
			{
				lock (this)
				{
					if (--_users == 0 && !_keepLoaded)
						_data = null;
				}
			});
		}

		/// <summary>
		/// A reader at the start of the section; a missing section gives null, or throws when
		/// required.
		/// </summary>
		public BinaryReadHelper Read(bool required)
		{
			byte[] data = Load();
			if (data == null)
			{
				if (required)
					throw new InvalidDataException("Missing " + _name + " section");
				return null;
			}
			return new BinaryReadHelper(data, _file.IsBigEndian);
		}

		public void Dispose()
		{
			lock (this)
			{
				_data = null;
				_users = 0;
			}
		}
	}

	/// <summary>
	/// A section of the loaded image together with the memory it was assigned to.
	/// </summary>
	public class LoadedSection : ElfEncoding
	{
		public enum SectionKind
		{
			Unknown,
			FLASH,
			RAM,
		}

		public readonly SectionKind Location;
		public readonly byte[] Contents;

		public LoadedSection(ElfEncoding section, SectionKind location)
			: base(section)
		{
			Location = location;
			Contents = section.ReadContents();
		}

		public ulong Length => Size;
	}

	/// <summary>
	/// Reads the values DWARF sections are made of from one section's bytes, in the byte order of
	/// the file.
	/// </summary>
	public class BinaryReadHelper : IDisposable
	{
		private readonly byte[] _data;
		private readonly bool _bigEndian;

		public BinaryReadHelper(byte[] data, bool bigEndian)
		{
			_data = data;
			_bigEndian = bigEndian;
		}

		public long Position { get; set; }

		public bool EndOfStream => Position >= _data.Length;

		/// <summary>Moves the read position as Stream.Seek does; returns the new position.</summary>
		public long Seek(long offset, System.IO.SeekOrigin origin)
		{
			switch (origin)
			{
				case System.IO.SeekOrigin.Begin:
					Position = offset;
					break;
				case System.IO.SeekOrigin.Current:
					Position += offset;
					break;
				default:
					Position = _data.Length + offset;
					break;
			}
			return Position;
		}

		public byte[] GetData() => _data;

		/// <summary>The section's bytes are held in memory, so closing the reader releases nothing.</summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Copies up to count bytes and returns how many were left before the end.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			int n = (int)Math.Max(0, Math.Min(count, _data.Length - Position));
			Array.Copy(_data, Position, buffer, offset, n);
			Position += n;
			return n;
		}

		public byte ReadByte()
		{
			if (EndOfStream)
				throw new EndOfStreamException();
			return _data[Position++];
		}

		/// <summary>
		/// Reads a size-byte unsigned value (an address for size 4 or 8).
		/// </summary>
		public ulong ReadAddress(int size)
		{
			ulong value = 0;
			for (int i = 0; i < size; i++)
			{
				ulong b = ReadByte();
				value |= b << (8 * (_bigEndian ? size - 1 - i : i));
			}
			return value;
		}

		public ushort ReadUInt16() => (ushort)ReadAddress(2);

		/// <summary>
		/// Reads an unsigned LEB128 value; values that do not fit 32 bits throw.
		/// </summary>
		public uint ReadULEB128() => checked((uint)DecodeLEB128(ReadByte, false));

		/// <summary>
		/// Decodes a LEB128 value from the bytes next gives; a signed one is sign-extended (cast
		/// the result to long).
		/// </summary>
		internal static ulong DecodeLEB128(Func<byte> next, bool signed)
		{
			ulong value = 0;
			int shift = 0;
			byte b;
			do
			{
				b = next();
				if (shift < 64)
					value |= (ulong)(b & 0x7f) << shift;
				shift += 7;
			} while ((b & 0x80) != 0);
			if (signed && shift < 64 && (b & 0x40) != 0)
				value |= ulong.MaxValue << shift;
			return value;
		}

		static byte NextByte(Stream stream)
		{
			int b = stream.ReadByte();
			if (b < 0)
				throw new EndOfStreamException();
			return (byte)b;
		}

		/// <summary>
		/// Reads a zero-terminated UTF-8 string; a missing terminator ends it at the end of data.
		/// </summary>
		public string ReadString()
		{
			long start = Position;
			while (!EndOfStream && _data[Position] != 0)
				Position++;
			string result = System.Text.Encoding.UTF8.GetString(_data, (int)start, (int)(Position - start));
			if (!EndOfStream)
				Position++;
			return result;
		}

		/// <summary>
		/// Reads an unsigned LEB128 value from a stream.
		/// </summary>
		public static ulong ReadULEB128(Stream stream) => DecodeLEB128(() => NextByte(stream), false);

		/// <summary>
		/// Reads a signed LEB128 value from a stream, as StreamExtensions.WriteVarint writes it.
		/// </summary>
		public static long ReadSignedLeb128(Stream stream) => (long)DecodeLEB128(() => NextByte(stream), true);
	}
}
