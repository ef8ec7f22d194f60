using Xunit;

namespace Core.Tests.Utilities
{
    public class TextDeltaTests
    {
        [Fact]
        public void DeltasAddLikeTextPositions()
        {
            // Within a line the characters add up; after a line break the right column stands.
            Assert.Equal(new TextDelta(2, 7), TextDelta.Add(new TextDelta(2, 3), new TextDelta(0, 4)));
            Assert.Equal(new TextDelta(3, 4), TextDelta.Add(new TextDelta(2, 30), new TextDelta(1, 4)));
            Assert.True(TextDelta.Add(new TextDelta(0, 5), new TextDelta(0, -5)).IsZero);
            Assert.Equal("+4 chars", new TextDelta(0, 4).ToString());
            Assert.Equal("-2 lines, character 1", new TextDelta(-2, 1).ToString());
        }
    }
}
