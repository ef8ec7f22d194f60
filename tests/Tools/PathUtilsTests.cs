/*
 * Pins down the path helpers' rules. Relative paths climb with '..' and match drive letters and
 * folders without regard to case. Normalising folds '.', '..' and doubled separators while keeping
 * the separator style of the input. Combining restarts at any rooted part, containment is checked
 * on whole components, and names are cleaned to suit their kind.
 */
using MeldeTia.Tools;
using Xunit;

namespace Core.Tests.Tools
{
    public class PathUtilsTests
    {
        [Fact]
        public void RelativePathClimbsWithDotsAndStaysAbsoluteAcrossDrives()
        {
            Assert.Equal(@"build\Makefile", PathUtils.GetRelativePath(@"C:\src\proj", @"C:\src\proj\build\Makefile", false));
            // The trailing separator on the base and the '.' in the target are ignored, and the
            // case differences still count as the same folders. From proj, one '..' reaches src,
            // which holds lib. Passing true makes the result use forward slashes.
            Assert.Equal("../lib/x.c", PathUtils.GetRelativePath(@"C:\src\proj\", @"c:\SRC\lib\.\x.c", true));
            Assert.Equal(".", PathUtils.GetRelativePath("/home/u/p", "/home/u/p/", false));

            // Paths on different drives share no root, so the target comes back unchanged and
            // absolute, and PathsAreOnDifferentDrives recognises it.
            string other = PathUtils.GetRelativePath(@"C:\src", @"D:\tools\gcc.exe", false);
            Assert.Equal(@"D:\tools\gcc.exe", other);
            Assert.True(PathUtils.PathsAreOnDifferentDrives(other));
        }

        [Fact]
        public void NormalizeResolvesDotsAndKeepsTheSeparatorStyle()
        {
            Assert.Equal(@"C:\a\c", PathUtils.NormalizePath(@"C:\a\b\..\.\c\"));
            Assert.Equal("/usr/include", PathUtils.NormalizePath("/usr//lib/../include"));
            // A '..' at the root cannot climb further, so it is dropped and the root keeps its
            // separator, while a leading '..' in a relative path is kept.
            Assert.Equal(@"C:\", PathUtils.NormalizePath(@"C:\..\"));
            Assert.Equal(@"..\x", PathUtils.NormalizePath(@"..\x"));
        }

        [Fact]
        public void CombineRestartsAtRootedPartsAndInsideChecksWholeComponents()
        {
            // Null parts are skipped, and a trailing separator on one part is not doubled.
            Assert.Equal(@"C:\a\b\c", PathUtils.Combine(@"C:\a\", "b", null, @"c"));
            // A rooted later part discards everything before it.
            Assert.Equal("/opt/x", PathUtils.Combine(@"C:\a", "/opt/x"));
            // Unlike Combine, AppendPath keeps the first part as a prefix even when the second is
            // rooted, which places the path under the sysroot.
            Assert.Equal("/sysroot/usr/include", PathUtils.AppendPath("/sysroot/", "/usr/include"));

            // Case is ignored and a folder counts as inside itself, but C:\ab is not inside C:\a
            // because only whole components match, not string prefixes.
            Assert.True(PathUtils.IsPathInside(@"C:\A\b.c", @"c:\a"));
            Assert.True(PathUtils.IsPathInside(@"C:\a", @"C:\a\"));
            Assert.False(PathUtils.IsPathInside(@"C:\ab\b.c", @"C:\a"));
        }

        [Fact]
        public void ValidNamesFollowTheirKind()
        {
            Assert.Equal("my host_1_", PathUtils.MakeSafeFileName("my host:1?", PathUtils.NameKind.FileName));
            Assert.Equal("_1st_project", PathUtils.MakeValidName("1st project", PathUtils.NameKind.Identifier));
            Assert.Equal("esp.idf-x_y", PathUtils.EnsureVariableSafe("esp.idf-x y", PathUtils.NameKind.CMakeIdentifier));
        }
    }
}
