/// <summary>
/// Runs a command through the DeviceSession base and reports its output line by line from two
/// threads, one for each redirected stream. Each thread gets an OutputReaderState that pairs a
/// reader with the ReceiveSource tag passed to ReportLine.
/// </summary>
public class AsyncCommandRunner : DeviceSession {
    private System.Threading.Thread stderrThread;
    private System.Threading.Thread stdoutThread;

    public AsyncCommandRunner(ZalmeZa.Commands.CommandLineAction action, ControllerBase controller, string label = null, bool option = false, ConsoleInterrupts.IInterruptTarget interruptTarget = null, bool autoStart = true) : base(action, controller, label, option, interruptTarget, autoStart) {
    }
    /// <summary>
    /// Always passes true in the position where the other constructor passes autoStart.
    /// </summary>
    public AsyncCommandRunner(string command, string arguments, string workingDirectory, ZalmeZa.Commands.ModifiedEnvirionment environment, ControllerBase controller, string label = null, bool option = false, ConsoleInterrupts.IInterruptTarget interruptTarget = null) : base(command, arguments, workingDirectory, environment, controller, label, option, interruptTarget, true) {
    }
    protected override void StartReaders() {
        stdoutThread = new System.Threading.Thread(ReadStream);
        stderrThread = new System.Threading.Thread(ReadStream);
        stdoutThread.Start(new AsyncCommandRunner.OutputReaderState { reader = process.StandardOutput, source = ReceiveSource.Stdout });
        stderrThread.Start(new AsyncCommandRunner.OutputReaderState { reader = process.StandardError, source = ReceiveSource.Stderr2 });
    }
    private void ReadStream(object state) {
        AsyncCommandRunner.OutputReaderState readerState = (AsyncCommandRunner.OutputReaderState)state;
        while (!readerState.reader.EndOfStream) {
            string line = readerState.reader.ReadLine();
            if (line == null) {
                break;
            }
            // Exceptions from ReportLine are swallowed, so one failing line does not end the
            // thread and stop it draining the pipe.
            try {
                ReportLine(readerState.source, line);
            } catch {
            }
        }
    }
    /// <summary>
    /// StartReaders must have run first, since this joins the threads it creates. Joining after the
    /// process exits lets both readers report any lines still buffered.
    /// </summary>
    public override void WaitForStreams() {
        process.WaitForExit();
        stdoutThread.Join();
        stderrThread.Join();
    }
    private class OutputReaderState {
        public System.IO.StreamReader reader;
        public ReceiveSource source;
    }
}
