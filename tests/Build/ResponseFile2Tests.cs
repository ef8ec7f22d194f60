/*
 * Checks ResponseFile2.ReadTokens, which splits a file into tokens at whitespace that lies outside
 * quotes and escapes. It runs on a real dependency file produced by the local gcc and on small
 * sample strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Build
{
    public class ResponseFile2Tests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "rsp" + Guid.NewGuid().ToString("N"));

        public ResponseFile2Tests() => Directory.CreateDirectory(dir);
        public void Dispose() => Directory.Delete(dir, true);

        string[] Read(string text)
        {
            string path = Path.Combine(dir, "args.rsp");
            File.WriteAllText(path, text);
            return ResponseFile2.ReadTokens(path).ToArray();
        }

        [Fact]
        public void ADependencyFileFromGccGivesTheTargetAndEveryPrerequisite()
        {
            // The space, dollar and hash in these names make gcc escape them in the .d file, and
            // ReadTokens must undo that.
            string inc = Path.Combine(dir, "inc dir");
            Directory.CreateDirectory(inc);
            File.WriteAllText(Path.Combine(inc, "a b.h"), "#define A 1\n");
            File.WriteAllText(Path.Combine(inc, "cost$#1.h"), "#define B 2\n");
            string source = Path.Combine(dir, "main.c");
            File.WriteAllText(source, "#include \"a b.h\"\n#include \"cost$#1.h\"\nint x = A + B;\n");
            string dep = Path.Combine(dir, "main.d");

            var psi = new ProcessStartInfo("gcc", $"-c -MD -MF \"{dep}\" -I \"{inc}\" -o \"{Path.Combine(dir, "main.o")}\" \"{source}\"") { UseShellExecute = false };
            using (var gcc = Process.Start(psi))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }

            var tokens = ResponseFile2.ReadTokens(dep).ToList();
            Assert.EndsWith("main.o:", tokens[0]);
            Assert.Contains(source, tokens);
            Assert.Contains(Path.Combine(inc, "a b.h"), tokens);
            Assert.Contains(Path.Combine(inc, "cost$#1.h"), tokens);
            // Every escape and line continuation must be gone from the tokens.
            Assert.All(tokens, t => Assert.DoesNotContain("\\", t));
        }

        /// <summary>
        /// In "a\ b" the space is kept, while "a\\" stays as two backslashes and the space after it
        /// splits. A closing quote ends its token and an unclosed quote runs to the end. "\:" gives
        /// a colon, "\x" stays as it is, a backslash-newline is skipped and "$$" gives "$".
        /// Whitespace alone gives no tokens.
        /// </summary>
        [Theory]
        [InlineData("a\\ b  c", "a b|c")]
        [InlineData("a\\\\ b", "a\\\\|b")]
        [InlineData("x \"q r\"s \"open ended", "x|q r|s|open ended")]
        [InlineData("C\\:\\x.c \\\n  $$(V)", "C:\\x.c|$(V)")]
        [InlineData(" \n\t", "")]
        public void TokensSplitOnWhitespaceOutsideQuotesAndEscapes(string text, string expected)
        {
            Assert.Equal(expected, string.Join("|", Read(text)));
        }
    }
}
