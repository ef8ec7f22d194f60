/*
 * Tests TarArchiveWriter, which groups upload files into a folder tree with BuildTree, writes that
 * tree as TAR entries with WriteEntries, and reports progress through TarProgressTracker. Each
 * test instance works in its own temporary folder, which Dispose removes, and Local creates the
 * local file behind each LocalUploadFile. Results are checked with the system tar tool,
 * SharpZipLib's TarInputStream, the archive's byte length and the lines sent to the logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using VisualGDB.Backend;
using VisualGDBExtensibility;
using Xunit;

namespace Core.Tests.Connections
{
    public class TarArchiveWriterTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "tarwriter-" + Guid.NewGuid().ToString("N"));

        public TarArchiveWriterTests() => Directory.CreateDirectory(m_Dir);

        public void Dispose() => Directory.Delete(m_Dir, true);

        /// <summary>
        /// Each call writes to a fresh random name. With null text no file is created, which gives
        /// an upload whose source cannot be read.
        /// </summary>
        LocalUploadFile Local(string remotePath, string text)
        {
            string path = Path.Combine(m_Dir, Guid.NewGuid().ToString("N"));
            if (text != null)
                File.WriteAllText(path, text);
            return new LocalUploadFile(remotePath, path);
        }

        static bool Write(Stream output, TarArchiveWriter.TarDirectoryNode root, OutputLineHandler2 logger, TarArchiveWriter.TarProgressTracker progress = null)
        {
            // The "sh" entry given to TarHeaderWriter is what gives build.sh the executable mode
            // checked in the first test.
            return TarArchiveWriter.WriteEntries(new TarHeaderWriter(new[] { "sh" }), "", output, root, new byte[512], new byte[7], logger, true, progress, null);
        }

        [Fact]
        public void FolderTreeIsPackedIntoATarThatTarReadsBack()
        {
            var files = new List<QueuedUploadedFile> { Local("src/main.c", "int main() { return 0; }\n"), Local("src/inc/defs.h", "#define X 1\n"), Local("scripts/build.sh", "make\n") };
            var progress = new List<long>();
            var root = TarArchiveWriter.BuildTree(files, new List<QueuedUploadedFile>());
            string tarFile = Path.Combine(m_Dir, "out.tar");
            using (var fs = File.Create(tarFile))
            {
                // The tracker is told 3 files and 42 bytes in total. main.c is 25 bytes, defs.h 12
                // and build.sh 5, so the running totals are 25, 37 and 42, in the order the
                // entries are written.
                Assert.True(Write(fs, root, null, new TarArchiveWriter.TarProgressTracker((i, n, done, total) => progress.Add(done), 3, 42)));
                // A TAR archive ends with two zero 512-byte blocks; they are added here before tar
                // reads the file.
                fs.Write(new byte[1024], 0, 1024);
            }

            var tar = Process.Start(new ProcessStartInfo("tar", "-tvf " + tarFile) { UseShellExecute = false, RedirectStandardOutput = true });
            string[] listing = tar.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            tar.WaitForExit();
            Assert.Equal(0, tar.ExitCode);
            // Each listing line ends with the entry name. A folder's header comes before its
            // files, and its files come before its subfolders, as main.c precedes inc/.
            Assert.Equal(new[] { "src/", "src/main.c", "src/inc/", "src/inc/defs.h", "scripts/", "scripts/build.sh" }, listing.Select(l => l.Split(' ').Last()));
            Assert.StartsWith("drwxr-xr-x", listing[0]);
            Assert.StartsWith("-rw-r--r--", listing[1]);
            Assert.StartsWith("-rwxr-xr-x", listing[5]);

            var contents = new Dictionary<string, string>();
            // Reading with SharpZipLib checks that each file's contents were stored under the
            // right name.
            using (var input = new TarInputStream(File.OpenRead(tarFile), Encoding.UTF8))
                for (TarEntry e; (e = input.GetNextEntry()) != null;)
                {
                    var ms = new MemoryStream();
                    input.CopyEntryContents(ms);
                    contents[e.Name] = Encoding.UTF8.GetString(ms.ToArray());
                }
            Assert.Equal("#define X 1\n", contents["src/inc/defs.h"]);
            Assert.Equal("int main() { return 0; }\n", contents["src/main.c"]);
            Assert.Equal(new long[] { 25, 37, 42 }, progress);
        }

        [Fact]
        public void PathsThatCannotBePlacedInTheTreeAreSetAside()
        {
            var loose = new List<QueuedUploadedFile>();
            var files = new List<QueuedUploadedFile> { Local("/etc/abs.conf", "x"), Local("", "x"), Local("a//b/c.txt", "x"), Local("top.txt", "x") };
            var root = TarArchiveWriter.BuildTree(files, loose);

            // A name without a folder has no place in the tree either.
            Assert.Equal(new[] { "/etc/abs.conf", "", "top.txt" }, loose.Select(f => f.RemotePath));
            Assert.Empty(root.Files);
            // The empty segment in a//b is skipped, so the file is placed under a and then b while
            // its RemotePath stays unchanged.
            Assert.Equal("a//b/c.txt", root.Children["a"].Children["b"].Files.Single().RemotePath);
            Assert.Single(root.Children);
        }

        [Fact]
        public void UnreadableFileIsSkippedButAFailedWriteStopsTheArchive()
        {
            var lines = new List<string>();
            // gone.txt has no local file behind it, so reading it fails.
            var root = new TarArchiveWriter.TarDirectoryNode { Files = { Local("gone.txt", null), Local("ok.txt", "data") } };
            var output = new MemoryStream();
            Assert.True(Write(output, root, (text, type) => lines.Add(type + ":" + text)));
            // Only ok.txt is written: one 512-byte header plus its 4 data bytes padded to one
            // 512-byte block. gone.txt adds nothing to the output.
            Assert.Equal(2 * 512, output.Length);
            // The first logged line is not checked. The warning for the missing file comes second,
            // and ok.txt is still sent after it.
            Assert.StartsWith("Warning:Warning VGDB2001: Could not send gone.txt", lines[1]);
            Assert.Equal("Info:Sending ok.txt via TAR...", lines[2]);

            lines.Clear();
            // A MemoryStream over a fixed array, marked not writable, refuses the writes.
            // WriteEntries then returns false and logs an error last.
            Assert.False(Write(new MemoryStream(new byte[4096], false), root, (text, type) => lines.Add(type + ":" + text)));
            Assert.StartsWith("Error:", lines.Last());
        }

        [Fact]
        public void PartialProgressAddsTheCurrentFileToTheFinishedOnes()
        {
            var reports = new List<string>();
            var tracker = new TarArchiveWriter.TarProgressTracker((i, n, done, total) => reports.Add($"{i}/{n} {done}/{total}"), 2, 350);
            // The first number is the count of finished files, so after the 300-byte file it reads
            // 1/2. ReportPartial adds its first argument, 20, to the finished 300 to make 320
            // while the count stays 1. The second file's 50 bytes then bring the total to 350.
            tracker.ReportFile(300);
            tracker.ReportPartial(20, 50);
            tracker.ReportFile(50);
            Assert.Equal(new[] { "1/2 300/350", "1/2 320/350", "2/2 350/350" }, reports);
        }
    }
}
