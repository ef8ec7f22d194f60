/*
 * Checks PathHelper's string-based path functions. They accept both separators, change only the
 * file name's extension, combine and sanitize Unix paths, and escape a path with octal sequences.
 */
using MeldeTia.Tools;
using Xunit;

namespace Core.Tests.Tools
{
    public class PathHelperTests
    {
        [Fact]
        public void ParentPathRebuildsWithASlash()
        {
            Assert.Equal("/a", PathHelper.GetParentPath("/" + "a/b"));
            // The parent of "/x" is empty rather than "/", and a path without a separator also
            // gives an empty string.
            Assert.Equal("", PathHelper.GetParentPath("/" + "x"));
            Assert.Equal("", PathHelper.GetParentPath("x"));
            // A backslash works as a separator too.
            Assert.Equal("components", PathHelper.GetParentPath(@"components\foo"));
        }

        [Fact]
        public void ExtensionsAreSwappedOnlyInTheFileName()
        {
            Assert.Equal("main.gcno", PathHelper.ChangeExtensionFromKnownSet("main.gcda", ".gcno"));
            // Only known extensions are replaced; ".c" is kept and the new extension is appended.
            Assert.Equal("main.c.gcno", PathHelper.ChangeExtensionFromKnownSet("main.c", ".gcno"));
            Assert.Equal("src/a.o", PathHelper.ChangeExtension("src/a.cpp", ".o"));
            // A dot in the directory name is not treated as an extension.
            Assert.Equal("dir.v1/a.o", PathHelper.ChangeExtension("dir.v1/a", ".o"));
            Assert.Equal(".cpp", PathHelper.GetExtension(@"C:\x.y\a.cpp"));
            Assert.Equal("a", PathHelper.GetFileNameWithoutExtension("/x.y/a.cpp"));
        }

        [Fact]
        public void UnixPathsUseForwardSlashes()
        {
            Assert.Equal("/home/u/x/y", PathHelper.CombineUnixPaths("/home/u", @"x\y"));
            // Backslashes in the second part turn into slashes, and an absolute second part
            // replaces the first.
            Assert.Equal("/etc", PathHelper.CombineUnixPaths("/home/u", "/etc"));
            Assert.Equal("/a/c", PathHelper.GetFullSanitizedUnixPath(@"\a\b\..\c"));
            Assert.True(PathHelper.IsRemotePath("/usr/include"));
            Assert.False(PathHelper.IsRemotePath(@"C:\usr"));
            // The quote, the backslash and each UTF-8 byte of the non-ASCII character become
            // three-digit octal escapes.
            Assert.Equal(@"dir\042q\134\303\251", PathHelper.ToOctalEscapedString("dir\"q\\\u00e9"));
        }
    }
}
