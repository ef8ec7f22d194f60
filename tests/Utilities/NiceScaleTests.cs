/*
 * Calls the internal NiceScale through reflection with the steps 1, 2 and 5. NiceRange widens a
 * min/max pair in place to round limits. RoundNice rounds a single value up or down to a step
 * times a power of ten.
 */
using System;
using System.Reflection;
using Xunit;

namespace Core.Tests.Utilities
{
    public class NiceScaleTests
    {
        static readonly Type Scale = typeof(CollectionUtilities).Assembly.GetType("NiceScale", true);
        static readonly int[] Steps = { 1, 2, 5 };

        static (double min, double max) NiceRange(double min, double max)
        {
            // NiceRange takes min and max by reference, so the updated values are read back from
            // the argument array.
            var args = new object[] { min, max, Steps };
            Scale.GetMethod("NiceRange").Invoke(null, args);
            return ((double)args[0], (double)args[1]);
        }

        static double RoundNice(double value, bool roundUp) => (double)Scale.GetMethod("RoundNice").Invoke(null, new object[] { value, roundUp, Steps });

        [Fact]
        public void AChartRangeIsWidenedToNiceLimitsOnTheLargerValuesScale()
        {
            // 347 is the larger magnitude, so its scale of 100 sets both ends: 347 rounds up to
            // 500 and 12 rounds down to 0.
            Assert.Equal((0.0, 500.0), NiceRange(12, 347));
            Assert.Equal((-500.0, 100.0), NiceRange(-347, 12));
            // Both ends use the 0.01 scale, giving -0.05 and 0.02, compared to 12 places because
            // of floating-point error.
            var small = NiceRange(-0.047, 0.013);
            Assert.Equal(-0.05, small.min, 12);
            Assert.Equal(0.02, small.max, 12);
        }

        /// <summary>
        /// Rounding 347 up gives 500 and down gives 200. For -347, up moves toward zero and gives
        /// -200. 9.5 rounds to 10, and 0 stays 0.
        /// </summary>
        [Theory]
        [InlineData(347, true, 500)]
        [InlineData(347, false, 200)]
        [InlineData(-347, true, -200)]
        [InlineData(9.5, true, 10)]
        [InlineData(0, true, 0)]
        public void ValuesRoundToTheNearestStepInTheAskedDirection(double value, bool roundUp, double expected)
        {
            Assert.Equal(expected, RoundNice(value, roundUp), 9);
        }
    }
}
