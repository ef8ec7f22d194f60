/*
 * Two read-only stream views over one stored entry of the archive. EntryDataStream reads the
 * entry's stored bytes on demand at their place in the archive and keeps only its own position.
 * DecompressingStream wraps a stored stream with a decompressor to give the uncompressed bytes.
 * Both streams stop at their known length rather than at the end of the underlying data.
 * DecompressingStream disposes the stream it wraps.
 */
using System;
using System.IO;

public partial class ArchiveReader2
{
    private partial class StreamEntry
    {
        /// <summary>
        /// The stored bytes of one stream of the archive, read through the archive's positioned
        /// reader; seekable within the stored length.
        /// </summary>
        private class EntryDataStream : ReadOnlyStreamBase
        {
            readonly StreamEntry _Entry;
            /// <summary>
            /// Offset within the entry, not within the archive. It may be set past Length, and
            /// reads then return 0.
            /// </summary>
            long _Position;

            public EntryDataStream(StreamEntry entry)
            {
                _Entry = entry;
            }

            public override long Length => _Entry.Descriptor.StoredLength;

            public override long Position
            {
                get => _Position;
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException(nameof(value));
                    _Position = value;
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                long left = Length - _Position;
                if (left <= 0 || count <= 0)
                    return 0;
                // Clamps to the rest of the entry: with 1000 stored bytes at position 900, a
                // 4096-byte read asks for only 100, so it never reads past the entry.
                if (count > left)
                    count = (int)left;
                var archive = _Entry.owner;
                // The absolute offset is the archive start, plus the entry offset, plus the
                // position: a start of 512, an entry offset of 2048 and position 100 read at 2660.
                int done = archive.reader.ReadAt(archive.startPosition + _Entry.Descriptor.Offset + _Position, buffer, offset, count);
                // A short read advances the position only by what was read, and a zero read leaves
                // it as it was.
                if (done > 0)
                    _Position += done;
                return done;
            }
        }

        /// <summary>
        /// The uncompressed contents of a compressed stream. Reading goes forward through the
        /// decompressor; seeking back restarts it from the start of the stored data.
        /// </summary>
        private class DecompressingStream : ReadOnlyStreamBase
        {
            readonly Stream _Data;
            readonly IPayloadReader _Decompressor;
            readonly long _Length;
            /// <summary>
            /// Replaced whenever a seek goes backwards, because the decompressor only reads
            /// forward.
            /// </summary>
            IByteReader _Reader;
            long _Position;

            public DecompressingStream(Stream data, IPayloadReader decompressor, long uncompressedLength)
            {
                _Data = data;
                _Decompressor = decompressor;
                _Length = uncompressedLength;
                _Reader = Open();
            }

            IByteReader Open()
            {
                // Rewinds the stored data first so each new decompressor starts at the beginning,
                // which requires that data stream to be seekable.
                _Data.Position = 0;
                return _Decompressor.ReadPayload(_Data) ?? throw new Exception("Failed to start stream decompressor");
            }

            public override long Length => _Length;

            public override long Position
            {
                get => _Position;
                set
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException(nameof(value));
                    // Going back restarts from byte 0 and reads forward again, so a backward seek
                    // costs the whole prefix.
                    if (value < _Position)
                    {
                        _Reader.Dispose();
                        _Reader = Open();
                        _Position = 0;
                    }
                    byte[] skip = new byte[65536];
                    // Forward seeks read and discard data in 64 KB chunks: seeking from 0 to
                    // 150000 reads 65536, 65536 and then 18928 bytes.
                    while (_Position < value)
                    {
                        int done = Read(skip, 0, (int)Math.Min(skip.Length, value - _Position));
                        // A seek beyond Length ends here, because Read returns 0 once the end is
                        // reached.
                        if (done <= 0)
                            throw new EndOfStreamException("Cannot seek past the end of the decompressed stream");
                    }
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                long left = _Length - _Position;
                if (left <= 0 || count <= 0)
                    return 0;
                if (count > left)
                    count = (int)left;
                int done = _Reader.Read(buffer, offset, count);
                if (done > 0)
                    _Position += done;
                return done;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _Reader?.Dispose();
                    _Reader = null;
                    // The stored data is closed along with the decompressor.
                    _Data.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
