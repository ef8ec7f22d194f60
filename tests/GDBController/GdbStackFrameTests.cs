/*
 * Checks StackFrame2. FrameSize is the smaller of the code and data limits that are set, so 0x40
 * and 0x20 give 0x20, and it is 0 when none is set. Distance is Address minus that size.
 * HasAttribute tests a single flag.
 */
using Xunit;
using Frame = GdbSessionBase.StackFrame2;

namespace Core.Tests.GDBController
{
    public class GdbStackFrameTests
    {
        [Fact]
        public void FrameSizeIsTheSmallestLimitThatIsSet()
        {
            var frame = new Frame { Address = 0x1000, CodeLimit = 0x40, DataLimit = 0x20 };
            Assert.Equal(0x20UL, frame.FrameSize);
            Assert.Equal(0x1000 - 0x20, frame.Distance);

            Assert.Equal(0UL, new Frame { Address = 0x1000 }.FrameSize);
            // An address of 0x10 with a 0x80 stack limit gives Distance 0, not a negative value.
            Assert.Equal(0, new Frame { Address = 0x10, StackLimit = 0x80 }.Distance);
            Assert.True(new Frame { Attributes = GdbSessionBase.FrameAttributes.Primary }.HasAttribute(GdbSessionBase.FrameAttributes.Primary));
            Assert.False(new Frame { Attributes = GdbSessionBase.FrameAttributes.Primary }.HasAttribute(GdbSessionBase.FrameAttributes.Secondary));
        }
    }
}
