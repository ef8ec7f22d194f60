using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MeldeTia;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Debugging
{
    // The session is started as the debug launcher starts it for a local gdb: a DebuggerSession is
    // the controller of an AsyncCommandRunner that runs "gdb --interpreter mi <program>", and is
    // then attached to that runner. The session patterns are built by hand because the rule
    // collection that normally supplies them is not in the build yet.
    public class GdbSessionTests : IDisposable
    {
        const string Source = "int twice(int v)\n{\n    int r = v * 2;\n    return r;\n}\n\nint main(void)\n{\n    int value = 21;\n    return twice(value) - 42;\n}\n";

        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<string> output = new List<string>();
        readonly BlockingCollection<StopRecord> stops = new BlockingCollection<StopRecord>();
        readonly List<int> stopIndexes = new List<int>();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        internal static MiPatterns Patterns()
        {
            return new MiPatterns
            {
                c = new SerializableRegex(@"^~?""?(GNU gdb|gdb) +([0-9]+(?:\.[0-9]+)*)"),
                d = new SerializableRegex(@"^~""\[(New|Switching to) ([Tt]hread [^\]]*)\]"),
                e = new SerializableRegex(@"^~?""?GNU gdb (\([^)]*\) )?([0-9]+(?:\.[0-9]+)*)"),
                g = new SerializableRegex(@"lldb(?:-mi)? version ([0-9]+)\.([0-9]+)\.([0-9]+)"),
            };
        }

        DebuggerSession Start(string source = Source, VisualGDBProjectHelpers.GDBSettings settings = null)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "demo.c"), source);
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o demo demo.c") { WorkingDirectory = dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            var session = new DebuggerSession(settings ?? new VisualGDBProjectHelpers.GDBSettings(), Patterns());
            session.RawOutputReceived += (s, state, kind, line, tag, time) => { lock (output) output.Add(line); };
            session.BeforeStop += (s, e) => { lock (stopIndexes) stopIndexes.Add(e.Index); };
            session.StopReported += (s, stop) => stops.Add(stop);
            var gdb = new CommandLineAction { Command = "gdb", Arguments = "--interpreter mi " + Path.Combine(dir, "demo") };
            session.AttachTransport(new AsyncCommandRunner(gdb, session, null, false, null, true), false);
            return session;
        }

        StopRecord NextStop()
        {
            StopRecord stop;
            Assert.True(stops.TryTake(out stop, 20000), "no stop reported");
            return stop;
        }

        static ulong Pc(List<KeyValuePair<string, string>> registers)
        {
            string value = registers.First(r => r.Key == "pc" || r.Key == "rip").Value;
            return Convert.ToUInt64(value, 16);
        }

        [Fact]
        public void RunsToABreakpointReadsValueStackAndRegistersThenExits()
        {
            DebuggerSession session = Start();
            Assert.True(session.Version.HasVersion);
            Assert.True(session.ExecuteCommand("-break-insert twice").Succeeded);

            string error;
            Assert.True(session.Run(out error), error);
            StopRecord first = NextStop();
            Assert.Equal(global::GDBController.KnownStopReason.Breakpoint, first.StopReason);
            Assert.Equal("main", first.FunctionName);

            // The first stop is the session's own breakpoint at main; it is deleted on resume and
            // later stops must still be reported.
            Assert.True(session.ResumeContinue(out error), error);
            StopRecord stop = NextStop();
            Assert.Equal(global::GDBController.KnownStopReason.Breakpoint, stop.StopReason);
            Assert.Equal("twice", stop.FunctionName);
            // The stop event carries the number of the breakpoint hit (2), not the thread (1).
            lock (stopIndexes)
                Assert.Equal(2, stopIndexes.Last());

            Assert.Equal("^done,value=\"21\"", session.ExecuteCommand("-data-evaluate-expression v").RawOutput);
            MiSession.StackFrame2[] frames = session.GetThreadFrames(stop.StoppedThreadId, false, false);
            Assert.Equal(new[] { "twice:3", "main:10" }, frames.Select(f => f.Function + ":" + f.Line));
            Assert.Equal(Path.Combine(dir, "demo.c"), frames[1].FullName);

            // Registers are read for the frame asked for: the caller's pc is its return site.
            Assert.Equal(frames[0].Address, Pc(session.GetRegisterValues(stop.StoppedThreadId, 0, 16)));
            Assert.Equal(frames[1].Address, Pc(session.GetRegisterValues(stop.StoppedThreadId, 1, 16)));

            session.Shutdown();
            lock (output)
                Assert.Contains("^exit", output);
        }

        // The rules that read gdb's CLI replies are loaded from the WorkaroundDatabase folder
        // beside the library, by gdb's version, when the session attaches.
        const string Rules = @"<GDBWorkaroundDatabase>
  <VersionRegex><RegexString>^[0-9]</RegexString></VersionRegex>
  <GetSymbolAddr><CommandFormat>info address {0}</CommandFormat><SuccessfulReplies><gsaSuccessfulReplyTemplate>
    <RegularExpression><RegexString>is a function at address (0x[0-9a-f]+)</RegexString></RegularExpression><idxAddress>1</idxAddress>
  </gsaSuccessfulReplyTemplate></SuccessfulReplies></GetSymbolAddr>
  <FindLineByAddr><CommandFormat>info line *{0}</CommandFormat><SuccessfulReplies><flbaSuccessfulReplyTemplate>
    <RegularExpression><RegexString>Line ([0-9]+) of ""([^""]+)""</RegexString></RegularExpression><idxFile>2</idxFile><idxLine>1</idxLine>
  </flbaSuccessfulReplyTemplate></SuccessfulReplies></FindLineByAddr>
  <GetFrameInfo><CommandTemplate>info frame level {0}</CommandTemplate>
    <FrameBaseRegex><RegexString>^Stack (?:level [0-9]+, )?frame at (0x[0-9a-f]+):</RegexString></FrameBaseRegex></GetFrameInfo>
