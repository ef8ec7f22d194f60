/*
 * Covers the text helpers for sizes, counts, splits and command lines. Sizes scale by 1024 and
 * keep one decimal only below ten, and numbers parse from hex, decimal or K/M suffixes. Splits
 * fall back to the given defaults when the separator is missing, quoted arguments stay whole, and
 * C string literals are unescaped up to their closing quote.
 */
using MeldeTia.Tools;
using Xunit;

namespace Core.Tests.Tools
{
    public class SizeFormatterTests
    {
        [Fact]
        public void SizesUse1024StepsAndOneDecimalBelowTen()
        {
            // 1536 / 1024 = 1.5, which is under ten, so one decimal is kept.
            Assert.Equal("1.5 KB", SizeFormatter.FormatSize(1536, true));
            // 512 is below 1024 and stays unscaled, and the space before the empty unit remains.
            Assert.Equal("512 ", SizeFormatter.FormatSize(512, false));
            // 12582912 + 300000 = 12882912 bytes, about 12.29 MB, and at ten or more the decimals
            // are dropped.
            Assert.Equal("12 MB", SizeFormatter.FormatSize(12 * 1024 * 1024 + 300000, true));
            // Negative counts keep their sign: -2048 / 1024 = -2.
            Assert.Equal("-2 KB", SizeFormatter.FormatByteCount(-2048));
        }

        [Fact]
        public void SizesParseFromHexDecimalAndSuffixes()
        {
            ulong value;
            // Surrounding spaces are ignored, and a 0x prefix reads the value as hex.
            Assert.True(SizeFormatter.TryParse(" 0x20000000 ", out value));
            Assert.Equal(0x20000000UL, value);
            // K multiplies by 1024, so 64 * 1024 = 65536, while an unknown suffix or empty text
            // fails.
            Assert.True(SizeFormatter.TryParse("64K", out value));
            Assert.Equal(65536UL, value);
            Assert.False(SizeFormatter.TryParse("12Q", out value));
            Assert.False(SizeFormatter.TryParse("", out value));
            // FromHexInvariant returns null for empty input rather than zero.
            Assert.Equal((long?)0x9000, SizeFormatter.FromHexInvariant("0x9000"));
            Assert.Null(SizeFormatter.FromHexInvariant(""));
            // ParseNumber reads the leading number and ignores what follows, such as a symbol in
            // angle brackets, but returns null when the text does not start with a number.
            Assert.Equal(0x80001a4UL, SizeFormatter.ParseNumber("0x80001a4 <main+4>"));
            // 1M = 1024 * 1024 = 1048576.
            Assert.Equal(1048576UL, SizeFormatter.ParseNumber(" 1M"));
            Assert.Null(SizeFormatter.ParseNumber("main"));
        }

        [Fact]
        public void CountsArePluralized()
        {
            Assert.Equal("1 CPU", SizeFormatter.FormatCount(1, "CPU", false));
            Assert.Equal("3 definitions", SizeFormatter.Pluralize(3, "definition", false));
            // Zero with the last argument true is written as 'no' and still takes the plural.
            Assert.Equal("no times", SizeFormatter.Pluralize(0, "time", true));
        }

        [Fact]
        public void SplitsFallBackToTheDefaults()
        {
            // Only the first separator splits, so 'a=b=c' gives 'a' and 'b=c'.
            var kv = SizeFormatter.SplitString("a=b=c", '=', null, null);
            Assert.Equal("a", kv.Key);
            Assert.Equal("b=c", kv.Value);
            // With no separator present, the key is 'plain' and the value falls back to the null
            // default.
            kv = SizeFormatter.SplitPair("plain", '/', "plain", null);
            Assert.Equal("plain", kv.Key);
            Assert.Null(kv.Value);
            // TakeBeforeFirst cuts at the first separator, and GetLastToken returns its default
            // when the separator is absent.
            Assert.Equal("uno", SizeFormatter.TakeBeforeFirst("uno,cpu=x", ',', "board"));
            Assert.Equal("1.0", SizeFormatter.GetLastToken("noversion", ' ', "1.0"));
        }

        [Fact]
        public void CommandLinesKeepQuotedArgumentsTogether()
        {
            // Runs of spaces are collapsed, and quotes stay inside the argument they enclose.
            Assert.Equal(new[] { "gcc", "\"-DA=1 2\"", "x.c" }, SizeFormatter.SplitCommandLine("  gcc \"-DA=1 2\"   x.c "));
            // ParseCommandLine strips the quotes from the command but leaves the rest as one
            // argument string.
            var parsed = SizeFormatter.ParseCommandLine("\"C:\\my tools\\cc.exe\" -c a.c");
            Assert.Equal("C:\\my tools\\cc.exe", parsed.Command);
            Assert.Equal("-c a.c", parsed.Arguments);
            // Only arguments containing spaces are quoted.
            Assert.Equal("\"my vm\"", SizeFormatter.QuoteArgument("my vm"));
            Assert.Equal("vm", SizeFormatter.QuoteArgument("vm"));
        }

        [Fact]
        public void CStringsAreUnescapedUpToTheClosingQuote()
        {
            // The escapes \n, \t, \", \\ and the octal \351 (233, é) are decoded, and reading
            // stops at the closing quote. Unquoted text comes back unchanged.
            Assert.Equal("a\nb\t\"c\\\u00e9", SizeFormatter.ParseCString("\"a\\nb\\t\\\"c\\\\\\351\" trailing"));
            Assert.Equal("plain", SizeFormatter.ParseCString("plain"));
        }
    }
}
