/*
 * Pulls gcov coverage structures out of ELF object files and turns each one into a self-contained
 * byte buffer with its own relocation list and symbol table, then writes them to side files.
 * DetachObjects drives the work for each object. ExtractFromELF loads the image, and
 * GetAllCoverageStructs finds candidate gcov_info structures through relocations to __gcov_init or
 * __gcov_exit. ProcessGcovInfo and ProcessGcovFunctionInfo check each field and copy the bytes
 * into a CoverageBlockBuilder, whose Build yields a DetachedCoverageBlock. The blocks are
 * serialized after a magic prefix, and LoadBlocks checks that prefix before reading them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

public partial class GcovDetacher
{
    /// <summary>
    /// Written at the start of every .sc0 file and compared byte by byte in LoadBlocks, so changing
    /// it makes existing files fail to load.
    /// </summary>
    private static readonly byte[] gcov_magic_detached_v1 = System.Text.Encoding.UTF8.GetBytes("XXDETACHEDCOVERAGEv100");

    /// <summary>
    /// Carries both progress text and errors. Error forwards to it and does nothing when no handler
    /// is attached.
    /// </summary>
    public event Action<string> Message;

    void Error(string message) { Message?.Invoke(message); }

    /// <summary>
    /// Formats the owner, the field and the raw word in hex, and adds the symbol index when the
    /// word carried a relocation. For example, gcov_info, next and 5 give "Unexpected
    /// gcov_info::next: 0x00000005 ".
    /// </summary>
    private void ReportError(string ownerName, string fieldName, uint entry_va, ElfRelocation entry_target)
    {
        string msg = string.Format("Unexpected {0}::{1}: 0x{2:x8} ", ownerName, fieldName, entry_va);
        if (entry_target.HasTarget)
            msg += string.Format(" [-> #{0}]", entry_target.SymbolIndex);
        Error(msg);
    }

    /// <summary>
    /// Reads the words of one gcov_fn_info in order: key, ident, lineno_checksum, cfg_checksum,
    /// ctrs[0].num and ctrs[0].values. Key and values must carry relocations and the other four
    /// must not. Key must lead back to the gcov_info being processed. On success the bytes read so
    /// far are appended to entry, key is redirected to infoPtr, and values becomes a named symbol
    /// reference.
    /// </summary>
    private bool ProcessGcovFunctionInfo(ImageMap dataLayout, ImageMap.SectionLocation symbol, ImageMap.SectionLocation entrySymbol, CoverageBlockBuilder entry, CoverageBlockBuilder.BufferPosition infoPtr, out CoverageBlockBuilder.BufferPosition infoPtrLocation)
    {
        int p = 0;
        // Set first because the out parameter must be assigned on every early return.
        infoPtrLocation = new CoverageBlockBuilder.BufferPosition();

        uint value; ElfRelocation link;
        if (!entrySymbol.TryReadUInt32(ref p, out value, out link) || !link.HasTarget)
        {
            ReportError("gcov_fn_info", "key", value, link);
            return false;
        }

        // Resolving the key's relocation must give the same gcov_info symbol. Otherwise this
        // fn_info belongs to another structure and is rejected.
        var key = dataLayout.GetRelocationTarget(link, value, false);
        if (!key.IsSameAs(symbol))
        {
            Error("Unexpected gcov_fn_info::key: " + key.ToString());
            return false;
        }

        foreach (var fn in new[] { "ident", "lineno_checksum", "cfg_checksum" })
            if (!entrySymbol.TryReadUInt32(ref p, out value, out link) || link.HasTarget)
            {
                ReportError("gcov_fn_info", fn, value, link);
                return false;
            }

        uint nCounters;
        if (!entrySymbol.TryReadUInt32(ref p, out nCounters, out link) || link.HasTarget)
        {
            ReportError("gcov_fn_info", "ctrs[0].num", value, link);
            return false;
        }

        // Remembers where the values pointer sits so a symbol reference can replace it after
        // copying.
        var valuesOffset = p;
        if (!entrySymbol.TryReadUInt32(ref p, out value, out link) || !link.HasTarget)
        {
            ReportError("gcov_fn_info", "ctrs[0].values", value, link);
            return false;
        }

        // First finds the relocation's symbol by index, then resolves it with the stored word as
        // addend to get a named symbol.
        var valuesSymbol = dataLayout.Symbols.FindById(link.target_struc_index);
        valuesSymbol = dataLayout.ResolveSymbol(valuesSymbol, value, true);
        if (valuesSymbol.Name == null)
        {
            Error("Failed to resolve target symbol name for " + link.ToString());
            return false;
        }

        // Each counter takes 8 bytes, so 5 counters need 40. A symbol of size 0 is accepted
        // without this check.
        var size = (int)nCounters * 8;
        if (valuesSymbol.Size != 0 && (int)valuesSymbol.Size < size)
        {
            Error(string.Format("Mismatching counter symbol size: {0}, expected {1}", valuesSymbol.Size, size));
            return false;
        }

        // Copies from the start of the fn_info through the values pointer, which is the span p has
        // advanced over.
        infoPtrLocation = entry.AppendBytes(entrySymbol.Section.Contents, (int)entrySymbol.Offset, p);
        // The key at offset 0 now holds the buffer offset of the copied gcov_info and is marked as
        // a Block relocation.
        entry.AddBlockReference(infoPtrLocation, 0, infoPtr);
        entry.AddSymbolReference(infoPtrLocation, valuesOffset, valuesSymbol.Name, size);
        return true;
    }

    /// <summary>
    /// Checks gcov_info fields in order. Version and stamp must be nonzero and next must be zero.
    /// Filename must point at a string ending in .gcda. The merge pointer count depends on the
    /// version. n_functions must be nonzero and functions must be relocated. The header, filename,
    /// each fn_info and a pointer array are appended to one builder. Returns null at the first
    /// failed check.
    /// </summary>
    private CoverageBlockBuilder ProcessGcovInfo(ImageMap dataLayout, ImageMap.SectionLocation symbol)
    {
        int p = 0;
        // A new builder per gcov_info, so every offset in it is relative to this block.
        var entry = new CoverageBlockBuilder();

        Error(string.Format("Checking if {0} is a valid gcov_info block...", symbol));

        uint value; ElfRelocation link;

        if (!symbol.TryReadUInt32(ref p, out value, out link) || (value == 0 || link.HasTarget))
        {
            ReportError("gcov_info", "version", value, link);
            return null;
        }

        // The version word's bytes go to ParseVersion, and the result picks how many merge slots
        // follow.
        var version = DetachedCoverageBlock.ParseVersion(BitConverter.GetBytes(value));


        if (!symbol.TryReadUInt32(ref p, out value, out link) || (value != 0 || link.HasTarget))
        {
            ReportError("gcov_info", "next", value, link);
            return null;
        }

        if (!symbol.TryReadUInt32(ref p, out value, out link) || (value == 0 || link.HasTarget))
        {
            ReportError("gcov_info", "stamp", value, link);
            return null;
        }

        // Offset of the filename pointer, which is 12 after the version, next and stamp words. It
        // is later patched to the copied string.
        var placeholderOffset1 = p;
        if (!symbol.TryReadUInt32(ref p, out value, out link) || !link.HasTarget)
        {
            ReportError("gcov_info", "filename", value, link);
            return null;
        }

        var filenameSymbol = dataLayout.GetRelocationTarget(link, value, false);
        var filename = filenameSymbol.ReadString(0, null);
        if (filename?.EndsWith(".gcda", StringComparison.InvariantCultureIgnoreCase) != true)
        {
            Error("Invalid gcda filename: " + filename);
            return null;
        }

        // Merge pointers follow the filename pointer at 4 bytes each, so merge[i] sits at
        // placeholderOffset2 + i * 4.
        var placeholderOffset2 = p;

        string[] mergeFuncNames = new string[VersionComparer.Compare(version, "10.0", false) >= 0 ? 8 : 9];

        for (int i = 0; i < mergeFuncNames.Length; i++)
        {
            // A zero slot without relocation counts as an empty merge entry. Any nonzero word must
            // be relocated.
            if (!symbol.TryReadUInt32(ref p, out value, out link) || (value != 0 && !link.HasTarget))
            {
                ReportError("gcov_info", string.Format("merge[{0}]", i), value, link);
                return null;
            }
            // The name can come back null when resolution fails. Such slots are skipped when name
            // references are added.
            mergeFuncNames[i] = dataLayout.ResolveSymbol(dataLayout.Symbols.FindById(link.target_struc_index), value, true).Name;
        }

        uint nFuncs;
        if (!symbol.TryReadUInt32(ref p, out nFuncs, out link) || nFuncs == 0 || link.HasTarget)
        {
            ReportError("gcov_info", "n_functions", value, link);
            return null;
        }

        // Offset of the functions pointer, later pointed at the copied pointer array.
        var functionArrayOffset = p;

        if (!symbol.TryReadUInt32(ref p, out value, out link) || !link.HasTarget)
        {
            ReportError("gcov_info", "functions", value, link);
            return null;
        }

        // The builder is empty here, so the header copy starts at buffer offset 0 and runs through
        // the functions pointer.
        var gcovInfoPtr = entry.AppendBytes(symbol.Section.Contents, (int)symbol.Offset, p);
        // Appends the filename with a trailing NUL and stores its offset in the filename pointer.
        // That is the word at offset 12 that SourceFileName looks up.
        entry.AddBlockReference(gcovInfoPtr, placeholderOffset1, entry.AppendAll(Encoding.UTF8.GetBytes(filename + "\0")));

        for (int i = 0; i < mergeFuncNames.Length; i++)
            if (mergeFuncNames[i] != null)
                entry.AddNameReference(gcovInfoPtr, placeholderOffset2 + i * 4, mergeFuncNames[i]);

        // Target of the functions pointer, read as nFuncs relocated 32-bit pointers to
        // gcov_fn_info.
        var functions = dataLayout.GetRelocationTarget(link, value, false);
        List<CoverageBlockBuilder.BufferPosition> infoPtrLocations = new List<CoverageBlockBuilder.BufferPosition>();

        int functionPos = 0;
        for (uint i = 0; i < nFuncs; i++)
        {
            if (!functions.TryReadUInt32(ref functionPos, out value, out link) || !link.HasTarget)
            {
                ReportError("gcov_info", string.Format("functions[{0}]", i), value, link);
                return null;
            }

            var infoPtr = dataLayout.GetRelocationTarget(link, value, false);
            // Each fn_info is appended after everything copied so far, and its key is linked back
            // to the header at gcovInfoPtr.
            if (!ProcessGcovFunctionInfo(dataLayout, symbol, infoPtr, entry, gcovInfoPtr, out var infoPtrLocation))
            {
                Error(string.Format("Invalid function #{0}", i));
                return null;
            }
            infoPtrLocations.Add(infoPtrLocation);
        }

        // Reserves 4 zero bytes per function. Each slot is then patched with the offset of that
        // function's copied fn_info, and the header's functions pointer is redirected to this
        // array.
        var zeroTerminatedPtrLoc = entry.AppendAll(new byte[infoPtrLocations.Count * 4]);
        entry.AddBlockReference(gcovInfoPtr, functionArrayOffset, zeroTerminatedPtrLoc);

        for (int i = 0; i < infoPtrLocations.Count; i++)
            entry.AddBlockReference(zeroTerminatedPtrLoc, i * 4, infoPtrLocations[i]);

        return entry;
    }

    /// <summary>
    /// Returns locations in .data-prefixed sections that are referenced from functions which also
    /// reference __gcov_init or __gcov_exit. structFuncsByIndex receives those functions whose
    /// other relocations all target __gcov_init, or __gcov_exit for exit-flagged functions.
    /// </summary>
    System.Collections.Generic.HashSet<ImageMap.SectionLocation> GetAllCoverageStructs(ImageMap dataLayout, out Dictionary<int, SymbolEntry> structFuncsByIndex)
    {
        var result = new System.Collections.Generic.HashSet<ImageMap.SectionLocation>();
        structFuncsByIndex = new Dictionary<int, SymbolEntry>();

        var __gcov_init = dataLayout.Symbols.FindByName("__gcov_init");
        var __gcov_exit = dataLayout.Symbols.FindByName("__gcov_exit");
        // Without __gcov_init both results stay empty. __gcov_exit is optional, and index 0 is
        // treated as absent.
        if (__gcov_init.Name == null)
            return result;

        foreach (ImageMap.ImageSection dataSection in dataLayout.GetNamedSections())
        {
            // Maps each function to true when the last __gcov_init or __gcov_exit relocation found
            // in it targets __gcov_exit.
            var funcsByIndex = new Dictionary<SymbolEntry, bool>();

            foreach (var link in dataSection.Relocations)
            {
                bool isInit = link.target_struc_index == __gcov_init.Index;
                bool isExit = __gcov_exit.Index != 0 && link.target_struc_index == __gcov_exit.Index;
                if (!isInit && !isExit)
                    continue;
                // The relocation's section offset plus the section address gives the absolute call
                // site, which finds the enclosing function.
                var f = dataSection.Symbols.FindContainingSymbol(link.target_offset + dataSection.Address, true);
                if (f.Name != null)
                {
                    funcsByIndex[f] = !isInit;
                }
            }

            //Now enumerate all structures referencing each of the funcs one by one
            foreach (var fn in funcsByIndex)
            {
                var f = fn.Key;
                var isExitFunc = fn.Value;
                bool allLinksMatch = true;
                foreach (var link in dataSection.GetRelocationsFor(f))
                {
                    var x = link.target_offset;
                    // The word stored in place at the relocation site is used as the addend when
                    // resolving the target.
                    var addr = BitConverter.ToUInt32(dataSection.Contents, (int)x);

                    var ownerSymbol = dataLayout.GetRelocationTarget(link, addr, false);
                    var objSection = ownerSymbol.Section;
                    // A target inside a .data section is taken as a gcov_info candidate. The
                    // HashSet drops duplicates when several functions reference the same
                    // structure.
                    if (objSection != null && objSection.Name?.StartsWith(".data") == true)
                    {
                        result.Add(ownerSymbol);
                        continue;
                    }

                    if (link.target_struc_index != __gcov_init.Index)
                    {
                        if (!isExitFunc || link.target_struc_index != __gcov_exit.Index)
                            allLinksMatch = false;
                        continue;
                    }
                }
                if (allLinksMatch)
                    structFuncsByIndex[f.Index] = f;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns an empty array when the ELF fails to load. Each candidate is processed separately,
    /// and an exception is reported through Message and skips only that candidate.
    /// </summary>
    public DetachedCoverageBlock[] ExtractFromELF(string elf, Dictionary<string, GcovSectionHash> gcovSectionHashes)
    {
        List<DetachedCoverageBlock> result = new List<DetachedCoverageBlock>();

        using (var image = new DwarfReader(elf, ObjectFile.LoadOptions.LoadSymbols, (NamedAddress[])null))
        {
            if (!image.LoadSucceeded)
                return new DetachedCoverageBlock[0];

            var imageOptions = ReadOptions.Raw;
            imageOptions.ClearArmBit = true;
            imageOptions.IncludeEmptyNames = true;
            var dataLayout = new ImageMap(image, imageOptions);

            // The set holds candidate structures and the out dictionary holds registration
            // functions, despite the local variable names.
            var structFuncsByIndex = GetAllCoverageStructs(dataLayout, out var offsetsByFuncIndex);
            int count = 0;
            foreach (var entrySymbol in structFuncsByIndex)
            {
                try
                {
                    var gcovInfo = ProcessGcovInfo(dataLayout, entrySymbol);
                    if (gcovInfo != null)
                    {
                        result.Add(gcovInfo.Build());
                        count++;
                    }
                }
                catch (Exception ex)
                {
                    Error(ex.Message);
                }
            }

            if (count > 0 && gcovSectionHashes != null)
            {
                foreach (ImageMap.ImageSection section in dataLayout.Sections)
                {
                    if (section.Name.StartsWith(".init_array") || section.Name.StartsWith(".fini_array"))
                    {
                        var matchingLinks = MeldeTia.Tools.DataExtensions.ArrayWhere(section.Relocations, x => offsetsByFuncIndex.ContainsKey(x.target_struc_index));
                        // Requires a non-empty section whose every relocation targets a
                        // registration function, so arrays mixed with other entries are left
                        // alone.
                        if (matchingLinks.Length != 0 && matchingLinks.Length == section.Relocations.Length)
                        {
                            // Only the key is used later. DetachObjects renames sections whose
                            // names appear in this dictionary.
                            gcovSectionHashes[section.Name] = default(GcovSectionHash);
                        }
                    }
                }
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// FileCount counts existing input objects, including up-to-date skipped ones. BlockCount
    /// counts only blocks extracted in this run.
    /// </summary>
    public struct DetachSummary
    {
        public int FileCount;
        public int BlockCount;
        public override string ToString()
        {
            return string.Format("Detached {0} coverage information blocks from {1} object files.", BlockCount, FileCount);
        }
    }

    public const string DetachedExtension = ".sc0";
    public const string ListExtension = ".sclist";

    /// <summary>
    /// For each existing object after splitting on semicolons and expanding wildcards, writes an
    /// .sc0 file next to it. Every such .sc0 path, including skipped ones, is listed in a file at
    /// targetPath with the .sclist extension. Paths that do not exist are ignored and not counted.
    /// </summary>
    public DetachSummary DetachObjects(string targetPath, IEnumerable<string> sources, Options flags)
    {
        List<string> coverageFiles = new List<string>();
        DetachSummary stats = new DetachSummary();
        foreach (var obj in FileHelper.ExpandWildcardFiles(FileHelper.SplitSemicolonEntries(sources)))
        {
            if (File.Exists(obj))
            {
                string cf = Path.ChangeExtension(obj, DetachedExtension);
                coverageFiles.Add(cf);
                stats.FileCount++;
                // In incremental mode, an .sc0 no older than its object is kept as is, but it is
                // still listed and counted in FileCount.
                if ((flags & Options.IncrementalBuild) != 0 && File.Exists(cf) && File.GetLastWriteTime(cf) >= File.GetLastWriteTime(obj))
                    continue;
                Dictionary<string, GcovSectionHash> hashes = null;
                if ((flags & Options.RestoreGcovCheck) != 0)
                    hashes = new Dictionary<string, GcovSectionHash>();
                var attachedCoverage = ExtractFromELF(obj, hashes) ?? new DetachedCoverageBlock[0];
                stats.BlockCount += attachedCoverage.Length;
                if (hashes != null && hashes.Count > 0)
                {
                    // Saving the object changes its timestamp. Restoring it keeps the object no
                    // newer than the .sc0 written next, so later incremental runs skip it.
                    var df = File.GetLastWriteTime(obj);
                    var dixFile = new ElfFile(obj, ObjectFile.LoadOptions.LoadSymbols);
                    foreach (var section in dixFile.Sections)
                    {
                        if (hashes.TryGetValue(section.Name, out var hash))
                        {
                            // The new name no longer starts with .init_array or .fini_array.
                            dixFile.RenameSection(section, ".detached." + section.Name);
                        }
                    }
                    dixFile.Save(null);
                    File.SetLastWriteTime(obj, df);
                }

                var pickledData = ObjectSerializer.Serialize(new SerializedBlocks { Blocks = attachedCoverage }, ObjectSerializer.SerializerOptions.None);
                // FileMode.Create truncates any earlier file. The layout is the magic prefix
                // followed by the serialized blocks, as LoadBlocks expects.
                using (var fs = new System.IO.FileStream(cf, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
                {
                    fs.Write(gcov_magic_detached_v1, 0, gcov_magic_detached_v1.Length);
                    fs.Write(pickledData, 0, pickledData.Length);
                }
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
        File.WriteAllLines(Path.ChangeExtension(targetPath, ListExtension), coverageFiles.ToArray());
        return stats;
    }

    /// <summary>
    /// Throws when the file is shorter than the magic prefix or any prefix byte differs. Otherwise
    /// deserializes from just past the prefix.
    /// </summary>
    public static DetachedCoverageBlock[] LoadBlocks(string file)
    {
        var bytes = File.ReadAllBytes(file);
        if (bytes.Length < gcov_magic_detached_v1.Length)
            throw new System.Exception("Invalid " + file);
        for (int i = 0; i < gcov_magic_detached_v1.Length; i++)
            if (bytes[i] != gcov_magic_detached_v1[i])
                throw new System.Exception("Invalid " + file);

        var result = RawBlockReader.Deserialize<SerializedBlocks>(bytes, gcov_magic_detached_v1.Length, ObjectSerializer.SerializerOptions.None);
        return result.Blocks;
    }

    private struct SerializedBlocks
    {
        public DetachedCoverageBlock[] Blocks;
    }

    /// <summary>
    /// Builds one flat byte buffer. Words already appended are later overwritten with either buffer
    /// offsets (Block relocations) or symbol table indices (String relocations). A word must be
    /// appended before it is patched, because patching writes through the list indexer.
    /// </summary>
    private class CoverageBlockBuilder
    {
        private List<byte> data = new List<byte>();
        private List<DetachedCoverageBlock.Relocation> relocations = new List<DetachedCoverageBlock.Relocation>();
        private List<DetachedCoverageBlock.SymbolEntry> symbols = new List<DetachedCoverageBlock.SymbolEntry>();
        private Dictionary<string, int> symbolIndices = new Dictionary<string, int>();

        public BufferPosition AppendBytes(byte[] source, int offset, int length)
        {
            var position = new BufferPosition { Offset = data.Count };
            // Clamps to the bytes available. With a 10-byte source, offset 8 and length 4, it
            // copies 2. An offset past the end copies nothing but still returns the current
            // position.
            int count = Math.Min(length, source.Length - offset);
            if (count < 0)
                count = 0;
            for (int i = 0; i < count; i++)
                data.Add(source[offset + i]);
            return position;
        }

        public BufferPosition AppendAll(byte[] source)
        {
            return AppendBytes(source, 0, source.Length);
        }

        /// <summary>
        /// Overwrites bytes that were already appended, in BitConverter's host byte order.
        /// </summary>
        private void WriteInt32(int offset, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            for (int i = 0; i < bytes.Length; i++)
                data[i + offset] = bytes[i];
        }

        /// <summary>
        /// Writes the target's buffer offset into the word and records its absolute position as a
        /// Block relocation.
        /// </summary>
        public void AddBlockReference(BufferPosition block, int offset, BufferPosition target)
        {
            WriteInt32(block.Offset + offset, target.Offset);
            relocations.Add(new DetachedCoverageBlock.Relocation(DetachedCoverageBlock.RelocationKind.Block, block.Offset + offset));
        }

        /// <summary>
        /// Writes the symbol table index into the word and records it as a String relocation.
        /// </summary>
        private void AddSymbol(int offset, string name, int size)
        {
            int index;
            if (!symbolIndices.TryGetValue(name, out index))
            {
                index = symbols.Count;
                symbols.Add(new DetachedCoverageBlock.SymbolEntry { Name = name, Size = size });
            }
            WriteInt32(offset, index);
            relocations.Add(new DetachedCoverageBlock.Relocation(DetachedCoverageBlock.RelocationKind.String, offset));
        }

        public void AddNameReference(BufferPosition block, int offset, string name)
        {
            // Size -1 marks a name-only entry, which SymbolEntry reports through HasNoSize.
            AddSymbol(block.Offset + offset, name, -1);
        }

        public void AddSymbolReference(BufferPosition block, int offset, string name, int size)
        {
            AddSymbol(block.Offset + offset, name, size);
        }

        public DetachedCoverageBlock Build()
        {
            return new DetachedCoverageBlock { Data = data.ToArray(), Symbols = symbols.ToArray(), Relocations = relocations.ToArray() };
        }

        public struct BufferPosition
        {
            public int Offset;
            public override string ToString() { return Offset.ToString(); }
        }
    }
}

/// <summary>
/// Holds copied gcov bytes, the positions of words that need patching, and the symbols those words
/// refer to by index.
/// </summary>
public struct DetachedCoverageBlock
{
    public byte[] Data;
    public Relocation[] Relocations;
    public SymbolEntry[] Symbols;

    /// <summary>
    /// Position of the filename pointer in a block built by ProcessGcovInfo, right after the
    /// version, next and stamp words.
    /// </summary>
    private const uint ExpectedContentOffset = 12;

    /// <summary>
    /// Returns "???" for null or fewer than 4 bytes. For bytes[3] 'B', bytes[2] '2' and bytes[1]
    /// '0', major is 1*10+2 = 12 and minor is 0, giving "12.0".
    /// </summary>
    public static string ParseVersion(byte[] versionBytes)
    {
        if (versionBytes == null || versionBytes.Length < 4)
            return "???";
        int major = ((versionBytes[3] - 'A') * 10) + (versionBytes[2] - '0');
        int minor = versionBytes[1] - '0';
        return string.Format("{0}.{1}", major, minor);
    }

    public string Version => ParseVersion(Data);

    public bool IsComplete => Data != null && Relocations != null && Symbols != null;

    /// <summary>
    /// Returns null when Data is missing or the offset plus 4 reaches the end of Data.
    /// </summary>
    public int? ReadInt32(Relocation target)
    {
        if (Data == null || target.Offset + 4 >= Data.Length)
            return null;
        return BitConverter.ToInt32(Data, (int)target.Offset);
    }

    public string SourceFileName
    {
        get
        {
            // Finds the Block relocation at offset 12, reads the string offset stored there, and
            // scans to the next NUL.
            Relocation? link = Relocations?.FirstOrDefault(x => x.Offset == ExpectedContentOffset);
            if (Data != null && link.HasValue && link.Value.Kind == RelocationKind.Block && link.Value.Offset < Data.Length)
            {
                var offset = ReadInt32(link.Value) ?? 0;
                int i = offset;
                for (; i < Data.Length && Data[i] != 0; i++)
                    ;
                return Encoding.UTF8.GetString(Data, offset, i - offset).TrimEnd('\0');
            }
            return null;
        }
    }

    public override string ToString()
    {
        return SourceFileName ?? base.ToString();
    }

    /// <summary>
    /// Packs the kind into the top 4 bits and the offset into the low 28. String at offset 0x20
    /// gives 0x10000020, and offsets above 0x0FFFFFFF lose their high bits.
    /// </summary>
    public struct Relocation
    {
        public uint Value;

        public uint Offset => Value & 0x0FFFFFFF;

        public RelocationKind Kind => (RelocationKind)(Value >> 28);

        public Relocation(RelocationKind kind, int offset)
        {
            Value = ((uint)kind << 28) | (uint)(offset & 0x0FFFFFFF);
        }

        public override string ToString()
        {
            return string.Format("@{0}: {1}", Offset, Kind);
        }
    }

    public struct SymbolEntry
    {
        public string Name;
        public int Size;
        public ulong Alignment;

        public bool HasNoSize => Size == -1;

        public override string ToString()
        {
            return Name;
        }
    }

    public enum RelocationKind
    {
        Block = 0,
        String = 1,
    }
}
