/*
 * Maintains a local on-disk mirror of remote directories, with one folder per host under the
 * per-user local application data folder. Each cached remote directory lives in a numbered slot
 * folder. The slot holds a dir.txt marker with the remote path and a content folder named after
 * the path's last segment. Once a download finishes, the slot also holds done.txt and _stats.xml.
 * CacheEntry rebuilds its remote-to-local map from those markers when constructed and translates
 * paths in both directions. SyncDirectories filters the requested directories, downloads the rest
 * through DownloadSelectedDirectories and CacheEntry.Synchronize, then maps each directory to a
 * local path, with a SyncOutcome gathering transfer totals across one call.
 */
using MeldeTia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BSPEngine;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

class BuildHelpers
{
    /// <summary>
    /// Fixed at construction; every entry path, listing and removal is built under this folder.
    /// </summary>
    readonly string _RootPath;

    public BuildHelpers()
    {
        _RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualGDB\\RemoteSourceCache");
        // Creation errors are swallowed so constructing the helper never throws; the later
        // directory operations in this class catch their own errors when the folder is missing.
        try
        {
            if (!Directory.Exists(RootPath))
                Directory.CreateDirectory(RootPath);
        }
        catch
        {
        }
    }

    public string RootPath => _RootPath;

    /// <summary>
    /// Returns null instead of throwing, both for invalid host settings and for any exception
    /// raised while locating or loading the entry. With createIfMissing false, a host that was
    /// never cached also yields null.
    /// </summary>
    public static CacheEntry Open(RemoteHostSettings rhs, bool createIfMissing)
    {
        try
        {
            if (!RemoteHostSettings.IsValid(rhs))
                return null;

            BuildHelpers pc = new BuildHelpers();
            return pc.GetEntryForHost(rhs, createIfMissing);
        }
        catch
        {
            return null;
        }
    }

