/*
 * Checks ConsoleInterrupts: how a launcher program is put in front of a process start, and when
 * the interrupt handler warns that a process died right after a Ctrl-Break. The test class
 * implements IInterruptTarget itself, so warnings raised by the handler land in its own list. The
 * project name it supplies appears in the warning text. A real script run through DeviceSession
 * confirms that the launched program receives its argument.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Core.Tests.Commands
{
    public class ConsoleInterruptsTests : ConsoleInterrupts.IInterruptTarget
    {
        /// <summary>
        /// Collects every warning as "signal: message" so the Theory can compare the exact
        /// sequence.
        /// </summary>
        readonly List<string> warnings = new List<string>();

        /// <summary>
        /// The project name is inserted into the warning text, which is why "Demo" appears twice in
        /// the expected message.
        /// </summary>
        public string ProjectName { get { return "Demo"; } }

        public void ReportWarning(ConsoleInterrupts.InterruptSignal signal, string message)
        {
            warnings.Add(signal + ": " + message);
        }

        class Collector : ControllerBase
        {
            public readonly List<string> Lines = new List<string>();
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);
            public void OnTextReceived(IConnection connection, ReceiveSource source, string line) { lock (Lines) Lines.Add(line); }
            public void OnPipeClosed(IConnection connection, int? exitCode) { Closed.Set(); }
        }

        // A program started through a launcher gets the launcher in front, its own path quoted
        // when it has a space, so the launcher runs it with its arguments.
        [Fact]
        public void ProgramRunsThroughTheLauncher()
        {
            string dir = Path.Combine(Path.GetTempPath(), "launch " + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string script = Path.Combine(dir, "say it.sh");
                // The script prints its first argument in brackets, so the output shows exactly
                // which argument reached it.
                File.WriteAllText(script, "#!/bin/sh\necho \"[$1]\"\n");
                Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

                var collector = new Collector();
                // The script path contains a space, and /usr/bin/env acts as the launcher. The
                // output "[hello]" confirms that the quoted path and the argument both reached the
                // script.
                using (var session = new DeviceSession(script, "hello", null, null, collector, "/usr/bin/env", false, null, true))
                {
                    session.Start();
                    Assert.True(collector.Closed.WaitOne(10000));
                }
                Assert.Equal(new[] { "[hello]" }, collector.Lines);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LauncherRulesForBackgroundAndMissingInputs()
        {
            var info = new ProcessStartInfo("gdb", "-q");
            // With a launcher and the second argument true, the launcher becomes the program and
            // the original file name and arguments follow "/b": gdb -q becomes agent with "/b gdb
            // -q".
            Assert.True(ConsoleInterrupts.PrependLauncher("agent", true, info));
            Assert.Equal("agent", info.FileName);
            Assert.Equal("/b gdb -q", info.Arguments);

            info = new ProcessStartInfo("gdb", "-q");
            // A null launcher returns false and leaves the start info as it was. A null start info
            // also returns false instead of throwing.
            Assert.False(ConsoleInterrupts.PrependLauncher(null, false, info));
            Assert.Equal("gdb", info.FileName);
            Assert.False(ConsoleInterrupts.PrependLauncher("agent", false, null));
        }

        // Ctrl-Break warns only when the process ends right after the signal, before its handler
        // finished.
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        [InlineData(false, false, false)]
        public void CtrlBreakWarnsWhenTheProcessDiesOfIt(bool signalSent, bool handlerFinished, bool warned)
        {
            // The handler is created with true and this test as its target; the expected text
            // shows its warnings are tagged CtrlBreak.
            using (var handler = ConsoleInterrupts.CreateInterruptHandler(true, this))
            {
                if (signalSent)
                    handler.OnSignalSent();
                if (handlerFinished)
                    handler.OnHandlerFinished();
                // The exit is reported last. Only the case where a signal was sent and its handler
                // never finished should produce the warning.
                handler.OnProcessExited();
            }
            Assert.Equal(warned ? new[] { "CtrlBreak: Warning: a process terminated shortly after Demo sent a Ctrl-Break event.\r\nPlease try switching to Ctrl-C events in Demo project properties." } : new string[0], warnings);
        }
    }
}
