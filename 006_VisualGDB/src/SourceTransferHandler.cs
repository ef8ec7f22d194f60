/*
 * Before a build, brings remote copies of the project sources up to date, and the route taken
 * depends on how the project reaches its host. Nothing is done when there is no valid remote host
 * or the transport is the Linux subsystem. In local builds, only a test-framework quick sync is
 * done. With a mounted directory, test-framework files are copied into the mount. Otherwise the
 * sources are uploaded through the transfer action, followed by the test-framework sources. After
 * that, additional directories with a Build trigger are synchronized, grouped by property sheet
 * under a per-sheet lock. The constructor derives the test-framework base paths that
 * RemapRemotePath later rewrites into the remote subdirectory. SaveSourceCache and CleanUp persist
 * or discard the sync cache and the remote copy.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;
using VisualGDB.Backend;
using ZalmeZa.Commands;

internal class SourceTransferHandler : BuildInstanceBase, ComponentBase, IDisposable
{
    private readonly SourceTransferAction _TransferAction;
    private readonly MountedDirectoryEntry _MountedDirectory;
    private readonly bool _ForceTransfer;
    private readonly RemoteHostSettings _RemoteHostSettings;
    private readonly bool _IgnoreErrors;
    private readonly bool _AggressiveFileCheck;
    private readonly TestFrameworkInfo _TestFramework;
    private readonly SynchronizedDirectory[] _AdditionalDirectories;
    private readonly string _PredefinedQuickSyncScript;
    /// <summary>
    /// Test-framework source directory with forward slashes, or null when the project has no test
    /// framework. RemapRemotePath matches paths against it.
    /// </summary>
    string _InstanceSourceDir;
    /// <summary>
    /// Macro-based spelling of the same directory, so paths written with the placeholder are
    /// remapped too.
    /// </summary>
    string _InstancePlaceholderForLocal;

    public SourceTransferHandler(ProjectContext4 project, SourceTransferAction transferAction, MountedDirectoryEntry mountedDirectory,
        RemoteHostSettings remoteHostSettings, bool forceTransfer, bool ignoreErrors, bool aggressiveFileCheck, SynchronizedDirectory[] additionalDirectories = null, string predefinedQuickSyncScript = null) : base(project)
    {
        _TransferAction = transferAction;
        _MountedDirectory = mountedDirectory;
        _RemoteHostSettings = remoteHostSettings;
        _ForceTransfer = forceTransfer;
        _IgnoreErrors = ignoreErrors;
        _AggressiveFileCheck = aggressiveFileCheck;
        _TestFramework = project.Toolchain;
        _AdditionalDirectories = additionalDirectories;
        _PredefinedQuickSyncScript = predefinedQuickSyncScript;

        if (_TestFramework != null)
        {
            // For example, a root of C:\TF and an ID of gtest give "C:/TF/gtest" and
            // "$(TESTFW_BASE_LOCAL)/gtest".
            _InstanceSourceDir = HostHelpers.TestFrameworksRoot.Replace('\\', '/') + "/" + _TestFramework.Definition.ID;
            _InstancePlaceholderForLocal = "$(TESTFW_BASE_LOCAL)/" + _TestFramework.Definition.ID;
        }

    }

    //Second out parameter indicates that the user does not need to run a normal build
    public virtual bool TransferSources(bool isFinalAttempt, out bool hasNotedAdditionalSyncSteps)
    {
        hasNotedAdditionalSyncSteps = false;

        // Returning true here also skips the additional-directory sync below.
        if (!RemoteHostSettings.IsValid(_RemoteHostSettings) || _RemoteHostSettings?.Transport == TransportType.LinuxSubsystem)
            return true;    //This project does not use a remote host

        // In a local build the predefined quick-sync script value is passed as the remote base
        // directory with newFilesOnly set, and the result of that sync is ignored.
        if (Services.IsLocalBuild)
        {
            if (_PredefinedQuickSyncScript != null)
            {
                if (_TestFramework?.Definition != null)
                    SynchronizeTestFrameworkDirectory(isFinalAttempt, _PredefinedQuickSyncScript, _RemoteHostSettings, true);
            }
            return true;
        }

        if (_TransferAction != null)
        {
            // Writes the host onto the shared transfer action, so the upload below and
            // SaveSourceCache work against this host.
            _TransferAction.RemoteHost = _RemoteHostSettings;
        }

        if (_MountedDirectory != null)
        {
            if (DebugOutputFlags.IsVerbose)
                Services.WriteLine("The project is using a mounted directory. Skipping file transfer...", OutputLineType.Info);

            if (_TestFramework?.Definition != null && _InstanceSourceDir != null)
            {
                string target = Services.CommandTransformer.NormalizeDir(_MountedDirectory.LocalDirectory);
                if (DebugOutputFlags.IsVerbose)
                    Services.WriteLine("Synchronizing " + _InstanceSourceDir + " => " + target + "...", OutputLineType.Info);

                // Relative paths are rebuilt under the mount. For example,
                // "C:/TF/gtest/include/a.h" becomes target plus "include/a.h". Only missing files,
                // or files whose timestamp differs in either direction, are copied.
                foreach (var src in Directory.GetFiles(_InstanceSourceDir, "*.*", SearchOption.AllDirectories))
                {
                    string dst = Path.Combine(target, src.Substring(_InstanceSourceDir.Length + 1));
                    if (!File.Exists(dst) || File.GetLastWriteTime(dst) != File.GetLastWriteTime(src))  //Copy only if the destination file does not exist or has a different timestamp
                    {
                        Services.WriteLine("\tCopying " + src + " => " + dst + "...", OutputLineType.Info);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.Copy(src, dst, true);
                    }
                }
            }
        }
        else if(_TransferAction != null)
        {
            // Starts as enabled so that, without a test framework, only the main upload decides
            // success.
            var syncTestFramework = new ProjectContext4.ParsedOption { IsEnabled = true };

            var synced = Services.UploadSources(_TransferAction, isFinalAttempt);
            if (synced.IsEnabled)
            {
                if (_TestFramework?.Definition != null)
                {
                    if (DebugOutputFlags.IsVerbose)
                        Services.WriteLine("Transferring test framework sources...", OutputLineType.Info);

                    // This exception is not caught here, so it escapes even when transfer errors
                    // are set to be ignored.
                    if (string.IsNullOrEmpty(Services.CommonSettings?.TestFrameworkSubdirectory))
                        throw new Exception("Test framework subdirectory not set. Please recheck your test framework settings");

                    syncTestFramework = SynchronizeTestFrameworkDirectory(isFinalAttempt, _TransferAction.RemoteDirectory, _TransferAction.RemoteHost, _TransferAction.TransferNewFilesOnly);
                }
            }

            // A failure of either upload produces a warning and success when errors are ignored.
            // Otherwise it produces an error and false.
            if (!synced.IsEnabled || !syncTestFramework.IsEnabled)
            {
                if (_IgnoreErrors)
                {
                    Services.WriteLine("Source file transfer failed. Your build results may end up unexpected.", OutputLineType.Warning);
                    return true;
                }
                else
                {
                    Services.WriteLine("Source file transfer failed. If you want to build your project nonetheless, edit project properties to ignore transfer errors.", OutputLineType.Error);
                    return false;
                }
            }
            else
            {
                // The out flag is set only when a forced transfer was requested and both results
                // report Priority 0.
                if (synced.Priority == 0 && syncTestFramework.Priority == 0 && _ForceTransfer)
                    hasNotedAdditionalSyncSteps = true;
            }
        }

        if(_AdditionalDirectories != null)
        {
            // Directories that do not come from a property sheet share the empty key, so they are
            // synced as one batch.
            foreach (var g in _AdditionalDirectories.Where(d => d.HasTrigger(DirectorySyncTriggers.Build)).GroupBy(dir => (dir.Source as SynchronizedDirectorySource.SheetSource)?.SheetId ?? ""))
            {
                var reqs = g.ArraySelect(d => ToRequest(d));
                using (var l = PropertySheetStorage.AcquireSyncLock(g.Key))
                {
                    // A null lock makes the condition true, so the sync still runs. A group that
                    // another holder synced recently is skipped.
                    if(l?.IsRecentlySynced() != true)
                    {
                        var result = Services.DefaultHostContext.SyncWithReport(reqs, Services.GetOutputWriter(), Services.SyncCache, ITransferOptionsSource.TransferAction.None, null);
                        Services.WriteLine($"Synchronized {reqs.Length} additional directories: " + result.Item.ToString(), OutputLineType.Raw);
                        foreach (var r in reqs)
                            Services.WriteLine("  " + r.Target + " " + DirectionToString(r.Source) + " " + r.Destination, OutputLineType.Raw);
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Uploads the whole test-framework subproject recursively. For example, a base of /home/u/proj
    /// with subdirectory tf targets /home/u/proj/tf.
    /// </summary>
    private ProjectContext4.ParsedOption SynchronizeTestFrameworkDirectory(bool isFinalAttempt, string remoteBaseDir, RemoteHostSettings host, bool newFilesOnly)
    {
        var tfRequest = new SourceTransferAction
        {
            FileMasks = new List<string> { "*" },
            IncludeSubdirectories = true,
            LocalDirectory = _TestFramework.Subproject,
            RemoteDirectory = remoteBaseDir + "/" + Services.CommonSettings.TestFrameworkSubdirectory,
            RemoteHost = host,
            TransferNewFilesOnly = newFilesOnly
        };

        return Services.UploadSources(tfRequest, isFinalAttempt);
    }

    /// <summary>
    /// Only Download is shown as "&lt;=". Every other direction prints "=&gt;".
    /// </summary>
    private static string DirectionToString(SyncDirection d)
    {
        switch (d)
        {
            case SyncDirection.Download: return "<=";
            default: return "=>";
        }
    }

    public void Dispose()
    {}

    /// <summary>
    /// Runs only when a project directory, a local directory, local caching and a sync cache are
    /// all present. The canonized local directory keys both the cache sink and the stamp cache
    /// file.
    /// </summary>
    public void SaveSourceCache()
    {
        if (Services.ProjectDirectory != null)
        {
            if (_TransferAction?.LocalDirectory != null && _TransferAction.UsesLocalCache && Services.SyncCache != null)
            {
                var local = PathUtils.CanonizeDir(Services.CommandTransformer.NormalizeDir(_TransferAction.LocalDirectory));
                var remote = Services.CommandTransformer.NormalizeDir(_TransferAction.RemoteDirectory);
                using (var l = Services.SyncCache.CreateSink(local, remote, ITransferOptionsSource.TransferAction.None))
                {
                    FileAttributeSetter.SaveStampingCache(l, InstallPath.GetStampCacheFile(local), true);
                }
            }
        }
    }

    public void CleanUp()
    {
        // A failure to delete the cache file is ignored silently. A failure to reset the sync
        // cache is reported to the output, and cleanup continues in both cases.
        var cacheFile = Path.Combine(Services.ProjectDirectory, "SourceCache.dat");
        try
        {
            if (File.Exists(cacheFile))
                File.Delete(cacheFile);
        }
        catch
        {
        }

        try
        {
            if (Services.SyncCache != null)
                Services.SyncCache.ResetCache();
        }
        catch (Exception ex)
        {
            Services.WriteLine(ex.Message, OutputLineType.Error);
        }

        // The remote copy is removed only with aggressive checking on, no mounted directory, and
        // an uploaded transfer action.
        if (_AggressiveFileCheck && _MountedDirectory == null && _TransferAction != null)
        {
            var remotePath = Services.CommandTransformer.NormalizeDir(_TransferAction.RemoteDirectory);
            // The path must be absolute and contain a second slash after the first character. "/"
            // and "/home" are refused, "//x" is refused because its second slash is at index 1,
            // and "/home/u/proj" passes with the slash at index 5.
            if (remotePath != null && remotePath.Length > 0 && remotePath.StartsWith("/") && remotePath.IndexOf('/', 1) > 1)
            {
                Services.WriteLine("Removing " + remotePath + "...", OutputLineType.Raw);

                Services.DefaultHostContext.ExecuteCommand("rm", "-rf " + QuoteShellArgument(remotePath), null, null, null, -1, VisualGDBExtensibility.CommandFlags.None);
                // After "rm -rf", "test -e" is run, and if it succeeds the directory still exists,
                // so a warning is printed.
                if(Services.DefaultHostContext.Succeeds("test", "-e " + QuoteShellArgument(remotePath), null, null, null, -1, VisualGDBExtensibility.CommandFlags.None))
                    Services.WriteLine(remotePath + "Could not be deleted. Please check the access rights.", OutputLineType.Warning);
            }
            else
                Services.WriteLine("Refusing to remove " + remotePath + ". Relative paths, root directory and directories inside root cannot be removed due to safety.", OutputLineType.Warning);
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell reads
    /// it literally. For example, it's becomes 'it'\''s'.
    /// </summary>
    private static string QuoteShellArgument(string value)
    {
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Rewrites a path under the test-framework directory to the matching place under the remote
    /// test-framework subdirectory. It acts only when a test framework is defined and sources are
    /// uploaded, not mounted.
    /// </summary>
    public void RemapRemotePath(string sourceDir, ref string path)
    {
        if (_TestFramework?.Definition == null || _MountedDirectory != null || _TransferAction == null || _InstanceSourceDir == null)
            return;

        // Relative paths are resolved against sourceDir. Paths starting with a "$(" macro are left
        // for the placeholder check.
        if (!Path.IsPathRooted(path) && !path.StartsWith("$("))
            path = Path.GetFullPath(Path.Combine(sourceDir, path));

        if (path.Contains(".."))
            path = Path.GetFullPath(path);

        // The prefix matches only as a whole directory: the path is the directory itself or lies
        // below it, not in a sibling whose name merely starts with the framework ID.
        if (_InstanceSourceDir != null && (path.Replace('\\', '/') + "/").StartsWith(_InstanceSourceDir + "/", StringComparison.InvariantCultureIgnoreCase))
        {
            // Throws instead of producing a path with a missing subdirectory.
            if (Services.CommonSettings?.TestFrameworkSubdirectory == null)
                throw new Exception("Test framework subdirectory not set. Please recheck your test framework settings");

            // Substring skips the prefix plus the separator after it; the directory itself leaves
            // nothing after the subdirectory.
            path = Path.Combine(sourceDir, Services.CommonSettings?.TestFrameworkSubdirectory + "/" + path.Substring(Math.Min(path.Length, _InstanceSourceDir.Length + 1)));
            // For example, with base "C:/TF/gtest" (11 characters) and subdirectory tf,
            // "C:\TF\gtest\src\a.cpp" keeps "src\a.cpp" from index 12 and becomes sourceDir
            // combined with "tf/src\a.cpp".
            return;
        }

        // Handles the placeholder form in the same way. For example,
        // "$(TESTFW_BASE_LOCAL)/gtest/inc" becomes sourceDir combined with "tf/inc".
        if (_InstancePlaceholderForLocal != null && (path.Replace('\\', '/') + "/").StartsWith(_InstancePlaceholderForLocal + "/", StringComparison.InvariantCultureIgnoreCase))
        {
            if (Services.CommonSettings?.TestFrameworkSubdirectory == null)
                throw new Exception("Test framework subdirectory not set. Please recheck your test framework settings");

            path = Path.Combine(sourceDir, Services.CommonSettings?.TestFrameworkSubdirectory + "/" + path.Substring(Math.Min(path.Length, _InstancePlaceholderForLocal.Length + 1)));
        }
    }

    /// <summary>
    /// Converts a synchronized directory's transfer action into the quick-sync request that
    /// SyncWithReport takes.
    /// </summary>
    DeploymentPlan ToRequest(SynchronizedDirectory dir)
    {
        return Services.CommandTransformer.CreateTransferAction(dir.TransferAction).ToQuickSyncRequest(null);
    }
}
