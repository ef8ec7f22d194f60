/*
 * Exercises ConditionalFileParser through a small subclass that exposes ParseFile, using files
 * written to a temporary directory. Each parse gets a set of defined symbols and a string
 * transformer. The tests check which lines survive %if/%elsif/%else chains, how %include lines are
 * spliced in at their indentation depth, and how expressions are evaluated. They also check that
 * malformed lines are reported while parsing continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Utilities
{
    public class ConditionalFileParserTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own directory, which Dispose removes with its contents.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "cfp" + Guid.NewGuid().ToString("N"));

        public ConditionalFileParserTests() => Directory.CreateDirectory(dir);
        public void Dispose() => Directory.Delete(dir, true);

        class Reader : ConditionalFileParser
        {
            public Reader(IStringTransformer transformer, bool ignoreConditions, params string[] defines)
                : base(new HashSet<string>(defines), transformer, ignoreConditions) { }
            /// <summary>
            /// Exposes the protected ParseFile so the tests can call it.
            /// </summary>
            public SourceLine[] Read(string path) => ParseFile(path);
        }

        class SubDirTransformer : IStringTransformer
        {
            /// <summary>
            /// Lets the include path $(SUB)/clock.txt resolve to the common subfolder.
            /// </summary>
            public string Transform(string input) => input.Replace("$(SUB)", "common");
        }

        string Write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Formats each line as depth:text so whole results compare in one assertion.
        /// </summary>
        static string[] Shown(IEnumerable<ConditionalFileParser.SourceLine> lines) => lines.Select(l => l.Indent + ":" + l.Text).ToArray();

        [Fact]
        public void AFileIsReadWithItsActiveBranchesAndIncludesAtTheirDepth()
        {
            string common = Write("common/clock.txt", "clock 8", "    pll on");
            // Comment lines starting with # and blank lines produce nothing, and neither do the
            // directives themselves.
            string main = Write("board.txt", "# boards", "board", "    %if STM32 && !NO_FPU", "    fpu hard", "    %else", "    fpu none",
                "    %endif", "", "    %include $(SUB)/clock.txt", "other");

            var reader = new Reader(new SubDirTransformer(), false, "STM32");
            var lines = reader.Read(main);

            // The symbol is defined and NO_FPU is not, so only the %if branch is kept. The
            // included lines sit one level below the %include line: clock 8 at depth 1 and pll on
            // at depth 2.
            Assert.Equal(new[] { "0:board", "1:fpu hard", "1:clock 8", "2:pll on", "0:other" }, Shown(lines));
            Assert.Equal(common + ":2", lines[3].Location.ToString());
            Assert.Equal(main + ":10", lines[4].Location.ToString());
            Assert.Empty(reader.Errors);
            // Passing true ignores the conditions, so both branches are kept while the directives
            // still vanish.
            Assert.Equal(new[] { "0:board", "1:fpu hard", "1:fpu none", "1:clock 8", "2:pll on", "0:other" },
                Shown(new Reader(new SubDirTransformer(), true, "STM32").Read(main)));
        }

        [Theory]
        [InlineData("A", "a")]
        [InlineData("B", "b")]
        [InlineData("A B", "a")]
        [InlineData("", "c")]
        public void OnlyTheFirstTrueBranchOfAnIfChainIsKept(string defines, string expected)
        {
            string path = Write("chain.txt", "%if A", "a", "%elsif B", "b", "%else", "c", "%endif");
            // Splitting an empty string gives one empty name, so A and B stay undefined and %else
            // wins. With both A and B defined, only the first true branch, a, is kept.
            var lines = new Reader(null, false, defines.Split(' ')).Read(path);
            Assert.Equal(expected, string.Join(",", lines.Select(l => l.Text)));
        }

        /// <summary>
        /// Only X is defined, and there is no precedence. X || Y &amp;&amp; Z is read as (X || Y)
        /// &amp;&amp; Z, that is true &amp;&amp; false, so the line is dropped. The other two
        /// expressions are true.
        /// </summary>
        [Theory]
        [InlineData("X || Y && Z", false)]
        [InlineData("Y || X", true)]
        [InlineData("!Y && X", true)]
        public void ExpressionsAreEvaluatedLeftToRight(string expression, bool kept)
        {
            string path = Write("expr.txt", "%if " + expression, "kept", "%endif");
            Assert.Equal(kept, new Reader(null, false, "X").Read(path).Any());
        }

        [Fact]
        public void BrokenDirectivesAndIndentsAreReportedWithTheirLineAndParsingGoesOn()
        {
            string path = Write("bad.txt", "%endif", "%if", "top", "    child", "\t\t\t\t\tmixed", "%unknown x", "last");
            var reader = new Reader(null, false);
            Assert.Equal(new[] { "0:top", "1:child", "0:%unknown x", "0:last" }, Shown(reader.Read(path)));
            // Backtrace line numbers are 1-based.
            Assert.Equal(new[] { 1, 2, 5 }, reader.Errors.Select(e => e.Backtrace.LineNumber));
            Assert.Equal("Inconsistent line indentation", reader.Errors.Last().Message);
        }
    }
}
