/*
 * Checks the text form of kernel configuration option lines and of makefile item lists that wrap
 * after a given number of items.
 */
using Xunit;

namespace Core.Tests.LinuxKernel
{
    public class KernelConfigFilesTests
    {
        [Fact]
        public void OptionLinesAreWrittenInTheirSetAndUnsetForms()
        {
            Assert.Equal("CONFIG_DEBUG_INFO=y", KConfigValueCollection.FormatLine("DEBUG_INFO", "y"));
            Assert.Equal("# CONFIG_MODULES is not set", KConfigValueCollection.FormatLine("MODULES", "n"));
            // A null value is written in the unset form, which parses back as "n".
            var line = KConfigValueCollection.ParseLine(KConfigValueCollection.FormatLine("MODULES", null));
            Assert.Equal("MODULES", line.Key);
            Assert.Equal("n", line.Value);
        }

        [Fact]
        public void MakefileListsWrapAfterTheItemLimit()
        {
            Assert.Equal("a.o b.o c.o", MakefileFormatter.JoinItems(new[] { "a.o", "b.o", "c.o" }, 0));
            // With a limit of 2, a space, a backslash, a newline and a tab follow every second
            // item; a limit of 0 does no wrapping.
            Assert.Equal("a.o b.o \\\n\tc.o", MakefileFormatter.JoinItems(new[] { "a.o", "b.o", "c.o" }, 2));
        }
    }
}
