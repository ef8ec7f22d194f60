/*
 * Collects file listings for directories, either from a remote file index or, when none is given,
 * from local disk through the project's directory mapping, and builds child nodes for browsed
 * directories. CollectResources and CollectFileList each wrap a request in a CollectionJob
 * subclass whose Accepts filter decides which names are kept. listDirectoryRecursive walks the
 * job's paths and caches raw listings by path and recursion flag in m_ListingCache. LoadItems runs
 * AsyncItemLoader instances in a background operation and completes them through a callback tied
 * to the calling thread's dispatcher, while LoadItem does both steps on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.IO;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

internal class SourceFileCollector
{
    /// <summary>
    /// When this is null, every listing is read from local disk via m_ADS; otherwise all listings
    /// come from this index.
    /// </summary>
    private RemoteFileIndex m_Engine;
    private ProjectContext4 m_ADS;
    /// <summary>
    /// Holds unfiltered listings keyed by path and recursion flag, so jobs with different filters
    /// can reuse one listing; nothing in this class removes entries.
    /// </summary>
    private Dictionary<DirectoryQuery, string[]> m_ListingCache = new Dictionary<DirectoryQuery, string[]>();

    public SourceFileCollector(RemoteFileIndex eng, ProjectContext4 ads)
    {
        m_Engine = eng;
        m_ADS = ads;
    }

    /// <summary>
    /// Items accumulates resolved nodes across all Paths of the job; subclasses only supply the
    /// name filter.
    /// </summary>
    private abstract class CollectionJob
    {
        public DebugContext Context;
        public string[] Paths;
        public bool Recursive;
        public abstract bool Accepts(string name);
        public List<ChildItemNode> Items = new List<ChildItemNode>();
        protected CollectionJob(DebugContext context, string[] paths, bool recursive)
        {
            Context = context;
            this.Paths = paths;
            this.Recursive = recursive;
        }
    }

    private class ExplicitFileJob : CollectionJob
    {
        HashSet<string> m_NameList;
        public ExplicitFileJob(DebugContext context, string[] paths, bool recursive, string[] fileNameList) : base(context, paths, recursive)
        {
            // The set ignores case, and Accepts checks only the file-name part, so a listed name
            // matches in any directory.
            m_NameList = fileNameList.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        }
        public override bool Accepts(string name)
        {
            return m_NameList.Contains(PathHelper.FileName(name));
        }
    }

    private class ResourceDirectoryJob : CollectionJob
    {
        ProjectModel.BuildTarget m_Owner;
        VisualGDB.Core.CMakeClient.ResourceDirectoryReference m_Ref;
        List<System.Text.RegularExpressions.Regex> m_MatchingRegexes = new List<System.Text.RegularExpressions.Regex>();
        /// <summary>
        /// A null RelativePath falls back to ".", which is resolved into the job's context and also
        /// combined into its single search path.
        /// </summary>
        public ResourceDirectoryJob(DebugContext context, VisualGDB.Core.CMakeClient.ResourceDirectoryReference rd, ProjectModel.BuildTarget owner) : base(context.Resolve(rd.RelativePath ?? ".").CreateContext(), new string[] { context.Combine(rd.RelativePath ?? ".") }, rd.IncludeSubdirectories)
        {
            m_Owner = owner;
            m_Ref = rd;
            // FileMasks is split on semicolons and defaults to "*". A mask that throws or converts
            // to null is silently dropped, so "*.c;*.h" yields two regexes.
            foreach (var m in (rd.FileMasks ?? "*").Split(';'))
            {
                try
                {
                    m_MatchingRegexes.Add(BSPEngine.WildcardHelper.WildcardToRegex(m, true) ?? throw new Exception("Invalid wildcard: " + m));
                }
                catch
                {
                }
            }
        }

        public override bool Accepts(string name)
        {
            // When no mask produced a regex, every file is accepted rather than none.
            if (m_MatchingRegexes.Count == 0)
                return true;

            var n = PathHelper.GetName(name);
            foreach (var r in m_MatchingRegexes)
                if (r.IsMatch(n))
                    return true;

            return false;
        }

        public ProjectModel.ResourceDirectory BuildResult()
        {
            return new ProjectModel.ResourceDirectory { Directories = Items.ToArray(), Reference = m_Ref, Owner = m_Owner };
        }
    }

    public ProjectModel.ResourceDirectory CollectResources(DebugContext context, VisualGDB.Core.CMakeClient.ResourceDirectoryReference r, ProjectModel.BuildTarget owner)
    {
        var f = new ResourceDirectoryJob(context, r, owner);
        listDirectoryRecursive(f);
        return f.BuildResult();
    }

    public ChildItemNode[] CollectFileList(DebugContext context, string[] paths, bool includeSubdirs, string[] preservedNameList)
    {
        var f = new ExplicitFileJob(context, paths, includeSubdirs, preservedNameList);
        listDirectoryRecursive(f);
        ChildItemNode[] res = f.Items.ToArray();
        // An empty result is reported as null, not as an empty array.
        if (res.Length == 0)
            res = null;
        return res;
    }

    public void LoadItems<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode[] items) where _IconIndexType : struct where _TargetType : INamedResource
    {
        if (items.IsNullOrEmpty())
            return;

        // Null entries are dropped; the same loaders array returned by the background step is what
        // the completion step receives.
        var loaders = items.WhereNotNull().ArraySelect(i => new AsyncItemLoader<_ProjectType, _IconIndexType, _TargetType> { Item = i });
        HostHelpers.RunBackgroundOpWithInvokedCompleter(Dispatcher.CurrentDispatcher, () =>
        {
            foreach (var loader in loaders)
                loader.Load(m_Engine, m_ADS);
            return loaders;
        }, done =>
        {
            foreach (var loader in done)
                loader.Complete();
        }, null, null);
    }

    public void LoadItem<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode item) where _IconIndexType : struct where _TargetType : INamedResource
    {
        var loader = new AsyncItemLoader<_ProjectType, _IconIndexType, _TargetType> { Item = item };
        // Listing and completion both run on the caller's thread.
        loader.Load(m_Engine, m_ADS);
        loader.Complete();
    }

    private struct DirectoryQuery
    {
        public string Path;
        public bool Recursive;

        public override string ToString()
        {
            return Path;
        }
    }

    private void listDirectoryRecursive(CollectionJob f)
    {
        foreach (string path in f.Paths)
        {
            if (m_Engine == null)
            {
                // Paths that do not map to an existing local directory contribute no items and
                // raise no error.
                string localPath = m_ADS.DirectoryMapping.GDBSourcePathToLocalSourcePath(path, m_ADS.CommandTransformer, m_ADS.HasValidPrimaryHost, false);
                if (localPath != null && Directory.Exists(localPath))
                {
                    var query = new DirectoryQuery { Path = localPath, Recursive = f.Recursive };
                    // GetFiles returns full paths, so each accepted file is made relative to
                    // localPath and re-based onto the original path: a file "sub/a.c" under the
                    // mapped directory becomes path plus "sub/a.c".
                    string[] files = m_ListingCache.GetOrInsert(query, q => Directory.GetFiles(q.Path, "*", q.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                    foreach (string file in files)
                    {
                        if (f.Accepts(file))
                        {
                            string relativePath = PathUtils.GetRelativePath(localPath, file, false);
                            f.Items.Add(f.Context.Resolve(PathHelper.Combine(path, relativePath)));
                        }
                    }
                }
            }
            else
            {
                ChildItemNode[] items;
                if (f.Recursive)
                {
                    var query = new DirectoryQuery { Path = path, Recursive = true };
                    // Recursive remote listings give names that are resolved as they are, while
                    // the non-recursive branch below combines bare names with path; Accepts runs
                    // after the cache lookup so cached lists stay unfiltered.
                    items = m_ListingCache.GetOrInsert(query, q => m_Engine.ListFiles(q.Path))
                        .Where(n => f.Accepts(n))
                        .Select(n => f.Context.Resolve(n))
                        .ToArray();
                }
                else
                {
                    var query = new DirectoryQuery { Path = path, Recursive = false };
                    // Only the first stat group returned for the URL is used, and just the entry
                    // names are cached.
                    items = m_ListingCache.GetOrInsert(query, q => m_Engine.GetFileStats(new string[] { m_Engine.UrlPrefix + "/" + q.Path })[0].Items.EnsureNotNull().ArraySelect(e => e.Name))
                        .Where(n => f.Accepts(n))
                        .Select(n => f.Context.Resolve(PathHelper.Combine(path, n)))
                        .ToArray();
                }
                f.Items.AddRange(items);
            }
        }
    }

    private class AsyncItemLoader<_ProjectType, _IconIndexType, _TargetType> where _IconIndexType : struct where _TargetType : INamedResource
    {
        public SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode Item;
        public BuildRequest3[] Results;
        public Exception Error;

        /// <summary>
        /// Exactly one outcome reaches the node: Results after a successful Load, or Error with
        /// Results left null.
        /// </summary>
        public void Complete()
        {
            Item.SetChildrenAndNotify(Results, Error);
        }

        public void Load(RemoteFileIndex engine, ProjectContext4 ads)
        {
            try
            {
                Results = ListChildren(Item, engine, ads);
            }
            catch (Exception ex)
            {
                // Failures are captured instead of escaping Load, so they reach the node through
                // Complete.
                Error = ex;
            }
        }

        private BuildRequest3[] ListChildren(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode item, RemoteFileIndex engine, ProjectContext4 ads)
        {
            ChildItemNode location = item.PathInfo;
            string[] directories, files;

            if (engine != null)
            {
                // A missing Items array becomes an exception, which Load stores in Error.
                var group = engine.GetFileStats(new string[] { engine.UrlPrefix + location.Path }).FirstOrDefault();
                if (group.Items == null)
                    throw new Exception("Failed to list " + location.Path);

                var sorted = group.Items.OrderBy(e => e.Name);
                // Entries whose size is unknown are treated as directories and the rest as files,
                // both sorted by name.
                directories = sorted.Where(e => e.IsSizeUnknown).ArraySelect(e => e.Name);
                files = sorted.Where(e => !e.IsSizeUnknown).ArraySelect(e => e.Name);
            }
            else
            {
                // A null mapping is an error, but a mapped directory that does not exist yields no
                // children.
                string localPath = ads.DirectoryMapping.GDBSourcePathToLocalSourcePath(location.Path, ads.CommandTransformer, false, false);
                if (localPath == null)
                    throw new Exception("Invalid path: " + location?.ToString());
                if (!Directory.Exists(localPath))
                    return new BuildRequest3[0];

                directories = Directory.GetDirectories(localPath).Select(Path.GetFileName).OrderBy(n => Path.GetFileName(n), ComparerFactory.FileNameComparer).ToArray();
                files = Directory.GetFiles(localPath).Select(Path.GetFileName).OrderBy(n => Path.GetFileName(n), ComparerFactory.FileNameComparer).ToArray();
            }

            // This query is lazy; the ToArray at the end triggers it, listing every validated
            // subdirectory depth-first so each child already has its own children when returned.
            // Directories come before files.
            IEnumerable<BuildRequest3> directoryNodes = directories.Where(d => item.Validate(d, true)).Select(d =>
            {
                var child = item.CreateChild(d);
                child.SetChildrenAndNotify(ListChildren(child, engine, ads), null);
                return child;
            });

            IEnumerable<BuildRequest3> fileNodes = files.Where(n => item.Validate(n, false))
                .Select(n => new SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode(location.Resolve(n), Item.Category, AccessFlags4.None) { Order = Convert.ToInt32(Item.OverlayIcon) });

            return directoryNodes.Concat(fileNodes).ToArray();
        }
    }
}

/// <summary>
/// Description defaults to "VisualGDB" when no publisher is given, and IsEnabled is true only when
/// the name contains "Debug" in any case, so "MyDebug" is enabled and "Release" is not.
/// </summary>
internal class BuildConfiguration : IFileSource
{
    public BuildConfiguration(ProjectBase defaults, string name, string publisher = null)
    {
        Title = name;
        Description = publisher ?? "VisualGDB";
        IsEnabled = name.IndexOf("Debug", StringComparison.InvariantCultureIgnoreCase) != -1;
    }

    public string Title { get; private set; }
    public virtual string Description { get; }
    public bool? IsEnabled { get; private set; }
    /// <summary>
    /// For name "Debug" without a publisher this gives "Debug (VisualGDB)".
    /// </summary>
    public override string ToString() { return Title + " (" + Description + ")"; }
}

internal class ProjectTemplateInfo
{
    public string Name, Path, Description;
}

internal class RunResultHandler
{
    public readonly Action<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult> Callback;

    public RunResultHandler(Action<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult> callback)
    {
        Callback = callback;
    }
}

internal class PendingItem : BuildRequest3
{
    public readonly string Key;
    public PendingItem(string key)
    {
        Key = key;
    }

    /// <summary>
    /// The identifier appends a fixed suffix to the key, so key "src" gives "src:pending".
    /// </summary>
    public string UniqueID => Key + ":pending";
}
