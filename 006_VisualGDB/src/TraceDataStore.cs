/*
 * Records trace events from physical tracepoints into a sectioned pack store and keeps the indexes
 * needed to navigate them later. A logical tracepoint (TracepointState2, one per location) creates
 * physical StoredTracepoints through StartTrace. Each Push appends raw bytes to the open trace
 * data section and a TraceEventRecord to an in-memory array, linked to the previous record of the
 * same logical tracepoint. Every TracepointCount records, each logical tracepoint samples its
 * latest serial into an EventIndexTable, so navigation can jump into a window without walking the
 * chain. Shared state is guarded by one lock, also exposed to TraceNavigator as SyncRoot, and
 * SaveFinalData closes the data stream and writes every remaining section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDBExtensibility;
using BSPEngine.Tracing;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using MeldeTia.Collections;

public class TraceDataStore : ITracepointEditor, ITraceReader, IDisposable, TraceNavigator.ITraceSession
{
    public readonly string Folder;
    public ITracepointRenamer Renamer { get { return m_TracepointRenamer; } }
    public int TracepointCount { get { return m_TracepointCount; } }

    /// <summary>
    /// Guards the tracepoint collections, the fragment array and the trace data stream; Push takes
    /// it and AddFragment takes it again on the same thread, which Monitor allows.
    /// </summary>
    object m_Lock = new object();
    List<StoredTracepoint> m_ConstructedPhysicalTracepoints = new List<StoredTracepoint>();
    Dictionary<PersistentTracepointLocation, TracepointState2> m_Tracepoints = new Dictionary<PersistentTracepointLocation, TracepointState2>();
    List<TraceNavigator.SourceFileSnapshot> m_SourceFiles = new List<TraceNavigator.SourceFileSnapshot>();
    /// <summary>
    /// Maps a source file path to its 1-based position in m_SourceFiles, so lookups subtract one
    /// before indexing the list.
    /// </summary>
    Dictionary<string, int> m_SourceFilesByName = new Dictionary<string, int>();
    /// <summary>
    /// Records are addressed by the serial that Add returns; those serials are what PreviousSerial,
    /// NextSerial, FirstSerial, LastSerial and the index tables hold.
    /// </summary>
    CompactArray<TraceEventRecord> m_Fragments = new CompactArray<TraceEventRecord>(1024, 4, 3);
    readonly ISettingsReader m_SettingsReader;
    readonly ITraceDataHandler m_DataHandler;
    readonly ITracepointRenamer m_TracepointRenamer;
    readonly int m_TracepointCount;
    readonly int m_EventCount2;
    readonly KernelPackStore<TraceFileKind> m_Store;
    readonly DateTime m_Created;
    public const int c_CurrentFormatVersion = 0x1;
    Stream m_TraceDataStream;
    TraceFileViewState m_TraceFileViewState;

    public TraceDataStore(string folder, ISettingsReader settingsReader, int eventCount, int tracepointCount, ITraceDataHandler dataHandler, TraceDataViewState viewState, ITracepointRenamer renamer)
    {
        Folder = folder;
        m_Store = new KernelPackStore<TraceFileKind>(folder, "trace", BuildState3.Failed);
        m_SettingsReader = settingsReader;
        m_DataHandler = dataHandler;
        m_TracepointRenamer = renamer;
        m_TracepointCount = tracepointCount;
        m_EventCount2 = eventCount;
        m_Created = DateTime.Now;

        // The header holds four values in BitConverter's platform byte order: format version,
        // expected event count, tracepoint count and the creation time as a UTC file time.
        using (Stream header = m_Store.CreateSection(null, TraceFileKind.Header, StorageFormat.Compression.Default, (ushort)0, StorageFormat.Encryption.None, null, null))
        {
            StreamExtensions.WriteBytes(header, BitConverter.GetBytes(c_CurrentFormatVersion));
            StreamExtensions.WriteBytes(header, BitConverter.GetBytes(eventCount));
            StreamExtensions.WriteBytes(header, BitConverter.GetBytes(tracepointCount));
            StreamExtensions.WriteBytes(header, BitConverter.GetBytes(Timestamp.ToFileTimeUtc()));
        }

        m_TraceDataStream = m_Store.CreateSection("tracedata", TraceFileKind.TraceData, StorageFormat.Compression.Default, (ushort)0, StorageFormat.Encryption.None, null, null);
        // One zero byte is written before any event data, so every recorded DataOffset lies after
        // it.
        m_TraceDataStream.WriteByte((byte)0);

        // CreateEvent is handed over so the handler can build an event from a serial; the view
        // state parts become null when viewState is null.
        if (dataHandler != null)
            dataHandler.Register(this, new Func<int, ITraceEvent>(CreateEvent), viewState?.DataViews, viewState?.SearchIndexes, viewState?.IndexedFieldTable, null);
    }

    /// <summary>
    /// Stores a record whose DataOffset is the stream position before writing, then writes every
    /// buffer in order and returns the new serial. The size is not stored; ReadRecord derives it
    /// from the next record's offset. A non-negative previousFragment gets its NextSerial patched
    /// to this serial, giving a doubly linked chain, while -1 starts a new chain.
    /// </summary>
    int AddFragment(int tracepointIndex, DataFragment[] fragments, int previousFragment, int eventNumber, out long bytesWritten)
    {
        lock (m_Lock)
        {
            long dataOffset = m_TraceDataStream.Position;
            TraceEventRecord fragment = new TraceEventRecord
            {
                DataOffset = dataOffset,
                PreviousSerial = previousFragment,
                NextSerial = -1,
                TraceIndex = tracepointIndex,
                Index = eventNumber,
                ProcessingTimestamp = (int)((DateTime.Now - Timestamp).TotalMilliseconds),
            };

            int result = m_Fragments.Add(fragment);

            bytesWritten = 0;
            foreach (var f in fragments)
            {
                m_TraceDataStream.Write(f.Buffer, f.Offset, f.Length);
                bytesWritten += f.Length;
            }

            if (previousFragment >= 0)
                m_Fragments[previousFragment].NextSerial = result;

            return result;
        }
    }


    public long TotalDataSize { get; private set; }
    public DateTime LastEventTime { get; private set; }

    /// <summary>
    /// Returns a snapshot taken under the lock, so callers can enumerate it while events keep
    /// arriving.
    /// </summary>
    public ITracepointInfo2[] Subscribers { get { lock (m_Lock) return m_Tracepoints.Values.ToArray(); } }
    public int TotalEvents { get { lock (m_Lock) return m_Fragments.Length; } }
    public bool HasMore { get { return false; } }
    public int EventCount2 { get { return m_EventCount2; } }

    public IIndexedSource ReadEvent(TraceTargetBase query, ITraceEvent startEvent = null)
    {
        return TraceNavigator.NavigateTo(this, query, startEvent);
    }

    public DateTime Timestamp { get { return m_Created; } }

    object TraceNavigator.ITraceSession.SyncRoot { get { return m_Lock; } }

    public event Action<TraceDataStore> ConnectedChanged;

    /// <summary>
    /// A location already present returns its existing TracepointState2, and the name and icon of
    /// the later call are ignored.
    /// </summary>
    public ITraceSource CreateTracepoint(PersistentTracepointLocation location, string name, TracepointTypeIcon icon)
    {
        lock (m_Lock)
            return m_Tracepoints.GetOrInsert(location, l => new TracepointState2(this, l, name, icon));
    }

    /// <summary>
    /// Without info the location is default, so the file is null, no source snapshot is attached
    /// and the line is the default value.
    /// </summary>
    IConstructedPhysicalTracepoint StartTraceInternal(TracepointState2 tracepoint, ITracepointInfo info, TraceSettings[] settings, TraceItemNode[] nodes)
    {
        TraceNavigator.SourceFileSnapshot sourceFile = null;
        FileAndLine location = info == null ? default(FileAndLine) : info.SourceLocation;
        string file = location.File;
        lock (m_Lock)
        if (file != null)
        {
            int index;
            if (m_SourceFilesByName.TryGetValue(file, out index))
                sourceFile = m_SourceFiles[index - 1];
            else
            {
                // Content comes from the settings reader's section for this file, or a default
                // payload when there is no reader; the last argument is the same 1-based ordinal
                // stored in the dictionary, which WriteRecord later emits as Revision.
                m_SourceFiles.Add(sourceFile = new TraceNavigator.SourceFileSnapshot(file, m_SettingsReader?.OpenSection(file, true) ?? default(BinaryPayload), m_SourceFiles.Count + 1));
                m_SourceFilesByName[file] = m_SourceFiles.Count;
            }
        }

        lock (m_Lock)
        {
            // The ordinal is the position in m_ConstructedPhysicalTracepoints, which is how
            // GetTracepoint finds it again.
            var tp = new StoredTracepoint(this, tracepoint, m_ConstructedPhysicalTracepoints.Count, nodes, sourceFile, location.Line);
            tracepoint.AddEvent(tp, settings);
            m_ConstructedPhysicalTracepoints.Add(tp);
            return tp;
        }
    }

    public TraceFileViewState SaveFinalData(TraceViewingPreferences viewState)
    {
        // Closing the data stream ends recording; afterwards ReadRecord returns a default record
        // with size 0 and ReadData returns null.
        ActionDisposable.DisposeAndClear(ref m_TraceDataStream);

        using (var stream = m_Store.CreateSafeOverwriteSection(null, TraceFileKind.Fragments))
        {
            var fragmentStream = new BinaryWriter(stream);
            foreach (var fragment in m_Fragments)
                fragment.Write(fragmentStream);
        }

        var strings = new ResourceLookups.LookupSource();
        var ms = new MemoryStream();
        var pwr = new BinaryWriter(ms);

        using (var stream = m_Store.CreateSafeOverwriteSection(null, TraceFileKind.StoredTracepoints))
        {
            var output = new BinaryDataWriter(stream, false);
            lock (m_Lock)
            {
                // A count followed by one record per physical tracepoint in creation order;
                // strings they reference are added to the shared lookup.
                output.WriteInt32(m_ConstructedPhysicalTracepoints.Count);
                foreach (var tp in m_ConstructedPhysicalTracepoints)
                    tp.WriteRecord(output, strings);
            }
        }

        using (var stream = m_Store.CreateSafeOverwriteSection(null, TraceFileKind.Tracepoints))
        {
            var output = new BinaryDataWriter(stream, false);
            lock (m_Lock)
            {
                // Index tables are written before WriteTo because WriteTo emits each table's start
                // offset, which WriteIndexes sets; both loops walk the same dictionary under one
                // lock, so their order matches, and entry counts ints, not bytes.
                int entry = 0;
                foreach (var tp in m_Tracepoints.Values)
                    tp.WriteIndexes(pwr, ref entry);

                output.WriteInt32(m_Tracepoints.Count);
                foreach (var tp in m_Tracepoints)
                    tp.Value.WriteTo(output, strings);
            }
        }

        // Flushing the writer makes sure ms holds every index int before ToArray copies it.
        pwr.Flush();

        using (var output = m_Store.CreateSafeOverwriteSection(null, TraceFileKind.Indexes))
            StreamExtensions.WriteBytes(output, ms.ToArray());

        // Strings are written only after every section that adds to the lookup, so none are
        // missing.
        using (var output = m_Store.CreateSafeOverwriteSection(null, TraceFileKind.Strings))
            StreamExtensions.WriteBytes(output, strings.GetBytes());

        using (var output = m_Store.CreateSafeOverwriteSection(null, TraceFileKind.SourceFiles))
        {
            var stream = new BinaryDataWriter(output, false);
            lock (m_Lock)
            {
                stream.WriteInt32(m_SourceFiles.Count);
                foreach (var sf in m_SourceFiles)
                    sf.Write(stream);
            }
        }

        // The ViewState section always exists; it is reopened and filled only when view state came
        // from an earlier call, the data handler or the caller.
        m_Store.WriteEmptySection(null, TraceFileKind.ViewState, StorageFormat.Compression.Default, 0, StorageFormat.Encryption.None);
        m_Store.Flush();

        if ((m_TraceFileViewState != null) || (m_DataHandler?.HasState ?? false) || (viewState != null))
        {
            if (m_TraceFileViewState == null)
                m_TraceFileViewState = new TraceFileViewState();

            if (viewState != null)
                m_TraceFileViewState.Preferences = viewState;

            using (var stream = m_Store.ReopenSection(TraceFileKind.ViewState))
                TraceFileReader.BuildMergedRawData(m_TraceFileViewState, stream, m_DataHandler);
        }

        // Null when none of those sources supplied any view state.
        return m_TraceFileViewState;
    }

    public void Dispose()
    {
        m_Store.Dispose();
    }

    /// <summary>
    /// Size is the next record's offset minus this one, or for the newest record the current write
    /// position minus its offset. Example: offsets 1 and 40 with position 75 give record 0 size 39
    /// and record 1 size 35; an unknown serial leaves size 0.
    /// </summary>
    public TraceEventRecord ReadRecord(int tracepointOrdinal, out long size)
    {
        lock (m_Lock)
        {
            if (m_TraceDataStream == null)
            {
                size = 0;
                return default(TraceEventRecord);
            }
            size = 0;
            if (m_Fragments.TryGet(tracepointOrdinal, out var info))
            {
                if (tracepointOrdinal + 1 < m_Fragments.Length)
                    size = m_Fragments[tracepointOrdinal + 1].DataOffset - info.DataOffset;
                else
                    size = m_TraceDataStream.Position - info.DataOffset;
            }
            return info;
        }
    }

    public IStoredPhysicalTracepoint GetTracepoint(int index)
    {
        return m_ConstructedPhysicalTracepoints.TryGet(index);
    }

    public byte[] ReadData(long offset, int length)
    {
        // Locking matters because reading moves the same stream position that AddFragment appends
        // at.
        lock (m_Lock)
        {
            if (m_TraceDataStream == null)
                return null;
            var buffer = new byte[length];
            try
            {
                m_TraceDataStream.Position = offset;
                // Reads are repeated until the whole length arrives, otherwise an exception is thrown.
                int read = 0, n;
                while (read < length && (n = m_TraceDataStream.Read(buffer, read, length - read)) > 0)
                    read += n;
                if (read != length)
                    throw new Exception("Incomplete trace data");
                return buffer;
            }
            finally
            {
                // Moving back to the end, even after a short read, keeps the next AddFragment
                // appending instead of overwriting data.
                m_TraceDataStream.Position = m_TraceDataStream.Length;
            }
        }
    }

    /// <summary>
    /// Descriptions live in the view state keyed by event index; creating one also creates the view
    /// state, which makes SaveFinalData fill the ViewState section. No lock is taken here.
    /// </summary>
    public TraceEventDescription GetEventDescription(int eventIndex, bool createIfNotExists)
    {
        TraceEventDescription result = null;
        if (m_TraceFileViewState != null && m_TraceFileViewState.EventDescriptionDictionary.TryGetValue(eventIndex, out result))
            return result;

        if (createIfNotExists)
        {
            if (m_TraceFileViewState == null)
                m_TraceFileViewState = new TraceFileViewState();
            m_TraceFileViewState.EventDescriptionDictionary[eventIndex] = result = new TraceEventDescription() { EventIndex = eventIndex };
        }

        return result;
    }

    ITraceEvent CreateEvent(int index)
    {
        return TraceNavigator.CreateEvent(this, index);
    }

    /// <summary>
    /// Per logical tracepoint, the last serial seen at each window boundary, with the window
    /// interval equal to the owner's TracepointCount.
    /// </summary>
    class EventIndexTable
    {
        int m_PendingRepeats;
        readonly int m_Interval;
        List<int> m_Entries = new List<int>();
        /// <summary>
        /// Stays -1 until WriteIndexes runs, and that is what WriteStartIndex emits then.
        /// </summary>
        int m_StartOffset = -1;

        public EventIndexTable(int interval)
        {
            m_Interval = interval;
        }

        public void WriteStartIndex(BinaryDataWriter writer, IIndexLookup lookup)
        {
            writer.WriteInt32(m_StartOffset);
        }

        /// <summary>
        /// The batch argument is not used. A serial of -1 means no hits yet and is ignored. A value
        /// equal to the last entry is only counted, and the repeats are appended once a different
        /// serial arrives. Example: entries [5], then 5, 5, 9 give [5,5,5,9]; repeats still pending
        /// at save are not written.
        /// </summary>
        public void Add(int batch, int firstSerial, int lastSerial)
        {
            if (lastSerial < 0)
                return;

            if (m_Entries.Count > 0 && m_Entries.Last() == lastSerial)
            {
                m_PendingRepeats++;
                return;
            }

            if (m_PendingRepeats > 0)
            {
                int last = m_Entries.Last();
                for (int i = 0; i < m_PendingRepeats; i++)
                    m_Entries.Add(last);
                m_PendingRepeats = 0;
            }

            m_Entries.Add(lastSerial);
        }

        public void WriteIndexes(BinaryWriter writer, ref int offset)
        {
            m_StartOffset = offset;
            foreach (int entry in m_Entries)
                writer.Write(entry);
            offset += m_Entries.Count;
        }

        /// <summary>
        /// Gives the serial to start from for a window, or -1 when the tracepoint was never hit or
        /// the interval is not positive.
        /// </summary>
        public int Lookup(int batch, int firstSerial, int lastSerial)
        {
            if (firstSerial < 0 || m_Interval <= 0)
                return -1;

            // firstBatch is the window TraceNavigator.DivideRoundUp computes from the first hit;
            // earlier windows start from firstSerial.
            int firstBatch = TraceNavigator.DivideRoundUp(firstSerial, m_Interval);
            if (batch < firstBatch)
                return firstSerial;

            // Windows starting at or past lastSerial, or a table with no entries, resolve to
            // lastSerial.
            if (batch * m_Interval >= lastSerial || m_Entries.Count == 0)
                return lastSerial;

            // The entry is taken relative to firstBatch and clamped to the last entry. Example:
            // interval 4, firstBatch 2, entries [9,13], lastSerial 20; window 3 gives index 1 and
            // returns 13.
            int index = batch - firstBatch;
            if (index >= m_Entries.Count)
                index = m_Entries.Count - 1;
            return m_Entries[index];
        }
    }

    class StoredTracepoint : TraceNavigator.StoredTracepoint, IConstructedPhysicalTracepoint, IFragmentSink, IStoredPhysicalTracepoint
    {
        TraceDataStore m_Owner;
        readonly TracepointState2 m_Tracepoint;

        public int FirstEventIndex { get; private set; } = -1;
        public int LastEventIndex { get; private set; } = -1;
        public int EventIndex => tracepointIndex;

        public override ITracepointInfo2 LogicalTracepoint => m_Tracepoint;

        public StoredTracepoint(TraceDataStore owner, TracepointState2 tracepoint, int ordinal, TraceItemNode[] nodes, TraceNavigator.SourceFileSnapshot sourceFile, int line) : base(ordinal, nodes, sourceFile, line)
        {
            m_Owner = owner;
            m_Tracepoint = tracepoint;
        }

        /// <summary>
        /// Writes the source file ordinal (0 without a snapshot), line, schema, first and last
        /// serial, event count and collected bytes.
        /// </summary>
        public void WriteRecord(BinaryDataWriter wr, IIndexLookup lookup)
        {
            wr.WriteInt32(sourceFile?.Revision ?? 0);
            wr.WriteInt32(sourceLine);
            SchemaSerializer.Write(wr, lookup, Schema);
            wr.WriteInt32(FirstEventIndex);
            wr.WriteInt32(LastEventIndex);
            wr.WriteInt32(EventCount);
            wr.WriteInt64(DataCollected);
        }

        /// <summary>
        /// The previous serial is the logical tracepoint's LastSerial, so one chain spans all
        /// physical tracepoints of the same logical one; the event number is the logical count
        /// before this hit.
        /// </summary>
        public void Push(DataFragment[] fragments)
        {
            lock (m_Owner.m_Lock)
            {
                long dataLength;
                int index = m_Owner.AddFragment(tracepointIndex, fragments, m_Tracepoint.LastSerial, m_Tracepoint.EventCount, out dataLength);

                RecordEvent(index, dataLength);
                // Example with TracepointCount 4: serials 4, 8 and 12 trigger windows 1, 2 and 3,
                // serial 0 never does, and a count of 0 disables sampling. Every logical
                // tracepoint samples, not only the one that pushed.
                if (index != 0 && m_Owner.TracepointCount > 0 && (index % m_Owner.TracepointCount) == 0)
                {
                    int windowIndex = index / m_Owner.TracepointCount;
                    foreach (var l in m_Owner.m_Tracepoints.Values)
                        l.ApplyBatch(windowIndex);
                }
            }
        }

        /// <summary>
        /// Runs inside the owner's lock and updates this physical tracepoint's stats, the owner's
        /// totals and the logical tracepoint's serials.
        /// </summary>
        private void RecordEvent(int index, long dataLength)
        {
            LastEventIndex = index;
            if (FirstEventIndex < 0)
                FirstEventIndex = index;
            EventCount++;
            DataCollected += dataLength;
            m_Owner.TotalDataSize += dataLength;
            m_Owner.LastEventTime = DateTime.Now;
            m_Tracepoint.RecordHit(index, dataLength);
        }
    }

    /// <summary>
    /// Logical tracepoint for one persistent location, owning its physical tracepoints and its
    /// window index.
    /// </summary>
    class TracepointState2 : ITraceSource, ITracepointInfo2, TraceNavigator.ITracepointRange
    {
        TraceDataStore m_Owner;
        readonly EventIndexTable m_Index;
        int m_EventCount;
        object m_Tag;
        TraceSettings[] m_Settings;
        readonly string m_Name;
        readonly PersistentTracepointLocation m_PersistentLocation;
        readonly TracepointTypeIcon m_Icon;
        ILiveTracepoint m_LiveTracepoint;

        public int FirstSerial { get { return m_FirstSerial; } private set { m_FirstSerial = value; } }
        public int LastSerial { get { return m_LastSerial; } private set { m_LastSerial = value; } }

        public int EventCount { get { return m_EventCount; } private set { m_EventCount = value; } }

        public object Tag { get { return m_Tag; } set { m_Tag = value; } }

        int m_FirstSerial = -1;
        int m_LastSerial = -1;
        List<StoredTracepoint> m_ConstructedTracepoints = new List<StoredTracepoint>();

        public TracepointState2(TraceDataStore owner, PersistentTracepointLocation location, string name, TracepointTypeIcon icon)
        {
            m_Owner = owner;
            m_PersistentLocation = location;
            m_Name = name;
            m_Icon = icon;
            m_Index = new EventIndexTable(owner.TracepointCount);
        }

        /// <summary>
        /// m_ConstructedTracepoints is locked on its own, separately from the owner's lock.
        /// </summary>
        public long DataCollected { get { lock (m_ConstructedTracepoints) return m_ConstructedTracepoints.Sum(t => t.DataCollected); } }

        public TraceSettings[] Settings { get { return m_Settings; } private set { m_Settings = value; } }

        public string Label => m_Name;

        public PersistentTracepointLocation Location => m_PersistentLocation;

        public IEnumerable<IStoredPhysicalTracepoint> StoredTracepoints
        {
            get
            {
                lock (m_ConstructedTracepoints)
                    return m_ConstructedTracepoints.ToArray();
            }
        }

        public ITraceReader Host => m_Owner;

        public TracepointTypeIcon Icon => m_Icon;

        public ILiveTracepoint LiveTracepoint { get { return m_LiveTracepoint; } private set { m_LiveTracepoint = value; } }

        public void RegisterTracepoint(ILiveTracepoint optionalTracepoint)
        {
            LiveTracepoint = optionalTracepoint;
        }

        public void AddEvent(StoredTracepoint tp, TraceSettings[] optionalProfilingFilter)
        {
            lock (m_ConstructedTracepoints)
            {
                m_ConstructedTracepoints.Add(tp);
            }
        }

        /// <summary>
        /// Each call replaces Settings, so the latest settings are what WriteTo saves.
        /// </summary>
        public IConstructedPhysicalTracepoint StartTrace(ITracepointInfo info, TraceSettings[] settings, TraceItemNode[] nodes)
        {
            Settings = settings;
            return m_Owner.StartTraceInternal(this, info, settings, nodes);
        }

        /// <summary>
        /// Strings are replaced by lookup indexes. The index start offset is only meaningful if
        /// WriteIndexes ran before this.
        /// </summary>
        public void WriteTo(BinaryDataWriter wr, ResourceLookups.LookupSource cache)
        {
            m_PersistentLocation.Serialize(wr, cache);
            wr.WriteInt32(cache.IndexOf(Label));
            wr.WriteByte((byte)Icon);
            wr.WriteInt32(FirstSerial);
            wr.WriteInt32(LastSerial);
            wr.WriteInt32(EventCount);
            var settings = Settings;
            wr.WriteInt32(settings?.Length ?? 0);
            foreach (var f in settings.EnsureNotNull())
                f.Serialize(wr, cache);

            m_Index.WriteStartIndex(wr, cache);

            lock (m_ConstructedTracepoints)
            {
                wr.WriteInt32(m_ConstructedTracepoints.Count);
                foreach (var tp in m_ConstructedTracepoints)
                    wr.WriteInt32(tp.EventIndex);
            }
        }

        /// <summary>
        /// The index is a global record serial; FirstSerial is set only by the first hit.
        /// </summary>
        internal void RecordHit(int index, long dataLength)
        {
            LastSerial = index;
            if (FirstSerial < 0)
                FirstSerial = index;
            EventCount++;
        }

        public void ApplyBatch(int windowIndex)
        {
            m_Index.Add(windowIndex, FirstSerial, LastSerial);
        }

        public int LocateIndex(int windowIndex)
        {
            return m_Index.Lookup(windowIndex, FirstSerial, LastSerial);
        }

        internal void WriteIndexes(BinaryWriter writer, ref int fragmentOffset)
        {
            m_Index.WriteIndexes(writer, ref fragmentOffset);
        }
    }
}
