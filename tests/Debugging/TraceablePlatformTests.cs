/*
 * Tests TraceablePlatform.ExpandRegisterList, which turns a register list string into names placed
 * by register number, and the plain Exception messages it gives for malformed lists.
 */
using System;
using VisualGDB.Backend;
using Xunit;

namespace Core.Tests.Debugging
{
    public class TraceablePlatformTests
    {
        [Fact]
        public void RegisterListExpandsRangesAndPlacesNamesAtGivenIndices()
        {
            // The expected array follows the list. r0-r3 fills indices 0 to 3, 6=sp jumps to 6 and
            // leaves 4 and 5 null, lr takes 7, 9=d01s-d02s fills 9 and 10 with the leading zeros
            // dropped, and the later 0=a0 overwrites r0.
            var platform = new TraceablePlatform { DWARFRegisters = " r0-r3;6=sp;lr;9=d01s-d02s;0=a0 " };
            Assert.Equal(new[] { "a0", "r1", "r2", "r3", null, null, "sp", "lr", null, "d1s", "d2s" },
                TraceablePlatform.ExpandRegisterList(platform.DWARFRegisters));
            // A blank or null list gives null, not an empty array.
            Assert.Null(TraceablePlatform.ExpandRegisterList("  "));
            Assert.Null(TraceablePlatform.ExpandRegisterList(null));
        }

        [Theory]
        [InlineData("x=r0", "Invalid index: x")]
        [InlineData("r3-r0", "Invalid range: r3-r0")]
        [InlineData("r0-x3", "Invalid range: r0-x3")]
        [InlineData("r0s-r3", "Invalid range: r0s-r3")]
        [InlineData("pc-r3", "Invalid range: pc-r3")]
        public void MalformedListsAreRejected(string list, string message)
        {
            Assert.Equal(message, Assert.Throws<Exception>(() => TraceablePlatform.ExpandRegisterList(list)).Message);
        }
    }
}
