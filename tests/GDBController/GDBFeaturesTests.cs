/*
 * Checks how GDBFeatures turns a reported version into feature flags. Newer GDB versions get more
 * features, 7.4 lacks reliable breakpoint notifications, and 6.6 lacks pending breakpoints and the
 * frame parameter. LLDB with a readable version gets every feature. A version that cannot be read
 * keeps only pending breakpoint support.
 */
using VisualGDBProjectHelpers;
using Xunit;

namespace Core.Tests.GDBController
{
    public class GDBFeaturesTests
    {
        [Fact]
        public void FeaturesFollowTheVersionGdbReports()
        {
            // A fourth version component, as in 12.1.90, is still read as a version.
            var current = new GDBFeatures("12.1.90", false);
            Assert.True(current.UseFrameParameter && current.ListLocalsSupported && current.SupportTargetCommand && current.ReliableBreakpointNotifications);

            var v74 = new GDBFeatures("7.4", false);
            Assert.True(v74.SupportTargetCommand && v74.ThreadInfoSupported);
            Assert.False(v74.ReliableBreakpointNotifications);

            var v66 = new GDBFeatures("6.6", false);
            Assert.True(v66.SimpleValuesFlagSupported);
            Assert.False(v66.PendingBreakpointsSupported || v66.UseFrameParameter);

            // Any LLDB version gets every feature.
            var lldb = new GDBFeatures("3.8", true);
            Assert.True(lldb.SupportTargetCommand && lldb.ReliableBreakpointNotifications && lldb.PendingBreakpointsSupported);
        }

        [Theory]
        [InlineData("7")]
        [InlineData("custom.build")]
        public void UnreadableVersionsKeepOnlyPendingBreakpoints(string version)
        {
            // Both cases pass true for LLDB, so an unreadable version overrides the
            // everything-enabled LLDB case.
            var f = new GDBFeatures(version, true);
            Assert.True(f.PendingBreakpointsSupported);
            Assert.False(f.UseFrameParameter || f.SimpleValuesFlagSupported || f.ListLocalsSupported || f.ThreadInfoSupported || f.SupportTargetCommand || f.ReliableBreakpointNotifications);
        }
    }
}
