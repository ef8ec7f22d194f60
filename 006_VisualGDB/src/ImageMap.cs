/*
 * Indexes an ELF-style image read through DwarfReader so that sections, symbols and relocations
 * can be looked up by section index, name, symbol index or address. The constructor pairs each
 * relocation header with the section it targets. It builds one global SymbolIndex, and one per
 * section from the symbols whose Visibility equals that section's Index. ImageSection loads its
 * bytes and relocations on first use. SectionLocation is a section-clamped (section, offset,
 * length) window used to read 32-bit words with any relocation at that spot, and NUL-terminated
 * strings. Every lazy cache here is filled once and never cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class ImageMap
{
    public readonly DwarfReader Image;
    public readonly ImageSection[] Sections;
    public readonly SymbolIndex Symbols;
    /// <summary>
    /// Filled on the first ResolveSymbol call from every named symbol that is not a section symbol.
    /// It is keyed by (Visibility, Address), and each key keeps all symbols that share it.
    /// </summary>
    private Dictionary<SymbolKey, SymbolEntry[]> _referenceMap;

    /// <summary>
    /// Only section symbols are followed to another symbol at the same section and address plus
    /// offset. Names starting with "$" are skipped, and sizedOnly also skips zero-size entries.
    /// </summary>
    public SymbolEntry ResolveSymbol(SymbolEntry item, uint offset, bool sizedOnly = true)
    {
        if (item.Kind != HttpStatusCode.Section)
            return item;
        if (this._referenceMap == null)
            this._referenceMap = this.Symbols.Symbols.Where(id => id.Kind != HttpStatusCode.Section && id.Name != null).GroupBy(id => new SymbolKey(id.Visibility, id.Address)).ToDictionary(id => id.Key, id => id.ToArray());

        // For example, a section symbol in section 3 at address 0x1000 with offset 0x20 looks up
        // the key (3, 0x1020).
        var key = new SymbolKey(item.Visibility, item.Address + offset);
        var matching = this._referenceMap.GetOrDefault(key);
        // With no symbols at the key, or none passing the filter, the default entry is returned.
        if (sizedOnly)
            return matching?.FirstOrDefault(i => !i.Name.StartsWith("$") && i.Size != 0) ?? default(SymbolEntry);

        return matching?.FirstOrDefault(i => !i.Name.StartsWith("$")) ?? default(SymbolEntry);
    }

    public ImageMap(DwarfReader elf, ReadOptions header)
    {
        this.Image = elf;
        var programHeaders = elf.Sections;
        Dictionary<int, ObjectFile.ElfEncoding> segments = new Dictionary<int, ObjectFile.ElfEncoding>();
        var items = elf.ReadSymbols(header);
        // Visibility serves as the section index here, so each group becomes the local symbol set
        // of the section with that Index.
        var itemsBySection = items.GroupBy(id => id.Visibility).ToDictionary(g => g.Key);
        // A header of type 9 or 4 points through Info to the section it relocates. Out-of-range
        // targets are ignored, and a later header for the same target replaces an earlier one.
        foreach (var ph in programHeaders)
        {
            if (ph.Type == 9 || ph.Type == 4)
                if ((uint) ph.Info < programHeaders.Length)
                    segments[(int) ph.Info] = ph;
        }

        // The global index gets every symbol. A section with no symbols gets a SymbolIndex built
        // from null, which is empty.
        this.Symbols = new SymbolIndex(items);
        this.Sections = programHeaders.ArraySelect(ph => new ImageSection(this, ph, segments.GetOrDefault(ph.Index), itemsBySection.GetOrDefault(ph.Index)));
    }

    /// <summary>
    /// A section qualifies only when it has a paired relocation header whose read gave a non-null
    /// array. Calling this loads the relocations of every such section.
    /// </summary>
    public ImageSection[] GetNamedSections() => Sections.ArrayWhere(s => s.Relocations != null);

    public ImageSection GetSection(int index) => Sections.TryGet(index);

    public SectionLocation GetRelocationTarget(ElfRelocation r, ulong targetValue, bool resolveItem = false)
    {
        // Only the two absolute ARM types pass targetValue through as an added offset; every other
        // type resolves to the symbol's own position.
        ElfTools.ElfRelocations.ARMRelocationType type = (ElfTools.ElfRelocations.ARMRelocationType) r.Type;
        ulong abs = 0;
        if (type == ElfTools.ElfRelocations.ARMRelocationType.R_ARM_ABS32 || type == ElfTools.ElfRelocations.ARMRelocationType.R_ARM_ABS32_NOI)
            abs = targetValue;
        // The relocation's symbol is looked up in the global index by its symbol index.
        return this.ResolveEntry(this.Symbols.FindById(r.SymbolIndex), abs, resolveItem);
    }

    public SectionLocation ResolveEntry(SymbolEntry item, ulong dirOfs, bool resolveItem = false)
    {
        // The symbol's Visibility is taken as its section index. A symbol with no matching section
        // gives an invalid location.
        ImageSection s = GetSection(item.Visibility);
        if (s == null)
            return default(SectionLocation);
        // For example, a symbol at 0x1040 in a section at 0x1000 with dirOfs 8 gives offset 0x48.
        // The constructor then clamps offset and length to the section size.
        ulong diff = item.Address - s.Address + dirOfs;
        return new SectionLocation(s, diff, resolveItem ? (ulong) item.Size : ulong.MaxValue);
    }

    public SectionLocation FindContaining(ulong v)
    {
        // The first section whose header contains v wins, and the location runs to the end of that
        // section.
        foreach (var sec in Sections)
            if (sec.Header.Contains(v))
                return new SectionLocation(sec, v - sec.Address, ulong.MaxValue);
        return default(SectionLocation);
    }

    /// <summary>
    /// Stores symbols by their Index, either in a dense array or in a dictionary. It also builds
    /// name, address and sorted-address lookups on first use.
    /// </summary>
    public class SymbolIndex
    {
        private readonly SymbolEntry[] _items;
        private readonly Dictionary<int, SymbolEntry> _dictionary;
        private Dictionary<ulong, SymbolEntry> _itemsByAddress;
        private Dictionary<string, SymbolEntry> _namedItems;
        private SymbolEntry[] _sortedItems;
        private SymbolEntry[] _sortedSizedItems;
        /// <summary>
        /// In array mode this enumerates every slot, including slots that no symbol filled.
        /// </summary>
        public IEnumerable<SymbolEntry> Symbols => (IEnumerable<SymbolEntry>)_items ?? _dictionary.Values;
        public SymbolIndex(IEnumerable<SymbolEntry> symbols)
        {
            if (symbols == null)
            {
                _items = new SymbolEntry[0];
                return;
            }
            int count = 0, id = 0;

            foreach (var i in symbols)
            {
                count = Math.Max(count, i.Index);
                id++;
            }

            // Array storage is chosen when the number of symbols exceeds half the largest Index.
            // For example, a largest Index of 100 with 60 symbols gives a 101-slot array, while 30
            // symbols gives a dictionary.
            if (id > (count / 2))
            {
                _items = new SymbolEntry[count + 1];
                foreach (var i in symbols)
                    _items[i.Index] = i;
            }
            else
            {
                _dictionary = symbols.ToOverridingDictionary(i => i.Index);
            }
        }

        public SymbolEntry FindByName(string name)
        {
            if (_namedItems == null)
                _namedItems = this.Symbols.Where(i => i.Name != null).ToOverridingDictionary(i => i.Name);
            return _namedItems.GetOrDefault(name);
        }

        public SymbolEntry FindByAddress(ulong address)
        {
            if (_itemsByAddress == null)
                _itemsByAddress = this.Symbols.ToOverridingDictionary(i => i.Address);

            return _itemsByAddress.GetOrDefault(address);
        }

        SymbolEntry[] GetSorted(bool sizedOnly)
        {
            // The sized list drops zero-size and unnamed symbols. Each sorted list is built once
            // and reused.
            if (sizedOnly)
            {
                if (_sortedSizedItems == null)
                    _sortedSizedItems = this.Symbols.Where(i => i.Size > 0 && i.Name != null).OrderBy(i => i.Address).ToArray();
                return _sortedSizedItems;
            }
            else
            {
                if (_sortedItems == null)
                    _sortedItems = this.Symbols.OrderBy(i => i.Address).ToArray();
                return _sortedItems;
            }
        }

        public SymbolEntry FindContainingSymbol(ulong virtualAddress, bool dataOnly = false)
        {
            // The dataOnly flag selects the sized-only list.
            var coll = GetSorted(dataOnly);
            var probe = new SymbolEntry {  Address = virtualAddress };
            int ndx = Array.BinarySearch(coll, probe, AddressComparer.Instance);
            SymbolEntry prevItem;
            if (ndx >= 0)
                return coll[ndx];
            // ~ndx is the insertion point, so coll[ndx - 1] is the last symbol starting below the
            // address. For example, with symbols at 0x100 (size 0x20) and 0x200, a query for 0x110
            // returns the first one, and a query for 0x150 returns default.
            ndx = ~ndx;
            if (ndx > 0 && ndx <= coll.Length)
            {
                prevItem = coll[ndx - 1];
                if (prevItem.Contains(virtualAddress))
                    return prevItem;
            }
            prevItem = default(SymbolEntry);
            return prevItem;
        }

        private class AddressComparer : IComparer<SymbolEntry>
        {
            public static readonly AddressComparer Instance = new AddressComparer();

            public int Compare(SymbolEntry x, SymbolEntry y)
            {
                return x.Address.CompareTo(y.Address);
            }
        }

        public SymbolEntry FindById(int v)
        {
            if (_items != null)
                return _items.TryGet(v);

            return _dictionary.GetOrDefault(v);
        }

    }

    /// <summary>
    /// Key of the ResolveSymbol map; struct equality compares both fields.
    /// </summary>
    private struct SymbolKey
    {
        public readonly int SectionIndex;
        public readonly ulong Offset;

        public SymbolKey(int s, ulong o)
        {
            this.SectionIndex = s;
            this.Offset = o;
        }

        public override string ToString()
        {
            return $"(#{this.SectionIndex}, 0x{this.Offset:x8})";
        }
    }
    /// <summary>
    /// One section of the image, with its optional relocation header and its local symbols.
    /// Contents and Relocations are read from the owner's image on first access.
    /// </summary>
    public class ImageSection
    {
        public readonly ObjectFile.ElfEncoding Header;
        public readonly ObjectFile.ElfEncoding RelocationHeader;
        public readonly ImageMap Owner;
        public readonly SymbolIndex Symbols;
        private bool _relocationsLoaded;
        private ElfRelocation [] _relocations;
        private byte[] _data;
        private Dictionary<ulong, ElfRelocation> _relocationsByAddess;

        public ImageSection(ImageMap owner, ObjectFile.ElfEncoding header, ObjectFile.ElfEncoding relocationHeader, IEnumerable<SymbolEntry> localItems)
        {
            this.Owner = owner;
            this.Header = header;
            this.RelocationHeader = relocationHeader;
            this.Symbols = new SymbolIndex(localItems);
        }

        public ulong Address {
            get { return Header.Address; }
        }
        public string Name => Header.Name;

        public override string ToString()
        {
            return $"{Name} [#{Header.Index}]";
        }

        public ElfRelocation [] Relocations
        {
            get
            {
                // The flag allows only one read attempt, so a null result is kept rather than read
                // again.
                if (!this._relocationsLoaded && this.RelocationHeader != null)
                {
                    this._relocationsLoaded = true;
                    _relocations = this.Owner.Image.ReadRelocations(this.RelocationHeader);
                }
                return _relocations;
            }
        }

        public byte[] Contents
        {
            get
            {
                // A null result from LoadSection is not cached, so the next access tries again.
                if (_data == null)
                    _data = this.Owner.Image.LoadSection(this.Header);
                return _data;
            }
        }

        public IEnumerable<ElfRelocation> GetRelocationsFor(SymbolEntry item)
        {
            // Relocation offsets are section-relative, so the section address is added before
            // testing the symbol's absolute range. With no relocations the result is empty.
            return Relocations?.Where(r => item.Contains(r.Offset + this.Address)) ?? new ElfRelocation[0];
        }

        public bool TryGetRelocation(ulong addr, out ElfRelocation r)
        {
            // Keyed by section-relative offset, which is the offset GetSpan passes in.
            if (_relocationsByAddess == null && Relocations != null)
                _relocationsByAddess = Relocations.ToOverridingDictionary(x => x.Offset);
            if (_relocationsByAddess == null)
            {
                r = default(ElfRelocation);
                return false;
            }
            return _relocationsByAddess.TryGetValue(addr, out r);
        }

        public SectionLocation ToEntryRef(SymbolEntry item)
        {
            // Converts the symbol's absolute address to a section offset, with the length set to
            // the symbol size.
            return new SectionLocation(this, item.Address - Address, item.Size);
        }

        public SectionLocation MakeRange(ulong offset, ulong length)
        {
            return new SectionLocation(this, offset, length);
        }
    }

    public struct SectionLocation
    {
        public readonly ImageSection Section;
        public readonly ulong Offset;
        public readonly ulong Length;

        /// <summary>
        /// Offset and Length are clamped to the section size. For example, a size of 0x100 with
        /// offset 0x120 gives Offset 0x100 and Length 0.
        /// </summary>
        public SectionLocation(ImageSection section, ulong sectionOffset, ulong symbolLength)
        {
            this.Section = section;
            this.Offset = Math.Min(sectionOffset, section.Header.Size);
            // Length is limited to the bytes remaining after the clamped Offset.
            this.Length = Math.Min(symbolLength, this.Section.Header.Size - this.Offset);
        }

        public bool IsValid => Section != null;

        [System.Runtime.CompilerServices.SpecialName]
        public static SectionLocation Advance(SectionLocation v, uint b)
        {
            // The constructor clamps the moved window again to the section.
            return new SectionLocation(v.Section, v.Offset + b, v.Length - b);
        }

        public override string ToString()
        {
            return $"{this.Section?.Name} + 0x{Offset}";
        }

        ByteSpan GetSpan(ref int offset, int byteCount, bool matchRelocation, out ElfRelocation relocation)
        {
            relocation = default(ElfRelocation);
            // The read position is Offset plus the caller's offset. A negative value, or one that
            // wraps past int.MaxValue, is rejected.
            int ofs = (int) (Offset) + offset;
            if (this.Section == null || offset < 0 || ofs < 0 || ofs < offset)
                return default(ByteSpan);
            byte[] buf = this.Section.Contents;
            // Bounds are checked against the whole section contents, not against Length.
            if (ofs > buf.Length || ofs + byteCount > buf.Length)
                return default(ByteSpan);
            // The caller's offset advances only after a successful bounds check, so consecutive
            // reads walk forward.
            offset += byteCount;
            if (matchRelocation)
                if (!this.Section.TryGetRelocation((ulong) ofs, out relocation))
                    relocation = default(ElfRelocation);
            return new ByteSpan
            {
                Bytes = buf,
                Start = ofs
            };
        }

        public bool TryReadUInt32(ref int offset, out uint val, out ElfRelocation relocation)
        {
            ByteSpan span = GetSpan(ref offset, 4, true, out relocation);
            if (span.Bytes == null)
            {
                val = 0;
                return false;
            }
            // BitConverter reads the four bytes in the host's byte order.
            val = BitConverter.ToUInt32(span.Bytes, span.Start);
            return true;
        }

        public bool TryReadUInt32At(int ofs, out uint val)
        {
            ElfRelocation dummy;
            // The offset is relative to this location's Offset, and any relocation found is
            // discarded.
            return TryReadUInt32(ref ofs, out val, out dummy);
        }

        public string ReadString(int offset = 0, System.Text.Encoding encoding = null)
        {
            byte[] buf = this.Section?.Contents;
            if (buf == null)
                return null;
            int start = (int) (Offset) + offset;
            int i = start;
            // The loop stops just past the first NUL, or at the end of the buffer. TrimEnd then
            // removes that NUL from the decoded text.
            while (i < buf.Length && buf[i++] != 0)
            {
            }
            return (encoding ?? System.Text.Encoding.UTF8).GetString(buf, start, i - start).TrimEnd('\0');
        }

        public bool IsSameAs(SectionLocation v)
        {
            // Length is ignored; only section identity and offset are compared.
            return Section == v.Section && this.Offset == v.Offset;
        }

        private struct ByteSpan
        {
            public byte[] Bytes;
            public int Start;
        }
    }
}
