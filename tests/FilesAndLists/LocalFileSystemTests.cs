/*
 * Checks LocalFileSystem through IRemoteFileOps. It covers creating, timestamping, listing and
 * deleting on the local disk, how each call handles a missing file, and how FileSnapshot compares
 * times.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class LocalFileSystemTests : IDisposable
    {
        /// <summary>
        /// The folder is not created here. CreateDirectory(sub) makes it in the first test, and
        /// Dispose checks that it exists because the second test never makes it.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "localfs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(m_Dir))
                Directory.Delete(m_Dir, true);
        }

        [Fact]
        public void FileOperationsWorkOnTheLocalDisk()
        {
            IRemoteFileOps fs = LocalFileSystem.Instance;
            string sub = fs.CombinePath(m_Dir, "sub");
            string file = fs.CombinePath(sub, "a.txt");
            var stamp = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);

            // TryRun returns whether the operation succeeded, and creating sub also creates the
            // missing m_Dir.
            Assert.True(fs.CreateDirectory(sub).TryRun());
            File.WriteAllText(file, "hello");
            Assert.True(fs.SetFileTime(file, stamp).TryRun());

            Assert.True(fs.FileExists(file));
            Assert.True(fs.CheckDirectoryExists(sub).RunOrDefault());
            FileSnapshot info = fs.GetFileInfo(file);
            Assert.Equal(5, info.Size);
            // The UTC stamp set above is read back exactly.
            Assert.Equal(stamp, info.ModifiedTime);
            var entry = fs.ListDirectory(sub, AccessFlags6.None).RunOrDefault().Single();
            Assert.Equal("a.txt", entry.Name);
            Assert.Equal(5, entry.Size);
            // The listing gives the modified time as whole seconds since FileSnapshot.UnixEpoch,
            // not as a DateTime.
            Assert.Equal((long)(stamp - FileSnapshot.UnixEpoch).TotalSeconds, entry.ModifiedTime);
            // m_Dir holds only sub, which is listed with the Directory kind.
            Assert.Equal(RemoteDirectoryReader.EntryKind.Directory, fs.ListDirectory(m_Dir, AccessFlags6.None).RunOrDefault().Single().Kind);

            Assert.True(fs.DeleteFile(file).TryRun());
            Assert.False(fs.FileExists(file));
            Assert.True(fs.DeleteDirectory(sub).TryRun());
            Assert.False(Directory.Exists(sub));
        }

        [Fact]
        public void MissingFilesFailOnlyWhereTheOperationNeedsThem()
        {
            IRemoteFileOps fs = LocalFileSystem.Instance;
            string missing = Path.Combine(m_Dir, "missing.txt");

            // For a missing file, GetFileInfo returns null and SetFileTime fails. StatFile returns
            // null and reports an IOException, while CheckFileExists reports no error.
            Assert.Null(fs.GetFileInfo(missing));
            Assert.False(fs.SetFileTime(missing, DateTime.UtcNow).TryRun());
            Assert.Null(fs.StatFile(missing).RunWithError(out Exception error));
            Assert.IsType<IOException>(error);
            fs.CheckFileExists(missing).RunWithError(out error);
            Assert.Null(error);
            // Deleting what is not there is no error.
            Assert.True(fs.DeleteFile(missing).TryRun());
            Assert.True(fs.DeleteDirectory(missing).TryRun());
        }

        /// <summary>
        /// Snapshots match when the sizes are equal and the times fall in the same whole second:
        /// 900 ms matches, 1000 ms moves to the next second, and a different size never matches.
        /// </summary>
        [Theory]
        [InlineData(100, 0, 100, 900, true)]    // same second, fraction cut off
        [InlineData(100, 0, 100, 1000, false)]  // next second
        [InlineData(100, 0, 101, 0, false)]     // other size
        public void SnapshotsMatchOnSizeAndWholeSecond(long size1, int ms1, long size2, int ms2, bool same)
        {
            var t = new DateTime(2022, 3, 4, 10, 0, 0);
            var a = new FileSnapshot(size1, t.AddMilliseconds(ms1));
            var b = new FileSnapshot(size2, t.AddMilliseconds(ms2));
            Assert.Equal(same, a.HasSameModifiedTime(b));
            // Comparing with null is always false.
            Assert.False(a.HasSameModifiedTime(null));
        }
    }
}
