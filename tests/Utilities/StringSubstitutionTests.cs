/*
 * Checks StringSubstitution.Substitute and Expand with several delimiter sets. Known names are
 * replaced, and unknown ones are left as written and added to the missing set when one is given.
 * Each delimiter set ignores placeholders written with the other sets.
 */
using System.Collections.Generic;
using Xunit;

namespace Core.Tests.Utilities
{
    public class StringSubstitutionTests
    {
        [Fact]
        public void KnownNamesAreReplacedAndUnknownOnesKeptAndReported()
        {
            var values = new Dictionary<string, string> { { "build.path", "/tmp/out" }, { "build.project_name", "blink" } };
            var missing = new HashSet<string>();
            // The same name used twice is replaced both times.
            string result = StringSubstitution.Substitute("{build.path}/{build.project_name}.elf {extra.flags} {build.path}", StringSubstitution.Braces, values, missing);

            Assert.Equal("/tmp/out/blink.elf {extra.flags} /tmp/out", result);
            Assert.Equal(new[] { "extra.flags" }, missing);
            // Given a null missing set and a final argument, the unknown {none} is replaced by
            // that argument here, while {x y} stays as written, so a name with a space is not
            // taken as a placeholder.
            Assert.Equal("/tmp/out/{x y}", StringSubstitution.Substitute("{build.path}/{x y}{none}", StringSubstitution.Braces, values, null, ""));
        }

        [Fact]
        public void EachDelimiterSetOnlyMatchesItsOwnPlaceholders()
        {
            var values = new Dictionary<string, string> { { "HOME", "/home/u" } };
            Assert.Equal("/home/u/$(HOME)/{HOME}", StringSubstitution.Substitute("${HOME}/$(HOME)/{HOME}", StringSubstitution.DollarBraces, values));
            Assert.Equal("${HOME}//home/u/{HOME}", StringSubstitution.Substitute("${HOME}/$(HOME)/{HOME}", StringSubstitution.Parentheses, values));
            // The third Delimiters argument describes which names match, and Expand hands each
            // matched name to the callback; a null input returns null.
            Assert.Equal("[a][b]", StringSubstitution.Expand("<a><b>", new StringSubstitution.Delimiters("<", ">", "[ab]"), n => "[" + n + "]"));
            Assert.Null(StringSubstitution.Expand(null, StringSubstitution.Braces, n => n));
        }
    }
}
