/*
 * Checks DravidorProductVersion packing: the major number goes in bits 24 and up, the minor in
 * bits 16 to 23, and the patch in the bits below.
 */
using System;
using BSPEngine.AdvancedPackages;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class DravidorProductVersionTests
    {
        [Fact]
        public void VersionsPackIntoOneNumberAndPrintBack()
        {
            var v = DravidorProductVersion.FromString("2.5.7");
            // "2.5.7" packs to 33554432 + 327680 + 7 = 33882119.
            Assert.Equal((2 << 24) | (5 << 16) | 7, v.ToInt32());
            Assert.Equal("2.5.7", DravidorProductVersion.FromInt32(v.ToInt32()).ToString());
            // "2.10" packs to 34209792, so minor 10 outranks 5 as a number, not as text.
            Assert.True(DravidorProductVersion.FromString("2.10").ToInt32() > v.ToInt32());
            // A zero patch is not printed.
            Assert.Equal("2.5", DravidorProductVersion.FromString("2.5.0").ToString());
            // A single component is rejected with a plain Exception.
            Assert.Equal("Unsupported version format", Assert.Throws<Exception>(() => DravidorProductVersion.FromString("2")).Message);
        }
    }
}
