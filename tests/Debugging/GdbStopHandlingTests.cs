/*
 * Stop records, the resume answer and async notifications reach GdbSession as lines fed from the
 * scripted debugger. The tests check which events and state those lines turn into. StartRunning
 * resumes the target first, because the stop, aborted-resume and warning cases are all read from
 * the running state. The version test attaches its own debugger, so its output handler sees what
 * is printed during attach.
 */
using System.Collections.Generic;
using Xunit;
using Reason = global::GDBController.KnownStopReason;

namespace Core.Tests.Debugging
{
    // How the session reads the debugger's stop records, notifications and version banner; the
    // debugger is the scripted one of GdbSessionCommandTests.
    public class GdbStopHandlingTests
    {
        /// <summary>
        /// Subscribes before resuming, so a stop raised by a refused resume is also caught.
        /// </summary>
        static GdbSessionCommandTests.ScriptedDebugger StartRunning(List<StopRecord> stops, string continueAnswer = "^running")
        {
            // continueAnswer replaces only the result record; the "*running" record and the prompt
            // follow it either way.
            var gdb = GdbSessionCommandTests.Start(c => c == "-exec-continue" ? new[] { continueAnswer, "*running,thread-id=\"all\"", "(gdb)" } : null);
            gdb.Session.StopReported += (s, stop) => stops.Add(stop);
            string error;
            // ResumeContinue returns true only for a "^running" answer.
            Assert.Equal(continueAnswer == "^running", gdb.Session.ResumeContinue(out error));
            return gdb;
        }

        /// <summary>
        /// The message column shows what each reason reports: the frame address for a breakpoint,
        /// "Received a &lt;name&gt;: &lt;meaning&gt;" built from the signal fields, and the syscall
        /// name after a double space. A thread of -1 stands for a record with no thread-id.
        /// </summary>
        [Theory]
        [InlineData("*stopped,reason=\"breakpoint-hit\",bkptno=\"3\",frame={addr=\"0x1234\",func=\"f\"},thread-id=\"2\"", Reason.Breakpoint, "0x1234", 2)]
        [InlineData("*stopped,reason=\"exited-normally\"", Reason.Exited, null, -1)]
        [InlineData("*stopped,reason=\"signal-received\",signal-name=\"SIGSEGV\",signal-meaning=\"Segmentation fault\",thread-id=\"1\"", Reason.SignalReceived, "Received a SIGSEGV: Segmentation fault", 1)]
        [InlineData("*stopped,reason=\"access-watchpoint-trigger\",hw-awpt={number=\"2\",exp=\"x\"},thread-id=\"1\"", Reason.DataBreakpoint, null, 1)]
        [InlineData("*stopped,reason=\"end-stepping-range\",thread-id=\"1\"", Reason.StepComplete, null, 1)]
        [InlineData("*stopped,reason=\"syscall-entry\",syscall-name=\"write\",thread-id=\"1\"", Reason.Catchpoint, "Syscall catchpoint triggered:  write", 1)]
        public void StopRecordIsReportedWithItsReasonMessageAndThread(string record, Reason reason, string message, int thread)
        {
            var stops = new List<StopRecord>();
            var gdb = StartRunning(stops);
            Assert.True(gdb.Session.IsTargetRunning);

            gdb.Feed(record);
            StopRecord stop = Assert.Single(stops);
            Assert.Equal(reason, stop.StopReason);
            Assert.Equal(message, stop.Message);
            Assert.Equal(thread, stop.StoppedThreadId);
            // The stop record alone clears the running state.
            Assert.False(gdb.Session.IsTargetRunning);
        }

        [Theory]
        [InlineData(false, "GDB Failed to resume the session. Please check the GDB Session window for errors.")]
        [InlineData(true, "Failed to resume debugging.\nYou may have requested too many hardware breakpoints.\nPlease try disabling some of them and try resuming your session again.")]
        public void AbortedResumeIsReportedAsAStopWithTheLikelyCause(bool hardwareBreakpoints, string message)
        {
            var stops = new List<StopRecord>();
            var gdb = StartRunning(stops);
            if (hardwareBreakpoints)
                gdb.Feed("&\"Warning:\\nCannot insert hardware breakpoint 2.\\nYou may have requested too many hardware breakpoints/watchpoints.\\n\"");
            gdb.Feed("^error,msg=\"Command aborted.\"");

            StopRecord stop = Assert.Single(stops);
            // An aborted resume is reported as a SignalReceived stop, even though no signal
            // arrived.
            Assert.Equal(Reason.SignalReceived, stop.StopReason);
            Assert.Equal(message, stop.Message);
        }

