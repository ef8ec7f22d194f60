using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// A manual-reset event that becomes signalled when a given process exits. A build started on
/// behalf of a parent process takes it as its cancellation signal, so the build stops once the
/// parent is gone.
/// </summary>
internal class ProcessWaitHandle : EventWaitHandle
{
    private readonly Process _Process;

    public ProcessWaitHandle(Process process)
        : base(false, EventResetMode.ManualReset)
    {
        if (process == null)
            throw new ArgumentNullException("process");

        _Process = process;
        _Process.EnableRaisingEvents = true;
        _Process.Exited += OnProcessExited;

        // The process may have exited before the handler was attached; its Exited event then
        // never comes, so the state is checked once here.
        if (_Process.HasExited)
            Set();
    }

    private void OnProcessExited(object sender, EventArgs e)
    {
        try
        {
            Set();
        }
        catch (ObjectDisposedException)
        {
            // The handle was disposed before the process exited; nobody waits on it any more.
        }
    }

    protected override void Dispose(bool explicitDisposing)
    {
        if (explicitDisposing)
            _Process.Exited -= OnProcessExited;
        base.Dispose(explicitDisposing);
    }
}
