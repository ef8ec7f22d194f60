/*
 * Tests TransactionalBitReader, which buffers appended bytes and reads them inside transactions.
 * The tests cover packed, flagged, unsigned and paired values whose byte width the reader takes
 * from tag bits. They also check that bytes are consumed only when a transaction is committed.
 */
using System;
using System.Linq;
using Xunit;

namespace Core.Tests.Utilities
{
    public class TransactionalBitReaderTests
    {
        /// <summary>
        /// Open turns the hex string into bytes two digits at a time, so an odd-length string loses
        /// its last digit. It then appends the bytes and opens a transaction, so every read in a
        /// test happens inside one.
        /// </summary>
        static TransactionalBitReader Open(string hex)
        {
            var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            var reader = new TransactionalBitReader();
            reader.Append(bytes, 0, bytes.Length);
            reader.BeginTransaction();
            return reader;
        }

        [Theory]
        [InlineData("FE", -1, true)]              // 6 bits in the tag byte
        [InlineData("E5FF", -2, false)]           // 12 bits of a 16-bit word
        [InlineData("7B563412", 0x1234567, true)] // 28 bits of a 32-bit word
        [InlineData("0178563412", 0x12345678, false)] // 4 plain bytes after the tag
        public void PackedValuesTakeTheirWidthFromTheTagBits(string hex, int value, bool flag)
        {
            var reader = Open(hex);
            Assert.True(reader.TryReadPackedValue(out int res, out bool cond));
            Assert.Equal(value, res);
            Assert.Equal(flag, cond);
            // TryReadByte fails after the value, so each packed value must use up exactly its
            // input, whether that is one byte or five.
            Assert.False(reader.TryReadByte(out _));
        }

        [Theory]
        [InlineData("F0FF", -4, false)]
        [InlineData("B5A29100", 0x123456, true)]
        [InlineData("8378563412", 0x12345678, true)]
        public void FlaggedValuesTakeTheirWidthFromTheTagBits(string hex, int value, bool flag)
        {
            var reader = Open(hex);
            // The rows cover two, four and five input bytes, including a negative value.
            Assert.True(reader.TryReadFlaggedValue(out int res, out bool cond));
            Assert.Equal(value, res);
            Assert.Equal(flag, cond);
        }

        [Theory]
        [InlineData("0400", 1u, false)]
        [InlineData("05000008", 0x1000000u, true)]
        [InlineData("43FFFFFFFF", 0xFFFFFFFFu, true)]
        public void UnsignedFlaggedValuesTakeTheirWidthFromTheTagBits(string hex, uint value, bool flag)
        {
            // Unsigned reads must return values up to 0xFFFFFFFF without turning negative.
            Assert.True(Open(hex).TryReadUIntWithFlag(out uint res, out bool cond));
            Assert.Equal((value, flag), (res, cond));
        }

        [Theory]
        [InlineData("3A", 3, 10)]
        [InlineData("FE0C22", 12, 34)]
        [InlineData("FF0001FFFF", 256, -1)]
        public void PairsArePackedAsNibblesBytesOrWords(string hex, int first, int second)
        {
            // A small pair fits in one byte, while larger pairs take three or five bytes, and the
            // last row has a negative second value.
            Assert.True(Open(hex).TryReadPair(out int a, out int b));
            Assert.Equal(new[] { first, second }, new[] { a, b });
        }

        [Fact]
        public void OnlyACommittedTransactionConsumesBytes()
        {
            var reader = Open("0102");
            // Append throws while a transaction is open.
            Assert.Throws<Exception>(() => reader.Append(new byte[1], 0, 1));
            Assert.True(reader.TryReadByte(out byte b));
            // Asking for two bytes when only one is left returns null rather than throwing.
            Assert.Null(reader.ReadBytes(2));
            // Ending without commit puts the byte read back, as the later ReadBytes(1) shows.
            // Reading, or ending again, with no open transaction throws.
            reader.EndTransaction(false);
            Assert.Throws<Exception>(() => reader.TryReadByte(out b));
            Assert.Throws<Exception>(() => reader.EndTransaction(true));

            reader.BeginTransaction();
            Assert.Equal(new byte[] { 1 }, reader.ReadBytes(1));
            reader.EndTransaction(true);
            // Only the byte at offset 1 is appended, so the buffer then holds 2 followed by 3.
            reader.Append(new byte[] { 9, 3 }, 1, 1);
            reader.BeginTransaction();
            Assert.Equal(new byte[] { 2, 3 }, reader.ReadBytes(2));
            // ReadBytes(0) gives an empty array, not null.
            Assert.Empty(reader.ReadBytes(0));
        }
    }
}
