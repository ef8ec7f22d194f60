/*
 * Round-trips objects through ObjectSerializer.Serialize and RawBlockReader.Deserialize. The tests
 * check that scalar, nested, nullable and array fields come back intact, and that an option adds
 * presence bytes so null references survive. They also check that every truncated input, and every
 * length larger than the data, raises CorruptBlockException instead of yielding a partial object.
 * Deserialize takes a start offset, so a block can follow a prefix in the same buffer.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Core.Tests.Utilities
{
    public class RawBlockReaderTests
    {
        /// <summary>
        /// Header is given a non-zero value so that a reader which dropped the Kind field would
        /// yield Source and fail the check on Entries[0].
        /// </summary>
        public enum Kind { Source, Header = 7 }
        public class Entry { public string Name; public int? Line; public Kind Kind; }
        public class CacheHeader
        {
            /// <summary>
            /// A static field sits beside the instance fields, and the round trip must still
            /// succeed with it present.
            /// </summary>
            public static int NotStored = 5;
            public string Path; public int Count; public uint Flags; public long Time; public ulong Address;
            /// <summary>
            /// Sample never sets Missing, yet the read-back check expects an empty string, so
            /// without NullableReferences a null string comes back empty.
            /// </summary>
            public bool Valid; public byte[] Blob; public Entry[] Entries; public int[] Numbers; public string Missing;
        }

        /// <summary>
        /// The values sit at type edges so that sign or width mistakes show up: a negative int and
        /// long, a uint and a ulong with their top bits set, and a non-ASCII path. The second Entry
        /// leaves Line null and Kind at its default.
        /// </summary>
        static CacheHeader Sample() => new CacheHeader
        {
            Path = "/tmp/ü.o", Count = -3, Flags = 0xFFFFFFF0, Time = -5, Address = 0xFFFF000000000001, Valid = true,
            Blob = new byte[] { 1, 2, 3 }, Numbers = new[] { 4, 5 },
            Entries = new[] { new Entry { Name = "main", Line = 12, Kind = Kind.Header }, new Entry { Name = "f" } },
        };

        [Fact]
        public void ACacheHeaderWrittenAfterASignatureReadsBackFieldByField()
        {
            var signature = Encoding.ASCII.GetBytes("SIG\0");
            // The signature goes ahead of the serialized bytes and its length is passed as the
            // offset, so Deserialize must begin reading there.
            var data = signature.Concat(ObjectSerializer.Serialize(Sample())).ToArray();

            var h = RawBlockReader.Deserialize<CacheHeader>(data, signature.Length);

            Assert.Equal(("/tmp/ü.o", -3, 0xFFFFFFF0u, -5L, 0xFFFF000000000001UL, true), (h.Path, h.Count, h.Flags, h.Time, h.Address, h.Valid));
            Assert.Equal(new byte[] { 1, 2, 3 }, h.Blob);
            Assert.Equal(new[] { 4, 5 }, h.Numbers);
            Assert.Equal(("main", (int?)12, Kind.Header), (h.Entries[0].Name, h.Entries[0].Line, h.Entries[0].Kind));
            Assert.Null(h.Entries[1].Line);
            Assert.Equal("", h.Missing);
        }

        [Fact]
        public void NullableReferencesCarryAPresenceByteForEveryClassValue()
        {
            // With NullableReferences both the null array element and the null Name survive,
            // unlike the empty string returned for a null string without the option.
            var data = ObjectSerializer.Serialize(new[] { new Entry { Name = null, Line = 1 }, null }, ObjectSerializer.SerializerOptions.NullableReferences);

            var entries = RawBlockReader.Deserialize<Entry[]>(data, 0, ObjectSerializer.SerializerOptions.NullableReferences);

            Assert.Equal(2, entries.Length);
            Assert.Null(entries[0].Name);
            Assert.Equal(1, entries[0].Line);
            Assert.Null(entries[1]);
        }

        [Fact]
        public void TruncatedOrOversizedBlocksThrowCorruptBlock()
        {
            var data = ObjectSerializer.Serialize(Sample());
            // Every prefix shorter than the full data, down to zero bytes, must throw, so no field
            // may be read past the end or silently defaulted.
            for (int length = 0; length < data.Length; length++)
                Assert.Throws<RawBlockReader.CorruptBlockException>(() => RawBlockReader.Deserialize<CacheHeader>(data.Take(length).ToArray()));

            int offset = 0;
            // A length prefix of four 0xFF bytes cannot be satisfied by the single byte after it,
            // and must be rejected rather than used.
            Assert.Throws<RawBlockReader.CorruptBlockException>(() => RawBlockReader.ReadString(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41 }, ref offset));
            Assert.Throws<RawBlockReader.CorruptBlockException>(() => RawBlockReader.Deserialize<int[]>(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));
        }
    }
}
