/*
 * Copies a file and memory streams through StreamCopier, checking the output byte for byte, the
 * count returned and the progress reports raised after each buffer. Each test gets a fresh
 * temporary folder, and Dispose deletes it because xUnit disposes the test instance after every
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Utilities
{
    public class StreamCopierTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "copier-" + Guid.NewGuid())).FullName;
        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void AFileIsCopiedIntoAnotherWithProgress()
        {
            var data = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "in.bin"), data);
            var progress = new List<long>();

            using (var src = File.OpenRead(Path.Combine(dir, "in.bin")))
            using (var dest = File.Create(Path.Combine(dir, "out.bin")))
                Assert.Equal(300000, StreamCopier.Copy(src, dest, (done, total) => progress.Add(done * 1000000 + total)));

            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "out.bin")));
            // Exactly two reports for 300000 bytes, one after BufferSize bytes and one at the end,
            // holds only if BufferSize is at least 150000.
            Assert.Equal(new[] { StreamCopier.BufferSize * 1000000L + 300000, 300000 * 1000000L + 300000 }, progress);
        }

        [Theory]
        [InlineData(6, 6, "4/6 6/6")]
        [InlineData(20, 10, "4/20 8/20 10/20")]
        public void MaxCountLimitsTheCopyAndAShortSourceEndsItEarly(long maxCount, long copied, string progress)
        {
            var dest = new MemoryStream();
            var steps = new List<string>();
            // A 4-byte buffer against a 10-byte source. With maxCount 6 the copy takes 4 bytes and
            // then 2. With maxCount 20 it takes 4, 4 and 2, then stops when the source runs out,
            // still reporting 20 as the total.
            var copier = new StreamCopier(new byte[4]);
            copier.Progress += (done, total) => steps.Add(done + "/" + total);

            Assert.Equal(copied, copier.CopyStream(new MemoryStream(new byte[10]), dest, maxCount));
            Assert.Equal(copied, dest.Length);
            Assert.Equal(progress, string.Join(" ", steps));
        }
    }
}
