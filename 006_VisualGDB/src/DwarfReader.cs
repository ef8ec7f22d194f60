/*
 * Reads symbols and DWARF debug data from an object file opened through the base ObjectFile class.
 * A static routine decodes a fixed-stride symbol table against a string table and filters it by
 * ReadOptions. It can also add symbols built from _start/_end/_size markers. The constructor opens
 * the .debug_* sections by name, unit lookups are cached by offset, and the sections are released
 * on Dispose. BuildCombinedSymbols combines symbols, section addresses, parsed debug info, an
 * optional sorted FDE index and a range-list provider into a SymbolCache2. SymbolIndex then turns
 * that cache into address and name lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

public class DwarfReader : ObjectFile
{
	/// <summary>
	/// Created by name in the constructor; AllSections holds the same instances so they can be
	/// acquired and disposed together.
	/// </summary>
	public readonly ObjectFile.ElfSection InfoSection, AbbrevSection, StringSection, LineSection, LineStringSection;
	private readonly ObjectFile.ElfSection[] AllSections;
	public const string InfoSectionName = ".debug_info";
	public const string RangesSectionName = ".debug_ranges";
	public const string RnglistsSectionName = ".debug_rnglists";
	public const string FrameSectionName = ".debug_frame";
	public const string LocSectionName = ".debug_loc";
	public const string LoclistsSectionName = ".debug_loclists";

	/// <summary>
	/// Decodes infoSection as consecutive fixed-size records and resolves each name as a
	/// zero-terminated ASCII string at the record's Offset inside abbrevSection. Either array being
	/// null yields an empty list.
	/// </summary>
	public static List<SymbolEntry> ReadSymbolEntries(byte[] infoSection, byte[] abbrevSection, IHeaderFields header, ReadOptions options)
	{
		List<SymbolEntry> variables = new List<SymbolEntry>();
		if (infoSection == null || abbrevSection == null)
			return variables;

		// ARM handling, which lets ClearArmBit apply, is enabled only when the header's
		// SectionCount is exactly 40.
		bool isArm = header.SectionCount == 40;
		// Header.IsValid picks the 64-bit or 32-bit record layout, and the decoder's Size becomes
		// the stride.
		IBinaryDecoder structInfo = ObjectFile.CreateDecoder(header.IsValid ? typeof(Symbol64) : typeof(Symbol32), header.IsReadOnly);
		int headerLength = structInfo.Size;

		// Trailing bytes that do not fill a whole record are ignored; e.g. 100 bytes with a
		// 24-byte stride gives 4 records.
		int count = infoSection.Length / headerLength;
		variables.Capacity = count;
		for (int i = 0; i < count; i++)
		{
			var entry = (IRegisterValues)structInfo.Decode(infoSection, i * headerLength);
			// Filtering happens before the name lookup, so zero-address records are dropped early
			// when SkipZeroAddress is set.
			if (entry.Mask == 0 && options.SkipZeroAddress)
				continue;
			string soleName = null;
			// An Offset of 0 or one past the table end leaves the name null, which the empty-name
			// filter below then treats like "".
			if (entry.Offset != 0 && entry.Offset < abbrevSection.Length)
			{
				int end = 0;
				end = (int)entry.Offset;
				// Scans to the terminating zero byte; if none is found, the name runs to the end
				// of the table.
				for (; end < abbrevSection.Length; end++)
				{
					if (abbrevSection[end] == 0)
						break;
				}
				soleName = Encoding.ASCII.GetString(abbrevSection, (int)entry.Offset, end - (int)entry.Offset);
			}

			if (string.IsNullOrEmpty(soleName) && !options.IncludeEmptyNames)
				continue;
			if (!string.IsNullOrEmpty(soleName) && !options.IncludeCompilerNames && soleName[0] == '$')
				continue;
			if (isArm && options.ClearArmBit)
				entry.Mask = ClearThumbBit(entry.Mask);
			// Index keeps the record's position in the table, counting skipped records, so it
			// stays valid for lookups by table position. Width is split into nibbles: 0x12 gives
			// Kind 2 and Binding 1.
			variables.Add(new SymbolEntry()
			{
				Address = entry.Mask,
				Name = soleName,
				Size = entry.Value,
				Kind = (HttpStatusCode)(entry.Width & 15),
				Binding = (SeverityLevel)(entry.Width >> 4 & 15),
				Index = i,
				Visibility = entry.Id,
			});
		}

		// Zero-size symbols named X_start, X_end or X_size are gathered per prefix X. For example,
		// heap_start=0x2000 and heap_end=0x2400 add a DataObject "heap" at 0x2000 with size 0x400.
		if (options.BuildDerivedSymbols)
		{
			Dictionary<string, SymbolRange> dic = new Dictionary<string, SymbolRange>();

			HashSet<ulong> nameless = new HashSet<ulong>();
			foreach (SymbolEntry v in variables)
			{
				if (v.Name == null)
					continue;

				// Addresses of symbols that already have a size are remembered, so a derived
				// symbol is not added on top of a real one at the same start.
				if (v.Size != 0)
					nameless.Add(v.Address);
				else if (v.Name.EndsWith("_start"))
					dic.GetOrInsertNew(v.Name.Substring(0, v.Name.Length - 6)).Start = v.Address;
				else if (v.Name.EndsWith("_end"))
					dic.GetOrInsertNew(v.Name.Substring(0, v.Name.Length - 4)).End = v.Address;
				else if (v.Name.EndsWith("_size"))
					dic.GetOrInsertNew(v.Name.Substring(0, v.Name.Length - 5)).Size = v.Address;
			}

			foreach (var kv in dic)
			{
				// A start is required, plus either an end or a size; if both are present, the end
				// wins.
				if (kv.Value.Start != null && (kv.Value.End != null || kv.Value.Size != null))
				{
					if (nameless.Contains(kv.Value.Start.Value))
						continue;

					ulong size;
					if (kv.Value.End != null)
						size = kv.Value.End.Value - kv.Value.Start.Value;
					else
						size = kv.Value.Size.Value;

					variables.Add(new SymbolEntry() { Name = kv.Key, Address = kv.Value.Start.Value, Size = size, Kind = HttpStatusCode.DataObject });
				}
			}
		}
		return variables;
	}

	/// <summary>
	/// Keyed by unit offset; entries are never evicted, so repeated GetUnitAt calls for one offset
	/// parse the abbreviations only once.
	/// </summary>
	private Dictionary<ulong, ArrangedDIEs> m_ArrangedDIECache = new Dictionary<ulong, ArrangedDIEs>();

	public DwarfReader(Stream stream, ObjectFile.LoadOptions options = null,
		bool detectRelocations = true, NamedAddress[] relocationFilter = null)
		: base(stream, options, detectRelocations, relocationFilter)
	{
		InfoSection = new ObjectFile.ElfSection(this, InfoSectionName, false);
		AbbrevSection = new ObjectFile.ElfSection(this, ".debug_abbrev", false);
		StringSection = new ObjectFile.ElfSection(this, ".debug_str", true);
		LineSection = new ObjectFile.ElfSection(this, ".debug_line", false);
		LineStringSection = new ObjectFile.ElfSection(this, ".debug_line_str", false);
		AllSections = new[] { InfoSection, AbbrevSection, StringSection, LineSection, LineStringSection };
	}

	/// <summary>
	/// The file is opened read-only but with FileShare.ReadWrite, so other processes may keep
	/// writing it while it is read.
	/// </summary>
	public DwarfReader(string path, ObjectFile.LoadOptions options = null, NamedAddress[] relocationFilter = null)
		: this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), options,
			relocationFilter: relocationFilter)
	{
	}

	/// <summary>
	/// Returns null when the ranges section cannot be loaded. Otherwise the array holds one entry
	/// per whole entrySize block; the section and entrySize are returned for callers that decode
	/// further.
	/// </summary>
	public DebugRange[] ReadRanges(out ObjectFile.ElfEncoding section, out int entrySize)
	{
		entrySize = DebugRange.GetEntrySize(Header.IsValid);
		section = FindSection(RangesSectionName);
		var rangeSection = LoadSection(section);
		if (rangeSection == null)
			return null;
		DebugRange[] ranges = new DebugRange[rangeSection.Length / entrySize];
		for (int i = 0; i < ranges.Length; i++)
			ranges[i] = new DebugRange(rangeSection, i, entrySize);
		return ranges;
	}

	public ArrangedDIEs GetUnitAt(ulong offset)
	{
		ArrangedDIEs varNames;

		if (m_ArrangedDIECache.TryGetValue(offset, out varNames))
			return varNames;

		varNames = ArrangedDIEs.EnumeratePossiblyRecursiveDIEs(AbbrevSection.Read(true), offset);

		m_ArrangedDIECache[offset] = varNames;
		return varNames;
	}

	public DebugEntry[] ReadInfoEntries()
	{
		ObjectFile.BinaryReadHelper r = InfoSection.Read(true);
		// Rewinds the reader so the compilation-unit walk always starts at offset 0, whatever
		// position the reader was left at.
		r.Position = 0;
		return DebugEntry.GetAllCompilationUnitInfos(r, BytesInPointer);
	}

	public SymbolIndex CreateSymbolIndex()
	{
		return new SymbolIndex(this);
	}

	public override void Dispose()
	{
		// The sections are released before the base object file is disposed.
		ActionDisposable.DisposeAll(AllSections);
		base.Dispose();
	}

	public IDisposable GetSectionsDisposer()
	{
		// Acquires every section now; disposing the returned object releases all of those
		// acquisitions together.
		return new CompositeDisposable(AllSections.ArraySelect<ObjectFile.ElfSection, IDisposable>(s => s.Acquire()));
	}

	public DebugInfo ReadDebugData(CacheFlags flags, IDwarfReporter reporter = null)
	{
		// The builder is disposed as soon as Build returns, so only the built DebugInfo outlives
		// this call.
		using (DebugInfo.Builder builder = new DebugInfo.Builder(this, flags, reporter))
		{
			return builder.Build();
		}
	}

	public SymbolCache2 BuildCombinedSymbols(Options2 cacheOptions, CacheFlags flags, ReadOptions readOptions, DiagnosticSink sink = null, IDwarfReporter reporter = null)
	{
		// Order matters: section addresses are derived from the symbol list, then assigned to the
		// per-section records by matching index.
		SymbolEntry[] symbols = ReadSymbols(readOptions).ToArray();
		ulong[] addresses = ComputeSectionAddresses(symbols);
		SymbolRecord[] records = Sections.ArraySelect<ObjectFile.ElfEncoding, SymbolRecord>(s => new SymbolRecord(s));
		if (addresses != null)
		{
			for (int i = 0; i < records.Length; i++)
				records[i].Address = addresses[i];
		}

		AddressRange[] frameIndex = null;
		DebugInfo debugInfo = ReadDebugData(flags, reporter);
		// The FDE index is built only when requested, when a sink is available to report failures,
		// and when at least one compilation unit exists to provide the address size.
		if ((flags & CacheFlags.FrameIndex) != 0 && sink != null && !debugInfo.CompilationUnits.IsNullOrEmpty())
		{
			if (reporter != null)
				reporter.Report("Computing FDE index...");
			frameIndex = ComputeFrameIndex(sink, debugInfo.CompilationUnits[0].Header.AddressSize);
		}

		if (reporter != null)
			reporter.Report("Matching ELF/DWARF symbols...");

		// The range-list provider gives the cache access to .debug_ranges or .debug_rnglists,
		// chosen per unit.
		SymbolCache2 cache = new SymbolCache2(debugInfo, symbols, cacheOptions, Header.SectionCount, records, null, frameIndex, null, new RangeListProvider(this), false);
		if (reporter != null)
			reporter.Report(string.Format("Built {0} combined symbols", cache.Entries.Length));
		return cache;
	}

	/// <summary>
	/// Returns FDE address ranges sorted by start, or null when there is no frame section or
	/// reading fails.
	/// </summary>
	private AddressRange[] ComputeFrameIndex(DiagnosticSink sink, int addressSize)
	{
		try
		{
			ObjectFile.BinaryReadHelper section = OpenSection(FrameSectionName, false);
			if (section == null)
				return null;

			CallFrameReader frameReader = new CallFrameReader(sink, section, addressSize, BytesInPointer);
			List<AddressRange> ranges = new List<AddressRange>();
			while (!frameReader.EndOfData)
			{
				try
				{
					// A null entry or a decode exception ends the loop early; the ranges collected
					// so far are still sorted and returned.
					CallFrameReader.FrameEntry entry = frameReader.ReadNext(false);
					if (entry == null)
						break;

					CallFrameReader.FrameDescriptionEntry fde = entry as CallFrameReader.FrameDescriptionEntry;
					// Only FDEs are indexed; CIEs and FDEs with InitialLocation 0 are skipped.
					if (fde != null && fde.InitialLocation != 0)
						ranges.Add(new AddressRange(fde.InitialLocation, fde.RangeLength));
				}
				catch
				{
					break;
				}
			}

			ranges.Sort((x, y) => x.Start.CompareTo(y.Start));
			return ranges.ToArray();
		}
		catch (Exception ex)
		{
			// Setup and sorting failures are reported to the sink instead of being thrown, and the
			// caller gets no index.
			sink.ReportException(ex, "Failed to compute FDE index");
			return null;
		}
	}

	public IHashMixer CreateAddressReader()
	{
		return new AddressReader(this);
	}

	private class SymbolRange
	{
		/// <summary>
		/// Nullable so that a missing marker can be told apart from a marker whose address is 0.
		/// </summary>
		public ulong? Start;
		public ulong? End;
		public ulong? Size;
	}

	public class SymbolIndex
	{
		private readonly Dictionary<ulong, SourceLocation2> byAddress = new Dictionary<ulong, SourceLocation2>();
		private readonly Dictionary<string, SourceLocation2> byName = new Dictionary<string, SourceLocation2>();

		public SymbolIndex(DwarfReader reader)
		{
			// Built from combined symbols using Default read options; when keys repeat, later
			// entries overwrite earlier ones.
			foreach (SymbolCache2.CacheEntry entry in reader.BuildCombinedSymbols(Options2.Flag3, CacheFlags.Basic, ReadOptions.Default, null, null).Entries)
			{
				ulong address = entry.Address;
				// Addresses 0 and ulong.MaxValue are not indexed, so such symbols can be found
				// only by name.
				if (address != 0 && address != ulong.MaxValue)
					byAddress[address] = entry.SourceInfo;

				string name = entry.Symbol.Entry.Name;
				if (name != null)
					byName[name] = entry.SourceInfo;
			}
		}

		public bool TryFind(SymbolEntry symbol, out SourceLocation2 location, bool clearThumbBit = false)
		{
			ulong address = symbol.Address;
			if (clearThumbBit)
				address = ClearThumbBit(address);

			// An address hit whose location is not valid still falls back to the name lookup.
			if (byAddress.TryGetValue(address, out location) && location.IsValid)
				return true;
			if (symbol.Name != null && byName.TryGetValue(symbol.Name, out location) && location.IsValid)
				return true;
			return false;
		}
	}

	private class RangeListProvider : IRecordEnumerator
	{
		private DwarfReader reader;
		private IPagedRecordReader rangesReader;
		private IPagedRecordReader rnglistsReader;

		public RangeListProvider(DwarfReader reader)
		{
			this.reader = reader;
			ObjectFile.BinaryReadHelper section = reader.OpenSection(RangesSectionName, false);
			if (section != null)
				rangesReader = new DebugRangesReader(section);

			section = reader.OpenSection(RnglistsSectionName, false);
			if (section != null)
				rnglistsReader = new RangeListReader(section, this.reader.CreateAddressReader());
		}

		public IEnumerable<DebugRange> Enumerate(CompilationUnit unit, ulong offset)
		{
			// Units of version 5 or later use .debug_rnglists, older ones use .debug_ranges; for
			// example, a version 4 unit reads .debug_ranges.
			IPagedRecordReader rangeReader = unit.Header.Version >= 5 ? rnglistsReader : rangesReader;
			if (rangeReader != null)
				return rangeReader.Enumerate(unit.Header, (long)offset);
			// Returns an empty sequence when the matching section is absent.
			return new DebugRange[0];
		}
	}

	private class AddressReader : IHashMixer
	{
		public AddressReader(DwarfReader reader)
		{
		}

		public ulong Combine(ulong index, byte addressSize)
		{
			throw new NotImplementedException("Reading .debug_addr sections is not implemented");
		}
	}
}
