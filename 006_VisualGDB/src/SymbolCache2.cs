/*
 * Joins a symbol table with parsed debug information into one array of cache entries, each pairing
 * an optional raw symbol with a debug-entry location, and answers lookups by name, address and
 * type over it. The constructor either adopts saved entries or builds them in BuildEntries. That
 * method first chains raw symbols that share an address, then merges each debug entry into a node
 * found by name or address, and can also build sorted address ranges for reverse lookup. Save
 * writes a fixed-order binary layout framed by a random ID at both ends. Load reads it back in the
 * same order, rejects mismatching header fields, and shifts addresses through AddressFixer when
 * overrides or base addresses apply. Name, type and symbol indexes are built lazily on first query
 * and kept for the object's life.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The arrays are set once in the constructor, and the lazy dictionaries below are filled from them
/// on first use and never rebuilt here, so changing array contents afterwards leaves those indexes
/// stale.
/// </summary>
public class SymbolCache2
{
    private readonly Options2 _options;
    /// <summary>
    /// Symbol records given to the constructor. After Load these are cloned records whose Address
    /// holds an override or the record's Base when relocation ran.
    /// </summary>
    public readonly SymbolRecord[] Symbols;
    public readonly DebugInfo DebugInfo;
    /// <summary>
    /// Input symbols with a null or empty Name removed. CacheEntry record indices point into this
    /// filtered array, so its order must be the one the entries were built or saved with.
    /// </summary>
    public readonly SymbolEntry[] RawSymbols;
    public readonly int Revision;
    /// <summary>
    /// Either the loaded entries or the ones built by BuildEntries, which are ordered by Name
    /// ignoring case under the invariant culture.
    /// </summary>
    public readonly CacheEntry[] Entries;
    /// <summary>
    /// Only stored, saved, loaded and relocated by this class.
    /// </summary>
    public readonly global::AddressRange[] ExtraRanges;
    /// <summary>
    /// FindEntryForAddress needs these sorted by Start, each naming an index into Entries.
    /// BuildRanges and Load sort them, and they are null when ranges were not built or none were
    /// saved.
    /// </summary>
    public readonly AddressRange[] Ranges;
    /// <summary>
    /// Load passes true only when no relocation took place. TryGetSymbols exposes Symbols only
    /// while this is true.
    /// </summary>
    private readonly bool _metadataStripped;
    /// <summary>
    /// Filled from DebugInfo on the first FindType call that has a non-empty name.
    /// </summary>
    private Dictionary<string, DataType> _typeCache;
    /// <summary>
    /// Name to index in Entries, built on the first FindEntry call. For a repeated name the last
    /// index wins.
    /// </summary>
    private Dictionary<string, int> _entryIndexByName;
    /// <summary>
    /// Written at the start of every saved stream. Load compares its ASCII bytes and the format
    /// version exactly and throws on any difference.
    /// </summary>
    private const string CacheSignature = "XXDWARFCACHE";
    private const int FormatVersion = 3;
    /// <summary>
    /// Type entries grouped by name, built by GetSymbolDictionary.
    /// </summary>
    private Dictionary<string, ResolvedSymbol[]> _symbolsByName;
    /// <summary>
    /// For each type index, the Entries indices whose symbol has that type. Built by
    /// BuildEntryIndexByType.
    /// </summary>
    private int[][] _entriesByType;
    /// <summary>
    /// For each type index, packed unit and entry references of named type entries that define it.
    /// Built by BuildSymbolIndexByType.
    /// </summary>
    private ulong[][] _symbolRefsByType;

    public string GetTypeName(ScopedIndex typeIndex)
    {
        return this.DebugInfo.GetTypeName(typeIndex);
    }

    public DataType FindType(string name)
    {
        // A null or empty name returns before the type map is built.
        if (string.IsNullOrEmpty(name))
            return null;
        if (this._typeCache == null)
            this._typeCache = this.DebugInfo.GetTypesByName();
        return this._typeCache.GetOrDefault<string, DataType>(name);
    }

    /// <summary>
    /// When strip is set, StripTypedefs is applied before and after the lookup. A declaration is
    /// replaced by the type of the same Name found by FindType, and is kept as is when no match exists.
    /// </summary>
    public DataType ResolveTypeDefinition(DataType type, bool strip)
    {
        if (strip)
            type = type?.StripTypedefs();
        // A null input or a full definition returns here without the type map being touched,
        // typedef-stripped when strip is set.
        if (type == null || !type.IsDeclaration)
            return type;
        type = this.FindType(type.Name) ?? type;
        if (strip)
            type = type.StripTypedefs();
        return type;
    }

    /// <summary>
    /// Returns true when candidate should replace existing as the head node for a shared address. A
    /// non-Warning binding beats a Warning one. Then the larger Size wins. Then a candidate wins
    /// only when existing has Kind Section and candidate does not. A full tie keeps existing.
    /// </summary>
    private static bool IsPreferred(SymbolEntry existing, SymbolEntry candidate)
    {
        bool existingIsWarning = existing.Binding == SeverityLevel.Warning;
        bool candidateIsWarning = candidate.Binding == SeverityLevel.Warning;
        if (existingIsWarning != candidateIsWarning)
            return existingIsWarning;
        // Example: two non-Warning symbols of sizes 4 and 16 at one address. The size-16 symbol
        // becomes the head, whichever one came first.
        if (candidate.Size != existing.Size)
            return candidate.Size > existing.Size;
        bool existingIsKindE = existing.Kind == HttpStatusCode.Section;
        bool candidateIsKindE = candidate.Kind == HttpStatusCode.Section;
        return existingIsKindE != candidateIsKindE && existingIsKindE;
    }

    public SymbolCache2(
      DebugInfo debugInfo,
      IEnumerable<SymbolEntry> symbols,
      Options2 options,
      int revision,
      SymbolRecord[] symbolRecords,
      CacheEntry[] entries = null,
      global::AddressRange[] extraRanges = null,
      AddressRange[] ranges = null,
      IRecordEnumerator enumerator = null,
      bool metadataStripped = false)
    {
        this.Revision = revision;
        this._options = options;
        this.Symbols = symbolRecords;
        this._metadataStripped = metadataStripped;
        this.DebugInfo = debugInfo;
        // Nameless symbols are dropped before any index is taken, so each record index stored in
        // an entry refers to this filtered array.
        this.RawSymbols = System.Linq.Enumerable.ToArray<SymbolEntry>(System.Linq.Enumerable.Where<SymbolEntry>(symbols, (Func<SymbolEntry, bool>)(r => !string.IsNullOrEmpty(r.Name))));
        if (entries != null)
        {
            this.Entries = entries;
            // Loaded entries carry no owner, and each needs one to reach RawSymbols and DebugInfo,
            // so the owner is set on every element in place.
            for (int index = 0; index < this.Entries.Length; ++index)
                this.Entries[index].SetOwner(this);
        }
        else
            this.Entries = this.BuildEntries(options, enumerator, out ranges);
        this.ExtraRanges = extraRanges;
        this.Ranges = ranges;
    }

    public bool TryGetSymbols(out SymbolRecord[] symbols)
    {
        // Returns false when metadataStripped is false, even though Symbols is still set.
        if (this._metadataStripped)
            symbols = this.Symbols;
        else
            symbols = null;
        return this._metadataStripped && symbols != null;
    }

    /// <summary>
    /// Makes one node per raw symbol, attaches debug entries to nodes or creates nodes for them,
    /// then sorts everything by name. BuildRanges runs on the sorted array, because range entry
    /// indices must match the final order.
    /// </summary>
    private CacheEntry[] BuildEntries(Options2 options, IRecordEnumerator enumerator, out AddressRange[] ranges)
    {
        // Held true here, so a node that has aliases is always narrowed through FindUniqueMatch
        // below.
        bool allowPrefixMatch = true;
        // Address to the head of the chain of nodes that share that address.
        Dictionary<ulong, CacheEntry.EntryNode> dictionary = new Dictionary<ulong, CacheEntry.EntryNode>();
        // Name to node. A repeated symbol name keeps the node of its last occurrence.
        Dictionary<string, CacheEntry.EntryNode> nameLookup = new Dictionary<string, CacheEntry.EntryNode>();
        // Every node that becomes an entry, including chained nodes that the address map cannot
        // reach directly.
        List<CacheEntry.EntryNode> source = new List<CacheEntry.EntryNode>();
        bool buildRanges = (options & Options2.Flag4) != 0;
        int extraEntryCount = 0;
        for (int index = 0; index < this.RawSymbols.Length; ++index)
        {
            CacheEntry.EntryNode node = new CacheEntry.EntryNode(this, index);
            string name = this.RawSymbols[index].Name;
            if (name != null)
                nameLookup[name] = node;
            // Address zero is left out of the address map, so such symbols can only be matched by
            // name.
            if (this.RawSymbols[index].Address != 0UL)
            {
                bool replace = false;
                CacheEntry.EntryNode existing;
                if (dictionary.TryGetValue(this.RawSymbols[index].Address, out existing))
                {
                    CacheEntry existingEntry = existing.Entry;
                    if (IsPreferred(existingEntry.Record, this.RawSymbols[index]))
                        replace = true;
                    // Nodes sharing an address form a singly linked list through Alias, starting
                    // at the head stored in the map. A new head points at the old one; otherwise
                    // the node goes right after the head. Example: A at 0x100, then a larger B
                    // gives B→A, and a smaller C afterwards gives B→C→A.
                    node.LinkAlias(existing, replace);
                }
                else
                {
                    replace = true;
                }
                if (replace)
                    dictionary[this.RawSymbols[index].Address] = node;
            }
            source.Add(node);
        }
        for (int unitIndex = 0; unitIndex < this.DebugInfo.CompilationUnits.Length; ++unitIndex)
        {
            CompilationUnit unit = this.DebugInfo.CompilationUnits[unitIndex];
            for (int entryIndex = 0; entryIndex < unit.Entries.Length; ++entryIndex)
            {
                CacheEntry.EntryNode node = null;
                CompilationUnit.DebugEntry debugEntry = unit.Entries[entryIndex];
                // External debug entries pass only with Flag1 and other entries only with Flag2.
                // Artificial and abstract entries are then skipped.
                if ((options & Options2.Flag1) != 0 || !debugEntry.IsExternal)
                {
                    if ((options & Options2.Flag2) != 0 || debugEntry.IsExternal)
                    {
                        if (!debugEntry.IsArtificial && !debugEntry.IsAbstract)
                        {
                            string entryName = debugEntry.Name;
                            // Name matching is skipped for trivial names and for local entries
                            // and type entries. Those fall through to the address lookup below.
                            if (entryName != null && entryName.IsNonTrivial() && !debugEntry.IsLocal && !debugEntry.IsType)
                                nameLookup.TryGetValue(entryName, out node);
                            if (node == null)
                            {
                                if (debugEntry.HasAddress)
                                    dictionary.TryGetValue(debugEntry.Address, out node);
                                // A head with aliases means several symbols share this address.
                                // The node is kept only when exactly one name in the chain starts
                                // with the debug entry's name; otherwise it becomes null.
                                if (node?.Alias != null)
                                {
                                    CacheEntry.EntryNode match = null;
                                    if (allowPrefixMatch)
                                        match = node.FindUniqueMatch(debugEntry.Name);
                                    node = match;
                                }
                            }
                            // An unmatched entry with an address and a linkage name gets a node
                            // with no raw symbol. That node also becomes the address head, so
                            // later debug entries at the same address merge into it.
                            if (node == null && debugEntry.HasAddress && !string.IsNullOrEmpty(debugEntry.LinkageName))
                            {
                                dictionary[debugEntry.Address] = node = new CacheEntry.EntryNode(this, -1);
                                source.Add(node);
                            }
                            DieReference location = new DieReference(unitIndex, entryIndex);
                            if (node != null)
                                location = node.MergeLocation(location, ref debugEntry);
                            // With Flag4, a leftover location whose entry passes HasFlag becomes a
                            // standalone alias-kind entry. Invalid leftovers add nothing.
                            if (buildRanges && location.IsValid && location.HasFlag(this.DebugInfo))
                            {
                                ++extraEntryCount;
                                source.Add(new CacheEntry.EntryNode(this, location));
                            }
                        }
                    }
                }
            }
        }
        // OrderBy is stable, so names that differ only by case keep creation order, with
        // raw-symbol nodes first. Entry copies the struct out of each node.
        CacheEntry[] array = source.OrderBy<CacheEntry.EntryNode, string>((Func<CacheEntry.EntryNode, string>)(w => w.Name), (IComparer<string>)StringComparer.InvariantCultureIgnoreCase).Select<CacheEntry.EntryNode, CacheEntry>((Func<CacheEntry.EntryNode, CacheEntry>)(n => n.Entry)).ToArray<CacheEntry>();
        ranges = buildRanges ? this.BuildRanges(array, enumerator) : (AddressRange[])null;
        return array;
    }

    /// <summary>
    /// Each entry's index in the sorted array becomes the EntryIndex of every range made for it.
    /// </summary>
    private AddressRange[] BuildRanges(CacheEntry[] entries, IRecordEnumerator enumerator)
    {
        List<AddressRange> ds = new List<AddressRange>();
        for (int index = 0; index < entries.Length; ++index)
        {
            try
            {
                ResolvedSymbol symbol = entries[index].Symbol;
                CompilationUnit.DebugEntry entry = symbol.Entry;
                // A single address uses the entry's own Size. Otherwise a range list is read
                // through the enumerator, and nothing is read when no enumerator was given.
                if (entry.HasAddress)
                    ds.Add(new AddressRange(entry.Address, entry.Size, index));
                else if (entry.HasRanges && enumerator != null)
                {
                    foreach (DebugRange range in enumerator.Enumerate(entries[index].Symbol.Unit, entry.RangesOffset))
                        ds.Add(new AddressRange(range.Start, (uint)range.Length, index));
                }
            }
            catch
            {
            }
        }
        // The sort compares only Start, and List.Sort is unstable, so ranges with equal starts
        // have no set order.
        ds.Sort((x, y) => x.Start.CompareTo(y.Start));
        return ds.ToArray();
    }

    public CacheEntry FindEntry(string name)
    {
        if (this._entryIndexByName == null)
        {
            this._entryIndexByName = new Dictionary<string, int>();
            for (int index = 0; index < this.Entries.Length; ++index)
            {
                string entryName = this.Entries[index].Name;
                if (entryName != null && entryName != "")
                    this._entryIndexByName[entryName] = index;
            }
        }
        int num;
        // A null name is looked up as the empty string, which is never stored. It and any unknown
        // name return a fresh entry with this owner, record index -1 and an invalid location.
        return this._entryIndexByName.TryGetValue(name ?? "", out num) ? this.Entries[num] : new CacheEntry(this);
    }

    public void Save(Stream stream, CacheFlags flags, long timestamp)
    {
        // A new random ID is written at both ends of the stream.
        this.SaveWithId(stream, flags, timestamp, Guid.NewGuid());
    }

    public void SaveWithId(Stream stream, CacheFlags flags, long timestamp, Guid id)
    {
        byte[] bytes = id.ToByteArray();
        BinaryWriter binaryWriter = new BinaryWriter(stream);
        // Header order: signature, version, 16-byte ID, revision, options, flags, timestamp, then
        // both range counts. Load reads the same fields in the same order.
        binaryWriter.Write(Encoding.ASCII.GetBytes(CacheSignature));
        binaryWriter.Write(FormatVersion);
        binaryWriter.Write(bytes);
        binaryWriter.Write(this.Revision);
        binaryWriter.Write((int)this._options);
        binaryWriter.Write((int)flags);
        binaryWriter.Write(timestamp);
        // The range counts come early because the ranges themselves are written last, after
        // DebugInfo. A null array is written as 0.
        binaryWriter.Write(this.ExtraRanges?.Length ?? 0);
        binaryWriter.Write(this.Ranges?.Length ?? 0);
        binaryWriter.Write(this.Symbols.Length);
        for (int index = 0; index < this.Symbols.Length; ++index)
            this.Symbols[index].Write(binaryWriter);
        binaryWriter.Write(this.Entries.Length);
        // Each entry takes 12 bytes: its record index plus the two ints of its location. Load
        // reads back exactly 12 bytes per entry.
        ByteSink entryBuffer = new ByteSink(12 * this.Entries.Length);
        for (int index = 0; index < this.Entries.Length; ++index)
            this.Entries[index].WriteRecord(ref entryBuffer);
        binaryWriter.Write(entryBuffer.ToArray());
        // Symbols add their strings to this table while they are written, so the table can only be
        // emitted after the symbol bytes. Load reads both blocks before decoding any symbol.
        LookupTable stringTable = new LookupTable();
        binaryWriter.Write(this.RawSymbols.Length);
        // Load reads back exactly 30 bytes per symbol, so each written symbol must take that many.
        ByteSink symbolBuffer = new ByteSink(30 * this.RawSymbols.Length);
        for (int index = 0; index < this.RawSymbols.Length; ++index)
            this.RawSymbols[index].Write(ref symbolBuffer, stringTable);
        binaryWriter.Write(symbolBuffer.ToArray());
        byte[] stringData = stringTable.ToArray();
        binaryWriter.Write(stringData.Length);
        binaryWriter.Write(stringData);
        this.DebugInfo.Save(binaryWriter);
        if (!this.ExtraRanges.IsNullOrEmpty<global::AddressRange>())
        {
            // Extra ranges are written as differences from the previous address and offset carried
            // through the loop. Load starts from the same zero values.
            ulong previousAddress = 0;
            long previousOffset = 0;
            foreach (global::AddressRange extraRange in this.ExtraRanges)
                extraRange.Write(stream, ref previousAddress, ref previousOffset);
        }
        if (!this.Ranges.IsNullOrEmpty<AddressRange>())
        {
            // Example: starts 0x1000 then 0x1040 are written as 0x1000 and 0x40.
            ulong previousStart = 0;
            foreach (AddressRange range in this.Ranges)
                range.Write(stream, ref previousStart);
        }
        // The repeated ID lets Load check that it read every block in step.
        binaryWriter.Write(bytes);
    }

    public static SymbolCache2 Load(Stream stream, long timestamp, Options2 options, CacheFlags flags, NamedAddress[] overrides)
    {
        BinaryReader binaryReader = new BinaryReader(stream);
        // Every check failure throws a plain Exception whose message names the mismatching part.
        if (!((IEnumerable<byte>)binaryReader.ReadBytes(CacheSignature.Length)).SequenceEqual<byte>((IEnumerable<byte>)Encoding.ASCII.GetBytes(CacheSignature)))
            throw new Exception("Mismatching signature");
        if (binaryReader.ReadInt32() != FormatVersion)
            throw new Exception("Mismatching format version");
        // The leading ID is kept for comparison with the trailing copy, after everything else has
        // been read.
        byte[] buffer = binaryReader.ReadBytes(16);
        int revision = binaryReader.ReadInt32();
        int savedOptions = binaryReader.ReadInt32();
        CacheFlags savedFlags = (CacheFlags)binaryReader.ReadInt32();
        // The saved options and flags must include every requested bit; extra saved bits are
        // allowed. Example: saved 0b0110 accepts a request of 0b0010 but rejects 0b1000.
        if ((savedOptions & (int)options) != (int)options)
            throw new Exception("Mismatching format flags");
        if ((savedFlags & flags) != flags)
            throw new Exception("Mismatching format flags");
        if (binaryReader.ReadInt64() != timestamp)
            throw new Exception("Mismatching timestamp");
        int extraRangeCount = binaryReader.ReadInt32();
        int rangeCount = binaryReader.ReadInt32();
        SymbolRecord[] records = new SymbolRecord[binaryReader.ReadInt32()];
        for (int index = 0; index < records.Length; ++index)
            records[index].Read(binaryReader);
        CacheEntry[] entries = new CacheEntry[binaryReader.ReadInt32()];
        // Entries are allocated from the count and filled in place. They have no owner until the
        // constructor sets it.
        ByteCursor cursor = new ByteCursor(binaryReader.ReadBytes(12 * entries.Length), 0);
        for (int index = 0; index < entries.Length; ++index)
            entries[index].ReadRecord(ref cursor);
        SymbolEntry[] symbols = new SymbolEntry[binaryReader.ReadInt32()];
        // The symbol bytes come before the string table because Save wrote them in that order.
        // Decoding waits until both are in memory.
        cursor = new ByteCursor(binaryReader.ReadBytes(30 * symbols.Length), 0);
        StringTable2 strings = new StringTable2(binaryReader.ReadBytes(binaryReader.ReadInt32()));
        for (int index = 0; index < symbols.Length; ++index)
            symbols[index].Read(ref cursor, strings);
        DebugInfo debugInfo = global::DebugInfo.Load(binaryReader);
        global::AddressRange[] extraRanges = null;
        if (extraRangeCount != 0)
        {
            extraRanges = new global::AddressRange[extraRangeCount];
            ulong previousAddress = 0;
            long previousOffset = 0;
            for (int index = 0; index < extraRangeCount; ++index)
                extraRanges[index] = global::AddressRange.Read(stream, ref previousAddress, ref previousOffset);
        }
        AddressRange[] ranges = null;
        if (rangeCount != 0)
        {
            ranges = new AddressRange[rangeCount];
            ulong previousStart = 0;
            for (int index = 0; index < rangeCount; ++index)
                ranges[index] = AddressRange.Read(stream, ref previousStart);
        }
        byte[] source = binaryReader.ReadBytes(buffer.Length);
        // True when every record has a zero Base, including when there are no records.
        bool isMetadataStrippedStatically = !((IEnumerable<SymbolRecord>)records).Any<SymbolRecord>(i => i.Base != 0UL);
        // records keeps the saved addresses and relocated gets the new ones. AddressFixer compares
        // the two pair by pair.
        SymbolRecord[] relocated = (SymbolRecord[])records.Clone();
        bool metadataStrippedDynamically = false;
        if (overrides != null || !isMetadataStrippedStatically)
        {
            // Overrides map a name to an address, with a null name keyed as the empty string.
            Dictionary<string, ulong> dictionary = overrides != null ? overrides.ToOverridingDictionary<string, ulong, NamedAddress>(x => x.Name ?? "", x => x.Address, null) : (Dictionary<string, ulong>)null;
            for (int index = 0; index < relocated.Length; ++index)
            {
                // A record takes its override when its name has one, and its Base otherwise. A
                // failed TryGetValue writes the default into Address, which the Base then
                // replaces. Example: Base 0x8000 with no override gives Address 0x8000.
                if (dictionary == null || relocated[index].Name == null || !dictionary.TryGetValue(relocated[index].Name, out relocated[index].Address))
                    relocated[index].Address = relocated[index].Base;
            }
            // Every address inside a moved record's old span is shifted across raw symbols, debug
            // entries, unit headers and both range arrays.
            new AddressFixer(records, relocated).Apply(symbols, debugInfo.CompilationUnits, extraRanges, ranges);
        }
        else
            metadataStrippedDynamically = true;
        // A mismatching trailing ID fails the whole load, even after relocation has already run.
        if (!((IEnumerable<byte>)buffer).SequenceEqual<byte>((IEnumerable<byte>)source))
            throw new Exception("Mismatching saved collection ID");
        // Relocation can shift ranges by different deltas and break their order, so they are
        // re-sorted by Start when needed.
        if (!IsSorted(ranges))
            ranges = ((IEnumerable<AddressRange>)ranges).OrderBy<AddressRange, ulong>(o => o.Start).ToArray<AddressRange>();
        // The enumerator is null because entries are supplied, so BuildEntries does not run.
        return new SymbolCache2(debugInfo, symbols, options, revision, relocated, entries, extraRanges, ranges, null, metadataStrippedDynamically);
    }

    private static bool IsSorted(AddressRange[] ranges)
    {
        if (ranges == null)
            return true;
        // Equal neighbouring starts count as sorted, and a null array does too.
        ulong num = 0;
        foreach (AddressRange range in ranges)
        {
            if (range.Start < num)
                return false;
            num = range.Start;
        }
        return true;
    }

    public ResolvedSymbol[] GetSymbolsByName(string name)
    {
        // Null or empty returns an empty array, so the nameless group stored under the empty key
        // is not reachable here. GetFirstSymbol, by contrast, maps null onto that key.
        if (string.IsNullOrEmpty(name))
            return new ResolvedSymbol[0];
        return this.GetSymbolDictionary().GetOrDefault<string, ResolvedSymbol[]>(name ?? "") ?? new ResolvedSymbol[0];
    }

    public ResolvedSymbol GetFirstSymbol(string name)
    {
        ResolvedSymbol[] source;
        // An unknown name yields a default ResolvedSymbol.
        return !this.GetSymbolDictionary().TryGetValue(name ?? "", out source) ? new ResolvedSymbol() : ((IEnumerable<ResolvedSymbol>)source).FirstOrDefault<ResolvedSymbol>();
    }

    public IEnumerable<ResolvedSymbol> AllSymbols
    {
        get
        {
            // GroupBy yields no empty group, so Value[0] exists. This gives one type entry per
            // distinct name, the first in unit order.
            return this.GetSymbolDictionary().Select<KeyValuePair<string, ResolvedSymbol[]>, ResolvedSymbol>((Func<KeyValuePair<string, ResolvedSymbol[]>, ResolvedSymbol>)(a => a.Value[0]));
        }
    }

    private Dictionary<string, ResolvedSymbol[]> GetSymbolDictionary()
    {
        // Only type entries are indexed, grouped by name with null grouped under "".
        // Built once and cached.
        return this._symbolsByName ?? (this._symbolsByName = this.DebugInfo.CompilationUnits.SelectMany<CompilationUnit, ResolvedSymbol>(d => (IEnumerable<ResolvedSymbol>)d.Symbols).Where<ResolvedSymbol>(x => x.Entry.IsType).GroupBy<ResolvedSymbol, string>(p => p.Entry.Name ?? "").ToOverridingDictionary<string, ResolvedSymbol[], IGrouping<string, ResolvedSymbol>>(k => k.Key, t => ((IEnumerable<ResolvedSymbol>)t).ToArray<ResolvedSymbol>(), null));
    }

    public CacheEntry FindEntryForAddress(ulong address)
    {
        int index;
        if (this.Ranges != null)
            index = this.Ranges.BinarySearchForLowerBound<AddressRange, ulong>(address, (Func<AddressRange, ulong, int>)((range, value) => range.Start.CompareTo(value)));
        else
            index = -1;
        // No ranges or a negative search result gives a default entry with no owner.
        if (index < 0)
            return new CacheEntry();
        // Moves to the last range whose Start is at or below address.
        while (index < this.Ranges.Length - 1 && this.Ranges[index + 1].Start <= address)
            ++index;
        // Ranges may overlap, so earlier ranges are tried too. Example: #0 at 0x100 length 0x100
        // and #1 at 0x150 length 0x10. Address 0x180 starts at #1, misses it, steps back and
        // returns entry 0.
        while (index >= 0 && index < this.Ranges.Length)
        {
            AddressRange range = this.Ranges[index];
            if (range.Start > address)
                break;
            if (range.Contains(address))
                return this.Entries.TryGet<CacheEntry>(range.EntryIndex);
            --index;
        }
        return new CacheEntry();
    }

    public ResolvedSymbol GetSymbolAt(ulong address)
    {
        // A miss gives an ownerless entry, whose Symbol is a default ResolvedSymbol.
        return this.FindEntryForAddress(address).Symbol;
    }

    public CacheEntry[] GetEntriesByName(string typeName)
    {
        // Returns null for an unknown type name or for a type no entry uses. The index over all
        // entries is built once.
        int num1 = this.DebugInfo.IndexOfType(typeName);
        if (num1 < 0)
            return null;
        if (this._entriesByType == null)
            this._entriesByType = this.BuildEntryIndexByType();
        int[] arr = this._entriesByType.TryGet<int[]>(num1);
        return arr == null ? null : arr.ArraySelect<int, CacheEntry>(new Func<int, CacheEntry>(this.GetEntryAt));
    }

    public ResolvedSymbol[] GetReferencingSymbols(string typeName)
    {
        int num = this.DebugInfo.IndexOfType(typeName);
        // Returns null for an unknown type name or for a type that no named type entry defines.
        if (num < 0)
            return null;
        if (this._symbolRefsByType == null)
            this._symbolRefsByType = this.BuildSymbolIndexByType();
        ulong[] arr = this._symbolRefsByType.TryGet<ulong[]>(num);
        // Each packed reference is turned back into a ResolvedSymbol by MakeSymbol.
        return arr == null ? null : arr.ArraySelect<ulong, ResolvedSymbol>(new Func<ulong, ResolvedSymbol>(this.MakeSymbol));
    }

    private int[][] BuildEntryIndexByType()
    {
        // One slot per type. A type index outside the table is dropped, and untouched slots stay
        // null.
        List<int>[] array = new List<int>[this.DebugInfo.Types.Length];
        for (int index = 0; index < this.Entries.Length; ++index)
        {
            ScopedIndex typeIndex = this.Entries[index].Symbol.TypeIndex;
            int num = typeIndex.ToIndex();
            if (num >= 0 && num < array.Length)
                (array[num] ?? (array[num] = new List<int>())).Add(index);
        }
        return array.ArraySelect<List<int>, int[]>((Func<List<int>, int[]>)(list => list?.ToArray()));
    }

    private ulong[][] BuildSymbolIndexByType()
    {
        List<ulong>[] array = new List<ulong>[this.DebugInfo.Types.Length];
        for (int index1 = 0; index1 < this.DebugInfo.CompilationUnits.Length; ++index1)
        {
            for (int index2 = 0; index2 < this.DebugInfo.CompilationUnits[index1].Entries.Length; ++index2)
            {
                CompilationUnit.DebugEntry entry = this.DebugInfo.CompilationUnits[index1].Entries[index2];
                if (entry.IsType && !entry.Name.IsNullOrEmpty())
                {
                    int num = entry.DefinedType.ToIndex();
                    if (num >= 0 && num < array.Length)
                        (array[num] ?? (array[num] = new List<ulong>())).Add((ulong)index1 << 32 /*0x20*/ | (uint)index2);
                }
            }
        }
        return array.ArraySelect<List<ulong>, ulong[]>((Func<List<ulong>, ulong[]>)(list => list?.ToArray()));
    }

    private CacheEntry GetEntryAt(int index)
    {
        return this.Entries[index];
    }

    private ResolvedSymbol MakeSymbol(ulong reference)
    {
        // Shifting right by 32 recovers the unit index, and the int cast keeps the low 32 bits as
        // the entry index.
        return new ResolvedSymbol(this.DebugInfo.CompilationUnits[(int)(reference >> 32)], (int)reference);
    }

    /// <summary>
    /// Points at one debug entry by unit index and entry index, and takes 8 bytes when written.
    /// </summary>
    public struct DieReference
    {
        private readonly int _unitIndex;
        private readonly int _entryIndex;
        public const int Size = 8;

        /// <summary>
        /// Both indexes must be non-negative.
        /// </summary>
        public bool IsValid => this._unitIndex >= 0 && this._entryIndex >= 0;

        public DieReference(int unitIndex, int entryIndex)
        {
            this._unitIndex = unitIndex;
            this._entryIndex = entryIndex;
        }

        public override string ToString()
        {
            return !this.IsValid ? "(invalid)" : string.Format("{0}:{1}", this._unitIndex, this._entryIndex);
        }

        internal ResolvedSymbol GetSymbol(DebugInfo debugInfo)
        {
            // Only the entry index is checked here. A negative one gives a default ResolvedSymbol.
            return this._entryIndex < 0 ? new ResolvedSymbol() : new ResolvedSymbol(debugInfo.CompilationUnits.TryGet<CompilationUnit>(this._unitIndex), this._entryIndex);
        }

        internal ulong GetAddress(DebugInfo debugInfo)
        {
            // Returns 0 when the entry index is negative or no unit comes back for the unit index.
            return this._entryIndex < 0 ? 0UL : debugInfo.CompilationUnits.TryGet<CompilationUnit>(this._unitIndex)?.Entries[this._entryIndex].Address ?? 0UL;
        }

        internal CompilationUnit.DebugEntry GetDebugEntry(DebugInfo debugInfo)
        {
            return this._entryIndex < 0 ? new CompilationUnit.DebugEntry() : debugInfo.CompilationUnits.TryGet<CompilationUnit>(this._unitIndex)?.Entries[this._entryIndex] ?? new CompilationUnit.DebugEntry();
        }

        public void Write(ref ByteSink sink)
        {
            // Unit first, then entry; Read uses the same order and Size counts both ints.
            sink.WriteInt32(this._unitIndex);
            sink.WriteInt32(this._entryIndex);
        }

        public static DieReference Read(ref ByteCursor cursor)
        {
            int unitIndex = cursor.ReadInt32();
            int entryIndex = cursor.ReadInt32();
            return new DieReference(unitIndex, entryIndex);
        }

        internal bool HasFlag(DebugInfo debugInfo)
        {
            // No unit for the index gives false.
            CompilationUnit unit = debugInfo.CompilationUnits.TryGet<CompilationUnit>(this._unitIndex);
            if (unit != null)
            {
                byte flags;
                ulong num1 = unit.GetLocation(this._entryIndex, out flags);
                int num2 = 1;
                // ulong.MaxValue from GetLocation marks an entry with no value. Only bit 0 of flags is
                // tested.
                return num1 != ulong.MaxValue && ((int)flags & num2) == num2;
            }
            return false;
        }

        /// <summary>
        /// Both indexes are -1, so IsValid is false and ToString prints (invalid).
        /// </summary>
        public static DieReference Invalid = new DieReference(-1, -1);
    }

    /// <summary>
    /// Couples a record index with a debug location. The record index is NoIndex when there is no
    /// raw symbol, AliasIndex for a standalone debug location, and otherwise an index into
    /// RawSymbols.
    /// </summary>
    public struct CacheEntry
    {
        private SymbolCache2 _owner;
        private int _recordIndex;
        private DieReference _location;
        public const int RecordSize = 12;
        public const int NoIndex = -1;
        public const int AliasIndex = -2;

        public CacheEntry(SymbolCache2 owner)
        {
            this._owner = owner;
            this._recordIndex = -1;
            this._location = DieReference.Invalid;
        }

        public bool IsAlias => this._recordIndex == -2;

        internal void WriteRecord(ref ByteSink sink)
        {
            sink.WriteInt32(this._recordIndex);
            this._location.Write(ref sink);
        }

        internal void ReadRecord(ref ByteCursor cursor)
        {
            this._recordIndex = cursor.ReadInt32();
            this._location = DieReference.Read(ref cursor);
        }

        public ResolvedSymbol Symbol
        {
            get
            {
                // An entry without an owner yields a default ResolvedSymbol.
                return this._owner != null ? this._location.GetSymbol(this._owner.DebugInfo) : new ResolvedSymbol();
            }
        }

        public SourceLocation2 SourceInfo => this.Symbol.Source;

        public bool HasOwner => this._owner != null;

        /// <summary>
        /// The raw symbol's name wins, and the debug entry's name is used when Record has none.
        /// </summary>
        public string Name => this.Record.Name ?? this.Symbol.Entry.Name;

        public ulong Address
        {
            get
            {
                // Uses the raw symbol address first. A negative record index or a zero address
                // falls back to the location's address, which is how alias-kind entries get
                // theirs.
                ulong num = 0;
                if (this._recordIndex >= 0)
                    num = this.Record.Address;
                if (num == 0UL)
                    num = this._location.GetAddress(this._owner.DebugInfo);
                return num;
            }
        }

        public ulong Size
        {
            get
            {
                // Size falls back in three steps. Example: raw size 0 and debug entry size 0, with
                // an entry type of size 4, gives 4. A missing type gives 0.
                ulong size = 0;
                if (this._recordIndex >= 0)
                    size = this.Record.Size;
                if (size == 0UL)
                {
                    ResolvedSymbol symbol = this._location.GetSymbol(this._owner.DebugInfo);
                    CompilationUnit.DebugEntry entry = symbol.Entry;
                    size = entry.Size;
                    if (size == 0UL)
                    {
                        int? typeSize = symbol.Unit?.Owner?.FindType(entry.TypeIndex)?.GetSize();
                        size = (uint)typeSize.GetValueOrDefault();
                    }
                }
                return size;
            }
        }

        public bool IsExternal
        {
            get
            {
                // With a raw symbol, external means Kind equals HttpStatusCode.None. Otherwise the
                // flag comes from the location's debug entry, and an invalid location gives false.
                if (this._recordIndex >= 0)
                    return this.Record.Kind == HttpStatusCode.None;
                return this._location.IsValid && this._location.GetDebugEntry(this._owner.DebugInfo).IsExternal;
            }
        }

        public SymbolEntry Record => ((IEnumerable<SymbolEntry>)this._owner.RawSymbols).TryGet<SymbolEntry>(this._recordIndex);

        public override string ToString()
        {
            return string.Format("{0} @0x{1:x8}", this.Name, this.Address);
        }

        internal void SetOwner(SymbolCache2 owner)
        {
            this._owner = owner;
        }

        /// <summary>
        /// Mutable builder used only by BuildEntries. It holds the entry being assembled, the merge
        /// state, and the link in the chain of nodes sharing an address.
        /// </summary>
        internal class EntryNode
        {
            private CacheEntry _entry;
            private string _name;
            /// <summary>
            /// Starts at the raw symbol's size, and MergeLocation reads it to decide whether the
            /// size rule still applies.
            /// </summary>
            private int _expectedSize;
            /// <summary>
            /// Set when the kept location came from a declaration, so a later definition may
            /// replace it.
            /// </summary>
            private bool _replaceable;
            /// <summary>
            /// Set once the kept location's address equals the raw symbol's address.
            /// </summary>
            private bool _addressMatched;
            private EntryNode _alias;

            public CacheEntry Entry => this._entry;

            public EntryNode(SymbolCache2 owner, int recordIndex)
            {
                this._entry = new CacheEntry(owner) { _recordIndex = recordIndex };
                this._expectedSize = (int)this._entry.Record.Size;
            }

            public EntryNode(SymbolCache2 owner, DieReference location)
            {
                // Standalone node for a location left over after merging, marked with AliasIndex.
                this._entry = new CacheEntry(owner) { _location = location, _recordIndex = -2 };
            }

            /// <summary>
            /// Returns the location the node did not keep, or the incoming one when nothing
            /// changes. Three rules can replace the stored location. A larger or first-seen type
            /// wins while a size check is still active. A replaceable location yields to a
            /// non-declaration one. The first location whose address equals the record's wins once.
            /// </summary>
            public DieReference MergeLocation(DieReference location, ref CompilationUnit.DebugEntry debugEntry)
            {
                if (this._expectedSize >= 0)
                {
                    ResolvedSymbol symbol = this._entry.Symbol;
                    DataType currentType = symbol.Type;
                    symbol = location.GetSymbol(this._entry._owner.DebugInfo);
                    DataType newType = symbol.Type;
                    int? newSize = newType?.GetSize();
                    int? currentSize = currentType?.GetSize();
                    // Missing sizes count as 0. Example: a kept type of size 4 and a new type of
                    // size 8 make isLarger true, so the new location is kept and the old one
                    // returned.
                    bool isLarger = newSize.GetValueOrDefault() > currentSize.GetValueOrDefault();
                    // A raw size of 0 never passes this test, so for such a node the size rule
                    // stays on for every merge.
                    if (this._expectedSize > 0)
                    {
                        int? sizeToMatch = newType?.GetSize();
                        // Once a type's size equals the raw symbol's size, _expectedSize becomes
                        // -1. That turns the size rule off for good, so only the declaration and address
                        // rules can move the location afterwards.
                        if (sizeToMatch.GetValueOrDefault() == this._expectedSize & sizeToMatch.HasValue)
                            this._expectedSize = -1;
                    }
                    if (isLarger || !this._entry._location.IsValid)
                    {
                        DieReference previous = this._entry._location;
                        this._entry._location = location;
                        this._replaceable = debugEntry.IsDeclaration;
                        // The address flag is recomputed from the new location each time the size
                        // rule moves it.
                        this._addressMatched = debugEntry.HasAddress && debugEntry.Address == this._entry.Record.Address;
                        return previous;
                    }
                }
                if (this._replaceable && !debugEntry.IsDeclaration)
                {
                    DieReference previous = this._entry._location;
                    this._entry._location = location;
                    this._replaceable = false;
                    return previous;
                }
                if (!this._addressMatched && debugEntry.HasAddress && debugEntry.Address == this._entry.Record.Address)
                {
                    DieReference previous = this._entry._location;
                    this._entry._location = location;
                    this._addressMatched = true;
                    return previous;
                }
                return location;
            }

            public EntryNode Alias
            {
                get
                {
                    return this._alias;
                }
                private set
                {
                    this._alias = value;
                }
            }

            /// <summary>
            /// Cached on first read. A missing name becomes the empty string, so Name is never
            /// null.
            /// </summary>
            public string Name => this._name ?? (this._name = this._entry.Name ?? "");

            public void LinkAlias(EntryNode other, bool makeHead)
            {
                if (makeHead)
                {
                    this.Alias = other;
                    return;
                }
                // Inserting after the head leaves the head stored in the address map unchanged.
                this.Alias = other.Alias;
                other.Alias = this;
            }

            public override string ToString()
            {
                return this._entry.ToString();
            }

            public EntryNode FindUniqueMatch(string prefix)
            {
                if (prefix == null)
                    return null;
                EntryNode match = null;
                // Example: a chain named foo and foo_init. Prefix foo_ returns the foo_init node,
                // while prefix foo matches both and returns null. StartsWith(string) compares with
                // the current culture.
                for (EntryNode node = this; node != null; node = node.Alias)
                {
                    if (node.Name?.StartsWith(prefix) ?? false)
                    {
                        if (match != null)
                            return null;
                        match = node;
                    }
                }
                return match;
            }
        }
    }

    public struct EntryOffset
    {
        public CacheEntry Entry;
        public ulong Offset;
        public int Index;

        public EntryOffset(CacheEntry entry, ulong offset, int index)
        {
            this.Entry = entry;
            this.Offset = offset;
            this.Index = index;
        }

        /// <summary>
        /// Computed on each read from the entry's current address plus Offset.
        /// </summary>
        public ulong Address => this.Entry.Address + this.Offset;

        public override string ToString()
        {
            return string.Format("{0}+0x{1}", this.Entry.Name, this.Offset);
        }
    }

    /// <summary>
    /// Shifts every address that falls inside a moved symbol record, using one forward walk over
    /// sorted targets and sorted patch ranges.
    /// </summary>
    private class AddressFixer
    {
        private List<PatchRange> _ranges = new List<PatchRange>();

        public AddressFixer(SymbolRecord[] original, SymbolRecord[] relocated)
        {
            for (int index = 0; index < original.Length; ++index)
            {
                // Only records whose address changed produce a patch range.
                if (original[index].Address != relocated[index].Address)
                    this._ranges.Add(new PatchRange(original[index], relocated[index]));
            }
            this._ranges.Sort((x, y) => x.Start.CompareTo(y.Start));
        }

        public void Apply(SymbolEntry[] records, CompilationUnit[] modules, global::AddressRange[] extras, AddressRange[] ranges)
        {
            // With no moved records there is nothing to shift.
            if (this._ranges.Count == 0)
                return;
            // Targets cover each raw symbol, each debug entry and header TargetAddress of each
            // unit, and the start of each extra range and range.
            List<PatchTarget> targets = new List<PatchTarget>();
            for (int index = 0; index < records.Length; ++index)
                targets.Add(new PatchTarget(-1, index));
            for (int index1 = 0; index1 < modules.Length; ++index1)
            {
                for (int index2 = 0; index2 < modules[index1].Entries.Length; ++index2)
                    targets.Add(new PatchTarget(index1, index2));
                targets.Add(new PatchTarget(-4, index1));
            }
            if (extras != null)
            {
                for (int index = 0; index < extras.Length; ++index)
                    targets.Add(new PatchTarget(-2, index));
            }
            if (ranges != null)
            {
                for (int index = 0; index < ranges.Length; ++index)
                    targets.Add(new PatchTarget(-3, index));
            }
            int rangeIndex = 0;
            // Sorting by current value lets the walk below pass through the patch ranges once,
            // never moving back.
            targets.Sort((x, y) => x.GetValue(records, modules, extras, ranges).CompareTo(y.GetValue(records, modules, extras, ranges)));
            foreach (PatchTarget target in targets)
            {
                ulong value = target.GetValue(records, modules, extras, ranges);
                // Example: one patch range at 0x1000, length 0x100, delta 0x500. A target at
                // 0x0F00 is left alone and one at 0x1080 becomes 0x1580. One at 0x1100 moves past
                // the range, ends the walk, and is not moved.
                if (value >= this._ranges[rangeIndex].Start)
                {
                    while (rangeIndex < this._ranges.Count && value >= this._ranges[rangeIndex].End)
                        ++rangeIndex;
                    if (rangeIndex >= this._ranges.Count)
                        break;
                    // A value in the gap between two patch ranges is skipped.
                    if (value < this._ranges[rangeIndex].Start)
                        continue;
                    target.SetValue(records, modules, extras, ranges, value + this._ranges[rangeIndex].Delta);
                }
            }
        }

        private class PatchRange
        {
            public readonly ulong Start;
            public readonly ulong Length;
            public readonly ulong Delta;

            /// <summary>
            /// Exclusive end, so a zero-size record moves nothing.
            /// </summary>
            public ulong End => this.Start + this.Length;

            public PatchRange(SymbolRecord original, SymbolRecord relocated)
            {
                this.Start = original.Address;
                this.Length = original.Size;
                // Unsigned subtraction, so a move to a lower address wraps in unchecked
                // arithmetic. Adding it to an address in the range wraps back to the right result.
                this.Delta = relocated.Address - original.Address;
            }
        }

        private struct PatchTarget
        {
            /// <summary>
            /// A non-negative kind is a unit index, with _index as the entry index. The negative
            /// constants tag the other arrays, with _index pointing into them.
            /// </summary>
            private int _kind;
            private int _index;
            public const int RecordKind = -1;
            public const int ExtraKind = -2;
            public const int RangeKind = -3;
            public const int ModuleKind = -4;

            public PatchTarget(int kind, int index)
            {
                this._kind = kind;
                this._index = index;
            }

            public ulong GetValue(SymbolEntry[] records, CompilationUnit[] modules, global::AddressRange[] extras, AddressRange[] ranges)
            {
                if (this._kind == -1)
                    return records[this._index].Address;
                if (this._kind == -2)
                    return extras[this._index].Start;
                if (this._kind == -3)
                    return ranges[this._index].Start;
                // -4 reads the unit header's TargetAddress. Any other value not handled above is
                // taken as a unit index.
                return this._kind == -4 ? modules[this._index].Header.TargetAddress : modules[this._kind].Entries[this._index].Address;
            }

            public void SetValue(SymbolEntry[] records, CompilationUnit[] modules, global::AddressRange[] extras, AddressRange[] ranges, ulong value)
            {
                if (this._kind == -1)
                    records[this._index].Address = value;
                else if (this._kind == -2)
                    extras[this._index].Start = value;
                else if (this._kind == -3)
                    ranges[this._index].Start = value;
                else if (this._kind == -4)
                    modules[this._index].Header.TargetAddress = value;
                else
                    modules[this._kind].Entries[this._index].Address = value;
            }
        }
    }

    public struct AddressRange
    {
        public ulong Start;
        public readonly uint Length;
        public int EntryIndex;

        public bool Contains(ulong address)
        {
            // Half-open: Start is inside and Start+Length is not, so a zero Length contains
            // nothing.
            return address >= this.Start && address < this.Start + this.Length;
        }

        public AddressRange(ulong start, uint length, int entryIndex)
        {
            this.Start = start;
            this.Length = length;
            this.EntryIndex = entryIndex;
        }

        public override string ToString()
        {
            return string.Format("0x{0:x8}..0x{1:x8} => #{2}", this.Start, this.Start + this.Length, this.EntryIndex);
        }

        public void Write(Stream stream, ref ulong previousStart)
        {
            // The start is written as a difference from the previous range's start, then length
            // and entry index follow.
            StreamExtensions.WriteVarint(stream, (long)(this.Start - previousStart));
            StreamExtensions.WriteVarint(stream, this.Length);
            StreamExtensions.WriteVarint(stream, this.EntryIndex);
            previousStart = this.Start;
        }

        public static AddressRange Read(Stream stream, ref ulong previousStart)
        {
            long delta = ObjectFile.BinaryReadHelper.ReadSignedLeb128(stream);
            uint length = (uint)ObjectFile.BinaryReadHelper.ReadULEB128(stream);
            int entryIndex = (int)ObjectFile.BinaryReadHelper.ReadSignedLeb128(stream);
            // Each delta is added to the running start, rebuilding absolute starts in stream
            // order.
            previousStart += (ulong)delta;
            return new AddressRange(previousStart, length, entryIndex);
        }
    }
}
