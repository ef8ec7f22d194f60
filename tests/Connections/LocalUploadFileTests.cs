/*
 * Checks LocalUploadFile.CopyTo. It reads a local file through the caller's buffer up to a
 * requested length, reporting progress after each piece. When another handle holds the file
 * exclusively, it retries only as far as an UploadRetryContext allows. The source file holds the
 * ten digits 0 to 9, so the copied text shows exactly which bytes were read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VisualGDBExtensibility;
using Xunit;

namespace Core.Tests.Connections
{
    public class LocalUploadFileTests : IDisposable
    {
        readonly string m_File = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid().ToString("N") + ".txt");

        public LocalUploadFileTests() => File.WriteAllText(m_File, "0123456789");

        public void Dispose() => File.Delete(m_File);

        /// <summary>
        /// Always uses a 4-byte buffer and records progress as "done/total", which lets the test
        /// see each chunk boundary.
        /// </summary>
        string Copy(UploadRetryContext ctx, long bytes, List<string> progress = null)
        {
            var output = new MemoryStream();
            new LocalUploadFile("dir/a.txt", m_File).CopyTo(output, new byte[4], bytes, ctx, (done, total) => progress?.Add(done + "/" + total));
            return Encoding.ASCII.GetString(output.ToArray());
        }

        [Fact]
        public void FileIsCopiedInBufferSizedPiecesUpToTheRequestedLength()
        {
            var progress = new List<string>();
            Assert.Equal("0123456", Copy(null, 7, progress));
            // Asking for 7 bytes with a 4-byte buffer gives one full read and one read of 3, so
            // progress is 4/7 then 7/7.
            Assert.Equal(new[] { "4/7", "7/7" }, progress);
            // Asking for more than the file holds stops at its end.
            Assert.Equal("0123456789", Copy(null, 100));
        }

        [Fact]
        public void FileHeldByAnotherWriterIsRetriedWhileTheContextAllows()
        {
            // FileShare.None denies any other open, so every copy attempt fails until this handle
            // is released.
            using (var held = File.Open(m_File, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Throws<IOException>(() => Copy(null, 10));
                // With no context the first failure is thrown; a context of (2, 1) still runs out
                // of retries before the file is released.
                Assert.Throws<IOException>(() => Copy(new UploadRetryContext(2, 1), 10));

                var copy = Task.Run(() => Copy(new UploadRetryContext(500, 10), 10));
                Thread.Sleep(100);
                // After 100 ms the copy with a context of (500, 10) is still retrying rather than
                // failing.
                Assert.False(copy.IsCompleted);
                held.Dispose();
                // Once the lock is released, the retrying copy completes and returns the whole
                // file.
                Assert.Equal("0123456789", copy.Result);
            }
        }
    }
}
