using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Wait handles for processes, so that a wait can end on a process exiting as well as on other
/// events (WaitHandle.WaitAny).
/// </summary>
public static class ProcessWaitHandles
{
	/// <summary>
	/// A handle that is signaled once the process has exited. It shares the process handle, so it
	/// must not outlive the Process object.
	/// </summary>
	public static WaitHandle GetExitHandle(Process process)
	{
		return new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, false) };
	}
}
