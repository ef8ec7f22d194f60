/*
 * Checks ProcessLauncher: it restarts a helper command until the helper exits successfully, and
 * stops the restarts once it is disposed. The helper script appends its argument to a log file
 * beside itself, and the number of lines in that log is both the run count and the proof of which
 * argument was used. WaitFor polls state or the log, because launching and restarting happen in
 * the background.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Core.Tests.Commands
{
    public class ProcessLauncherTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));

        public ProcessLauncherTests() => Directory.CreateDirectory(m_Dir);

        public void Dispose() => Directory.Delete(m_Dir, true);

        // A helper that logs its argument and fails until it has run 'runs' times.
        string Script(int runs)
        {
            string path = Path.Combine(m_Dir, "helper.sh");
            // Each run adds one line and then exits 0 only when the log has at least 'runs' lines.
            // With runs = 3, the first two runs exit 1 and the third exits 0.
            File.WriteAllText(path, "echo $1 >> \"$(dirname $0)/log\"\n[ $(wc -l < \"$(dirname $0)/log\") -ge " + runs + " ] && exit 0\nexit 1\n");
            return path;
        }

        string[] Log => File.Exists(Path.Combine(m_Dir, "log")) ? File.ReadAllLines(Path.Combine(m_Dir, "log")) : new string[0];

        /// <summary>
        /// Polls every 20 ms and gives up after ten seconds, returning false so the assertion fails
        /// instead of hanging.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void HelperIsRestartedUntilItSucceeds()
        {
            // The trailing space in the argument text lets the launch number follow the script
            // path as its first argument, which is why the log holds "7".
            using (var launcher = new ProcessLauncher("/bin/sh", Script(3) + " "))
            {
                launcher.Launch(7);
                Assert.True(WaitFor(() => launcher.State == ProcessLauncher.LaunchState.Completed));
                // Exactly three runs are logged: the helper is restarted only after a failure and
                // not after it succeeds.
                Assert.Equal(new[] { "7", "7", "7" }, Log);
            }
        }

        [Fact]
        public void LaterLaunchesAreIgnoredAndDisposeStopsTheRestarts()
        {
            // With int.MaxValue the helper never succeeds, so restarts continue until the launcher
            // is disposed.
            var launcher = new ProcessLauncher("/bin/sh", Script(int.MaxValue) + " ");
            launcher.Launch(1);
            // A second Launch while one is active is ignored; the final check shows "2" is never
            // logged.
            launcher.Launch(2);
            Assert.True(WaitFor(() => Log.Length >= 3));
            launcher.Dispose();
            Assert.Equal(ProcessLauncher.LaunchState.Terminated, launcher.State);
            // Two pauses with a count taken between them show that no run is logged after Dispose.
            Thread.Sleep(300);
            int count = Log.Length;
            Thread.Sleep(300);
            Assert.Equal(count, Log.Length);
            Assert.DoesNotContain("2", Log);
        }
    }
}
