/*
 * Parses debugger version text into SemanticVersion and checks the text it shows and whether it
 * allows the thread option.
 */
using Xunit;

namespace Core.Tests.Debugging
{
    public class SemanticVersionTests
    {
        /// <summary>
        /// Parts past the third are dropped, and an unreadable part reads as 0. 6.8.50 gets no
        /// thread option, while 7.0.2 and tagged 3.0 do.
        /// </summary>
        [Theory]
        [InlineData("12.1", false, "12.1", true)]
        [InlineData("7.6.1.20140509", false, "7.6.1", true)]
        [InlineData("6.8.50", false, "6.8.50", false)]
        [InlineData("7.x.2", false, "7.0.2", true)]
        [InlineData("3.0", true, "3.0", true)]
        public void DebuggerVersionsDecideWhetherThreadOptionsAreSent(string text, bool tagged, string shown, bool threadOption)
        {
            var version = new SemanticVersion(text, tagged);
            Assert.True(version.HasVersion);
            Assert.Equal(shown, version.VersionText);
            Assert.Equal(threadOption, version.SupportsThreadOption);
        }

        [Fact]
        public void MissingOrUnreadableTextGivesNoVersion()
        {
            Assert.False(new SemanticVersion(null, false).HasVersion);
            Assert.False(new SemanticVersion("unknown", false).HasVersion);
            // Built from numbers, a zero patch is left out of the text.
            Assert.Equal("8.1", new SemanticVersion(8, 1, 0, true).VersionText);
        }
    }
}
