using Xunit;

namespace Core.Tests.GDBController
{
    public class MiOutputLexerTests
    {
        // The same rules the result-record parser gives its lexer.
        class ResultRules : iq.k
        {
            public string AllowedNameChars => "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-";
            public string OpenDelimiters => "{[";
            public string CloseDelimiters => "}]";
        }

        [Fact]
        public void ResultRecordSplitsAtTopLevelCommasAndPairsGroups()
        {
            bool hasErrors = false;
            iq.d[] tokens = new iq(new ResultRules()).c("bkpt={number=\"1\",file=\"a \\\"b\\\".c\"},thread-id=\"2\"", ref hasErrors, false, false);

            Assert.False(hasErrors);
            Assert.Equal("bkpt", tokens[0].h);
            Assert.Equal(iq.e.e, tokens[0].f);
            Assert.True(tokens[1].b("="));
            Assert.True(tokens[2].dwf('{'));
            Assert.Equal(10, tokens[2].e);
            Assert.Equal("a \"b\".c", tokens[9].h);
            Assert.Equal(iq.e.g, tokens[9].f);
            // The comma inside the braces is skipped; the first one after them splits the tuple.
            Assert.Equal(11, iq.l(tokens, 0, tokens.Length - 1, ","));
            Assert.Equal("thread-id", tokens[12].h);
            Assert.Equal(-1, iq.l(tokens, 12, tokens.Length - 1, ","));
        }

        [Fact]
        public void BrokenInputGivesUpUnlessTolerant()
        {
            var lexer = new iq(new ResultRules());
            bool hasErrors = false;
            Assert.Null(lexer.c("msg=\"no end", ref hasErrors, false, false));
            Assert.True(hasErrors);

            hasErrors = false;
            iq.d[] tokens = lexer.c("a=[\"x\"},msg=\"no \\n end", ref hasErrors, true, true);
            Assert.True(hasErrors);
            Assert.Equal(-1, tokens[2].e);
            Assert.Equal("no \\n end", tokens[tokens.Length - 1].h);
        }
    }
}
