/*
 * Provides a window for browsing, importing, deleting and repairing the kernel symbol and source
 * releases cached for one remote host. The window hands its work to the nested ControllerImpl,
 * which is also its DataContext. Choosing a host clears the lists, looks up the host's local
 * storage directory and loads the stored releases. A background thread then looks for abandoned
 * release directories and marks outdated kernels, and it posts its results back through the
 * dispatcher captured at construction. Every change to the normal or incomplete list goes through
 * ApplyFilter, which rebuilds the bound FilteredReleases and HasNoReleases values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.GUI.WPF;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using VisualGDB.WPF.LinuxKernel;

namespace VisualGDB.WPF.LinuxKernel
{
    /// <summary>
    /// Interaction logic for KernelSymbolManagerWindow.xaml
    /// </summary>
    public partial class KernelSymbolManagerWindow : Window
    {
        public KernelSymbolManagerWindow(RemoteHostSettings preselectedMachine = null)
        {
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
            VisualGDB.Common_GUI.CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.KernelSymbolManagerWindow, WindowLocationKeys.VisualKernel);
            // The controller is created before any host work happens. The preselected machine is
            // only stored here and is applied once the window has loaded.
            DataContext = Controller = new ControllerImpl(preselectedMachine);
            Loaded += KernelSymbolManagerWindow_Loaded;
        }

        private void KernelSymbolManagerWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Running this from Loaded rather than from the constructor means the host connection
            // and the list reload start only once the window exists.
            Controller.LoadInitialSettings();
        }

        public ControllerImpl Controller
        {
            get;
        }

        /// <summary>
        /// Editing the cache directory entry opens the location dialog instead of editing the list
        /// value in place.
        /// </summary>
        private void BasicListEditor_EditValue(object sender, BasicListEditor.EditListEventArgs e)
        {
            Controller.ConfigureCacheDirectory();
        }

        private void ImportNewKernel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Controller.ImportNewKernel();
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            public string ProductName { get { return "VisualKernel"; } }

            /// <summary>
            /// ApplyRemoteHost uses this guard so that a call arriving while another one is still
            /// inside it does nothing.
            /// </summary>
            ReentrancyGuard _RefreshGuard = new ReentrancyGuard();
            /// <summary>
            /// This is captured on the thread that builds the controller, which is the window's
            /// thread. Results from the background scan are posted back through it.
            /// </summary>
            Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

            /// <summary>
            /// Opens a connection to the current host and replaces the normal release list with
            /// whatever the store lists, then refreshes the filtered view. When asked, it also
            /// starts a fresh scan for incomplete directories on a new thread.
            /// </summary>
            private void ReloadKernelReleaseList(bool rescanIncompleteReleases)
            {
                using (var ctx = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(RemoteHost, AccessFlags8.None, null))
                using (var lrm = new KernelReleaseStore(ctx))
                    _NormalReleases = lrm.ListReleases().ArraySelect(r => new KernelReleaseItem(r));
                ApplyFilter();

                if (rescanIncompleteReleases)
                    new Thread(IncompleteDirectoryCheckThreadBody).Start();
            }

            /// <summary>
            /// Holds the releases the store reports as complete. ApplyFilter joins them with
            /// IncompleteReleases and lists them first.
            /// </summary>
            KernelReleaseItem[] _NormalReleases;
            public void ApplyRemoteHost()
            {
                try
                {
                    // When the guard is already held, the whole reload is skipped, including the
                    // reset of ErrorText.
                    using (var tok = _RefreshGuard.Enter())
                    {
                        if (!tok.Entered)
                            return;
                        // Both lists are cleared and shown empty first, so entries from the
                        // previous host never stay visible while the new host loads or fails.
                        _NormalReleases = IncompleteReleases = null;
                        ApplyFilter();
                        RemoteHostSettings.ExtractHostName(RemoteHost, out var hostName);
                        CacheDirectory = KernelReleaseStore.GetLocalStorageDirectory(hostName);
                        // With no storage directory configured for this host, nothing is loaded
                        // and the UI is flagged to ask for a directory. CanEditReleases then turns
                        // false.
                        if (CacheDirectory.IsNullOrEmpty())
                        {
                            IsReleaseDirectoryUnspecified = true;
                        }
                        else
                        {
                            IsReleaseDirectoryUnspecified = false;
                            ReloadKernelReleaseList(true);
                        }
                        // ErrorText is cleared only after a successful pass. The catch below sets
                        // it to the exception message, which also turns CanEditReleases false.
                        ErrorText = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Logger3.ReportException(ex, "failed to select remote host for kernel release browsing");
                    ErrorText = ex.Message;
                }
            }

            /// <summary>
            /// Runs on a background thread. It reads RemoteHost and copies the current normal
            /// releases up front, so later changes on the UI thread do not alter the set it walks.
            /// Abandoned directories are gathered and each release's kernel binary timestamp is
            /// checked. The directory list is sent back to the UI thread along with the host it was
            /// gathered for.
            /// </summary>
            private void IncompleteDirectoryCheckThreadBody()
            {
                RemoteHostSettings host;

                List<KernelReleaseStore.AbandonedDirectory> dirs;
                try
                {
                    host = RemoteHost;
                    // EnsureNotNull handles the case where the host was switched and
                    // _NormalReleases was reset to null before this thread started.
                    var normalReleases = _NormalReleases.EnsureNotNull().ToArray(); 
                    using (var ctx = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null))
                    using (var lrm = new KernelReleaseStore(ctx))
                    {
                        dirs = lrm.ListAbandonedReleaseDirs();

                        foreach (var rel in normalReleases)
                        {
                            try
                            {
                                var release = lrm.ReadReleaseInfo(rel.Release.FullPath);
                                // A stored timestamp of zero means none was recorded, so there is
                                // nothing to compare and the release is skipped.
                                if (release.KernelFileTimestamp != 0)
                                    if (!lrm.ScanKernelSymbols || KernelBinaryInspector.GetKernelSymbols(release) == null)
                                    {
                                        // A stat that yields null skips the comparison. The stored
                                        // timestamp is in FILETIME form, so the file's modified
                                        // time is converted with ToFileTime before the two are
                                        // compared.
                                        var linuxKernelBinary = FileSystemExtensions.RunOrDefault<FileSnapshot>(ctx.Provider.StatFile(release.KernelBinary));
                                        if (linuxKernelBinary != null)
                                            if (linuxKernelBinary.ModifiedTime.ToFileTime() != release.KernelFileTimestamp)
                                                rel.MarkOutdated();
                                    }
                            }
                            catch
                            {
                            } //We don't really care about file access issues.
                        }

                        // Updating IncompleteReleases must happen on the UI thread. The host
                        // captured at the start goes with the result so it can be checked against
                        // the host shown by then.
                        _Dispatcher.BeginInvoke(new ThreadStart(() =>
                        {
                            ApplyAbandonedDirectoryList(dirs, host);
                        }));
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Drops the result when the user has switched to another host while the scan was
            /// running. The two hosts are compared by their user-friendly computer names.
            /// </summary>
            private void ApplyAbandonedDirectoryList(List<KernelReleaseStore.AbandonedDirectory> directories, RemoteHostSettings remoteHost)
            {
                try
                {
                    if (RemoteHostSettings.GetUserFriendlyComputerName(RemoteHost) !=
                        RemoteHostSettings.GetUserFriendlyComputerName(remoteHost))
                        return;
                    // A null directory list leaves IncompleteReleases null, which
                    // HasIncompleteReleases and ApplyFilter both treat as empty.
                    IncompleteReleases = directories?.ArraySelect(d => new KernelReleaseItem(d));
                    ApplyFilter();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Normal releases come first, then incomplete ones. MatchesFilter always returns true,
            /// so FilteredReleases ends up holding every item. HasNoReleases is taken from the
            /// unfiltered count: 3 normal plus 2 incomplete gives 5 items, so it is false.
            /// </summary>
            private void ApplyFilter()
            {
                var items = _NormalReleases.EnsureNotNull().Concat(IncompleteReleases.EnsureNotNull()).ToArray();
                FilteredReleases = items.ArrayWhere(r => r.MatchesFilter(_Filter));
                HasNoReleases = items.Length == 0;
            }

            /// <summary>
            /// A null item, such as a click whose DataContext is not a release item, is ignored.
            /// The item's path is handed to Process.Start, and failures are shown through the
            /// standard exception dialog.
            /// </summary>
            internal void OpenLocalCacheDirectory(KernelReleaseItem kernelReleaseItem)
            {
                if (kernelReleaseItem == null)
                    return;
                try
                {
                    Process.Start(kernelReleaseItem.FullPath);
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
            }

            public void LoadInitialSettings()
            {
                // Assigning RemoteHost runs ApplyRemoteHost through the setter when the host
                // differs. The explicit call after it also covers the case where no host was
                // preselected.
                if (_PreselectedMachine != null)
                    RemoteHost = _PreselectedMachine;
                ApplyRemoteHost();
            }

            private RemoteHostSettings _RemoteHost;
            private bool _IsReleaseDirectoryUnspecified;
            private string _CacheDirectory;
            private string _ErrorText;
            private string _Filter;
            private KernelReleaseItem[] _FilteredReleases;
            private bool _HasNoReleases;
            private RemoteHostSettings _PreselectedMachine;
            private KernelReleaseItem[] _IncompleteReleases;

            public ControllerImpl(RemoteHostSettings preselectedMachine)
            {
                _PreselectedMachine = preselectedMachine;
            }

            public RemoteHostSettings RemoteHost
            {
                get => _RemoteHost;
                set
                {
                    // Assigning an equal host does nothing, so there is no extra reload and no
                    // notification.
                    if (RemoteHostSettings.AreEqual(_RemoteHost, value))
                        return;
                    _RemoteHost = value;
                    OnPropertyChanged(nameof(RemoteHost));
                    // HostName is derived from RemoteHost, so its binding has to be refreshed too.
                    OnPropertyChanged(nameof(HostName));
                    ApplyRemoteHost();
                }
            }

            /// <summary>
            /// A null RemoteHost, or one with a null host name, is shown as the local machine.
            /// </summary>
            public string HostName => RemoteHost?.HostName ?? "this computer";

            public bool IsReleaseDirectoryUnspecified
            {
                get => _IsReleaseDirectoryUnspecified;
                set
                {
                    _IsReleaseDirectoryUnspecified = value;
                    OnPropertyChanged(nameof(IsReleaseDirectoryUnspecified));
                    // CanEditReleases depends on this flag, so its binding is refreshed as well.
                    OnPropertyChanged(nameof(CanEditReleases));
                }
            }

            public bool CreatePackedReleases
            {
                // The value lives in the application-wide kernel settings. Each assignment saves
                // those settings at once.
                get => HostHelpers.AppServices.AppSettings.Kernel.PackKernelReleases;
                set
                {
                    HostHelpers.AppServices.AppSettings.Kernel.PackKernelReleases = value;
                    HostHelpers.AppServices.AppSettings.Save();
                    OnPropertyChanged(nameof(CreatePackedReleases));
                }
            }

            public string CacheDirectory
            {
                get => _CacheDirectory;
                set
                {
                    _CacheDirectory = value;
                    OnPropertyChanged(nameof(CacheDirectory));
                }
            }

            public string ErrorText
            {
                get { return _ErrorText; }
                set
                {
                    _ErrorText = value;
                    OnPropertyChanged(nameof(ErrorText));
                    // ErrorText feeds both CanEditReleases and HasErrorText, so both bindings are
                    // notified.
                    OnPropertyChanged(nameof(CanEditReleases));
                    OnPropertyChanged(nameof(HasErrorText));
                }
            }

            public bool HasErrorText => !string.IsNullOrEmpty(ErrorText);

            /// <summary>
            /// Editing is allowed only when a storage directory is configured and the last host
            /// load did not fail.
            /// </summary>
            public bool CanEditReleases => !IsReleaseDirectoryUnspecified && ErrorText == null;

            public string Filter
            {
                get { return _Filter; }
                set
                {
                    _Filter = value;
                    OnPropertyChanged(nameof(Filter));
                    // Setting the filter re-runs ApplyFilter right away so the bound list stays in
                    // step.
                    ApplyFilter();
                }
            }

            public KernelReleaseItem[] FilteredReleases
            {
                get { return _FilteredReleases; }
                set
                {
                    _FilteredReleases = value;
                    OnPropertyChanged(nameof(FilteredReleases));                    
                }
            }

            public KernelReleaseItem[] IncompleteReleases
            {
                get { return _IncompleteReleases; }
                set
                {
                    _IncompleteReleases = value;
                    OnPropertyChanged(nameof(IncompleteReleases));
                    OnPropertyChanged(nameof(HasIncompleteReleases));
                }
            }

            public bool HasIncompleteReleases => !_IncompleteReleases.IsNullOrEmpty();

            public bool HasNoReleases
            {
                get => _HasNoReleases;
                set
                {
                    _HasNoReleases = value;
                    OnPropertyChanged(nameof(HasNoReleases));
                }
            }

            /// <summary>
            /// Wraps either a stored release or an abandoned directory for display. Exactly one of
            /// Release and AbandonedDir is set, depending on the constructor used. Deletion and
            /// repair branch on which one is non-null.
            /// </summary>
            public class KernelReleaseItem : NotifyPropertyChangedImpl
            {
                public readonly LinuxKernelReleaseReference Release;
                internal readonly KernelReleaseStore.AbandonedDirectory AbandonedDir;

                public string Title { get; }
                public string FullPath { get; }
                public string Size { get; }

                private string _WarningText;

                public string WarningText
                {
                    get => _WarningText;
                    set
                    {
                        _WarningText = value;
                        OnPropertyChanged(nameof(WarningText));
                        OnPropertyChanged(nameof(HasWarningText));
                    }
                }

                public bool HasWarningText => !string.IsNullOrEmpty(WarningText);
                /// <summary>
                /// Only abandoned directories whose import was aborted can be repaired. Items built
                /// from a stored release always return false.
                /// </summary>
                public bool CanRepair => AbandonedDir?.ImportWasAborted ?? false;
                public string ErrorText { get; }

                public KernelReleaseItem(LinuxKernelReleaseReference r)
                {
                    Release = r;
                    // The title is the kernel release string, with the distribution name added in
                    // parentheses when it is known, for example "5.15.0 (Ubuntu)".
                    Title = r.Version.Release;
                    FullPath = r.FullPath;
                    if (!string.IsNullOrEmpty(r.Distro.Name))
                        Title += " (" + r.Distro.Name + ")";
                    // A total size of zero shows no size at all. Any other value is formatted with
                    // an SI prefix and wrapped as " (…B)".
                    if (r.TotalSize == 0)
                        Size = "";
                    else
                        Size = " (" + SizeFormatter.FormatFloatingPointNumberWithSIPrefix(r.TotalSize, false) + "B)";
                }

                internal KernelReleaseItem(KernelReleaseStore.AbandonedDirectory dir)
                {
                    AbandonedDir = dir;
                    Title = dir.Directory;
                    FullPath = dir.FullPath;
                    // An empty directory gets the "(empty)" suffix. A non-empty one gets
                    // "(incomplete)", and its error text says whether the import was aborted.
                    if (dir.IsEmpty)
                    {
                        Title += " (empty)";
                        ErrorText = "The directory is empty.";
                    }
                    else
                    {
                        if (dir.ImportWasAborted)
                            ErrorText = "Kernel importing was aborted.";
                        else
                            ErrorText = "Kernel directory is incomplete.";

                        Title += " (incomplete)";
                    }
                }

                public bool MatchesFilter(string filter)
                {
                    // Every item matches whatever the filter text is.
                    return true;
                }

                /// <summary>
                /// Called from the background scan when the kernel binary's modified time differs
                /// from the stored timestamp.
                /// </summary>
                internal void MarkOutdated()
                {
                    WarningText =
                        "The kernel file has changed since last time it was checked by VisualKernel.";
                }
            }

            /// <summary>
            /// Carries the items and the host into the task run by ExecuteSafe, so the deletion
            /// uses the host that was current when it started.
            /// </summary>
            private class ReleaseDeleteHelper
            {
                private KernelReleaseItem[] _ReleasesToDelete;
                private RemoteHostSettings _RemoteHost;

                public ReleaseDeleteHelper(KernelReleaseItem[] releasesToDelete, RemoteHostSettings remoteHost)
                {
                    _ReleasesToDelete = releasesToDelete;
                    _RemoteHost = remoteHost;
                }

                /// <summary>
                /// Uses one connection for the whole batch. A failure on one item is recorded and
                /// the next item is still tried. The returned list holds one exception per failed
                /// item.
                /// </summary>
                public List<Exception> DeleteReleases(IBuildTask reporter)
                {
                    var exceptions = new List<Exception>();
                    using (var ctx = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_RemoteHost, AccessFlags8.None, null))
                    using (var lrm = new KernelReleaseStore(ctx))
                        foreach (var rel in _ReleasesToDelete)
                        {
                            try
                            {
                                // Progress is indeterminate, using -1 as the total, because each
                                // deletion is reported only as started and then completed.
                                reporter.ReportTaskProgress(0, -1);
                                reporter.AppendLogLine("Deleting " + rel.FullPath + "...");
                                // Stored releases are removed through the store's release
                                // deletion, while abandoned directories are removed as plain
                                // remote directories.
                                if (rel.Release != null)
                                    lrm.DeleteRelease(rel.Release);
                                else if (rel.AbandonedDir != null)
                                    lrm.DeleteRemoteDirectory(rel.AbandonedDir);
                                reporter.ReportTaskCompletion(succeeded:true);
                            }
                            catch (Exception ex)
                            {
                                reporter.ReportTaskCompletion(succeeded:false);
                                exceptions.Add(ex);
                            }
                            // Abort is checked only between items, so the item being deleted
                            // finishes first. The remaining items are then skipped by the
                            // cancellation exception.
                            if (reporter.IsAborted)
                                throw new OperationCanceledException();
                        }

                    return exceptions;
                }
            }

            /// <summary>
            /// Null entries are removed before counting, so a click with no item DataContext or a
            /// null incomplete list simply returns. The user must confirm the count before anything
            /// is deleted.
            /// </summary>
            public void DeleteReleases(KernelReleaseItem[] items)
            {
                var releasesToDelete = items.EnsureNotNull().WhereNotNullArray();
                if (releasesToDelete.Length == 0)
                    return;

                if (!MessageDialogs.AskYesNo("Do you want to delete cached kernel symbols/sources for " +
                                                 "{0} selected kernel(s)? " +
                                                 "You won't be able to debug those kernel versions until you re-download the symbols again.", releasesToDelete.Length))
                    return;

                // The item titles are passed to ExecuteSafe together with the delete task.
                var descriptions = new List<string>();
                foreach (var rel in releasesToDelete)
                    descriptions.Add(rel.Title);

                try
                {
                    var exceptions = HostHelpers.AppServices.ExecuteSafe<List<Exception>>(new ReleaseDeleteHelper(releasesToDelete, RemoteHost).DeleteReleases, "Deleting kernel releases", 0, descriptions.ToArray());
                    // Per-item failures are gathered into a single error message, with each full
                    // exception on its own line.
                    if (exceptions.Count > 0)
                        MessageDialogs.ShowError($"Failed to delete {exceptions.Count} release(s):\r\n" + string.Join("\r\n", exceptions.Select(e2 => e2.ToString()).ToArray()));
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }

                // The list is reloaded and rescanned even after a cancellation or failure, so
                // items that were already deleted disappear.
                ReloadKernelReleaseList(true);
            }

            public void ConfigureCacheDirectory()
            {
                // The dialog is modal. Once it closes, ApplyRemoteHost reads the storage directory
                // again and reloads whatever it now points at.
                HostHelpers.ShowWindowDialog(new KernelSymbolLocationWindow(RemoteHost));
                ApplyRemoteHost();
            }

            public void ImportNewKernel()
            {
                try
                {
                    // An invalid or missing host gives a null context, which a using statement
                    // accepts. The store is then built without a remote connection.
                    using (var ctx = (RemoteHostSettings.IsValid(RemoteHost) ? HostHelpers.AppServices.HostConnectionFactory.OpenTarget(RemoteHost, AccessFlags8.None, null) : null))
                    {
                        KernelImporter.Execute(new KernelReleaseStore(ctx), null);
                    }
                    // Only the normal list is reloaded here. There is no rescan for incomplete
                    // directories, so IncompleteReleases keeps its current value.
                    ReloadKernelReleaseList(false);
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
            }

            /// <summary>
            /// Re-registers each item from the files already in its directory. Each item's failure
            /// is shown on its own and does not stop the others. A full ApplyRemoteHost afterwards
            /// rebuilds both lists.
            /// </summary>
            public void RepairIncompleteReleases(KernelReleaseItem[] items)
            {
                using (var ctx = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_RemoteHost, AccessFlags8.None, null))
                using (var lrm = new KernelReleaseStore(ctx))
                    foreach (var release in items)
                    {
                        try
                        {
                            // A complete release, as reached from the rescan button, has no
                            // AbandonedDir. A directory record is therefore made from its paths
                            // and marked as an aborted import so that it can be re-registered.
                            var dir = release.AbandonedDir ?? new KernelReleaseStore.AbandonedDirectory { FullPath = release.Release?.FullPath, ImportWasAborted = true, Directory = release.Release?.RelativePath, CanRepair = true};
                            // Without the version info read from the directory there is nothing to
                            // register. This throw is caught below and shown for that one item.
                            var prevVersions = lrm.GenerateKernelVersionsFromDestinationDir(dir) ?? throw new Exception("Missing kernel release summary");

                            // The directory token stays held while the release is registered and
                            // is released when the using block ends.
                            using(var tok= lrm.AcquireReleaseDirectory(dir))
                                LinuxKernelManager.RegisterKernelRelease(lrm, 0, tok, prevVersions, true);                            
                        }
                        catch (Exception ex)
                        {
                            MessageDialogs.HandleException(ex);
                        }
                    }
                ApplyRemoteHost();
            }

        }

        private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Any selected entries that are not release items are left out. An empty or
                // missing selection deletes nothing.
                var items = (sender as ListBox)?.SelectedItems?.OfType<ControllerImpl.KernelReleaseItem>()?.ToArray();
                if (!items.IsNullOrEmpty())
                    Controller.DeleteReleases(items);
            }
        }

        private void ConfigureCacheDirectory(object sender, RoutedEventArgs e)
        {
            Controller.ConfigureCacheDirectory();
        }

        private void OpenLocalCache_Click(object sender, RoutedEventArgs e)
        {
            Controller.OpenLocalCacheDirectory((sender as FrameworkElement)?.DataContext as ControllerImpl.KernelReleaseItem);
        }

        private void DeleteRelease_Click(object sender, RoutedEventArgs e)
        {
            // A sender without a release item DataContext produces a one-element array holding
            // null, which DeleteReleases filters out.
            Controller.DeleteReleases(new[] {(sender as FrameworkElement)?.DataContext as ControllerImpl.KernelReleaseItem});
        }

        private void RepairRelease_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Repair errors raised outside the per-item loop, such as a failure to connect,
                // are caught here and shown.
                Controller.RepairIncompleteReleases(new[] { (sender as FrameworkElement)?.DataContext as ControllerImpl.KernelReleaseItem });
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void DeleteIncompleteReleases_Click(object sender, RoutedEventArgs e)
        {
            // The whole incomplete list is passed. It may be null, which DeleteReleases treats as
            // nothing to delete.
            Controller.DeleteReleases(Controller.IncompleteReleases);
        }

        private void RescanRelease_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rescan and repair share one path. A complete release is re-registered by way of
                // the directory record built inside RepairIncompleteReleases.
                Controller.RepairIncompleteReleases(new[] { (sender as FrameworkElement)?.DataContext as ControllerImpl.KernelReleaseItem });
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
    }
}
