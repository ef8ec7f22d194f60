/*
 * Runs the generated ls command in sh on a real temporary folder, parses each output line, and
 * checks names, sizes, times and kinds. The theories check suffix-based entry kinds and how
 * BuildListingCommand quotes the path and adds options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class FileListingTests
    {
        [Fact]
        public void ListingOfARealFolderIsParsedIntoItsEntries()
        {
            string dir = Path.Combine(Path.GetTempPath(), "listing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            try
            {
                File.WriteAllText(Path.Combine(dir, "a.txt"), "abc");
                // The apostrophe in this name tests the single-quote escaping in the built
                // command.
                File.WriteAllText(Path.Combine(dir, "it's.txt"), "");
                File.WriteAllText(Path.Combine(dir, "run.sh"), "x");
                // chmod and ln must exist on the host, so this test needs a Unix-like system.
                Process.Start("chmod", "+x " + Path.Combine(dir, "run.sh")).WaitForExit();
                Process.Start("ln", "-s a.txt " + Path.Combine(dir, "link")).WaitForExit();

                // Output can only be redirected when UseShellExecute is false.
                var info = new ProcessStartInfo("sh") { UseShellExecute = false, RedirectStandardOutput = true };
                // The command goes inside double quotes for sh -c, and BuildListingCommand
                // single-quotes the path within it.
                info.Arguments = "-c \"" + FileListing.ListingParser.BuildListingCommand(dir, false, false) + "\"";
                // Setting TZ=UTC makes ls print UTC times, which can then be compared with
                // GetLastWriteTimeUtc.
                info.EnvironmentVariables["TZ"] = "UTC";
                var entries = new List<FileListing.ListingEntry>();
                using (var p = Process.Start(info))
                {
                    string line;
                    // All output is read before WaitForExit, so a full pipe cannot stall the child
                    // process.
                    while ((line = p.StandardOutput.ReadLine()) != null)
                        entries.Add(FileListing.ListingParser.ParseLine(line));
                    p.WaitForExit();
                }

                // The first line of an ls -l listing is a "total" line, which parses to an entry
                // with no name.
                Assert.Null(entries[0].EntryName); // "total N"
                // ToDictionary throws on duplicate names, which works here because the listing is
                // not recursive.
                var byName = entries.Where(e => e.EntryName != null).ToDictionary(e => e.EntryName);
                // The -a option adds "." and "..". An ordinal sort fixes the order of the expected
                // names.
                Assert.Equal(new[] { ".", "..", "a.txt", "it's.txt", "link", "run.sh", "sub" }, byName.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(3, byName["a.txt"].EntrySize);
                DateTime written = File.GetLastWriteTimeUtc(Path.Combine(dir, "a.txt"));
                // The parsed time drops fractions of a second. For example, a write at 10:00:00.75
                // is expected to read as 10:00:00.
                Assert.Equal(written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond)), byName["a.txt"].ModifiedTime);
                Assert.True(byName["sub"].IsDirectory);
                Assert.False(byName["a.txt"].IsDirectory);
                // The "*" suffix added by -F marks run.sh as Executable, and this does not count
                // as a link.
                Assert.Equal(FileListing.EntryFlagKind.Executable, byName["run.sh"].EntryFlags);
                Assert.False(byName["run.sh"].IsLink);
            }
            finally
            {
                // The folder is removed even when an assert fails.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Suffixes decide the kind: "/" is Directory, "*" is Executable, "@" is Symlink. An "a
        /// -&gt; b" line keeps the name before the arrow and gets None2. A folder header ending in
        /// ":" gives no name.
        /// </summary>
        [Theory]
        [InlineData("drwxr-xr-x 2 u g 4096 2020-01-02 03:04:05.5 +0000 sub/", "sub", FileListing.EntryFlagKind.Directory)]
        [InlineData("-rwxr-xr-x 1 u g 2 2020-01-02 03:04:05.5 +0000 run.sh*", "run.sh", FileListing.EntryFlagKind.Executable)]
        [InlineData("lrwxrwxrwx 1 u g 5 2020-01-02 03:04:05.5 +0000 link@", "link", FileListing.EntryFlagKind.Symlink)]
        [InlineData("lrwxrwxrwx 1 u g 5 2020-01-02 03:04:05.5 +0000 my link -> a b", "my link", FileListing.EntryFlagKind.None2)]
        [InlineData("/home/u/sub:", null, FileListing.EntryFlagKind.None2)]
        public void NameSuffixGivesTheEntryKind(string line, string name, FileListing.EntryFlagKind flags)
        {
            var entry = FileListing.ListingParser.ParseLine(line);
            Assert.Equal(name, entry.EntryName);
            Assert.Equal(flags, entry.EntryFlags);
            // IsLink is set only when the flags are Symlink.
            Assert.Equal(flags == FileListing.EntryFlagKind.Symlink, entry.IsLink);
            if (name != null)
                Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), entry.ModifiedTime);
        }

        /// <summary>
        /// Dereference adds L and recursive adds R to -aFl. The macPorts case swaps ls for the gls
        /// path. A quote inside the path closes the single quote, adds an escaped quote and
        /// reopens, so "it's" becomes 'it'\''s'.
        /// </summary>
        [Theory]
        [InlineData("/a b", false, false, false, "ls -aFl --full-time '/a b'")]
        [InlineData("it's", true, true, false, "ls -aLFlR --full-time 'it'\\''s'")]
        [InlineData("/x", false, true, true, "/opt/local/bin/gls -aFlR --full-time '/x'")]
        public void ListingCommandQuotesThePathAndAddsTheOptions(string path, bool dereference, bool recursive, bool macPorts, string expected)
        {
            Assert.Equal(expected, FileListing.ListingParser.BuildListingCommand(path, dereference, recursive, macPorts));
        }
    }
}
