using System;
using System.Threading;

/// <summary>
/// Resuming the target from the embedded session start code: a plain continue whose result is
/// not checked, a break-in followed by a continue off the caller's thread (asynchronous attach),
/// and leaving a long-running console command when its progress window is aborted.
/// </summary>
public partial class DebuggerSession
{
    /// <summary>
    /// Continues the target (-exec-continue, all threads in non-stop mode). The caller does not
    /// check the result; a failure is passed to onError when one is given.
    /// </summary>
    public void ContinueExecution(Action<string> onError)
    {
        string error;
        if (!ResumeContinue(out error))
            onError?.Invoke(error ?? "Failed to continue the target");
    }

    /// <summary>
    /// For a target attached while it may still be running: on a worker thread, breaks in
    /// (waiting for the target to stop) and then continues it, so the caller is not held up.
    /// </summary>
    public void InterruptAndContinueAsynchronously()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                if (HasGdbExited)
                    return;
                RequestBreakIn(false);
                ContinueExecution(null);
            }
            catch (Exception ex)
            {
                LogError("failed to resume the target after attaching: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Stops waiting for a console command that is still running (for example one whose progress
    /// window the user aborted), so that gdb takes machine-interface commands again. Nothing is
    /// done when no command is pending.
    /// </summary>
    public void EnterMIModeIfNeeded()
    {
        if (HasGdbExited)
            return;
        CancelPendingCommands();
    }
}
