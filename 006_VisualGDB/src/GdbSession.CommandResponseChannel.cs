using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

public partial class GdbSession {
    /// <summary>
    /// Collects the debugger's answer to the one command in progress: the console and log stream
    /// lines it prints, and the result record (^done, ^error...) that ends it. LLDB's interface may
    /// print a CLI command's console output after the result record, so with LLDB the answer ends
    /// at the prompt that follows the result record.
    /// </summary>
    private class CommandResponseChannel : CommandChannel {
        private static readonly MiOutputLexer StreamLexer = new MiResultParser().Lexer;

        private readonly IConnection connection;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private readonly List<string> outputLines = new List<string>();
        private readonly List<string> errorLines = new List<string>();
        private readonly StringBuilder partialLine = new StringBuilder();
        private string result;
        private bool endsAtPrompt;
        private bool cancelled;

        public CommandResponseChannel(object context, bool isLldb, IConnection connection) {
            this.connection = connection;
            this.Restart(context, isLldb);
        }

        /// <summary>Makes the channel ready for the next command.</summary>
        public void Restart(object context, bool isLldb) {
            lock (this) {
                this.Context = context;
                this.endsAtPrompt = isLldb;
                this.outputLines.Clear();
                this.errorLines.Clear();
                this.partialLine.Clear();
                this.result = null;
                this.cancelled = false;
                this.done.Reset();
            }
        }

        public override void ProcessOutput(string line, ref string text) {
            lock (this) {
                if (this.done.WaitOne(0)) {
                    return;
                }
                if (line.StartsWith("(gdb)")) {
                    if (this.result != null) {
                        this.done.Set();
                    }
                    return;
                }
                switch (line[0]) {
                case '^':
                    this.result = line;
                    if (!this.endsAtPrompt) {
                        this.done.Set();
                    }
                    break;
                case '~':
                    this.AddConsoleText(StreamText(line));
                    break;
                case '&':
                    this.errorLines.Add(StreamText(line).TrimEnd('\n'));
                    break;
                case '@':
                case '*':
                case '=':
                    break;
                default:
                    // Bare lines such as the ">" prompt of a command that waits for more input.
                    this.outputLines.Add(line);
                    break;
                }
            }
        }

        private void AddConsoleText(string text) {
            this.partialLine.Append(text);
            string buffered = this.partialLine.ToString();
            int end = buffered.LastIndexOf('\n');
            if (end == -1) {
                return;
            }
            this.outputLines.AddRange(buffered.Substring(0, end).Split('\n'));
            this.partialLine.Clear();
            this.partialLine.Append(buffered.Substring(end + 1));
        }

        // The text of a stream record (~"..." or &"...") with its escapes decoded.
        private static string StreamText(string line) {
            bool hasErrors = false;
            MiOutputLexer.Token[] tokens = StreamLexer.Tokenize(line.Substring(1), ref hasErrors, false, true);
            if (tokens != null && tokens.Length == 1 && tokens[0].Kind == MiOutputLexer.TokenKind.g) {
                return tokens[0].Text;
            }
            return line.Substring(1);
        }

        public override bool WaitFor(int timeout) {
            return this.done.WaitOne(timeout, false);
        }

        /// <summary>The console lines so far; a line not ended yet (such as a prompt) comes last.</summary>
        public override string[] OutputLines {
            get {
                lock (this) {
                    List<string> lines = new List<string>(this.outputLines);
                    if (this.partialLine.Length > 0) {
                        lines.Add(this.partialLine.ToString());
                    }
                    return lines.ToArray();
                }
            }
        }

        public override EventWaitHandle CompletionHandle {
            get {
                return this.done;
            }
        }

        public override void Cancel() {
            lock (this) {
                this.cancelled = true;
                this.done.Set();
            }
        }

        public override void Complete() {
            this.done.Set();
        }

        public override void WriteCommand(string command) {
            this.connection.Send(command);
        }

        /// <summary>
        /// The answer to the command; null when no result record came (the command was cancelled
        /// or the debugger exited).
        /// </summary>
        public MiResponse TakeResponse() {
            lock (this) {
                if (this.result == null || this.cancelled) {
                    return null;
                }
                MiResponse response = new MiResponse { RawOutput = this.result };
                response.OutputLines.AddRange(this.OutputLines);
                response.ErrorLines.AddRange(this.errorLines);
                return response;
            }
        }
    }
}
