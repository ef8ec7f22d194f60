/*
 * Reads an archive whose header lists typed streams, any of which may be compressed, and exposes
 * its entries through a descriptor list of fixed 32-byte records, a string table and hash indexes.
 * The constructor parses the header and the stream table from the given stream, then reads the
 * descriptor list header. The string table and each hash index are loaded lazily on first use and
 * kept afterwards. Lookups hash a normalized path into an index, read the matching records from
 * the descriptor stream, confirm the name and wrap each record as a file, directory or link entry.
 * File entries read their bytes through a cached, possibly decompressing stream, and Dispose
 * releases those cached streams together with the underlying stream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
public partial class ArchiveReader2 : IDisposable
{
    /// <summary>
    /// Returns the string-table value for the record at position index in the descriptor list;
    /// EnsureStringTable runs first because stringTable stays null until it does.
    /// </summary>
    public string GetEntryName(int index)
    {
        this.EnsureStringTable();
        using (Stream descriptors = this.streams[this.descriptorStreamIndex].OpenDataStream())
        {
            StorageFormat.EntryRecord record = ArchiveReader2.ReadRecord(descriptors, index, new byte[32]);
            return this.stringTable.d(record.StringIndex);
        }
    }
    long startPosition;
    /// <summary>
    /// Offsets in the header are taken relative to the stream's position on entry, so the archive
    /// need not begin at position zero of the stream.
    /// </summary>
    public ArchiveReader2(Stream stream, IResolver resolver)
    {
        this.startPosition = stream.Position;
        this.resolver = resolver;
        SeekableReader headerReader = new SeekableReader(stream, false);
        this.header = StorageFormat.ArchiveHeader.Read(headerReader);
        this.streams = new ArchiveReader2.StreamEntry[this.header.StreamCount];
        // Jumps to the stream table, where header.StreamCount descriptors follow back to back;
        // they are read in order, and each entry keeps its table position as its index.
        stream.Position = this.startPosition + this.header.TableStartOffset;
        for (int i = 0; i < this.streams.Length; i++)
        {
            this.streams[i] = new ArchiveReader2.StreamEntry(this, i, StorageFormat.StreamDescriptor.Read(headerReader));
        }
        // FindStream returns the first stream of the matching type, or -1.
        this.descriptorStreamIndex = this.FindStream(StorageFormat.ObjectStreamType.ObjectDescriptorList);
        // Created only after the stream table has been read, so its remembered position matches
        // the stream's current position.
        this.reader = new ArchiveReader2.PositionedStreamReader(stream);
        using (Stream descriptors = this.streams[this.descriptorStreamIndex].OpenDataStream())
        {
            // The descriptor list begins with an 8-byte header, kept here for its flags, which
            // FindEntry checks before resolving directory links.
            this.indexHeader = StorageFormat.IndexHeader.Read(new SeekableReader(descriptors, false));
        }
    }
    public IEnumerable<ArchiveReader2.IStreamEntry> Entries
    {
        get
        {
            return this.streams;
        }
    }
    /// <summary>
    /// Linear scan; if several streams share a type, the first one wins.
    /// </summary>
    private int FindStream(StorageFormat.ObjectStreamType type)
    {
        for (int i = 0; i < this.streams.Length; i++)
        {
            if (this.streams[i].Descriptor.Type == (ushort)type)
            {
                return i;
            }
        }
        return -1;
    }
    /// <summary>
    /// Cached stream-entry streams are disposed first, then the positioned reader, which disposes
    /// the stream given to the constructor; the archive therefore owns that stream.
    /// </summary>
    public void Dispose()
    {
        foreach (ArchiveReader2.StreamEntry entry in this.streams)
        {
            entry.Dispose();
        }
        this.reader.Dispose();
    }
    public Stream OpenStream(int index)
    {
        ArchiveReader2.StreamEntry entry = this.streams[index];
        return entry.OpenDataStream();
    }
    private IResolver resolver;
    private ArchiveReader2.PositionedStreamReader reader;
    StorageFormat.ArchiveHeader header;
    /// <summary>
    /// Default (3) is FollowLinks | ResolveDirectoryLinks; SkipExactMatch makes FindEntry go
    /// straight to directory-link resolution.
    /// </summary>
    [Flags]
    public enum SearchOptions
    {
        None = 0,
        FollowLinks = 1,
        ResolveDirectoryLinks = 2,
        SkipExactMatch = 4,
        Default = 3
    }
    public IBuildGraphService Search(string name, Predicate<string> filter)
    {
        return new FileSearch(this, name, filter);
    }
    /// <summary>
    /// The link check comes first, so a record flagged as both link and directory becomes a
    /// LinkEntry; anything else becomes a file entry.
    /// </summary>
    private ArchiveReader2.ArchiveEntry CreateEntry(StorageFormat.EntryRecord record)
    {
        if (record.IsLink)
        {
            return new ArchiveReader2.LinkEntry(this, record);
        }
        if (record.IsDirectory)
        {
            return new ArchiveReader2.DirectoryEntry(this, record);
        }
        return new ArchiveReader2.FileEntry2(this, record);
    }
    /// <summary>
    /// Implemented as an iterator, so the checks and exceptions below only run once enumeration
    /// starts, and records are produced in list order.
    /// </summary>
    public IEnumerable<ArchiveReader2.ArchiveEntry> AllEntries
    {
        get
        {
            if (this.descriptorStreamIndex == -1)
            {
                throw new Exception("Missing descriptor list");
            }
            this.EnsureStringTable();
            using (Stream descriptors = this.streams[this.descriptorStreamIndex].OpenDataStream())
            {
                StorageFormat.IndexHeader listHeader = StorageFormat.IndexHeader.Read(new SeekableReader(descriptors, false));
                // The list must be exactly an 8-byte header plus Length records of 32 bytes; for
                // example, 100 records give 8 + 3200 = 3208 bytes.
                int expectedSize = 8 + listHeader.Length * 32;
                if (expectedSize != descriptors.Length)
                {
                    throw new Exception(string.Format("Unexpected descriptor list size: {0}, expected {1}", descriptors.Length, expectedSize));
                }
                // 327680 bytes hold 10240 records, so a full read yields a count of 10240.
                byte[] buffer = new byte[327680];
                int total = 0;
                while (total < listHeader.Length)
                {
                    // Reading continues from the stream position, which the header read above has
                    // left at the first record.
                    int count = descriptors.Read(buffer, 0, buffer.Length) / 32;
                    for (int i = 0; i < count; i++, total++)
                    {
                        yield return this.CreateEntry(StorageFormat.EntryRecord.Read(buffer, i * 32));
                    }
                    // A short read is accepted only when it completes the list; otherwise the
                    // stream ended before Length records were seen.
                    if (count != 10240)
                    {
                        if (total == listHeader.Length)
                        {
                            break;
                        }
                        throw new Exception("Failed to read the object descriptor stream");
                    }
                }
            }
        }
    }
    /// <summary>
    /// Loads the whole string-table stream once and keeps it; every member that calls d on
    /// stringTable depends on this having run.
    /// </summary>
    private void EnsureStringTable()
    {
        if (this.stringTable == null)
        {
            int index = this.FindStream(StorageFormat.ObjectStreamType.StringTable);
            if (index == -1)
            {
                throw new Exception("Missing string table");
            }
            using (Stream stream = this.streams[index].OpenDataStream())
            {
                this.stringTable = new StringTable2(stream, 0, (int)stream.Length);
            }
        }
    }
    /// <summary>
    /// A hash lookup can return records whose names only share a hash, so each candidate's name is
    /// compared again: the whole path when matchFullPath is set, otherwise only its file-name part.
    /// </summary>
    public IEnumerable<ArchiveReader2.ArchiveEntry> EnumerateByName(string name, bool matchFullPath, bool followLinks = true)
    {
        if (name == null)
        {
            throw new ArgumentNullException("name");
        }
        // Normalized before hashing, so the index lookup and the name comparison below use the
        // same form.
        name = StorageFormat.NormalizePath(name);
        using (Stream descriptors = this.streams[this.descriptorStreamIndex].OpenDataStream())
        {
            // GetIndex also loads the string table, which the comparison below needs.
            ArchiveReader2.HashIndex index = this.GetIndex(matchFullPath ? StorageFormat.ObjectStreamType.FullPathIndex : StorageFormat.ObjectStreamType.NameOnlyIndex);
            byte[] buffer = new byte[32];
            foreach (int recordIndex in index.LookupRecords(name))
            {
                StorageFormat.EntryRecord record = ArchiveReader2.ReadRecord(descriptors, recordIndex, buffer);
                string entryName = this.stringTable.d(record.StringIndex);
                if (matchFullPath ? entryName != name : PathHelper.GetFileName(entryName) != name)
                {
                    continue;
                }
                if (record.IsLink && followLinks)
                {
                    // A negative offset marks a link without a target; null is yielded in its
                    // place, which FindEntry's FirstOrDefault passes on as no result.
                    if (record.Offset < 0L)
                    {
                        yield return null;
                        continue;
                    }
                    // Follows one level only: the target record replaces the link, and a target
                    // that is itself a link is wrapped as a LinkEntry.
                    record = ArchiveReader2.ReadRecord(descriptors, (int)record.Offset, buffer);
                }
                yield return this.CreateEntry(record);
            }
        }
    }
    ArchiveReader2.StreamEntry[] streams;
    int descriptorStreamIndex;
    /// <summary>
    /// Records start after the 8-byte header, so index 3 is read from position 8 + 3 * 32 = 104; a
    /// short read means the index points past the end of the list.
    /// </summary>
    private static StorageFormat.EntryRecord ReadRecord(Stream stream, int index, byte[] buffer)
    {
        stream.Position = (long)(8 + index * 32);
        if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
        {
            throw new Exception(string.Format("Invalid index {0} from hash table", index));
        }
        return StorageFormat.EntryRecord.Read(buffer, 0);
    }
    /// <summary>
    /// First tries an exact full-path match; if that fails, it rewrites the path through directory
    /// links one prefix at a time and retries after each step.
    /// </summary>
    public ArchiveReader2.ArchiveEntry FindEntry(string fullPath, ArchiveReader2.SearchOptions options = ArchiveReader2.SearchOptions.Default)
    {
        fullPath = StorageFormat.NormalizePath(fullPath ?? throw new ArgumentNullException("fullPath"));
        bool followLinks = (options & ArchiveReader2.SearchOptions.FollowLinks) != 0;
        ArchiveReader2.ArchiveEntry result = null;
        if ((options & ArchiveReader2.SearchOptions.SkipExactMatch) == 0)
        {
            result = this.EnumerateByName(fullPath, true, followLinks).FirstOrDefault<ArchiveReader2.ArchiveEntry>();
        }
        // Link resolution runs only when it is requested, the path is non-empty and the descriptor
        // header flags say the archive has links.
        if (result == null && (options & ArchiveReader2.SearchOptions.ResolveDirectoryLinks) != 0 && !string.IsNullOrEmpty(fullPath) && (this.indexHeader.Flags & StorageFormat.ArchiveFlags.HasLinks) != 0)
        {
            // Opened only when some prefix has link candidates, and closed in the finally block.
            Stream descriptors = null;
            ArchiveReader2.HashIndex linkIndex = this.GetIndex(StorageFormat.ObjectStreamType.DirectoryLinkTable);
            byte[] buffer = new byte[32];
            try
            {
                // position is the index of the '/' that ends the current prefix; for the last
                // prefix it is the whole path's length.
                int position = -1;
                do
                {
                    position = fullPath.IndexOf('/', position + 1);
                    if (position == -1)
                    {
                        position = fullPath.Length;
                    }
                    string prefix = fullPath.Substring(0, position);
                    foreach (int recordIndex in linkIndex.LookupRecords(prefix))
                    {
                        if (descriptors == null)
                        {
                            descriptors = this.streams[this.descriptorStreamIndex].OpenDataStream();
                        }
                        StorageFormat.EntryRecord link = ArchiveReader2.ReadRecord(descriptors, recordIndex, buffer);
                        // Only a candidate whose name equals the prefix counts; hash collisions
                        // are skipped.
                        if (this.stringTable.d(link.StringIndex) == prefix)
                        {
                            if (link.Offset < 0L)
                            {
                                // A directory link without a target makes the whole lookup return
                                // null.
                                return null;
                            }
                            StorageFormat.EntryRecord target = ArchiveReader2.ReadRecord(descriptors, (int)link.Offset, buffer);
                            string targetPath = this.stringTable.d(target.StringIndex);
                            // The matched prefix is replaced with the target's path and the rest
                            // is kept: for a/b/c with prefix a linked to x/y, this gives x/y/b/c,
                            // and position 3 makes the next search start after x/y, so the next
                            // prefix is x/y/b.
                            fullPath = targetPath + ((position == fullPath.Length) ? "" : fullPath.Substring(position));
                            position = targetPath.Length;
                            break;
                        }
                    }
                    // Retried after every prefix, whether or not a link matched.
                    result = this.EnumerateByName(fullPath, true, followLinks).FirstOrDefault<ArchiveReader2.ArchiveEntry>();
                }
                while (result == null && position < fullPath.Length);
            }
            finally
            {
                if (descriptors != null)
                {
                    descriptors.Dispose();
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Returns the cached index for the three supported types, reading and caching it from its
    /// stream on first request; any other type throws ArgumentException.
    /// </summary>
    private ArchiveReader2.HashIndex GetIndex(StorageFormat.ObjectStreamType type)
    {
        // Called here so that every index user also has the string table loaded.
        this.EnsureStringTable();
        ArchiveReader2.HashIndex cached;
        switch (type)
        {
            case StorageFormat.ObjectStreamType.NameOnlyIndex:
            cached = this.nameOnlyIndex;
            break;
            case StorageFormat.ObjectStreamType.FullPathIndex:
            cached = this.fullPathIndex;
            break;
            case StorageFormat.ObjectStreamType.DirectoryLinkTable:
            cached = this.directoryLinkIndex;
            break;
            default:
            throw new ArgumentException();
        }
        ArchiveReader2.HashIndex index = cached;
        if (index == null)
        {
            int streamIndex = this.FindStream(type);
            if (streamIndex == -1)
            {
                throw new Exception("Missing index of type " + type.ToString());
            }
            using (Stream stream = this.streams[streamIndex].OpenDataStream())
            {
                index = new ArchiveReader2.HashIndex(stream);
            }
            switch (type)
            {
                case StorageFormat.ObjectStreamType.NameOnlyIndex:
                this.nameOnlyIndex = index;
                break;
                case StorageFormat.ObjectStreamType.FullPathIndex:
                this.fullPathIndex = index;
                break;
                case StorageFormat.ObjectStreamType.DirectoryLinkTable:
                this.directoryLinkIndex = index;
                break;
            }
        }
        return index;
    }
    StringTable2 stringTable;
    ArchiveReader2.HashIndex fullPathIndex;
    ArchiveReader2.HashIndex nameOnlyIndex;
    ArchiveReader2.HashIndex directoryLinkIndex;
    /// <summary>
    /// Read once by the constructor; AllEntries reads its own copy of the same header.
    /// </summary>
    private readonly StorageFormat.IndexHeader indexHeader;
    private partial class StreamEntry : ArchiveReader2.IStreamEntry, IDisposable
    {
        /// <summary>
        /// Gives access to the archive's resolver when data must be decompressed.
        /// </summary>
        private readonly ArchiveReader2 owner;
        public StreamEntry(ArchiveReader2 owner, int index, StorageFormat.StreamDescriptor descriptor)
        {
            this.owner = owner;
            this.index = index;
            this.Descriptor = descriptor;
        }
        public int Index
        {
            get
            {
                return this.index;
            }
        }
        private readonly int index;
        public StorageFormat.StreamDescriptor Descriptor;
        public StorageFormat.ObjectStreamType StreamType
        {
            get
            {
                return (StorageFormat.ObjectStreamType)this.Descriptor.Type;
            }
        }
        public long CompressedSize
        {
            get
            {
                return this.Descriptor.StoredLength;
            }
        }
        public long Offset
        {
            get
            {
                return this.Descriptor.Offset;
            }
        }
        /// <summary>
        /// Only the cached stream is owned here; streams returned by OpenDataStream belong to their
        /// callers.
        /// </summary>
        public void Dispose()
        {
            ActionDisposable.DisposeAndClear<Stream>(ref this.cachedStream);
        }
        private Stream cachedStream;
        /// <summary>
        /// Builds a new stream on every call: uncompressed data is returned as is, otherwise the
        /// resolver supplies a reader for the compression format and the data is wrapped to
        /// decompress into UncompressedLength bytes.
        /// </summary>
        public Stream OpenDataStream()
        {
            StorageFormat.CompressionFormat format = (StorageFormat.CompressionFormat)this.Descriptor.Compression;
            ArchiveReader2.StreamEntry.EntryDataStream dataStream = new ArchiveReader2.StreamEntry.EntryDataStream(this);
            if (format == StorageFormat.CompressionFormat.None)
            {
                return dataStream;
            }
            // A null from the resolver means no reader exists for this format.
            IPayloadReader decompressor = this.owner.resolver.Resolve(format) ?? throw new Exception("Failed to locate a matching decompressor");
            return new ArchiveReader2.StreamEntry.DecompressingStream(dataStream, decompressor, this.Descriptor.UncompressedLength);
        }
        /// <summary>
        /// Keeps one stream per entry until Dispose, so all file entries stored inside this stream
        /// share it.
        /// </summary>
        public Stream OpenCachedStream()
        {
            if (this.cachedStream == null)
            {
                this.cachedStream = this.OpenDataStream();
            }
            return this.cachedStream;
        }
        /// <summary>
        /// Base for the read-only streams: Write, SetLength and even Flush throw
        /// NotSupportedException.
        /// </summary>
        private abstract class ReadOnlyStreamBase : StreamBase
        {
            public override bool CanRead
            {
                get
                {
                    return true;
                }
            }
            public override bool CanWrite
            {
                get
                {
                    return false;
                }
            }
            public override void Flush()
            {
                throw new NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }
    }
    /// <summary>
    /// Serves reads at absolute positions and remembers where the stream stands, so consecutive
    /// reads skip setting Position.
    /// </summary>
    private class PositionedStreamReader : IDisposable
    {
        private Stream stream;
        private long position;
        public PositionedStreamReader(Stream stream)
        {
            this.stream = stream;
            this.position = stream.Position;
        }
        public void Dispose()
        {
            this.stream.Dispose();
        }
        public int ReadAt(long position, byte[] buffer, int offset, int count)
        {
            if (this.position != position)
            {
                // Seeks only when the requested position differs from the tracked one.
                this.stream.Position = (this.position = position);
            }
            int done = this.stream.Read(buffer, offset, count);
            // A zero-byte read leaves the tracked position unchanged.
            if (done > 0)
            {
                this.position += (long)done;
            }
            return done;
        }
    }
    /// <summary>
    /// Wraps one descriptor record; the meaning of Offset and Size depends on the subclass: a byte
    /// range for files, a child range for directories, and a target index for links.
    /// </summary>
    public class ArchiveEntry
    {
        public ArchiveEntry(ArchiveReader2 archive, StorageFormat.EntryRecord record)
        {
            this.Archive = archive;
            this.Record = record;
        }
        protected readonly ArchiveReader2 Archive;
        protected readonly StorageFormat.EntryRecord Record;
        public override int GetHashCode()
        {
            return this.Record.GetHashCode();
        }
        /// <summary>
        /// Two entries are equal when they come from the same archive instance and hold equal
        /// records; GetHashCode uses only the record, which stays consistent with this.
        /// </summary>
        public override bool Equals(object obj)
        {
            ArchiveReader2.ArchiveEntry other = obj as ArchiveReader2.ArchiveEntry;
            return other != null && (object)this.Archive == (object)other.Archive && this.Record.Equals(other.Record);
        }
        public long Offset
        {
            get
            {
                return this.Record.Offset;
            }
        }
        public int StreamIndex
        {
            get
            {
                return this.Record.StreamIndex;
            }
        }
        public string Name
        {
            get
            {
                // An empty name is returned as null.
                return this.Archive.stringTable.d(this.Record.StringIndex).NullIfEmpty();
            }
        }
        public string CanonicalName
        {
            get
            {
                return PathHelper.GetFileName(this.Name);
            }
        }
        public System.DateTime LastModified
        {
            get
            {
                // FileTime is interpreted as a FILETIME value in UTC.
                return DateTime.FromFileTimeUtc(this.Record.FileTime);
            }
        }
        public long Size
        {
            get
            {
                return this.Record.Length;
            }
        }
        public override string ToString()
        {
            return this.Name;
        }
    }
    public class FileEntry2 : ArchiveReader2.ArchiveEntry
    {
        public FileEntry2(ArchiveReader2 archive, StorageFormat.EntryRecord record) : base(archive, record)
        {
        }
        /// <summary>
        /// Copies exactly Record.Length bytes to output; if fewer bytes are copied, an exception
        /// gives the count reached.
        /// </summary>
        public void ExtractTo(Stream output, StreamCopier options = null)
        {
            if (options == null)
            {
                // A default copier is created when none is given.
                options = new StreamCopier(null);
            }
            long copied = this.ReadContents((stream) =>
            {
                return options.CopyStream(stream, output, this.Record.Length);
            });
            if (copied != this.Record.Length)
            {
                throw new Exception("Failed to read file at offset " + copied.ToString());
            }
        }
        /// <summary>
        /// Collects the extracted bytes in memory, so the whole file must fit in one array.
        /// </summary>
        public byte[] ReadAllBytes()
        {
            using (MemoryStream result = new MemoryStream())
            {
                this.ExtractTo(result, null);
                return result.ToArray();
            }
        }
        /// <summary>
        /// Checks that the record points to an object-data stream, then hands reader a view limited
        /// to Offset through Offset + Length of that stream's cached data; the view is disposed
        /// when reader returns, so reader must not keep it.
        /// </summary>
        public Ty ReadContents<Ty>(Func<Stream, Ty> reader)
        {
            // A null from TryGet is reported as an invalid stream index.
            ArchiveReader2.StreamEntry entry = this.Archive.streams.TryGet(this.Record.StreamIndex) ?? throw new Exception("Invalid stream index: " + this.Record.StreamIndex.ToString());
            if (entry.StreamType != StorageFormat.ObjectStreamType.ObjectData)
            {
                throw new Exception(string.Format("Stream #{0} is not a data stream", this.Record.StreamIndex));
            }
            Stream stream = entry.OpenCachedStream() ?? throw new Exception("Failed to open stream");
            using (BoundedStream bounded = new BoundedStream(stream, this.Record.Offset, this.Record.Length, "file contents", false))
            {
                return reader(bounded);
            }
        }
    }
    public class LinkEntry : ArchiveReader2.ArchiveEntry
    {
        public LinkEntry(ArchiveReader2 archive, StorageFormat.EntryRecord record) : base(archive, record)
        {
        }
        /// <summary>
        /// The descriptor index of the link target, the same index EnumerateByName follows; it is
        /// negative when the link has no target.
        /// </summary>
        public int TargetIndex
        {
            get
            {
                return (int)this.Record.Offset;
            }
        }
        public bool IsLink
        {
            get
            {
                return this.Record.IsDirectory;
            }
        }
    }
    /// <summary>
    /// Holds a whole hash table in memory: an int bit count, an int entry count, 2^bits cumulative
    /// bucket end positions, then count 8-byte entries of hash and target index.
    /// </summary>
    private class HashIndex
    {
        private readonly byte[] data;
        public HashIndex(Stream stream)
        {
            this.data = new byte[stream.Length];
            if (stream.Read(this.data, 0, (int)stream.Length) != this.data.Length)
            {
                throw new Exception("Failed to read hash table");
            }
            if (this.data.Length < 8)
            {
                throw new Exception("Hash table too small");
            }
            this.bits = BitConverter.ToInt32(this.data, 0);
            // The long shift avoids overflow while checking that all bucket ends fit; bit counts
            // above 30 are rejected.
            if (this.bits < 0 || this.bits > 30 || (1L << this.bits) * 4L + 8L > this.data.Length)
            {
                throw new Exception(string.Format("Hash table too small ({0}) for {1} bits", this.data.Length, this.bits));
            }
            this.mask = (1 << this.bits) - 1;
            this.count = BitConverter.ToInt32(this.data, 4);
            this.headerSize = 8 + (1 << this.bits) * 4;
            if (this.data.Length < this.headerSize)
            {
                throw new Exception(string.Format("Hash table too small ({0}) for {1} bits", this.data.Length, this.bits));
            }
            // The entry area must hold exactly count entries; for example, bits 2 and count 5
            // require 24 + 40 = 64 bytes.
            if (this.count < 0 || this.data.Length != this.headerSize + (long)this.count * 8L)
            {
                throw new Exception(string.Format("Mismatching hash table size: {0} for {1} header and {2} elements", this.data.Length, this.headerSize, this.count));
            }
        }
        private int bits;
        private int mask;
        private int count;
        private int headerSize;
        /// <summary>
        /// Reads the end position of a bucket; a bucket out of range, such as -1 when asking where
        /// bucket 0 starts, gives defaultValue.
        /// </summary>
        private int GetBucketEnd(int bucket, int defaultValue)
        {
            if (bucket < 0 || bucket > this.mask)
            {
                return defaultValue;
            }
            return BitConverter.ToInt32(this.data, 8 + bucket * 4);
        }
        /// <summary>
        /// Bucket b covers entries from the end of bucket b-1 up to its own end; with bits 2, a
        /// hash of 6 gives bucket 2 and the range end[1] to end[2]. Only hashes are compared, so
        /// callers must check names.
        /// </summary>
        public IEnumerable<int> LookupRecords(string name)
        {
            uint hash = StorageFormat.ComputeHash(name);
            int bucket = (int)hash & this.mask;
            int start = this.GetBucketEnd(bucket - 1, 0);
            int end = this.GetBucketEnd(bucket, this.count);
            // Rejects bucket ends that fall outside the entry array or run backwards.
            if (start < 0 || end > this.count || start > end)
            {
                throw new Exception(string.Format("Invalid hash bucket range {0}-{1}", start, end));
            }
            for (int i = start; i < end; i++)
            {
                StorageFormat.BucketEntry entry = StorageFormat.BucketEntry.Read(this.data, this.headerSize + i * 8);
                if (entry.Hash == hash)
                {
                    yield return entry.TargetIndex;
                }
            }
        }
    }
    /// <summary>
    /// Record.Offset is the index of the first child descriptor and Record.Length is the number of
    /// children.
    /// </summary>
    public class DirectoryEntry : ArchiveReader2.ArchiveEntry
    {
        public DirectoryEntry(ArchiveReader2 archive, StorageFormat.EntryRecord record) : base(archive, record)
        {
        }
        public IEnumerable<ArchiveReader2.ArchiveEntry> Children
        {
            get
            {
                // Read on first access and kept.
                return this.children ?? (this.children = this.ReadChildren());
            }
        }
        public int ChildCount
        {
            get
            {
                return (int)this.Record.Length;
            }
        }
        private ArchiveReader2.ArchiveEntry[] ReadChildren()
        {
            using (Stream descriptors = this.Archive.streams[this.Archive.descriptorStreamIndex].OpenDataStream())
            {
                long available = (descriptors.Length - 8L) / 32L;
                // available is the number of records in the list; comparing Offset with available
                // - Length avoids overflow. With 10 records, Offset 8 and Length 3 fail, since 8 >
                // 7.
                if (this.Record.Length < 0L || this.Record.Offset < 0L || this.Record.Length > available || this.Record.Offset > available - this.Record.Length)
                {
                    throw new Exception(string.Format("Invalid child range: {0} entries at index {1}", this.Record.Length, this.Record.Offset));
                }
                byte[] buffer = new byte[(int)this.Record.Length * 32];
                // Children are contiguous records starting at byte 8 + Offset * 32.
                descriptors.Position = 8L + this.Record.Offset * 32L;
                if (descriptors.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    throw new Exception("Failed to read object descriptors at offset " + descriptors.Position.ToString());
                }
                ArchiveReader2.ArchiveEntry[] result = new ArchiveReader2.ArchiveEntry[(int)this.Record.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = this.Archive.CreateEntry(StorageFormat.EntryRecord.Read(buffer, i * 32));
                }
                return result;
            }
        }
        private ArchiveReader2.ArchiveEntry[] children;
    }
    /// <summary>
    /// Read-only view of a stream-table entry as returned by Entries; CompressedSize is the stored
    /// length.
    /// </summary>
    public interface IStreamEntry
    {
        int Index
        {
            get;
        }
        long CompressedSize
        {
            get;
        }
        long Offset
        {
            get;
        }
        StorageFormat.ObjectStreamType StreamType
        {
            get;
        }
    }
}
