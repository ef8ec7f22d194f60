/*
 * Checks the text that ToolProbeException.FormatMessage builds. The header comes first, then the
 * message, the exit code and the tool's output lines. Each attached CommandLogEntry is rendered at
 * the end as its path and contents between dashed lines. Without a header or attachments, the text
 * matches a ToolStartupException built from the same arguments.
 */
using Xunit;

namespace Core.Tests.Commands
{
    public class ToolProbeExceptionTests
    {
        [Fact]
        public void DetailsCarryTheHeaderAndTheAttachedFiles()
        {
            // The attached entry carries a file path and its contents, and these make up the block
            // expected at the end of the message.
            var ex = new ToolProbeException(null, null, "Failed to build test kernel module.", new[] { "make: *** Error 2\r" }, 2,
                new CommandLogEntry("/tmp/probe/Makefile", "obj-m += probe.o", false));
            ex.Header = "Kernel probe";
            string text = ex.FormatMessage();
            Assert.StartsWith("Kernel probe\r\nFailed to build test kernel module.", text);
            Assert.Contains("Exit code: 2", text);
            Assert.Contains("make: *** Error 2" + System.Environment.NewLine, text);
            Assert.EndsWith("\r\n----- contents of /tmp/probe/Makefile -----\r\nobj-m += probe.o\r\n-----------------------------------\r\n", text);

            // Without header or attachments only the tool's own details remain.
            var plain = new ToolProbeException(null, null, "Failed", null, 1);
            // Comparing against ToolStartupException with a null final argument pins the plain
            // format to the base exception's output.
            Assert.Equal(new ToolStartupException(null, null, "Failed", null, 1, null).FormatMessage(), plain.FormatMessage());
        }
    }
}
