/*
 * Plans a file synchronisation between a local directory tree and a recorded remote file set by
 * producing an ordered action list. It does not carry out any of the actions. DownloadPlanner
 * walks the remote listing against what is on local disk. UploadPlanner first scans the whole
 * local tree and then walks it against the old remote listing. Both planners append to one
 * SyncActionList through EnterDirectory scopes: each scope closes with a GoToParentDirectory, or
 * drops its enter action if nothing was added inside it. Counters go into Statistics, problems are
 * raised through WarningReported, and SyncRelativePath builds the slash-separated paths relative
 * to the sync root that the upload side uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ManagedLibSSH2;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

/// <summary>
/// Holds the plan as an ordered script of SyncAction entries plus a separate list of symlink
/// requests. The directory actions move relative to the current directory, so the order of Actions
/// carries meaning.
/// </summary>
internal class SyncActionList
{
    /// <summary>
    /// Each EnterDirectory or CreateAndEnterDirectory is matched by a later GoToParentDirectory,
    /// unless DirectoryScope removes an enter that got nothing inside it; file actions apply to
    /// whichever directory is current at that point.
    /// </summary>
    public List<SyncAction> Actions = new List<SyncAction>();
    /// <summary>
    /// Only DownloadPlanner fills this, with absolute local paths; UploadPlanner emits
    /// CreateRemoteSymlink actions into Actions instead.
    /// </summary>
    public List<SymlinkRequest> Symlinks = new List<SymlinkRequest>();

    /// <summary>
    /// Although private, this is called by the nested planners and by DirectoryScope, since nested
    /// types can reach private members of the enclosing class.
    /// </summary>
    private void Add(ActionType type, string content, int numericID = 0)
    {
        Actions.Add(new SyncAction(type, content, numericID));
    }

    /// <summary>
    /// The depth is taken after the enter action is added. With 5 actions queued, the enter makes 6
    /// and depth is 6; if the count is still 6 when the scope is disposed, the entry at index 5 is
    /// removed again.
    /// </summary>
    public IDisposable EnterDirectory(string name, bool exists, int numericID)
    {
        Add(exists ? ActionType.EnterDirectory : ActionType.CreateAndEnterDirectory, name, numericID);
        var depth = Actions.Count;
        return new DirectoryScope(this, depth);
    }

    public enum ActionType
    {
        CreateAndEnterDirectory,
        EnterDirectory,
        GoToParentDirectory,
        TransferFile,
        DeleteTargetFile,
        DeleteEmptyTargetDirectory,
        DeleteTargetDirectoryRecursively,
        CreateRemoteSymlink,
        PrintStderrMessage
    }

    /// <summary>
    /// NumericID depends on the producer: the remote file Id for download transfers, an index into
    /// UploadPlanner.SourceFiles for upload transfers, the scanned Mode for upload directory
    /// enters, and 0 otherwise.
    /// </summary>
    public struct SyncAction
    {
        public readonly ActionType Type;
        public readonly string Content;
        public readonly int NumericID;

        public SyncAction(ActionType type, string content, int numericID = 0)
        {
            Type = type;
            Content = content;
            NumericID = numericID;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Type, Content);
        }
    }

    public struct SymlinkRequest
    {
        public readonly string LocalPath;
        public readonly string Target;
        public readonly bool IsDirectory;

        /// <summary>
        /// Stores only the absolute path string of the InstallPath, so the request does not keep
        /// the InstallPath itself.
        /// </summary>
        public SymlinkRequest(InstallPath localPath, string target, bool isDir)
        {
            LocalPath = localPath.FullPath;
            Target = target;
            IsDirectory = isDir;
        }
    }

    public class SyncPlannerBase
    {
        /// <summary>
        /// Counters that both planners increment in place while planning; BuildPlan does not reset
        /// them, so repeated calls keep accumulating.
        /// </summary>
        public SourceLocation Statistics;
        protected readonly IBuildGraphService FileSystem;
        /// <summary>
        /// Backing delegate for WarningReported; ListEntries and ReportWarning invoke it through a
        /// null-conditional call, so having no subscribers is allowed.
        /// </summary>
        private Action<SyncWarning, Exception> warningReported;

        public event Action<SyncWarning, Exception> WarningReported
        {
            add
            {
                // Compare-and-swap loop: build the combined delegate from the value read and
                // publish it only if the field still holds that value. Otherwise retry with what
                // another thread wrote, so concurrent subscriptions are not lost.
                Action<SyncWarning, Exception> act = warningReported;
                Action<SyncWarning, Exception> action;
                do
                {
                    action = act;
                    var action2 = (Action<SyncWarning, Exception>) Delegate.Combine(action, value);
                    act = Interlocked.CompareExchange(ref warningReported, action2, action);
                } while ((object) act != action);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove.
                Action<SyncWarning, Exception> act = warningReported;
                Action<SyncWarning, Exception> action;
                do
                {
                    action = act;
                    var action2 = (Action<SyncWarning, Exception>) Delegate.Remove(action, value);
                    act = Interlocked.CompareExchange(ref warningReported, action2, action);
                } while ((object) act != action);
            }
        }

        public SyncPlannerBase(IBuildGraphService fileSystem)
        {
            FileSystem = fileSystem;
        }

        /// <summary>
        /// Keys ignore case, so entries such as "A.txt" and "a.txt" collapse into one and the later
        /// entry wins. If listing fails partway, the warning is raised and the entries collected so
        /// far are returned, and callers treat the rest as absent.
        /// </summary>
        protected Dictionary<string, FileOperationRunner.FileSystemEntry> ListEntries(InstallPath directory)
        {
            var dictionary = new Dictionary<string, FileOperationRunner.FileSystemEntry>(StringComparer.InvariantCultureIgnoreCase);
            try
            {
                foreach (var file in FileSystem.GetDependencies(directory, true))
                    dictionary[file.Name] = file;
            }
            catch (Exception ex)
            {
                warningReported?.Invoke(
                    new SyncWarning {Path = directory.FullPath, WarningType = QuickSyncWarningType.UnreadableLocalDirectory},
                    ex);
            }

            return dictionary;
        }

        protected void ReportWarning(SyncWarning warning, Exception exception)
        {
            warningReported?.Invoke(warning, exception);
        }

        /// <summary>
        /// Every include and exclude check in both planners goes through this single call to
        /// QuickSyncEngine.Passes.
        /// </summary>
        protected bool IsIncluded(string path, PathMask[] filters)
        {
            return QuickSyncEngine.Passes(path, filters);
        }
    }

    public class DownloadPlanner : SyncPlannerBase
    {
        /// <summary>
        /// Rebuilt by each BuildPlan or BuildDeletionPlan call; the nested methods append to
        /// whichever list is current.
        /// </summary>
        private SyncActionList result;
        private DeploymentPlan plan;
        private RemoteFileSet oldFileSet;

        public DownloadPlanner(DeploymentPlan plan, RemoteFileSet oldFileSet, IBuildGraphService fileSystem) : base(fileSystem)
        {
            this.plan = plan;
            this.oldFileSet = oldFileSet;
        }

        /// <summary>
        /// oldFileSet is the remote tree being copied down and plan.Target is the local root it is
        /// compared against.
        /// </summary>
        public SyncActionList BuildPlan()
        {
            result = new SyncActionList();

            ProcessDirectory(InstallPath.FromPath(plan.Target), oldFileSet.Root);
            return result;
        }

        private void ProcessDirectory(InstallPath absolutePath, RemoteFileSet.RemoteDirectory oldDir)
        {
            // Matched names are removed from this dictionary as they are handled. Whatever is left
            // at the end exists only locally and is what DeleteMissingFiles acts on.
            var existingFiles = ListEntries(absolutePath);
            // One case-insensitive name set covers the files, subdirectories and links of this
            // directory. After a file named "x", a subdirectory or link named "X" is skipped.
            var getOrCreator = new UniqueNameSet();
            ++Statistics.Directories;
            foreach (var file in oldDir.Files)
            {
                // Names containing ':' are reported and skipped in all three loops.
                if (file.Name.Contains(":"))
                {
                    ReportWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, absolutePath.Combine(file.Name).FullPath, 0), null);
                    continue;
                }

                if (!IsIncluded(file.Name, plan.Excludes)) continue;
                if (!getOrCreator.TryAdd(file.Name)) continue;
                FileOperationRunner.FileSystemEntry existingRemoteFile;
                if (existingFiles.TryGetValue(file.Name, out existingRemoteFile))
                {
                    existingFiles.Remove(file.Name);
                    // A local directory or link occupying a file's name is queued for deletion,
                    // and the file then falls through to the transfer below.
                    if (existingRemoteFile.HasAttribute(FileAttributes.Directory | FileAttributes.ReparsePoint))
                    {
                        DeleteEntry(absolutePath, existingRemoteFile);
                    }
                    else
                    {
                        // Any trigger not listed here, such as LocalCache, leaves the switch and
                        // transfers the file.
                        switch (plan.OverwriteTrigger)
                        {
                            case QuickSyncOverwriteTrigger.Always:
                                break;
                            case QuickSyncOverwriteTrigger.OnlyIfMissing:
                                ++Statistics.FilesSkipped;
                                Statistics.BytesSkipped += existingRemoteFile.Size;
                                continue;
                            case QuickSyncOverwriteTrigger.Stat:
                                // The remote file's stamp is compared with the local entry's
                                // stamp; a match counts the local size as skipped.
                                var remoteFileAttributes = file.ToFileStamp();
                                var attributes = new FileOperationRunner.RemoteOperation(existingRemoteFile);
                                if (FileOperationRunner.RemoteOperation.SameStamp(remoteFileAttributes, attributes))
                                {
                                    ++Statistics.FilesSkipped;
                                    Statistics.BytesSkipped += existingRemoteFile.Size;
                                    continue;
                                }

                                break;
                        }
                    }
                }

                Statistics.BytesDownloaded += file.Size;
                // The remote file Id travels as NumericID so the executor can fetch that exact
                // file.
                result.Add(ActionType.TransferFile, file.Name, file.Id);
                ++Statistics.FilesDownloaded;
            }

            foreach (var dir in oldDir.Subdirectories)
            {
                if (dir.Name.Contains(":"))
                {
                    ReportWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, absolutePath.Combine(dir.Name).FullPath, 0), null);
                    continue;
                }

                // Subdirectories are filtered against Includes by their full path with backslashes
                // turned into '/'. A null FullPath bypasses the filter entirely.
                if (dir.FullPath != null && !IsIncluded(dir.FullPath.Replace('\\', '/'), plan.Includes))
                    continue;
                if (!getOrCreator.TryAdd(dir.Name)) continue;
                var forcedCreation = false;
                FileOperationRunner.FileSystemEntry existingRemoteFile;
                if (existingFiles.TryGetValue(dir.Name, out existingRemoteFile))
                {
                    existingFiles.Remove(dir.Name);
                    // A local link or a non-directory occupying the directory's name is deleted,
                    // and forcedCreation stays false, so CreateAndEnterDirectory is queued.
                    if (existingRemoteFile.HasAttribute(FileAttributes.ReparsePoint) ||
                        !existingRemoteFile.HasAttribute(FileAttributes.Directory))
                    {
                        DeleteEntry(absolutePath, existingRemoteFile);
                    }
                    else
                    {
                        // Despite its name, true here means a real local directory already exists,
                        // which selects plain EnterDirectory.
                        forcedCreation = true;
                    }
                }

                // Disposing the scope adds GoToParentDirectory, or removes the enter action if the
                // recursive call queued nothing.
                using (result.EnterDirectory(dir.Name, forcedCreation, 0))
                {
                    ProcessDirectory(absolutePath.Combine(dir.Name), dir);
                }
            }

            foreach (var file in oldDir.Links)
            {
                if (file.Name.Contains(":"))
                {
                    ReportWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, absolutePath.Combine(file.Name).FullPath, 0), null);
                    continue;
                }

                if (!getOrCreator.TryAdd(file.Name)) continue;
                // Counted before the filters below, so links that are then filtered out still
                // count.
                ++Statistics.Symlinks;
                if (file.IsDirectory)
                {
                    // Directory links are checked against Includes by their resolved path, while
                    // file links are checked against Excludes by name, matching the checks used
                    // for directories and files above.
                    if (!IsIncluded(oldDir.ResolvePath(file.Name).Replace('\\', '/'), plan.Includes)) continue;
                }
                else if (!IsIncluded(file.Name, plan.Excludes))
                {
                    continue;
                }

                FileOperationRunner.FileSystemEntry existingRemoteFile;
                if (existingFiles.TryGetValue(file.Name, out existingRemoteFile))
                {
                    existingFiles.Remove(file.Name);
                    // An existing local link is kept only if it is a reparse point of the same
                    // directory-ness, ReadLink returns the same target, and its Value flag is
                    // true. Any read error is swallowed and the link is requested again.
                    if (existingRemoteFile.HasAttribute(FileAttributes.ReparsePoint) &&
                        existingRemoteFile.HasAttribute(FileAttributes.Directory) == file.IsDirectory)
                        try
                        {
                            var absoluteLocalTarget = PathUtils.ReadLink(absolutePath.Combine(file.Name).FullPath);
                            if (absoluteLocalTarget.Key == file.Target && absoluteLocalTarget.Value)
                                continue;
                        }
                        catch
                        {
                        }
                }

                // Unlike other download work, links go into Symlinks with absolute local paths
                // rather than into Actions.
                result.Symlinks.Add(new SymlinkRequest(absolutePath.Combine(file.Name), file.Target, file.IsDirectory));
            }

            // Remaining local-only entries are deleted only under DeleteMissingFiles, after the
            // same filter checks used for incoming entries.
            if ((plan.Options & OverwriteMode.DeleteMissingFiles) != 0)
                foreach (var remainder in existingFiles)
                {
                    if (remainder.Value.HasAttribute(FileAttributes.Directory))
                    {
                        if (!IsIncluded(oldDir.ResolvePath(remainder.Key).Replace('\\', '/'), plan.Includes)) continue;
                    }
                    else if (!IsIncluded(remainder.Key, plan.Excludes))
                    {
                        continue;
                    }

                    DeleteEntry(absolutePath, remainder.Value);
                }
        }

        /// <summary>
        /// Links are deleted as themselves, without following them. Real directories are emptied
        /// child by child before DeleteEmptyTargetDirectory is queued, so the directory is empty
        /// when its own delete runs. Content here is an absolute local path.
        /// </summary>
        public void DeleteEntry(InstallPath directoryPath, FileOperationRunner.FileSystemEntry subEntry)
        {
            var subPath = directoryPath.Combine(subEntry.Name);
            if (subEntry.HasAttribute(FileAttributes.ReparsePoint))
            {
                if (subEntry.HasAttribute(FileAttributes.Directory))
                {
                    result.Add(ActionType.DeleteEmptyTargetDirectory, subPath.FullPath, 0);
                }
                else
                {
                    ++Statistics.FilesDeleted;
                    result.Add(ActionType.DeleteTargetFile, subPath.FullPath, 0);
                }
            }
            else
            {
                if (subEntry.HasAttribute(FileAttributes.Directory))
                    try
                    {
                        // Children are listed with false as the second argument, unlike the true
                        // passed in ListEntries.
                        foreach (var file in FileSystem.GetDependencies(subPath, false))
                            DeleteEntry(subPath, file);
                        result.Add(ActionType.DeleteEmptyTargetDirectory, subPath.FullPath, 0);
                    }
                    catch (Exception ex)
                    {
                        // If listing fails, actions already queued for earlier children stay, but
                        // the directory's own delete is not queued.
                        ReportWarning(new SyncWarning {Path = subPath.FullPath, WarningType = QuickSyncWarningType.UnreadableLocalDirectory}, ex);
                    }
                else
                {
                    ++Statistics.FilesDeleted;
                    result.Add(ActionType.DeleteTargetFile, subPath.FullPath, 0);
                }
            }
        }

        /// <summary>
        /// Deletes only top-level directories under base_ whose names appear in dirs, ignoring
        /// case; a null dirs deletes nothing. Listing errors from GetDependencies are not caught
        /// here.
        /// </summary>
        public SyncActionList BuildDeletionPlan(InstallPath base_, string[] dirs)
        {
            result = new SyncActionList();
            var hashSet = (dirs ?? new string[0]).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            foreach (var file in FileSystem.GetDependencies(base_, true))
                if (file.HasAttribute(FileAttributes.Directory) && hashSet.Contains(file.Name ?? ""))
                    DeleteEntry(base_, file);
            return result;
        }

        /// <summary>
        /// Case-insensitive; TryAdd returns false for a name already seen, so only the first entry
        /// with a given name is planned.
        /// </summary>
        private class UniqueNameSet
        {
            public bool TryAdd(string content)
            {
                if (names.Contains(content)) return false;
                names.Add(content);
                return true;
            }

            private HashSet<string> names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Here the local tree is the source, and oldFileSet describes what the remote side held after
    /// the previous sync.
    /// </summary>
    public class UploadPlanner : SyncPlannerBase
    {
        private SyncActionList result;
        private DeploymentPlan plan;
        private RemoteFileSet oldFileSet;
        private readonly IFileSink fileSink;
        private readonly bool ignoreCache;
        private readonly IExpressionResolver resolver;
        /// <summary>
        /// Filled by ScanDirectory for every scanned local directory, keyed by full local path
        /// ignoring case. It lets symlinks that point into the tree be turned into relative link
        /// targets.
        /// </summary>
        private Dictionary<string, SourceDirectoryInfo> sourceDirectories = new Dictionary<string, SourceDirectoryInfo>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Index 0 is taken by an empty path in the constructor, so the first registered file gets
        /// index 1 and no upload transfer carries the default NumericID 0.
        /// </summary>
        public readonly List<InstallPath> SourceFiles = new List<InstallPath>();
        /// <summary>
        /// Passed as the old directory for source subdirectories that had no directory counterpart
        /// in oldFileSet.
        /// </summary>
        private RemoteFileSet.RemoteDirectory emptyDirectory = new RemoteFileSet.RemoteDirectory(null, null);

        public UploadPlanner(DeploymentPlan plan, RemoteFileSet oldFileSet, IFileSink fileSink, bool ignoreCache, IExpressionResolver resolver, IBuildGraphService fileSystem)
            : base(fileSystem)
        {
            this.plan = plan;
            this.oldFileSet = oldFileSet;
            this.fileSink = fileSink;
            this.ignoreCache = ignoreCache;
            this.resolver = resolver;
            SourceFiles.Add(new InstallPath(""));
        }

        private ScanResult ScanDirectory(InstallPath remoteFullPath, SyncRelativePath relativePathSRC)
        {
            // Appending "." lets a directory be tested as itself; for example "a/b" becomes
            // "a/b/.". The result decides whether this directory's files are considered at all.
            var isDirectoryFilterPassing = IsIncluded(relativePathSRC.Append(".").Value, plan.Includes);
            sourceDirectories[remoteFullPath.FullPath] = new SourceDirectoryInfo(relativePathSRC, isDirectoryFilterPassing);
            var existingFilesList = new List<ExistingEntry>();
            FileOperationRunner.FileSystemEntry[] remoteFiles;
            try
            {
                remoteFiles = FileSystem.GetDependencies(remoteFullPath, true).ToArray();
            }
            catch (Exception ex)
            {
                // An unreadable directory is reported and treated as empty, so scanning of the
                // rest of the tree continues.
                ReportWarning(new SyncWarning(QuickSyncWarningType.UnreadableLocalDirectory, remoteFullPath.FullPath, 0), ex);
                remoteFiles = new FileOperationRunner.FileSystemEntry[0];
            }

            foreach (var remoteFile in remoteFiles)
                if (remoteFile.HasAttribute(FileAttributes.Directory))
                {
                    // Directories that the resolver claims through TryResolve, and files it claims
                    // through CanResolve, are left out of the scan.
                    if (resolver != null && resolver.TryResolve(remoteFullPath, remoteFile.Name))
                        continue;
                    if (IsIncluded(relativePathSRC.Append(remoteFile.Name).Value, plan.Includes))
                        existingFilesList.Add(new ExistingEntry
                        {
                            Name = remoteFile.Name,
                            Attributes = remoteFile.Attributes,
                            Stats = new FileOperationRunner.RemoteOperation(remoteFile)
                        });
                }
                else
                {
                    // Files of a directory that failed its own check are dropped, while its
                    // subdirectories are still judged on their own relative paths.
                    if (!isDirectoryFilterPassing)
                        continue;
                    if (resolver != null && resolver.CanResolve(remoteFullPath, remoteFile.Name))
                        continue;
                    if (IsIncluded(remoteFile.Name, plan.Excludes))
                        existingFilesList.Add(new ExistingEntry
                        {
                            Name = remoteFile.Name,
                            Attributes = remoteFile.Attributes,
                            Stats = new FileOperationRunner.RemoteOperation(remoteFile)
                        });
                }

            return new ScanResult
            {
                Entries = existingFilesList.ToArray(),
                DirectoryFilterPassed = isDirectoryFilterPassing
            };
        }


        public SyncActionList BuildPlan()
        {
            result = new SyncActionList();
            // The whole tree is scanned before processing so that sourceDirectories is complete
            // when symlinks are resolved; a link pointing to a directory visited later would
            // otherwise not be found.
            var scanResult = ScanRecursively(InstallPath.FromPath(plan.Target), new SyncRelativePath(""));
            ProcessDirectory(InstallPath.FromPath(plan.Target), oldFileSet.Root, new SyncRelativePath(""), scanResult);

            return result;
        }

        private ScanResult ScanRecursively(InstallPath directoryPath, SyncRelativePath bareSRCPath)
        {
            var existingFiles = ScanDirectory(directoryPath, bareSRCPath);
            // An indexed loop is used because ExistingEntry is a struct: assigning Children
            // through the array index updates the stored element, which a foreach copy could not.
            // Reparse-point directories are not descended into, and their Children keep a null
            // Entries.
            for (var index = 0; index < existingFiles.Entries.Length; ++index)
                if (existingFiles.Entries[index].HasAttribute(FileAttributes.Directory) &&
                    !existingFiles.Entries[index].HasAttribute(FileAttributes.ReparsePoint))
                    existingFiles.Entries[index].Children =
                        ScanRecursively(directoryPath.Combine(existingFiles.Entries[index].Name), bareSRCPath.Append(existingFiles.Entries[index].Name));
            return existingFiles;
        }


        /// <summary>
        /// Returns the position before the add, so the first call after construction returns 1.
        /// </summary>
        private int RegisterSourceFile(InstallPath sourcePath, long size)
        {
            var count = SourceFiles.Count;
            SourceFiles.Add(sourcePath);
            Statistics.BytesDownloaded += size;
            ++Statistics.FilesDownloaded;
            return count;
        }

        private void ProcessDirectory(InstallPath localPath, RemoteFileSet.RemoteDirectory oldDir, SyncRelativePath relativePath, ScanResult getExistingFilesResult)
        {
            var files = IndexOldEntries(oldDir);
            // Null when there is no file sink; every later cache use is guarded by null checks.
            var fileListCache = fileSink?.c_2(localPath);
            // Entries is null for directories reached through a symlink, which were not scanned up
            // front, so they are scanned here under the resolved path.
            if (getExistingFilesResult.Entries == null)
                getExistingFilesResult = ScanDirectory(localPath, relativePath);

            foreach (var existing in getExistingFilesResult.Entries)
            {
                var fullLocalPath = localPath.Combine(existing.Name);
                OldEntryRef previousFile;
                // Old names are matched case-sensitively here, since IndexOldEntries uses the
                // default comparer. A match is removed so that what remains afterwards existed
                // only on the remote side.
                var fileExistsInDestination = files.TryGetValue(existing.Name, out previousFile);
                if (fileExistsInDestination)
                    files.Remove(existing.Name);
                var remoteFilenameStats = existing.Stats;
                if (existing.HasAttribute(FileAttributes.ReparsePoint))
                {
                    try
                    {
                        // The entry's path is replaced with the result of FileSystem.Clone; that
                        // resolved path is what the following lookups in sourceDirectories use.
                        fullLocalPath = FileSystem.Clone(fullLocalPath);
                    }
                    catch (Exception ex)
                    {
                        ReportWarning(new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink, fullLocalPath.FullPath, 0), ex);
                        continue;
                    }

                    string symlinkTarget = null;
                    SourceDirectoryInfo pathMap;
                    if (existing.HasAttribute(FileAttributes.Directory))
                    {
                        // A directory link whose resolved path was scanned becomes a link relative
                        // to the current directory. Both paths are prefixed with "/" so they share
                        // a common root.
                        if (sourceDirectories.TryGetValue(fullLocalPath.FullPath, out pathMap))
                            symlinkTarget = PathHelper.GetRelativePath("/" + relativePath.Value, "/" + pathMap.RelativePath, false);
                    }
                    else if (sourceDirectories.TryGetValue(fullLocalPath.GetParent().FullPath, out pathMap) && pathMap.FilterPassed &&
                             IsIncluded(fullLocalPath.Name, plan.Excludes))
                    {
                        // A file link whose resolved parent is a scanned directory that passed its
                        // filter, and whose name passes Excludes, targets that directory plus the
                        // name. For example, a relative directory "x" gives "x/f", and "" or "."
                        // gives just "f".
                        var bareSourceSymlinkPath = PathHelper.GetRelativePath("/" + relativePath.Value, "/" + pathMap.RelativePath, false);
                        var symlinkName = fullLocalPath.Name;
                        symlinkTarget = bareSourceSymlinkPath == "" || bareSourceSymlinkPath == "."
                                            ? symlinkName
                                            : bareSourceSymlinkPath + "/" + symlinkName;
                    }
                    else
                    {
                        // A file link pointing outside the tree is uploaded as a regular file
                        // using the resolved file's stats. If loading the stats fails, the link's
                        // own scanned stats are kept.
                        try
                        {
                            remoteFilenameStats = FileSystem.Load(fullLocalPath);
                        }
                        catch (Exception ex)
                        {
                            ReportWarning(new SyncWarning(QuickSyncWarningType.CannotStatLocalSymlink, fullLocalPath.FullPath, 0), ex);
                        }
                    }

                    if (symlinkTarget != null)
                    {
                        // The link is left alone when the old entry was a symlink with the same
                        // target.
                        if (fileExistsInDestination && previousFile.Kind == EntryKind.Symlink &&
                            oldDir.Links[previousFile.Index].Target == symlinkTarget)
                            continue;
                        // The old entry is deleted before the cache check below, so it is removed
                        // even when the link itself is then skipped.
                        if (fileExistsInDestination)
                            DeleteOldEntry(previousFile, oldDir, existing.Name);
                        // The link is skipped only when the trigger is LocalCache, a cache exists,
                        // ignoreCache is false and the cache's Contains returns false.
                        var dontForceUpload = fileListCache?.Contains(existing.Name, symlinkTarget) ?? true;
                        if (plan.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache &&
                            fileListCache != null && !ignoreCache && !dontForceUpload)
                            continue;

                        // A single Content string carries two fields separated by '\n': the link's
                        // path relative to the root, then its target.
                        result.Add(ActionType.CreateRemoteSymlink,
                            $"{relativePath.Append(existing.Name)}\n{symlinkTarget}");
                        continue;
                    }
                }

                if (fileExistsInDestination)
                {
                    // An old entry of another kind under this name is deleted first, so the new
                    // directory or file can take its place.
                    if (existing.HasAttribute(FileAttributes.Directory))
                    {
                        if (previousFile.Kind != EntryKind.Directory)
                            DeleteOldEntry(previousFile, oldDir, existing.Name);
                    }
                    else
                    {
                        if (previousFile.Kind != EntryKind.File)
                        {
                            DeleteOldEntry(previousFile, oldDir, existing.Name);
                        }
                        else
                        {
                            // LocalCache is not handled in this switch and falls through to the
                            // cache check further down.
                            switch (plan.OverwriteTrigger)
                            {
                                case QuickSyncOverwriteTrigger.Always:
                                    break;
                                case QuickSyncOverwriteTrigger.Stat:
                                    // The old remote file's stamp is compared with the local
                                    // stats; for a link pointing outside the tree, those are the
                                    // resolved file's stats.
                                    var remoteFileAttributes = oldDir.Files[previousFile.Index].ToFileStamp();
                                    var localFileAttributes = remoteFilenameStats;
                                    if (FileOperationRunner.RemoteOperation.SameStamp(localFileAttributes, remoteFileAttributes))
                                    {
                                        ++Statistics.FilesSkipped;
                                        Statistics.BytesSkipped += remoteFilenameStats.Size;
                                        continue;
                                    }

                                    break;
                                case QuickSyncOverwriteTrigger.OnlyIfMissing:
                                    ++Statistics.FilesSkipped;
                                    Statistics.BytesSkipped += remoteFilenameStats.Size;
                                    continue;
                            }
                        }
                    }
                }

                if (existing.HasAttribute(FileAttributes.Directory))
                {
                    var relativeFilePath = relativePath.Append(existing.Name);
                    // exists is true only when the old entry was a directory, which would
                    // otherwise have been deleted above. The mode passed comes from the entry's
                    // own scanned stats, which for a symlinked directory are the link's.
                    using (result.EnterDirectory(existing.Name, fileExistsInDestination && previousFile.Kind == EntryKind.Directory,
                               existing.Stats.Mode))
                    {
                        var oldSubdir = emptyDirectory;
                        if (fileExistsInDestination && previousFile.Kind == EntryKind.Directory)
                            oldSubdir = oldDir.Subdirectories[previousFile.Index];
                        // Recursion uses fullLocalPath, which is already resolved for a symlinked
                        // directory, whose null Children triggers a fresh scan.
                        ProcessDirectory(fullLocalPath, oldSubdir, relativeFilePath,
                            existing.Children);
                    }
                }
                else
                {
                    // Same skip rule as for links, using TryGet with the local stats; skipped
                    // files are counted as skipped bytes.
                    var dontForceUpload = fileListCache?.TryGet(existing.Name, remoteFilenameStats) ?? true;
                    if (plan.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && fileListCache != null &&
                        !ignoreCache && !dontForceUpload)
                    {
                        ++Statistics.FilesSkipped;
                        Statistics.BytesSkipped += remoteFilenameStats.Size;
                        continue;
                    }

                    var index = RegisterSourceFile(fullLocalPath, remoteFilenameStats.Size);
                    // The cache records the SourceFiles index against the file's name.
                    fileListCache?.Set(index, existing.Name);

                    result.Add(ActionType.TransferFile, existing.Name, index);
                }
            }

            // Nothing is deleted unless every DeleteMissingFiles bit is set and this directory
            // passed its own Includes check; the early return also skips the cache-based deletions
            // below.
            if ((plan.Options & OverwriteMode.DeleteMissingFiles) != OverwriteMode.DeleteMissingFiles || !getExistingFilesResult.DirectoryFilterPassed) return;
            // What is left are old remote entries that no local entry matched by name.
            foreach (var file in files)
                DeleteOldEntry(file.Value, oldDir, file.Key);
            if (plan.OverwriteTrigger != QuickSyncOverwriteTrigger.LocalCache || fileListCache == null || ignoreCache) return;
            foreach (var file1 in fileListCache.GetNames().EnsureNotNull())
            {
                if (!IsIncluded(file1, plan.Excludes)) continue;
                // Each name passing Excludes is deleted by absolute remote path. For example,
                // Destination "/home/u/app" with relative path "src" and name "x.o" gives
                // "/home/u/app/src/x.o".
                var remoteFilePath = relativePath.ToAbsolute(plan.Destination) + "/" + file1;
                ++Statistics.FilesDeleted;
                result.Add(ActionType.DeleteTargetFile, remoteFilePath);
            }
        }

        /// <summary>
        /// Adds the enter and leave actions directly rather than through DirectoryScope, so they
        /// are emitted even for an empty old directory, and the directory itself is deleted after
        /// leaving it.
        /// </summary>
        private void DeleteDirectoryContents(RemoteFileSet.RemoteDirectory oldDir, string basePath)
        {
            result.Add(ActionType.EnterDirectory, basePath);
            foreach (var entry in IndexOldEntries(oldDir))
                DeleteOldEntry(entry.Value, oldDir, entry.Key);
            result.Add(ActionType.GoToParentDirectory, null);
            result.Add(ActionType.DeleteEmptyTargetDirectory, basePath);
        }

        /// <summary>
        /// subEntryPath is the entry's name relative to the current directory. Files and symlinks
        /// share the file-delete action.
        /// </summary>
        private void DeleteOldEntry(OldEntryRef myfile, RemoteFileSet.RemoteDirectory oldDir, string subEntryPath)
        {
            switch (myfile.Kind)
            {
                case EntryKind.File:
                case EntryKind.Symlink:
                    result.Add(ActionType.DeleteTargetFile, subEntryPath);
                    break;
                case EntryKind.Directory:
                    // With no include or exclude filters, a single recursive delete is queued.
                    // Otherwise the old listing is walked entry by entry through
                    // DeleteDirectoryContents.
                    if (plan.Excludes.IsNullOrEmpty() && plan.Includes.IsNullOrEmpty())
                        result.Add(ActionType.DeleteTargetDirectoryRecursively, subEntryPath);
                    else
                        DeleteDirectoryContents(oldDir.Subdirectories[myfile.Index], subEntryPath);
                    break;
            }
        }

        /// <summary>
        /// Files, then subdirectories, then links are indexed, so on a name clash a later kind
        /// overwrites an earlier one. Index points into the list matching Kind.
        /// </summary>
        private static Dictionary<string, OldEntryRef> IndexOldEntries(RemoteFileSet.RemoteDirectory oldDir)
        {
            var dictionary = new Dictionary<string, OldEntryRef>();
            for (var index = 0; index < oldDir.Files.Count; ++index)
                dictionary[oldDir.Files[index].Name] = new OldEntryRef(EntryKind.File, index);
            for (var index = 0; index < oldDir.Subdirectories.Count; ++index)
                dictionary[oldDir.Subdirectories[index].Name] = new OldEntryRef(EntryKind.Directory, index);
            for (var index = 0; index < oldDir.Links.Count; ++index)
                dictionary[oldDir.Links[index].Name] = new OldEntryRef(EntryKind.Symlink, index);
            return dictionary;
        }

        /// <summary>
        /// Records, for each scanned directory, its path relative to the root and whether it passed
        /// its own Includes check.
        /// </summary>
        private struct SourceDirectoryInfo
        {
            public SyncRelativePath RelativePath;
            public bool FilterPassed;

            public SourceDirectoryInfo(SyncRelativePath relativeLocalPath, bool isDirectoryFilterPassing)
            {
                RelativePath = relativeLocalPath;
                FilterPassed = isDirectoryFilterPassing;
            }
        }

        private struct ExistingEntry
        {
            public string Name;
            public FileAttributes Attributes;
            public FileOperationRunner.RemoteOperation Stats;
            public ScanResult Children;

            /// <summary>
            /// True when any bit of attr is set, so a combined mask would match on either flag.
            /// </summary>
            public bool HasAttribute(FileAttributes attr)
            {
                return (Attributes & attr) != 0;
            }
        }

        /// <summary>
        /// Refers to an old entry by kind and position in the corresponding list of the same
        /// RemoteDirectory.
        /// </summary>
        private struct OldEntryRef
        {
            public EntryKind Kind;
            public int Index;

            public OldEntryRef(EntryKind kind, int oldIndex)
            {
                Kind = kind;
                Index = oldIndex;
            }
        }

        /// <summary>
        /// A default ScanResult has null Entries, which ProcessDirectory takes to mean the
        /// directory has not been scanned yet.
        /// </summary>
        private struct ScanResult
        {
            public ExistingEntry[] Entries;
            public bool DirectoryFilterPassed;
        }

        private enum EntryKind
        {
            None,
            File,
            Directory,
            Symlink
        }
    }

    /// <summary>
    /// Closes a directory opened by EnterDirectory; depth is the action count right after the enter
    /// action was added.
    /// </summary>
    private class DirectoryScope : IDisposable
    {
        private SyncActionList owner;
        private int depth;

        public DirectoryScope(SyncActionList queue, int index)
        {
            owner = queue;
            depth = index;
        }

        public void Dispose()
        {
            // No action was added inside the scope, so the enter action at depth - 1 is removed
            // and no GoToParentDirectory is needed.
            if (owner.Actions.Count == depth)
            {
                owner.Actions.RemoveAt(depth - 1);
                return;
            }

            // A count below depth means actions at or below the enter were removed while the scope
            // was open, which is rejected.
            if (owner.Actions.Count < depth)
                throw new Exception("DravidorSync directory scope underflow");
            owner.Add(ActionType.GoToParentDirectory, null);
        }
    }
}

/// <summary>
/// Slash-separated path relative to the sync root, built with Append and turned into a remote path
/// with ToAbsolute.
/// </summary>
internal struct SyncRelativePath
{
    public readonly string Value;

    public SyncRelativePath(string value)
    {
        Value = value;
    }

    /// <summary>
    /// Adds a '/' only when Value is non-trivial; for example "a" with "b" gives "a/b".
    /// </summary>
    public SyncRelativePath Append(string itemName)
    {
        var str = Value;
        if (str.IsNonTrivial())
            str += "/";
        str += itemName;
        return new SyncRelativePath(str);
    }

    public SyncRelativePath GetParent()
    {
        // Trailing slashes are ignored when searching, so "a/b/c" and "a/b/c/" both give "a/b",
        // while "a" has no slash and throws.
        var num = Value.TrimEnd('/').LastIndexOf('/');
        if (num == -1)
            throw new Exception("Cannot get parent path for " + Value);
        return new SyncRelativePath(Value.Substring(0, num));
    }

    /// <summary>
    /// For example, root "/opt" with Value "x/y" gives "/opt/x/y"; a trivial Value returns the root
    /// unchanged.
    /// </summary>
    public string ToAbsolute(string rootPath)
    {
        return Value.IsNonTrivial() ? rootPath + "/" + Value : rootPath;
    }

    public override string ToString()
    {
        return Value;
    }
}
