/*
 * Shows a modal window while a DirectoryScanJob collects source files, and hands the job's result
 * to the caller. The job starts once the window content is rendered. Its Completed callback,
 * posted to the UI dispatcher, either closes the dialog with a result or keeps the window open to
 * show the log. Cancel aborts the job.
 */
using GalleRio;
using System;
using System.Collections.Generic;
using System.Windows;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class DirectoryEnumerationWindow : Window
	{
		private readonly DirectoryScanJob _Builder;
		internal DirectoryEnumerationWindow(DirectoryScanJob builder)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			DataContext = _Builder = builder;
			builder.Completed += Builder_Completed;
		}

		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);
			// A job that has already finished is not started again.
			if (!_Builder.Finished)
				_Builder.Start();
		}

		public static VirtualDirRecord FindSourcesInDir(string dir, bool includeMakeFiles = false, List<string> explicitSubdirList = null, string[] fileMasks = null, bool ignoreTemporaryCmakeFiles = false)
		{
			var wnd = new DirectoryEnumerationWindow(new DirectoryScanJob(dir, includeMakeFiles, explicitSubdirList, fileMasks, ignoreTemporaryCmakeFiles));
			// Only a true dialog result returns the job's result; a failure, a cancel or simply
			// closing the window returns null.
			if (HostHelpers.ShowWindowDialog(wnd) == true)
				return wnd._Builder.Result;
			return null;
		}

		private void Builder_Completed(Exception ex)
		{
			HostHelpers.TryPostToDispatcher(() =>
			{
				progress.Maximum = 1;
				progress.Value = 1;
				progress.IsIndeterminate = false;
				if (ex == null)
				{
					// When there are warnings, the window stays open with an OK button so the log
					// can be read before confirming.
					if (_Builder.ShowLogOnSuccess)
					{
						bar.OKButtonVisibility = Visibility.Visible;
						MessageDialogs.ShowWarning("Directory import completed with warnings. Please examine the import log for details.");
					}
					else
						DialogResult = true;
				}
				else
				{
					// A ThreadAbortException is not shown as an error; the dialog closes with
					// false unless the log is meant to stay visible.
					if (!(ex is System.Threading.ThreadAbortException))
						MessageDialogs.HandleException(ex);
					if (!_Builder.ShowLogOnSuccess)
						DialogResult = false;
				}
			});
		}

		private void OKCancelBar_CancelClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				_Builder.Abort();
			}
			catch(Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}
}
