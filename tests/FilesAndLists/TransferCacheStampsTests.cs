/*
 * Checks the stamps read back from an earlier save. A file whose recorded size and time still
 * match is not reported. A file never recorded is reported. Recorded files that no lookup touched
 * remain in the list of names. The first sink saves stamps for main.c and old.c, and the second
 * sink, opened on the same cache, reads them back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class TransferCacheStampsTests
    {
        [Fact]
        public void RecordedStampsSkipUnchangedFilesAndReportRemovedOnes()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string local = Path.Combine(root, "src");
            Directory.CreateDirectory(local);
            try
            {
                File.WriteAllText(Path.Combine(local, "main.c"), "int main() { return 0; }");
                File.WriteAllText(Path.Combine(local, "old.c"), "");
                var cache = new ITransferOptionsSource(Path.Combine(root, "cache"));

                using (var sink = cache.CreateSink(local, "/tmp/src", ITransferOptionsSource.TransferAction.None))
                    FileAttributeSetter.SaveStampingCache(sink, InstallPath.GetStampCacheFile(local), true);

                var info = new FileInfo(Path.Combine(local, "main.c"));
                // ToFileTimeUtc turns the UTC write time into a count of 100-nanosecond ticks, the
                // form passed here as the operation's time.
                var unchanged = new FileOperationRunner.RemoteOperation(info.Length, info.LastWriteTimeUtc.ToFileTimeUtc());
                // Length + 1 keeps the same time but a size no recorded file has.
                var changed = new FileOperationRunner.RemoteOperation(info.Length + 1, info.LastWriteTimeUtc.ToFileTimeUtc());

                using (var sink = cache.CreateSink(local, "/tmp/src", ITransferOptionsSource.TransferAction.None))
                {
                    var stamps = sink.c_2(new InstallPath(local));
                    // main.c's size and time match its recorded stamp, so TryGet returns false.
                    Assert.False(stamps.TryGet("main.c", unchanged));
                    Assert.True(stamps.TryGet("new.c", changed));
                    // main.c and new.c were looked up, so old.c, never queried, is the only
                    // recorded name left.
                    Assert.Equal(new[] { "old.c" }, stamps.GetNames().ToArray());
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
