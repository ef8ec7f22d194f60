/*
 * Checks how KernelVersion splits its Release string into major, minor and suffix, and into a
 * structured form with a numeric version and a release tag.
 */
using VisualGDB.LinuxKernel;
using Xunit;

namespace Core.Tests.Projects
{
    public class KernelVersionTests
    {
        [Fact]
        public void ReleaseIsSplitIntoMajorMinorAndTheRest()
        {
            // For 5.4.0-42-generic, the first two numbers give 5 and 4 and the rest after the
            // second dot is the suffix. The structured form keeps three numbers, 5.4.0, and takes
            // the last dash-separated part, generic, as the tag.
            var version = new KernelVersion { Release = "5.4.0-42-generic", Version = "#46-Ubuntu SMP" };
            var key = version.TryParse();
            Assert.Equal(5, key.Major);
            Assert.Equal(4, key.Minor);
            Assert.Equal("0-42-generic", key.Suffix);
            var structured = version.AsStructured;
            Assert.Equal("5.4.0", structured.NumericVersion);
            Assert.Equal("generic", structured.ReleaseTag);
            Assert.True(version.IsValid);

            // Release 5.4 has no part after the minor number, so Major stays 0. A missing Release
            // gives a null Suffix, and 5.4.1 without a tag is not valid.
            Assert.Equal(0, new KernelVersion { Release = "5.4" }.TryParse().Major);
            Assert.Null(new KernelVersion().TryParse().Suffix);
            Assert.False(new KernelVersion { Release = "5.4.1" }.AsStructured.IsValid);
            Assert.False(new KernelVersion { Release = "5.4.1" }.IsValid);
        }
    }
}
