/*
 * Runs CMake in server mode through a bash login shell found under the given directory, and
 * exposes it as a ServerClientBase line channel. Replies are read synchronously from stdout,
 * requests are written to stdin, and stderr lines are forwarded to ReportOutput.
 * WaitForInputDataInBackground must run first because it starts the process that the other methods
 * use. A nonzero exit code reaches ErrorOccurred subscribers, unless AbortWaitForInputData (also
 * reached through Dispose) already killed the process.
 */
using System;
using System.Diagnostics;
using ZalmeZa.Commands;

class CMakeServerProcess : ServerClientBase, IDisposable
{
    private Process m_Process;
    private Action<Exception> UnhandledError;
    private bool m_Disposed;
    public CMakeServerProcess(string mintty, string commandLine, ModifiedEnvirionment env)
    {
        m_Process = new Process();
        m_Process.StartInfo.FileName = mintty + @"\bin\bash.exe";
        // Backslashes become forward slashes for bash; "-E server" selects CMake's server mode.
        m_Process.StartInfo.Arguments = $@"--login -c ""{commandLine.Replace('\\', '/')} -E server --experimental --debug";
        m_Process.StartInfo.UseShellExecute = false;
        m_Process.StartInfo.RedirectStandardError = true;
        m_Process.StartInfo.RedirectStandardOutput = true;
        m_Process.StartInfo.RedirectStandardInput = true;
        m_Process.StartInfo.CreateNoWindow = true;
        // Without this the Exited handler would never be raised.
        m_Process.EnableRaisingEvents = true;
        m_Process.ErrorDataReceived += M_Process_ErrorDataReceived;
        m_Process.Exited += M_Process_Exited;
    }

    private void M_Process_Exited(object sender, EventArgs e)
    {
        // A killed process exits with a nonzero code, so this guard keeps a deliberate abort from
        // being reported as an error.
        if(m_Disposed)
            return;

        try
        {
            // Throwing inside the try lets one handler cover both the nonzero code and a failure
            // to read ExitCode.
            if (m_Process.ExitCode != 0)
                throw new Exception("CMake exited with code " + m_Process.ExitCode);
        }
        catch (Exception ex)
        {
            UnhandledError?.Invoke(ex);
        }
    }

    private void M_Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        // A null line marks the end of the stderr stream.
        if (e.Data != null)
            ReportOutput(e.Data, true);
    }

    public event Action<Exception> ErrorOccurred
    {
        add
        {
            Action<Exception> oldValue, newValue;
            // Lock-free add: if another thread swapped the delegate between the read and the
            // exchange, the combine is retried on the new value.
            do
            {
                oldValue = this.UnhandledError;
                newValue = (Action<Exception>)Delegate.Combine(oldValue, value);
            } while (System.Threading.Interlocked.CompareExchange(ref this.UnhandledError, newValue, oldValue) != oldValue);

        }
        remove
        {
            Action<Exception> oldValue, newValue;
            do
            {
                oldValue = this.UnhandledError;
                newValue = (Action<Exception>)Delegate.Remove(oldValue, value);
            } while (System.Threading.Interlocked.CompareExchange(ref this.UnhandledError, newValue, oldValue) != oldValue);
        }
    }

    public override void Dispose()
    {
        AbortWaitForInputData();
    }

    public override string ReadLine()
    {
        return m_Process.StandardOutput.ReadLine();
    }

    public override void SynchronousWriteLine(string strData)
    {
        // The text is written as given, with no line terminator appended.
        m_Process.StandardInput.Write(strData);
    }

    public override void WaitForInputDataInBackground()
    {
        m_Process.Start();
        // Asynchronous stderr reading can only begin once the process has started.
        m_Process.BeginErrorReadLine();
    }

    public override void AbortWaitForInputData()
    {
        // Set before the kill so the resulting Exited event is ignored.
        m_Disposed = true;
        // Failures are swallowed, for example HasExited throwing when the process was never
        // started.
        try
        {
            if(!m_Process.HasExited)
                m_Process.Kill();
        }
        catch
        {
        }
    }
}
