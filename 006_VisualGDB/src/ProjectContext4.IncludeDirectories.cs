/*
 * Converts a project's include directories into entries for remote header search. Each entry pairs
 * a location with a remote path and a raw or local path. It uses the default remote host's
 * directory cache when that host is valid, and otherwise maps directories under the sysroot of an
 * alternate host. The same context also filters the Linux backend's synchronized directories by
 * trigger, resolves local paths against the project folder, and builds a diagnostic sink wired to
 * the default log handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;

internal partial class ProjectContext4 : ProjectInfo2
{
    /// <summary>
    /// The default host is checked first, so the sysroot branch runs only when it is invalid. Any
    /// escaping exception, or neither host qualifying, yields null with relevantSettings null. A
    /// Linux-subsystem transport yields null with relevantSettings still set.
    /// </summary>
    public IncludePathEntry2[] GetRemoteIncludeDirectories(string[] rawIncludeDirectories, out RemoteHostSettings relevantSettings, bool isSystemInclude = false)
    {
        try
        {
            if (rawIncludeDirectories == null)
                throw new ArgumentNullException(nameof(rawIncludeDirectories));

            if (RemoteHostSettings.IsValid(DefaultRemoteHost))
            {
                var cacheContext = new RemoteCacheContext();
                relevantSettings = DefaultRemoteHost;

                if (relevantSettings.Transport == TransportType.LinuxSubsystem)
                {
                    return null;
                }

                // A missing cache record throws here, and the outer catch turns that into a logged
                // null result.
                cacheContext.Target = new BuildHelpers().GetEntryForHost(relevantSettings, false) ?? throw new Exception($"Failed to locate the remote diretory cache record for {relevantSettings.HostName}");
                List<IncludePathEntry2> fullPaths = new List<IncludePathEntry2>();
                // This dictionary is keyed by base folder and shared across the loop, so
                // directories with the same base folder reuse the location built through
                // GetOrInsert.
                var fullPathCache = new Dictionary<string, DirectoryLocation.MappedPathInfo>();

                foreach (var d in rawIncludeDirectories)
                {
                    // A fresh state is needed per directory because the resolve calls write
                    // BaseFolder and SubFolder into it by out parameter, and CreateLocation builds
                    // the location from that state.
                    var state = new IncludeSearchState();
                    state.Holder = cacheContext;

                    if (isSystemInclude)
                    {
                        var fullPath = state.Holder.Target.ResolveRemotePath(d, out state.BaseFolder, out state.SubFolder);
                        if (fullPath != null)
                            fullPaths.Add(new IncludePathEntry2(fullPathCache.GetOrInsert(state.BaseFolder, new Func<string, DirectoryLocation.MappedPathInfo>(state.CreateLocation)), fullPath, d));
                        continue;
                    }

                    if (state.Holder.Target.TryFindMapping(d, out string remotePath, out state.BaseFolder, out state.SubFolder))
                    {
                        fullPaths.Add(new IncludePathEntry2(fullPathCache.GetOrInsert(state.BaseFolder, new Func<string, DirectoryLocation.MappedPathInfo>(state.CreateLocation)), d, remotePath));
                        continue;
                    }

                    // Unmapped directories are kept only when they look like absolute Unix paths:
                    // "/usr/include" passes, while "include" or an empty string is skipped.
                    if (d.Length < 1 || d[0] != '/')
                        continue;

                    if (DirectoryMapping.GDBSourcePathToLocalSourcePath(d, CommandTransformer, true, false) != null)
                        continue; //If we include this directory, the local code will be required.

                    fullPaths.Add(new IncludePathEntry2(new DirectoryLocation.FixedLocation(d), d, remotePath));
                }

                return fullPaths.ToArray();
            }

            if (TryGetSysrootPath(out string sysroot) && RemoteHostSettings.IsValid(AlternateRemoteHost))
            {
                relevantSettings = AlternateRemoteHost;

                if (relevantSettings.Transport == TransportType.LinuxSubsystem)
                {
                    return null;
                }

                List<IncludePathEntry2> sysrootPaths = new List<IncludePathEntry2>();

                foreach (var d in rawIncludeDirectories)
                {
                    // Each directory has its own try, so one that fails to map or normalize is
                    // dropped without losing the rest of the list.
                    try
                    {
                        string localPath = d;
                        if (!isSystemInclude)
                            localPath = DirectoryMapping.GDBSourcePathToLocalSourcePath(d, CommandTransformer, false, false);
                        // When the source-path mapping returns null, the raw directory itself is
                        // normalized instead.
                        localPath = Path.GetFullPath(localPath ?? d);

                        if (!PathUtils.IsPathInside(localPath, sysroot))
                            continue;

                        string relativePath = PathUtils.GetRelativePath(sysroot, localPath, false);
                        if (relativePath == ".")
                            relativePath = "";
                        else
                            relativePath = relativePath.Replace('\\', '/');

                        sysrootPaths.Add(new IncludePathEntry2(new DirectoryLocation.ComposedLocation(sysroot, relativePath), "/" + relativePath, localPath));
                    }
                    catch
                    {
                    }
                }

                return sysrootPaths.ToArray();
            }

            Logger.BuildMessageLog.LogMessage(base.ProjectSettings2?.SavedFileName + " is not a remotely built project and does not reference a toolchain with sysroot. Remote header search won't be performed.");
            relevantSettings = null;
            return null;
        }
        catch (Exception ex)
        {
            Logger.BuildMessageLog.LogException(ex, "failed to query mapped include paths");
            relevantSettings = null;
            return null;
        }
    }

    private string ResolveLocalPath(string path)
    {
        // Variables are expanded first. A relative result such as "inc" is then joined to
        // ProjectFolder before GetFullPath normalizes it.
        string @string = this.CommandTransformer.ExpandVariables(path);
        if (!Path.IsPathRooted(@string))
            @string = Path.Combine(this.ProjectFolder, @string);
        return Path.GetFullPath(@string);
    }

    /// <summary>
    /// Returns null when the project has no LinuxProjectSubsystem backend or that backend reports
    /// no directories. Otherwise it keeps only the entries matching the triggers and passes each
    /// one through ExpandDirectory.
    /// </summary>
    public SynchronizedDirectory[] GetSynchronizedDirectories(DirectorySyncTriggers triggers)
    {
        // The filter carries the triggers and this context, so MatchesTrigger and ExpandDirectory
        // can read them as instance methods used as delegates.
        SyncDirectoryFilter filter = new SyncDirectoryFilter();
        filter.Triggers = triggers;
        filter.Owner = this;

        LinuxProjectSubsystem subsystem = GetBackendAs<LinuxProjectSubsystem>();
        if (subsystem == null)
            return null;

        SynchronizedDirectory[] directories = subsystem.GetSynchronizedDirectories(this.propertySheets);
        if (directories == null)
            return null;

        return DataExtensions.ArraySelect<SynchronizedDirectory, SynchronizedDirectory>(((IEnumerable<SynchronizedDirectory>)directories).Where<SynchronizedDirectory>(new Func<SynchronizedDirectory, bool>(filter.MatchesTrigger)), new Func<SynchronizedDirectory, SynchronizedDirectory>(filter.ExpandDirectory));
    }

    public void Accept(IBuildMessageSource source)
    {
        // The source and this context are forwarded to PathResolver.Finish.
        this.PathResolver.Finish(source, this);
    }

    public static DiagnosticSink CreateErrorLogger()
    {
        // Each call builds a new sink, with critical errors and plain messages routed to the
        // default log handlers.
        DiagnosticSink logger = new DiagnosticSink();
        logger.LogCritical += new Action<Exception, string>(Logger.DefaultLogHandlers.LogException);
        logger.LogMessage += new Action<string>(Logger.DefaultLogHandlers.LogMessage);
        return logger;
    }

    private partial class OwnerScope : IDisposable
    {
        private ProjectContext4 owner;
        public readonly string Label;

        /// <summary>
        /// The scope only records the owning context and a label.
        /// </summary>
        public OwnerScope(ProjectContext4 owner, string label)
        {
            this.owner = owner;
            Label = label;
        }
    }
}
