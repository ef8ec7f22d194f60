/*
 * Checks how a VerifyTimeLabel step turns bound text into tick counts: in seconds mode through the
 * time unit's ticks per second, in percent mode as a share of ReferenceTime. It also checks how
 * the stored value is shown back as text.
 */
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch;
using VisualGDB.Backend.Embedded.IntegrationTests;
using Xunit;
using VerifyTimeLabel = VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.EmbeddedIntegrationTest.TestStep.VerifyTimeLabel;

namespace Core.Tests.IntegrationTests
{
    public class VerifyTimeLabelTests
    {
        [Fact]
        public void BoundsTypedInRealTimeAreStoredInTicks()
        {
            var step = new VerifyTimeLabel { TimeUnit = new NormalizedTimeUnit { TicksPerSecond = 1000000 }, TimeDisplayMode = TimeDisplayMode.Seconds };
            step.UpperBoundValue = "5 ms";
            // 5 ms at 1,000,000 ticks per second is 5000 ticks, and the text is re-formatted from
            // the stored ticks as "5000 us".
            Assert.Equal(5000UL, step.MaxTicks);
            Assert.Equal("5000 us", step.UpperBoundValue);
        }

        [Fact]
        public void PercentBoundsFollowTheReferenceTimeAndBadInputKeepsTheOldValue()
        {
            var step = new VerifyTimeLabel { ReferenceTime = 2000, TimeDisplayMode = TimeDisplayMode.Percent };
            step.LowerBoundValue = "150";
            // 150 percent of the reference time 2000 is 3000 ticks.
            Assert.Equal(3000UL, step.MinTicks);
            // Text that does not parse leaves the previous MinTicks in place.
            step.LowerBoundValue = "many";
            Assert.Equal(3000UL, step.MinTicks);
            // In percent mode CurrentTimeValue shows the reference time as the plain tick count
            // 2000.
            Assert.Equal("2000", step.CurrentTimeValue);

            // Without a time unit, seconds mode reads the text as raw ticks.
            step.TimeDisplayMode = TimeDisplayMode.Seconds;
            step.UpperBoundValue = "42";
            Assert.Equal(42UL, step.MaxTicks);
        }
    }
}
