using Xunit;

namespace Core.Tests.LinuxKernel
{
    public class KernelConfigFilesTests
    {
        [Fact]
        public void ConfigLinesGiveTheirOptionAndCanBeRewritten()
        {
            var set = KConfigValueCollection.ParseLine("CONFIG_DEBUG_INFO=y");
            Assert.Equal("DEBUG_INFO", set.Key);
            Assert.Equal("y", set.Value);
            Assert.Equal("# CONFIG_DEBUG_INFO is not set", set.FormatWithNewValue(null));

            var unset = KConfigValueCollection.ParseLine("# CONFIG_MODULES is not set");
            Assert.Equal("MODULES", unset.Key);
            Assert.Null(unset.Value);
            Assert.Equal("CONFIG_MODULES=y", unset.FormatWithNewValue("y"));

            var comment = KConfigValueCollection.ParseLine("# Automatically generated file");
            Assert.Null(comment.Key);
            Assert.Equal("# Automatically generated file", comment.FormatWithNewValue("y"));
        }

        [Fact]
        public void MakefileListsWrapAfterTheItemLimit()
        {
            Assert.Equal("a.o b.o c.o", MakefileFormatter.JoinItems(new[] { "a.o", "b.o", "c.o" }, 0));
            Assert.Equal("a.o b.o \\\n\tc.o", MakefileFormatter.JoinItems(new[] { "a.o", "b.o", "c.o" }, 2));
        }
    }
}
