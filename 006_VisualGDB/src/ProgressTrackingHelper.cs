using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Runs a long operation while the user sees that it is under way.
/// </summary>
internal static class ProgressTrackingHelper
{
	/// <summary>
	/// Off the UI thread (one with no dispatcher and no message loop) the action runs right on the
	/// calling thread. On the UI thread it runs on a worker while a progress dialog keeps the UI
	/// responsive; closing the dialog before the end calls abortAction when aborting is enabled.
	/// Either way the call returns once the action has ended, and an exception of the action is
	/// thrown again to the caller.
	/// </summary>
	public static void RunSynchronouslyOrAsynchronouslyOnMainThread(ThreadStart action, string operationName, string initialText, bool enableAbortButton, ThreadStart abortAction)
	{
		if (!Application.MessageLoop && System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread) == null)
		{
			action();
			return;
		}

		ExceptionDispatchInfo error = null;
		Task task = Task.Run(() =>
		{
			try { action(); }
			catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
		});
		using (var cancel = new CancellationTokenSource())
		using (var dialog = new ProgressDialog(task, initialText ?? operationName, cancel))
		{
			dialog.Text = operationName ?? dialog.Text;
			dialog.ControlBox = enableAbortButton;
			dialog.ShowDialog();
			if (dialog.IsClosing && enableAbortButton)
			{
				cancel.Cancel();
				abortAction?.Invoke();
			}
		}
		task.Wait();
		error?.Throw();
	}
}
