/*
 * Backs a header-discovery bar for one source file: each HeaderDiscoveryState passed to
 * UpdateIfNeeded becomes a status line, review button text, a sorted missing-header list and a
 * discovered-directory list, and may queue a reparse when the discovered include directories
 * differ from those of the current parse. A project settings accessor is loaded lazily and cached.
 * It supplies the remote file locator and the high-level tip provider, whose events update bound
 * properties or queue reparses. User actions forward to the parser backend and, when persistent,
 * write into the project's borrowed build settings. Dispose stops further updates and releases the
 * cached accessor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using GalleRio;
using GalleRioK;
using VisualGDB;
using Dravidor;
using MeldeTia.Tools;
using MeldeTia.Interfaces;
using System.Linq;
using GalleRio.CppEngine;

namespace CppLanguageService.SourceBars
{
    /// <summary>
    /// View model for the bar. Setters guarded by an equality check raise a change only on a real
    /// change, while ViewMode, RepairStatus, RemoteFileLocatorHint and DiscoveredRemoteItems raise
    /// on every assignment.
    /// </summary>
    class HeaderDiscoveryBarModel : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IHeaderDiscoveryBarModel
    {
        public readonly SourceFileSession SourceFile;
        HeaderDiscoveryState _LastKnownState;
        readonly MissingHeaderFileList _MissingHeaders = new MissingHeaderFileList();
        readonly DiscoveredHeaderDirectoryList _DiscoveredDirectories = new DiscoveredHeaderDirectoryList();

        public MissingHeaderFileList MissingHeaders => _MissingHeaders;
        public DiscoveredHeaderDirectoryList DiscoveredDirectories => _DiscoveredDirectories;

        /// <summary>
        /// Loaded on first need by ProvideCachedSettingsAccessor. If loading fails it stays null,
        /// so each later call tries again and every user of it checks for null.
        /// </summary>
        IProjectSettingsAccessor _CachedSettingsAccessor;
        bool _Disposed = false;

        /// <summary>
        /// Set after the first creation attempt even when nothing was created, so
        /// TryCreateRemoteFileLocator is called at most once per model.
        /// </summary>
        bool _RemoteFileLocatorCreated = false;
        /// <summary>
        /// Filled on the first read of DirectoryAddContexts. An error entry is cached as well, so a
        /// failed lookup is not retried.
        /// </summary>
        DiscoveredHeaderDirectoryAddContext[] _CachedDirectoryAddContexts;
        IntelliSenseSetupProgressObject _RepairStatus;
        RemoteFileLocatorHint _RemoteFileLocatorHint;
        IHighLevelHeaderDiscoveryTip _HighLevelTip;
        string _StatusText;
        DiscoveredRemoteFilesSummary _DiscoveredRemoteItems;
        bool _IsActiveSearchInProgress = false;
        string _ReviewButtonText;
        /// <summary>
        /// Cleared the first time an update finds no unresolved record, so the automatic switch to
        /// the directory view happens only once and later view choices are left alone.
        /// </summary>
        bool _AutoSwitchToDirectoryViewPending = true;

        HeaderDiscoveryViewMode _ViewMode = HeaderDiscoveryViewMode.MissingHeaders;

        public HeaderDiscoveryViewMode ViewMode
        {
            get => _ViewMode;
            set
            {
                _ViewMode = value;
                OnPropertyChanged(nameof(ViewMode));
            }
        }
        /// <summary>
        /// Names of records without a resolved path from the latest update, used by
        /// IgnoreSourceFiles when no specific file is given.
        /// </summary>
        string[] _UnresolvedFileNames;

        /// <summary>
        /// SourceFile must be assigned before UpdateIfNeeded runs, because the update reads it for
        /// the settings accessor, the parse snapshot and logging.
        /// </summary>
        public HeaderDiscoveryBarModel(SourceFileSession sourceFile, HeaderDiscoveryState state)
        {
            SourceFile = sourceFile;
            UpdateIfNeeded(state);
        }

        /// <summary>
        /// After this, UpdateIfNeeded returns at once, so the lists stop changing.
        /// </summary>
        public void Dispose()
        {
            _Disposed = true;
            _CachedSettingsAccessor?.Dispose();
            _CachedSettingsAccessor = null;
        }

        public void DoPeriodicUpdates()
        {
        }

        /// <summary>
        /// Plural ending for counts in status text: 1 gives "", while 0 or 2 give "s", as in "and 2
        /// other files".
        /// </summary>
        static string Suffix(int count)
        {
            return (count == 1) ? "" : "s";
        }

        /// <summary>
        /// Treats records with the same Name as duplicates, so Distinct keeps only the first record
        /// seen for each name.
        /// </summary>
        private class FileRecordComparerByName : IEqualityComparer<HeaderDiscoveryState.FileRecord2>
        {
            public bool Equals(HeaderDiscoveryState.FileRecord2 x, HeaderDiscoveryState.FileRecord2 y)
            {
                return StringComparer.InvariantCulture.Equals(x.Name, y.Name);
            }

            public int GetHashCode(HeaderDiscoveryState.FileRecord2 obj)
            {
                return obj.Name?.GetHashCode() ?? 0;
            }
        }

        /// <summary>
        /// Rebuilds all bar state from one discovery snapshot. The order matters: MissingHeaders is
        /// filled before the directory list, the remote locator and the tip read it. Any exception
        /// is logged and swallowed, so callers never see a failure.
        /// </summary>
        public void UpdateIfNeeded(HeaderDiscoveryState discoveryState)
        {
            try
            {
                if (_Disposed)
                    return ;

                _LastKnownState = discoveryState;

                // Null Records yields an empty array, and records with a null Name are dropped
                // before deduplication. Example: [a.h resolved, a.h unresolved, b.h] becomes [a.h
                // resolved, b.h].
                var records = (discoveryState.Records?.Where(f => f.Name != null))?.Distinct(new FileRecordComparerByName())?.ToArray() ?? new HeaderDiscoveryState.FileRecord2[0];
                // A record counts as unresolved when its ResolvedPath is null or empty.
                var unresolvedRecords = records.Where(f => string.IsNullOrEmpty(f.ResolvedPath)).ToArray();
                _UnresolvedFileNames = unresolvedRecords.Select(f => f.Name).ToArray();

                string statusText;
                // A non-negative index means a search is running, and any negative value means the
                // search is idle.
                if (discoveryState.CurrentlySearchedFileIndex >= 0)
                {
                    IsActiveSearchInProgress = true;
                    statusText = "Searching for ";

                    // The index points into the raw Records array, not the filtered list, and
                    // falls back to "missing files" when out of range. Example: "foo.h" with 3
                    // unresolved records and SearchedDirectory "/usr/include" gives "Searching for
                    // foo.h and 2 other files in /usr/include...".
                    if ((discoveryState.Records != null) && (discoveryState.CurrentlySearchedFileIndex < discoveryState.Records.Length))
                        statusText += discoveryState.Records[discoveryState.CurrentlySearchedFileIndex].Name;
                    else
                        statusText += "missing files";

                    if (unresolvedRecords.Length > 1)
                        statusText += string.Format(" and {0} other file{1}", unresolvedRecords.Length - 1, Suffix(unresolvedRecords.Length - 1));

                    if (!string.IsNullOrEmpty(discoveryState.SearchedDirectory) && (discoveryState.CurrentlySearchedFileIndex != -1))
                        statusText += " in " + discoveryState.SearchedDirectory;

                    statusText += "...";
                    SetNormalStatusText(statusText);
                    ReviewButtonText = "Review...";
                }
                else
                {
                    IsActiveSearchInProgress = false;
                    // With unresolved [a.h, b.h] the text is "Could not find a.h and 1 other
                    // file.".
                    if (unresolvedRecords.Length > 0)
                    {
                        statusText = "Could not find " + unresolvedRecords[0].Name;
                        if (unresolvedRecords.Length > 1)
                            statusText += string.Format(" and {0} other file{1}", unresolvedRecords.Length - 1, Suffix(unresolvedRecords.Length - 1));
                        statusText += ".";

                        ReviewButtonText = "Review...";
                    }
                    else
                    {
                        // Everything is resolved, so the text reports the discovered directory
                        // count. For 1 it reads "Found 1 additional include directory required by
                        // the current file", and the button offers to add them to the project.
                        var fileCount = discoveryState.DiscoveredIncludeDirectories?.Length ?? 0;
                        var dirSuffix = (fileCount == 1) ? "directory" : "directories";
                        statusText = $"Found {fileCount} additional include {dirSuffix} required by the current file";
                        ReviewButtonText = "Add to Project Properties...";
                    }
                    SetNormalStatusText(statusText);
                }

                // Sorted case-insensitively through ToLower. An empty ResolvedPath is turned into
                // null, so later code (UpdateRemoteFileLocator, the test snapshot) can find
                // unresolved headers by checking ResolvedPath == null alone.
                var lst = records.OrderBy(f => f.Name.ToLower()).Select(f => new MissingHeaderFile(f.Name, f.ResolvedPath == "" ? null : f.ResolvedPath, ResolveInclusionPoint(f)));

                MissingHeaders.ApplyList(lst);

                // Runs only on the first update that has no unresolved record.
                if ((unresolvedRecords.Length == 0) && _AutoSwitchToDirectoryViewPending)
                {
                    _AutoSwitchToDirectoryViewPending = false;
                    ViewMode = HeaderDiscoveryViewMode.DiscoveredDirectoriesOnly;
                }

                // Merges the new directories into the existing list by position. An entry whose
                // path matches at the same position is kept and only has its file list refreshed,
                // while a differing one is replaced or appended. Trailing extras are then removed.
                // Example: existing [A,B,C] and new [A,D] give A refreshed, B replaced by D, C
                // removed.
                int pos = 0;
                foreach (var dir in discoveryState.DiscoveredIncludeDirectories.EnsureNotNull())
                {
                    // Without an accessor no path can be mapped, so every directory is skipped and
                    // the removal loop below empties the list.
                    ProvideCachedSettingsAccessor();
                    if (_CachedSettingsAccessor == null)
                        continue;

                    if ((pos < DiscoveredDirectories.Directories.Count) && GraphModel.PathsEqual(DiscoveredDirectories.Directories[pos].Directory.OriginalDirectory, dir))
                    {
                        // The file list is the names of missing-header entries that match this
                        // directory.
                        DiscoveredDirectories.Directories[pos].DiscoveredFiles = MissingHeaders.Files.Where(f => f.MatchesDirectory(dir)).Select(f => f.Name).ToArray();
                        pos++;
                    }
                    else
                    {
                        // MapDirectoryPath converts the discovered path through the project
                        // settings accessor. The resulting object is what
                        // AddSelectedDirectoriesToSettings later passes back.
                        var item = new DiscoveredIncludePath(_CachedSettingsAccessor.MapDirectoryPath(dir), MissingHeaders.Files.Where(f => f.MatchesDirectory(dir)).Select(f => f.Name).ToArray());
                        if (pos >= DiscoveredDirectories.Directories.Count)
                            DiscoveredDirectories.Directories.Add(item);
                        else
                            DiscoveredDirectories.Directories[pos] = item;
                        pos++;
                    }
                }
                while (pos < DiscoveredDirectories.Directories.Count)
                    DiscoveredDirectories.Directories.RemoveAt(pos);

                // Both calls read MissingHeaders.Files, so they must run after ApplyList.
                UpdateRemoteFileLocator();
                UpdateHighLevelTip();

                // The snapshot is released by the using block. It is read only to compare include
                // directories with the current parse.
                using (var snapshot = SourceFile.AcquireParse(false))
                {
                    if (snapshot?.Session != null)
                    {
                        // Acts only when records exist and this parse session's id differs from
                        // SourceFile.Revision. Storing the id in Revision after queueing keeps the
                        // same session from triggering another reparse.
                        if ((discoveryState.Records?.Length ?? 0) != 0 && (snapshot.Session.Id != SourceFile.Revision))
                        {
                            // Empty entries are dropped from both sides. The comparison is
                            // order-sensitive, so the same directories in another order still
                            // count as a change.
                            var oldDirs = (snapshot.Session.Source.IncludeDirectories?.Where(x => !string.IsNullOrEmpty(x))?.ToArray() ?? new string[0]);
                            var newDirs = (discoveryState.DiscoveredIncludeDirectories?.Where(x => !string.IsNullOrEmpty(x))?.ToArray() ?? new string[0]);

                            if (!oldDirs.SequenceEqual(newDirs))
                            {
                                // SequenceEqual is true for two empty arrays, so reaching the else
                                // branch only logs.
                                if ((oldDirs.Length != 0) || (newDirs.Length != 0))
                                {
                                    SourceFile.ParserBackend?.HeaderDiscoveryLog?.LogMessage("Reparsing " + SourceFile.FilePath + " due to changes in discovered include directories: [" + string.Join(";", oldDirs) + "] => [" + string.Join(";", newDirs) + "]");
                                    SourceFile.QueueReparse();
                                    SourceFile.Revision = snapshot.Session.Id;
                                }
                                else
                                    SourceFile.ParserBackend?.HeaderDiscoveryLog?.LogMessage("Unexpected !SequenceEqual()");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SourceFile?.ParserBackend?.HeaderDiscoveryLog?.LogException(ex, "while trying to update header discovery state");
            }
        }

        /// <summary>
        /// Does nothing unless the build settings accessor also implements
        /// IHighLevelHeaderDiscoveryTipProvider. In that case HighLevelTip keeps its previous
        /// value.
        /// </summary>
        void UpdateHighLevelTip()
        {
            ProvideCachedSettingsAccessor();


            if (_CachedSettingsAccessor?.BuildSettingsAccessor is IHighLevelHeaderDiscoveryTipProvider provider)
            {
                var copy = MissingHeaders.Files.ToArray();
                // The flag is true when the current missing-header list differs element-wise from
                // the last stored one. Only then is the new list stored, and the flag is passed to
                // the provider.
                var identical = !copy.SequenceEqual(_LastCheckedMissingHeaders.EnsureNotNull());
                if (identical)
                    _LastCheckedMissingHeaders = copy;

                // Assigning through the property moves the HighLevelFixAttempted subscription to
                // the new tip.
                HighLevelTip = provider.TryGetHighLevelHeaderDiscoveryTip(copy, identical);
            }
        }

        IRemoteFileLocator _RemoteFileLocator;

        /// <summary>
        /// Creates the locator at most once and subscribes to its events, then on every call pushes
        /// the names of headers that are still unresolved.
        /// </summary>
        public void UpdateRemoteFileLocator()
        {
            ProvideCachedSettingsAccessor();

            if (!_RemoteFileLocatorCreated)
            {
                _RemoteFileLocator = _CachedSettingsAccessor?.BuildSettingsAccessor?.TryCreateRemoteFileLocator();
                if (_RemoteFileLocator != null)
                {
                    _RemoteFileLocator.PropertyChanged += _RemoteFileLocator_PropertyChanged;
                    _RemoteFileLocator.BackgroundRepairCompleted += _RemoteFileLocator_BackgroundRepairCompleted;
                }
                _RemoteFileLocatorCreated = true;
            }
            // Relies on the null normalization done when MissingHeaders was built.
            _RemoteFileLocator?.SetMissingHeaderFileList(_MissingHeaders.Files.Where(h => h.ResolvedPath == null).Select(h => h.Name).ToArray());
        }

        /// <summary>
        /// Either reattaches the whole project or only queues a reparse of this file, depending on
        /// the flag carried by the event.
        /// </summary>
        private void _RemoteFileLocator_BackgroundRepairCompleted(object sender, BackgroundRepairCompleteEventArgs e)
        {
            if (e.ReattachToProject)
                SourceFile.ParserBackend.HostInstance.ReattachToProject(SourceFile.ParserBackend.ProjectFilePath);
            else 
                SourceFile.QueueReparse(); //In case the user chose to ignore the rebuild and continue with what they have.
        }

        /// <summary>
        /// Mirrors locator property changes into this model. DiscoveryStatus only raises
        /// StatusText, because the StatusText getter reads the locator's status directly.
        /// </summary>
        private void _RemoteFileLocator_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IRemoteFileLocator.DiscoveryStatus):
                    OnPropertyChanged(nameof(StatusText));
                    break;
                case nameof(IRemoteFileLocator.DiscoveredFiles):
                    // On the first arrival of discovered files (no previous summary), the view
                    // switches to show all discovered items.
                    bool first = (DiscoveredRemoteItems == null);
                    DiscoveredRemoteItems = _RemoteFileLocator?.DiscoveredFiles;
                    if (first && (DiscoveredDirectories != null))
                        ViewMode = HeaderDiscoveryViewMode.AllDiscoveredItems;
                    break;
                case nameof(RepairStatus):
                    RepairStatus = _RemoteFileLocator?.RepairStatus;
                    break;
                case nameof(IRemoteFileLocator.Hint):
                    RemoteFileLocatorHint = _RemoteFileLocator?.Hint;
                    break;
            }
        }

        /// <summary>
        /// Counts directories and resolved and unresolved headers, telling them apart by
        /// ResolvedPath being null.
        /// </summary>
        public VisualGDB.AutoTests.HeaderDiscoveryStateSnapshot GetHeaderDiscoveryStateForTesting()
        {
            return new VisualGDB.AutoTests.HeaderDiscoveryStateSnapshot()
            {
                DiscoveredDirectoryCount = DiscoveredDirectories.Directories.Count(),
                UnresolvedHeaderCount = MissingHeaders.Files.Count(h => h.ResolvedPath == null),
                ResolvedHeaderCount = MissingHeaders.Files.Count(h => h.ResolvedPath != null),
            };
        }

        /// <summary>
        /// Lazy loader for the settings accessor. A failure is logged and leaves the field null, so
        /// the next call tries again.
        /// </summary>
        void ProvideCachedSettingsAccessor()
        {
            try
            {
                if (_CachedSettingsAccessor == null)
                    _CachedSettingsAccessor = SourceFile.Host.projectManager.LoadProjectSettingsAccessor(SourceFile.ParserBackend.ProjectFilePath);
            }
            catch (Exception ex)
            {
                SourceFile.ParserBackend.HeaderDiscoveryLog.LogException(ex, "while trying to create a settings accessor for the project");
            }
        }

        /// <summary>
        /// Finds where the header was included. Returns null when the record has no FileName, when
        /// the backend returns no line range, or when any exception occurs. The path is passed
        /// through ResolveCaseInsensitivePath, and the line comes from the first range returned.
        /// </summary>
        private MissingHeaderFile.FileInclusionPoint ResolveInclusionPoint(HeaderDiscoveryState.FileRecord2 f)
        {
            try
            {
                if (string.IsNullOrEmpty(f.FileName))
                    return null;

                var id = SourceFile.ParserBackend.GetLineRanges(f.FileName, new[] { f.Line })?.FirstOrDefault();
                if (id.HasValue)
                    return new MissingHeaderFile.FileInclusionPoint(CppLanguageEngine.ResolveCaseInsensitivePath(f.FileName), id.Value.Line);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// AdjustProgramSettings turns discovery off in the project's build settings and in the
        /// backend, then returns without cancelling the search. The other modes cancel the search,
        /// and IgnoreFutureBuildDifferences also stores CheckAllHeadersInProject.
        /// </summary>
        public void Cancel(HeaderDiscoveryCancelMode mode)
        {
            try
            {
                if (mode == HeaderDiscoveryCancelMode.AdjustProgramSettings)
                {
                    var file = SourceFile.ParserBackend;
                    ConfigurationAccessor impl = BackgroundDispatcher.UiDispatcher.GetAssociatedVisualGDBPackageImpl().LookupAssociatedProject(file?.ProjectFilePath);
                    if (impl == null)
                        return;
                    // The build settings are borrowed inside a using block. DiscoverySettings is
                    // created if absent before Mode is set.
                    using (var bs = impl.BorrowBuildSettings())
                    {
                        if (bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings == null)
                            bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();
                        bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings.Mode = HeaderDiscoveryMode.Disabled;
                    }
                    // Also changes the live backend mode, so the change applies now and not only
                    // after the settings are reloaded.
                    file.DiscoveryMode = HeaderDiscoveryMode.Disabled;
                    return ;
                }

                // The same flag is passed to CancelHeaderSearch and decides whether the stored
                // discovery mode is changed.
                bool flag = (mode == HeaderDiscoveryCancelMode.IgnoreFutureBuildDifferences);
                SourceFile.ParserBackend?.CancelHeaderSearch(flag);
                if (flag)
                {
                    var impl = BackgroundDispatcher.UiDispatcher.GetAssociatedVisualGDBPackageImpl().LookupAssociatedProject(SourceFile.ParserBackend?.ProjectFilePath);
                    if (impl != null)
                    {
                        using (var bs = impl.BorrowBuildSettings())
                        {
                            if (bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings == null)
                                bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();
                            bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings.Mode = HeaderDiscoveryMode.CheckAllHeadersInProject;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }

        /// <summary>
        /// Ignores either one named file or every unresolved name from the latest update. The first
        /// UpdateIgnoredHeaders argument is true here for files, while IgnoreDirectory passes
        /// false. When persistent, the names are appended to the stored IgnoredHeaders.
        /// </summary>
        public void IgnoreSourceFiles(string fileNameIfIgnoringSpecificFile, bool persistent)
        {
            try
            {
                var model = SourceFile?.ParserBackend;
                if (model == null)
                    return;

                string[] files;
                
                if (!string.IsNullOrEmpty(fileNameIfIgnoringSpecificFile))
                    files = new[] { fileNameIfIgnoringSpecificFile};
                else
                    files = _UnresolvedFileNames;

                model.UpdateIgnoredHeaders(true, files, true);
                if (persistent)
                {
                    var impl = BackgroundDispatcher.UiDispatcher.GetAssociatedVisualGDBPackageImpl().LookupAssociatedProject(model?.ProjectFilePath);
                    if (impl != null)
                    {
                        using (var bs = impl.BorrowBuildSettings())
                            bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredHeaders = Enumerables.ConcatAll(new IEnumerable<string>[] { bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredHeaders, files }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }

        /// <summary>
        /// Forwards to the backend. Failures are reported, not thrown.
        /// </summary>
        public void ResetCacheAndRetry()
        {
            try
            {
                SourceFile?.ParserBackend?.RetryHeaderDiscovery();
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }

        /// <summary>
        /// Forwards the directory and recursion flag to the backend. Failures are reported, not
        /// thrown.
        /// </summary>
        public void AddNewSearchDirectory(string dir, bool recursive)
        {
            try
            {
                SourceFile?.ParserBackend?.AddHeaderDiscoveryDirectory(dir, recursive);
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }

        /// <summary>
        /// Directory counterpart of IgnoreSourceFiles. It calls UpdateIgnoredHeaders with false
        /// and, when persistent, appends the directory to IgnoredDirs.
        /// </summary>
        public void IgnoreDirectory(string dir, bool persistent)
        {
            try
            {
                var model = SourceFile.ParserBackend;
                if (model == null)
                    return;

                model.UpdateIgnoredHeaders(false, new[] { dir }, true);
                if (persistent)
                {
                    var impl = BackgroundDispatcher.UiDispatcher.GetAssociatedVisualGDBPackageImpl().LookupAssociatedProject(model?.ProjectFilePath);
                    if (impl != null)
                    {
                        using (var bs = impl.BorrowBuildSettings())
                            bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredDirs = Enumerables.ConcatAll(new IEnumerable<string>[] { bs.GetValue().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredDirs, new string[] { dir } }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }
        /// <summary>
        /// Add contexts come from the build settings accessor for this file's path. Any failure,
        /// including a missing accessor, becomes a single Error entry holding the exception
        /// message.
        /// </summary>
        public DiscoveredHeaderDirectoryAddContext[] DirectoryAddContexts
        {
            get
            {
                if (_CachedDirectoryAddContexts == null)
                {
                    try
                    {
                        ProvideCachedSettingsAccessor();
                        if (_CachedSettingsAccessor?.BuildSettingsAccessor == null)
                            throw new Exception("Failed to access project settings");
                        _CachedDirectoryAddContexts = _CachedSettingsAccessor.BuildSettingsAccessor.GetSupportedAddContexts(SourceFile.FilePath);
                    }
                    catch(Exception ex)
                    {
                        _CachedDirectoryAddContexts = new DiscoveredHeaderDirectoryAddContext[] { new DiscoveredHeaderDirectoryAddContext.Error(ex.Message) };
                    }
                }
                return _CachedDirectoryAddContexts;
            }
        }
        /// <summary>
        /// Only entries the user has checked are added, using the Directory objects built through
        /// MapDirectoryPath. Without an accessor nothing happens.
        /// </summary>
        public void AddSelectedDirectoriesToSettings(DiscoveredHeaderDirectoryAddContext context)
        {
            try
            {
                ProvideCachedSettingsAccessor();

                if (_CachedSettingsAccessor != null)
                {
                    var dirs = DiscoveredDirectories.Directories?.Where(dir => dir.IsChecked)?.Select(d => d.Directory);
                    _CachedSettingsAccessor.BuildSettingsAccessor?.AddIncludeDirectories(dirs, context);
                }
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }

        /// <summary>
        /// Sends the checked remote items to the locator for repair. Without a locator nothing
        /// happens.
        /// </summary>
        public void CommitSuggestions()
        {
            _RemoteFileLocator?.RepairSelectedItems(DiscoveredRemoteItems?.DiscoveredItems?.Where(i => i.IsChecked)?.ToArray());
        }

        public IntelliSenseSetupProgressObject RepairStatus
        {
            get => _RepairStatus;
            set
            {
                _RepairStatus = value;
                OnPropertyChanged(nameof(RepairStatus));
            }
        }

        public RemoteFileLocatorHint RemoteFileLocatorHint
        {
            get => _RemoteFileLocatorHint;
            set
            {
                _RemoteFileLocatorHint = value;
                OnPropertyChanged(nameof(RemoteFileLocatorHint));
            }
        }

        /// <summary>
        /// The setter unsubscribes the old tip and subscribes the new one, so only the current
        /// tip's fix attempts queue a reparse.
        /// </summary>
        public IHighLevelHeaderDiscoveryTip HighLevelTip
        {
            get => _HighLevelTip;
            set
            {
                if (_HighLevelTip != value)
                {
                    if (_HighLevelTip != null)
                        _HighLevelTip.HighLevelFixAttempted -= Value_HighLevelFixAttempted;

                    _HighLevelTip = value;
                    if (value != null)
                        value.HighLevelFixAttempted += Value_HighLevelFixAttempted;

                    OnPropertyChanged(nameof(HighLevelTip));
                }
            }
        }

        MissingHeaderFile[] _LastCheckedMissingHeaders;

        private void Value_HighLevelFixAttempted(object sender, EventArgs e)
        {
            SourceFile.QueueReparse();
        }

        /// <summary>
        /// A non-null locator DiscoveryStatus takes priority over the text set by UpdateIfNeeded.
        /// </summary>
        public string StatusText
        {
            get => _RemoteFileLocator?.DiscoveryStatus ?? _StatusText;
        }

        /// <summary>
        /// Raises StatusText only when the stored text actually changes, even while the locator's
        /// status is the one shown.
        /// </summary>
        private void SetNormalStatusText(string value)
        {
            if (_StatusText == value)
                return;
            _StatusText = value;
            OnPropertyChanged(nameof(StatusText));
        }

        /// <summary>
        /// Also raises AvailableViewModes, because that list depends on whether remote items exist.
        /// </summary>
        public DiscoveredRemoteFilesSummary DiscoveredRemoteItems
        {
            get => _DiscoveredRemoteItems;
            set
            {
                _DiscoveredRemoteItems = value;
                OnPropertyChanged(nameof(DiscoveredRemoteItems));
                OnPropertyChanged(nameof(AvailableViewModes));
            }
        }

        /// <summary>
        /// Offers AllDiscoveredItems only once remote items exist. A new array is built on each
        /// read.
        /// </summary>
        public HeaderDiscoveryViewMode[] AvailableViewModes
        {
            get
            {
                if (_DiscoveredRemoteItems != null)
                    return new[] { HeaderDiscoveryViewMode.AllDiscoveredItems, HeaderDiscoveryViewMode.MissingHeaders, HeaderDiscoveryViewMode.DiscoveredDirectoriesOnly };
                else
                    return new[] { HeaderDiscoveryViewMode.MissingHeaders, HeaderDiscoveryViewMode.DiscoveredDirectoriesOnly };
            }
        }

        public bool IsActiveSearchInProgress
        {
            get => _IsActiveSearchInProgress;
            set
            {
                if (_IsActiveSearchInProgress == value)
                    return;
                _IsActiveSearchInProgress = value;
                OnPropertyChanged(nameof(IsActiveSearchInProgress));
            }
        }

        public string ReviewButtonText
        {
            get => _ReviewButtonText;
            set
            {
                if (_ReviewButtonText == value)
                    return;
                _ReviewButtonText = value;
                OnPropertyChanged(nameof(ReviewButtonText));
            }
        }
    }
}
