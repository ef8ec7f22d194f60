/*
 * Reads a saved real-time watch report file and exposes each recorded data source as a watch item
 * whose records are read from the file on demand. The constructor checks the header, loads the
 * string table and parses the list of data source descriptors. GetWatchItems then wraps each
 * descriptor of a known kind in a typed data source. All data sources share one FileStream, take a
 * lock on it while reading, and resolve string references through the shared table. The stream is
 * reference counted: the reader holds one reference, each data source adds one, and the file is
 * closed when the last one is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.AdvancedAnalysis;

internal class WatchReportReader : IDisposable
{
    /// <summary>
    /// The file starts with these 21 ASCII bytes, then one byte that is not checked, then a 4-byte
    /// header length, so the fixed prefix is 26 bytes.
    /// </summary>
    const string ReportFileSignature = "XXREALTIMEWATCHREPORT";

    FileStream reportStream;
    /// <summary>
    /// Starts at 1 for the reader's own reference, which Dispose releases; each DataSourceBase
    /// constructor adds one, and the stream closes when the count reaches zero.
    /// </summary>
    long idReferenceCount = 1;
    /// <summary>
    /// Zero until Dispose swaps it to 1, so the reader's own reference is released once even if
    /// Dispose is called again.
    /// </summary>
    int closed;
    /// <summary>
    /// Record tag and message fields are indexes into this table.
    /// </summary>
    StringTable2 stringTable;

    public readonly long reportTime;

    /// <summary>
    /// Descriptors in file order; GetWatchItems turns them into data sources.
    /// </summary>
    List<WatchEntry> dataSources = new List<WatchEntry>();

    public WatchReportReader(string path)
    {
        reportStream = new FileStream(path, FileMode.Open, FileAccess.Read);

        //Read the file header
        byte[] headerData = new byte[ReportFileSignature.Length + 1 + 4];
        if(reportStream.Length < headerData.Length)
            throw new Exception(path + " is too short");
        if(reportStream.Read(headerData, 0, headerData.Length) != headerData.Length)
            throw new Exception(path + " is too short");
        if(System.Text.Encoding.ASCII.GetString(headerData, 0, ReportFileSignature.Length) != ReportFileSignature)
            throw new Exception("Mismatching signature in " + path);

        // The length counts its own four bytes, so numBytes - 4 bytes follow. The minimum of 28
        // guarantees the 24-byte fixed header; for example, numBytes = 100 reads 96 more bytes.
        uint numBytes = BitConverter.ToUInt32(headerData, ReportFileSignature.Length + 1);
        if(numBytes < 4 + 24 || (long)(numBytes - 4) > reportStream.Length - reportStream.Position)
            throw new Exception("Invalid header size in " + path);

        headerData = BrushSerialization.ReadBytes(reportStream, (int)numBytes - 4);
        if(headerData == null || headerData.Length < 24)
            throw new Exception(path + " is too short");
        uint signature = BitConverter.ToUInt32(headerData, 0);
        // Header layout: source count at 4, string table offset at 8 and size at 12, a 64-bit time
        // at 16, and descriptors from offset 24.
        int sourceCount = BitConverter.ToInt32(headerData, 4);
        uint stringTableOffset = BitConverter.ToUInt32(headerData, 8);
        uint stringTableSize = BitConverter.ToUInt32(headerData, 12);
        reportTime = BitConverter.ToInt64(headerData, 16);
        // Adding in long keeps two large uint values from wrapping past the length check.
        if((long)stringTableOffset + stringTableSize > reportStream.Length)
            throw new Exception("Invalid string table location in " + path);
        stringTable = new StringTable2(reportStream, (int)stringTableOffset, (int)stringTableSize);
        int offset = 24;

        for(int i = 0; i < sourceCount; i++)
        {
            // Each descriptor has a 32-byte fixed part: kind, name length, tag length and payload
            // length (4 bytes each), then data offset and size (8 bytes each).
            if((long)offset + 32 > headerData.Length)
                throw new Exception("Truncated data source list in " + path);
            WatchEntry h = new WatchEntry();
            h.Kind = (ReportWriter2.DataSourceTypes)BitConverter.ToUInt32(headerData, offset);
            uint rawNameLength = BitConverter.ToUInt32(headerData, offset + 4);
            uint rawTagLength = BitConverter.ToUInt32(headerData, offset + 8);
            uint rawMaxDataItemLength = BitConverter.ToUInt32(headerData, offset + 12);
            // The sum is computed in long, because the left operand is long, so huge lengths
            // cannot wrap and pass the check.
            if((long)offset + 32 + rawNameLength + rawTagLength + rawMaxDataItemLength > headerData.Length)
                throw new Exception("Invalid data source entry in " + path);
            int nameLength = (int)rawNameLength;
            int tagLength = (int)rawTagLength;
            int maxDataItemLength = (int)rawMaxDataItemLength;
            h.Offset = BitConverter.ToInt64(headerData, offset + 16);
            h.Size = BitConverter.ToInt64(headerData, offset + 24);
            // The data region must lie inside the file; comparing Size with Length - Offset avoids
            // overflowing Offset + Size.
            if(h.Offset < 0 || h.Size < 0 || h.Offset > reportStream.Length || h.Size > reportStream.Length - h.Offset)
                throw new Exception("Invalid data location in " + path);
            h.Name = System.Text.Encoding.UTF8.GetString(headerData, offset + 32, nameLength);
            h.Description = System.Text.Encoding.UTF8.GetString(headerData, offset + 32 + nameLength, tagLength);
            // The payload holds kind-specific settings that each data source constructor decodes.
            h.Payload = new byte[maxDataItemLength];
            Array.Copy(headerData, offset + 32 + nameLength + tagLength, h.Payload, 0, maxDataItemLength);
            // Example: a name of 5 bytes, a tag of 3 and a payload of 20 put the next descriptor
            // at offset + 60.
            offset += 32 + nameLength + tagLength + maxDataItemLength;
            dataSources.Add(h);
        }
    }

    struct WatchEntry
    {
        public ReportWriter2.DataSourceTypes Kind;
        public long Offset;
        public long Size;
        public string Name, Description;
        public byte[] Payload;

        public override string ToString()
        {
            return Name + ": " + Kind.ToString();
        }
    }

    /// <summary>
    /// Reads the fixed-size records stored in one data source's region of the file and leaves it to
    /// subclasses to turn each record into a typed value.
    /// </summary>
    abstract class DataSourceBase<_RecordType> : IDisposable
    {
        protected WatchReportReader reader;
        protected readonly WatchEntry entry;
        protected IndexEntry[] indexTable;

        /// <summary>
        /// TimeOffset locates a record's 64-bit time. If ValueOffset is 0 or more, the 64-bit value
        /// there is added to the time to form the index key; -1 means the time alone is the key.
        /// </summary>
        protected struct RecordLayout
        {
            public int RecordSize;
            public int TimeOffset;
            public int ValueOffset;
        }

        /// <summary>
        /// Decodes record n of the buffer and reports its time span through recordStart and
        /// recordEnd. Setting stopDecoding ends the read.
        /// </summary>
        protected abstract _RecordType DecodeRecord(byte[] buffer, int n, ref bool stopDecoding, out ulong recordStart, out ulong recordEnd);
        protected RecordLayout layout;

        /// <summary>
        /// Position is a record number, not a byte offset. Timestamp is the key of the first record
        /// in the indexed block.
        /// </summary>
        protected struct IndexEntry
        {
            public long Position;
            public ulong Timestamp;
        }

        protected DataSourceBase(WatchReportReader reader, WatchEntry entry, RecordLayout layout)
        {
            this.entry = entry;
            this.reader = reader;
            this.layout = layout;

            // Takes a reference so the shared stream stays open for as long as this source is not
            // disposed.
            System.Threading.Interlocked.Increment(ref this.reader.idReferenceCount);
        }

        /// <summary>
        /// Returns the record number to start reading at. It moves the shared stream's position, so
        /// it must run under the stream lock, as GetRecords does.
        /// </summary>
        protected long FindStartIndex(ulong nTime, out ulong nIntervalEnd)
        {
            int ns = layout.RecordSize;

            if(indexTable == null)
            {
                //Compute the time map lazily to reduce the initialization complexity.
                long maxRecordId = entry.Size / ns;
                // The index is capped at about 10,000 blocks. For example, 25,000 records give
                // blocks of 2 and 12,500 entries (integer division), and 5,000 records give one
                // entry per record.
                int packetSize = Math.Max(1, (int)(maxRecordId / 10000));
                List<IndexEntry> map = new List<IndexEntry>() { Capacity = 10000 };

                reader.reportStream.Position = entry.Offset;
                byte[] buffer = new byte[ns * packetSize];

                for(long start = 0; start < maxRecordId; start += packetSize)
                {
                    long actuallyRead = Math.Min(packetSize, maxRecordId - start);

                    if(reader.reportStream.Read(buffer, 0, (int)actuallyRead * ns) != actuallyRead * ns)
                        throw new Exception("Failed to read real-time data at offset " + reader.reportStream.Position.ToString());
                    // Only the first record of each block is read for its key.
                    ulong t = BitConverter.ToUInt64(buffer, layout.TimeOffset);
                    // For occupancy records this is start + length, the end time, so a block is
                    // passed over only when its first interval ended before the requested time.
                    if(layout.ValueOffset >= 0)
                        t += BitConverter.ToUInt64(buffer, layout.ValueOffset);

                    map.Add(new IndexEntry() { Position = start, Timestamp = t });
                }


                indexTable = map.ToArray();
            }



            //Find the last indexed block that starts before the requested time
            long result = 0;
            nIntervalEnd = ulong.MaxValue;

            // Keeps the last entry whose key is below nTime. For example, keys 0, 100, 200 and
            // nTime 150 return the position of the key-100 block with nIntervalEnd 100. If the
            // first key is already at or past nTime, the result is record 0 with ulong.MaxValue.
            foreach(var m in indexTable)
            {
                if(m.Timestamp >= nTime)
                    break;

                result = m.Position;
                nIntervalEnd = m.Timestamp;
            }

            return result;
        }

        public IEnumerable<_RecordType> GetRecords(ulong startTime, ulong duration)
        {
            int ns = layout.RecordSize;
            long maxRecordId = entry.Size / ns;
            // All data sources of one reader share this stream and its position, so the seek and
            // the reads must not interleave.
            lock(reader.reportStream)
            {
                ulong t;
                long startRecordId = FindStartIndex(startTime, out t);
                var result = new List<_RecordType>();
                // A record number times the record size gives the byte offset inside the region.
                reader.reportStream.Position = entry.Offset + startRecordId * ns;
                const int packetSize = 1000;
                bool stop = false;

                byte[] buffer = new byte[ns * packetSize];
                for(long start = startRecordId; start < maxRecordId && !stop; start += packetSize)
                {
                    long actuallyRead = Math.Min(packetSize, maxRecordId - start);

                    if(reader.reportStream.Read(buffer, 0, (int)actuallyRead * ns) != actuallyRead * ns)
                        throw new Exception("Failed to read real-time data at offset " + reader.reportStream.Position.ToString());

                    for(int i = 0; i < (int)actuallyRead; i++)
                    {
                        ulong recordStart, recordEnd;
                        var r = DecodeRecord(buffer, i, ref stop, out recordStart, out recordEnd);
                        result.Add(r);
                        // The first record that starts after the window is still added, then
                        // reading stops. A stop set by DecodeRecord only ends the outer loop after
                        // the current packet.
                        if(recordStart > startTime + duration)
                        {
                            stop = true;
                            break;
                        }
                    }
                }

                // The whole list is built before the lock is released, so enumerating the result
                // never touches the stream.
                return result;
            }
        }

        public void Dispose()
        {
            // Swapping reader to null releases this source's reference once; later Dispose calls
            // find null and do nothing.
            System.Threading.Interlocked.Exchange(ref reader, null)?.DecrementReferenceCount();
        }
    }

    class OccupancyDataSource : DataSourceBase<ResourceOccupancyRecord>, IResourceOccupancyDataSource
    {

        /// <summary>
        /// Each 20-byte record holds start time, length and a string reference. The index key is
        /// start plus length.
        /// </summary>
        public OccupancyDataSource(WatchReportReader reader, WatchEntry entry) : base(reader, entry, new RecordLayout() { RecordSize = 20, TimeOffset = 0, ValueOffset = 8 })
        {
            // Payload: two 64-bit time bounds followed by the normal, merged and text brushes,
            // read in that order with pos advanced by each read.
            var s = entry.Payload;
            int pos = 0;
            ulong min = BitConverter.ToUInt64(s, pos);
            pos += 8;
            ulong max = BitConverter.ToUInt64(s, pos);

            Bounds = new TimeBounds(min, max);
            pos += 8;

            NormalBrush = BrushSerialization.FromBytes(s, ref pos);
            MergedBrush = BrushSerialization.FromBytes(s, ref pos);
            TextBrush = BrushSerialization.FromBytes(s, ref pos);
        }

        public TimeBounds Bounds { get; private set; }
        public System.Windows.Media.Brush MergedBrush { get; private set; }
        public System.Windows.Media.Brush NormalBrush { get; private set; }
        public string EmptyMessage { get { return null; } }
        public System.Windows.Media.Brush TextBrush { get; private set; }

        public event EventHandler DataUpdated;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void DiscardCollectedData()
        {
        }

        protected override ResourceOccupancyRecord DecodeRecord(byte[] buffer, int n, ref bool stopDecoding, out ulong recordStart, out ulong recordEnd)
        {
            ResourceOccupancyRecord r = new ResourceOccupancyRecord()
            {
                Start = BitConverter.ToUInt64(buffer, n * 20 + 0),
                Length = BitConverter.ToUInt64(buffer, n * 20 + 8),
                Tag = reader.ResolveStringReference(BitConverter.ToUInt32(buffer, n * 20 + 16)),
            };

            recordStart = r.Start;
            // recordEnd is taken from the record's End property, not read from the buffer.
            recordEnd = r.End;
            return r;
        }
    }

    class ScalarDataSource : DataSourceBase<ScalarRealtimeRecord>, IScalarRealtimeDataSource
    {
        /// <summary>
        /// Each 20-byte record holds a timestamp, a double value and a string reference.
        /// ValueOffset -1 keys the index on the timestamp alone.
        /// </summary>
        public ScalarDataSource(WatchReportReader reader, WatchEntry entry) : base(reader, entry, new RecordLayout() { RecordSize = 20, TimeOffset = 0, ValueOffset = -1 })
        {
            // Payload: two 64-bit time bounds, minimum and maximum doubles, one display style
            // byte, then the normal brush.
            var s = entry.Payload;
            int pos = 0;

            ulong min = BitConverter.ToUInt64(s, pos);
            pos += 8;
            ulong max = BitConverter.ToUInt64(s, pos);
            pos += 8;

            Bounds = new TimeBounds(min, max);

            MinimumValue = BitConverter.ToDouble(s, pos);
            pos += 8;
            MaximumValue = BitConverter.ToDouble(s, pos);
            pos += 8;


            DisplayStyle = (ScalarDataDisplayStyle)s[pos++];
            NormalBrush = BrushSerialization.FromBytes(s, ref pos);
        }

        public TimeBounds Bounds { get; private set; }
        public System.Windows.Media.Brush NormalBrush { get; private set; }
        public string EmptyMessage { get { return null; } }
        public double MinimumValue { get; private set; }
        public double MaximumValue { get; private set; }
        public ScalarDataDisplayStyle DisplayStyle { get; private set; }


        public event EventHandler DataUpdated;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void DiscardCollectedData()
        {
        }

        protected override ScalarRealtimeRecord DecodeRecord(byte[] buffer, int n, ref bool stopDecoding, out ulong recordStart, out ulong recordEnd)
        {
            ScalarRealtimeRecord r = new ScalarRealtimeRecord()
            {
                Timestamp = BitConverter.ToUInt64(buffer, n * 20 + 0),
                Value = BitConverter.ToDouble(buffer, n * 20 + 8),
                OptionalValueMessage = reader.ResolveStringReference(BitConverter.ToUInt32(buffer, n * 20 + 16)),
            };

            recordStart = r.Timestamp;
            recordEnd = r.Timestamp;
            return r;
        }
    }

    class EventDataSource : DataSourceBase<RealtimeEventRecord>, IRealtimeEventSource
    {
        /// <summary>
        /// Each 12-byte record holds a timestamp and a string reference.
        /// </summary>
        public EventDataSource(WatchReportReader reader, WatchEntry entry) : base(reader, entry, new RecordLayout() { RecordSize = 12, TimeOffset = 0, ValueOffset = -1 })
        {
            // This kind's payload holds only the two 64-bit time bounds.
            var s = entry.Payload;
            int pos = 0;
            ulong min = BitConverter.ToUInt64(s, pos);
            pos += 8;
            ulong max = BitConverter.ToUInt64(s, pos);
            pos += 8;

            Bounds = new TimeBounds(min, max);
        }

        public TimeBounds Bounds { get; private set; }
        public string EmptyMessage { get { return null; } }

        public event EventHandler DataUpdated;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void DiscardCollectedData()
        {
        }

        protected override RealtimeEventRecord DecodeRecord(byte[] buffer, int n, ref bool stopDecoding, out ulong recordStart, out ulong recordEnd)
        {
            var r = new RealtimeEventRecord()
            {
                Timestamp = BitConverter.ToUInt64(buffer, n * 12 + 0),
                Message = reader.ResolveStringReference(BitConverter.ToUInt32(buffer, n * 12 + 8)),
            };

            recordStart = recordEnd = r.Timestamp;
            return r;
        }
    }

    /// <summary>
    /// Runs lazily, so data sources are built as the caller enumerates. Each enumeration builds new
    /// ones, and each takes its own stream reference. Descriptors of other kinds produce no item.
    /// </summary>
    public IEnumerable<RealTimeWatchItem> GetWatchItems()
    {
        foreach(WatchEntry h in dataSources)
        {
            switch(h.Kind)
            {
            case ReportWriter2.DataSourceTypes.ResourceOccupancy:
                yield return MakeWatchItem(h, new OccupancyDataSource(this, h));
                break;
            case ReportWriter2.DataSourceTypes.ScalarRealtimeData:
                yield return MakeWatchItem(h, new ScalarDataSource(this, h));
                break;
            case ReportWriter2.DataSourceTypes.RealtimeEvent:
                yield return MakeWatchItem(h, new EventDataSource(this, h));
                break;
            }
        }
    }

    private RealTimeWatchItem MakeWatchItem(WatchEntry h, IRealTimeWatchDataSource dataSource)
    {
        // The descriptor name is both the request key and the renderer's first argument; the
        // description goes to the renderer as well.
        return new RealTimeWatchItem(new RealtimeWatchRequest.ByName { Name = h.Name }, new WaveformRenderer(h.Name, dataSource, h.Description));
    }

    private string ResolveStringReference(uint index)
    {
        // Reference 0 marks a record with no string, so no table lookup is made.
        if(index == 0)
            return null;

        return stringTable.GetString((int)index);
    }

    public void Dispose()
    {
        // Only the first call, the one that sees closed still 0, releases the reader's own
        // reference.
        if(System.Threading.Interlocked.Exchange(ref this.closed, 1) == 0)
            DecrementReferenceCount();
    }

    private void DecrementReferenceCount()
    {
        // Reaching zero means the reader and every data source it created have been disposed, so
        // no further reads can reach the stream.
        if(System.Threading.Interlocked.Decrement(ref this.idReferenceCount) == 0)
        {
            reportStream.Close();
            reportStream = null;
        }
    }
}
