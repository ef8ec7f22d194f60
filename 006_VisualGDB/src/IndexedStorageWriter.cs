/*
 * Builds an indexed archive in a seekable output stream. Files become entries inside object
 * streams, each optionally compressed. Only one object stream at a time writes directly into the
 * output; any stream opened meanwhile goes to a temporary stream and is appended once no direct
 * one is open. Entry records, interned path strings and stream descriptors are collected in
 * memory. Finish appends an entry index, the string table, optional hash tables and a link table
 * as further streams, then the descriptor table, and finally rewinds to overwrite the placeholder
 * header the constructor wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Collections;
using MeldeTia.Tools;

/// <summary>
/// Entries are added through OpenEntryStream or WriteFile and links through AddEntry. Finish must
/// run before Dispose, because Dispose alone leaves the placeholder header in place.
/// </summary>
public class IndexedStorageWriter : IDisposable
{
    Stream Output;
    IStreamProvider TemporaryStreams;
    StorageFormat.ArchiveHeader CachedOffsetHeader;
    List<PendingEntry> InitialDirList;
    /// <summary>
    /// Number of directory links; it sizes the link hash table and decides whether one is written.
    /// </summary>
    int IDsLeft;
    /// <summary>
    /// The one open stream writing straight into Output, or null when none is.
    /// </summary>
    ObjectStream PrimaryStream;
    /// <summary>
    /// Next stream index; Finish requires a descriptor for every index handed out.
    /// </summary>
    int CurrentStreamID;
    int LastContentID;
    bool SaveComplete;
    /// <summary>
    /// Every entry record, files and links, in creation order; a record's position is its entry
    /// index.
    /// </summary>
    CompactArray<StorageFormat.EntryRecord> PendingStreams = new CompactArray<StorageFormat.EntryRecord>(1024, 4, 3);
    readonly LookupTable m_StringTableObject = new LookupTable();
    CompactArray<StorageFormat.StreamDescriptor> StreamHeaders = new CompactArray<StorageFormat.StreamDescriptor>(0, 0, 3);
    /// <summary>
    /// Closed temporary streams waiting to be appended to Output.
    /// </summary>
    List<DeferredMerge> PendingMerges = new List<DeferredMerge>();
    int CurrentFileIndex = -1;
    /// <summary>
    /// Open object streams keyed by content ID, so entries with the same ID share one stream.
    /// </summary>
    LazyCompactArray<ObjectStream> InnerWriteLocks = new LazyCompactArray<ObjectStream>(1, 0, 3);

    /// <summary>
    /// Output must be positioned at 0 and seekable: a default header is written now as a
    /// placeholder, and Finish seeks back to overwrite it.
    /// </summary>
    public IndexedStorageWriter(Stream output, IStreamProvider temporaryStreams)
    {
        if (output.Position != 0)
            throw new Exception("Indexed object storage must start at the beginning of a stream");
        Output = output;
        TemporaryStreams = temporaryStreams;
        CachedOffsetHeader = new StorageFormat.ArchiveHeader();
        CachedOffsetHeader.Write(new BinaryDataWriter(output, false));
    }

    /// <summary>
    /// Records a link named input whose target is line joined onto input's parent folder. For now
    /// the record's StreamIndex holds the position in InitialDirList; MergeForwardLinks later sets
    /// it to -1 and stores the target's entry position in Offset.
    /// </summary>
    public void AddEntry(string input, string line, bool isDirectory)
    {
        input = StorageFormat.NormalizePath(input);
        string fullPath = StorageFormat.NormalizePath(PathHelper.GetParentPath("/" + input) + "/" + line);

        if (InitialDirList == null)
            InitialDirList = new List<PendingEntry>();
        InitialDirList.Add(new PendingEntry(input, fullPath, isDirectory));
        PendingStreams.Add(new StorageFormat.EntryRecord { StringIndex = m_StringTableObject.Encode(input), StreamIndex = InitialDirList.Count - 1, IsDirectory = isDirectory, IsLink = true });
        if (isDirectory)
            IDsLeft++;
    }

    /// <summary>
    /// Runs on the final entry array so that positions match what is written. Each link's target
    /// path is looked up by string index, and an unknown target gives -1. When a target is itself a
    /// link, a second pass follows the chain to the first non-link entry: with A to B, B to C and C
    /// a file at position 7, A and B both end with Offset 7. A chain that revisits an entry or
    /// returns to its start resolves to -1.
    /// </summary>
    void MergeForwardLinks(CompactArray<StorageFormat.EntryRecord> d)
    {
        if (InitialDirList == null)
            return;

        Dictionary<int, int> id2index = new Dictionary<int, int>();

        // With duplicate paths, the last record wins.
        for (int i = 0; i < d.Length; i++)
            id2index[d[i].StringIndex] = i;

        bool haveFolderEntries = false;

        for (int i = 0; i < d.Length; i++)
        {
            if (d[i].IsLink)
            {
                PendingEntry s = InitialDirList[d[i].StreamIndex];
                d[i].StreamIndex = -1;
                if (!id2index.TryGetValue(m_StringTableObject.Find(s.FullPath), out s.ParentIndex))
                    s.ParentIndex = -1;
                else if (d[s.ParentIndex].IsLink)
                    haveFolderEntries = true;
                d[i].Offset = s.ParentIndex;
                s.EntryIndex = i;
            }
        }

        if (haveFolderEntries)
        {
            HashSet<int> parents = new HashSet<int>();
            for (int i = 0; i < d.Length; i++)
            {
                if (d[i].IsLink)
                {
                    parents.Clear();
                    int parent = (int)d[i].Offset;
                    while (parent >= 0 && d[parent].IsLink)
                    {
                        if (parent == i || parents.Contains(parent))
                        {
                            parent = -1;//Loop detection
                            break;
                        }
                        parents.Add(parent);
                        parent = (int)d[parent].Offset;
                    }
                    d[i].Offset = parent;
                }
            }
        }
    }

    private ObjectStream OpenInnerWriteStream(IFileParser compressor, StorageFormat.ObjectStreamType type, EntryOptions options = null)
    {
        Stream target = Output;
        // The first stream opened while no direct stream is active writes into Output. Every
        // further stream gets a temporary stream, so two streams never interleave bytes in Output.
        bool temporary = PrimaryStream != null;
        if (temporary)
        {
            target = TemporaryStreams.OpenStream();
            if (target == null)
                throw new Exception("Failed to create a temporary file");
        }

        ObjectStream stream = new ObjectStream(this, CurrentStreamID++, target, temporary, compressor, type, options);
        if (!temporary)
            PrimaryStream = stream;
        return stream;
    }

    /// <summary>
    /// Direct streams already sit at their final offset, so their headers are stored at once.
    /// Temporary ones wait in PendingMerges and are copied into Output in closing order as soon as
    /// no direct stream is open, which keeps each appended stream contiguous.
    /// </summary>
    private void OnStreamClosed(ObjectStream stream, Stream temporaryFile)
    {
        if (PrimaryStream == stream)
            PrimaryStream = null;

        if (temporaryFile == null)
        {
            if (PrimaryStream != null)
                throw new Exception("Unexpected duplicate non-backed stream");
            StreamHeaders.ProvideSlot(stream.Index) = stream.Header;
        }
        else
            PendingMerges.Add(new DeferredMerge(stream.Index, stream.Header, temporaryFile));

        if (PrimaryStream == null)
        {
            foreach (var m in PendingMerges)
                m.MergeInto(this);
            PendingMerges.Clear();
        }
    }

    private void OnFileClosed()
    {
        CurrentFileIndex = -1;
    }

    /// <summary>
    /// Without options, every entry goes into content ID 0 and so shares one stream. Options with
    /// ContentID 0 get a fresh ID written back into them, so reusing that options object appends to
    /// the same stream. The compressor matters only when a new stream is created. If HasGoodRatio
    /// reports true for the shared stream, it is closed and a new one is started. The record's
    /// Offset is the entry's start in the stream's uncompressed data; its Length is set when the
    /// returned entry stream is disposed.
    /// </summary>
    public IEntryStream OpenEntryStream(string name, DateTime time, IFileParser compressor = null, EntryOptions options = null)
    {
        if (CurrentFileIndex >= 0)
            throw new Exception("Another file is already being added");

        int contentID = 0;
        if (options != null)
        {
            if (options.ContentID == 0)
                contentID = options.ContentID = ++LastContentID;
            else
                contentID = options.ContentID;
        }

        ObjectStream stream = InnerWriteLocks.GetOrCreate(contentID, id => OpenInnerWriteStream(compressor, StorageFormat.ObjectStreamType.ObjectData, options));
        if (stream.HasGoodRatio)
        {
            stream.Dispose();
            InnerWriteLocks[contentID] = stream = OpenInnerWriteStream(compressor, StorageFormat.ObjectStreamType.ObjectData, options);
        }

        name = StorageFormat.NormalizePath(name);
        int item = PendingStreams.Add(new StorageFormat.EntryRecord { StringIndex = m_StringTableObject.Encode(name), StreamIndex = stream.Index, Offset = stream.BytesWritten, FileTime = time.ToFileTimeUtc() });
        return new FileEntryStream(this, name, item, stream);
    }

    public void WriteFile(string name, byte[] data, DateTime time, IFileParser compressor = null, EntryOptions options = null)
    {
        using (IEntryStream stream = OpenEntryStream(name, time, compressor, options))
        {
            stream.ReadBlock(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Order matters here. Disposing every open stream triggers the last merges; the index, strings
    /// and tables are then written as direct streams; and only after that does the descriptor table
    /// go at the current end of Output. An Offset of 0 means a stream was never placed, since
    /// position 0 holds the header. The header is rewritten last with the stream count and table
    /// position.
    /// </summary>
    public void Finish(ObjectStorageOptions flags)
    {
        if (SaveComplete)
            throw new InvalidOperationException("The storage object has already been completed");
        if (CurrentFileIndex >= 0)
            throw new InvalidOperationException("Cannot complete the indexed storage without closing the last file");

        SaveComplete = true;

        foreach (var w in InnerWriteLocks)
        {
            if (w != null)
                w.Dispose();
        }

        if (PrimaryStream != null)
            throw new InvalidOperationException("Cannot complete the indexed storage without closing all streams");

        _CreatePendingStreamTable(flags);
        if (StreamHeaders.Length != CurrentStreamID)
            throw new Exception("Unexpected number of completed stream headers");

        CachedOffsetHeader.StreamCount = StreamHeaders.Length;
        CachedOffsetHeader.TableStartOffset = Output.Position;

        BinaryDataWriter output = new BinaryDataWriter(Output, false);
        foreach (StorageFormat.StreamDescriptor h in StreamHeaders)
        {
            if (h.Offset == 0)
                throw new Exception("Found an incomplete stream header");
            h.Write(output);
        }
        Output.Position = 0;
        CachedOffsetHeader.Write(output);
    }

    /// <summary>
    /// The tree is built first because it adds directory records and renumbers entries. Links are
    /// then resolved against that array. The string table is written after both because building
    /// the tree encodes new folder path strings. The hash and link tables index positions in the
    /// same array.
    /// </summary>
    private void _CreatePendingStreamTable(ObjectStorageOptions flags)
    {
        CompactArray<StorageFormat.EntryRecord> pending = PendingStreams;

        using (BinaryDataWriter pss = new BinaryDataWriter(new StreamWrapper(OpenInnerWriteStream(null, StorageFormat.ObjectStreamType.ObjectDescriptorList, null), true, false, true), true))
        {
            StorageFormat.IndexHeader h = new StorageFormat.IndexHeader { Length = PendingStreams.Length };
            if ((flags & ObjectStorageOptions.BuildTree) != 0)
            {
                pending = DirectoryTreeBuilder.BuildTree(PendingStreams, m_StringTableObject);
                h.Flags |= StorageFormat.ArchiveFlags.Sorted;
                h.Length = pending.Length;
            }
            if (InitialDirList != null)
            {
                h.Flags |= StorageFormat.ArchiveFlags.HasLinks;
                MergeForwardLinks(pending);
            }
            h.Write(pss);
            foreach (var s in pending)
                s.Write(pss);
        }

        using (var ss = OpenInnerWriteStream(null, StorageFormat.ObjectStreamType.StringTable, null))
        {
            var bytes = m_StringTableObject.ToStringTable();
            ss.ReadRange(bytes, 0, bytes.Length);
        }
        if ((flags & ObjectStorageOptions.FileHashes) != 0)
            CreateHashTable(pending, true);
        if ((flags & ObjectStorageOptions.DirectoryHashes) != 0)
            CreateHashTable(pending, false);
        if (InitialDirList != null && IDsLeft > 0)
            _CreateLinkTable();
    }

    /// <summary>
    /// Picks the smallest power-of-two bucket count that leaves at most four entries per bucket by
    /// integer division. For 100 entries the quotient goes 50, 25, 12, 6, then 3 at 5 bits, giving
    /// 32 buckets. Each entry is hashed by full path or by file name only and packed, with its
    /// entry position, into bucket hash &amp; mask.
    /// </summary>
    private void CreateHashTable(CompactArray<StorageFormat.EntryRecord> pending, bool includePath)
    {
        int hashSizeBits = 1;

        while (pending.Length / (1 << hashSizeBits) > 4)
            hashSizeBits++;

        var packedRecords = new CompactArray<byte>[1 << hashSizeBits];

        for (int i = 0; i < packedRecords.Length; i++)
            packedRecords[i] = new CompactArray<byte>(32, 0, 3);

        int finalIndexMask = packedRecords.Length - 1;

        for (int i = 0; i < pending.Length; i++)
        {
            string path = m_StringTableObject.Decode(pending[i].StringIndex);
            if (path != null)
            {
                if (!includePath)
                    path = PathHelper.GetFileName(path);
                uint hash = StorageFormat.ComputeHash(path);
                new StorageFormat.BucketEntry { TargetIndex = i, Hash = hash }.Pack(packedRecords[hash & finalIndexMask]);
            }
        }
        WriteHashTable(pending.Length, hashSizeBits, includePath ? StorageFormat.ObjectStreamType.FullPathIndex : StorageFormat.ObjectStreamType.NameOnlyIndex, packedRecords);
    }

    /// <summary>
    /// Writes the bucket bits, the entry count and then, per bucket, a running total of entries,
    /// counting 8 packed bytes as one entry; buckets holding 2, 0 and 3 entries give 2, 2, 5. The
    /// bucket bytes follow back to back, so bucket k's entries lie between the totals of buckets
    /// k-1 and k.
    /// </summary>
    private void WriteHashTable(int pendingCount, int hashSizeBits, StorageFormat.ObjectStreamType objectType, CompactArray<byte>[] arrays)
    {
        MemoryStream s = new MemoryStream();
        BinaryWriter w = new BinaryWriter(s);

        w.Write(hashSizeBits);
        w.Write(pendingCount);
        int total = 0;
        for (int i = 0; i < arrays.Length; i++)
        {
            total += arrays[i].Length / 8;
            w.Write(total);
        }

        using (var h = OpenInnerWriteStream(null, objectType, null))
        {
            // GetBuffer can be longer than the data written, so the length comes from s.Length.
            h.ReadRange(s.GetBuffer(), 0, (int)s.Length);
            byte[] empty = new byte[0];
            foreach (var arr in arrays)
                h.ReadRange(arr.GetUnderlyingBuffer() ?? empty, 0, arr.Length);
        }
    }

    /// <summary>
    /// Sizes the table at about one bucket per directory link: 10 links give quotients 5, 2, then 1
    /// at 3 bits, so 8 buckets. Only directory links whose own record and target were both resolved
    /// are hashed. Each is keyed by the link's own name and points at the link's entry position,
    /// and the count written is the number actually packed.
    /// </summary>
    private void _CreateLinkTable()
    {
        int hashSizeBits = 1;

        while (IDsLeft / (1 << hashSizeBits) > 1)
            hashSizeBits++;

        var packedRecords = new CompactArray<byte>[1 << hashSizeBits];

        for (int i = 0; i < packedRecords.Length; i++)
            packedRecords[i] = new CompactArray<byte>(8, 0, 3);

        int finalIndexMask = packedRecords.Length - 1;

        int packedLinkCount = 0;
        foreach (var l in InitialDirList)
        {
            if (l.IsDirectory && l.EntryIndex >= 0 && l.ParentIndex >= 0)
            {
                string path = l.Name;
                if (path != null)
                {
                    uint hash = StorageFormat.ComputeHash(path);
                    new StorageFormat.BucketEntry { TargetIndex = l.EntryIndex, Hash = hash }.Pack(packedRecords[hash & finalIndexMask]);
                    packedLinkCount++;
                }
            }
        }

        WriteHashTable(packedLinkCount, hashSizeBits, StorageFormat.ObjectStreamType.DirectoryLinkTable, packedRecords);
    }

    /// <summary>
    /// Closes Output without completing the archive.
    /// </summary>
    public void Dispose()
    {
        Output.Dispose();
    }

    /// <summary>
    /// Write side of one object stream. Bytes pass through its encoder into Output or a temporary
    /// stream, BytesWritten counts them before compression, and Dispose fills in the descriptor's
    /// lengths and offset.
    /// </summary>
    class ObjectStream : IStreamReader, IDisposable
    {
        StorageFormat.StreamDescriptor header;
        readonly IndexedStorageWriter Storage;
        readonly Stream OriginalStorage;
        readonly EntryOptions Options;
        readonly bool Temporary;
        readonly long StartOffset;
        ICompressionEncoder Wrapper;
        public readonly int Index;

        public long BytesWritten { get; private set; }

        /// <summary>
        /// Never true for uncompressed streams or without options; otherwise the options decide
        /// from the uncompressed byte count and the bytes stored so far.
        /// </summary>
        public bool HasGoodRatio
        {
            get
            {
                if (Wrapper is UncompressedEncoder)
                    return false;
                return Options == null ? false : Options.RepresentsFile(BytesWritten, OriginalStorage.Position - StartOffset);
            }
        }

        public StorageFormat.StreamDescriptor Header
        {
            get { return header; }
        }

        public ObjectStream(IndexedStorageWriter targetStorage, int id, Stream wrapped, bool scheduleForMerge, IFileParser compressor, StorageFormat.ObjectStreamType type, EntryOptions options)
        {
            Storage = targetStorage;
            Index = id;
            Temporary = scheduleForMerge;
            StartOffset = wrapped.Position;
            OriginalStorage = wrapped;
            Options = options;
            header = new StorageFormat.StreamDescriptor { Type = (ushort)type, Compression = (ushort)(compressor != null ? (int)compressor.Schema : 0) };
            if (compressor != null)
            {
                Wrapper = compressor.Parse(wrapped);
                // A compressor that returns no encoder is accepted only for schema 0, which then
                // falls back to writing uncompressed.
                if (Wrapper == null && (int)compressor.Schema != 0)
                    throw new Exception("Failed to start stream compressor");
            }
            if (Wrapper == null)
                Wrapper = new UncompressedEncoder(wrapped);

            // Temporary streams must start at 0, because the merge copies from 0 and checks that
            // the length equals StoredLength.
            if (scheduleForMerge && StartOffset != 0)
                throw new InvalidOperationException("Invalid start offset");
        }

        /// <summary>
        /// Writes the bytes through the encoder and adds size to the uncompressed count.
        /// </summary>
        public int ReadRange(byte[] bytes, int start, int size)
        {
            Wrapper.ReadBlock(bytes, start, size);
            BytesWritten += size;
            return size;
        }

        /// <summary>
        /// A second call returns early because the encoder has been cleared. The encoder is
        /// disposed before StoredLength is measured so any compressed tail is counted. Temporary
        /// streams get their Offset only when they are merged.
        /// </summary>
        public void Dispose()
        {
            if (Wrapper == null)//Already disposed
                return;
            Wrapper.Dispose();
            Wrapper = null;
            header.UncompressedLength = BytesWritten;
            header.StoredLength = OriginalStorage.Position - StartOffset;
            if (!Temporary)
                header.Offset = StartOffset;
            Storage.OnStreamClosed(this, Temporary ? OriginalStorage : null);
        }

        public int Read(byte[] bytes, int start, int length)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// ParentIndex is the link target's entry position and EntryIndex is the link's own position;
    /// both stay -1 until MergeForwardLinks sets them.
    /// </summary>
    class PendingEntry
    {
        public readonly string Name;
        public readonly string FullPath;
        public readonly bool IsDirectory;
        public int ParentIndex = -1;
        public int EntryIndex = -1;

        public PendingEntry(string name, string fullPath, bool isDirectory)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = isDirectory;
        }

        public override string ToString()
        {
            return Name + " => " + FullPath + (IsDirectory ? " [dir]" : " [file]");
        }
    }

    class DeferredMerge
    {
        int Index;
        StorageFormat.StreamDescriptor Header;
        Stream TemporaryFile;

        public DeferredMerge(int id, StorageFormat.StreamDescriptor header, Stream temporary)
        {
            Index = id;
            Header = header;
            TemporaryFile = temporary;
        }

        /// <summary>
        /// Checks that the temporary stream was fully written and left at its end. It is then
        /// appended at Output's current position, which becomes the stream's Offset. Finally the
        /// header is recorded and the temporary stream closed.
        /// </summary>
        public void MergeInto(IndexedStorageWriter storage)
        {
            if (Header.StoredLength != TemporaryFile.Length || Header.StoredLength != TemporaryFile.Position)
                throw new Exception("Unexpected temporary file state");
            Header.Offset = storage.Output.Position;
            TemporaryFile.Position = 0;
            if (StreamCopier.Copy(TemporaryFile, storage.Output, null, -1) != Header.StoredLength)
                throw new Exception("Failed to merge the stream");
            storage.StreamHeaders.ProvideSlot(Index) = Header;
            TemporaryFile.Dispose();
        }
    }

    class FileEntryStream : IEntryStream, IBlockStream, IDisposable
    {
        IndexedStorageWriter Storage;
        int EntryIndex;
        ObjectStream Stream;
        readonly string name;

        public FileEntryStream(IndexedStorageWriter storage, string name, int entryIndex, ObjectStream stream)
        {
            Storage = storage;
            this.name = name;
            EntryIndex = entryIndex;
            Stream = stream;
        }

        public string Name { get { return name; } }

        /// <summary>
        /// Sets the entry length from how far the shared stream advanced: starting at 4096 and
        /// ending at 10000 gives 5904. The object stream stays open for later entries with the same
        /// content ID.
        /// </summary>
        public void Dispose()
        {
            Storage.PendingStreams[EntryIndex].Length = Stream.BytesWritten - Storage.PendingStreams[EntryIndex].Offset;
            Storage.OnFileClosed();
        }

        public void SetModifiedTime(DateTime t)
        {
            Storage.PendingStreams[EntryIndex].FileTime = t.ToFileTimeUtc();
        }

        public void ReadBlock(byte[] bytes, int start, int length)
        {
            Stream.ReadRange(bytes, start, length);
        }
    }

    static class DirectoryTreeBuilder
    {
        /// <summary>
        /// Returns a new array in which every folder on a parent path gets a directory record whose
        /// Offset and Length give the range of its direct children. Entries are sorted by parent
        /// folder then name, and the needed folder paths are gathered. A merge by parent path then
        /// places each folder's children contiguously.
        /// </summary>
        public static CompactArray<StorageFormat.EntryRecord> BuildTree(CompactArray<StorageFormat.EntryRecord> pending, LookupTable strings)
        {
            if (pending.Length == 0)
                return pending;

            PathComparer2 comparer = new PathComparer2(strings);
            pending.Sort(comparer, 0, -1);
            CompactArray<int> pending2 = new CompactArray<int>(1024, 4, 3);
            pending2.Add(strings.Encode(""));
            int rootFolder = pending2[0];
            Stack<string> folders = new Stack<string>();
            folders.Push("/");
            // The stack holds the folder prefixes of the last parent path, each with a trailing
            // '/', and prefixes not yet on it are added once. For parent a/b under an empty stack,
            // the loop adds a, then a/b; a later a/c pops a/b/ and adds only a/c.
            foreach (var p in pending)
            {
                string rawPath = PathHelper.GetParentPath(strings.Decode(p.StringIndex));

                if (rawPath + "/" == folders.Peek())
                    continue;

                while (folders.Count > 1 && !rawPath.StartsWith(folders.Peek()))
                    folders.Pop();
                int start = folders.Count > 1 ? folders.Peek().Length : 0;
                while (start != -1)
                {
                    int next = rawPath.IndexOf('/', start + 1);
                    string folder;
                    if (next == -1)
                        folder = rawPath;
                    else
                        folder = rawPath.Substring(0, next);
                    pending2.Add(strings.Encode(folder));
                    folders.Push(folder + "/");
                    start = next;
                }
            }
            // Index 0, the root, stays first; the rest are sorted like the entries.
            pending2.Sort(comparer, 1, -1);

            CompactArray<StorageFormat.EntryRecord> pending2Arr = new CompactArray<StorageFormat.EntryRecord>(pending.Length + pending2.Length, 4, 3);

            string prevPath = PathHelper.GetParentPath(strings.Decode(pending[0].StringIndex));
            string curPath = PathHelper.GetParentPath(strings.Decode(pending2[0]));
            Dictionary<int, DirectoryEntryFixup> items2 = new Dictionary<int, DirectoryEntryFixup>();
            DirectoryEntryFixup parent = null;
            int parentPos = -1;
            int pendingPos = 0, pending2Pos = 0;
            // Two-way merge on parent path. When an entry and a folder share a parent, the folder
            // is taken first, so subfolders come before files within each directory.
            while (pendingPos < pending.Length || pending2Pos < pending2.Length)
            {
                string path;
                if (prevPath != null && (curPath == null || PathComparer2.InvariantComparer.Compare(prevPath, curPath) < 0))
                {
                    path = prevPath;
                    pending2Arr.Add(pending[pendingPos++]);
                    if (pendingPos < pending.Length)
                        prevPath = PathHelper.GetParentPath(strings.Decode(pending[pendingPos].StringIndex));
                    else
                        prevPath = null;
                }
                else
                {
                    path = curPath;
                    int hash2 = pending2[pending2Pos++];
                    items2.Add(hash2, new DirectoryEntryFixup(hash2, pending2Arr.Length));
                    pending2Arr.Add(new StorageFormat.EntryRecord { StringIndex = hash2, IsDirectory = true });
                    if (pending2Pos < pending2.Length)
                        curPath = PathHelper.GetParentPath(strings.Decode(pending2[pending2Pos]));
                    else
                        curPath = null;
                }

                if (pending2Arr[pending2Arr.Length - 1].StringIndex == rootFolder)//The root does not need the flags
                    continue;

                // The new record's parent path names the directory that owns it. When that
                // directory changes, the previous directory's children end at the record before
                // this one, and its span is closed.
                int parentHash = strings.Encode(path);
                if (parent == null || parent.EntryIndex != parentHash)
                {
                    DirectoryEntryFixup np = items2[parentHash];
                    if (parent != null)
                    {
                        parent.SetSpan(pending2Arr, parentPos, pending2Arr.Length - 2);
                        items2.Remove(parent.EntryIndex);
                    }
                    parent = np;
                    parentPos = pending2Arr.Length - 1;
                }
            }
            parent.SetSpan(pending2Arr, parentPos, pending2Arr.Length - 1);
            items2.Remove(parent.EntryIndex);
            // Each folder's span is closed once its children end, so any leftover is a folder
            // whose children were never placed.
            if (items2.Count != 0)
                throw new Exception(string.Format("Found {0} unfinished directory entries", items2.Count));

            return pending2Arr;
        }

        class PathComparer2 : IComparer<StorageFormat.EntryRecord>, IComparer<int>
        {
            LookupTable Strings;

            public PathComparer2(LookupTable strings)
            {
                Strings = strings;
            }

            /// <summary>
            /// Compares the parent folder first, then the remaining name, so siblings sort
            /// together.
            /// </summary>
            public int Compare(StorageFormat.EntryRecord x, StorageFormat.EntryRecord y)
            {
                return Compare(x.StringIndex, y.StringIndex);
            }

            public int Compare(int x, int y)
            {
                string pathX = Strings.Decode(x);
                string pathY = Strings.Decode(y);
                string dirX = PathHelper.GetParentPath(pathX);
                string dirY = PathHelper.GetParentPath(pathY);
                int result = InvariantComparer.Compare(dirX, dirY);
                if (result != 0)
                    return result;
                return StringComparer.InvariantCulture.Compare(pathX.Substring(dirX.Length + 1), pathY.Substring(dirY.Length + 1));
            }

            public static readonly StringComparer InvariantComparer = StringComparer.InvariantCulture;
        }

        class DirectoryEntryFixup
        {
            public readonly int EntryIndex;
            public readonly int Position;

            public DirectoryEntryFixup(int entryIndex, int position)
            {
                EntryIndex = entryIndex;
                Position = position;
            }

            /// <summary>
            /// Example: first 5 and last 8 give Offset 5 and Length 4.
            /// </summary>
            public void SetSpan(CompactArray<StorageFormat.EntryRecord> array, int first, int last)
            {
                array[Position].Offset = first;
                array[Position].Length = last - first + 1;
            }
        }
    }

    /// <summary>
    /// Passes bytes straight to the target. Dispose leaves the target open because it may be
    /// Output, which later streams still use.
    /// </summary>
    class UncompressedEncoder : ICompressionEncoder, IBlockStream, IDisposable
    {
        Stream Target;

        public UncompressedEncoder(Stream s)
        {
            Target = s;
        }

        public StorageFormat.CompressionFormat Format { get { return StorageFormat.CompressionFormat.None; } }

        public void Dispose() { }

        public void ReadBlock(byte[] bytes, int start, int length)
        {
            Target.Write(bytes, start, length);
        }
    }

    /// <summary>
    /// All combines the three flags.
    /// </summary>
    [Flags]
    public enum ObjectStorageOptions
    {
        None = 0,
        FileHashes = 1,
        BuildTree = 2,
        DirectoryHashes = 4,
        All = 7,
    }
}
