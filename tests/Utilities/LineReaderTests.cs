using System.Linq;
using System.Text;
using Xunit;

namespace Core.Tests.Utilities
{
    public class LineReaderTests
    {
        [Fact]
        public void ChunksAreJoinedIntoLinesAcrossSplitCharacters()
        {
            byte[] data = Encoding.UTF8.GetBytes("first\r\nzw\u00f6lf\n\nrest");
            int split = Encoding.UTF8.GetByteCount("first\r\nzw") + 1;
            var reader = new LineReader();

            // The chunk ends inside the two-byte character, which waits for the next chunk.
            Assert.Equal(new[] { "first\r" }, reader.ReadLines(data, 0, split).ToArray());
            Assert.Equal("zw", reader.Remainder);
            Assert.Equal(new[] { "zw\u00f6lf", "" }, reader.ReadLines(data, split, data.Length - split).ToArray());
            Assert.Equal("rest", reader.Remainder);
            Assert.Empty(reader.ReadLines(Encoding.UTF8.GetBytes("xx"), 1, 1));
            Assert.Equal("restx", reader.Remainder);
        }
    }
}
