/*
 * Checks that a kernel release string parses into a VersionKey whose comparison operators look
 * only at the major and minor numbers and ignore the suffix.
 */
using VisualGDB.LinuxKernel;
using Xunit;

namespace Core.Tests.Tools
{
    public class VersionKeyTests
    {
        [Fact]
        public void KernelReleasesCompareByMajorAndMinorOnly()
        {
            var release = new KernelVersion { Release = "5.4.0-42-generic" }.TryParse();
            Assert.True(release.IsValid);
            // From 5.4.0-42-generic, 5 and 4 are taken, and everything after the second dot
            // becomes the suffix.
            Assert.Equal("0-42-generic", release.Suffix);

            var same = new VersionKey(5, 4, "99");
            // An equal 5.4 with a different suffix counts as equal under all four operators.
            Assert.True(release <= same && release >= same && !(release < same) && !(release > same));
            // Minor numbers compare as integers, so 5.4 is below 5.10.
            Assert.True(release < new VersionKey(5, 10) && release <= new VersionKey(5, 10));
            Assert.True(release > new VersionKey(4, 19) && release >= new VersionKey(4, 19));
            Assert.True(new VersionKey(6, 0) > release && !(new VersionKey(6, 0) <= release));
            Assert.True(new VersionKey(4, 30) < release && !(new VersionKey(4, 30) >= release));
            // A release without leading numbers gives an invalid key.
            Assert.False(new KernelVersion { Release = "custom" }.TryParse().IsValid);
        }
    }
}
