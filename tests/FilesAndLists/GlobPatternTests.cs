/*
 * Checks GlobPattern: masks separated by semicolons turn into regular expressions, and filter
 * strings turn into include or exclude rules.
 */
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class GlobPatternTests
    {
        /// <summary>
        /// Without anyFolder the mask must match the whole path, so "*" can take in "src/" while
        /// "a?c" cannot match "x/abc".
        /// </summary>
        [Theory]
        [InlineData("*.c;*.h", false, false, "src/main.h", true)]
        [InlineData("*.c;*.h", false, false, "main.cpp", false)]
        [InlineData("lib(1)+?.a", false, false, "lib(1)+x.a", true)]
        [InlineData("Makefile", true, false, "MAKEFILE", true)]
        [InlineData("Makefile", false, false, "MAKEFILE", false)]
        [InlineData("a?c", false, true, "x/abc", true)]
        [InlineData("a?c", false, false, "x/abc", false)]
        public void MasksMatchWholeNamesWithWildcardsOnly(string mask, bool ignoreCase, bool anyFolder, string path, bool matches)
        {
            Assert.Equal(matches, GlobPattern.ToGlobRegex(mask, ignoreCase, anyFolder).IsMatch(path));
        }

        [Fact]
        public void FiltersStartingWithADashExcludeAndEmptyOnesFilterNothing()
        {
            // An empty filter and an exclude with empty quotes both give a null Regex, so nothing
            // is filtered.
            Assert.Null(GlobPattern.ParseFilter("").Regex);
            Assert.Null(GlobPattern.ParseFilter("-\"\"").Regex);

            // A leading dash makes the filter an exclude, the quotes are removed, and true makes
            // the match ignore case.
            var exclude = GlobPattern.ParseFilter("-\"*.TMP\"", true);
            Assert.False(exclude.IsInclude);
            Assert.Matches(exclude.Regex, "x.tmp");

            var include = GlobPattern.ParseFilter("*.c");
            Assert.True(include.IsInclude);
            // By default the case must match, so "*.c" does not match "x.C".
            Assert.DoesNotMatch(include.Regex, "x.C");
        }
    }
}
