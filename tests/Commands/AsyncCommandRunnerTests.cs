/*
 * Checks that AsyncCommandRunner runs a local shell command, hands each output line to a
 * controller tagged with the stream it came from, and then reports the exit code through
 * OnPipeClosed. It also checks that a runner can be started only once. The Collector controller
 * records the lines and the exit code and sets an event when the pipe closes. The tests block on
 * that event before they assert anything.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Core.Tests.Commands
{
    public class AsyncCommandRunnerTests
    {
        class Collector : ControllerBase
        {
            public readonly List<string> Lines = new List<string>();
            public int? ExitCode;
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);

            public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
            {
                // The lock makes sure two lines arriving at the same time, one from each stream,
                // cannot corrupt the list.
                lock (Lines)
                    Lines.Add(source + ":" + line);
            }

            public void OnPipeClosed(IConnection connection, int? exitCode)
            {
                ExitCode = exitCode;
                Closed.Set();
            }
        }

        [Fact]
        public void LocalCommandPassesBothStreamsThenItsExitCode()
        {
            var collector = new Collector();
            // The shell writes "out" to stdout and "err" to stderr and then exits with 3, so one
            // run covers both streams and a non-zero exit code.
            using (var runner = new AsyncCommandRunner("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"", null, null, collector))
            {
                runner.Start();
                // Waits at most ten seconds; if the pipe never closes, the test fails here instead
                // of hanging.
                Assert.True(collector.Closed.WaitOne(10000));
            }

            Assert.Equal(3, collector.ExitCode);
            Assert.Contains("Stdout:out", collector.Lines);
            Assert.Contains("Stderr2:err", collector.Lines);
        }

        [Fact]
        public void StartingTwiceIsRefused()
        {
            using (var runner = new AsyncCommandRunner("/bin/sh", "-c \"exit 0\"", null, null, new Collector()))
            {
                runner.Start();
                // The second Start is expected to throw InvalidOperationException while the first
                // run is still owned by the runner.
                Assert.Throws<System.InvalidOperationException>(() => runner.Start());
            }
        }
    }
}
