/*
 * Checks DebuggerSession against a scripted debugger. Start builds a session with the chosen exit
 * action and hands it to GdbSessionCommandTests.Start, wrapping the script so every command is
 * logged into sent before it is answered. It then clears sent, so only commands issued by the test
 * remain. Each test calls one session method, then compares the exact commands sent with the
 * frames, registers or breakpoint events parsed from the canned replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Exit = VisualGDBProjectHelpers.ExitAction;

namespace Core.Tests.Debugging
{
    // The machine-interface session's own rules, over the scripted debugger of
    // GdbSessionCommandTests; the session is the debugger session the program uses.
    public class MiSessionTests
    {
        readonly List<string> sent = new List<string>();

        DebuggerSession Start(Func<string, string[]> script, Exit exit = Exit.None)
        {
            var session = new DebuggerSession(new VisualGDBProjectHelpers.GDBSettings { StepIntoNewInstanceEntry = "", ExitAction = exit }, GdbSessionTests.Patterns());
            GdbSessionCommandTests.Start(c => { sent.Add(c); return script(c); }, session: session);
            // Startup traffic is dropped here, so assertions such as Assert.Single(sent) see only
            // the test's own commands.
            sent.Clear();
            return session;
        }

        /// <summary>
        /// The range sent runs from high to high+low-1. Low 10 with high 5 gives "5 14", low -1
        /// with high 5 gives "5 104" (a span of 100), and low -1 with high 0 sends no range at all.
        /// </summary>
        [Theory]
        [InlineData(-1, 0, "-stack-list-frames --thread 1")]
        [InlineData(10, 5, "-stack-list-frames --thread 1 5 14")]
        [InlineData(-1, 5, "-stack-list-frames --thread 1 5 104")]
        public void FrameWindowStartsAtTheHighFrameAndSpansTheLowCount(int low, int high, string command)
        {
            DebuggerSession session = Start(c => c.StartsWith("-stack-list-frames") ? new[] { "^done,stack=[frame={level=\"5\",addr=\"0x10\",func=\"f\"}]" } : null);
            Assert.Equal("f", session.GetThreadFrames(1, false, false, low, high).Single().Function);
            Assert.Contains(command, sent);
        }

        [Fact]
        public void EmptyStackIsListedLevelByLevelAndArgumentsPairByLevel()
        {
            // The full listing comes back empty, so the session asks level by level (0 0, 1 1, 2
            // 2) and stops at the error for level 2, keeping two frames. The arguments reply holds
            // levels 0 and 5, and only level 0 matches a kept frame.
            DebuggerSession session = Start(c =>
                c == "-stack-list-frames --thread 1" ? new[] { "^done,stack=[]" }
                : c == "-stack-list-frames --thread 1 0 0" ? new[] { "^done,stack=[frame={level=\"0\",addr=\"0x10\",func=\"??\",file=\"a.c\",dir=\"/src\"}]" }
                : c == "-stack-list-frames --thread 1 1 1" ? new[] { "^done,stack=[frame={level=\"1\",addr=\"0x20\",func=\"main\",fullname=\"/src/main.c\",line=\"7\",from=\"/lib/x.so\"}]" }
                : c == "-stack-list-frames --thread 1 2 2" ? new[] { "^error,msg=\"Not enough frames\"" }
                : c == "-stack-list-arguments --thread 1 0 0 1" ? new[] { "^done,stack-args=[frame={level=\"0\",args=[{name=\"x\",value=\"1\"}]},frame={level=\"5\",args=[{name=\"y\"}]}]" }
                : null);

            MiSession.StackFrame2[] frames = session.GetThreadFrames(1, true, false);
            // Frame 0 has func ?? so it prints as its address padded to eight hex digits. With no
            // fullname, its path is dir joined with file.
            Assert.Equal(new[] { "0x00000010 /src/a.c", "main /src/main.c" }, frames.Select(f => f + " " + f.FullName));
            Assert.Equal("/lib/x.so", frames[1].FromLibrary);
            Assert.Equal("x=1", string.Join(",", frames[0].Arguments.Select(a => a.Name + "=" + a.Value)));
            // No argument entry exists for level 1, so its list stays null rather than empty.
            Assert.Null(frames[1].Arguments);
        }

        [Fact]
        public void FramePathsAndArgumentValuesComeWithTheirEscapesDecoded()
        {
            // In the MI text the path reads C:\\work\\main.c and the value holds \"hi\"; both must
            // come out with one level of escaping removed.
            DebuggerSession session = Start(c =>
                c == "-stack-list-frames --thread 1" ? new[] { "^done,stack=[frame={level=\"0\",addr=\"0x10\",func=\"greet\",fullname=\"C:\\\\work\\\\main.c\",line=\"3\"}]" }
                : c.StartsWith("-stack-list-arguments") ? new[] { "^done,stack-args=[frame={level=\"0\",args=[{name=\"s\",value=\"0x4006f4 \\\"hi\\\"\"}]}]" } : null);
            MiSession.StackFrame2 frame = session.GetThreadFrames(1, false, true).Single();
            Assert.Equal(@"C:\work\main.c", frame.FullName);
            Assert.Equal("0x4006f4 \"hi\"", frame.Arguments.Single().Value);
        }

        /// <summary>
        /// An ARM set (r0 to r12, sp, lr, pc) yields the Arm layout; the x86-64 list yields None.
        /// </summary>
        [Theory]
        [InlineData("\"r0\",\"r1\",\"r2\",\"r3\",\"r4\",\"r5\",\"r6\",\"r7\",\"r8\",\"r9\",\"r10\",\"r11\",\"r12\",\"sp\",\"lr\",\"pc\"", "lr", MiSession.RegisterLayout.Arm)]
        [InlineData("\"rax\",\"rbx\",\"rsp\",\"rip\"", "rip", MiSession.RegisterLayout.None)]
        public void RegisterNamesAreReadOncePerTarget(string names, string register, MiSession.RegisterLayout layout)
        {
            DebuggerSession session = Start(c => c == "-data-list-register-names" ? new[] { "^done,register-names=[" + names + "]" } : null);
            Assert.True(session.HasRegister(register));
            Assert.False(session.HasRegister("xmm0"));
            Assert.Equal(layout, session.ActiveLayout);
            // Both HasRegister calls and ActiveLayout were served by a single
            // -data-list-register-names.
            Assert.Single(sent);

            // Selecting a new target discards the cached names, so the next HasRegister asks
            // again, making two requests.
            session.ExecuteCommand("-target-select remote :1");
            Assert.True(session.HasRegister(register));
            Assert.Equal(2, sent.Count(c => c == "-data-list-register-names"));
        }

        [Theory]
        [InlineData("r", "-exec-run")]
        [InlineData("C", "-exec-continue")]
        [InlineData("ni", "-exec-next-instruction")]
        [InlineData("finish", "-exec-finish")]
        [InlineData("bt", null)]
        public void ShortCommandsRunAsMachineCommands(string typed, string command)
        {
            DebuggerSession session = Start(c => c.StartsWith("-exec-") ? new[] { "^running", "(gdb)" } : null);
            // bt is not a shortcut, so TryRunShortcut returns false and sends nothing, leaving
            // LastOrDefault null.
            Assert.Equal(command != null, session.TryRunShortcut(typed));
            Assert.Equal(command, sent.LastOrDefault());
        }

        [Theory]
        [InlineData(Exit.KillApp, "kill")]
        [InlineData(Exit.Detach, "-target-detach")]
        [InlineData(Exit.Disconnect, "-target-disconnect")]
        [InlineData(Exit.None, null)]
        public void ShutdownRunsFinalCommandsThenTheExitActionThenExits(Exit exit, string command)
        {
            DebuggerSession session = Start(c => null, exit);
            // The "# note" line is a comment and is not sent; "monitor reset" is.
            session.StartupCommands = new[] { "monitor reset", "# note" };
            session.Shutdown();
            // The expected order is the listed commands, then the exit action's command (none for
            // Exit.None), then -gdb-exit.
            Assert.Equal(new[] { "monitor reset", command, "-gdb-exit" }.Where(c => c != null), sent);
            Assert.False(session.IsTransportReady);
        }

        [Fact]
        public void DeletedBreakpointIsReportedAsRemoved()
        {
            DebuggerSession session = Start(c => null);
            var kinds = new List<string>();
            session.Options.BreakpointStateChanged += (s, e) => kinds.Add(e.ChangeKind.ToString());
            // The fake answers only the Number getter, with 2, and null for any other member, so
            // the delete command takes its number from there.
            var breakpoint = FakeObject<DebuggerSession.BreakpointManager.Breakpoint2>.Create((member, args) => member == "get_Number" ? (object)2 : null);
            Assert.True(session.Options.DeleteBreakpoint(breakpoint));
            Assert.Equal("-break-delete 2", sent.Single());
            Assert.Equal(new[] { "Removed" }, kinds);
        }

        [Fact]
        public void EnablingOrDisablingABreakpointIsReportedAsAChange()
        {
            // The watch reply assigns number 3, which the later disable and enable commands use.
            DebuggerSession session = Start(c => c.StartsWith("-break-watch") ? new[] { "^done,wpt={number=\"3\",exp=\"x\"}" } : null);
            var kinds = new List<string>();
            session.Options.BreakpointStateChanged += (s, e) => kinds.Add(e.ChangeKind.ToString());
            DebuggerSession.BreakpointManager.Breakpoint2 watch = session.Options.CreateWatchpoint("x", false, true);
            Assert.True(session.Options.SetBreakpointEnabled(watch, false, null));
            Assert.True(session.Options.SetBreakpointEnabled(watch, true, null));
            Assert.Equal(new[] { "-break-watch x", "-break-disable 3", "-break-enable 3" }, sent);
            // Creating the watchpoint raised no state change, while each enable or disable raised
            // one Changed.
            Assert.Equal(new[] { "Changed", "Changed" }, kinds);
        }

        [Fact]
        public void UnknownThreadIsAskedAgainWithoutTheThreadOption()
        {
            // The request with --thread 7 fails as an invalid thread id, so the frame comes from
            // the retry without the option.
            DebuggerSession session = Start(c =>
                c == "-stack-list-frames --thread 7" ? new[] { "^error,msg=\"Invalid thread id: 7\"" }
                : c == "-stack-list-frames" ? new[] { "^done,stack=[frame={level=\"0\",addr=\"0x10\",func=\"idle\"}]" } : null);
            Assert.Equal("idle", session.GetThreadFrames(7, false, false).Single().Function);
        }
    }
}
