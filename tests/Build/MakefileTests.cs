/*
 * Checks that makefile text survives a line the parser cannot read, both when given as a line
 * array and when read from a file on disk, and that a file that cannot be read raises an I/O
 * error. It also checks how the toolchain definition rewrites tool paths under its location into
 * the root variable.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Build
{
    public class MakefileTests
    {
        [Fact]
        public void LinesAfterOneThatCannotBeParsedAreKept()
        {
            // The middle line, an equals sign with no name before it, is the one that cannot be
            // parsed. The expected text keeps all three lines in order, each ended by CR LF.
            var makefile = new Makefile("Makefile", new[] { "A := 1", "  = x", "B := 2" });
            Assert.Equal("A := 1\r\n  = x\r\nB := 2\r\n", makefile.ToString());
        }

        [Fact]
        public void DocumentKeepsLinesAfterAnIndentedEqualsSign()
        {
            string file = Path.Combine(Path.GetTempPath(), "makefile-" + Guid.NewGuid().ToString("N") + ".mk");
            File.WriteAllLines(file, new[] { "A := 1", "  = x", "B := 2" });
            try
            {
                var makefile = new MakefileDocument(file);
                Assert.Equal("A := 1\r\n  = x\r\nB := 2\r\n", makefile.ToString());
                // B comes after the unparsable line, so its value is found only if parsing went on
                // past that line.
                Assert.Equal("2", makefile.GetVariableValue("B"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AMakefileThatCannotBeReadIsNotTakenForAnEmptyOne()
        {
            string file = Path.Combine(Path.GetTempPath(), "makefile-" + Guid.NewGuid().ToString("N") + ".mk");
            // The GUID-based name gives a path that does not exist, so the constructor has nothing
            // to read.
            Assert.ThrowsAny<IOException>(() => new MakefileDocument(file));
        }

        [Fact]
        public void OnlyToolsInsideTheToolchainFolderUseTheRootVariable()
        {
            var toolchain = new VisualGDB.Wizard.Toolchains.ToolchainDefinition(false) { Location = @"C:\gcc" };
            Assert.Equal("$(TOOLCHAIN_ROOT)/bin/gcc.exe", toolchain.FixSlashesAndSubstituteRoot(@"C:\gcc\bin\gcc.exe"));
            // C:\gcc-arm starts with the same text as C:\gcc but is another folder, so it keeps
            // its absolute path, written with forward slashes.
            Assert.Equal("C:/gcc-arm/bin/gcc.exe", toolchain.FixSlashesAndSubstituteRoot(@"C:\gcc-arm\bin\gcc.exe"));
            toolchain.Location = null;
            Assert.Equal("C:/gcc/bin/gcc.exe", toolchain.FixSlashesAndSubstituteRoot(@"C:\gcc\bin\gcc.exe"));
        }
    }
}
