/*
 * Checks that QueryFileSpec turns its path and text into an upload request. The remote name is the
 * last path segment, and the request streams the text as UTF-8. Missing text produces an empty
 * upload.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Core.Tests.Commands
{
    public class QueryFileSpecTests
    {
        static byte[] Upload(QueryFileSpec spec)
        {
            var request = spec.ToRequest();
            var dest = new MemoryStream();
            // Copies the whole request size through a 4-byte buffer with no retry context, so the
            // content must span several reads.
            request.CopyTo(dest, new byte[4], request.Size, null);
            return dest.ToArray();
        }

        [Fact]
        public void QueryFileIsSentAsUtf8ToItsPath()
        {
            var spec = new QueryFileSpec { Path = "/tmp/query/args.txt", Content = "größe=1" };

            var request = spec.ToRequest();

            Assert.Equal("/tmp/query/args.txt", request.RemotePath);
            Assert.Equal("args.txt", request.RemoteFileName);
            // "größe" holds non-ASCII letters, so a byte-for-byte match confirms UTF-8 rather than
            // a single-byte encoding.
            Assert.Equal(Encoding.UTF8.GetBytes("größe=1"), Upload(spec));
        }

        [Fact]
        public void QueryFileWithoutContentIsSentEmpty()
        {
            // A spec with no Content still produces a request, and that request writes zero bytes.
            Assert.Empty(Upload(new QueryFileSpec { Path = "/tmp/query/empty" }));
        }
    }
}
