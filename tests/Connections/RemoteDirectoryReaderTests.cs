/*
 * Checks RemoteDirectoryReader: parsing one stat output line into an entry, and choosing a shell
 * dialect. A line in the expected format yields a symlink with its name and target. A malformed
 * line or a stat error line yields an entry whose Name is null. DetectDialect tries the GNU stat
 * probe first and falls back to BSD stat when the probe answers null.
 */
using System.Collections.Generic;
using Xunit;

namespace Core.Tests.Connections
{
    public class RemoteDirectoryReaderTests
    {
        [Fact]
        public void GnuListingLineGivesALinkWithItsTarget()
        {
            var reader = new RemoteDirectoryReader(RemoteDirectoryReader.ShellDialect.GnuNewlineXargs, default(RemoteSession));
            // The name field holds the quoted name, an arrow and the quoted target. The leading
            // "./" is removed from the name, so './lib' becomes "lib".
            var entry = reader.ParseStatLine("StatEntryL:|'./lib' -> 'lib64'|1700000000|2049|7|a1ff");
            Assert.Equal(RemoteDirectoryReader.EntryKind.Symlink, entry.Kind);
            Assert.Equal("lib", entry.Name);
            Assert.Equal("lib64", entry.LinkTarget);
            Assert.Equal(1700000000, entry.ModifiedTime);
            // A non-numeric time field produces an entry with a null Name instead of throwing.
            Assert.Null(reader.ParseStatLine("StatEntryL:|x|notanumber|1|2|81a4").Name);
        }

        [Fact]
        public void StatErrorLineGivesAnUnparsableEntry()
        {
            var reader = new RemoteDirectoryReader(RemoteDirectoryReader.ShellDialect.GnuNewlineXargs, default(RemoteSession));
            Assert.Null(reader.ParseStatLine("stat: cannot stat 'x': Permission denied").Name);
        }

        [Fact]
        public void DialectFallsBackToBsdStatWhenGnuStatFails()
        {
            var commands = new List<string>();
            // The delegate stands in for running a remote command. Null means the command failed,
            // and only commands starting with "stat -f" return a line.
            var dialect = RemoteDirectoryReader.DetectDialect(cmd =>
            {
                commands.Add(cmd);
                return cmd.StartsWith("stat -f") ? new[] { "path=." } : null;
            });
            Assert.Equal(RemoteDirectoryReader.ShellDialect.BsdStat, dialect);
            // Two probes show that the GNU attempt came first and failed before BSD stat was
            // tried.
            Assert.Equal(2, commands.Count);
            // For the BSD dialect, the listing changes into the quoted folder, lists all entries,
            // turns newlines into NUL bytes and passes them to stat -f with xargs -0.
            Assert.StartsWith("cd \".\" && ls -1A | tr '\\n' '\\0' | xargs -0 stat -f", new RemoteDirectoryReader(dialect, default(RemoteSession)).BuildListCommand("."));
        }
    }
}