        [Fact]
        public void HardwareBreakpointWarningIsShownWithItsEscapesDecoded()
        {
            var messages = new List<string>();
            var gdb = StartRunning(new List<StopRecord>());
            // Only Literal output is kept, which is the form the warning is shown in.
            gdb.Session.OutputReceived += (s, state, kind, text, tag, time) => { if (kind == TokenKind.Literal) messages.Add(text); };
            gdb.Feed("&\"Cannot insert hardware breakpoint 2 in \\\"C:\\\\a.c\\\".\\nYou may have requested too many hardware breakpoints/watchpoints.\\n\"");

            // The record's \" , \\ and \n become a quote, a single backslash and a newline.
            Assert.Equal("Cannot insert hardware breakpoint 2 in \"C:\\a.c\".\nYou may have requested too many hardware breakpoints/watchpoints.\n", Assert.Single(messages));
        }

        [Fact]
        public void RefusedResumeGivesTheErrorAndAForcedStop()
        {
            var stops = new List<StopRecord>();
            // The error answer makes ResumeContinue return false, which StartRunning asserts, and
            // the session still raises one stop, with reason Other.
            StartRunning(stops, "^error,msg=\"The program is not being run.\"");
            Assert.Equal(Reason.Other, Assert.Single(stops).StopReason);
        }

        [Fact]
        public void NotificationsBecomeThreadAndBreakpointEvents()
        {
            var gdb = GdbSessionCommandTests.Start();
            var events = new List<string>();
            gdb.Session.ThreadCreated += (s, id, group) => events.Add("created " + id + " " + group);
            gdb.Session.ThreadExited += (s, id, group) => events.Add("exited " + id + " " + group);
            gdb.Session.BreakpointChanged += (s, e) => events.Add(e.Kind + " " + e.Number + " " + e.OriginalLocation);

            gdb.Feed("=thread-group-added,id=\"i1\"");
            gdb.Feed("=thread-group-added,id=\"i2\"");
            gdb.Feed("=thread-created,id=\"2\",group-id=\"i1\"");
            gdb.Feed("=thread-exited,id=\"2\",group-id=\"i1\"");
            gdb.Feed("=breakpoint-created,bkpt={number=\"3\",type=\"breakpoint\",original-location=\"demo.c:5\"}");
            gdb.Feed("=breakpoint-deleted,id=\"3\"");

            // ThreadGroupId stays on the first group added, i1, even after i2.
            Assert.Equal("i1", gdb.Session.ThreadGroupId);
            // breakpoint-deleted raises no BreakpointChanged, so the list ends with the created
            // breakpoint, whose Kind prints as "Created".
            Assert.Equal(new[] { "created 2 i1", "exited 2 i1", "Created 3 demo.c:5" }, events);
        }

        [Theory]
        [InlineData("~\"GNU gdb (GDB) 12.1\\n\"", "12.1", false, null)]
        [InlineData("~\"GNU gdb 6.8\\n\"", "6.8", false, "Warning: you are using an old GDB")]
        [InlineData("~\"lldb-mi\\n\"", "3.6.2", true, "LLDB 3.6.2 is not supported")]
        public void VersionBannerSetsTheVersionAndWarnsAboutOldDebuggers(string banner, string version, bool lldb, string warning)
        {
            var messages = new List<string>();
            // Built by hand rather than with Start, so OutputReceived is subscribed before
            // AttachTransport prints any version warning.
            var gdb = new GdbSessionCommandTests.ScriptedDebugger { Session = new GdbSession(GdbSessionTests.Patterns()), Banner = banner };
            // For an lldb-mi banner the session also asks "version", and the 3.6.2 in that answer
            // becomes the version.
            gdb.Script = c => c == "version" ? new[] { "~\"lldb version 3.6.2\\n\"", "^done" } : null;
            gdb.Session.OutputReceived += (s, state, kind, text, tag, time) => messages.Add(text);
            gdb.Session.AttachTransport(gdb);

            Assert.Equal(version, gdb.Session.Version.VersionText);
            // An lldb banner marks the version as tagged and switches the session to async mode.
            Assert.Equal(lldb, gdb.Session.Version.IsTagged);
            Assert.Equal(lldb, gdb.Session.IsAsyncMode);
            // Only the start of each message is checked against the warning.
            Assert.Equal(warning != null, messages.Exists(m => warning != null && m.StartsWith(warning)));
        }
    }
}
