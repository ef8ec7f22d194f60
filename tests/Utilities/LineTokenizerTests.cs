/*
 * Checks LineTokenizer with a matcher that declines every token and only tracks whether a block
 * comment is open.
 */
using Xunit;

namespace Core.Tests.Utilities
{
    public class LineTokenizerTests
    {
        /// <summary>
        /// Replaces the buffer's lines with the given ones.
        /// </summary>
        class Buffer : TextBuffer
        {
            public Buffer(params string[] lines)
            {
                Lines.Clear();
                Lines.AddRange(lines);
            }
        }

        [Fact]
        public void DeclinedLinesBecomeOneSegmentTaggedWithTheStateCarriedFromTheLineBefore()
        {
            LineTokenizer.TokenMatcher matcher = (int state, string text, LineTokenizer.ILineState line, out int newState) =>
            {
                // The matcher sets state 1 on an opening marker and 0 on a closing one, and
                // otherwise keeps the incoming state; returning false matches no token.
                newState = text.Contains("/*") ? 1 : text.Contains("*/") ? 0 : state;
                return false;
            };
            var tokenizer = new LineTokenizer(new Buffer("int a; /* open", "inside", "", "close */"), matcher);

            Assert.Equal(4, tokenizer.LineCount);
            // 'inside' comes after the line that opened the comment, so its single segment carries
            // tag 1 and ends at its length, 6.
            Assert.Equal(1, tokenizer.GetSegments(1)[0].tag);
            Assert.Equal(6, tokenizer.GetSegments(1)[0].end);
            // An empty line has no segments.
            Assert.Empty(tokenizer.GetSegments(2));
            Assert.Equal(0, tokenizer.GetSegments(3)[0].tag);
        }
    }
}
