/*
 * Checks that OutputDecoder turns terminal output into plain text. It removes color (CSI) and
 * title (OSC) sequences, and a carriage return throws away what was written since the start of the
 * line. It also checks the helpers that find where a sequence ends.
 */
using Xunit;

namespace Core.Tests.Terminal
{
    public class OutputDecoderTests
    {
        [Fact]
        public void ColorSequencesAreRemoved()
        {
            Assert.Equal("error: x", OutputDecoder.Decode("\x1b[31merror:\x1b[0m x"));
        }

        [Fact]
        public void TitlesEndedByBellOrStringTerminatorAreRemoved()
        {
            // An OSC sequence may end with BEL or with ESC followed by a backslash.
            Assert.Equal("ab", OutputDecoder.Decode("a\x1b]0;user@host: ~\u0007b"));
            Assert.Equal("ab", OutputDecoder.Decode("a\x1b]2;title\x1b\\b"));
        }

        [Fact]
        public void CarriageReturnStartsTheLineOver()
        {
            // Each bare "\r" drops the text before it, while "\r\n" stays a plain newline.
            Assert.Equal("100%", OutputDecoder.Decode(" 10%\r 50%\r100%"));
            Assert.Equal("line\nnext", OutputDecoder.Decode("line\r\nnext"));
        }

        [Fact]
        public void UnfinishedSequenceAtTheEndIsDropped()
        {
            Assert.Equal("text", OutputDecoder.Decode("text\x1b[3"));
        }

        [Fact]
        public void PlainTextIsReturnedAsItIs()
        {
            Assert.Equal("plain text", OutputDecoder.Decode("plain text"));
        }

        [Fact]
        public void SequenceEndsAreFound()
        {
            string csi = "\x1b[12;4Hrest";
            // The search starts after "ESC[" and returns the index of the final 'H', which is 6;
            // without a final letter it returns -1.
            Assert.Equal(6, OutputDecoder.FindCsiEnd(csi, 2));
            Assert.Equal(-1, OutputDecoder.FindCsiEnd("\x1b[12;", 2));

            string osc = "x\x1b]0;title\u0007y";
            // In "x", ESC, "]0;title", BEL, "y", the BEL is at index 10, which is the returned
            // end.
            int end = OutputDecoder.FindOscEnd(osc, 2, out int length);
            Assert.Equal(10, end);
            // From the sequence's ESC (index 1) to the BEL are length + 1 characters.
            Assert.Equal(9, length);
            // Without BEL or ESC followed by a backslash, the search returns -1.
            Assert.Equal(-1, OutputDecoder.FindOscEnd("\x1b]0;unfinished", 1, out _));
        }
    }
}
