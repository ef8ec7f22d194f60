using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Core.Tests.Debugging
{
    // The session talks to a scripted debugger: each command sent gets the lines its script gives,
    // fed back through the session's output handler as the process runner would.
    public class GdbSessionCommandTests
    {
        internal class ScriptedDebugger : IConnection
        {
            public GdbSession Session;
            /// <summary>
            /// A script returns null to fall back to the default answer in Send, or an array,
            /// possibly empty, to give exactly those lines.
            /// </summary>
            public Func<string, string[]> Script = command => null;
            /// <summary>
            /// The event is manual-reset, so it stays signalled from any earlier command until a
            /// test resets it.
            /// </summary>
            public readonly ManualResetEvent Sent = new ManualResetEvent(false);
            public bool Disposed;
            public string Banner;

            public void Send(string text)
            {
                // "-gdb-version" always gets the banner and never reaches Script. Otherwise, when
                // Script gives null, a command starting with a digit (a tokened one) gets no
                // lines, so its answer must come from a later command's script. Any other command
                // gets "^done" and a prompt.
                string[] lines = text == "-gdb-version" ? new[] { Banner, "^done", "(gdb)" }
                    : Script(text) ?? (char.IsDigit(text[0]) ? new string[0] : new[] { "^done", "(gdb)" });
                // Set comes before the lines are fed, so a thread waiting on Sent can act while
                // the sender is still blocked on an answer the script never gives.
                Sent.Set();
                foreach (string line in lines)
                    Feed(line);
            }

            public void Feed(string line)
            {
                // Console, error, notification and result records all arrive the same way, as
                // standard output.
                Session.OnTextReceived(this, ReceiveSource.Stdout, line);
            }

            public bool TryOpen() { return false; }
            public void Close() { }
            public bool IsOpen { get { return !Disposed; } }
            /// <summary>
            /// Dispose only sets the flag, which IsOpen reports and the waiting-command test checks
            /// after Terminate.
            /// </summary>
            public void Dispose() { Disposed = true; }
        }

        internal static ScriptedDebugger Start(Func<string, string[]> script = null, string banner = "~\"GNU gdb (GDB) 12.1\\n\"", GdbSession session = null)
        {
            // Passing a session lets MiSessionTests use its DebuggerSession; otherwise a plain
            // GdbSession is built from the shared patterns.
            var gdb = new ScriptedDebugger { Session = session ?? new GdbSession(GdbSessionTests.Patterns()), Banner = banner };
            if (script != null)
                gdb.Script = script;
            // The version test reads Session.Version right after attaching, so the banner reaches
            // the session through the -gdb-version reply given during this call.
            Assert.True(gdb.Session.AttachTransport(gdb));
            return gdb;
        }

        [Fact]
        public void AnswerGathersConsoleAndErrorStreamsUntilTheResultRecord()
        {
            // The two "~" records form one output line because the first has no newline. The "="
            // notification between them is not part of the answer, and the "&" record goes to the
            // error lines.
            var gdb = Start(c => c == "info line main"
                ? new[] { "~\"Line 9 of \\\"demo.c\\\" starts at \"", "=thread-created,id=\"1\",group-id=\"i1\"", "~\"address 0x73c.\\n\"", "&\"warning: stale\\n\"", "^done", "(gdb)" }
                : c == "-gdb-show confirm" ? new[] { "^done,value=\"off\"" }
                : c == "-gdb-show nonsense" ? new[] { "^error,msg=\"Undefined show command\"" } : null);

            MiResponse answer = gdb.Session.ExecuteCliCommand("info line main");
            Assert.True(answer.Succeeded);
            Assert.Equal(new[] { "Line 9 of \"demo.c\" starts at address 0x73c." }, answer.OutputLines);
            Assert.Equal(new[] { "warning: stale" }, answer.ErrorLines);

            // These answers carry no "(gdb)" prompt, so the result record alone ends the command.
            // An "^error" answer makes GetGdbSetting give null.
            Assert.Equal("off", gdb.Session.GetGdbSetting("confirm"));
            Assert.Null(gdb.Session.GetGdbSetting("nonsense"));
        }

        [Fact]
        public void CommandsSentTogetherGetTheirAnswersInTheOrderSent()
        {
            var sent = new List<string>();
            var gdb = Start(c =>
            {
                // Only tokened commands are recorded; the rest take the default answer.
                if (!char.IsDigit(c[0]))
                    return null;
                // Each answer is prefixed with the first four characters of its command as its
                // token, so the test relies on tokens of that length. Nothing comes back until
                // both commands have been sent.
                sent.Add(c);
                // Both answers come after the second command, the later one first.
                return sent.Count < 2 ? new string[0] : new[] { sent[1].Substring(0, 4) + "^done,value=\"2\"", sent[0].Substring(0, 4) + "^error,msg=\"No symbol\"" };
            });

            MiResponse[] answers = gdb.Session.ExecuteParallelCommands(new[] { "-data-evaluate-expression a", "-data-evaluate-expression b" });
            // Results come back in the order sent, a's error first, though b's answer arrived
            // first.
            Assert.Equal(new[] { "^error,msg=\"No symbol\"", "^done,value=\"2\"" }, answers.Select(a => a.RawOutput));
            Assert.Throws<ArgumentException>(() => gdb.Session.ExecuteParallelCommands(new[] { "-exec-continue" }));
            Assert.Throws<ArgumentException>(() => gdb.Session.ExecuteParallelCommands(new[] { "info frame" }));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WaitingCommandGetsNoAnswerWhenGdbExitsOrIsGivenUp(bool terminate)
        {
            var gdb = Start(c => c == "-target-select remote :1" ? new string[0] : null);
            // Start's commands have already set Sent; without this reset the other thread would
            // end the session before -target-select goes out.
            gdb.Sent.Reset();
            var other = new Thread(() =>
            {
                gdb.Sent.WaitOne();
                if (terminate)
                    gdb.Session.Terminate();
                else
                    gdb.Session.OnPipeClosed(gdb, 1);
            });
            other.Start();

            // The empty reply leaves -target-select unanswered, so this call blocks until the
            // other thread ends the session.
            Assert.Null(gdb.Session.ExecuteCommand("-target-select remote :1"));
            other.Join();
            Assert.Null(gdb.Session.ExecuteCommand("-gdb-show confirm"));
            // Closing the pipe marks gdb as exited without disposing the transport, while
            // Terminate disposes it without setting HasGdbExited.
            Assert.Equal(!terminate, gdb.Session.HasGdbExited);
            Assert.Equal(terminate, gdb.Disposed);
        }

        // A console command that waits for more input (">") is handed to the handler, whose
        // lines go to the debugger; the answer that follows ends the command.
        [Fact]
        public void PromptOfAnInteractiveCommandIsAnsweredByTheHandler()
        {
            var sent = new List<string>();
            // The ">" line is a prompt with no result record, so the command stays pending until
            // the handler's lines bring an answer.
            var gdb = Start(c => { sent.Add(c); return c == "commands 2" ? new[] { ">" } : null; });
            // WriteCommand goes through Send, so "end" takes the default "^done" that completes
            // "commands 2".
            gdb.Session.PendingCommandHandled += (session, command, channel) =>
            {
                channel.WriteCommand("silent");
                channel.WriteCommand("end");
            };

            MiResponse answer = gdb.Session.ExecuteConsoleCommand(null, "commands 2");
            Assert.True(answer.Succeeded);
            Assert.Equal(new[] { "commands 2", "silent", "end" }, sent.Skip(sent.Count - 3));
        }

        [Theory]
        [InlineData("# note", null)]
        [InlineData("-data-evaluate-expression 1", "-data-evaluate-expression 1")]
        [InlineData("info registers", "info registers")]
        [InlineData("-exec-continue", "signal SIGUSR1")]
        public void UserCommandsGoByTheirFormAndAContinueDeliversThePendingSignal(string typed, string command)
        {
            var sent = new List<string>();
            var gdb = Start(c => { sent.Add(c); return c.StartsWith("signal") ? new[] { "^running", "(gdb)" } : null; });
            gdb.Session.SetPendingSignal("SIGUSR1");
            // Clearing here leaves only what ExecuteUserCommand sends.
            sent.Clear();

            MiResponse answer = gdb.Session.ExecuteUserCommand(typed);
            // A "#" line sends nothing and gives a null answer. SingleOrDefault also fails the
            // test if more than one command went out.
            Assert.Equal(command != null, answer != null);
            Assert.Equal(command, sent.SingleOrDefault());
        }
    }
}
