using System;
using System.Threading;

public partial class GdbSession {
    /// <summary>
    /// Collects the answers to several machine-interface commands sent at once, each prefixed with
    /// its own token (the first one given, then the next ones in order). A result record is matched
    /// to its command by the token in front of it, which is taken off so that the session reads
    /// the record as usual. The channel completes when every command has its result.
    /// </summary>
    private class ParallelResponseChannel : CommandChannel {
        private readonly ulong firstToken;
        private readonly string[] results;
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private int pending;
        private bool cancelled;

        public ParallelResponseChannel(ulong firstToken, uint count) {
            this.firstToken = firstToken;
            this.results = new string[count];
            this.pending = (int)count;
            if (count == 0) {
                this.done.Set();
            }
        }

        public override void ProcessOutput(string line, ref string text) {
            int digits = 0;
            while (digits < line.Length && char.IsDigit(line[digits])) {
                digits++;
            }
            if (digits == 0 || digits == line.Length) {
                return;
            }
            text = line.Substring(digits);
            ulong token;
            if (text[0] != '^' || !ulong.TryParse(line.Substring(0, digits), out token) || token < this.firstToken) {
                return;
            }
            ulong index = token - this.firstToken;
            lock (this) {
                if (index >= (ulong)this.results.Length || this.results[index] != null) {
                    return;
                }
                this.results[index] = text;
                if (--this.pending == 0) {
                    this.done.Set();
                }
            }
        }

        public override bool WaitFor(int timeout) {
            return this.done.WaitOne(timeout, false);
        }

        /// <summary>The result records received so far, in the order of the commands.</summary>
        public override string[] OutputLines {
            get {
                lock (this) {
                    return (string[])this.results.Clone();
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
            throw new InvalidOperationException("Commands sent together take no further input");
        }

        /// <summary>
        /// One answer per command, in the order they were sent; null for a command that got no
        /// result record, and null instead of the array when the wait was cancelled.
        /// </summary>
        public MiResponse[] TakeResponses() {
            lock (this) {
                if (this.cancelled) {
                    return null;
                }
                MiResponse[] responses = new MiResponse[this.results.Length];
                for (int i = 0; i < responses.Length; i++) {
                    if (this.results[i] != null) {
                        responses[i] = new MiResponse { RawOutput = this.results[i] };
                    }
                }
                return responses;
            }
        }
    }
}
