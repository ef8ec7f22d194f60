/// <summary>
/// Starts a process with redirected stdout and stderr and collects their lines on two pump threads,
/// optionally passing each line to a callback. The constructor launches the process and both pumps
/// at once. Each pump fills its own list and sets its own done event when it ends. GetResult waits
/// for both events, and Stop can release that wait from another thread.
/// </summary>
public class ProcessRunner {
    private System.Diagnostics.Process process;
    private ProcessRunner.OutputCallback callback;
    private bool stopped;
    private System.Threading.Thread stderrThread;
    private System.Threading.Thread stdoutThread;
    private System.Threading.ManualResetEvent stdoutDone = new System.Threading.ManualResetEvent(false);
    private System.Threading.ManualResetEvent stderrDone = new System.Threading.ManualResetEvent(false);
    private System.Collections.Generic.List<string> outputLines = new System.Collections.Generic.List<string>();
    private System.Collections.Generic.List<string> errorLines = new System.Collections.Generic.List<string>();

    /// <summary>
    /// Throws IOException before the callback or the start if workingDirectory is given but does
    /// not exist.
    /// </summary>
    public ProcessRunner(string fileName, string arguments, string workingDirectory = null, ZalmeZa.Commands.ModifiedEnvirionment environment = null, ProcessRunner.OutputCallback callback = null, bool redirectInput = false) {
        this.callback = callback;
        process = new System.Diagnostics.Process();
        process.StartInfo.FileName = fileName;
        process.StartInfo.Arguments = arguments;
        if (environment != null) {
            foreach (ZalmeZa.Commands.ModifiedEnvirionment.Record record in environment.Records) {
                // Each value has %VAR% references expanded against the current environment and
                // overwrites any inherited variable of the same name.
                process.StartInfo.EnvironmentVariables[record.VariableName] = System.Environment.ExpandEnvironmentVariables(record.Value);
            }
        }
        // Needed for stream redirection and for StartInfo.EnvironmentVariables to take effect.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WorkingDirectory = workingDirectory;
        if (workingDirectory != null && !System.IO.Directory.Exists(workingDirectory)) {
            throw new System.IO.IOException("Cannot launch " + fileName + " " + arguments + " in " + workingDirectory + ": directory does not exist");
        }
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardInput = redirectInput;
        if (this.callback != null) {
            this.callback(ProcessRunner.MessageKind.Command, fileName + " " + arguments);
        }
        process.Start();
        stdoutThread = new System.Threading.Thread(PumpStream);
        stderrThread = new System.Threading.Thread(PumpStream);
        // Both streams are read concurrently, so neither pipe can fill up and stall the child
        // while the other is being read.
        stdoutThread.Start(new ProcessRunner.StreamPumpState { reader = process.StandardOutput, lines = outputLines, done = stdoutDone });
        stderrThread.Start(new ProcessRunner.StreamPumpState { reader = process.StandardError, lines = errorLines, done = stderrDone });
    }

    public System.Collections.Generic.List<string> ErrorLines {
        get {
            return errorLines;
        }
    }

    public int ExitCode {
        get {
            return process.ExitCode;
        }
    }

    private void PumpStream(object state) {
        ProcessRunner.StreamPumpState pumpState = (ProcessRunner.StreamPumpState)state;
        try {
            while (!pumpState.reader.EndOfStream) {
                string line = pumpState.reader.ReadLine();
                if (line == null) {
                    return;
                }
                // Runs on the pump thread, and stderr lines are also tagged Output.
                if (callback != null) {
                    callback(ProcessRunner.MessageKind.Output, line);
                }
                pumpState.lines.Add(line);
            }
        } finally {
            // Sets the event on end of stream, on a null line or on an exception, so GetResult is
            // not left waiting on that pump.
            pumpState.done.Set();
        }
    }

    /// <summary>
    /// Waits for each handle in turn, so one call can take up to twice the timeout (200 ms at 100).
    /// </summary>
    private bool WaitBoth(System.Threading.WaitHandle first, System.Threading.WaitHandle second, int timeout) {
        if (!first.WaitOne(timeout, false)) {
            return false;
        }
        if (!second.WaitOne(timeout, false)) {
            return false;
        }
        return true;
    }

    public System.Collections.Generic.List<string> GetResult(bool waitForExit = true, bool outputOnly = false) {
        // If the process has exited more than 300 ms ago and a pump is still blocked, both pumps
        // are aborted and the events set. Errors from this are ignored.
        while (!WaitBoth(stdoutDone, stderrDone, 100)) {
            if (process.HasExited) {
                System.TimeSpan sinceExit = System.DateTime.Now - process.ExitTime;
                if (sinceExit.TotalMilliseconds > 300) {
                    try {
                        stdoutThread.Abort();
                        stderrThread.Abort();
                        stdoutDone.Set();
                        stderrDone.Set();
                    } catch {
                    }
                    break;
                }
            }
        }
        // After Stop, the result is null even if output was collected.
        if (stopped) {
            return null;
        }
        // With waitForExit, a nonzero exit code gives null. Without it, whatever has been read so
        // far is returned and the process may still be running.
        if (waitForExit) {
            process.WaitForExit();
            if (callback != null) {
                callback(ProcessRunner.MessageKind.Exit, string.Format("Command exited with code {0}", process.ExitCode));
            }
            if (process.ExitCode != 0) {
                return null;
            }
        }
        // Puts all stdout lines first and then the stderr lines, not in the order they arrived.
        System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
        result.AddRange(outputLines);
        if (!outputOnly) {
            result.AddRange(errorLines);
        }
        return result;
    }

    /// <summary>
    /// stopped is set before the events, so a GetResult woken by this call returns null. Kill
    /// errors are ignored.
    /// </summary>
    public void Stop(bool kill) {
        stopped = true;
        if (kill) {
            try {
                process.Kill();
            } catch (System.Exception) {
            }
        }
        stdoutDone.Set();
        stderrDone.Set();
    }

    private class StreamPumpState {
        public System.IO.StreamReader reader;
        public System.Collections.Generic.List<string> lines;
        public System.Threading.ManualResetEvent done;
    }

    public enum MessageKind {
        Command,
        Output,
        Exit
    }

    public delegate void OutputCallback(ProcessRunner.MessageKind kind, string line);
}