    public HostFormatter.HostIdentity[] ListEntries()
    {
        try
        {
            // Each subfolder of the root counts as one host entry, and its folder name becomes the
            // identity Id; returns null if the root cannot be listed.
            var ret = Directory.GetDirectories(RootPath).ArraySelect(x => new HostFormatter.HostIdentity() {Id = Path.GetFileName(x)});
            return ret;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Names the content folder inside a cache slot: "/usr/include" gives "include", while a path
    /// with neither '/' nor '\\' gives "contents".
    /// </summary>
    public static string GetLastSegment(string path)
    {
        int last = path.LastIndexOfAny(new char[] {'/', '\\'});
        if (last == -1)
            return "contents";
        return path.Substring(last + 1);
    }

    /// <summary>
    /// Returns null for an invalid identity, or when the folder is absent and create is false. When
    /// create is true the path is returned even if creating the folder threw, so callers cannot
    /// assume it exists.
    /// </summary>
    public string GetEntryPath(HostFormatter.HostIdentity rhe, bool create)
    {
        if (!rhe.IsValid)
            return null;
        string s       = Path.Combine(RootPath, rhe.Id);

        bool   exists = false;
        try
        {
            exists = Directory.Exists(s);
        }
        catch
        {
        }

        if (!exists)
        {
            if (!create)
                return null;
            try
            {
                Directory.CreateDirectory(s);
            }
            catch
            {
            }
        }

        return s;
    }

    /// <summary>
    /// Unlike GetEntryForHost, the entry receives no host settings, so its Host field is null.
    /// </summary>
    public CacheEntry CreateEntry(HostFormatter.HostIdentity rhe, bool createIfMissing)
    {
        string s = GetEntryPath(rhe, createIfMissing);
        if (s == null)
            return null;
        return new CacheEntry(s, rhe, null);
    }


    /// <summary>
    /// Derives the folder identity from the settings and stores the settings in the entry's Host
    /// field.
    /// </summary>
    public CacheEntry GetEntryForHost(RemoteHostSettings rhs, bool createIfMissing)
    {
        HostFormatter.HostIdentity rhe = HostFormatter.GetIdentity(rhs);
        if (!rhe.IsValid)
            return null;

        string s = GetEntryPath(rhe, createIfMissing);
        if (s == null)
            return null;
        return new CacheEntry(s, rhe, rhs);
    }

    /// <summary>
    /// Deletes a whole host folder, including all its cached directories, while showing progress;
    /// errors are ignored, so a missing folder is not reported.
    /// </summary>
    public void RemoveCached(string remoteKey)
    {
        try
        {
            string dir = Path.Combine(RootPath, remoteKey);
            HostHelpers.RunWithProgress(() => TarTransfer.ForcedDeleteDirectory(dir), 
                "Removing Cached Directories", $"Removing directory {dir}.", true, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the entry without creating it, so a host that was never cached adds nothing. Each
    /// cached remote directory is added as a mapping tagged as coming from the source cache.
    /// </summary>
    public void AddCachedMappings(RemoteHostSettings rhs, VisualGDBProjectHelpers.SourceDirMapping m)
    {
        CacheEntry crd = GetEntryForHost(rhs, false);
        if (crd == null)
            return;
        foreach (var v in crd.Mappings)
            m.Directories.Add(new VisualGDBProjectHelpers.SourceDirMappingEntry() { LocalDir = v.Value, RemoteDir = v.Key, Source = VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.SourceCache});
    }

    /// <summary>
    /// Sorts a copy, strips trailing '/' and keeps only directories not covered by the previously
    /// kept one, so each tree is fetched once. Example: "/usr/include/", "/usr/include/sys",
    /// "/usr/lib" becomes "/usr/include", "/usr/lib"; "/usr/include/sys" is dropped because the
    /// character after the "/usr/include" prefix is '/'. That '/' check keeps "/usr/include2" as
    /// its own root.
    /// </summary>
    public static List<string> CollapseDirectories(List<string> v)
    {
        List<string> l = new List<string>(v);
        l.Sort();
        if (l.Count == 0)
            return l;
        char[] separators = {'/'};
        string last = l[0].TrimEnd(separators);
        List<string> outRes = new List<string>() {last};

        for (int i = 1; i < l.Count; i++)
        {
            string s = l[i].TrimEnd(separators);
            if (s == last)
                continue;
            if (s.Length > last.Length && s[last.Length] == '/' && s.StartsWith(last))
                continue;
            outRes.Add(s);
            last = s;
        }

        return outRes;
    }

    /// <summary>
    /// Default downloads every requested directory again, Incremental skips directories whose slot
    /// already has done.txt, and Disabled downloads nothing and only maps what is already
    /// available.
    /// </summary>
    public enum SyncMode
    {
        Default,
        Incremental,
        Disabled
    };

    /// <summary>
    /// Returns local paths for the directories in rds in input order, leaving out any directory no
    /// source can map, so the list may be shorter than the input. sdm and pdc supply user directory
    /// mappings and are ignored unless both are non-null. w lets the downloads run inside an
    /// existing task instead of a new operation.
    /// </summary>
    public List<string> SyncDirectories(RemoteHostSettings rhs, IEnumerable<string> rds, SyncMode cto, VisualGDBProjectHelpers.SourceDirMapping sdm, VariableManager pdc, IBuildTask w = null, bool reportProgress = false)
    {
        if (rds == null)
            return null;

        Logger.Default.LogLine($"Mapping the following remote directories for {rhs}:");
        foreach (var v in rds)
            Logger.Default.LogLine("\t" + v);

        // Linux subsystem hosts bypass the cache: each path is translated by the host's source
        // settings and nothing is downloaded.
        if (rhs.Transport == TransportType.LinuxSubsystem)
        {
            var sh       = HostHelpers.GlobalServices.GetHostSettings(rhs, HostRoles.SourceSettings.Default);
            return rds.Select(x => sh.GetCachedPath(x)).ToList();
        }

        // An alias is replaced by its target settings before the entry is looked up, so an alias
        // uses its target's cache folder.
        if (rhs.Transport == TransportType.Alias)
            rhs = HostHelpers.AppServices.HostConnectionFactory.Aliases.GetTarget(rhs.HostName);

        var ced = GetEntryForHost(rhs, true);
        if (ced == null)
            return null;

        // The mounted-folder mapping is optional; if the lookup throws it stays null and no
        // directory is treated as mounted.
        SharedFolderManager.PathMapping mp = null;
        try
        {
            mp = HostHelpers.AppServices.HostConnectionFactory.PathMapper.GetPathMapping(rhs.HostName);
        }
        catch
        {
        }

        if (cto != SyncMode.Disabled)
        {
            var toDownload = new List<string>();
            foreach (string s0 in rds)
            {
                // Checks run in this order: empty or ".", already synchronized (except in Default
                // mode), covered by a user mapping, inside a mounted folder; only directories
                // passing all four are downloaded.
                if (String.IsNullOrEmpty(s0) || s0 == ".")
                    continue;
                if (cto != SyncMode.Default && ced.IsSynchronized(s0))
                {
                    Logger.Default.LogLine($"Skipping {s0}: already synchronized.");
                    continue;
                }

                if (sdm != null && pdc != null && sdm.GDBSourcePathToLocalSourcePath(s0, pdc, true, true) != null)
                {
                    Logger.Default.LogLine($"Skipping {s0}: covered by external directory map");
                    continue;
                }

                if (mp != null && mp.ToWindowsPath(s0) != null)
                {
                    Logger.Default.LogLine($"Skipping {s0}: located inside mounted folder");
                    continue;
                }

                toDownload.Add(s0);
            }

            if (toDownload.Count > 0)
            {
                Logger.Default.LogLine($"Downloading contents of {toDownload.Count} directories:");
                foreach (string s0 in toDownload)
                    Logger.Default.LogLine("\t" + s0);
            }

            // Runs even when nothing is left to download; collapsing ensures a parent and its
            // child are not both fetched.
            var res = DownloadSelectedDirectories(ced, rhs, CollapseDirectories(toDownload), w);
            if (reportProgress)
                MessageDialogs.ShowInfo("Successfully synchronized selected directories. " + res.Summarize());

            Logger.Default.LogLine("Download complete");
        }

        // Mapping priority per directory is the user directory map, then the cache (without
        // claiming new slots), then the mounted folder. Directories skipped above because they
        // were mapped or mounted resolve through that same source here.
        List<string> l = new List<string>();
        foreach (string s in rds)
        {
            string local = null;
            if (sdm != null && pdc != null)
                local = sdm.GDBSourcePathToLocalSourcePath(s, pdc, true, true);

            if (local == null)
                local = ced.GetLocalDirectory(s, false);

            if (local == null && mp != null)
                local = mp.ToWindowsPath(s);
            
            if (local != null)
                l.Add(local);
        }

        Logger.Default.LogLine($"Successfully mapped {l.Count} directories.");
        return l;
    }

    /// <summary>
    /// Runs all downloads as one operation and returns the totals gathered in a shared SyncOutcome.
    /// Without a task it starts its own operation; with one it first asks the task to prefetch if
    /// it implements IHeaderPrefetcher, then runs the callback inline on that task. An empty list
    /// does nothing and returns the outcome's initial Result.
    /// </summary>
    SourceLocation DownloadSelectedDirectories(CacheEntry crd, RemoteHostSettings rhs, List<string> dirs, IBuildTask wnd = null)
    {
        var outcome = new SyncOutcome();
        if (dirs.Count != 0)
        {
            IOperationCallback<object> callback = w =>
            {
                w.ThrowIfCanceled = true;

                foreach (string dir in dirs)
                {
                    w.AppendLogLine($"Downloading {dir}...");
                    var r = crd.Synchronize(dir, rhs, w, outcome);
                    // A directory counts as completed only when Synchronize produced a local path.
                    // Because the task is passed on, an exception inside Synchronize is rethrown
                    // and ends the loop.
                    w.ReportTaskCompletion(r.localPath != null);
                }
                return null;
            };

            if (wnd == null)
                HostHelpers.AppServices.ExecuteSafe<object>(callback, "Caching remote include directories...", 300, dirs.ToArray());
            else
            {
                (wnd as IHeaderPrefetcher)?.Prefetch(dirs.ToArray());
                callback(wnd);
            }
        }

        return outcome.Result;
    }

    /// <summary>
    /// Cache folder of one host. _Mappings keys are remote directory paths read from dir.txt
    /// markers, and values are the content folders beside those markers; lookups walk a path upward
    /// until a key matches.
    /// </summary>
    public class CacheEntry
    {
        string _Directory;
        public readonly RemoteHostSettings Host;
        const string DirectoryMarkerFile = "dir.txt";
        public readonly HostFormatter.HostIdentity Info;

        public string DirectoryName => Path.GetFileName(_Directory);

        Dictionary<string, string> _Mappings = new Dictionary<string, string>();

        /// <summary>
        /// Rebuilds _Mappings by scanning every slot. The content folder is the last subfolder
        /// enumerated in the slot, and a slot is recorded only if both its marker and that folder
        /// exist. A slot that throws is skipped without affecting the others, and two slots with
        /// the same marker text leave the later one in the map.
        /// </summary>
        internal CacheEntry(string dir, HostFormatter.HostIdentity info, RemoteHostSettings host)
        {
            _Directory = dir;
            Info = info;
            Host = host;
            try
            {
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    try
                    {
                        string marker = sub + "\\" + DirectoryMarkerFile;
                        string contents = null;
                        foreach (string inner in Directory.GetDirectories(sub))
                            contents = inner;

                        if (File.Exists(marker) && Directory.Exists(contents))
                            _Mappings[File.ReadAllText(marker).Trim()] = contents;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public IEnumerable<KeyValuePair<string, string>> Mappings => _Mappings;

        public int MappingCount => _Mappings.Count;

        /// <summary>
        /// Walks from localPath upward while it stays inside this entry's folder, looking for
        /// dir.txt in the parent of the current path; the stripped tail is appended to the marker's
        /// remote path using '/' separators. Example: ...\\0003\\include\\sys\\types.h, with
        /// 0003\\dir.txt holding "/usr/include", returns "/usr/include/sys/types.h" and localRoot
        /// ...\\0003\\include. The marker must be a single line starting with '/'.
        /// </summary>
        public string ResolveRemotePath(string localPath, out string localRoot, out string remoteRoot)
        {
            try
            {
                string path = localPath;
                string suffix = "";
                while (path.StartsWith(_Directory, StringComparison.InvariantCultureIgnoreCase))
                {
                    string marker = Path.GetDirectoryName(path) + "\\" + DirectoryMarkerFile;
                    if (File.Exists(marker))
                    {
                        string remote = File.ReadAllText(marker).Trim();
                        if (remote != null && remote.IndexOf('\n') == -1 && remote.StartsWith("/"))
                        {
                            localRoot = path;
                            remoteRoot = remote;
                            return remote + suffix.Replace('\\', '/');
                        }
                    }

                    int idx = path.LastIndexOfAny(new char[] {'/', '\\'});
                    if (idx == -1 || idx == 0)
                        break;
                    suffix = path.Substring(idx) + suffix;
                    path = path.Substring(0, idx);
                }
            }
            catch
            {
            }

            localRoot = remoteRoot = null;
            return null;
        }

        public string ResolvePath(string localPath)
        {
            string localRoot, remoteRoot;
            return ResolveRemotePath(localPath, out localRoot, out remoteRoot);
        }

        /// <summary>
        /// Strips trailing segments until a prefix is a key. Example: with key "/usr/include", the
        /// input "/usr/include/sys" gives suffix "/sys" and localPath &lt;content&gt;\\sys. Key
        /// lookup is exact and case-sensitive, and the walk ends once the only '/' left is the
        /// leading one, so "/" itself is never looked up.
        /// </summary>
        public bool TryFindMapping(string remotePath, out string localPath, out string localRoot, out string remoteRoot)
        {
            if (remotePath == null || _Mappings.Count == 0)
            {
                localPath = null;
                localRoot = null;
                remoteRoot = null;
                return false;
            }

            string suffix = "";
            while (true)
            {
                if (_Mappings.TryGetValue(remotePath, out localRoot))
                {
                    localPath = localRoot + suffix.Replace('/', '\\');
                    remoteRoot = remotePath;
                    return true;
                }

                int idx = remotePath.LastIndexOf('/');
                if (idx <= 0)
                {
                    remoteRoot = null;
                    localPath = localRoot = null;
                    return false;
                }

                suffix = remotePath.Substring(idx) + suffix;
                remotePath = remotePath.Substring(0, idx);
            }
        }

        /// <summary>
        /// Returns null for an empty path or when no cached prefix matches.
        /// </summary>
        public string MapToLocal(string remotePath)
        {
            if (string.IsNullOrEmpty(remotePath) || _Mappings == null || _Mappings.Count == 0)
                return null;

            string localPath, localRoot, remoteRoot;
            TryFindMapping(remotePath, out localPath, out localRoot, out remoteRoot);
            if (localRoot == null)
                return null;
            return ResolvePath(localRoot);
        }

        /// <summary>
        /// Normalizes the path, then returns any existing mapping, including one for an ancestor;
        /// with create false an unmatched path gives null. Otherwise the first free slot from 0000
        /// to 9999 is claimed: the slot folder, a content folder named by GetLastSegment and a
        /// marker holding the normalized path are written, and the mapping is added in memory. A
        /// slot whose creation throws is skipped and the next number is tried; the result is null
        /// if none succeeds.
        /// </summary>
        public string GetLocalDirectory(string remoteDir, bool create)
        {
            remoteDir = PathHelper.NormalizeUnixPath(remoteDir);
            string localPath, localRoot, remoteRoot;
            if (TryFindMapping(remoteDir, out localPath, out localRoot, out remoteRoot) || !create)
                return localPath;

            for (int i = 0; i < 10000; i++)
            {
                string dir = string.Format("{0}\\{1:d4}", _Directory, i);
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                        Directory.CreateDirectory(dir + "\\" + GetLastSegment(remoteDir));
                        File.WriteAllText(dir + "\\" + DirectoryMarkerFile, remoteDir);
                        string result = dir + "\\" + GetLastSegment(remoteDir);
                        _Mappings[remoteDir] = result;
                        return result;
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// A directory counts as synchronized when the slot holding its nearest mapped ancestor has
        /// done.txt, so a subdirectory of a downloaded tree also reports true; any error yields
        /// false.
        /// </summary>
        public bool IsSynchronized(string remoteDir)
        {
            try
            {
                string localPath, localRoot, remoteRoot;
                if (!TryFindMapping(remoteDir, out localPath, out localRoot, out remoteRoot))
                    return false;

                string dir = Path.GetDirectoryName(localRoot);
                return File.Exists(dir + "\\done.txt");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads _stats.xml from the slot folder; returns null when the directory is not cached or
        /// the file is missing or unreadable.
        /// </summary>
        public DirectoryStatistics LoadStatistics(string remoteDir)
        {
            try
            {
                string local = GetLocalDirectory(remoteDir, false);
                if (local == null)
                    return null;

                string statsFile = Path.GetDirectoryName(local) + "\\_stats.xml";
                XmlSerializer ser = new XmlSerializer(typeof(DirectoryStatistics));
                using (FileStream fs = File.OpenRead(statsFile))
                    return ser.Deserialize(fs) as DirectoryStatistics;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the whole slot folder that contains the directory's content, with progress;
        /// errors are ignored.
        /// </summary>
        public void Remove(string remoteDir)
        {
            try
            {
                string dir = Path.GetDirectoryName(GetLocalDirectory(remoteDir, false));
                HostHelpers.RunWithProgress(() => TarTransfer.ForcedDeleteDirectory(dir),
                    "Removing Cached Directory", $"Removing directory {dir}.", true, null);
                if (!File.Exists(remoteDir + "..\\" + DirectoryMarkerFile))
                    _Mappings.Remove(remoteDir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a connection, claims or reuses a slot, and downloads the remote directory into its
        /// content folder. The overwrite rule follows the header cache sync setting: mismatching
        /// files, missing files only, or everything. done.txt is written only after the sync
        /// returns, so an interrupted download still reads as unsynchronized for IsSynchronized and
        /// GetSyncTime.
        /// </summary>
        public EntryResult Synchronize(string remoteDir, RemoteHostSettings host, IBuildTask task = null, SyncOutcome outcome = null)
        {
            try
            {
                using (TargetController controller = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null))
                {
                    string localDir = GetLocalDirectory(remoteDir, true);
                    if (localDir == null)
                        return default(EntryResult);

                    string parentDir = Path.GetDirectoryName(localDir);
                    string doneFile = parentDir + "\\done.txt";
                    var plan = new DeploymentPlan() { Destination = remoteDir, Target = localDir, Source = SyncDirection.Download };

                    switch (HostHelpers.AppServices.AppSettings.Common.SSH.HeaderCacheSyncMode)
                    {
                        case VisualGDB.VisualGDBSettings.CommonSettings.HeaderCacheSyncMode.ReloadMismatching:
                            plan.OverwriteTrigger = QuickSyncOverwriteTrigger.Stat;
                            break;
                        case VisualGDB.VisualGDBSettings.CommonSettings.HeaderCacheSyncMode.ReloadMissing:
                            plan.OverwriteTrigger = QuickSyncOverwriteTrigger.OnlyIfMissing;
                            break;
                        default:
                            plan.OverwriteTrigger = QuickSyncOverwriteTrigger.Always;
                            break;
                    }

                    if (HostHelpers.AppServices.AppSettings.Common.SSH.DeleteLocalCopiesOfMissingHeaders)
                        plan.Options |= OverwriteMode.DeleteMissingFiles;

                    string statsFile = Path.Combine(parentDir, "_stats.xml");

                    SourceLocation stats;
                    // With a task the sync runs inside it; otherwise a separate operation is
                    // started just for this directory.
                    if (task != null)
                        stats = SyncWithStatistics(controller, plan, task, statsFile, outcome);
                    else
                        stats = HostHelpers.AppServices.ExecuteSafe<SourceLocation>(t => SyncWithStatistics(controller, plan, t, statsFile, outcome),
                            "Synchronizing " + remoteDir + "...", 0, new string[] { "Synchronizing " + remoteDir + "..." });

                    File.WriteAllText(doneFile, "This directory has been downloaded and successfully unpacked from " + controller.RemoteSettings.HostName + ":" + remoteDir);
                    return new EntryResult(localDir, stats);
                }
            }
            catch (Exception ex)
            {
                // With a task the exception is rethrown so the caller's operation fails; without
                // one the error is shown and an empty result with HasValue false is returned.
                if (task != null)
                    throw;
                MessageDialogs.HandleException(ex);
                return default(EntryResult);
            }
        }

        /// <summary>
        /// Statistics count downloaded plus skipped files and bytes, describing the whole directory
        /// rather than only what was transferred. Each result is added to the shared outcome so one
        /// SyncDirectories call reports combined totals.
        /// </summary>
        SourceLocation SyncWithStatistics(TargetController controller, DeploymentPlan plan, IBuildTask task, string statsFile, SyncOutcome outcome)
        {
            SourceLocation result = controller.SyncDirectoryWithReporter(plan, task, null, null);
            if (statsFile != null)
            {
                XmlTools.SaveObject(new DirectoryStatistics()
                {
                    TotalFiles = result.FilesDownloaded + result.FilesSkipped,
                    TotalBytes = result.BytesDownloaded + result.BytesSkipped,
                    TotalDirectories = result.Directories,
                    TotalSymlinks = result.Symlinks
                }, statsFile);
            }

            if (outcome != null)
                outcome.Result = SourceLocation.Combine(outcome.Result, result);
            return result;
        }

        /// <summary>
        /// Time of the last completed download, taken from done.txt's write time; default(DateTime)
        /// when the directory is not cached or no download completed.
        /// </summary>
        public DateTime GetSyncTime(string remoteDir)
        {
            string local = GetLocalDirectory(remoteDir, false);
            if (local == null)
                return default(DateTime);

            try
            {
                string doneFile = Path.GetDirectoryName(local) + "\\done.txt";
                if (File.Exists(doneFile))
                    return File.GetLastWriteTime(doneFile);
                return default(DateTime);
            }
            catch
            {
                return default(DateTime);
            }
        }

        /// <summary>
        /// Latest of the entry folder's creation time and each mapping's done.txt time;
        /// default(DateTime) on error.
        /// </summary>
        public DateTime GetLastModified()
        {
            try
            {
                DateTime result = File.GetCreationTime(_Directory);
                foreach (var kv in _Mappings)
                {
                    DateTime time = GetSyncTime(kv.Key);
                    if (time > result)
                        result = time;
                }
                return result;
            }
            catch
            {
                return default(DateTime);
            }
        }

        /// <summary>
        /// localPath is null in a default instance, which HasValue reports as false.
        /// </summary>
        public struct EntryResult
        {
            public readonly string localPath;
            public readonly SourceLocation Statistics;

            public bool HasValue => !string.IsNullOrEmpty(localPath);

            public EntryResult(string localPath, SourceLocation statistics)
            {
                this.localPath = localPath;
                Statistics = statistics;
            }
        }
    }

    /// <summary>
    /// Shared by all downloads of one call; Result starts null and accumulates through
    /// SourceLocation.Combine.
    /// </summary>
    public class SyncOutcome
    {
        public SourceLocation Result;
    }
}
