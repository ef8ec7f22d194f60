/*
 * Tests the stream helpers for signed varints and for full reads. Address ranges are written as
 * deltas from the previous start and must read back unchanged. Small and boundary varints are
 * checked byte for byte. ReadFully must gather a pipe's output across a pause until the stream
 * ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Core.Tests.Utilities
{
    public class StreamExtensionsTests
    {
        [Fact]
        public void SymbolRangesWrittenAsVarintDeltasReadBack()
        {
            // The second range starts after the first and the third before it, and one index is
            // negative, so values and deltas of both signs get written.
            var ranges = new[] { new SymbolCache2.AddressRange(0x1000, 64, 0), new SymbolCache2.AddressRange(0x1040, 0x3F, -1), new SymbolCache2.AddressRange(0x800, 0x12345, 70000) };
            var stream = new MemoryStream();
            // previous carries the last start between calls, and it is reset to 0 before reading
            // so the reader starts from the same state the writer did.
            ulong previous = 0;
            foreach (var range in ranges)
                range.Write(stream, ref previous);

            stream.Position = 0;
            previous = 0;
            var read = ranges.Select(r => SymbolCache2.AddressRange.Read(stream, ref previous)).ToArray();
            Assert.Equal(ranges.Select(r => (r.Start, r.Length, r.EntryIndex)), read.Select(r => (r.Start, r.Length, r.EntryIndex)));
            // The position check shows the reader consumed exactly the bytes that were written.
            Assert.Equal(stream.Length, stream.Position);
        }

        [Theory]
        [InlineData(63, "3F")]
        [InlineData(64, "C000")]   // bit 6 set would read as a sign, so a zero byte follows
        [InlineData(-64, "40")]
        [InlineData(-65, "BF7F")]
        public void VarintsUseTheFewestBytesThatKeepTheSign(long value, string hex)
        {
            var stream = new MemoryStream();
            // 63 and -64 fit in one byte while 64 and -65 need two, so each pair sits on either
            // side of the one-byte range.
            stream.WriteVarint(value);
            Assert.Equal(hex, BitConverter.ToString(stream.ToArray()).Replace("-", ""));
        }

        [Fact]
        public void ReadFullyJoinsShortReadsAndStopsAtTheEndOfTheStream()
        {
            // Needs a POSIX sh on the path. The shell prints three bytes, pauses and prints three
            // more, so ReadFully has to keep reading after the first read; it asks for 10 bytes
            // and gets 6 because the pipe closes.
            var info = new ProcessStartInfo("sh", "-c \"printf abc; sleep 0.2; printf def\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var buffer = new byte[12];
                int read = process.StandardOutput.BaseStream.ReadFully(buffer, 1, 10);
                process.WaitForExit();

                Assert.Equal(6, read);
                Assert.Equal("abcdef", Encoding.ASCII.GetString(buffer, 1, read));
                // Once the stream has ended, ReadFully returns 0.
                Assert.Equal(0, process.StandardOutput.BaseStream.ReadFully(buffer, 0, 4));
            }
        }
    }
}
