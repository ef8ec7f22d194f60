/*
 * Checks the remote file helpers: splitting and normalizing Unix paths, formatting sizes, parsing
 * lines of an "ls" long listing, and building the listing command.
 */
using SmarTTY.GUI;
using SmarTTY.GUI.Backend;
using Xunit;

namespace Core.Tests.Terminal
{
    public class RemotePathTests
    {
        [Fact]
        public void FileAndDirectoryNamesAreSplitAtSlashes()
        {
            Assert.Equal("c.txt", UnixPath.GetFileName("/a/b/c.txt"));
            Assert.Equal("/a/b", UnixPath.GetDirectoryName("/a/b/c.txt"));
            // A file right under the root has "/" as its directory; a name without a slash has
            // none, so the result is null.
            Assert.Equal("/", UnixPath.GetDirectoryName("/a"));
            Assert.Null(UnixPath.GetDirectoryName("file"));
            Assert.Equal("/a/b", "/a/b/c.txt".FullNameToPath());
        }

        [Fact]
        public void PathsAreNormalized()
        {
            // Double slashes, "." and ".." segments and the trailing slash are all removed.
            Assert.Equal("/a/b/d", "/a//b/./c/../d/".NormalizeRemotePath());
            // ".." at the root stays at "/", while a relative path keeps a leading "..".
            Assert.Equal("/", "/..".NormalizeRemotePath());
            Assert.Equal("../x", "../x".NormalizeRemotePath());
        }

        [Fact]
        public void SizesAreShownForPeople()
        {
            // With false, whole units without "B" are shown; with true, one decimal and "KB". For
            // example, 1536 / 1024 gives "1.5 KB", and a size under 1024 has an empty unit after
            // the space.
            Assert.Equal("512 ", Utils.FormatSize(512, false));
            Assert.Equal("1.5 KB", Utils.FormatSize(1536, true));
            Assert.Equal("20 M", Utils.FormatSize(20L * 1024 * 1024, false));
            Assert.Equal("3 G", (3L * 1024 * 1024 * 1024).ToMemorySizeString());
        }

        [Fact]
        public void LongListingLinesAreRead()
        {
            // Everything after the time column is the name, spaces included.
            var file = FileAttributeUtility.Parse("-rw-r--r-- 1 user users 1234 Jan  5 12:00 notes with spaces.txt");
            Assert.Equal("notes with spaces.txt", file.Name);
            Assert.False(file.IsDirectory);
            Assert.Equal(1234, file.Length);

            // A year can stand where the time would be.
            var directory = FileAttributeUtility.Parse("drwxr-xr-x 2 root root 4096 Mar 10  2023 src");
            Assert.Equal("src", directory.Name);
            Assert.True(directory.IsDirectory);

            // For a link, the name stops before " -> target".
            var link = FileAttributeUtility.Parse("lrwxrwxrwx 1 root root 7 Jan  1 00:00 lib -> usr/lib");
            Assert.Equal("lib", link.Name);
            Assert.True(link.IsSymbolicLink);

            // The "total" line is not a file, so Name is null.
            Assert.Null(FileAttributeUtility.Parse("total 48").Name);
        }

        [Fact]
        public void ListingCommandsQuoteTheFolder()
        {
            // LC_ALL=C is put in front of the command, and the embedded quote is closed, escaped
            // and reopened so the folder stays one shell word.
            Assert.Equal("LC_ALL=C ls -la '/home/it'\\''s'", FileAttributeUtility.GenerateLSCommand("/home/it's", true, false, false));
            // JoinPath resolves ".." against the base path.
            Assert.Equal("/home", FileAttributeUtility.JoinPath("/home/user", ".."));
        }
    }
}
