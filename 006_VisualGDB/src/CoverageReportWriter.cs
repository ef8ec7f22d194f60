/*
 * Writes a binary coverage report: a fixed-size header slot, the report name, a table of 32-byte
 * function records, a hash table of per-file line annotations, and a string table. The constructor
 * reserves the header slot and writes the name. AddFunction appends records and remembers which
 * line of which file declares each function. WriteFileLines encodes one file's line data into an
 * in-memory bucket chosen by hashing the file name. Dispose writes annotations for files that got
 * functions but no line list, then the buckets and strings, and finally goes back to offset 0 to
 * write the signature and the completed header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using VisualGDB.Backend.LinuxProfiler;

public class CoverageReportWriter : IDisposable
{
  private readonly FileStream _File;
  /// <summary>
  /// Offset where the function records begin, right after the name; Dispose measures FunctionTable
  /// from here.
  /// </summary>
  private readonly long _RecordsStart;
  /// <summary>
  /// Filled in step by step and written to offset 0 only in Dispose, into the space the constructor
  /// reserves.
  /// </summary>
  private CoverageReportReader.FileHeader _Header;

  public CoverageReportWriter(string fileName)
  {
    // The trailing NUL is part of the stored name, so Name.Length counts it.
    var nameOfFile = Path.GetFileNameWithoutExtension(fileName)+"\x0";
    var name       = Encoding.UTF8.GetBytes(nameOfFile);
    _File = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
    _Header = new CoverageReportReader.FileHeader(){Version = CoverageReportReader.FormatVersion};
    // Zeroed space the size of the signature, a NUL and a serialized default header is written
    // first, so the real header can later overwrite it in place; this relies on the serialized
    // header always having the same length.
    var headerOriginalLength = CoverageReportReader.Signature.Length + 1; //Signature + nullbyte
    var result               = new byte[headerOriginalLength + ObjectSerializer.Serialize(default(CoverageReportReader.FileHeader), ObjectSerializer.SerializerOptions.None).Length];
    StreamExtensions.WriteBytes(_File, result);
    _Header.Name = new CoverageReportReader.StreamSummary() { Offset = (ulong)_File.Position, Length = (uint)name.Length};
    StreamExtensions.WriteBytes(_File, name);
    _RecordsStart = _File.Position;
  }

  /// <summary>
  /// Index of the next function record, used as the function's id in line annotations; it matches
  /// the record's position in the function table.
  /// </summary>
  private int _FunctionCount;

  /// <summary>
  /// Maps each absolute path (case-insensitive) to zero-based line numbers, and each line to the
  /// ids of the functions recorded there; WriteFileLines removes a file once it has written it.
  /// </summary>
  private Dictionary<string, Dictionary<int, List<int>>> _SourceFiles = new Dictionary<string, Dictionary<int, List<int>>>(StringComparer.InvariantCultureIgnoreCase);

  private LookupTable _Strings = new LookupTable();

  public void AddFunction(string name, string absoluteFilename, int line, ulong callCount, CoverageReportReader.CoverageSummary linesCovered, CoverageReportReader.CoverageSummary blocksCovered)
  {
    if (absoluteFilename != null)
      absoluteFilename = Path.GetFullPath(absoluteFilename);
    // The eight fields follow the order in which FunctionEntry reads them, at offsets 0 through 28
    // of each 32-byte entry.
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(_Strings.InsertString(name)));
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(_Strings.InsertString(absoluteFilename))); 
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(line));
    // Call counts that do not fit in 32 bits saturate, so 5,000,000,000 is stored as 4294967295.
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(callCount>uint.MaxValue ? uint.MaxValue : (uint)callCount));
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(linesCovered.Total));
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(linesCovered.Covered));
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(blocksCovered.Total));
    StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(blocksCovered.Covered));
    // A function with no file still gets a record, but no line annotation.
    if (absoluteFilename != null)
      _SourceFiles.GetOrInsertNew(absoluteFilename).GetOrInsertNew(line - 1).Add(_FunctionCount); //We add the function to its first visible line
    _FunctionCount++;
  }

  private MemoryStream[] _FileHash;
  private int _FileHashMask;
  private int _FileHashShift;

  /// <summary>
  /// Picks the smallest bit count from 1 to 24 with 2^bits &gt;= fileCountBound: 32 gives 5 bits
  /// and 32 buckets, 100 gives 7 bits and 128, and 1 still gives 2 buckets. Once buckets exist it
  /// does nothing, so it only matters if called before the first WriteFileLines.
  /// </summary>
  public void InitializeBuckets(int fileCountBound)
  {
    if (_FileHash != null)
      return;
    var bits = 1;
    while (bits < 24)
    {
      if ((1 << bits) >= fileCountBound)
        break;
      bits++;
    }
    _FileHash = Enumerable.Range(0, 1 << bits).Select(_ => new MemoryStream()).ToArray();
    _FileHashShift = bits;
    _FileHashMask  = (1 << bits) - 1;
  }

  /// <summary>
  /// Per line, writes nothing if the line has neither run data nor functions. Otherwise it writes
  /// an odd skip record for any gap, then an even value record, then the function ids if there are
  /// any. The file's entry ends with the record 1.
  /// </summary>
  public void WriteFileLines(CoverageReportReader.FileLineList line)
  {
    if (_FileHash == null)
      InitializeBuckets(32);
    // The bucket depends only on the file name without directories, so files with the same name
    // share a bucket.
    var bucketIdx = AnnotationTable.ComputeHash(PathHelper.GetFileName(line.FilePath))&_FileHashMask;
    var stream    = _FileHash[bucketIdx];

    KeyValuePair<int, List<int>>[] annotated;
    if (_SourceFiles.TryGetValue(line.FilePath,out var x))
    {
      // Removing the file here keeps Dispose from writing it a second time.
      _SourceFiles.Remove(line.FilePath);
      annotated = x.OrderBy(p => p.Key).ToArray();
    }
    else
      annotated = new KeyValuePair<int, List<int>>[0];

    SignedLeb128Writer.WriteSignedLeb128(stream, _Strings.InsertString(line.FilePath));

    var lineCount  = line.Lines.Length;
    var lastOffset = annotated.LastOrDefault();
    // Extends the walk past the end of Lines when a function is declared beyond the last line that
    // has coverage data.
    var max        = Math.Max(lineCount, lastOffset.Key + 1);

    int annotationBucketIdx = 0, lastInsertedLine = 0;
    for (int i = 0; i < max; i++)
    {
      // annotated is sorted by line, so one forward-moving cursor finds the entry for line i.
      while (annotationBucketIdx < annotated.Length && annotated[annotationBucketIdx].Key < i)
        annotationBucketIdx++;
      List<int> annotatedFunctions = null;
      if (annotationBucketIdx < annotated.Length && annotated[annotationBucketIdx].Key == i)
        annotatedFunctions = annotated[annotationBucketIdx].Value;
      long runs = -1;
      if (i < line.Lines.Length)
        runs = line.Lines[i].Runs;

      var hasFunctions     = (annotatedFunctions?.Count ?? 0) > 0;
      var hasCoverageStuff = runs != -1;
      if (hasFunctions || hasCoverageStuff)
      {
        if (lastInsertedLine != i)
          SignedLeb128Writer.WriteSignedLeb128(stream, ((i - lastInsertedLine) << 1) | 1);
        lastInsertedLine = i + 1;
        // Bit 0 stays clear, which tells a value apart from a skip record, and bit 1 flags that
        // function ids follow. Runs 5 gives 24, and Runs -1 gives 0, or 2 when functions follow.
        var value = (runs + 1) << 2;
        if (hasFunctions)
          value |= 2;
        SignedLeb128Writer.WriteSignedLeb128(stream, value);
        if (hasFunctions)
        {
          var count = annotatedFunctions.Count;
          var j     = 0;
          foreach (var f in annotatedFunctions)
          {
            // The last id carries the low bit, which ends the reader's id loop.
            if (++j == count)
              SignedLeb128Writer.WriteSignedLeb128(stream, (f << 1) | 1);
            else
              SignedLeb128Writer.WriteSignedLeb128(stream, f << 1);
          }
        }
      }
    }
    // 1 cannot be a skip record, because a skip record is only written for a nonzero gap.
    SignedLeb128Writer.WriteSignedLeb128(stream, 1); //Terminator
  }

  public void Dispose()
  {
    // Any WriteFileLines calls made below go to memory streams, so the file position still marks
    // the end of the function records.
    _Header.FunctionTable = new CoverageReportReader.StreamSummary(){Offset = (ulong)_RecordsStart, Length = (ulong)(_File.Position - _RecordsStart)};
    // Copied first because WriteFileLines removes entries from _SourceFiles during the loop.
    var unprocessed = _SourceFiles.ToArray();
    foreach (var kv in unprocessed)
      WriteFileLines(new CoverageReportReader.FileLineList() { FilePath = kv.Key, Lines = new CoverageReportReader.LineEntry[0] }); //Write remaining files

    if (_FileHash == null)
      InitializeBuckets(32);

    var headerLabelPosition = _File.Position;
    var bucketData = new MemoryStream();
    for (int i = 0; i < _FileHash.Length; i++)
    {
      var c = _FileHash[i];
      uint startPos;
      // Offsets are relative to the start of the bucket data, which follows the table of 4-byte
      // descriptors. The high bit marks an empty bucket, and the reader masks it off.
      if (c.Position == 0)
        startPos = 0x80000000 | (uint) bucketData.Position; //Mark as empty
      else 
        startPos = (uint) bucketData.Position;
      StreamExtensions.WriteBytes(_File, BitConverter.GetBytes(startPos));
      StreamExtensions.WriteBytes(bucketData, c.ToArray());
    }
    StreamExtensions.WriteBytes(_File, bucketData.ToArray());

    _Header.FileHashTable = new CoverageReportReader.StreamSummary()
    {
      Offset = (ulong)headerLabelPosition, Length = (ulong)(_File.Position - headerLabelPosition)
    };

    headerLabelPosition = _File.Position;
    StreamExtensions.WriteBytes(_File, _Strings.WriteData());
    _Header.StringTable = new CoverageReportReader.StreamSummary(){Offset = (ulong)headerLabelPosition, Length = (ulong)(_File.Position - headerLabelPosition)};
    // Stores the bit count; the reader rebuilds the bucket count as 1 << FileHashSize.
    _Header.FileHashSize = (uint)_FileHashShift;

    // Goes back and overwrites the zeroed header slot, so the header is written only once Dispose
    // has finished.
    _File.Position = 0;
    StreamExtensions.WriteBytes(_File, Encoding.ASCII.GetBytes(CoverageReportReader.Signature+"\x0"));
    StreamExtensions.WriteBytes(_File, ObjectSerializer.Serialize(_Header, ObjectSerializer.SerializerOptions.None));
    _File.Close();
  }
}
