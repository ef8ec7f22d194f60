/*
 * Builds raw byte streams by hand and checks how RawBlock.ParseBlocks reads them. The stream
 * starts with a table of numbered, length-prefixed strings ended by -1, followed by block headers
 * whose tag and file name are looked up by those numbers. Input that ends too early must be
 * reported as corrupt.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Core.Tests.Utilities
{
    public class RawBlockTests
    {
        /// <summary>
        /// Writes each int as four bytes in BitConverter order and each string as UTF-8 behind a
        /// four-byte length. A string starting with "!" is written bare, but the "!" itself stays
        /// in the bytes, which is why the parsed Payload equals "!hello".
        /// </summary>
        static byte[] Blocks(params object[] items)
        {
            var stream = new MemoryStream();
            foreach (var item in items)
            {
                var s = item as string;
                // The (int)item cast unboxes, so every argument that is not a string must be a
                // boxed int; a long or a byte would throw InvalidCastException.
                var bytes = s != null ? Encoding.UTF8.GetBytes(s) : BitConverter.GetBytes((int)item);
                if (s != null && !s.StartsWith("!"))   // "!" marks a payload, which has no length prefix
                    stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                stream.Write(bytes, 0, bytes.Length);
            }
            return stream.ToArray();
        }

        [Fact]
        public void BlocksTakeTagsAndFileNamesFromTheStringTable()
        {
            // String table, then a located block with a 6-byte payload and a compressed last block.
            var data = Blocks(1, "tag", 2, "main.c", -1,
                              0x35, 1, 10, 20, 2, 3, 4, "!hello",
                              0x02, 2, 30, 40);

            var blocks = RawBlock.ParseBlocks(data);

            Assert.Equal(2, blocks.Length);
            Assert.Equal(("tag", 10, 20, "main.c", 3, 4, "!hello", false), (blocks[0].Tag, blocks[0].Offset, blocks[0].Length, blocks[0].FileName, blocks[0].Line, blocks[0].Column, blocks[0].Payload, blocks[0].IsCompressed));
            Assert.Equal(("main.c", 30, 40, null, null, true), (blocks[1].Tag, blocks[1].Offset, blocks[1].Length, blocks[1].FileName, blocks[1].Payload, blocks[1].IsCompressed));
            // A null input yields null rather than an empty array or an exception.
            Assert.Null(RawBlock.ParseBlocks(null));
        }

        [Theory]
        [InlineData(new byte[] { 1, 0, 0, 0, 9, 0, 0, 0, 0x41 })]   // string longer than the data
        [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 4, 0 })]     // table ends but no block header
        public void ShortDataIsReportedAsCorrupt(byte[] data)
        {
            // Assert.Throws matches only the exact type, so ParseBlocks must throw a plain
            // Exception with this message, not a subclass of it.
            Assert.Equal("Raw block corrupt", Assert.Throws<Exception>(() => RawBlock.ParseBlocks(data)).Message);
        }
    }
}
