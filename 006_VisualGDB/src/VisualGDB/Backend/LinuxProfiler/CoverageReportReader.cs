/*
 * Opens a coverage report and exposes its functions as lazily decoded views over the function
 * table, plus per-file line annotations read on demand. The constructor checks the signature and
 * version, reads the name, the function table and the string table into memory, and wraps each
 * 32-byte record in a FunctionEntry. AllFunctions can be re-sorted by SortBy, while
 * _FunctionsByIndex keeps the file order that annotation ids refer to. Setting Filter or
 * ShowSystemDirectories, adding a prefix, or sorting recomputes FilteredFunctions and raises
 * PropertyChanged. GetFunctionsInPotentiallyMatchingFiles hashes a file's base name, reads one
 * bucket of the hash table and decodes the same skip/value/id records the writer produces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;
using ArrayExtension = System.Array;

namespace VisualGDB.Backend.LinuxProfiler
{
  public class CoverageReportReader : IDisposable, INotifyPropertyChanged, ICoverageReader
  {
    /// <summary>
    /// Stored with forward slashes, so IsNonHiddenEntry can compare them against DeclaringFile
    /// after converting its backslashes.
    /// </summary>
    readonly List<string>                _SystemDirectoryPrefixes;
    private          FileStream          _Stream;
    public const     string              Signature     = "XXCOVERAGEREPORT";
    public const int FormatVersion = 1;
    private readonly FileHeader          _Header;
    public readonly  string              Name;
    private readonly byte[]              _FunctionTable;
    private readonly byte[]              _StringTable;
    private readonly FunctionEntry[]     _FunctionsByIndex;
    /// <summary>
    /// Eight 4-byte fields: name index, file index, line, call count, line total, lines covered,
    /// block total, blocks covered.
    /// </summary>
    public const     int                 FunctionEntrySize = 32;
    public readonly  string              FullPath;
    public           string              Summary => $"Covered {_Header.LineTotals} lines in {_Header.FunctionTotals} functions.";

    public void AddSystemDirectoryPrefix(string prefix)
    {
      _SystemDirectoryPrefixes.Add(prefix.Replace('\\','/'));
      ApplyFilter();
    }

    public CoverageReportReader(string reportFile, VisualGDBProjectSettings2 settings)
    {
      FullPath                = reportFile;
      // Missing settings, or settings that are not remote-debug ones, leave the list empty, so no
      // entry is hidden.
      _SystemDirectoryPrefixes = (settings?.Debug as RemoteDebugSubsystemSettings)?.CodeCoverage?.SystemDirectoryPrefixes?.Select(d => d.Replace('\\','/'))?.ToList()??new List<string>();
      _Stream                 = new FileStream(reportFile, FileMode.Open, FileAccess.Read, FileShare.Read);
      // 104 is the byte size of FileHeader's fields: four uints (16), three CoverageSummary values
      // (24) and four StreamSummary values (64).
      var buf                 = new byte[Signature.Length + 1 + 104];
      var origin              = _Stream.Position;
      if (_Stream.Read(buf, 0, buf.Length) != buf.Length)
        throw new Exception("Cannot read coverage report header");

      if (Encoding.ASCII.GetString(buf, 0, Signature.Length) != Signature)
        throw new Exception("Profiler report signature mismatch");
      // The header starts after the signature and its NUL byte.
      _Header = RawBlockReader.Deserialize<FileHeader>(buf, Signature.Length + 1, ObjectSerializer.SerializerOptions.None);
      if (_Header.Version != FormatVersion)
        throw new Exception("Unsupported coverage report format");

      Name        = Encoding.UTF8.GetString(ReadStreamContents(_Header.Name));
      _FunctionTable = ReadStreamContents(_Header.FunctionTable);
      _StringTable   = ReadStreamContents(_Header.StringTable);

      // A table whose length is not a multiple of 32 is rejected instead of being truncated.
      var functionCount = _FunctionTable.Length/FunctionEntrySize;
      if (_FunctionTable.Length%FunctionEntrySize!=0)
        throw new Exception("Unexpected function table size: "+_FunctionTable.Length); 

      AllFunctions = new List<FunctionEntry>(functionCount);
      for (int i = 0; i < functionCount; i++) AllFunctions.Add(new FunctionEntry(this, i));
      // Kept in file order, because annotation records refer to functions by this index even after
      // AllFunctions is sorted.
      _FunctionsByIndex = AllFunctions.ToArray();
      ApplyFilter();
    }

    private byte[] ReadStreamContents(StreamSummary stream)
    {
      // Seek and Read results are both checked, so a truncated file throws instead of returning a
      // short buffer.
      if (_Stream.Seek((long)stream.Offset,SeekOrigin.Begin)!=(long)stream.Offset)
        throw new Exception("Failed to seek coverage report to "+stream.Offset);
      var buf = new byte[stream.Length];
      if (_Stream.Read(buf,0,buf.Length)!=buf.Length)
        throw new Exception("Failed to read coverage report at offset " + stream.Offset);
      return buf;
    }

    public List<FunctionEntry> AllFunctions { get; }

    public struct FileHeader
    {
      public uint           Version;
      public uint           Flags;
      public uint           StreamCount;
      public uint           FileHashSize;
      public CoverageSummary FunctionTotals;
      public CoverageSummary LineTotals;
      public CoverageSummary BlockTotals;
      public StreamSummary  Name;
      public StreamSummary  FunctionTable;
      public StreamSummary  FileHashTable;
      public StreamSummary  StringTable;
    }

    public struct StreamSummary
    {
      public ulong Offset;
      public ulong Length;
    }

    /// <summary>
    /// Reads from idx up to the next NUL or the end of the table, so the last string needs no
    /// terminator.
    /// </summary>
    string ReadStringByIndex(uint idx)
    {
      var origin = (int)idx;
      while (origin < _StringTable.Length && _StringTable[origin] != 0) origin++;
      return Encoding.UTF8.GetString(_StringTable, (int)idx, origin - (int)idx);
    }

    public void Dispose()
    {
      _Stream.Dispose();
    }

    public struct CoverageSummary
    {
      public uint Total;
      public uint Covered;

      public double Ratio
      {
        get
        {
          // Nothing to cover counts as fully covered, which puts such functions with complete ones
          // when sorting by coverage.
          if (Total == 0) return 1;
          return (double) Covered/Total;
        }
      }

      public string FormatValue(string type)
      {
        if (Total == 0) return "";
        // Integer percent, computed in ulong so Covered*100 cannot overflow and rounded down: 7 of
        // 9 gives 77%.
        var percent = (ulong) Covered*100/Total;
        return $"{Covered}/{Total} {type} ({percent}%)";
      }

      public override string ToString()
      {
        // With no total, only the count is shown, with no percent.
        if (Total == 0) return Covered.ToString();
        var percent = (ulong)Covered * 100 / Total;
        return $"{Covered}/{Total} ({percent}%)";
      }

      /// <summary>
      /// The two fields are maximized independently, so the result can pair Total and Covered from
      /// different inputs.
      /// </summary>
      public static CoverageSummary Max(CoverageSummary left, CoverageSummary right)
        => new CoverageSummary {Total = Math.Max(left.Total, right.Total), Covered = Math.Max(left.Covered, right.Covered)};
    }


    /// <summary>
    /// Holds only the report and an index and reads each field from the shared function table on
    /// access. Only the name is cached.
    /// </summary>
    public class FunctionEntry : IFunctionEntry
    {
      private CoverageReportReader _Report;

      private int _Index;

      public FunctionEntry(CoverageReportReader coverageReportReader, int i)
      {
        _Report = coverageReportReader;
        _Index  = i;
      }

      /// <summary>
      /// Entry i starts at byte 32*i, so the call count of entry 2 is at 64 + 12 = 76.
      /// </summary>
      uint ReadFieldAtOffset(int offset) => BitConverter.ToUInt32(_Report._FunctionTable, FunctionEntrySize*_Index + offset);

      private string _CachedName;

      public string Name
      {
        get
        {
          if (_CachedName == null)
          {
            try
            {
              var nameOffset = ReadFieldAtOffset(0);
              // The bounds check and the catch both turn a bad index into the name "???", so
              // sorting and filtering never throw here.
              if (nameOffset >= _Report._StringTable.Length)
                throw new Exception("Invalid string table index for function #"+_Index);
              _CachedName = _Report.ReadStringByIndex(nameOffset);

            }
            catch
            {
              _CachedName = "???";
            }
          }
          return _CachedName;
        }
      }

      public string DeclaringFile => _Report.ReadStringByIndex(ReadFieldAtOffset(4));

      public int DeclaringLine => (int)ReadFieldAtOffset(8);

      public ulong CallCount => ReadFieldAtOffset(12);

      public CoverageSummary LineCoverage => new CoverageSummary{Total=ReadFieldAtOffset(16), Covered = ReadFieldAtOffset(20)};
      public CoverageSummary BlockCoverage => new CoverageSummary{Total=ReadFieldAtOffset(24), Covered = ReadFieldAtOffset(28)};

      public string SourceLocation
      {
        get
        {
          try
          {
            if (string.IsNullOrEmpty(DeclaringFile))
              return "";
            // Shows the file name without directories, with DeclaringLine + 1; any exception
            // reading the string yields "???".
            return Path.GetFileName(DeclaringFile) + ":" + (DeclaringLine + 1);
          }
          catch
          {
            return "???";
          }
        }
      }

      public string Summary
      {
        get
        {
          var calls = $"called {SizeFormatter.Pluralize((long)CallCount, "time", true)}";
          var blocks = BlockCoverage.FormatValue("blocks");
          var lines = LineCoverage.FormatValue("lines");
          // Empty parts are left out by FormatValue when a total is zero.
          return SizeFormatter.Concatenate(", ", new[] { blocks, lines, calls });
        }
      }

      public override string ToString() => Name;
    }

    public interface IFunctionEntry
    {
      ulong CallCount { get; }
      string Name { get; }
      string Summary { get; }
      CoverageSummary LineCoverage { get; }
    }

    public struct LineEntry
    {
      public IFunctionEntry[] DeclaredFunctions;
      /// <summary>
      /// -1 means the line has no run data, as for lines created by skip records.
      /// </summary>
      public long Runs;
      public override string ToString()
      {
        var result = "";
        if (Runs >= 0)
          result = $"{Runs} calls";
        if (DeclaredFunctions != null)
        {
          if (result != "") result += ", ";
          result += $"{DeclaredFunctions.Length} functions";
        }
        return result;
      }

      public IDynamicHighlightedLine OptionalDynamicLine;

      public int PrefixLength;
    }

    public struct FileLineList
    {
      public string       FilePath;
      public LineEntry[] Lines;

      public override string ToString()
      {
        return $"{FilePath}: {Lines?.Length} lines";
      }
    }

    private FunctionEntry[] _FilteredFunctions;

    bool                  _ShowSystemDirectories;
    private string        _Filter;


    public FunctionEntry[] FilteredFunctions
    {
      get { return _FilteredFunctions; }
      set
      {
        _FilteredFunctions = value;
        PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(FilteredFunctions)));
      }
    }

    /// <summary>
    /// Splits a filter string into a mode and a search term. A "file:" prefix matches only the
    /// declaring file's name, "path:" matches its full path, and anything else matches the function
    /// name. Every match is a case-insensitive substring test.
    /// </summary>
    private class ParsedFilter
    {
      enum FilterMode
      {
        Default,
        File,
        Path,
      }

      private string _Filter;

      private FilterMode _Mode;

      public ParsedFilter(string filter)
      {
        _Mode = FilterMode.Default;
        _Filter  = filter;
        if (_Filter.StartsWith("file:", StringComparison.InvariantCultureIgnoreCase))
        {
          // 5 is the length of both prefixes; spaces after the prefix are trimmed.
          _Filter = _Filter.Substring(5).Trim();
          _Mode   = FilterMode.File;
        }
        else if (_Filter.StartsWith("path:", StringComparison.InvariantCultureIgnoreCase))
        {
          _Filter = _Filter.Substring(5).Trim();
          _Mode   = FilterMode.Path;
        }
      }

      public bool IsMatch(FunctionEntry arg)
      {
        if (_Mode == FilterMode.File)
          return PathHelper.GetFileName(arg.DeclaringFile ?? "").IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1;
        if (_Mode == FilterMode.Path)
          return (arg.DeclaringFile ?? "").IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1;
        return arg.Name.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1;
      }
    }

    public string Filter
    {
      get { return _Filter; }
      set
      {
        _Filter = value;
        ApplyFilter();
      }
    }

    public bool ShowSystemDirectories
    {
      get { return _ShowSystemDirectories; }
      set
      {
        _ShowSystemDirectories = value;
        ApplyFilter();
      }
    }

    void ApplySortMode()
    {
      // Sorts AllFunctions in place; with no key set, the current order is kept.
      if (_SortKey != null)
        AllFunctions.Sort(FunctionEntryComparer);
      ApplyFilter();
    }

    private int FunctionEntryComparer(FunctionEntry x, FunctionEntry y)
    {
      int compareResult;
      // Source location orders by file path, then by line.
      if (_SortKey == nameof(FunctionEntry.SourceLocation))
      {
        compareResult = (x.DeclaringFile ?? "").CompareTo(y.DeclaringFile ?? "");
        if (compareResult == 0)
          compareResult = x.DeclaringLine.CompareTo(y.DeclaringLine);
      }
      else if (_SortKey == nameof(FunctionEntry.CallCount))
        compareResult = x.CallCount.CompareTo(y.CallCount);
      else if (_SortKey == nameof(FunctionEntry.BlockCoverage))
        compareResult = x.BlockCoverage.Ratio.CompareTo(y.BlockCoverage.Ratio);
      else if (_SortKey == nameof(FunctionEntry.LineCoverage))
        compareResult = x.LineCoverage.Ratio.CompareTo(y.LineCoverage.Ratio);
      else
        compareResult = x.Name.CompareTo(y.Name);

      // Reversing negates the result, so equal entries stay equal.
      return _ReverseSortOrder ? -compareResult : compareResult;
    }

    bool IsNonHiddenEntry(FunctionEntry entry)
    {
      var prefixes = _SystemDirectoryPrefixes;
      // A null DeclaringFile never matches a prefix, so such entries always stay visible.
      if (_ShowSystemDirectories || prefixes == null)
        return true;

      foreach (var p in prefixes)
        if (entry.DeclaringFile?.Replace('\\', '/')?.StartsWith(p,StringComparison.InvariantCultureIgnoreCase) == true)
          return false;

      return true;
    }

    /// <summary>
    /// The name or path filter is applied first, then entries under system directories are removed
    /// unless ShowSystemDirectories is set.
    /// </summary>
    void ApplyFilter()
    {
      if (!Filter.IsNullOrEmpty())
      {
        var f = new ParsedFilter(Filter);
        FilteredFunctions = AllFunctions
                            .Where(f.IsMatch)
                            .Where(IsNonHiddenEntry)
                            .ToArray();
      }
      else
      {
        FilteredFunctions = AllFunctions
                            .Where(IsNonHiddenEntry)
                            .ToArray();
      }
      PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(FilteredFunctions)));
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public event Action DataUpdated;


    public interface IDynamicHighlightedLine : INotifyPropertyChanged
    {
      Color Color { get; }
      void  OnLineShownOrHidden(bool shown);
    }

    public interface IClickableFunctionEntry : IFunctionEntry
    {
      void HandleClick();
    }

    private        byte[] _BucketDescriptors;

    private        long   _FirstBucketOffset;

    /// <summary>
    /// Returns the decoded entries of every file in the bucket for filePath's base name. Other
    /// files with the same name, or the same hash, come back too, so callers must pick the entry by
    /// FilePath. Returns null on a null path, bad bucket bounds, a short read or any decoding
    /// error.
    /// </summary>
    public List<FileLineList> GetFunctionsInPotentiallyMatchingFiles(string filePath)
    {
      if (filePath == null)
        return null;
      var bucketCount = 1 << (int)_Header.FileHashSize;

      if (_BucketDescriptors == null)
      {
        var buf = new byte[bucketCount * 4];
        if ((long)_Header.FileHashTable.Length < buf.Length)
          throw new Exception("Annotation hash table too small");
        _Stream.Seek((long)_Header.FileHashTable.Offset, SeekOrigin.Begin);
        if (_Stream.Read(buf, 0, buf.Length) != buf.Length)
          throw new Exception("Failed to read annotation block bucket descriptors");
        _BucketDescriptors = buf;
        _FirstBucketOffset = (long)_Header.FileHashTable.Offset + _BucketDescriptors.Length;
      }

      // Both separator kinds are accepted, so Windows and Unix paths hash the same base name, just
      // as the writer hashes the file name.
      var lastSepIndex = filePath.LastIndexOfAny(new[]{'\\', '/'});
      string baseName = filePath;
      if (lastSepIndex != -1)
        baseName = filePath.Substring(lastSepIndex+1);

      var bucketMask = bucketCount-1;
      var firstBucketIdx = AnnotationTable.ComputeHash(baseName)&bucketMask;
      var bucketStart = BitConverter.ToUInt32(_BucketDescriptors, (int)firstBucketIdx*4);
      var bucketStreamLength                      = _Header.FileHashTable.Length - (uint)_BucketDescriptors.Length;
      uint bucketEnd;
      // The last bucket ends where the hash table ends; every other bucket ends where the next one
      // starts.
      if (firstBucketIdx == bucketMask)
        bucketEnd = (uint)bucketStreamLength;
      else
        bucketEnd = BitConverter.ToUInt32(_BucketDescriptors, (int)firstBucketIdx*4+4);

      var hasItems = (bucketStart & 0x80000000) == 0;
      // Strips the empty flag from both ends. An empty bucket starts where the next one does, so
      // its length is 0 and it yields an empty list.
      bucketStart &= 0x7fffffff;
      bucketEnd   &= 0x7fffffff;

      if (bucketStart > bucketEnd)
        return null;

      var bucketLength = (int)(bucketEnd - bucketStart);
      // Rejects a length larger than the whole bucket area.
      if ((uint)bucketLength > bucketStreamLength)
        return null;

      var bucketContents = new byte[bucketLength];
      _Stream.Seek(_FirstBucketOffset + bucketStart, SeekOrigin.Begin);
      if (_Stream.Read(bucketContents, 0, bucketContents.Length) != bucketContents.Length)
        return null;

      try
      {
        var result = new List<FileLineList>();
        var pos    = 0;
        while (pos < bucketContents.Length)
        {
          var filenameIndex = AnnotationTable.ReadVarInt32(bucketContents, ref pos);
          var filename      = ReadStringByIndex((uint) filenameIndex);
          var lines         = new List<LineEntry>();
          while (true)
          {
            var rec = AnnotationTable.ReadVarInt64(bucketContents, ref pos);
            // 1 ends a file's entry and can never be a skip record; the file's lines are stored
            // and the next file in the bucket starts.
            if (rec == 1)
            {
              result.Add(new FileLineList{FilePath = filename, Lines = lines.ToArray()});
              lines.Clear();
              break;
            }
            else
            {
              if ((rec & 1) != 0)
              {
                // A skip record encodes the gap as rec/2, so 5 adds two placeholder lines; the
                // value record that always follows is read right after.
                var skip = (int)rec / 2;
                // Caps decoded lines at one million so damaged data cannot grow the list without
                // bound.
                if (lines.Count + skip > 1000000) throw new Exception($"Too many lines for {filename}: {lines.Count} + {skip}");
                for (int i = 0; i < skip; i++)
                  lines.Add(new LineEntry() {Runs = -1});
                rec = AnnotationTable.ReadVarInt64(bucketContents, ref pos);
              }

              var pres = (rec & 2) != 0;
              // Reverses (runs + 1) << 2: a value of 24 gives Runs 5, and 0 or 2 gives -1.
              var line = new LineEntry { Runs = (int)(rec >> 2) - 1 };
              if (pres)
              {
                var indices = new List<FunctionEntry>();
                uint idx;
                do
                {
                  rec = AnnotationTable.ReadVarInt64(bucketContents, ref pos);
                  // Ids are read until one has its low bit set; ids outside the function table are
                  // skipped, but reading continues.
                  idx = (uint) (rec >> 1);
                  if ((long) idx < _FunctionsByIndex.Length)
                    indices.Add(_FunctionsByIndex[(int) idx]);
                } while ((rec & 1) == 0);
                line.DeclaredFunctions = indices.ToArray();
              }
              lines.Add(line);
            }
          }
        }
        return result;
      }
      catch
      {
        return null;
      }
    }


    string _SortKey;
    bool _ReverseSortOrder;

    /// <summary>
    /// Sorting also refilters, so FilteredFunctions keeps the new order.
    /// </summary>
    public void SortBy(string fieldName, bool reverseOrder)
    {
      _SortKey = fieldName;
      _ReverseSortOrder = reverseOrder;
      ApplySortMode();
    }

  }
}
