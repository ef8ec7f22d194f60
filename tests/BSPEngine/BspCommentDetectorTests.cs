/*
 * Feeds lines one by one to a single BspCommentDetector, whose state carries an open block comment
 * across lines, and checks which lines have their entries skipped.
 */
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class BspCommentDetectorTests
    {
        [Fact]
        public void LinesInsideABlockCommentAreSkippedUntilItCloses()
        {
            var detector = new BspCommentDetector();
            Assert.False(detector.ShouldSkipEntriesInLine("#define A 1 /* starts here"));
            Assert.True(detector.ShouldSkipEntriesInLine("#define B 2"));
            Assert.True(detector.ShouldSkipEntriesInLine("ends here */ #define C 3"));
            Assert.False(detector.ShouldSkipEntriesInLine("#define D 4 // line comment /*"));
            Assert.False(detector.ShouldSkipEntriesInLine("#define E \"/* in a string\""));
            Assert.False(detector.ShouldSkipEntriesInLine("#define F 6"));
        }
    }
}
