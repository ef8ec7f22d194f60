/*
 * Checks that RemoteFileSetReader turns a binary listing into a tree of folders, files and links,
 * raises warnings for entries it cannot read, and refuses malformed streams with
 * RemoteFileSetException. Each test builds the stream in memory through Reader, which serializes a
 * mix of StatusCode2 record kinds, numbers and strings, and File, which yields the five values of
 * one file record. The reader is then run once with ReadRemoteFileSet, after any WarningRaised
 * handler has been attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ManagedLibSSH2.QuickSync;
using Xunit;
using static RemoteFileSet.RemoteFileSetReader;

namespace Core.Tests.Connections
{
    public class RemoteFileSetReaderTests
    {
        // Records as the sync helper writes them: a kind byte, little-endian numbers, counted UTF-8 strings.
        static RemoteFileSet.RemoteFileSetReader Reader(int mtimeOffset, params object[] items)
        {
            // Each item's runtime type decides its bytes: a StatusCode2 becomes one byte, an int
            // four bytes, a long eight bytes, and anything else is cast to string and written as
            // its UTF-8 byte count followed by the bytes. A test must therefore pass sizes as long
            // and ids and times as int, or every later record shifts.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (var item in items)
            {
                if (item is StatusCode2 code) w.Write((byte)code);
                else if (item is int i) w.Write(i);
                else if (item is long l) w.Write(l);
                else { byte[] b = Encoding.UTF8.GetBytes((string)item); w.Write(b.Length); w.Write(b); }
            }
            // Without rewinding, reads would begin at the end of the data just written.
            ms.Position = 0;
            return new RemoteFileSet.RemoteFileSetReader(new BufferedReader(ms, 16), mtimeOffset);
        }

        /// <summary>
        /// A file record is the StatusCode2.Stopping kind, the size as a long, then the time, the
        /// file id and the name. Later records such as Failed and Pending refer to the file by that
        /// id.
        /// </summary>
        static object[] File(long size, int time, int id, string name) => new object[] { StatusCode2.Stopping, size, time, id, name };

        [Fact]
        public void ListingFromTheTargetBecomesAFolderTree()
        {
            // Trace: Starting and an int begin the set, and Ready 0 opens the body of directory 0,
            // the root. Stopped 1 "src" declares directory 1, Makefile follows, and two link
            // records come before Killed closes the root's body. Ready 1 then opens src's body
            // holding a.c, and Leaving ends the stream.
            var set = Reader(100, new object[] { StatusCode2.Starting, 0, StatusCode2.Ready, 0, StatusCode2.Stopped, 1, "src" }
                .Concat(File(5, 1100, 0, "Makefile"))
                .Concat(new object[] { StatusCode2.Error, "inc", "/usr/include", StatusCode2.Syncing, "cfg", "/etc/app.cfg", StatusCode2.Killed, StatusCode2.Ready, 1 })
                .Concat(File(3, 1200, 1, "a.c"))
                .Concat(new object[] { StatusCode2.Killed, StatusCode2.Leaving }).ToArray()).ReadRemoteFileSet();

            // Within a folder, the paths of its subdirectories come before the folder's own files
            // in AllPaths.
            Assert.Equal(new[] { "src/a.c", "Makefile" }, set.Root.AllPaths);
            var src = set.Root.Subdirectories.Single();
            Assert.Equal("src", src.FullPath);
            // TimeOffset is the record's time minus the reader's offset. For a.c that is 1200 -
            // 100 = 1100, and for Makefile, checked below, it is 1100 - 100 = 1000.
            Assert.Equal(1100, src.Files[0].TimeOffset);
            Assert.Equal(5, set.Root.Files[0].Size);
            Assert.Equal(1000, set.Root.Files[0].TimeOffset);
            // The stamp compared with local files: the time as a UTC file time.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 16, 40, DateTimeKind.Utc).ToFileTimeUtc(), set.Root.Files[0].ToFileStamp().FileTime);
            // An Error record yields a link to a directory and a Syncing record a link to a file.
            // Each of these records carries the name and then the target.
            Assert.Equal(new[] { "inc=>/usr/include:True", "cfg=>/etc/app.cfg:False" }, set.Root.Links.Select(l => $"{l.Name}=>{l.Target}:{l.IsDirectory}"));
        }

        [Fact]
        public void QueuedLinksAreResolvedAndUnreadableEntriesWarned()
        {
            var warnings = new List<string>();
            // In the root's body, Offline records queue symlinks 0 to 3, each with an id and a
            // name, and Connected names the unreadable "broken" with code 13. The Running record
            // after Starting gives code 2, and the one after src's body marks directory 1 with
            // code 13. Queued, Joining, Failed and Pending then resolve queued links 0 to 3 by id
            // against directory 1, a new directory 2, file 4 and file 5.
            var reader = Reader(0, new object[] { StatusCode2.Starting, 0, StatusCode2.Running, 0, 2, StatusCode2.Paused, 7, StatusCode2.Ready, 0,
                    StatusCode2.Stopped, 1, "src", StatusCode2.Offline, 0, "srclink", StatusCode2.Offline, 1, "newdir", StatusCode2.Offline, 2, "filelink",
                    StatusCode2.Offline, 3, "copy.c", StatusCode2.Connected, 13, "broken" }
                .Concat(File(9, 0, 4, "Makefile"))
                .Concat(new object[] { StatusCode2.Killed, StatusCode2.Ready, 1, StatusCode2.Retrying, 0, "up", StatusCode2.Killed,
                    StatusCode2.Running, 1, 13, StatusCode2.Queued, 0, 1, StatusCode2.Joining, 1, 2, StatusCode2.Ready, 2, StatusCode2.Killed,
                    StatusCode2.Failed, 2, 4, StatusCode2.Pending, 3, 5 })
                .Concat(File(1, 0, 5, "copy.c"))
                .Concat(new object[] { StatusCode2.Leaving }).ToArray());
            // The handler has to be attached before ReadRemoteFileSet. It flattens type, path and
            // code into one string so the warnings can be compared as a list.
            reader.WarningRaised += w => warnings.Add($"{w.WarningType}:{w.Path}:{w.ErrorCode}");
            var root = reader.ReadRemoteFileSet().Root;

            // An unreadable root with reason 2 is not warned about; other unreadable items are.
            Assert.Equal(new[] { "UnreadableSourceSymlink:broken:13", "UnreadableRemoteDirectory:src:13" }, warnings);
            // Queued link 0, resolved against directory 1, becomes a directory link to src, and
            // link 2, resolved against file 4, becomes a file link to Makefile. Links 1 and 3 were
            // turned into a directory and a file, so neither remains among the links.
            Assert.Equal(new[] { "srclink=>src:True", "filelink=>Makefile:False" }, root.Links.Select(l => $"{l.Name}=>{l.Target}:{l.IsDirectory}"));
            // The Retrying record inside src's body gives src a directory link named up whose
            // target is "..".
            Assert.Equal("up=>..:True", root.Subdirectories[0].Links.Select(l => $"{l.Name}=>{l.Target}:{l.IsDirectory}").Single());
            // Directory 2 takes the name of queued link 1. After its empty body it becomes the
            // root's second subdirectory.
            Assert.Equal("newdir", root.Subdirectories[1].FullPath);
            // Files 4 and 5 land in the root in the order their records appear.
            Assert.Equal(new[] { "Makefile", "copy.c" }, root.Files.Select(f => f.Name));
        }

        /// <summary>
        /// Each case breaks one rule. The stream must start with Starting, a body may only open a
        /// declared directory id, and Queued must name a queued link. Joining may not give a body
        /// to a directory that already has one, and Failed must name a known file id. Leaving is
        /// refused inside a directory body, and Killed is refused at root level.
        /// </summary>
        [Theory]
        [InlineData(new object[] { StatusCode2.Ready, 0 }, "Unexpected remote file set start: Ready")]
        [InlineData(new object[] { StatusCode2.Starting, 0, StatusCode2.Ready, 4 }, "Unexpected directory ID: 4")]
        [InlineData(new object[] { StatusCode2.Starting, 0, StatusCode2.Queued, 0, 0 }, "Unexpected queued symlink ID: 0")]
        [InlineData(new object[] { StatusCode2.Starting, 0, StatusCode2.Ready, 0, StatusCode2.Offline, 0, "l", StatusCode2.Killed, StatusCode2.Joining, 0, 0 }, "Directory #0 already has a body")]
        [InlineData(new object[] { StatusCode2.Starting, 0, StatusCode2.Ready, 0, StatusCode2.Offline, 0, "l", StatusCode2.Killed, StatusCode2.Failed, 0, 9 }, "Invalid target file ID: 9")]
        [InlineData(new object[] { StatusCode2.Starting, 0, StatusCode2.Ready, 0, StatusCode2.Leaving }, "Unexpected directory entry in remote file set: Leaving")]
        [InlineData(new object[] { StatusCode2.Starting, 0, StatusCode2.Killed }, "Unexpected root-level record in remote file set: Killed")]
        public void MalformedListingsAreRefused(object[] records, string message)
        {
            // The message is compared exactly, so changing the reader's wording fails this test.
            var ex = Assert.Throws<RemoteFileSetException>(() => Reader(0, records).ReadRemoteFileSet());
            Assert.Equal(message, ex.Message);
        }
    }
}
