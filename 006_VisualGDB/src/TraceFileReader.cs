/*
 * Opens a chunked trace file and serves its contents for trace navigation. The constructor reads
 * the header, string table, source file list, physical and logical tracepoints and the fixed-size
 * event table into memory, while trace data, key frames and the view-state chunk stay open as
 * streams. ReadRecord locates events and ReadData fetches their payloads, and logical tracepoints
 * look up serials in the shared key frame stream through their KeyFrameCursor. Edits made through
 * EditViewState or GetEventDescription mark the view state dirty, and FlushViewState, called
 * directly or when the index client is cleared, rewrites the chunk with BuildMergedRawData before
 * Dispose closes the streams and then the container.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public class TraceFileReader : ITraceReader, IDisposable, TraceNavigator.ITraceSession
{
    /// <summary>
    /// Reads only the title from a file's view-state chunk without loading anything else. Returns
    /// null when the chunk is absent or shorter than 16 bytes, when the title is empty, or when
    /// reading fails; a failure is logged, not thrown.
    /// </summary>
    public static string TryGetTitle(string path)
    {
        try
        {
            using (var container = new ChunkContainer<TraceFileKind>(path))
            {
                // The layout parsed here and in the constructor, and written by
                // BuildMergedRawData, is: an Int64 index length, the index bytes, an Int32 title
                // length, an Int32 compressed view-state length, the title bytes, then the
                // compressed view state.
                using (var stream = container.TryGetChunk(TraceFileKind.ViewState)?.OpenStream(null, false))
                {
                    if (stream != null && stream.Length >= 16)
                    {
                        var reader = new BinaryReader(stream);
                        stream.Position = 0;
                        var indexLength = reader.ReadInt64();
                        stream.Seek(indexLength, SeekOrigin.Current);
                        var titleLength = reader.ReadInt32();
                        // Skips the view-state length, which reading the title does not need.
                        stream.Seek(4, SeekOrigin.Current);
                        var titleBytes = reader.ReadBytes(titleLength);
                        return Encoding.UTF8.GetString(titleBytes).NullIfEmpty();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Default.LogException(ex, "failed to read title for " + path);
        }

        return null;
    }

    /// <summary>
    /// Owns the open file; Dispose releases it after the streams opened from it.
    /// </summary>
    ChunkContainer<TraceFileKind> container;
    readonly TraceEventRecord[] events;
    readonly int eventCount2;
    readonly int tracepointCount;
    public readonly string FilePath;
    readonly DateTime timestamp;
    readonly TraceNavigator.SourceFileSnapshot[] sourceFiles;

    public readonly TraceFileViewState ViewState;
    readonly ITracepointRenamer renamer;
    readonly PhysicalTracepoint[] physicalTracepoints;
    readonly LogicalTracepoint2[] logicalTracepoints;
    /// <summary>
    /// Event payloads, read only under a lock in ReadData because its Position is shared.
    /// </summary>
    Stream traceData;
    /// <summary>
    /// Opened only when TracepointCount is above zero, so FindKeyFrame checks it for null before
    /// locking.
    /// </summary>
    Stream keyFrames;
    /// <summary>
    /// The view-state chunk; null when the file has none, in which case FlushViewState throws.
    /// </summary>
    Stream tailData;
    bool viewStateModified;
    ITraceDataHandler indexClient;
    /// <summary>
    /// Location of the raw index bytes inside tailData; a length of 0 means there is no index, so
    /// SetIndexClient passes no raw stream.
    /// </summary>
    StreamSegment indexSegment;
    /// <summary>
    /// Scratch buffer shared by all key frame reads; its length is also the size of one key frame
    /// entry, so it is used only under the keyFrames lock.
    /// </summary>
    byte[] keyFrameBuffer = new byte[4];

    public int EventCount2 => eventCount2;
    public int TracepointCount => tracepointCount;
    public long DataSize => traceData.Length;
    public DateTime Timestamp => timestamp;
    public int SourceFileCount => sourceFiles.Length;
    public ITracepointRenamer Renamer => renamer;

    public TraceFileReader(string path, ValueProvider values)
    {
        container = new ChunkContainer<TraceFileKind>(path);
        FilePath = path;

        // Chunks are read in dependency order: strings and source files come before tracepoints,
        // and physical tracepoints come before logical ones because each logical tracepoint binds
        // physical tracepoints by index.
        var header = new ArchiveSource(container.GetChunk(TraceFileKind.Header, "Missing primary header").ReadAll(null), 0);
        // Only format version 1 is accepted; any other value throws before anything else is read.
        if (header.ReadInt() != 1)
        {
            throw new Exception("Unexpected format version");
        }

        eventCount2 = header.ReadInt();
        tracepointCount = header.ReadInt();
        timestamp = DateTime.FromFileTime(header.ReadLong());

        var strings = new ResourceLookups.ByteTextReader(container.GetChunk(TraceFileKind.Strings, "Missing shared data").ReadAll(null));

        var fileList = new ArchiveSource(container.GetChunk(TraceFileKind.SourceFiles, "Missing file list").ReadAll(null), 0);
        sourceFiles = new TraceNavigator.SourceFileSnapshot[fileList.ReadInt()];
        for (var i = 0; i < sourceFiles.Length; i++)
        {
            // Source files get 1-based numbers here, and PhysicalTracepoint.Read subtracts one
            // from a stored file number to find its entry.
            sourceFiles[i] = TraceNavigator.SourceFileSnapshot.Read(ref fileList, i + 1);
        }

        var physicalList = new ArchiveSource(container.GetChunk(TraceFileKind.StoredTracepoints, "Missing physical tracepoint list").ReadAll(null), 0);
        physicalTracepoints = new PhysicalTracepoint[physicalList.ReadInt()];
        for (var i = 0; i < physicalTracepoints.Length; i++)
        {
            physicalTracepoints[i] = PhysicalTracepoint.Read(this, i, ref physicalList, strings, sourceFiles, values);
        }

        var logicalList = new ArchiveSource(container.GetChunk(TraceFileKind.Tracepoints, "Missing logical tracepoint list").ReadAll(null), 0);
        logicalTracepoints = new LogicalTracepoint2[logicalList.ReadInt()];
        for (var i = 0; i < logicalTracepoints.Length; i++)
        {
            logicalTracepoints[i] = new LogicalTracepoint2(this, i, ref logicalList, strings, sourceFiles, values);
        }

        var eventTable = new ArchiveSource(container.TryGetChunk(TraceFileKind.Fragments).ReadAll(null), 0);
        // Each event record takes 28 bytes, so the chunk length must be a multiple of 28: 280
        // bytes give 10 records, while 281 throws.
        if (eventTable.Length % 28 != 0)
        {
            throw new Exception("Unexpected event table size: " + eventTable.Length);
        }

        events = new TraceEventRecord[eventTable.Length / 28];
        for (var i = 0; i < events.Length; i++)
        {
            events[i].Read(ref eventTable);
        }

        traceData = container.GetChunk(TraceFileKind.TraceData, "Missing trace data").OpenStream(null, false);
        if (TracepointCount > 0)
        {
            keyFrames = container.TryGetChunk(TraceFileKind.Indexes)?.OpenStream(null, false) ?? throw new Exception("Missing key frame stream");
            for (int i = 0; i < logicalTracepoints.Length; i++)
            {
                // Each logical tracepoint owns the key frame entries from its OriginIndex up to
                // the next tracepoint's OriginIndex, and the last one runs to the end of the
                // stream, counted in 4-byte entries. With origins 0, 5 and 12 and an 80-byte
                // stream, the limits become 5, 12 and 20.
                logicalTracepoints[i].SetOriginIndex(i == logicalTracepoints.Length - 1 ? (int)keyFrames.Length / keyFrameBuffer.Length : logicalTracepoints[i + 1].OriginIndex);
            }
        }

        tailData = container.TryGetChunk(TraceFileKind.ViewState)?.OpenStream(null, false);

        // A broken view-state chunk is logged and ignored, so the file still opens with a fresh
        // default view state.
        if (tailData != null)
        {
            try
            {
                tailData.Position = 0;
                if (tailData.Length >= 16)
                {
                    var reader = new BinaryReader(tailData);
                    // The index bytes start just after the 8-byte length field, so the segment's
                    // Position is 8.
                    indexSegment = new StreamSegment { Length = reader.ReadInt64(), Position = tailData.Position };
                    tailData.Seek(indexSegment.Length, SeekOrigin.Current);
                    var titleLength = reader.ReadInt32();
                    var viewStateLength = reader.ReadInt32();
                    // With no stored view state the title is not skipped and ViewState stays null,
                    // so the fallback below creates a new one.
                    if (viewStateLength > 0)
                    {
                        tailData.Seek(titleLength, SeekOrigin.Current);
                        var viewStateBytes = new byte[viewStateLength];
                        if (tailData.Read(viewStateBytes, 0, viewStateLength) != viewStateLength)
                        {
                            throw new Exception("Failed to read the XML view state");
                        }

                        using (var gzip = new GZipStream(new MemoryStream(viewStateBytes), CompressionMode.Decompress))
                        {
                            ViewState = BSPEngine.XmlTools.LoadObjectFromStream<TraceFileViewState>(gzip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Default.LogException(ex, "failed to load trace file view state");
            }
        }

        if (ViewState == null)
        {
            ViewState = new TraceFileViewState();
        }

        renamer = new TracepointRenamer(ViewState.Preferences);
    }

    public bool ViewStateModified
    {
        get => viewStateModified;
        private set => viewStateModified = value;
    }

    public ITracepointInfo2[] Subscribers
    {
        get
        {
            return logicalTracepoints;
        }
    }

    public int TotalEvents => events.Length;

    public bool HasMore => true;

    object TraceNavigator.ITraceSession.SyncRoot => null;

    public IIndexedSource ReadEvent(TraceTargetBase query, ITraceEvent start = null)
    {
        return TraceNavigator.NavigateTo(this, query, start);
    }

    /// <summary>
    /// Callers change the returned object in place; marking it modified is what makes the next
    /// FlushViewState write it back.
    /// </summary>
    public TraceFileViewState EditViewState()
    {
        ViewStateModified = true;
        return ViewState;
    }

    public void FlushViewState()
    {
        // Nothing is written unless the view state was edited or the index client reports HasState.
        if (!ViewStateModified && (indexClient == null || false == indexClient.HasState))
        {
            return;
        }

        if (tailData == null)
        {
            throw new Exception("Missing tail stream");
        }

        lock (tailData)
        {
            using (var stream = container.TryGetChunk(TraceFileKind.ViewState)?.OpenStream(null, true))
            {
                // The returned segment replaces indexSegment, so a later SetIndexClient bounds the
                // raw index by the newly written length.
                indexSegment = BuildMergedRawData(ViewState, stream, indexClient);
            }
        }

        ViewStateModified = false;
    }

    /// <summary>
    /// Rewrites a view-state stream in the layout TryGetTitle reads, keeping the existing index
    /// bytes unless the resolver changes them, and returns where those bytes lie. A stream shorter
    /// than 8 bytes is treated as empty and gets a zero index length.
    /// </summary>
    public static StreamSegment BuildMergedRawData(TraceFileViewState viewState, Stream stream, ITraceDataHandler resolver)
    {
        stream.Position = 0;
        long indexLength = 0;
        var writer = new BinaryWriter(stream);

        if (stream.Length >= 8)
        {
            indexLength = new BinaryReader(stream).ReadInt64();
        }
        else
        {
            writer.Write((long)0);
        }

        // Position is 8 in both branches, just after the length field.
        var segment = new StreamSegment { Position = stream.Position, Length = indexLength };
        if (resolver != null)
        {
            // The resolver may rewrite the index area and report its new length through
            // indexLength, and it may replace the view state's DataViews, SearchIndexes and
            // IndexedFieldTable, which are saved below.
            resolver.g1(stream, ref indexLength, ref viewState.DataViews, ref viewState.SearchIndexes, ref viewState.IndexedFieldTable);
        }

        // The length field at offset 0 is rewritten only when it changed: an index that grows from
        // 100 to 140 bytes gets 140 written there, and the title fields then start at offset 148.
        if (segment.Length != indexLength)
        {
            segment.Length = indexLength;
            stream.Position = 0;
            writer.Write(indexLength);
        }

        stream.Position = segment.EndPosition;
        byte[] compressedViewState;
        using (var buffer = new MemoryStream())
        {
            // leaveOpen keeps buffer usable after the GZipStream is disposed, and disposing it
            // first flushes the last compressed block, so ToArray sees complete data.
            using (var gzip = new GZipStream(buffer, CompressionMode.Compress, true))
            {
                BSPEngine.XmlTools.SaveObjectToStream(viewState, gzip);
            }

            compressedViewState = buffer.ToArray();
        }

        var titleBytes = Encoding.UTF8.GetBytes(viewState?.Title ?? "");
        writer.Write(titleBytes.Length);
        writer.Write(compressedViewState.Length);
        writer.Write(titleBytes);
        StreamExtensions.WriteBytes(stream, compressedViewState);
        // Truncates at the end of the written data, so leftovers from a longer earlier view state
        // are dropped.
        stream.SetLength(stream.Position);
        return segment;
    }

    /// <summary>
    /// A byte range within a stream; EndPosition is one past its last byte, so Position 8 and
    /// Length 100 give 108.
    /// </summary>
    public struct StreamSegment
    {
        public long Position;
        public long Length;

        public long EndPosition => Position + Length;
    }

    public void Dispose()
    {
        // The streams are disposed before the container they were opened from.
        ActionDisposable.DisposeAndClear(ref traceData);
        ActionDisposable.DisposeAndClear(ref keyFrames);
        ActionDisposable.DisposeAndClear(ref tailData);
        ActionDisposable.DisposeAndClear(ref container);
    }

    /// <summary>
    /// size stays 0 unless the record is valid. Otherwise it is the next record's DataOffset minus
    /// this one's, or the rest of the trace data for the last record: 100 and next 160 give 60.
    /// </summary>
    public TraceEventRecord ReadRecord(int index, out long size)
    {
        size = 0;
        var record = events.TryGet(index);
        if (record.IsValid)
        {
            // For the last record the size runs to the end of the trace data: a DataOffset of 900
            // in 1000 bytes gives 100.
            if (index + 1 >= events.Length)
            {
                size = traceData.Length - record.DataOffset;
            }
            else
            {
                size = events[index + 1].DataOffset - record.DataOffset;
            }
        }

        return record;
    }

    public IStoredPhysicalTracepoint GetTracepoint(int index)
    {
        return physicalTracepoints.TryGet(index);
    }

    public byte[] ReadData(long offset, int length)
    {
        byte[] data = new byte[length];
        lock (traceData)
        {
            traceData.Position = offset;
            int read = 0, n;
            // Stream.Read may return fewer bytes than asked for, so this loops until length bytes
            // arrive or the stream ends, and a short total throws. A length of 0 returns an empty
            // array.
            while (read < length && (n = traceData.Read(data, read, length - read)) > 0)
                read += n;
            if (read != length)
            {
                throw new Exception("Incomplete trace data");
            }
        }

        return data;
    }

    public TraceEventDescription GetEventDescription(int index, bool create)
    {
        // With create true the view state is marked modified even when the description already
        // exists, because the caller may edit the returned object. With create false a missing
        // entry yields the lookup's default value and nothing is added.
        if (create)
        {
            EditViewState();
        }

        if (ViewState.EventDescriptionDictionary.TryGetValue(index, out var description))
        {
            return description;
        }

        if (create)
        {
            ViewState.EventDescriptionDictionary[index] = description = new TraceEventDescription { EventIndex = index };
        }

        return description;
    }

    public void SetIndexClient(ITraceDataHandler client)
    {
        // Only one client is allowed at a time. Passing the current client does nothing, and
        // passing null flushes while the old client is still attached, so its HasState and index
        // data count, then detaches it. Attaching a second client throws.
        if (indexClient == client)
        {
            return;
        }

        if (client == null)
        {
            FlushViewState();
        }
        else if (indexClient != null)
        {
            throw new Exception("The trace file reader already has an index client");
        }

        indexClient = client;
        if (client == null)
        {
            return;
        }

        Stream rawIndex = null;
        // The client sees only the stored index bytes, through a view over tailData bounded by
        // indexSegment; with no view-state chunk or an empty index it gets null.
        if (tailData != null && indexSegment.Length > 0)
        {
            rawIndex = new BoundedStream(tailData, indexSegment.Position, indexSegment.Length, "raw index stream", false);
        }

        // The client receives CreateTraceEvent to build events by index, along with the view
        // state's collections that BuildMergedRawData later hands back to it.
        client.Register(this, CreateTraceEvent, ViewState.DataViews, ViewState.SearchIndexes, ViewState.IndexedFieldTable, rawIndex);
    }

    ITraceEvent CreateTraceEvent(int index)
    {
        return TraceNavigator.CreateEvent(this, index);
    }

    /// <summary>
    /// Maps tracepoint locations to the name overrides stored in the viewing preferences; a
    /// tracepoint with no entry gets the default value from GetOrDefault.
    /// </summary>
    class TracepointRenamer : ITracepointRenamer
    {
        readonly Dictionary<PersistentTracepointLocation, string> overrides;

        public TracepointRenamer(TraceViewingPreferences preferences)
        {
            overrides = (preferences?.Tracepoints).EnsureNotNull().ToOverridingDictionary(record => record.Location, record => record.NameOverride, null);
        }

        public string GetTracepointNameOverride(ITracepointInfo2 tracepoint)
        {
            return overrides.GetOrDefault(tracepoint.Location);
        }
    }

    /// <summary>
    /// Covers one logical tracepoint's key frame entries in the shared stream, from Origin up to
    /// but not including Limit. Limit equals Origin until the reader's constructor calls SetLimit,
    /// and while they are equal FindKeyFrame never reads the stream.
    /// </summary>
    class KeyFrameCursor
    {
        public readonly int Origin;
        int limit;

        public int Limit
        {
            get => limit;
            private set => limit = value;
        }

        public KeyFrameCursor(int origin)
        {
            Origin = Limit = origin;
        }

        internal void SetLimit(int newLimit)
        {
            Limit = newLimit;
        }

        public int FindKeyFrame(int index, TraceFileReader reader, int firstSerial, int lastSerial)
        {
            // Returns -1 when there is no valid first serial or there are no tracepoints, since
            // TracepointCount is the divisor and stride below.
            if (firstSerial < 0 || reader.TracepointCount <= 0)
            {
                return -1;
            }

            var firstFrame = TraceNavigator.DivideRoundUp(firstSerial, reader.TracepointCount);
            // Indexes before the tracepoint's first key frame map to firstSerial.
            if (index < firstFrame)
            {
                return firstSerial;
            }

            // TracepointCount acts as the key frame spacing: with 4 tracepoints, index 5 gives
            // serial 20, and if lastSerial is 20 or less it is returned without a read.
            var serial = index * reader.TracepointCount;
            if (serial >= lastSerial || Limit == Origin)
            {
                return lastSerial;
            }

            // The entry number counts from Origin and is clamped to the last owned entry: Origin
            // 5, index 7 and firstFrame 3 give 9, which becomes 7 when Limit is 8.
            var frame = Origin + index - firstFrame;
            if (frame >= Limit)
            {
                frame = Limit - 1;
            }

            // The stream position and keyFrameBuffer are shared by every cursor, so the seek, read
            // and decode all happen under one lock.
            lock (reader.keyFrames ?? throw new Exception("Missing key frame stream"))
            {
                reader.keyFrames.Position = frame * reader.keyFrameBuffer.Length;
                if (reader.keyFrames.Read(reader.keyFrameBuffer, 0, reader.keyFrameBuffer.Length) != reader.keyFrameBuffer.Length)
                {
                    throw new Exception("Failed to read key frame stream");
                }

                var result = BitConverter.ToInt32(reader.keyFrameBuffer, 0);
                // A stored serial must lie within this tracepoint's serial range and must not
                // exceed the serial implied by index; any other value is treated as corruption.
                if (result < firstSerial || result > lastSerial || result > serial)
                {
                    throw new Exception("Key frame stream corrupt");
                }

                return result;
            }
        }
    }

    class PhysicalTracepoint : TraceNavigator.StoredTracepoint
    {
        TraceFileReader reader;
        readonly int index2;
        readonly int kind;
        ITracepointInfo2 logicalTracepoint;

        public int Index2 => index2;
        public int Kind => kind;

        public override ITracepointInfo2 LogicalTracepoint => logicalTracepoint;

        /// <summary>
        /// Returns itself so the binding can be made inside the projection built by the logical
        /// tracepoint that lists this physical index.
        /// </summary>
        public PhysicalTracepoint BindLogicalTracepoint(ITracepointInfo2 tracepoint)
        {
            logicalTracepoint = tracepoint;
            return this;
        }

        public PhysicalTracepoint(TraceFileReader reader, int index, TraceItemNode[] nodes, TraceNavigator.SourceFileSnapshot sourceFile, int line, ref ArchiveSource source) : base(index, nodes, sourceFile, line)
        {
            this.reader = reader;
            index2 = source.ReadInt();
            kind = source.ReadInt();
            EventCount = source.ReadInt();
            DataCollected = source.ReadLong();
        }

        /// <summary>
        /// Reads fields in stored order: source file number, line and schema nodes, after which the
        /// constructor goes on with Index2, Kind, EventCount and DataCollected from the same
        /// source, so both steps must keep this order.
        /// </summary>
        public static PhysicalTracepoint Read(TraceFileReader reader, int index, ref ArchiveSource source, ResourceLookups.ByteTextReader strings,
                    TraceNavigator.SourceFileSnapshot[] sourceFiles, ValueProvider values)
        {
            var fileIndex = source.ReadInt();
            var line = source.ReadInt();
            var nodes = SchemaSerializer.Read(ref source, values, strings);
            // Stored file numbers are 1-based, matching the i + 1 numbering in the reader's
            // constructor.
            return new PhysicalTracepoint(reader, index, nodes, sourceFiles.TryGet(fileIndex - 1), line, ref source);
        }
    }

    class LogicalTracepoint2 : ITracepointInfo2, TraceNavigator.ITracepointRange
    {
        readonly TraceFileReader reader;
        readonly KeyFrameCursor keyFrameCursor;
        object tag;
        readonly TraceSettings[] settings;
        readonly string label;
        readonly PersistentTracepointLocation location;
        readonly IEnumerable<IStoredPhysicalTracepoint> storedTracepoints;
        readonly int eventCount;
        readonly int firstSerial;
        readonly int lastSerial;
        readonly long dataCollected;
        readonly TracepointTypeIcon icon;

        public object Tag
        {
            get => tag;
            set => tag = value;
        }

        /// <summary>
        /// Fields are read in stored order, with the key frame origin read after the settings. The
        /// physical indices that follow refer to reader.physicalTracepoints, which must already be
        /// filled.
        /// </summary>
        public LogicalTracepoint2(TraceFileReader reader, int index, ref ArchiveSource source, ResourceLookups.ByteTextReader strings, TraceNavigator.SourceFileSnapshot[] sourceFiles, ValueProvider values)
        {
            this.reader = reader;
            location = PersistentTracepointLocation.Deserialize(ref source, strings);
            label = strings.LookupName(source.ReadInt());
            icon = (TracepointTypeIcon)source.ReadByte();
            firstSerial = source.ReadInt();
            lastSerial = source.ReadInt();
            eventCount = source.ReadInt();
            settings = TraceSettings.Deserialize(ref source, strings);

            var cursor = new KeyFrameCursor(source.ReadInt());
            var indices = new int[source.ReadInt()];
            for (int j = 0; j < indices.Length; j++)
            {
                indices[j] = source.ReadInt();
            }

            storedTracepoints = indices.ArraySelect(i => reader.physicalTracepoints[i].BindLogicalTracepoint(this));
            keyFrameCursor = cursor;

            // Summing enumerates StoredTracepoints, so every listed physical tracepoint is bound
            // to this tracepoint during construction.
            dataCollected = StoredTracepoints.Sum(tracepoint => tracepoint.DataCollected);
        }

        public ITraceReader Host => reader;
        public TraceSettings[] Settings => settings;
        public string Label => label;
        public PersistentTracepointLocation Location => location;
        public IEnumerable<IStoredPhysicalTracepoint> StoredTracepoints => storedTracepoints;
        public int EventCount => eventCount;
        public int FirstSerial => firstSerial;
        public int LastSerial => lastSerial;
        public long DataCollected => dataCollected;
        public TracepointTypeIcon Icon => icon;
        public ILiveTracepoint LiveTracepoint => null;
        public int OriginIndex => keyFrameCursor.Origin;
        /// <summary>
        /// Sets the cursor's Limit; the reader's constructor passes the next tracepoint's
        /// OriginIndex or the total entry count.
        /// </summary>
        public void SetOriginIndex(int limit) => keyFrameCursor.SetLimit(limit);
        /// <summary>
        /// Maps an index to a serial within this tracepoint's FirstSerial to LastSerial range.
        /// </summary>
        public int LocateIndex(int index) => keyFrameCursor.FindKeyFrame(index, reader, FirstSerial, LastSerial);
    }
}
