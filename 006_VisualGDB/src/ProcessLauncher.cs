/*
 * Runs an external program with a fixed argument prefix plus an integer, and restarts it whenever
 * it exits with a non-zero code, until it succeeds or the launcher is disposed. State moves from
 * Idle to Starting on Launch, to Completed on a zero exit, and to Terminated on Dispose. One lock
 * orders these changes between callers and the exit event.
 */
using System;
using System.Diagnostics;

internal class ProcessLauncher : IDisposable
{
	private Process process = null;
	private LaunchState state = LaunchState.Idle;
	private bool disposed = false;
	private string argumentPrefix;
    public enum LaunchState
    {
        Idle,
        Starting,
        Terminated,
        Completed
    }
	public LaunchState State
	{
		get { return state; }
	}
	private object syncRoot = new object();
	private ProcessStartInfo startInfo = new ProcessStartInfo();

	public ProcessLauncher(string fileName, string argumentPrefix)
	{
		this.startInfo.FileName = fileName;
		this.argumentPrefix = argumentPrefix;
		this.startInfo.UseShellExecute = false;
		this.startInfo.CreateNoWindow = true;
	}

	public void Launch(int argument)
	{
		lock (syncRoot)
		{
			// Launch acts only once. Any state other than Idle ignores the call.
			if (state != LaunchState.Idle)
				return;
			// The prefix is used as given, so "-p " and 42 give "-p 42".
			this.startInfo.Arguments = argumentPrefix + argument.ToString();
			this.StartProcess();
		}
	}

	private void StartProcess()
	{
		this.state = LaunchState.Starting;

		this.process = new Process();
		this.process.StartInfo = this.startInfo;
		this.process.EnableRaisingEvents = true;
		this.process.Exited += new EventHandler(this.OnProcessExited);
		this.process.Start();
	}

	private void OnProcessExited(object sender, EventArgs e)
	{
		lock (syncRoot)
		{
			if (this.process.ExitCode == 0)
			{
				this.state = LaunchState.Completed;
				return;
			}
			else if (!this.disposed)
				StartProcess();
		}
	}

	public void Dispose()
	{
		lock (syncRoot)
		{
			this.disposed = true;
			try
			{
				state = LaunchState.Terminated;
				if (!this.process.HasExited)
					this.process.Kill();
			}
			catch
			{
			}
		}
	}
}
