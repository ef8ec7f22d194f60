/// <summary>
/// Helpers for interrupting console processes. They can rewrite a start info so a launcher runs the
/// target, and signal break or terminate through named semaphores. The handlers warn an
/// IInterruptTarget when a process reacts badly to an interrupt. A handler is driven by its caller
/// reporting OnSignalSent and then the later events, and it is ended by Dispose.
/// </summary>
public static class ConsoleInterrupts {
    /// <summary>
    /// Makes the launcher the executable and moves the old file name to the front of the arguments.
    /// Example: FileName my tool.exe, Arguments -q and background true give Arguments /b "my
    /// tool.exe" -q. When launcher or startInfo is null, nothing changes and the method returns
    /// false.
    /// </summary>
    public static bool PrependLauncher(string launcher, bool background, System.Diagnostics.ProcessStartInfo startInfo) {
        if (launcher == null || startInfo == null) {
            return false;
        }
        string target = startInfo.FileName;
        // Wraps a path containing spaces in quotes unless it already starts with one, so the
        // launcher reads it as a single argument.
        if (target.IndexOf(' ') != -1 && !target.StartsWith("\"")) {
            target = "\"" + target + "\"";
        }
        if (background) {
            target = "/b " + target;
        }
        startInfo.Arguments = target + " " + startInfo.Arguments;
        startInfo.FileName = launcher;
        return true;
    }
    /// <summary>
    /// Releases one count on a named semaphore built from the process id; constructing a named
    /// semaphore opens the existing one if there is one. Any exception yields false.
    /// </summary>
    public static bool SendBreakSignal(int processId) {
        try {
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, int.MaxValue, string.Format("VisualGDBAgent_Break_{0}", processId));
            semaphore.Release();
            semaphore.Close();
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// Same mechanism as SendBreakSignal, with the terminate name.
    /// </summary>
    public static bool SendTerminateSignal(int processId) {
        try {
            System.Threading.Semaphore semaphore = new System.Threading.Semaphore(0, int.MaxValue, string.Format("VisualGDBAgent_Terminate_{0}", processId));
            semaphore.Release();
            semaphore.Close();
            return true;
        } catch {
            return false;
        }
    }
    public static ConsoleInterrupts.IInterruptHandler CreateInterruptHandler(bool useCtrlBreak, ConsoleInterrupts.IInterruptTarget target) {
        if (useCtrlBreak) {
            return new ConsoleInterrupts.CtrlBreakInterruptHandler(target);
        }
        return new ConsoleInterrupts.CtrlCInterruptHandler(target);
    }
    /// <summary>
    /// Warns once if a Ctrl-C signal stays unacknowledged for more than ResponseTimeout
    /// milliseconds.
    /// </summary>
    private class CtrlCInterruptHandler : ConsoleInterrupts.IInterruptHandler {
        private const int ResponseTimeout = 3000;
        private bool signalPending;
        private System.DateTime signalTime;
        private ConsoleInterrupts.IInterruptTarget target;
        private System.Threading.ManualResetEvent disposed = new System.Threading.ManualResetEvent(false);
        public CtrlCInterruptHandler(ConsoleInterrupts.IInterruptTarget target) {
            this.target = target;
            // Each handler starts its own watchdog thread, which runs until Dispose sets the
            // disposed event or a warning is issued.
            new System.Threading.Thread(MonitorResponse).Start();
        }
        private void MonitorResponse() {
            try {
                // Checks once per second, so a warning comes between about 3 and 4 seconds after
                // the signal: elapsed time must exceed 3000 ms at one of the polls.
                while (!disposed.WaitOne(1000, false)) {
                    if (signalPending && (System.DateTime.Now - signalTime).TotalMilliseconds > ResponseTimeout) {
                        target.ReportWarning(ConsoleInterrupts.InterruptSignal.CtrlC, "Warning: a process is not responding to the Ctrl-C event sent by " + target.ProjectName + ".\r\nPlease try switching to Ctrl-Break events in " + target.ProjectName + " project properties.");
                        // Ends the thread after the first warning, so this handler never warns
                        // twice.
                        return;
                    }
                }
            } catch {
            }
        }
        public void OnSignalSent() {
            signalPending = true;
            // A repeated send restarts the timeout from the newest signal.
            signalTime = System.DateTime.Now;
        }
        public void OnHandlerFinished() {
        }
        public void OnProcessExited() {
        }
        public void OnSignalAcknowledged() {
            signalPending = false;
        }
        public void Dispose() {
            disposed.Set();
        }
    }
    /// <summary>
    /// Warns when the process exits within EarlyExitThreshold milliseconds of the signal and
    /// OnHandlerFinished was not called first. Example: an exit 100 ms after OnSignalSent warns,
    /// and an exit at 300 ms does not.
    /// </summary>
    private class CtrlBreakInterruptHandler : ConsoleInterrupts.IInterruptHandler {
        private System.DateTime signalTime;
        private bool handlerFinished;
        private ConsoleInterrupts.IInterruptTarget target;
        private const int EarlyExitThreshold = 250;
        public CtrlBreakInterruptHandler(ConsoleInterrupts.IInterruptTarget target) {
            this.target = target;
        }
        public void OnSignalSent() {
            signalTime = System.DateTime.Now;
        }
        public void OnProcessExited() {
            // If OnSignalSent was never called, signalTime is the default DateTime, so the elapsed
            // time is huge and no warning fires.
            if (!handlerFinished && (System.DateTime.Now - signalTime).TotalMilliseconds < EarlyExitThreshold) {
                target.ReportWarning(ConsoleInterrupts.InterruptSignal.CtrlBreak, "Warning: a process terminated shortly after " + target.ProjectName + " sent a Ctrl-Break event.\r\nPlease try switching to Ctrl-C events in " + target.ProjectName + " project properties.");
            }
        }
        public void OnSignalAcknowledged() {
        }
        public void Dispose() {
        }
        public void OnHandlerFinished() {
            handlerFinished = true;
        }
    }
    public enum InterruptSignal {
        CtrlBreak,
        CtrlC
    }
    /// <summary>
    /// Event sink for one interrupt. The Ctrl-C handler uses OnSignalSent, OnSignalAcknowledged and
    /// Dispose, while the Ctrl-Break handler uses OnSignalSent, OnProcessExited and
    /// OnHandlerFinished.
    /// </summary>
    public interface IInterruptHandler : System.IDisposable {
        void OnSignalSent();
        void OnProcessExited();
        void OnSignalAcknowledged();
        void OnHandlerFinished();
    }
    /// <summary>
    /// Receives the warnings; ProjectName is inserted twice into each message text.
    /// </summary>
    public interface IInterruptTarget {
        string ProjectName { get; }
        void ReportWarning(ConsoleInterrupts.InterruptSignal signal, string message);
    }
}
