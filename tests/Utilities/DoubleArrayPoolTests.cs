/*
 * Reaches the internal DoubleArrayPool's Shared instance through reflection. It checks that
 * returned large arrays are handed out again and that a rented array is never shorter than asked,
 * and it checks the BitOperations log2 helpers at their edges.
 */
using System;
using Xunit;

namespace Core.Tests.Utilities
{
    public class DoubleArrayPoolTests
    {
        static readonly Type PoolType = typeof(BitOperations).Assembly.GetType("DoubleArrayPool", true);
        static readonly object Pool = PoolType.GetField("Shared").GetValue(null);
        static double[] Rent(uint length) => (double[])PoolType.GetMethod("Rent").Invoke(Pool, new object[] { length });
        static void Return(double[] array) => PoolType.GetMethod("Return").Invoke(Pool, new object[] { array });

        [Fact]
        public void ReturnedArraysAreRentedAgainButNeverShorterThanAsked()
        {
            // 131072 is 2^17, an exact power of two, so the array comes back at exactly that
            // length.
            var array = Rent(131072);
            Assert.Equal(131072, array.Length);
            Return(array);
            // The returned array is handed out again for the same size.
            Assert.Same(array, Rent(131072));

            Return(array);
            // 200000 lies between 2^17 and 2^18, so the 2^17 array cannot serve the request.
            Assert.True(Rent(200000).Length >= 200000);

            var small = Rent(100);
            Return(small);
            // The 100-element array is not kept for reuse, so a new one is rented.
            Assert.NotSame(small, Rent(100));
            GC.KeepAlive(array);
        }

        [Fact]
        public void BucketLogarithmsRoundAsNamed()
        {
            // Zero has 32 leading zeros, 1 has 31, 3 has 30, and a value with the top bit set has
            // none.
            Assert.Equal(new[] { 32, 31, 30, 0 }, new[] { BitOperations.LeadingZeroCount(0), BitOperations.LeadingZeroCount(1), BitOperations.LeadingZeroCount(3), BitOperations.LeadingZeroCount(0x80000000) });
            // Log2Floor gives -1 for zero, and 200000 rounds down to 17.
            Assert.Equal(new[] { -1, 17, 17 }, new[] { BitOperations.Log2Floor(0), BitOperations.Log2Floor(131072), BitOperations.Log2Floor(200000) });
            // CeilingLog2 gives 0 for both 0 and 1, exactly 17 for 2^17, and 18 for 200000.
            Assert.Equal(new[] { 0, 0, 17, 18 }, new[] { BitOperations.CeilingLog2(0), BitOperations.CeilingLog2(1), BitOperations.CeilingLog2(131072), BitOperations.CeilingLog2(200000) });
        }
    }
}
