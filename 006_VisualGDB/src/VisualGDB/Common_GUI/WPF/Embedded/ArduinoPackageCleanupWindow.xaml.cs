/*
 * Lists outdated packages, lets the user check the ones to remove, and deletes them when OK is
 * pressed. The array passed in serves both as the data context and as the source of the selection,
 * read through each item's IsChecked. Deletion runs through the host's Execute with one task name
 * per selected package. Each package's success or failure is reported as a separate task
 * completion.
 */
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF.Embedded;

namespace VisualGDB.Common_GUI.WPF.Embedded
{
	/// <summary>
	/// Interaction logic for ArduinoPackageCleanupWindow.xaml
	/// </summary>
	internal partial class ArduinoPackageCleanupWindow : System.Windows.Window
	{
		private readonly PackageIndex.OutdatedPackage[] _Items;

		public ArduinoPackageCleanupWindow(PackageIndex.OutdatedPackage[] items)
		{
			InitializeComponent();

			this.DataContext = _Items = items;

			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}

		private void OpenLocation_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// The folder opens only when the clicked element's data context is a package and that
			// package's folder still exists.
			if (((sender as System.Windows.FrameworkElement)?.DataContext as PackageIndex.OutdatedPackage) is PackageIndex.OutdatedPackage op && System.IO.Directory.Exists(op.Location))
				System.Diagnostics.Process.Start(op.Location);
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				var selectedItems = _Items.ArrayWhere(i => i.IsChecked);
				// The names are built in the same order as selectedItems, so each name lines up
				// with one ReportTaskCompletion call below.
				var taskNames = selectedItems.ArraySelect(p => "Deleting " + p.Name + " " + p.Version + "...");

				HostHelpers.AppServices.Execute<int>(progressReporter =>
				{
					var errorCount = 0;
					foreach (var pkg in selectedItems)
						try
						{
							// A folder that is already gone still counts as a successful deletion.
							if (System.IO.Directory.Exists(pkg.Location))
								PackageDownloader.DeleteDirectory(pkg.Location);
							progressReporter.ReportTaskCompletion(true);

						}
						catch (System.Exception ex)
						{
							// A failure on one package does not stop the loop. The full exception
							// text is written to the log one line at a time.
							errorCount++;
							progressReporter.ReportTaskCompletion(false);
							foreach (var line in ex.ToString().Split('\n'))
								progressReporter.AppendLogLine(line.TrimEnd());
						}

					// The exception is thrown only after every selected package has been
					// attempted, so the whole operation reports failure once.
					if (errorCount > 0)
						throw new System.Exception("Failed to delete some directories. Please review the error log for details.");
					else
						return 0;
				}, "Removing old packages...", new ErrorHandler2(MessageDialogs.ReportAndFlag), taskNames);
			}
			catch
			{
				// An exception from Execute cancels the OK click, which keeps the window open.
				e.Cancel = true;
			}
		}
	}
}
