/*
 * Checks FileLogger used as a ControllerBase output receiver: it writes each received text as a
 * line whatever the stream, and the pipe-closed call completes it with the exit code.
 */
using System.IO;
using Xunit;

namespace Core.Tests.Logging
{
    public class FileLoggerTests
    {
        // A command run hands its output and its end to the logger as to any output receiver.
        [Fact]
        public void CommandOutputGoesToTheFileAndTheEndCarriesTheExitCode()
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var logger = new FileLogger(path))
                {
                    ControllerBase receiver = logger;
                    receiver.OnTextReceived(null, ReceiveSource.Stdout, "first");
                    receiver.OnTextReceived(null, ReceiveSource.Stderr2, "second");
                    // A timeout of 0 only polls; before the pipe closes the logger has not
                    // completed.
                    Assert.False(logger.WaitForCompletion(0));

                    receiver.OnPipeClosed(null, 2);
                    Assert.True(logger.WaitForCompletion(0));
                    Assert.Equal(2, logger.ExitCode);
                    Assert.Equal(2, logger.LineCount);
                }
                // The file is read after disposal, so everything is flushed, and each line ends
                // with "\n" rather than the platform newline.
                Assert.Equal("first\nsecond\n", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
