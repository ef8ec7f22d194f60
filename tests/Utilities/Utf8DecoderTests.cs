/*
 * Checks that LineReader and Utf8Decoder keep an incomplete UTF-8 sequence between calls, so a
 * character split across chunks comes out whole. LineReader must also end lines at \n and hold the
 * unterminated tail as Remainder.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Core.Tests.Utilities
{
    public class Utf8DecoderTests
    {
        [Fact]
        public void LinesSplitAnywhereInAMultiByteCharacterComeOutWhole()
        {
            const string text = "héllo €uro\r\nsmile 😀 ok\nrest ü";
            var bytes = Encoding.UTF8.GetBytes("##" + text);
            // Every split point from the first text byte to the end is tried, including splits
            // inside é, €, ü and the four-byte emoji, and the leading "##" shows that the offset
            // argument is honoured.
            for (int split = 2; split <= bytes.Length; split++)
            {
                var reader = new LineReader();
                var lines = reader.ReadLines(bytes, 2, split - 2).Concat(reader.ReadLines(bytes, split, bytes.Length - split)).ToArray();
                // Lines end only at \n, so the \r before it stays part of the first line.
                Assert.Equal(new[] { "héllo €uro\r", "smile 😀 ok" }, lines);
                Assert.Equal("rest ü", reader.Remainder);
            }
        }

        [Fact]
        public void AFourByteCharacterArrivingOneByteAtATimeIsHeldUntilComplete()
        {
            var decoder = new Utf8Decoder();
            var bytes = Encoding.UTF8.GetBytes("😀");

            // Each of the first three bytes alone yields an empty string. The fourth completes the
            // character, and the byte after it is decoded in the same call.
            Assert.Equal("", decoder.Decode(bytes, 0, 1));
            Assert.Equal("", decoder.Decode(bytes, 1, 1));
            Assert.Equal("", decoder.Decode(bytes, 2, 1));
            Assert.Equal("😀!", decoder.Decode(new byte[] { bytes[3], (byte)'!' }, 0, 2));
        }
    }
}
