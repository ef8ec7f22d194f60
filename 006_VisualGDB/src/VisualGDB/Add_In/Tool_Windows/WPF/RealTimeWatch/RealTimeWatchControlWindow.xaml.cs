/*
 * Saves recorded real-time watch data to one binary file and loads it back. The file holds a fixed
 * header, one descriptor per watched expression, the fixed-size records of each expression, and a
 * string table that stores each tag or message once. RealTimeWatchReportWriter writes a zeroed
 * placeholder header, streams each source's records while noting where they land, appends the
 * string table, then seeks back to fill in the real header. RealTimeWatchReportReader parses that
 * header, and LoadItems wraps each stream in a read-only data source that decodes records on
 * demand from the reader's single FileStream, locking it around each read. The reader and its data
 * sources share a reference count, so the file closes only after the reader and every source it
 * created are disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Serialization;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Opens the report in its constructor and keeps the FileStream open for the data sources that
    /// LoadItems creates. The reader and each of those sources must be disposed before the file
    /// closes.
    /// </summary>
    internal class RealTimeWatchReportReader: IDisposable
    {
        /// <summary>
        /// Starts at 1 for the reader's own hold. Each DataSourceBase adds one, and ReleaseRef
        /// closes the stream when the count falls to 0.
        /// </summary>
        int _ReferenceCount = 1;
        /// <summary>
        /// Shared by every data source of this reader. GetRecords locks on it so that setting
        /// Position and reading stay paired, and ReleaseRef sets it to null once it is closed.
        /// </summary>
        FileStream _Stream;
        /// <summary>
        /// Set to 1 by the first Dispose through Interlocked.Exchange, so later calls do not
        /// release the reader's reference a second time.
        /// </summary>
        int _Disposed;

        List<StreamDescriptor> _AllStreams = new List<StreamDescriptor>();
        StringTableReader _StringTable;
        public readonly long TicksPerSecond;

        /// <summary>
        /// One parsed stream descriptor. DataStart and DataSize give the absolute file offset and
        /// byte length of the stream's records, and TypeSpecificHeader holds the bytes that each
        /// Saved*DataSource constructor decodes.
        /// </summary>
        struct StreamDescriptor
        {
            public RealTimeWatchReportWriter.ExpressionType Type;
            public long DataStart, DataSize;
            public string Name;
            public string SourceType;
            public byte[] TypeSpecificHeader;

            public override string ToString()
            {
                return Name + ": " + Type;
            }
        }

        public RealTimeWatchReportReader(string fileName)
        {
            _Stream = new FileStream(fileName, System.IO.FileMode.Open, FileAccess.Read);
            // Signature bytes, one separator byte and the 32-bit header size. For example, the
            // 21-character Signature gives a 26-byte prefix.
            byte[] header = new byte[RealTimeWatchReportWriter.Signature.Length + 1 + 4];
            // Checking the length first gives a clear message for truncated files, and the Read
            // check below also catches short reads.
            if(_Stream.Length < header.Length)
                throw new Exception(fileName + " is too short");
            if(_Stream.Read(header, 0, header.Length) != header.Length)
                throw new Exception(fileName + " is too short");
            if(Encoding.ASCII.GetString(header, 0, RealTimeWatchReportWriter.Signature.Length) != RealTimeWatchReportWriter.Signature)
                throw new Exception("Mismatching signature in " + fileName);
            // Write counts this size from the signature onward. The read below takes headerSize -
            // 4 bytes after the size field, and every offset that follows is relative to this new
            // buffer.
            int headerSize = BitConverter.ToInt32(header, RealTimeWatchReportWriter.Signature.Length + 1);
            header = _Stream.ReadBytes(headerSize - 4);

            // Buffer layout: version at 0, stream count at 4, string table offset at 8, string
            // table size at 12, 64-bit ticks at 16, and stream descriptors from 24 onward.
            var formatVersion = BitConverter.ToInt32(header, 0);
            var numStreams = BitConverter.ToInt32(header, 4);
            var stringTableOffset = BitConverter.ToInt32(header, 8);
            var stringTableSize = BitConverter.ToInt32(header, 12);
            TicksPerSecond = BitConverter.ToInt64(header, 16);

            // Parsing the string table here moves the stream position. The data sources always set
            // Position themselves before reading, so this does not disturb them.
            _StringTable = new StringTableReader(_Stream, stringTableOffset, stringTableSize);

            int headerOffset = 24;

            for(int i = 0; i < numStreams; i++)
            {
                // Each descriptor has 32 fixed bytes (type, three lengths, 64-bit data start and
                // size), followed by the name, the source type and the type-specific bytes,
                // mirroring Expression.BuildHeader.
                var stream = new StreamDescriptor();
                stream.Type = (RealTimeWatchReportWriter.ExpressionType)BitConverter.ToInt32(header, headerOffset);
                var nameLength = BitConverter.ToInt32(header, headerOffset + 4);
                var typeLength = BitConverter.ToInt32(header, headerOffset + 8);
                var typeSpecificHeaderLength = BitConverter.ToInt32(header, headerOffset + 12);
                stream.DataStart = BitConverter.ToInt64(header, headerOffset + 16);
                stream.DataSize = BitConverter.ToInt64(header, headerOffset + 24);
                stream.Name = Encoding.UTF8.GetString(header, headerOffset + 32, nameLength);
                stream.SourceType = Encoding.UTF8.GetString(header, headerOffset + 32 + nameLength, typeLength);
                stream.TypeSpecificHeader = new byte[typeSpecificHeaderLength];
                Array.Copy(header, headerOffset + 32 + nameLength + typeLength, stream.TypeSpecificHeader, 0, typeSpecificHeaderLength);

                // Example: a 1-byte name, a 3-byte source type and a 16-byte type-specific header
                // move the offset by 32 + 1 + 3 + 16 = 52, so the next descriptor starts at 76.
                headerOffset += 32 + nameLength + typeLength + typeSpecificHeaderLength;
                _AllStreams.Add(stream);
            }
        }

        /// <summary>
        /// Yields items lazily, so each data source, and the reference it takes on the reader, is
        /// created only as the caller enumerates. Streams whose type matches no case, such as
        /// Invalid, are skipped.
        /// </summary>
        public IEnumerable<RealTimeWatchItem> LoadItems()
        {
            foreach(var stream in _AllStreams)
                switch(stream.Type)
                {
                    case RealTimeWatchReportWriter.ExpressionType.ResourceOccupancy: 
                        yield return new RealTimeWatchItem() { Text = stream.Name, Data = new SingleSourceRealTimeDataProvider(stream.Name, new SavedOccupancyDataSource(this, stream), stream.SourceType) }; 
                        break;

                    case RealTimeWatchReportWriter.ExpressionType.Scalar: 
                        yield return new RealTimeWatchItem() { Text = stream.Name, Data = new SingleSourceRealTimeDataProvider(stream.Name, new SavedScalarDataSource(this, stream), stream.SourceType) };
                        break;

                    case RealTimeWatchReportWriter.ExpressionType.Event: 
                        yield return new RealTimeWatchItem() { Text = stream.Name, Data = new SingleSourceRealTimeDataProvider(stream.Name, new SavedEventDataSource(this, stream), stream.SourceType) }; 
                        break;
                }
        }

        /// <summary>
        /// Decodes 20-byte occupancy records: start at 0, length at 8 and a string-table index for
        /// the tag at 16. The sparse index adds the 64-bit words at offsets 0 and 8.
        /// </summary>
        class SavedOccupancyDataSource : DataSourceBase<ResourceOccupancyRecord>, IResourceOccupancyDataSource 
        { 
            public SavedOccupancyDataSource(RealTimeWatchReportReader realTimeWatchReportReader, StreamDescriptor desc) : base(realTimeWatchReportReader, desc,
                new RecordLayout() { RecordSize = 8 * 2 + 4, EndAddend1Offset = 0, EndAddend2Offset = 8 })
            {
                // Field order mirrors BuildTypeSpecificHeader: min time, max time, then the
                // normal, merged and text brushes. DeserializeBrush advances offset through ref.
                var header = desc.TypeSpecificHeader;
                int offset = 0;

                MinTime = BitConverter.ToUInt64(header, offset); offset += 8;
                MaxTime = BitConverter.ToUInt64(header, offset); offset += 8;
                NormalBrush = header.DeserializeBrush(ref offset);
                MergedBrush = header.DeserializeBrush(ref offset);
                TextBrush = header.DeserializeBrush(ref offset);
            }

            public ulong MaxTime { get; private set; }
            public Brush MergedBrush { get; private set; }
            public ulong MinTime { get; private set; }
            public Brush NormalBrush { get; private set; }

            public string EmptyMessage => null;
            public Brush TextBrush { get; private set; }

            public event EventHandler DataUpdated;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void DiscardCollectedData() {}

            /// <summary>
            /// Decodes record i of the batch buffer starting at byte i * 20. A tag index of 0 comes
            /// back as null through GetStringByIndex.
            /// </summary>
            protected override ResourceOccupancyRecord LoadRecord(byte[] data, int i, ref bool foundLastRecord, out ulong recStart, out ulong recEnd)
            {
                var rec = new ResourceOccupancyRecord
                {
                    Start = BitConverter.ToUInt64(data, i * (8 * 2 + 4) + 0),
                    Length = BitConverter.ToUInt64(data, i * (8 * 2 + 4) + 8),
                    Tag = _Reader.GetStringByIndex(BitConverter.ToUInt32(data, i * (8 * 2 + 4) + 16)),
                };

                recStart = rec.Start;
                recEnd = rec.End;
                return rec;
            }
        }

        /// <summary>
        /// Decodes 20-byte scalar records: timestamp at 0, double value at 8 and a message string
        /// index at 16. EndAddend2Offset of -1 makes the index use the timestamp alone.
        /// </summary>
        class SavedScalarDataSource : DataSourceBase<ScalarRealtimeRecord>, IScalarRealtimeDataSource
        {
            public SavedScalarDataSource(RealTimeWatchReportReader realTimeWatchReportReader, StreamDescriptor desc) : base(realTimeWatchReportReader, desc,
                new RecordLayout() { RecordSize = 8 + 8 + 4, EndAddend1Offset = 0, EndAddend2Offset = -1 })
            {
                // Order mirrors the writer: min and max time, min and max value, one flag byte
                // where any nonzero value means bar diagram, then the brush.
                var header = desc.TypeSpecificHeader;
                int offset = 0;

                MinTime = BitConverter.ToUInt64(header, offset); offset += 8;
                MaxTime = BitConverter.ToUInt64(header, offset); offset += 8;
                MinimumValue = BitConverter.ToDouble(header, offset); offset += 8;
                MaximumValue = BitConverter.ToDouble(header, offset); offset += 8;
                ShowAsBarDiagram = header[offset++] != 0;

                NormalBrush = header.DeserializeBrush(ref offset);
            }

            public ulong MaxTime { get; private set; }
            public ulong MinTime { get; private set; }
            public Brush NormalBrush { get; private set; }
            public string EmptyMessage => null;
            public double MinimumValue { get; private set; }
            public double MaximumValue { get; private set; }
            public bool ShowAsBarDiagram { get; private set; }

            public event EventHandler DataUpdated;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void DiscardCollectedData() { }

            /// <summary>
            /// A sample is a single point in time, so start and end are both its timestamp. For
            /// example, record i = 2 is read from byte 40.
            /// </summary>
            protected override ScalarRealtimeRecord LoadRecord(byte[] data, int i, ref bool foundLastRecord, out ulong recStart, out ulong recEnd)
            {
                var rec = new ScalarRealtimeRecord
                {
                    Timestamp = BitConverter.ToUInt64(data, i * (8 + 8 + 4) + 0),
                    Value = BitConverter.ToDouble(data, i * (8 + 8 + 4) + 8),
                    OptionalValueMessage = _Reader.GetStringByIndex(BitConverter.ToUInt32(data, i * (8 + 8 + 4) + 16))
                };
                
                recStart = recEnd = rec.Timestamp;
                return rec;
            }
        }

        /// <summary>
        /// Decodes 12-byte event records: timestamp at 0 and a message string index at 8.
        /// </summary>
        class SavedEventDataSource: DataSourceBase<RealtimeEventRecord>, IRealtimeEventSource
        {
            public SavedEventDataSource(RealTimeWatchReportReader realTimeWatchReportReader, StreamDescriptor desc) : base(realTimeWatchReportReader, desc, 
                new RecordLayout() { RecordSize = 8 + 4, EndAddend1Offset = 0, EndAddend2Offset = -1 })
            {
                // Events carry only the time range. The writer appends nothing more for this kind.
                var header = desc.TypeSpecificHeader;
                int offset = 0;

                MinTime = BitConverter.ToUInt64(header, offset); offset += 8;
                MaxTime = BitConverter.ToUInt64(header, offset); offset += 8;
            }

            public ulong MaxTime { get; private set; }
            public ulong MinTime { get; private set; }
            public string EmptyMessage => null;

            public event EventHandler DataUpdated;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void DiscardCollectedData() { }

            protected override RealtimeEventRecord LoadRecord(byte[] data, int i, ref bool foundLastRecord, out ulong recStart, out ulong recEnd)
            {
                var rec = new RealtimeEventRecord
                {
                    Timestamp = BitConverter.ToUInt64(data, i * (8 + 4) + 0),
                    Message = _Reader.GetStringByIndex(BitConverter.ToUInt32(data, i * (8 + 4) + 8))
                };

                recStart = recEnd = rec.Timestamp;
                return rec;
            }
        }

        /// <summary>
        /// Shared decoding for saved streams. Subclasses supply the record layout and LoadRecord,
        /// and this class finds where a time window begins and reads records in batches from the
        /// reader's stream.
        /// </summary>
        abstract class DataSourceBase<_RecordType>: IDisposable
        {
            protected RealTimeWatchReportReader _Reader;
            protected readonly StreamDescriptor _Descriptor;
            /// <summary>
            /// RecordSize is the number of bytes per record. The index end time is the 64-bit word
            /// at EndAddend1Offset, plus the one at EndAddend2Offset when that offset is not
            /// negative.
            /// </summary>
            protected struct RecordLayout
            {
                public int RecordSize;
                public int EndAddend1Offset;
                public int EndAddend2Offset;
            };

            /// <summary>
            /// One sampled record: its number within the stream and its end time.
            /// </summary>
            protected struct IndexEntry
            {
                public long RecordNumber;
                public ulong EndTime;
            }

            /// <summary>
            /// Built on the first LocateFirstRecordForOffset call and kept for the lifetime of the
            /// source.
            /// </summary>
            protected IndexEntry[] _FileIndex;
            private RecordLayout _Layout;

            protected abstract _RecordType LoadRecord(byte[] data, int i, ref bool foundLastRecord, out ulong recStart, out ulong recEnd);
            /// <summary>
            /// The extra reference keeps the file open until this source is disposed, even if the
            /// reader itself is disposed first.
            /// </summary>
            protected DataSourceBase(RealTimeWatchReportReader realTimeWatchReportReader, StreamDescriptor desc, RecordLayout layout)
            {
                _Descriptor = desc;
                _Reader = realTimeWatchReportReader;
                _Layout = layout;
                Interlocked.Increment(ref _Reader._ReferenceCount);
            }

            /// <summary>
            /// Returns the record number from which a scan for startTime should begin. expectedTime
            /// gets that index entry's end time, or ulong.MaxValue when the scan starts at record
            /// 0.
            /// </summary>
            protected long LocateFirstRecordForOffset(ulong startTime, out ulong expectedTime)
            {
                int recSize = _Layout.RecordSize;

                if(_FileIndex == null)
                {
                    // Integer division drops any trailing partial record. For example, DataSize
                    // 205 with 20-byte records gives 10 records.
                    long records = _Descriptor.DataSize / recSize;
                    // Sampling interval. For example, 1,000,000 records give one entry per 100
                    // records, about 10,000 entries; under 20,000 records every record gets an
                    // entry.
                    int recentries = (int)Math.Max(1, records / 10000);
                    List<IndexEntry> idx = new List<IndexEntry>() { Capacity = 10000 };

                    // Building the index moves the shared stream position. This method runs only
                    // from GetRecords inside its lock, and GetRecords sets Position again
                    // afterwards.
                    _Reader._Stream.Position = _Descriptor.DataStart;
                    byte[] readBuf = new byte[recSize * recentries];

                    for(long start = 0; start < records; )
                    {
                        // The last chunk can be shorter than recentries.
                        long toRead = Math.Min(recentries, records - start);
                        if(_Reader._Stream.Read(readBuf, 0, (int)toRead * recSize) != toRead * recSize)
                            throw new Exception("Failed to read real-time data at offset " + _Reader._Stream.Position);
                            
                        // Only the first record of each chunk is sampled, so each entry holds the
                        // end time of the record that opens its chunk.
                        long recEnd = (long)BitConverter.ToUInt64(readBuf, _Layout.EndAddend1Offset);
                        if(_Layout.EndAddend2Offset >= 0)
                            recEnd += (long)BitConverter.ToUInt64(readBuf, _Layout.EndAddend2Offset);

                        idx.Add(new IndexEntry() { RecordNumber = start, EndTime = (ulong)recEnd });
                        start += recentries;
                    }

                    _FileIndex = idx.ToArray();
                }

                // Keeps the last entry whose end time is still before startTime. Example: entries
                // (0, 50), (100, 120), (200, 300) with startTime 150 give record 100 and
                // expectedTime 120.
                long result = 0;
                expectedTime = ulong.MaxValue;

                // The scan stops at the first entry that reaches startTime, so it relies on
                // sampled end times rising with record number.
                foreach(var entry in _FileIndex)
                    if(entry.EndTime >= startTime)
                        break;
                    else
                    {
                        result = entry.RecordNumber;
                        expectedTime = entry.EndTime;
                    }

                return result;
            }

            /// <summary>
            /// Returns records from the chunk found by LocateFirstRecordForOffset up to and
            /// including the first record that starts after start + size. Earlier records in that
            /// chunk are not filtered out. Example: start 100, size 50 and timestamps 90, 140, 151
            /// give all three.
            /// </summary>
            public IEnumerable<_RecordType> GetRecords(ulong start, ulong size)
            {
                int recSize = _Layout.RecordSize;
                long records = _Descriptor.DataSize / recSize;

                //Avoid opening a new handle for each time range view
                lock(_Reader._Stream)
                {
                    ulong expectedTime;
                    long firstRecord = LocateFirstRecordForOffset(start, out expectedTime);

                    List<_RecordType> result = new List<_RecordType>();

                    // Position is set only after the index lookup, because building the index
                    // leaves the stream elsewhere.
                    _Reader._Stream.Position = _Descriptor.DataStart + firstRecord * recSize;
                    const int maxRecordsAtTheTime = 1000;
                    bool foundLastRecord = false;
                    // Holds up to 1000 records per read; for example, 20,000 bytes for 20-byte
                    // records.
                    byte[] readBuf = new byte[recSize * maxRecordsAtTheTime];

                    for(long rec = firstRecord; rec < records && !foundLastRecord; )
                    {
                        long numRecsRead = Math.Min(maxRecordsAtTheTime, records - rec);
                        if(_Reader._Stream.Read(readBuf, 0, (int)numRecsRead * recSize) != numRecsRead * recSize)
                            throw new Exception("Failed to read real-time data at offset " + _Reader._Stream.Position);

                        for(int i = 0; i < numRecsRead; i++)
                        {
                            ulong recStart, recEnd;
                            // LoadRecord may set foundLastRecord through ref to end the loop
                            // early. The subclasses here leave it unchanged.
                            var converted = LoadRecord(readBuf, i, ref foundLastRecord, out recStart, out recEnd);
                            // The record is added before the bound test, so the first record
                            // starting past start + size is still part of the result.
                            result.Add(converted);

                            if(recStart > start + size)
                            {
                                foundLastRecord = true;
                                break;
                            }
                        }

                        // Advancing by a full batch is enough: a shorter batch only happens at the
                        // end of the stream, where the loop stops anyway.
                        rec += maxRecordsAtTheTime;
                    }
                    
                    return result;
                }
            }

            /// <summary>
            /// Exchange clears the field atomically, so the reader's reference is released once
            /// even if Dispose is called again or from two threads.
            /// </summary>
            public void Dispose()
            {
                var reader = Interlocked.Exchange(ref _Reader, null);
                if(reader != null)
                    reader.ReleaseRef();
            }
        }

        /// <summary>
        /// Index 0 means no string: MapString returns 0 for null or empty strings, and offset 0 of
        /// the table is its leading zero byte.
        /// </summary>
        private string GetStringByIndex(uint index)
        {
            if(index == 0)
                return null;
            return _StringTable.GetStringByIndex(index);
        }

        /// <summary>
        /// Keys each zero-terminated UTF-8 string by its byte offset within the table, which
        /// matches the indexes that StringTableWriter.MapString hands out.
        /// </summary>
        class StringTableReader
        {
            Dictionary<uint, string> _StringTable = new Dictionary<uint, string>();

            public StringTableReader(FileStream stream, int stringTableOffset, int stringTableSize)
            {
                stream.Position = stringTableOffset;
                byte[] data = new byte[stringTableSize];

                if(stream.Read(data, 0, stringTableSize) != stringTableSize)
                    throw new Exception("Failed to read the string table");

                // Trace: bytes [0, a, b, 0, c, 0] map 1 to "ab" and 4 to "c", then the final line
                // below maps 6 to an empty string.
                int stringStart = -1;

                // Bytes before the first zero are not stored, because stringStart stays -1 until a
                // zero is seen.
                for(int i = 0; i < data.Length; i++)
                    if(data[i] == 0)
                    {
                        if(stringStart != -1)
                            _StringTable[(uint)stringStart] = Encoding.UTF8.GetString(data, stringStart, i - stringStart);
                        stringStart = i + 1;
                    }

                //If the string table does not end with 0 (which is acceptable although we do not produce such files)
                _StringTable[(uint)stringStart] = Encoding.UTF8.GetString(data, stringStart, data.Length - stringStart);
            }

            /// <summary>
            /// An index that is not the start of a string yields null, because TryGetValue leaves
            /// str at its default.
            /// </summary>
            public string GetStringByIndex(uint index)
            {
                string str;
                _StringTable.TryGetValue(index, out str);
                return str;
            }
        }

        public void Dispose()
        {
            if(Interlocked.Exchange(ref _Disposed, 1) == 0)
                ReleaseRef();
        }

        /// <summary>
        /// Called by the reader's Dispose and by each data source's Dispose. Whichever call brings
        /// the count to zero closes the stream.
        /// </summary>
        void ReleaseRef()
        {
            if(Interlocked.Decrement(ref _ReferenceCount) == 0)
            {
                _Stream.Close();
                _Stream = null;
            }
        }
    }

    /// <summary>
    /// Collects data sources through AddExpression and writes them all in a single Write call. The
    /// file is open only during Write.
    /// </summary>
    internal class RealTimeWatchReportWriter: IDisposable
    {
        string _FileName;
        List<Expression> _AllItems = new List<Expression>();

        /// <summary>
        /// Written as ASCII at the start of the file, followed by one zero byte. The reader
        /// compares these bytes with the same constant.
        /// </summary>
        public const string Signature = "XXREALTIMEWATCHREPORT";
        public const int FormatVersion = 1;
        long _TicksPerSecond;

        public RealTimeWatchReportWriter(string fileName, long ticksPerSecond)
        {
            _FileName = fileName;
            _TicksPerSecond = ticksPerSecond;
        }

        /// <summary>
        /// ParseErrorPseudoDataProvider sources are dropped and leave no stream in the file. Kept
        /// items stay in call order, which is also the order of descriptors and data in the file.
        /// </summary>
        public void AddExpression(string expression, IRealTimeWatchDataSource dataSource, string sourceTypeName)
        {
            if(dataSource is ParseErrorPseudoDataProvider)
                return;

            _AllItems.Add(new Expression()
            {
                Name = expression,
                Source = dataSource,
                SourceType = sourceTypeName
            });
        }

        /// <summary>
        /// One stream to save. Write fills DataOffset and DataLength while serializing its records.
        /// </summary>
        class Expression
        {
            public string Name;
            public string SourceType;
            public IRealTimeWatchDataSource Source;
            public long DataOffset, DataLength;
            /// <summary>
            /// Checked in a fixed order, so a source implementing several interfaces is classified
            /// by the first match. Any other source throws here, and that failure also stops
            /// BuildHeader.
            /// </summary>
            public ExpressionType Type
            {
                get
                {
                    if(Source is IResourceOccupancyDataSource)
                        return ExpressionType.ResourceOccupancy;
                    if(Source is IScalarRealtimeDataSource)
                        return ExpressionType.Scalar;
                    if(Source is IRealtimeEventSource)
                        return ExpressionType.Event;
                    throw new Exception("Cannot serialize real-time data stream of type " + Source.GetType().ToString());
                }
            }

            /// <summary>
            /// Emits the 32 fixed bytes the reader parses, then the name, the source type and the
            /// type-specific bytes. DataOffset and DataLength always take 8 bytes each, so the
            /// length is the same before and after Write fills them in, which lets Write size the
            /// header in advance.
            /// </summary>
            public byte[] BuildHeader()
            {
                List<byte> header = new List<byte>();
                var typeSpecificParameters = BuildTypeSpecificHeader();
                var nameBytes = Encoding.UTF8.GetBytes(Name);
                var sourceTypeBytes = Encoding.UTF8.GetBytes(SourceType);

                header.AddRange(BitConverter.GetBytes((int)Type));
                header.AddRange(BitConverter.GetBytes(nameBytes.Length));
                header.AddRange(BitConverter.GetBytes(sourceTypeBytes.Length));
                header.AddRange(BitConverter.GetBytes(typeSpecificParameters.Length));
                header.AddRange(BitConverter.GetBytes(DataOffset));
                header.AddRange(BitConverter.GetBytes(DataLength));

                header.AddRange(nameBytes);
                header.AddRange(sourceTypeBytes);
                header.AddRange(typeSpecificParameters);

                return header.ToArray();
            }

            /// <summary>
            /// Writes each record in the layout its Saved*DataSource decodes: 20 bytes for
            /// occupancy and scalar records, 12 for events. Strings are stored as 32-bit
            /// string-table offsets.
            /// </summary>
            public void Serialize(FileStream fs, StringTableWriter stringTable)
            {
                if(Source is IResourceOccupancyDataSource)
                {
                    var os = Source as IResourceOccupancyDataSource;
                    foreach(var rec in os.GetRecords(os.MinTime, os.MaxTime))
                    {
                        fs.Write(BitConverter.GetBytes(rec.Start));
                        fs.Write(BitConverter.GetBytes(rec.Length));
                        fs.Write(BitConverter.GetBytes(stringTable.MapString(rec.Tag)));
                    }
                }
                else if(Source is IScalarRealtimeDataSource)
                {
                    var ss = Source as IScalarRealtimeDataSource;
                    foreach(var rec in ss.GetRecords(ss.MinTime, ss.MaxTime))
                    {
                        fs.Write(BitConverter.GetBytes(rec.Timestamp));
                        fs.Write(BitConverter.GetBytes(rec.Value));
                        fs.Write(BitConverter.GetBytes(stringTable.MapString(rec.OptionalValueMessage)));
                    }
                }
                else if(Source is IRealtimeEventSource)
                {
                    var os = Source as IRealtimeEventSource;
                    foreach(var rec in os.GetRecords(os.MinTime, os.MaxTime))
                    {
                        fs.Write(BitConverter.GetBytes(rec.Timestamp));
                        fs.Write(BitConverter.GetBytes(stringTable.MapString(rec.Message)));
                    }
                }
                else
                    throw new Exception("Cannot serialize real-time data stream of type " + Source.GetType().ToString());
            }

            /// <summary>
            /// Every kind starts with MinTime and MaxTime, and the reader decodes the remaining
            /// fields in the same order as they are appended here.
            /// </summary>
            public byte[] BuildTypeSpecificHeader()
            {
                List<byte> data = new List<byte>();
                data.AddRange(BitConverter.GetBytes(Source.MinTime));
                data.AddRange(BitConverter.GetBytes(Source.MaxTime));

                if(Source is IResourceOccupancyDataSource)
                {
                    var os = Source as IResourceOccupancyDataSource;
                    data.AddRange(os.NormalBrush.Serialize());
                    data.AddRange(os.MergedBrush.Serialize());
                    data.AddRange(os.TextBrush.Serialize());
                }
                else if(Source is IScalarRealtimeDataSource)
                {
                    var ss = Source as IScalarRealtimeDataSource;
                    data.AddRange(BitConverter.GetBytes(ss.MinimumValue));
                    data.AddRange(BitConverter.GetBytes(ss.MaximumValue));
                    data.Add(ss.ShowAsBarDiagram ? (byte)1 : (byte)0);
                    data.AddRange(ss.NormalBrush.Serialize());
                }
                else if(!(Source is IRealtimeEventSource))
                    throw new Exception("Cannot serialize real-time data stream of type " + Source.GetType().ToString());

                return data.ToArray();
            }
        }

        /// <summary>
        /// Stored as a 32-bit int in each descriptor. Invalid (0) is never written, because
        /// Expression.Type throws instead of returning it.
        /// </summary>
        public enum ExpressionType
        {
            Invalid,
            ResourceOccupancy,
            Scalar,
            Event
        }

        /// <summary>
        /// Byte 0 is a single zero so that index 0 can mean no string. Equal strings share one
        /// offset.
        /// </summary>
        class StringTableWriter
        {
            List<byte> _Data = new List<byte>() { 0 };
            Dictionary<string, uint> _Dict = new Dictionary<string, uint>();
            /// <summary>
            /// Includes the leading zero byte and each terminator.
            /// </summary>
            public uint Size { get { return (uint)_Data.Count; } }

            /// <summary>
            /// Example: on a fresh table "ab" maps to 1 and the data becomes [0, a, b, 0]; "c" then
            /// maps to 4; a repeated "ab" returns 1 without growing the table.
            /// </summary>
            public uint MapString(string str)
            {
                if(string.IsNullOrEmpty(str))
                    return 0;
                uint result;
                if(_Dict.TryGetValue(str, out result))
                    return result;

                _Dict[str] = result = (uint)_Data.Count;
                _Data.AddRange(Encoding.UTF8.GetBytes(str));
                _Data.Add(0);
                return result;
            }

            internal void Save(FileStream fs)
            {
                fs.Write(_Data.ToArray());
            }
        }

        /// <summary>
        /// Lays out the file in one pass plus a seek back, because the header must hold data
        /// offsets and the string table location, which are known only after the data is written.
        /// </summary>
        public void Write()
        {
            // Signature, separator byte, 12 bytes for the size, version and count fields, and 16
            // for the string table offset, string table size and ticks. Example: one 52-byte
            // descriptor gives 21 + 1 + 28 + 52 = 102.
            int headerSize = Signature.Length + 1 + 12 + 16 + _AllItems.Sum(i => i.BuildHeader().Length);
            var stringTable = new StringTableWriter();

            using(var fs = new FileStream(_FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // A zeroed placeholder reserves the header space, so the record data starts right
                // after it.
                fs.Write(new byte[headerSize], 0, headerSize);

                foreach(var item in _AllItems)
                {
                    // Offsets are absolute file positions, which the reader uses directly as
                    // DataStart.
                    item.DataOffset = fs.Position;
                    item.Serialize(fs, stringTable);
                    item.DataLength = fs.Position - item.DataOffset;
                }

                // The string table follows all record data. Its offset is written as a 32-bit
                // value.
                uint stringTableOffset = (uint)fs.Position;
                stringTable.Save(fs);
                
                // Seeks back to overwrite the placeholder now that every offset is known.
                fs.Position = 0;
                fs.Write(Encoding.ASCII.GetBytes(Signature));
                fs.Write(new byte[1]);
                fs.Write(BitConverter.GetBytes(headerSize));
                
                fs.Write(BitConverter.GetBytes(FormatVersion));
                fs.Write(BitConverter.GetBytes(_AllItems.Count));
                fs.Write(BitConverter.GetBytes(stringTableOffset));
                fs.Write(BitConverter.GetBytes(stringTable.Size));
                fs.Write(BitConverter.GetBytes(_TicksPerSecond));

                // This second BuildHeader pass now contains the real DataOffset and DataLength
                // values.
                foreach(var item in _AllItems)
                    fs.Write(item.BuildHeader());

                // If the second pass produced a different total length than the first, the header
                // would not end where the record data begins, so Write throws.
                if(fs.Position != headerSize)
                    throw new Exception("Mismatching header size while trying to save real-time data");
            }
        }

        /// <summary>
        /// Nothing to release: Write opens and closes the file itself.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
