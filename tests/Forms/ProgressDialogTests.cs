/*
 * Checks ProgressDialog, which runs modally until the task it was given ends. It closes itself
 * when the task finishes. IsClosing reports whether the dialog was closed before that. A failed
 * task's exception does not reach Application.ThreadException.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Core.Tests.Forms
{
	public class ProgressDialogTests
	{
		// A task that ends at once never shows the dialog (it stays clipped to nothing); one that
		// runs longer than half a second becomes visible until it ends.
		[Theory]
		[InlineData(0, true)]
		[InlineData(1500, false)]
		public void DialogShowsForLongTasksAndClosesWhenTheTaskEnds(int taskMilliseconds, bool stayedHidden)
		{
			var clock = Stopwatch.StartNew();
			using (var cancel = new CancellationTokenSource())
			using (var dialog = new ProgressDialog(Task.Delay(taskMilliseconds), "Copying files...", cancel))
			{
				bool? hiddenAtClose = null;
				// The check runs in FormClosed, while the dialog's Region still shows whether it
				// was ever revealed.
				dialog.FormClosed += (s, e) => hiddenAtClose = dialog.Region != null;
				dialog.ShowDialog();
				// At least the task's length must pass, so the dialog did not close early, and the
				// 30-second cap catches a hang.
				Assert.InRange(clock.ElapsedMilliseconds, taskMilliseconds, 30000);
				Assert.Equal(stayedHidden, hiddenAtClose);
				// The task ended first, so the dialog does not report an early close.
				Assert.False(dialog.IsClosing);
			}
		}

		[Fact]
		public void ClosingBeforeTheTaskEndsIsReported()
		{
			using (var cancel = new CancellationTokenSource())
			using (var dialog = new ProgressDialog(new TaskCompletionSource<bool>().Task, "Copying files...", cancel))
			{
				// BeginInvoke defers Close until ShowDialog's message loop is running.
				dialog.Shown += (s, e) => dialog.BeginInvoke((System.Action)dialog.Close);
				dialog.ShowDialog();
				Assert.True(dialog.IsClosing);
			}
		}

		[Fact]
		public void FailedTaskClosesTheDialogAndLeavesTheErrorToTheCaller()
		{
			System.Exception escaped = null;
			System.Threading.ThreadExceptionEventHandler onThreadException = (s, e) => escaped = e.Exception;
			System.Windows.Forms.Application.ThreadException += onThreadException;
			try
			{
				using (var cancel = new CancellationTokenSource())
				using (var dialog = new ProgressDialog(Task.FromException(new System.InvalidOperationException("Build failed")), "Copying files...", cancel))
				using (var timeout = new System.Windows.Forms.Timer { Interval = 10000 })
				{
					timeout.Tick += (s, e) => dialog.Close();
					timeout.Start();
					dialog.ShowDialog();
					Assert.Null(escaped);
					// IsClosing false shows that the task's failure closed the dialog, not the
					// timer.
					Assert.False(dialog.IsClosing);
				}
			}
			finally
			{
				System.Windows.Forms.Application.ThreadException -= onThreadException;
			}
		}
	}
}
