/*
 * Checks each compilation unit's DWARF range list in .debug_ranges against ranges rebuilt from its
 * debug entries and produces patches that rewrite those lists. ReadPatches drives a DwarfReader
 * with ElfRangeReader as reporter: each unit gets a RangeCollector that gathers address ranges and
 * then calls ValidateRange, which compares the merged ranges with the stored list and records a
 * Patch for 4-byte range-list attributes. Patches are returned only if some unit mismatched and
 * none was skipped; 64-bit files give an empty array and other cases null. ApplyPatches then
 * checks each attribute's original value, points it at a new list and replaces .debug_ranges with
 * just those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal class KeilElfPatcher
{
  static void Trace(string s)
  {
    Logger.Log3.DebugTrace(s);
  }

  public static Patch[] ReadPatches(string elfPath)
  {
    using (var elf = new DwarfReader(elfPath, (ObjectFile.LoadOptions)null, (NamedAddress[])null))
    {
      if (elf.Is64Bit)
      {
        Trace(elfPath + ": fixing 64-bit ELF files is not supported");
        return new Patch[0];
      }

      var consumer = new ElfRangeReader(elf, elfPath);
      elf.ReadDebugData(CacheFlags.DebugInfo, consumer);
      // A single skipped unit discards all patches, since the rebuilt section would contain only
      // the lists of patched units.
      if (consumer.MismatchCount > 0 && consumer.SkippedCount == 0)
        return consumer.Patches.ToArray();

      return null;
    }
  }

  /// <summary>
  /// Walks back from the list end to the previous terminator; a base-address entry there means
  /// the list's addresses are relative and cannot be compared directly.
  /// </summary>
  private static bool IsAnyRangeBaseSelect(DebugRange[] ranges, int end2)
  {
    for (int i = end2 - 1; i >= 0; i--)
    {
      if (ranges[i].IsTerminatedEntry)
        break;
      if (ranges[i].BaseAddressSelect)
        return true;
    }
    return false;
  }

  public static void ApplyPatches(ElfFile elfFile, Patch[] patches)
  {
    var ranges = elfFile.Sections.FirstOrDefault(s => s.Name == ".debug_ranges") ?? throw new Exception("Missing .debug_ranges");
    var info = elfFile.Sections.FirstOrDefault(s => s.Name == ".debug_info") ?? throw new Exception("Missing .debug_info");

    var rangeData = new List<DebugRange>();
    var isDwarf64 = elfFile.ElfMetadata.Is64Bit;
    var itemSize = DebugRange.GetEntrySize(isDwarf64);
    foreach (var p in patches)
    {
      // The 4-byte value at the attribute must still equal the range offset read earlier, or the
      // file differs from the one that was scanned.
      if (BitConverter.ToUInt32(info.Data, p.Offset) != p.OriginalValue)
        throw new Exception(String.Format("Could not patch DWARF attribute at offset 0x{0:x}", p.Offset));
      // Each attribute gets its list's byte position in the new section: with an item size of 8, a
      // first patch of 3 ranges lands at 0 and the next at 32 (3 ranges plus a terminator).
      BitConverter.GetBytes(rangeData.Count * itemSize).CopyTo(info.Data, p.Offset);
      rangeData.AddRange(p.Ranges);
      rangeData.Add(DebugRange.ZeroRange);
    }

    // The whole section is replaced; lists that no patch references are not carried over.
    ranges.Data = new byte[rangeData.Count * itemSize];

    int offset = 0;
    foreach (var range in rangeData)
      range.Serialize(ranges.Data, ref offset, isDwarf64);
  }

  private class ElfRangeReader : IDwarfReporter
  {
    public int MismatchCount;
    public int SkippedCount;
    private DwarfReader _Reader;
    private readonly string _ElfPath;
    private readonly DebugRange[] _DebugRanges;
    private ObjectFile.ElfEncoding _Encoding;
    private int _ItemSize;
    public List<Patch> Patches = new List<Patch>();

    public ElfRangeReader(DwarfReader reader, string elfPath)
    {
      _Reader = reader;
      _ElfPath = elfPath;
      _DebugRanges = reader.ReadRanges(out _Encoding, out _ItemSize);
    }

    public IProjectNotifier OnUnitProgress(DebugEntry entry, int index, int count, ref bool abort)
    {
      return new RangeCollector(this, entry);
    }

    public void ValidateRange(CompilationUnit unit, RangeCollector collector, DebugEntry.AttributeList.AttributeValues.AttributeValue attribute)
    {
      if (attribute == null)
        return;

      var actualRanges = collector.GetMergedRanges();
      // The attribute holds a byte offset into .debug_ranges; dividing by the entry size gives an
      // index, e.g. offset 48 with 8-byte entries is entry 6.
      int startItem = (int)attribute.GetValue() / _ItemSize;
      var referencedRanges = new List<DebugRange>();

      int offset;
      // Leaves offset on the list's terminator (or the array end), which IsAnyRangeBaseSelect
      // walks back from.
      for (offset = startItem; offset < _DebugRanges.Length && !_DebugRanges[offset].IsTerminatedEntry; offset++)
        referencedRanges.Add(_DebugRanges[offset]);

      // Sorted by start so it can be compared item by item with the merged, sorted reconstruction.
      referencedRanges.Sort((a, b) => a.Start.CompareTo(b.Start));

      if (IsAnyRangeBaseSelect(_DebugRanges, offset))
      {
        Trace(_ElfPath + ": TU " + unit.Index + " references a range with unsupported base encoding. Skipping it.");
        SkippedCount++;
        return;
      }

      if (!referencedRanges.SequenceEqual(actualRanges))
      {
        Trace(_ElfPath + ": TU " + unit.Index + " has mismatching debug ranges");
        Trace("    stored in ELF file: " + string.Join(", ", referencedRanges.ArraySelect(r => string.Format("[{0}]", r))));
        Trace("    reconstructed:      " + string.Join(", ", actualRanges.ArraySelect(r => string.Format("[{0}]", r))));
        MismatchCount++;
      }

      // A patch is recorded whether or not the ranges matched, because ApplyPatches rebuilds every
      // list it writes from these patches.
      var rangeAttribute = attribute as DebugEntry.RangeListAttribute;
      if (rangeAttribute != null && rangeAttribute.Size == 4)
      {
        Patches.Add(new Patch() { Offset = rangeAttribute.DataOffset, Ranges = actualRanges, OriginalValue = attribute.GetValue() });
        return;
      }

      Trace(_ElfPath + ": TU " + unit.Index + " does not have a patchable range attribute. Skipping it.");
      SkippedCount++;
    }

    public bool OnParseError(DebugEntry entry, Exception e)
    {
      return false;
    }

    public void Report(string message)
    {
    }
  }

  /// <summary>
  /// Collects address ranges for one compilation unit and hands them to
  /// ElfRangeReader.ValidateRange when the unit's range attribute is processed.
  /// </summary>
  private class RangeCollector : IProjectNotifier, IDisposable
  {
    private ElfRangeReader _Base;
    private DebugEntry _Entry;
    private List<DebugRange> _Ranges = new List<DebugRange>();

    public RangeCollector(ElfRangeReader consumer, DebugEntry entry)
    {
      _Base = consumer;
      _Entry = entry;
    }

    public void AddRangeEntry(UInt64 start, UInt64 end)
    {
      _Ranges.Add(new DebugRange() { Start = start, End = end });
    }

    /// <summary>
    /// Sorts in place and joins overlapping or touching ranges: [0x10,0x20], [0x18,0x30],
    /// [0x40,0x50] become [0x10,0x30], [0x40,0x50]; fewer than two ranges are returned unchanged.
    /// </summary>
    public DebugRange[] GetMergedRanges()
    {
      if (_Ranges.Count < 2)
        return _Ranges.ToArray();

      _Ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
      var result = new List<DebugRange>();
      var current = _Ranges[0];

      foreach (var range in _Ranges.Skip(1))
      {
        if (range.Start <= current.End)
          current.End = Math.Max(range.End, current.End);
        else
        {
          result.Add(current);
          current = range;
        }
      }

      result.Add(current);
      return result.ToArray();
    }

    public void Dispose()
    {
    }

    public void ProcessRanges(CompilationUnit unit, DebugEntry.AttributeList.AttributeValues.AttributeValue attribute)
    {
      _Base.ValidateRange(unit, this, attribute);
    }
  }

  public struct Patch
  {
    /// <summary>
    /// Byte offset of the range-list attribute within .debug_info; OriginalValue is the range
    /// offset stored there before patching.
    /// </summary>
    public int Offset;
    public ulong OriginalValue;
    public DebugRange[] Ranges;
  }
}
