/*
 * Tests TarTransfer, which extracts a TAR stream into a folder. MakeArchive builds the same small
 * archive each time with SharpZipLib: a sub/ folder, two files with a fixed modification time, and
 * a symlink to a.txt. Tests set ContinueOnErrors, ProgressCallback and FileSkipRequested before
 * calling Extract, and read GetRemainingFiles and FillStatistics after it. A folder created where
 * sub/bad.txt belongs makes writing that file fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using MeldeTia;
using Xunit;

namespace Core.Tests.Connections
{
    public class TarTransferTests : IDisposable
    {
        /// <summary>
        /// The folder is not created up front; Directory.CreateDirectory in the tests creates it
        /// together with its parents.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "tartest-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => TarTransfer.ForcedDeleteDirectory(m_Dir);

        static MemoryStream MakeArchive()
        {
            var ms = new MemoryStream();
            // IsStreamOwner set to false keeps the MemoryStream open when the TAR stream is
            // disposed, which writes the archive's end blocks. The stream is rewound afterwards.
            using (var tar = new TarOutputStream(ms, Encoding.UTF8) { IsStreamOwner = false })
            {
                var dir = TarEntry.CreateTarEntry("sub/");
                dir.TarHeader.TypeFlag = TarHeader.LF_DIR;
                tar.PutNextEntry(dir);
                tar.CloseEntry();
                foreach (var file in new[] { "sub/a.txt", "sub/bad.txt" })
                {
                    byte[] data = Encoding.ASCII.GetBytes("content of " + file);
                    var entry = TarEntry.CreateTarEntry(file);
                    entry.Size = data.Length;
                    // Extraction must carry this time over to the written file, as the first test
                    // checks.
                    entry.ModTime = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc);
                    tar.PutNextEntry(entry);
                    tar.Write(data, 0, data.Length);
                    tar.CloseEntry();
                }
                var link = TarEntry.CreateTarEntry("sub/link");
                link.TarHeader.TypeFlag = TarHeader.LF_SYMLINK;
                link.TarHeader.LinkName = "a.txt";
                tar.PutNextEntry(link);
                tar.CloseEntry();
            }
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void ExtractionWritesFilesAndCollectsTheOnesThatFailed()
        {
            // A directory standing where sub/bad.txt should go makes that file fail.
            Directory.CreateDirectory(Path.Combine(m_Dir, "sub", "bad.txt"));
            var progress = new List<string>();
            var stats = new DirectoryStatistics();
            var tar = new TarTransfer(MakeArchive(), m_Dir, null) { ContinueOnErrors = true };
            tar.ProgressCallback = (skipped, path, size, done, index, offset) => progress.Add(path);
            // With ContinueOnErrors set, the failure on sub/bad.txt is collected instead of
            // thrown.
            tar.Extract(true, false);
            // Failed files come back as paths relative to the archive, and the path passed in does
            // not appear in them.
            tar.GetRemainingFiles(out List<string> remaining, "/home/user");
            tar.FillStatistics(stats);

            string a = Path.Combine(m_Dir, "sub", "a.txt");
            Assert.Equal("content of sub/a.txt", File.ReadAllText(a));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc), File.GetLastWriteTimeUtc(a));
            Assert.Contains("sub/a.txt", progress);
            Assert.Equal(new[] { "sub/bad.txt" }, remaining);
            // The statistics count only what was written: a.txt, the sub folder and the link, with
            // the bytes of a.txt alone.
            Assert.Equal(1, stats.TotalFiles);
            Assert.Equal(1, stats.TotalDirectories);
            Assert.Equal(1, stats.TotalSymlinks);
            Assert.Equal("content of sub/a.txt".Length, stats.TotalBytes);
        }

        [Fact]
        public void ErrorsStopTheExtractionUnlessToldToContinue()
        {
            Directory.CreateDirectory(Path.Combine(m_Dir, "sub", "bad.txt"));
            var tar = new TarTransfer(MakeArchive(), m_Dir, null);
            // Without ContinueOnErrors, the same failure escapes from Extract.
            Assert.ThrowsAny<Exception>(() => tar.Extract(false, false));
        }

        [Fact]
        public void SkipRequestAndUnchangedExistingFilesAreReportedAsSkipped()
        {
            // This first extraction leaves an a.txt identical to the archive's copy.
            new TarTransfer(MakeArchive(), m_Dir, null).Extract(true, false);
            // bad.txt now differs from the archive, so only the handler can skip it.
            string bad = Path.Combine(m_Dir, "sub", "bad.txt");
            File.WriteAllText(bad, "changed");
            var skipped = new List<string>();
            var tar = new TarTransfer(MakeArchive(), m_Dir, null);
            tar.FileSkipRequested += (string path, ref bool skip) => { if (path == "sub/bad.txt") skip = true; };
            tar.ProgressCallback = (isSkipped, path, size, done, index, offset) => { if (isSkipped) skipped.Add(path); };
            // a.txt is skipped as unchanged and bad.txt because the handler asked for it. Both are
            // reported through ProgressCallback with the skipped flag in archive order, and
            // bad.txt keeps its changed content.
            tar.Extract(true, true);
            Assert.Equal(new[] { "sub/a.txt", "sub/bad.txt" }, skipped);
            Assert.Equal("changed", File.ReadAllText(bad));
        }
    }
}
