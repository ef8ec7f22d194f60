/*
 * Checks how Integral and Custom values print under different ValueFormattingOptions: radix,
 * prefix, an added decimal form and a digit group separator.
 */
using VisualGDBExpressions;
using Xunit;

namespace Core.Tests.Expressions
{
    public class ExpressionValueTests
    {
        [Fact]
        public void ValuesFollowTheWatchFormattingOptions()
        {
            var hex = new ValueFormattingOptions(16, true, true, "'");
            // Under these options 65536 prints as hex with a 0x prefix and "'" group marks,
            // followed by its decimal form in parentheses.
            Assert.Equal("0x1'0000 (65'536)", new ExpressionValue.Integral(65536).ToString(hex));
            Assert.Equal("65536", new ExpressionValue.Integral(65536).ToString(new ValueFormattingOptions(10, false, false, null)));

            var text = new ExpressionValue.Custom("\"caf\\303\\251 \\001\"");
            // Here the two octal escapes become one printable character, while \001 stays escaped.
            Assert.Equal("\"caf\u00e9 \\001\"", text.ToString(hex));
            // With the plain options, Custom text comes back unchanged.
            Assert.Equal(text.Text, text.ToString(new ValueFormattingOptions(10, false, false, null)));
        }
    }
}
