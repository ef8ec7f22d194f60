using Xunit;

namespace Core.Tests.Build
{
    public class MakefileTests
    {
        [Fact]
        public void LinesAfterOneThatCannotBeParsedAreKept()
        {
            var makefile = new Makefile("Makefile", new[] { "A := 1", "  = x", "B := 2" });
            Assert.Equal("A := 1\r\n  = x\r\nB := 2\r\n", makefile.ToString());
        }
    }
}