</GDBWorkaroundDatabase>";

        static string WriteRules()
        {
            string rules = Path.Combine(Path.GetDirectoryName(typeof(GdbSession).Assembly.Location), "WorkaroundDatabase");
            Directory.CreateDirectory(rules);
            File.WriteAllText(Path.Combine(rules, "test.gdbworkaround"), Rules);
            return rules;
        }

        [Fact]
        public void FindsTheProgramsMainAndItsSourceLineThroughTheWorkaroundRules()
        {
            string rules = WriteRules();
            try
            {
                DebuggerSession session = Start();

                ulong main;
                Assert.True(session.TryGetSymbolAddress("main", out main));
                Assert.False(session.TryGetSymbolAddress("nosuchfunction", out main));
                Assert.True(session.TryGetSymbolAddress("main", out main));
                VisualGDBExtensibility.FileAndLine line = session.GetLineForAddress(main);
                Assert.Equal(Path.Combine(dir, "demo.c"), line.File);
                Assert.Equal(8, line.Line);
                session.Shutdown();
            }
            finally
            {
                Directory.Delete(rules, true);
            }
        }

        // With smart stepping, a step over a call that stops for a library load is finished by a
        // breakpoint at the return point in the caller's own frame, which is removed afterwards.
        [Fact]
        public void SmartStepOverALibraryLoadEndsBackInTheCaller()
        {
            string rules = WriteRules();
            try
            {
                const string program = "#include <dlfcn.h>\n\nint main(void)\n{\n    void *lib = dlopen(\"libm.so.6\", RTLD_NOW);\n    return lib == 0;\n}\n";
                var settings = new VisualGDBProjectHelpers.GDBSettings { EnableSmartStepping = true };
                DebuggerSession session = Start(program, settings);
                string error;
                Assert.True(session.Run(out error), error);
                StopRecord stop = NextStop();
                Assert.True(session.ExecuteCommand("-gdb-set stop-on-solib-events 1").Succeeded);

                Assert.True(session.ExecuteStep(MiSession.StepKind2.Next, stop.StoppedThreadId, false, out error), error);
                stop = NextStop();
                Assert.Equal("main", stop.FunctionName);
                Assert.Equal(global::GDBController.KnownStopReason.Breakpoint, stop.StopReason);
                Assert.DoesNotContain("bkpt=", session.ExecuteCommand("-break-list").RawOutput);
                session.Shutdown();
            }
            finally
            {
                Directory.Delete(rules, true);
            }
        }

        // Attaching resumes the program; its threads are listed at the next stop, and a session
        // that ends by detaching leaves the program running to its own end.
        [Fact]
        public void AttachesToARunningProgramListsItsThreadAndDetaches()
        {
            const string program = "#include <stdio.h>\n#include <unistd.h>\nvolatile int go;\nvoid tick(void) { usleep(1000); }\nint main(void) { puts(\"ready\"); fflush(stdout); while (!go) tick(); return 7; }\n";
            var settings = new VisualGDBProjectHelpers.GDBSettings { ExitAction = VisualGDBProjectHelpers.ExitAction.Detach, StepIntoNewInstanceEntry = "" };
            DebuggerSession session = Start(program, settings);
            using (Process target = Process.Start(new ProcessStartInfo(Path.Combine(dir, "demo")) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Attach only once the program runs its own code, not while it is still being started.
                    Assert.Equal("ready", target.StandardOutput.ReadLine());
                    Assert.True(session.ExecuteCommand("-break-insert tick").Succeeded);
                    string error;
                    Assert.True(session.Attach(target.Id, out error, true), error);
                    StopRecord stop = NextStop();
                    Assert.Equal("tick", stop.FunctionName);

                    MiSession.ThreadInfo thread = Assert.Single(((MiSession)session).GetThreads());
                    Assert.Equal(stop.StoppedThreadId, thread.Id);
                    Assert.Equal("tick", thread.Location);

                    Assert.True(session.ExecuteCommand("-gdb-set var go=1").Succeeded);
                    session.Shutdown();
                    Assert.True(target.WaitForExit(10000));
                    Assert.Equal(7, target.ExitCode);
                }
                finally
                {
                    if (!target.HasExited)
                        target.Kill();
                }
            }
        }
    }
}
