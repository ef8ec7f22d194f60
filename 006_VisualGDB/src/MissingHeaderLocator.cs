/*
 * Works out why header files reported missing by the C++ engine cannot be resolved on a remote
 * host, and offers ways to repair that. SetMissingHeaderFileList hands a list to one background
 * thread, which keeps running TryToResolveMissingHeaderPackages until the list stops changing.
 * Each pass reports only the first kind of finding it reaches: fixed header directories to
 * download, mapped directories whose files exist remotely but not locally, or packages found
 * through apt-file. Findings go out through the change-notifying DiscoveredFiles, DiscoveryStatus
 * and Hint properties. RepairSelectedItems then runs a second thread that installs packages and
 * syncs directories, raises BackgroundRepairCompleted and clears RepairStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Linux_Packages;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using six = GalleRio.CppEngine;
using DirectoryLocation = ProjectContext4.DirectoryLocation;

internal class MissingHeaderLocator : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IRemoteFileLocator, IDisposable
{
    readonly VariableManager _VariableManager;
    SourceDirMapping _DirectoryMapping;
    readonly RemoteHostSettings Settings;
    readonly ProjectContext4.IncludePathEntry2[] _projectContexts;
    RemoteFileIndex _dCache;
    string _DiscoveryStatus;
    GalleRio.CppEngine.DiscoveredRemoteFilesSummary _DiscoveredFiles;
    GalleRio.CppEngine.RemoteFileLocatorHint _Hint;
    GalleRio.CppEngine.IntelliSenseSetupProgressObject _RepairStatus;
    /// <summary>
    /// Latest list requested by the caller. It is written under _BackgroundSyncRoot, and the worker
    /// compares references to spot a newer list.
    /// </summary>
    string[] _MissingHeaderFileList;
    /// <summary>
    /// Non-null while the worker loop is running. It is read and cleared only under
    /// _BackgroundSyncRoot, so at most one worker exists at a time.
    /// </summary>
    Thread _MissingHeaderFileNamesThread;
    /// <summary>
    /// Set when the user clicks Install on the apt-file hint. Later passes then install apt-file
    /// straight away instead of showing the hint again.
    /// </summary>
    bool _DismissAptFileAutoInstallPrompt;
    readonly object _BackgroundSyncRoot = new object();

    /// <summary>
    /// Only temporaryProjectContext is null-checked. The file index built here is owned by this
    /// object and released in Dispose.
    /// </summary>
    public MissingHeaderLocator(RemoteHostSettings settings, ProjectContext4.IncludePathEntry2[] projectContexts, ProjectContext4 temporaryProjectContext)
    {
        if (temporaryProjectContext == null)
            throw new ArgumentNullException("temporaryProjectContext");

        _VariableManager = temporaryProjectContext.CommandTransformer;
        _DirectoryMapping = temporaryProjectContext.DirectoryMapping;
        Settings = settings;
        _projectContexts = projectContexts;
        _dCache = new RemoteFileIndex(settings);
    }

    /// <summary>
    /// Each of these setters raises PropertyChanged on every assignment, even when the value does
    /// not change.
    /// </summary>
    public string DiscoveryStatus { get => _DiscoveryStatus; set { _DiscoveryStatus = value; OnPropertyChanged(nameof(DiscoveryStatus)); } }

    public GalleRio.CppEngine.DiscoveredRemoteFilesSummary DiscoveredFiles
    {
        get { return _DiscoveredFiles; }
        set { _DiscoveredFiles = value; OnPropertyChanged(nameof(DiscoveredFiles)); }
    }

    public GalleRio.CppEngine.RemoteFileLocatorHint Hint { get => _Hint; set { _Hint = value; OnPropertyChanged(nameof(Hint)); } }


    public GalleRio.CppEngine.IntelliSenseSetupProgressObject RepairStatus { get => _RepairStatus; set { _RepairStatus = value; OnPropertyChanged(nameof(RepairStatus)); } }

    public void Dispose() => _dCache.Dispose();

    public event EventHandler<BackgroundRepairCompleteEventArgs> BackgroundRepairCompleted;

    /// <summary>
    /// Sequence comparison means the same files in the same order cause no rescan, while a
    /// reordered list starts a new one.
    /// </summary>
    public void SetMissingHeaderFileList(string[] filesList)
    {
        if (_MissingHeaderFileList.EnsureNotNull().SequenceEqual(filesList.EnsureNotNull()))
            return; //No need to rescan the same list

        StartBackgroundResolution(filesList);
    }

    /// <summary>
    /// Storing the list and checking the thread under one lock pairs with the exit check in
    /// ProcessMissingHeaderFiles. A list stored while a worker is running is picked up by that
    /// worker's next pass instead of starting a second thread.
    /// </summary>
    void StartBackgroundResolution(string[] filesList)
    {
        lock (_BackgroundSyncRoot)
        {
            _MissingHeaderFileList = filesList;
            if (_MissingHeaderFileNamesThread == null)
            {
                _MissingHeaderFileNamesThread = new Thread(ProcessMissingHeaderFiles);
                _MissingHeaderFileNamesThread.Start();
            }
        }
    }

    /// <summary>
    /// Each pass snapshots the list and resolves it. It then checks under the lock whether a
    /// different, non-null list arrived meanwhile; if so it loops, and otherwise it clears the
    /// thread field and exits. A list set to null ends the loop.
    /// </summary>
    private void ProcessMissingHeaderFiles()
    {
        for (;;)
        {
            var lastList = _MissingHeaderFileList;
            try
            {
                TryToResolveMissingHeaderPackages(lastList);
            }
            catch (Exception ex)
            {
                // A failure, including the OperationCanceledException thrown after a failed
                // apt-file install, is logged. It still goes through the changed-list check below.
                Logger.Default.LogException(ex, "failed to discover missing headers on " + Settings?.HostName);
                DiscoveryStatus = null;
            }

            lock (_BackgroundSyncRoot)
            {
                if (_MissingHeaderFileList != null && _MissingHeaderFileList != lastList)
                    continue;

                _MissingHeaderFileNamesThread = null;
            }
            break;
        }
    }

    /// <summary>
    /// Tries three stages in order of precedence and returns after the first that finds something.
    /// If none does, DiscoveryStatus is set to null.
    /// </summary>
    private void TryToResolveMissingHeaderPackages(string[] files)
    {
        HashSet<string> requestedKnownFiles = new HashSet<string>();

        // Fixed-location contexts cut the search short. They are reported as a minimal covering
        // set of directories, each with an empty file list, and no remote lookup is made.
        var tempDirs = _projectContexts.Select(c => c.Location).OfType<DirectoryLocation.FixedLocation>().ToArray();

        if (tempDirs.Length > 0)
        {
            var missingTempDirs = FindMissingItems(tempDirs, a => a.Value);

            DiscoveredFiles = new GalleRio.CppEngine.DiscoveredRemoteFilesSummary("Download selected directories",
                "The following header directories on " + Settings.HostName + " are missing in the local IntelliSense cache:",
                missingTempDirs.Select(m => new OutdatedDirectoryItem(new KeyValuePair<DirectoryLocation, List<string>>(m, new List<string>()))).ToArray());

            if (missingTempDirs.Length == 1)
                DiscoveryStatus = "1 remote header directory is not cached";
            else
                DiscoveryStatus = $"{missingTempDirs.Length} remote header directories are not cached";

            return;
        }

        DiscoveryStatus = "Searching for missing header files on " + Settings?.HostName + "...";

        // Only relative paths count. The HashSet keeps one entry per directory, so "a/x.h" and
        // "a/y.h" give a single "a".
        foreach (var file in files.EnsureNotNull())
        {
            if (PathHelper.IsRelative(file))
                requestedKnownFiles.Add(PathHelper.GetDirectoryName(file));
        }

        // One batched stat call covers every pair of context Source and requested directory. Each
        // path is prefixed with UrlPrefix, so the Name keys match the lookup in FindMissingItems,
        // which uses the same prefix.
        var candidates = _dCache.GetFileStats(_projectContexts.SelectMany(c => requestedKnownFiles.Select(f => PathHelper.Combine(c.Source, f))).Select(p => _dCache.UrlPrefix + p).ToArray())
            .EnsureNotNull().ToDictionary(d => d.Name);

        var obsoleteDirs = FindMissingItems(files, candidates);

        if (obsoleteDirs.Count > 0)
        {
            DiscoveredFiles = new GalleRio.CppEngine.DiscoveredRemoteFilesSummary("Resynchronize selected directories",
                                "IntelliSense accuracy is reduced by the following outdated directories:", obsoleteDirs.Select(od => new OutdatedDirectoryItem(od)).ToArray());

            if (obsoleteDirs.Count == 1)
                DiscoveryStatus = "Found 1 outdated header directory";
            else
                DiscoveryStatus = $"Found {obsoleteDirs.Count} outdated header directories";
            return;
        }

        // The package stage runs only when the SSH setting for locating missing headers in
        // packages is on.
        if (HostHelpers.AppServices.AppSettings.Common.SSH.LocateMissingHeadersInPackages)
        {
            DiscoveryStatus = "Checking for missing packages on " + Settings.HostName + "...";
            Logger.Default.Log("Checking for missing packages...");
            var missingFiles = FindMissingDependencyPackages(files);
            if (missingFiles.Count > 0)
            {
                DiscoveredFiles = new GalleRio.CppEngine.DiscoveredRemoteFilesSummary("Install selected packages",
                                    "Missing header files can be installed via the following packages:", missingFiles.Select(od => new MissingPackageItem(od.Value)).ToArray());

                if (missingFiles.Count == 1)
                    DiscoveryStatus = "Found 1 missing package";
                else
                    DiscoveryStatus = $"Found {missingFiles.Count} missing packages";
                return;
            }
        }

        DiscoveryStatus = null;
    }

    /// <summary>
    /// Maps each package name to the requested files it provides and to the context locations those
    /// files belong to. It needs apt-file on the target, and clicking the hint's Install button
    /// allows this method to install apt-file.
    /// </summary>
    Dictionary<string, PackageCandidate> FindMissingDependencyPackages(string[] files)
    {
        Dictionary<string, PackageCandidate> result = new Dictionary<string, PackageCandidate>();

        using (TargetController sshClient = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(Settings, AccessFlags8.None, null))
        {
            PackageDatabase aptfile = null;

            DiscoveryStatus = "Searching for missing packages...";

            try
            {
                aptfile = PackageDatabase.Create(sshClient);
            }
            catch (PackageDatabase.PackageDatabaseException)
            {
                // On the first failure an Install hint is shown and an empty result is returned.
                // Clicking it sets the dismiss flag and queues a rescan with a clone of the list;
                // the clone is a new reference, so a worker that is still running also loops
                // again.
                if (!_DismissAptFileAutoInstallPrompt)
                {
                    Hint = new GalleRio.CppEngine.RemoteFileLocatorHint()
                    {
                        Text = "Install the 'apt-file' tool to automatically find missing headers in Linux packages.",
                        ButtonText = "Install",
                        ButtonClickAction = new Action(() =>
                        {
                            Hint = null;
                            _DismissAptFileAutoInstallPrompt = true;
                            StartBackgroundResolution((string[])_MissingHeaderFileList?.Clone());
                        })
                    };
                    DiscoveryStatus = null;
                    return result;
                }

                Hint = new GalleRio.CppEngine.RemoteFileLocatorHint() { Text = "Installing apt-file...", ShowProgressBar = true };

                // apt-get runs through sudo with the hint as a progress bar. If it fails, an error
                // dialog is posted to the UI and the cancellation exception ends this pass.
                if (!sshClient.Succeeds("apt-get", "install -y apt-file", null, null, (s, _) => Logger.Default.Log(s), -1, CommandFlags.UseSUDO))
                {
                    HostHelpers.TryPostToDispatcher(() => MessageDialogs.ShowError("Failed to install apt-file. Please check the VisualKernel diagnostics console for details.", new object[0]));
                    throw new OperationCanceledException();
                }

                aptfile = PackageDatabase.Create(sshClient);
            }

            foreach (var file in files)
            {
                Hint = new GalleRio.CppEngine.RemoteFileLocatorHint() { Text = "Searching packages for '" + file + "'...", ShowProgressBar = true };

                // Results are keyed by the full path of the file inside each package. ToDictionary
                // throws if one path is listed twice.
                var pkgByRemotePath = aptfile.FindPackages(file).EnsureNotNull().ToDictionary(p => p.FilePath);
                foreach (var projectContext in _projectContexts)
                {
                    if (projectContext.Location == null || projectContext.Destination == null || projectContext.Source == null)
                        continue;

                    // This is an exact string match. For example, Source "/usr/include" and file
                    // "gtk/gtk.h" must match a package path of exactly "/usr/include/gtk/gtk.h".
                    var expectedRemotePath = projectContext.Source + "/" + file;

                    if (pkgByRemotePath.TryGetValue(expectedRemotePath, out var apkg))
                    {
                        // One candidate per package name. A file matched through several contexts
                        // is added once for each context.
                        var package = result.GetOrInsert(apkg.PackageName, p => new PackageCandidate() { Name3 = p });
                        package.Files.Add(file);
                        package.Entries.Add(projectContext.Location);
                    }
                }
            }
        }
        Hint = null;
        return result;
    }

    /// <summary>
    /// A file counts as missing when its name appears in the remote stat listing of the directory
    /// under a context's Source, but no copy exists at Destination plus the file's path. Such files
    /// are grouped by the context's Location.
    /// </summary>
    Dictionary<DirectoryLocation, List<string>> FindMissingItems(string[] files, Dictionary<string, ProjectGroup2> candidates)
    {
        Dictionary<DirectoryLocation, List<string>> result = new Dictionary<DirectoryLocation, List<string>>();

        foreach (var file in files.EnsureNotNull())
        {
            var remoteDir = PathHelper.GetDirectoryName(file);
            var remoteFilename = PathHelper.GetFileName(file);

            foreach (var projectContext in _projectContexts)
            {
                if (projectContext.Location == null || projectContext.Source == null || projectContext.Destination == null)
                    continue;

                var expectedRemotePath = PathHelper.Combine(projectContext.Source, remoteDir);

                if (candidates.TryGetValue(_dCache.UrlPrefix + expectedRemotePath, out var item))
                {
                    // Only the relative file's own name is compared with the directory entries. A
                    // match shows up as a non-null Name on the FirstOrDefault result.
                    if (item.Items.EnsureNotNull().FirstOrDefault(fi => fi.Name == remoteFilename).Name != null)
                    {
                        //The file exists on the remote side, but may be missing in the local cache.
                        var localAssetDir = PathHelper.Combine(projectContext.Destination, file);
                        if (File.Exists(localAssetDir))
                            Logger.Default.Log(file + " found in " + localAssetDir + " despite being reported missing by Clang");
                        else
                            result.GetOrInsertNew(projectContext.Location).Add(file);
                    }
                }
            }
        }

        return result;
    }


    /// <summary>
    /// Sorts by key and keeps an item only if its key is neither equal to nor nested under the last
    /// kept key. Example: "/usr/include", "/usr/include/gtk" and "/usr/include2" keep the first and
    /// last, because index 12 holds '/' for the second but '2' for the third. Callers pass only
    /// non-empty sets; an empty one would fail at allItems[0].
    /// </summary>
    T[] FindMissingItems<T>(IEnumerable<T> items, Func<T, string> getter)
    {
        //Choose the minimum number of directories that would cover all source files
        T[] allItems = items.OrderBy(getter).ToArray();

        List<T> requestedItems = new List<T>() { allItems[0] };
        string lastDir = getter(requestedItems[0]);
        foreach (var item in allItems.Skip(1))
        {
            var thisDir = getter(item).TrimEnd(new[] { '/' });
            if (thisDir == lastDir)
                continue; //This directory is already included
            if (thisDir.Length > lastDir.Length && thisDir[lastDir.Length] == '/' && thisDir.StartsWith(lastDir))
                continue; //The parent directory is already included

            requestedItems.Add(item);
            lastDir = thisDir;
        }

        return requestedItems.ToArray();
    }

    /// <summary>
    /// Runs on its own thread. It installs packages, adds the packages' locations to the sync set,
    /// syncs fixed and mapped directories, downloads composed locations, and finally notifies
    /// listeners.
    /// </summary>
    private void RepairSelectedItemsInBackground(GalleRio.CppEngine.DiscoveredHeaderContainer[] discoveredContainers)
    {
        try
        {
            // RepairStatus is created by RepairSelectedItems before this thread starts, so it is
            // expected to be set here.
            var progress = RepairStatus ?? throw new Exception("Status object not created");
            if (discoveredContainers == null)
                throw new Exception("Missing repair list");

            var repair = new BuildHelpers();
            var packageContainers = discoveredContainers.OfType<MissingPackageItem>().ToArray();
            var circleMappings = discoveredContainers.OfType<OutdatedDirectoryItem>().Select(dc => dc.Directory).ToArray();
            if (packageContainers.Length > 0)
            {
                progress.UpdateProgress("Installing packages...", -1);
                using (HostHelpers.AppServices.HostConnectionFactory.OpenTarget(Settings, AccessFlags8.None, null))
                {
                    // The interactive installer runs on the UI thread. Every package must be
                    // reported installed, otherwise the repair stops before anything is synced.
                    int installed = HostHelpers.InvokeOnUiThread<int>(new HostHelpers.ResultFunc<int>(() =>
                        new PackageInstaller(Settings, HostHelpers.AppServices.HostConnectionFactory).InstallPackagesInteractive(packageContainers.Select(p => p.ToLinuxPackage()).ToArray(), null)), false);

                    if (installed != packageContainers.Length)
                        throw new Exception("Failed to install some packages");

                    // The package locations are added to the sync set, so the newly installed
                    // headers get downloaded in the same run.
                    circleMappings = circleMappings.Concat(packageContainers.SelectMany(p => p.LocalPaths)).Distinct().ToArray();
                }
            }

            // The locations are split by type. Fixed ones sync by value, mapped ones by remote
            // root, and composed ones are sorted by leaf for the download below.
            var dirs = circleMappings.OfType<DirectoryLocation.FixedLocation>().Select(a => a.Value).Distinct().ToArray();
            var knownFiles = circleMappings.OfType<DirectoryLocation.MappedPathInfo>().Distinct().Select(a => a.RemoteRoot).ToArray();
            var circular = circleMappings.OfType<DirectoryLocation.ComposedLocation>().Distinct().OrderBy(s => s.Leaf).ToArray();
            if (dirs.Length > 0)
            {
                progress.UpdateProgress("Downloading directories...", -1);
                repair.SyncDirectories(Settings, dirs, BuildHelpers.SyncMode.Default,
                        _DirectoryMapping, _VariableManager, new SyncProgress.ProgressAdapter(progress), false);
            }

            if (knownFiles.Length > 0)
            {
                progress.UpdateProgress("Synchronizing directories...", -1);
                repair.SyncDirectories(Settings, knownFiles, BuildHelpers.SyncMode.Default,
                            _DirectoryMapping, _VariableManager, new SyncProgress.ProgressAdapter(progress), false);
            }

            if (circular.Length > 0)
            {
                // Composed locations are reduced to a minimal covering set by leaf and grouped by
                // root. Each root gets one download-direction sync limited by include masks built
                // from its leaves.
                var oc = FindMissingItems(circular, c => c.Leaf);

                string lastUsedLdsoConfDir = null;
                using (TargetController sshClient = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(Settings, AccessFlags8.None, null))
                {
                    foreach (var grp in oc.GroupBy(o => o.Root))
                    {
                        lastUsedLdsoConfDir = grp.First().Root;
                        var cmd = new DeploymentPlan() { Source = SyncDirection.Download, Destination = "/", Target = lastUsedLdsoConfDir, OverwriteTrigger = QuickSyncOverwriteTrigger.Stat, Includes = PathMask.CreateIncludeMasks(grp.Select(g => g.Leaf), false) };
                        sshClient.SyncDirectory(cmd, new SysrootSyncLogger(progress), null, null);
                    }
                }

                // ExpandLDSoConf is called once, with the root of the last group processed.
                if (lastUsedLdsoConfDir != null)
                    SysrootSynchronizationWindow.ExpandLDSoConf(lastUsedLdsoConfDir);
            }

            // Raised on the worker thread, not on the UI thread.
            BackgroundRepairCompleted?.Invoke(this, new BackgroundRepairCompleteEventArgs() { ReattachToProject = true });
        }
        catch (Exception ex)
        {
            HostHelpers.TryBeginInvoke(() => MessageDialogs.HandleException(ex), false);
        }
        finally
        {
            // Clearing RepairStatus on the UI thread, even after a failure, is what lets
            // RepairSelectedItems accept the next request.
            HostHelpers.TryBeginInvoke(() => RepairStatus = null, false);
        }
    }

    /// <summary>
    /// A non-null RepairStatus means a repair is in progress, so a second call is ignored. The
    /// status is set before the thread starts so the worker's check sees it.
    /// </summary>
    public void RepairSelectedItems(GalleRio.CppEngine.DiscoveredHeaderContainer[] discoveredContainers)
    {
        if (discoveredContainers == null || RepairStatus != null)
            return;

        RepairStatus = new GalleRio.CppEngine.IntelliSenseSetupProgressObject();
        new Thread(() => RepairSelectedItemsInBackground(discoveredContainers)).Start();
    }

    /// <summary>
    /// Offers a directory for download or resync. It shows the relative path as Name and the full
    /// path as AlternateName.
    /// </summary>
    private class OutdatedDirectoryItem : GalleRio.CppEngine.DiscoveredHeaderContainer
    {
        public readonly DirectoryLocation Directory;
        public OutdatedDirectoryItem(KeyValuePair<DirectoryLocation, List<string>> directory)
        {
            Directory = directory.Key;
            DiscoveredFiles = directory.Value.EnsureNotNull().ToArray();
        }

        public override string Name => Directory.RelativePath;
        public override string AlternateName => Directory.FullPath;
        public override bool ShowCancelButton => false;
    }

    /// <summary>
    /// Offers a package for install. LocalPaths holds the context locations whose files it
    /// provides, which are synced after installation.
    /// </summary>
    private class MissingPackageItem : GalleRio.CppEngine.DiscoveredHeaderContainer
    {
        public readonly string pkg;
        public readonly List<DirectoryLocation> LocalPaths;

        public MissingPackageItem(PackageCandidate package)
        {
            this.pkg = package.Name3;
            DiscoveredFiles = package.Files.EnsureNotNull().ToArray();
            LocalPaths = package.Entries;
        }

        public override string Name => pkg;
        public override string AlternateName => null;
        public override bool ShowCancelButton => false;

        /// <summary>
        /// The package name is used as the ID, the package name and the display name.
        /// </summary>
        public LinuxPackage ToLinuxPackage()
        {
            return new LinuxPackage()
            {
                ID = pkg,
                DefaultPackageName = pkg,
                UserFriendlyName = pkg
            };
        }
    }

    /// <summary>
    /// Collects the results for one package while FindMissingDependencyPackages scans the requested
    /// files.
    /// </summary>
    private class PackageCandidate
    {
        public string Name3;
        public List<string> Files = new List<string>();
        public List<DirectoryLocation> Entries = new List<DirectoryLocation>();
    }

    /// <summary>
    /// Passes sysroot sync progress to the repair progress object under a fixed message, and writes
    /// warnings to the log.
    /// </summary>
    private class SysrootSyncLogger : IBuildLogHost
    {
        GalleRio.CppEngine.IntelliSenseSetupProgressObject _progress;
        readonly IFileModeManager _fileMgr = new TargetController.FileModeResolver();

        public SysrootSyncLogger(GalleRio.CppEngine.IntelliSenseSetupProgressObject progress)
        {
            _progress = progress;
        }

        public IFileModeManager FileModeManager => _fileMgr;

        public void LogInternalEvent(InternalEvent params_) => Logger.LogInternalEvent(params_);

        public void OnProgressUpdated(ProgressInfo params_)
        {
            _progress.UpdateProgress("Synchronizing sysroot...", params_.Fraction);
        }

        public void OnWarning(SyncError params_)
        {
            Logger.Default.Log(params_.ToString());
        }
    }
}
