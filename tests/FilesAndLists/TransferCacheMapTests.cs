/*
 * Checks that saving a stamping cache through a sink records the local directory, so the cache
 * later lists that tree and each file in it with the file's last-write time. The test builds a
 * throwaway directory under the temp path and writes one source file. It saves through a sink,
 * reads the tree and its file back, and deletes the whole directory in the finally block.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class TransferCacheMapTests
    {
        [Fact]
        public void SynchronizedTreeListsItsFilesWithTheirTimes()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string local = Path.Combine(root, "src");
            Directory.CreateDirectory(local);
            try
            {
                string source = Path.Combine(local, "main.c");
                File.WriteAllText(source, "int main() { return 0; }");
                var cache = new ITransferOptionsSource(Path.Combine(root, "cache"));
                using (var sink = cache.CreateSink(local, "/tmp/src", ITransferOptionsSource.TransferAction.None))
                    FileAttributeSetter.SaveStampingCache(sink, InstallPath.GetStampCacheFile(local), true);

                // Single() fails the test unless exactly one tree was recorded, and on the next
                // line unless exactly one file was recorded.
                var tree = cache.GetOriginalSourceDirectories().Single();
                var file = ITransferOptionsSource.GetIncludedFilesFromMap(tree).Single();

                // Both paths go through GetFullPath, so the test compares normalised absolute
                // paths rather than raw strings.
                Assert.Equal(Path.GetFullPath(source), Path.GetFullPath(file.Path));
                Assert.Equal(File.GetLastWriteTime(source), file.Timestamp);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
