/*
 * Checks LocalTarget, the local-machine target. ExecuteTool copies upload files and generated byte
 * entries into a destination, creating missing folders and replacing existing files. ExportBytes
 * reads a given number of bytes back. StartProcess runs a command with an expanded environment and
 * reports its output lines and exit code to a controller. How a failed copy is handled depends on
 * whether an output handler was supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using VisualGDB.Backend;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using Xunit;

namespace Core.Tests.Connections
{
    public class LocalTargetTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "localtarget-" + Guid.NewGuid().ToString("N"));

        public LocalTargetTests() => Directory.CreateDirectory(m_Dir);

        public void Dispose() => Directory.Delete(m_Dir, true);

        /// <summary>
        /// Records each line with its stream tag and sets an event when the pipe closes, so the
        /// test can wait before checking the exit code.
        /// </summary>
        class Recorder : ControllerBase
        {
            public readonly List<string> Lines = new List<string>();
            public int? ExitCode;
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);
            public void OnTextReceived(IConnection connection, ReceiveSource source, string line) { lock (Lines) Lines.Add(source + ":" + line); }
            public void OnPipeClosed(IConnection connection, int? exitCode) { ExitCode = exitCode; Closed.Set(); }
        }

        [Fact]
        public void FilesAndGeneratedDataAreCopiedIntoNewFolders()
        {
            string source = Path.Combine(m_Dir, "main.c");
            File.WriteAllText(source, "int main;");
            string dest = Path.Combine(m_Dir, "deploy");
            Directory.CreateDirectory(Path.Combine(dest, "src"));
            // A stale file is placed at the destination first, so the later check proves that it
            // is replaced rather than kept.
            File.WriteAllText(Path.Combine(dest, "src", "main.c"), "old");

            var target = new LocalTarget();
            // The generated entry's path cfg/a does not exist yet, so ExecuteTool must create
            // nested folders before writing the bytes.
            Assert.True(target.ExecuteTool(dest, new[] { new LocalUploadFile("src/main.c", source) }, new[] { new FileEntry2("cfg/a/run.cfg", Encoding.UTF8.GetBytes("x=1")) }, null, null));

            Assert.Equal("int main;", File.ReadAllText(Path.Combine(dest, "src", "main.c")));
            Assert.Equal("x=1", File.ReadAllText(Path.Combine(dest, "cfg", "a", "run.cfg")));
            Assert.Equal(Encoding.UTF8.GetBytes("int "), target.ExportBytes(Path.Combine(dest, "src", "main.c"), 4));
            // run.cfg holds only 3 bytes, so asking for 4 throws instead of returning a shorter
            // array.
            Assert.Throws<Exception>(() => target.ExportBytes(Path.Combine(dest, "cfg", "a", "run.cfg"), 4));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FailedCopyIsReportedAndStopsOnlyWithoutOutput(bool withOutput)
        {
            string good = Path.Combine(m_Dir, "good.txt");
            File.WriteAllText(good, "ok");
            var failed = new List<string>();
            var lines = new List<string>();
            // The Theory runs once with a handler that records "type:text" and once with no
            // handler.
            OutputLineHandler2 output = withOutput ? (text, type) => lines.Add(type + ":" + text) : (OutputLineHandler2)null;
            // The missing file is listed first, so the test shows whether the copy of b.txt that
            // follows still happens.
            var files = new[] { new LocalUploadFile("a.txt", Path.Combine(m_Dir, "missing.txt")), new LocalUploadFile("b.txt", good) };

            // The last argument receives the source path and the exception for each file that
            // fails to copy.
            bool result = new LocalTarget().ExecuteTool(Path.Combine(m_Dir, "out"), files, null, output, null, (path, ex) => failed.Add(path));

            // With a handler, the failure is reported as a line and copying continues, returning
            // true; without one, the copy stops at the failure and returns false.
            Assert.Equal(withOutput, result);
            Assert.Equal(new[] { Path.Combine(m_Dir, "missing.txt") }, failed);
            Assert.Equal(withOutput, File.Exists(Path.Combine(m_Dir, "out", "b.txt")));
            if (withOutput)
                Assert.StartsWith("Error:Failed to copy " + Path.Combine(m_Dir, "missing.txt") + ":", Assert.Single(lines));
        }

        [Fact]
        public void StartedProcessPassesItsOutputAndExitCode()
        {
            var recorder = new Recorder();
            var env = new ExpandedEnvironment();
            // GREETING exists only in this environment record, so "hello" in the output proves
            // that the environment reached the process.
            env.Records.Add(new ModifiedEnvirionment.Record("GREETING", "hello"));
            // Disposing the returned object is delayed until the pipe has closed or ten seconds
            // have passed.
            using (new LocalTarget().StartProcess(recorder, "/bin/sh", "-c \"echo $GREETING; echo oops >&2; exit 3\"", m_Dir, env, CommandFlags.None))
                Assert.True(recorder.Closed.WaitOne(10000));

            Assert.Equal(3, recorder.ExitCode);
            Assert.Contains("Stdout:hello", recorder.Lines);
            Assert.Contains("Stderr2:oops", recorder.Lines);
        }
    }
}
