/*
 * Checks MiOutputLexer on GDB/MI result text. Names, punctuation and quoted strings become tokens,
 * and each opening delimiter records the index of its matching close. Escaped quotes inside
 * strings are unescaped, and FindTopLevel finds a separator outside every bracket pair. Broken
 * input makes Tokenize return null unless both trailing flags are true, in which case unmatched
 * delimiters get PairIndex -1.
 */
using Xunit;

namespace Core.Tests.GDBController
{
    public class MiOutputLexerTests
    {
        // The same rules the result-record parser gives its lexer.
        class ResultRules : MiOutputLexer.ILexerRules
        {
            /// <summary>
            /// Hyphen and underscore are name characters, so a name like thread-id stays one token.
            /// </summary>
            public string AllowedNameChars => "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-";
            public string OpenDelimiters => "{[";
            public string CloseDelimiters => "}]";
        }

        [Fact]
        public void ResultRecordSplitsAtTopLevelCommasAndPairsGroups()
        {
            bool hasErrors = false;
            MiOutputLexer.Token[] tokens = new MiOutputLexer(new ResultRules()).Tokenize("bkpt={number=\"1\",file=\"a \\\"b\\\".c\"},thread-id=\"2\"", ref hasErrors, false, false);

            Assert.False(hasErrors);
            Assert.Equal("bkpt", tokens[0].Text);
            Assert.Equal(MiOutputLexer.TokenKind.e, tokens[0].Kind);
            Assert.True(tokens[1].IsPunctuation("="));
            Assert.True(tokens[2].IsPunctuationChar('{'));
            // The tokens are bkpt = { number = "1" , file = "a \"b\".c" } , thread-id = "2", so
            // the brace at index 2 closes at 10.
            Assert.Equal(10, tokens[2].PairIndex);
            Assert.Equal("a \"b\".c", tokens[9].Text);
            Assert.Equal(MiOutputLexer.TokenKind.g, tokens[9].Kind);
            // The comma inside the braces is skipped; the first one after them splits the tuple.
            Assert.Equal(11, MiOutputLexer.FindTopLevel(tokens, 0, tokens.Length - 1, ","));
            Assert.Equal("thread-id", tokens[12].Text);
            // From index 12 on there is no further comma, so -1 means not found.
            Assert.Equal(-1, MiOutputLexer.FindTopLevel(tokens, 12, tokens.Length - 1, ","));
        }

        [Fact]
        public void BrokenInputGivesUpUnlessTolerant()
        {
            var lexer = new MiOutputLexer(new ResultRules());
            bool hasErrors = false;
            // The string is never closed, so without the tolerant flags Tokenize gives up and
            // returns null.
            Assert.Null(lexer.Tokenize("msg=\"no end", ref hasErrors, false, false));
            Assert.True(hasErrors);

            hasErrors = false;
            MiOutputLexer.Token[] tokens = lexer.Tokenize("a=[\"x\"},msg=\"no \\n end", ref hasErrors, true, true);
            Assert.True(hasErrors);
            // The [ at index 2 is closed by } rather than ], so it has no pair.
            Assert.Equal(-1, tokens[2].PairIndex);
            // The unterminated string runs to the end of the input, and its backslash-n stays as
            // written.
            Assert.Equal("no \\n end", tokens[tokens.Length - 1].Text);
        }
    }
}
