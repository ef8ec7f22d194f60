/*
 * Handles the buttons of a header-discovery bar. Each handler reads the IHeaderDiscoveryBarModel
 * from DataContext and, where needed, the item bound to the clicked element (a MissingHeaderFile,
 * DiscoveredIncludePath, add context or hint), then calls one model method. The three cancel
 * handlers differ only in the HeaderDiscoveryCancelMode they pass. The browse handler lets the
 * user locate a missing header and works out which search directory to add from the chosen path.
 * Error handling differs between handlers: some swallow exceptions, one reports them through
 * MessageDialogs, and the rest let them propagate.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalleRio.CppEngine;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace VisualGDB.WPF.SourceBars
{
	public partial class HeaderSearchStatePresenter : UserControl
	{
		public HeaderSearchStatePresenter()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Null when DataContext is not an IHeaderDiscoveryBarModel, so the handlers check it or
		/// use ?. and then do nothing.
		/// </summary>
		IHeaderDiscoveryBarModel Model { get { return DataContext as IHeaderDiscoveryBarModel; } }
		private void CancelSearchClicked(object sender, System.Windows.RoutedEventArgs e
	)
		{
			if (Model != null)
				Model.Cancel(HeaderDiscoveryCancelMode.StopActiveRun);
		}

		private void CancelSearchPersistentClicked(object sender, System.Windows.RoutedEventArgs e
			)
		{
			if (Model != null)
				Model.Cancel(HeaderDiscoveryCancelMode.DisableForProject);
		}

		private void BackgroundDiscoveryClicked(object sender, System.Windows.RoutedEventArgs e
	)
		{
			if (Model != null)
				Model.Cancel(HeaderDiscoveryCancelMode.RunInBackground);
		}

	    private void BrowseFileButtonClicked(object sender, System.Windows.RoutedEventArgs e)
	    {
		    var ofd = new OpenFileDialog();
		    var missing = (sender as FrameworkElement).DataContext as MissingHeaderFile;
		    var missingName = missing == null ? null : missing.Name;

		    if(missingName == null)
			    return;

		    // Splits on both separator kinds, so "sys/types.h" gives ["sys", "types.h"].
		    var parts = missingName.Split('/','\\');
		    
			if(parts.Length < 1)
				return;

			var shortName = parts[parts.Length - 1];
			// A "name|name" filter limits the dialog to files with exactly the header's file name.
			ofd.Filter = shortName + "|" + shortName;

		    if(ofd.ShowDialog() == true)
		    {
			    string expectedDir = null;
			    var nam = ofd.FileName;
			    // Peels one level off the chosen path for each include component, from last to
			    // first. Example: include "sys/types.h" and chosen "C:\inc\sys\types.h". The first
			    // pass matches "types.h" and leaves nam = C:\inc\sys. The second pass matches
			    // "sys" and sets expectedDir = C:\inc, the directory from which the include
			    // resolves.
			    foreach(var cmp in Enumerable.Reverse(parts))
			    {
				    expectedDir = Path.GetDirectoryName(nam);
				    var actual = Path.GetFileName(nam);

				    // The comparison ignores case. On any mismatch an error is shown and no
				    // directory is added.
				    if(StringComparer.InvariantCultureIgnoreCase.Compare(actual, cmp) != 0)
				    {
					    MessageBox.Show(ofd.FileName + " does not match " + missingName, "Error", MessageBoxButton.OK,
						    MessageBoxImage.Hand);
					    return;
				    }
					
					nam = expectedDir;
			    }

			    if(Model != null)
				    Model.AddNewSearchDirectory(expectedDir, false);
		    }
	    }

        void IgnoreNowClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var missing = (sender as FrameworkElement).DataContext as MissingHeaderFile;
                if (missing == null)
                    return;

                // Identical to the persistent variant below except for the false flag.
                Model?.IgnoreSourceFiles(missing.Name, false);
            }
            catch
            { }
        }

        void IgnorePersistentClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
	            var missing = (sender as FrameworkElement).DataContext as MissingHeaderFile;
				if(missing == null)
					return;

                Model?.IgnoreSourceFiles(missing.Name, true);
            }
            catch
            { }
        }

		private void GoToRelatedFolderClicked(object sender, System.Windows.RoutedEventArgs e)
		{
			var m = Model;
			var dctx = (sender as FrameworkElement).DataContext as MissingHeaderFile;

			if (m != null && dctx != null)
			{
				// Selects the first discovered include path whose original directory the missing
				// file matches, or null if none does, then switches the view to the directory
				// list.
				m.DiscoveredDirectories.SelectedEntry = m.DiscoveredDirectories.Directories.OfType<DiscoveredIncludePath>().FirstOrDefault(d => dctx.MatchesDirectory(d.Directory.OriginalDirectory));
				m.ViewMode = HeaderDiscoveryViewMode.Directories;
			}
		}

	    void GoToInclusionClicked(object sender, RoutedEventArgs e)
	    {
		    try
		    {
			    var missing = (sender as FrameworkElement).DataContext as MissingHeaderFile;
				if(missing == null || missing.InclusionPoint?.File == null)
					return;

			    // The stored line is zero-based, so 1 is added before opening the file.
			    HostHelpers.AppServices.ProjectRegistry.OpenFile(missing.InclusionPoint.File, missing.InclusionPoint.ZeroBasedLine + 1, -1, 
					ExportFlags.MaintainFocusStateAcrossModuleBorders);
		    }
		    catch
		    { }
	    }

		private void AddNewSearchDirClicked(object sender, RoutedEventArgs e)
		{
			using (var fdiag = new System.Windows.Forms.FolderBrowserDialog())
			{
				if (fdiag.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					Model?.AddNewSearchDirectory(fdiag.SelectedPath, true);
			}
		}

		private void IgnoreMissingFilesClicked(object sender, RoutedEventArgs e)
		{
			// Passes null instead of a specific file name, unlike the per-file ignore handlers.
			Model?.IgnoreSourceFiles(null, false);
		}

		private void ResetCacheClicked(object sender, RoutedEventArgs e)
		{
			Model?.ResetCacheAndRetry();
		}

		void IgnoreDirNowClicked(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				var dir = ((sender as FrameworkElement).DataContext as DiscoveredIncludePath);
				if (dir != null)
					Model?.IgnoreDirectory(dir.Directory.OriginalDirectory, false);
			}
			catch
			{ }
		}

		void IgnoreDirForProjectClicked(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				var dir = (sender as FrameworkElement).DataContext as DiscoveredIncludePath;					
				if (dir != null)
					Model?.IgnoreDirectory(dir.Directory.OriginalDirectory, true);
			}
			catch
			{ }
		}

		private void AddDirectoriesClicked(object sender, RoutedEventArgs e)
		{
			var dctx = (sender as FrameworkElement)?.DataContext as DiscoveredHeaderDirectoryAddContext;
			if (dctx != null)
				Model?.AddSelectedDirectoriesToSettings(dctx);
		}

		private void HighLevelFix_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Nothing runs if either the model or its HighLevelTip is null.
				Model?.HighLevelTip?.Execute();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void CommitSuggestionsClicked(object sender, RoutedEventArgs e)
		{
			Model?.CommitSuggestions();
		}

		private void HeaderSearchTip_Click(object sender, RoutedEventArgs e)
		{
			var ctx = (sender as FrameworkElement)?.DataContext as RemoteFileLocatorHint;
			// Runs the action attached to the clicked hint, if there is one.
			ctx?.ButtonClickAction?.Invoke();
		}
	}
}
