/*
 * Models an ESP-IDF partition table from its CSV source, its binary image, or both. Load parses
 * whichever files exist and pairs entries by position into PartitionRow objects, then raises
 * Changed. Binary records are fixed 32-byte structures checked by a magic value, and CSV lines are
 * parsed after comments are removed. Each row takes offset and size from the binary side first and
 * type from the CSV side first. Edits go through UpdateCsvLine, which rewrites the matching CSV
 * line in the project's file store and needs a valid CSV entry and a writable table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Dravidor;
using MeldeTia.Tools;

class PartitionTable
{
    public readonly string CsvPath;
    /// <summary>
    /// Together with a valid CSV entry this decides IsEditable; without it every setter throws
    /// NotEditableException.
    /// </summary>
    public readonly bool IsWritable;
    public readonly string BinaryPath;

    public event Action<PartitionTable> Changed;

    /// <summary>
    /// Returns a new array on each call, so callers cannot change the internal list.
    /// </summary>
    public PartitionBase[] Partitions => _AllEntries.ToArray();
    List<PartitionRow> _AllEntries = new List<PartitionRow>();

    public PartitionTable(string csvPath, string binaryPath, bool isWritable, string[] csvContents = null)
    {
        CsvPath = csvPath;
        IsWritable = isWritable;
        BinaryPath = binaryPath;
        // Loading happens at once, so the constructor throws when neither file exists.
        Load(csvContents);
    }

    /// <summary>
    /// csvContents replaces reading the CSV from disk, but it is only used when the CSV file
    /// exists; the binary is always read from disk.
    /// </summary>
    public void Load(string[] csvContents)
    {
        CsvPartitionEntry[] csv = null;
        BinaryPartitionEntry[] bin = null;
        if (CsvPath != null && File.Exists(CsvPath))
            csv = CsvPartitionEntry.ParseCsvFile(CsvPath, csvContents);
        if (BinaryPath != null && File.Exists(BinaryPath))
            bin = BinaryPartitionEntry.ReadEntries(BinaryPath, null);

        if (csv == null && bin == null)
            throw new Exception("Parsing ESP-IDF partition table requires at least one of the following files: CSV or BIN");

        _AllEntries.Clear();
        // Entries are paired purely by position, and the loop runs to the longer array. For
        // example, 5 CSV and 3 binary entries give 5 rows, and TryGet supplies the binary side for
        // rows 3 and 4.
        for (int i = 0; i < Math.Max(csv == null ? 0 : csv.Length, bin == null ? 0 : bin.Length); i++)
        {
            _AllEntries.Add(new PartitionRow(this, csv == null ? default(CsvPartitionEntry) : csv.TryGet(i), bin == null ? default(BinaryPartitionEntry) : bin.TryGet(i), i));
        }

        // Raised after every successful reload, including the one in the constructor, where no
        // subscriber can be attached yet.
        Changed?.Invoke(this);
    }

    /// <summary>
    /// One 32-byte binary record: magic at byte 0, type at 2, subtype at 3, offset at 4, size at 8,
    /// a 16-byte name at 12 and flags at 28. BitConverter reads these fields in the host's byte
    /// order.
    /// </summary>
    public struct BinaryPartitionEntry
    {
        public bool IsValid;
        public ushort Magic;
        public byte Type;
        public byte SubType;
        public uint Offset;
        public uint Size;
        public string Name;
        public uint Flags;

        public override string ToString()
        {
            return Name ?? "(unnamed)";
        }

        /// <summary>
        /// Record size in bytes; ReadEntries advances by this amount.
        /// </summary>
        const int LineSize = 0x20;
        public static BinaryPartitionEntry ParseEntry(byte[] data, int offset)
        {
            // Too few bytes left for a whole record gives an invalid entry; with 70 bytes, offset
            // 64 is rejected because 64 > 38.
            if (offset > data.Length - LineSize)
                return new BinaryPartitionEntry();

            var ret = new BinaryPartitionEntry
            {
                IsValid = true,
                Magic = BitConverter.ToUInt16(data, offset),
                Type = data[offset + 2],
                SubType = data[offset + 3],
                Offset = BitConverter.ToUInt32(data, offset + 4),
                Size = BitConverter.ToUInt32(data, offset + 8),
                Name = SizeFormatter.ReadUtf8String(data, offset + 12, Encoding.ASCII),
                Flags = BitConverter.ToUInt32(data, offset + 12 + 16)
            };

            // A record whose first two bytes are not 0x50AA is treated as the end of the table.
            if (ret.Magic != 0x50AA)
                return new BinaryPartitionEntry();
            return ret;
        }

        public static BinaryPartitionEntry[] ReadEntries(string fn, byte[] contents = null)
        {
            if (contents == null)
                contents = File.ReadAllBytes(fn);
            // Trailing bytes beyond a whole record are ignored; 100 bytes give 3 candidate
            // records.
            int num = contents.Length / LineSize;
            List<BinaryPartitionEntry> ret = new List<BinaryPartitionEntry>();
            for (int i = 0; i < num; i++)
            {
                var part = ParseEntry(contents, i * LineSize);
                // Reading stops at the first invalid record, even if later records would parse.
                if (!part.IsValid)
                    break;

                ret.Add(part);
            }
            return ret.ToArray();
        }
    }

    public struct CsvPartitionEntry
    {
        public bool IsValid;
        public string Name;
        public string Type;
        public string Subtype;
        public int? Offset;
        public int? Size;
        public string Flags;

        public static CsvPartitionEntry ParseLine(string fn, int lineNum, string stringContents)
        {
            // Whitespace is trimmed and text from the first '#' on is dropped. Blank, null or
            // comment-only lines give an invalid entry, which ParseCsvFile skips.
            stringContents = stringContents?.Trim();
            stringContents = SizeFormatter.TakeBeforeFirst(stringContents, '#', stringContents);
            if (stringContents.IsNullOrEmpty())
                return new CsvPartitionEntry();
            var split = stringContents.Split(',');
            // A line must have 5 or 6 comma-separated fields; the flags column is optional.
            if (split.Length < 5 || split.Length > 6)
                throw new CsvParseException(fn, lineNum, "Unexpected number of CSV line components");

            return new CsvPartitionEntry
            {
                IsValid = true,
                Name = split[0].Trim().NullIfEmpty(),
                Type = split[1].Trim().NullIfEmpty(),
                Subtype = split[2].Trim().NullIfEmpty(),
                Offset = (int?)SizeFormatter.FromHexInvariant(split[3].Trim()),
                Size = (int?)SizeFormatter.FromHexInvariant(split[4].Trim()),
                Flags = split.TryGet(5)?.Trim() ?? ""
            };
        }

        static string FormatHex(int? value)
        {
            // A null value becomes an empty CSV field.
            if (value == null)
                return "";
            return SizeFormatter.ToHexInvariant((uint)value.Value, SizeFormatter.HexOptions.Default);
        }

        /// <summary>
        /// Fields are joined with ", ". Any trailing comment on the original line is lost, because
        /// ParseLine already removed it.
        /// </summary>
        public string ToCsv()
        {
            return Name + ", " + Type + ", " + Subtype + ", " + FormatHex(Offset) + ", " + FormatHex(Size) + ", " + Flags;
        }

        public static CsvPartitionEntry[] ParseCsvFile(string fn, string[] contents = null)
        {
            if (contents == null)
                contents = File.ReadAllLines(fn);
            List<CsvPartitionEntry> ret = new List<CsvPartitionEntry>();
            // lineNum is the zero-based array index. Skipped lines mean the entry index can be
            // smaller than the line index.
            for (int i = 0; i < contents.Length; i++)
            {
                var part = ParseLine(fn, i, contents[i]);
                if (part.IsValid)
                    ret.Add(part);
            }
            return ret.ToArray();
        }

        public override string ToString()
        {
            return Name + " (" + Type + ")";
        }
    }

    public class CsvParseException : Exception
    {
        /// <summary>
        /// The message reads file(line): error.
        /// </summary>
        public CsvParseException(string fn, int lineNum, string err)
            : base(string.Format("{0}({1}): {2}", fn, lineNum, err))
        {
        }
    }

    /// <summary>
    /// One row of the table, holding the CSV and binary halves for one position plus display
    /// overrides set by the edit methods.
    /// </summary>
    public abstract class PartitionBase : BuildRequest3
    {
        public readonly PartitionTable Table;
        protected CsvPartitionEntry CsvEntry;
        protected BinaryPartitionEntry BinaryEntry;
        public readonly ItemReference TypeEditor;
        public readonly ItemReference SubtypeEditor;
        /// <summary>
        /// Overrides let Offset and Size show an edited value, even though those getters otherwise
        /// prefer the unchanged binary data.
        /// </summary>
        private string _OverridenOffset;
        private string _OverridenSize;

        public BinaryPartitionEntry Binary => BinaryEntry;
        public CsvPartitionEntry Csv => CsvEntry;

        public int Index { get; protected set; }

        /// <summary>
        /// Based on the row's position, so the ID follows the position rather than the partition's
        /// name.
        /// </summary>
        public string UniqueID => "esp-idf-partition://" + Index;

        /// <summary>
        /// The CSV name wins, and the binary name is used only when the CSV name is null.
        /// </summary>
        public string DisplayName => Csv.Name ?? Binary.Name;

        protected PartitionBase(PartitionTable table, CsvPartitionEntry csvEntry, BinaryPartitionEntry binaryEntry, int index)
        {
            Table = table;
            BinaryEntry = binaryEntry;
            CsvEntry = csvEntry;
            Index = index;
            TypeEditor = new TypeValueSource(this);
            SubtypeEditor = new SubtypeValueSource(this);
        }

        public string Offset
        {
            get
            {
                // Order: override, then binary, then CSV, then the (unknown) text. 0x9000 is shown
                // as 0x00009000.
                if (_OverridenOffset != null) return _OverridenOffset;
                if (Binary.IsValid)
                    return string.Format("0x{0:x8}", Binary.Offset);
                else if (Csv.IsValid && Csv.Offset != null)
                    return string.Format("0x{0:x8}", Csv.Offset.Value);
                return "(unknown)";
            }
        }

        public string Size
        {
            get
            {
                if (_OverridenSize != null)
                    return _OverridenSize;
                if (Binary.IsValid)
                    return string.Format("0x{0:x8}", Binary.Size);
                else if (Csv.IsValid && Csv.Size != null)
                    return string.Format("0x{0:x8}", Csv.Size.Value);
                return "(unknown)";
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Returns null when the CSV type text is not a known enum name. A CSV entry with no type
        /// also returns null.
        /// </summary>
        public PartitionType? Type
        {
            get
            {
                // A valid CSV entry decides alone, even when a binary record exists. The text is
                // lowercased to match the lowercase member names app and data.
                if (Csv.IsValid)
                    return Csv.Type == null ? (PartitionType?)null : EnumConverter<PartitionType>.TryParse(Csv.Type.ToLower());

                if (Binary.IsValid)
                    return (PartitionType)Binary.Type;

                return null;
            }
        }

        public bool IsEditable => CsvEntry.IsValid && Table.IsWritable;

        void UpdateCsvLine(EditAction handler)
        {
            if (!IsEditable)
                throw new NotEditableException();
            int index = 0;
            IKeyValueStore store = HostHelpers.AppServices.ProjectRegistry.OpenFile(Table.CsvPath, -1, -1, ExportFlags.Default);
            string[] csvLines = store.ListNames();
            for (int i = 0; i < csvLines.Length; i++)
            {
                var entry = CsvPartitionEntry.ParseLine(Table.CsvPath, i, csvLines[i]);
                if (entry.IsValid)
                {
                    // The post-increment compares the count before this line is counted.
                    if (index++ == Index)
                    {
                        // The handler changes the parsed entry in place through ref before it is
                        // written back.
                        handler(ref entry);
                        csvLines[i] = entry.ToCsv();
                        store.SetComment(i, csvLines[i]);
                        // Updating CsvEntry makes the getters show the edit without a reload.
                        CsvEntry = entry;
                        return;
                    }
                }
            }
        }

        public void SetOffset(int? newOffset)
        {
            // The CSV is written first, so a non-editable row throws before the override changes.
            // Null clears the override and falls back to binary or CSV.
            UpdateCsvLine((ref CsvPartitionEntry x) => { x.Offset = newOffset; });
            if (newOffset != null)
                _OverridenOffset = string.Format("0x{0:x8}", newOffset.Value);
            else
                _OverridenOffset = null;
        }

        public void SetSize(int newSize)
        {
            UpdateCsvLine((ref CsvPartitionEntry x) => { x.Size = newSize; });
            // Without this override, Size would keep showing a valid binary record's old size.
            _OverridenSize = string.Format("0x{0:x8}", newSize);
        }

        public void SetName(string newName)
        {
            // No override is needed, because DisplayName reads the CSV name first and CsvEntry has
            // just been updated.
            UpdateCsvLine((ref CsvPartitionEntry x) => { x.Name = newName; });
        }

        /// <summary>
        /// Editor value for the partition type. It shows the raw CSV text when present, otherwise
        /// the binary type as an enum, otherwise (unknown).
        /// </summary>
        private class TypeValueSource : ItemReference
        {
            private readonly PartitionBase Entry;

            public TypeValueSource(PartitionBase entry)
            {
                Entry = entry;
            }

            public object[] SuggestedValues => Enum.GetValues(typeof(PartitionType)).OfType<object>().ToArray();

            public object Value
            {
                get
                {
                    if (Entry.Csv.Type != null)
                        return Entry.Csv.Type;
                    if (Entry.Binary.IsValid)
                        return (PartitionType)Entry.Binary.Type;
                    return "(unknown)";
                }
                set
                {
                    // Stores the value's text; null leaves the field empty when written.
                    Entry.UpdateCsvLine((ref CsvPartitionEntry x) => { x.Type = value?.ToString(); });
                }
            }

            public bool SupportsCustomValues => true;

            public bool IsDefaultValue(object value)
            {
                return false;
            }
        }

        private class SubtypeValueSource : ItemReference
        {
            private readonly PartitionBase Entry;

            public SubtypeValueSource(PartitionBase entry)
            {
                Entry = entry;
            }

            /// <summary>
            /// Suggestions follow the current Type: data gives data subtypes, and anything else,
            /// including null, gives app subtypes.
            /// </summary>
            public object[] SuggestedValues => Enum.GetValues(Entry.Type == PartitionType.data ? typeof(DataPartitionSubtype) : typeof(AppPartitionSubtype)).OfType<object>().ToArray();

            public object Value
            {
                get
                {
                    if (Entry.Csv.Subtype != null)
                        return Entry.Csv.Subtype;
                    if (Entry.Binary.IsValid)
                    {
                        // How the binary subtype byte is read depends on Type, which comes from
                        // the CSV whenever the CSV entry is valid.
                        if (Entry.Type == PartitionType.data)
                            return (DataPartitionSubtype)Entry.Binary.SubType;
                        return (AppPartitionSubtype)Entry.Binary.SubType;
                    }
                    return "(unknown)";
                }
                set
                {
                    Entry.UpdateCsvLine((ref CsvPartitionEntry x) => { x.Subtype = value?.ToString(); });
                }
            }

            public bool SupportsCustomValues => true;

            public bool IsDefaultValue(object value)
            {
                return false;
            }
        }

        /// <summary>
        /// A ref parameter is required because CsvPartitionEntry is a struct; a plain parameter
        /// would receive a copy, and the edit would be lost.
        /// </summary>
        private delegate void EditAction(ref CsvPartitionEntry x);
    }

    /// <summary>
    /// The concrete row type that Load creates for each position.
    /// </summary>
    private class PartitionRow : PartitionBase
    {
        public PartitionRow(PartitionTable table, CsvPartitionEntry csvEntry, BinaryPartitionEntry binaryEntry, int index)
            : base(table, csvEntry, binaryEntry, index)
        {
        }
    }

    /// <summary>
    /// Thrown by UpdateCsvLine when the row has no valid CSV entry or the table is not writable.
    /// </summary>
    public class NotEditableException : Exception
    {
        public NotEditableException()
            : base("Please make the partition editable via context menu in Solution Explorer first")
        {
        }
    }

    /// <summary>
    /// SubtypeValueSource casts a binary subtype byte to this type unless Type is data.
    /// </summary>
    public enum AppPartitionSubtype
    {
        factory = 0x00,
        ota_0 = 0x10,
        ota_1 = 0x11,
        ota_2 = 0x12,
        ota_3 = 0x13,
        ota_4 = 0x14,
        ota_5 = 0x15,
        ota_6 = 0x16,
        ota_7 = 0x17,
        ota_8 = 0x18,
        ota_9 = 0x19,
        ota_10 = 0x1a,
        ota_11 = 0x1b,
        ota_12 = 0x1c,
        ota_13 = 0x1d,
        ota_14 = 0x1e,
        ota_15 = 0x1f,
        test = 0x20,
    }

    /// <summary>
    /// SubtypeValueSource casts a binary subtype byte to this type when Type is data.
    /// </summary>
    public enum DataPartitionSubtype
    {
        ota = 0x00,
        phy = 0x01,
        nvs = 0x02,
        nvs_keys = 0x03,
        coredump = 0x04,
        efuse = 0x05,
        esphttd = 0x80,
        fat = 0x81,
        spiffs = 0x82,
    }

    /// <summary>
    /// Binary type bytes are cast to this type, and CSV type text is parsed against its lowercase
    /// names.
    /// </summary>
    public enum PartitionType
    {
        app = 0x00,
        data = 0x01
    }
}
