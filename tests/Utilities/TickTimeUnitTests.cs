/*
 * Checks how tick counts are formatted. In the short form 12345 becomes 12K, dropping the
 * remainder, and 7000000000000 stops at 7000G. The full form shows 5000000 as 5M but keeps 1500
 * and 7000000000000 as plain digits.
 */
using Xunit;

namespace Core.Tests.Utilities
{
    public class TickTimeUnitTests
    {
        [Theory]
        [InlineData(5000000L, false, "5M ticks")]
        [InlineData(1500L, false, "1500 ticks")]
        [InlineData(12345L, true, "12K ticks")]
        [InlineData(12345678L, true, "12M ticks")]
        [InlineData(0L, true, "0 ticks")]
        [InlineData(7000000000000L, false, "7000000000000 ticks")]
        [InlineData(7000000000000L, true, "7000G ticks")]
        public void TickCountsAreShownWithThousandSuffixes(long value, bool shortForm, string expected)
        {
            var unit = shortForm ? TickTimeUnit.ShortTicks : TickTimeUnit.FullTicks;
            Assert.Equal(expected, unit.FormatValue(value));
        }

        [Fact]
        public void TwelveTrailingZeroesKeepTheLargestSuffix()
        {
            // A second unit type, named in full, must format the same large value the same way.
            Assert.Equal("7000G ticks", VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.TicksTimeUnit.Short.FormatValue(7000000000000L));
        }
    }
}
