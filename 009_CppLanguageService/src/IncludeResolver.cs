/*
 * Offers fixes for a C++ symbol the engine flagged as undefined. TryCreate pulls the symbol name
 * out of an annotation. The resolver's Parent then lazily builds quick fixes from two sources: the
 * symbol cache's known containers and the project settings' missing-symbol fixes. Choosing the
 * resolver itself starts a DeclarationSearch on a background thread. That search scans the include
 * directories for headers mentioning the symbol, parses each candidate, records the defined
 * symbols in the cache and publishes suggestions. Both paths share MakeIncludedFile,
 * RemoveRedundantResults and IncludeFileComparer, and both insert the chosen header through
 * InsertInclude.
 */
using MeldeTia.Tools;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Linq;

class IncludeResolver : IHierarchyNode
{
    private readonly SourceFileSession session;
    private readonly string symbolName;
    private readonly ITextBuffer textBuffer;
    /// <summary>
    /// Set in the finally block of Parent, so the lookup is not repeated once it has run, even if
    /// it threw.
    /// </summary>
    private bool resolved;
    /// <summary>
    /// Stays null when no fix was found. Holds the single node when exactly one fix exists,
    /// otherwise a ResolveGroup wrapping all of them.
    /// </summary>
    private IHierarchyNode cachedParent;

    /// <summary>
    /// A titled container for several fixes. Its Matches returns false, so choosing the group
    /// itself performs no action.
    /// </summary>
    class ResolveGroup : IDepthAwareNode, IHierarchyNode
    {
        public ResolveGroup(int depth, string title, IHierarchyNode[] children)
        {
            this.depth = depth;
            this.children = children;
            this.title = title;
        }

        public override string ToString() => title;
        public IHierarchyNode Parent { get => parent; }
        public IHierarchyNode[] Children { get => children; }
        public int Depth => depth;

        public bool Matches(SourceInsights insights)
        {
            return false;
        }

        private readonly IHierarchyNode parent;
        private readonly IHierarchyNode[] children;
        private readonly int depth;
        private string title;
    }

    public IncludeResolver(SourceFileSession session, ITextBuffer buffer, string symbol)
    {
        this.session = session;
        symbolName = symbol;
        textBuffer = buffer;
    }

    /// <summary>
    /// The first directory in the list that contains fullPath wins, and its prefix plus leading
    /// slashes is cut off. Example: "/usr/include/foo/bar.h" with directory "/usr/include" gives
    /// "foo/bar.h". Callers that pass a null fallback get a null RelativePath for files outside
    /// every directory.
    /// </summary>
    private static PossibleIncludedFile MakeIncludedFile(string fullPath, string[] directories, string fallbackRelativePath)
    {
        foreach (var t in directories)
        {
            if (PathUtilities.IsInsideDirectory(fullPath, t, true))
            {
                return new PossibleIncludedFile(fullPath, fullPath.Substring(t.Length).TrimStart('/', '\\'));
            }
        }

        return new PossibleIncludedFile(fullPath, fallbackRelativePath);
    }

    public IHierarchyNode Parent
    {
        get
        {
            // Lazily computed on first read; later reads return the cached node.
            if (!resolved)
            {
                try
                {
                    var paths = session.GetIncludeSearchPath();
                    // This exception is caught below and logged, leaving cachedParent null.
                    if (paths.IsNullOrEmpty())
                        throw new System.Exception("Failed to determine include search path for " + session.FilePath);

                    // A null symbolCacheFile yields null here, and the cache step is then skipped.
                    var containingFiles = session.CodeEngine.symbolCacheFile?.LookupContainersProvidingSymbol(symbolName);
                    List<IHierarchyNode> list = new List<IHierarchyNode>();
                    List<PossibleIncludedFile> files = new List<PossibleIncludedFile>();
                    if (!containingFiles.IsNullOrEmpty())
                    {
                        foreach (var cf in containingFiles)
                        {
                            // Paths are normalized to forward slashes before matching. The null
                            // fallback makes containers outside the search path come back with a
                            // null RelativePath, which the next line filters out.
                            var r = MakeIncludedFile(cf.Path.Replace('\\', '/'), paths, null);
                            if (r.RelativePath != null)
                                files.Add(r);
                        }
                    }

                    try
                    {
                        // Failures while reading project settings are caught by the empty catch
                        // below, so the cache-derived results still reach the list.
                        using (var s = session.ServiceObject.ProjectManager.GetProjectSettingsAccessor(session.CodeEngine.ProjectPath))
                        {
                            var fix = s?.LookupFixesForMissingSymbol(symbolName);
                            if (fix != null)
                                foreach (var i in fix)
                                    if (i is MissingSymbolFix.Include inc)
                                        files.Add(new PossibleIncludedFile(null, inc.RelativePath));
                                else if (i is MissingSymbolFix.Custom cust)
                                        list.Add(new CustomFixAction(cust));
                        }
                    }
                    catch
                    {
                    }

                    // Filtering happens before deduplication. Distinct keeps the first entry per
                    // include argument, so cache-derived entries win over settings-derived ones
                    // with the same argument.
                    RemoveRedundantResults(files);
                    foreach (var f in files.Distinct(new IncludeFileComparer()).ToList())
                        list.Add(new IncludeFileAction(textBuffer, f));

                    if (list.Count > 0)
                    {
                        // A lone fix is shown directly instead of inside a one-item group.
                        if (list.Count == 1)
                            cachedParent = list[0];
                        else
                            cachedParent = new ResolveGroup(-1000, "Resolve '" + symbolName + "'", list.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    session.ServiceObject.LogException(ex, "while trying to query known symbol cache");
                }
                finally
                {
                    resolved = true;
                }
            }

            return cachedParent;
        }
    }

    private static void InsertInclude(ITextBuffer buffer, PossibleIncludedFile file)
    {
        var textLines = buffer.GetTextLines();
        int lineCount = buffer.GetLineCount(), lineIndex = -1;
        for (int i = 0; i < lineCount; i++)
        {
            var line = buffer.GetLine(i).Trim();
            if (line == "")
                continue;
            if (!line.StartsWith("#"))
                break;
            lineIndex = i;
        }

        int insertLine = lineIndex + 1, length;
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(insertLine, out length));
        TextBufferUtilities.InsertLines(textLines, insertLine, new string[] { "#include " + file.IncludeArgument }, 0, null);
    }

    /// <summary>
    /// The resolver is always a leaf; its fixes hang off Parent instead.
    /// </summary>
    public IHierarchyNode[] Children { get => null; }

    /// <summary>
    /// Returns null unless the annotation's flags mark it implicit. Either way the result is only a
    /// resolver; no lookup happens until Parent or Matches is used.
    /// </summary>
    public static IHierarchyNode TryCreate(AnnotatedSpan annotation, SourceFileSession session, ITextBuffer buffer, string[] lines)
    {
        UsageFlags m = new UsageFlags(annotation);
        if (!m.IsImplicit)
            return null;
        string name;
        // For this kind the name comes from the message: the text between the first two single
        // quotes, then its last space-separated word. Example: a quoted "struct Foo" yields "Foo".
        // A message without two quotes gives null.
        if (m.IsConst)
        {
            var name1 = annotation.Message.IndexOf('\'');
            if (name1 == -1)
                return null;
            var end = annotation.Message.IndexOf('\'', name1 + 1);
            if (end == -1)
                return null;
            name = annotation.Message.Substring(name1 + 1, end - name1 - 1);
            name1 = name.LastIndexOf(' ');
            if (name1 != -1)
                name = name.Substring(name1 + 1);
        }
        else
        {
            // Otherwise the name is read from the source line at the span's start column, taking
            // identifier characters. A missing line or out-of-range column gives null. A
            // non-identifier character at that column gives an empty name.
            string line = lines?.TryGet(annotation.Span.iStartLine);
            if (line == null || annotation.Span.iStartIndex < 0 || annotation.Span.iStartIndex >= line.Length)
                return null;
            int end = annotation.Span.iStartIndex;
            for (; end < line.Length && CharClassifier.IsIdentifierChar(line[end]); end++) ;
            name = line.Substring(annotation.Span.iStartIndex, end - annotation.Span.iStartIndex);
        }

        return new IncludeResolver(session, buffer, name);
    }

    /// <summary>
    /// Acts only when there is more than one entry. Prefixes come from a ';'-separated setting,
    /// each made to end in exactly one '/'. Entries whose relative path starts with any prefix are
    /// dropped, but only if at least one entry survives, so the list never becomes empty. Example:
    /// setting "bits" with ["bits/stl_vector.h", "vector"] leaves ["vector"].
    /// </summary>
    private static void RemoveRedundantResults(List<PossibleIncludedFile> a)
    {
        if (a.Count > 1)
        {
            var src = (ServiceHost.SettingsManager.GetSettings().Common.IntelliSense.RedundantHeaderSearchSubdirectories ?? "").Split(';').ArraySelect(m => m.TrimEnd('/') + "/");
            var filtered = a.Where(p => !StartsWithAny(p.RelativePath, src)).ToArray();
            if (filtered.Length > 0)
            {
                a.Clear();
                a.AddRange(filtered);
            }
        }
    }

    /// <summary>
    /// A leaf fix; choosing it inserts the include into the buffer it was created for.
    /// </summary>
    private class IncludeFileAction : IDepthAwareNode, IHierarchyNode
    {
        private ITextBuffer buffer;
        private PossibleIncludedFile file;

        public IncludeFileAction(ITextBuffer buffer, PossibleIncludedFile file)
        {
            this.buffer = buffer;
            this.file = file;
        }

        public IHierarchyNode Parent => null;
        public IHierarchyNode[] Children => null;
        public int Depth => -1000;

        public bool Matches(SourceInsights insights)
        {
            IncludeResolver.InsertInclude(buffer, file);
            return true;
        }

        public override string ToString() => "#include " + file.IncludeArgument;
    }

    /// <summary>
    /// Runs a fix supplied by project settings. Its Depth of -2000 differs from the -1000 used by
    /// include actions and groups.
    /// </summary>
    private class CustomFixAction : IDepthAwareNode, IHierarchyNode
    {
        private MissingSymbolFix.Custom fix;

        public CustomFixAction(MissingSymbolFix.Custom fix)
        {
            this.fix = fix;
        }

        public IHierarchyNode Parent => null;
        public IHierarchyNode[] Children => null;
        public int Depth => -2000;

        public bool Matches(SourceInsights insights)
        {
            fix.FixAction.Invoke();
            return true;
        }

        public override string ToString() => fix.Text;
    }

    /// <summary>
    /// Unlike Parent, a missing search path throws straight to the caller here. Otherwise a new
    /// search-bar model is installed; its constructor already starts the background scan. Returns
    /// false because the work continues asynchronously.
    /// </summary>
    public bool Matches(SourceInsights insights)
    {
        var paths = session.GetIncludeSearchPath();
        if (paths.IsNullOrEmpty())
            throw new System.Exception("Failed to determine include search path for " + session.FilePath);

        session.SetDeclarationSearchBar(new DeclarationSearch(session, textBuffer, symbolName, paths));
        return false;
    }

    public override string ToString() => "Search common headers for '" + symbolName + "'";

    /// <summary>
    /// Every property setter raises change notification and is called from the worker thread
    /// started in the constructor. Cancel and IncludeFile are the entry points for the bar's user.
    /// </summary>
    class DeclarationSearch : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IDeclarationSearchBarModel, ITopSourceBarModel
    {
        private string statusText = "Preparing...", missingSymbol;
        private bool isRelevant = true;
        private readonly string[] directories;
        private readonly SourceFileSession session;
        private readonly ITextBuffer buffer;
        private double searchProgress;
        private DeclarationSearchState state;
        private PossibleIncludedFile[] suggestions;
        private bool cancelled;

        public DeclarationSearch(SourceFileSession session, ITextBuffer buffer, string symbol, string[] includeDirs)
        {
            missingSymbol = symbol;
            // Sorting puts each directory right before its subdirectories, and nested ones are
            // removed so no tree is scanned twice. Example: ["/a/b", "/a", "/c"] sorts to ["/a",
            // "/a/b", "/c"]. "/a/b" is removed, and i-- makes "/a" be compared again with "/c".
            var sortedDirs = includeDirs.OrderBy(d => d).ToList();
            for (int i = 0; i < sortedDirs.Count - 1; i++)
            {
                if (sortedDirs[i + 1].StartsWith(sortedDirs[i] + "/") || sortedDirs[i + 1].StartsWith(sortedDirs[i] + "\\"))
                    sortedDirs.RemoveAt(i-- + 1);
            }

            this.session = session;
            this.buffer = buffer;
            directories = sortedDirs.ToArray();
            // Started last, so Run sees the final directories array.
            new System.Threading.Thread(Run).Start();
        }

        public string StatusText
        {
            get => statusText;

            set
            {
                statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        public double SearchProgress
        {
            get => searchProgress;

            set
            {
                searchProgress = value;
                OnPropertyChanged("SearchProgress");
            }
        }

        public DeclarationSearchState State
        {
            get => state;

            set
            {
                state = value;
                OnPropertyChanged("State");
            }
        }

        public bool IsRelevant
        {
            get => isRelevant;

            set
            {
                isRelevant = value;
                OnPropertyChanged("IsRelevant");
            }
        }

        public PossibleIncludedFile[] Suggestions
        {
            get => suggestions;

            private set
            {
                suggestions = value;
                OnPropertyChanged("Suggestions");
            }
        }

        public string MissingSymbolName => missingSymbol;

        /// <summary>
        /// The result is compared with the cached entry for the same path to decide whether a file
        /// must be analyzed again. It is also recorded as the container key for new cache entries.
        /// Any exception falls back to a path-only entry.
        /// </summary>
        private SymbolContainerInfo GetContainerInfo(string path)
        {
            try
            {
                if (session.CodeEngine.RemoteFileSystem == null && System.IO.File.Exists(path))
                {
                    var fi = new System.IO.FileInfo(path);
                    // Size and timestamp are filled only when e6 is null and the file exists;
                    // otherwise only Path is set. The timestamp is whole seconds since
                    // TimeReference.Epoch, cast to int.
                    return new SymbolContainerInfo { Path = path, Size = fi.Length, Timestamp = (int)(fi.LastWriteTime - TimeReference.Epoch).TotalSeconds };
                }
            }
            catch
            {
            }

            return new SymbolContainerInfo { Path = path };
        }

        private void Run()
        {
            try
            {
                List<PossibleIncludedFile> candidates = new List<PossibleIncludedFile>();
                State = DeclarationSearchState.Searching;
                // Extensions compare case-insensitively. An empty entry, from "" or a doubled ';',
                // adds "." so files without an extension match, since those are mapped to "."
                // below.
                var extsSrc = (ServiceHost.SettingsManager.GetSettings().Common.IntelliSense.HeaderExtensionsForSymbolSearch ?? "").Split(';');
                var exts = extsSrc.ToHashSet2(StringComparer.InvariantCultureIgnoreCase);
                if (exts.Contains(""))
                    exts.Add(".");

                string[] namespaces = (ServiceHost.SettingsManager.GetSettings().Common.IntelliSense.NamespacesForSymbolSearch ?? "").Split(';');
                foreach (var dir in directories)
                {
                    StatusText = "Scanning " + dir + "...";
                    // Progress is set to -1 while scanning and to a 0-to-1 fraction during
                    // analysis.
                    SearchProgress = -1;
                    string[] files;
                    if (session.CodeEngine.RemoteFileSystem != null)
                    {
                        // On a remote file system the search is handed the symbol and extensions,
                        // and its hits are accepted below without a local text check.
                        files = session.CodeEngine.RemoteFileSystem.FindFiles(dir, missingSymbol, exts);
                    }
                    else
                    {
                        if (!System.IO.Directory.Exists(dir))
                            continue;
                        var fullDir = System.IO.Path.GetFullPath(dir);
                        // Lists every file recursively and keeps the path relative to fullDir by
                        // cutting the prefix and any leading backslash.
                        files = System.IO.Directory.GetFiles(fullDir, "*", System.IO.SearchOption.AllDirectories).ArraySelect(p => p.Substring(fullDir.Length).TrimStart('\\'));
                    }

                    foreach (var file in files)
                    {
                        var ext = System.IO.Path.GetExtension(file);
                        if (ext == "")
                            ext = ".";
                        if (exts.Contains(ext))
                        {
                            // Cancellation is checked once per file with a matching extension. The
                            // exception ends up in the outer catch, which logs it and sets
                            // FoundNothing.
                            if (cancelled)
                            {
                                throw new OperationCanceledException();
                            }
                            else if (session.CodeEngine.RemoteFileSystem != null)
                            {
                                candidates.Add(new PossibleIncludedFile(PathUtilities.MakeAbsolute(dir, file), file));
                            }
                            else
                            {
                                var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, file));
                                // Locally the whole file is read and only kept if the symbol
                                // appears as a whole word.
                                if (ContainsSymbol(System.IO.File.ReadAllText(fullPath)))
                                    candidates.Add(new PossibleIncludedFile(fullPath, file.Replace('\\', '/')));
                            }
                        }
                    }
                }

                var containerSuggestions = new List<PossibleIncludedFile>();
                ISymbolCacheUpdateScope scope = null;
                try
                {
                    var existingContainedSymbols = session.CodeEngine.symbolCacheFile?.LookupContainersProvidingSymbol(missingSymbol);
                    var containedSymbols = session.CodeEngine.symbolCacheFile?.ContainedSymbols?.ToOverridingDictionary(s => s.Path, null) ?? new Dictionary<string, SymbolContainerInfo>();
                    // Candidates whose cached entry equals their current path, size and timestamp
                    // are dropped. Their symbols are already indexed, and hits from them arrive
                    // through existingContainedSymbols instead.
                    candidates.RemoveAll(x => containedSymbols.TryGetValue(x.FullPath, out var si) && si.Equals(GetContainerInfo(x.FullPath)));
                    foreach (var ccf in existingContainedSymbols.EnsureNotNull())
                    {
                        var r = IncludeResolver.MakeIncludedFile(ccf.Path.Replace('\\', '/'), directories, null);
                        if (r.RelativePath != null)
                            containerSuggestions.Add(r);
                    }

                    // If anything above throws, including a null symbolCacheFile here, scope stays
                    // null. Candidates are then still analyzed, but no cache entries are written;
                    // the using accepts a null scope.
                    scope = session.CodeEngine.symbolCacheFile.BeginUpdating();
                }
                catch (Exception ex)
                {
                    session.ServiceObject.LogException(ex, "while trying to update known declaration cache");
                }

                using (scope)
                {
                    for (var i = 0; i < candidates.Count; i++)
                    {
                        StatusText = string.Format("Analyzing {0}...", candidates[i]);
                        // Example: the third of four candidates reports 2/4 = 0.5.
                        SearchProgress = i / (double)candidates.Count;
                        var enclosingType = GetContainerInfo(candidates[i].FullPath);
                        // Every defined symbol of the header is recorded in the cache, whether or
                        // not it is the one searched for.
                        var allSymbols = session.GetHeaderSymbols(candidates[i].FullPath, namespaces)?.ArrayWhere(a => a.IsDefined);
                        if (!allSymbols.IsNullOrEmpty() && scope != null)
                            scope.AddSymbolEntry(enclosingType, allSymbols.ArraySelect(a => a.Name));

                        // A file becomes a suggestion only if it defines a symbol with exactly the
                        // missing name. Its own relative path is the fallback when no search
                        // directory contains it.
                        if (allSymbols != null && allSymbols.FirstOrDefault(IsExactMatch).Name != null)
                        {
                            var r = MakeIncludedFile(candidates[i].FullPath.Replace('\\', '/'), directories, candidates[i].RelativePath);
                            containerSuggestions.Add(r);
                        }

                        if (cancelled)
                        {
                            throw new OperationCanceledException();
                        }
                    }

                    try
                    {
                        // Reached only if the loop finishes. A cancellation throws first, so the
                        // scope is disposed without Complete.
                        scope?.Complete();
                    }
                    catch (Exception ex)
                    {
                        session.ServiceObject.LogException(ex, "while trying to merge known declaration cache");
                    }
                }

                IncludeResolver.RemoveRedundantResults(containerSuggestions);
                Suggestions = containerSuggestions.Distinct(new IncludeFileComparer()).ToArray();
                // The final state is picked by suggestion count: none, exactly one, or several.
                if (Suggestions.Length == 0)
                {
                    State = DeclarationSearchState.FoundNothing;
                    StatusText = "Could not find any header files declaring '" + missingSymbol + "'.";
                }
                else if (Suggestions.Length == 1)
                {
                    State = DeclarationSearchState.FoundSingleSuggestion;
                    StatusText = "Found a declaration of '" + missingSymbol + "' in " + Suggestions[0].IncludeArgument + ".";
                }
                else
                {
                    State = DeclarationSearchState.FoundMultipleSuggestions;
                    StatusText = "Found multiple files providing a definition of '" + missingSymbol + "'.";
                }
            }
            catch (Exception ex)
            {
                session.ServiceObject.LogException(ex, "while trying to search for " + missingSymbol);
                // The exception message is shown as the status, and the state is set to
                // FoundNothing for any failure, cancellation included.
                StatusText = ex.Message;
                State = DeclarationSearchState.FoundNothing;
            }
        }

        /// <summary>
        /// Finds the symbol as a whole word. Example: "Foo" in "class Foo;" is at index 6, between
        /// ' ' and ';', so it counts; in "FooBar" it is followed by 'B' and the search moves on. A
        /// match at index 0, or one with fewer than two characters after it, is not counted.
        /// </summary>
        private bool ContainsSymbol(string text)
        {
            int nextIndex = 0;
            // An empty name would match everywhere, so it counts as not found.
            if (missingSymbol.Length == 0)
                return false;
            for (int index = text.IndexOf(missingSymbol); index >= 0; index = text.IndexOf(missingSymbol, nextIndex))
            {
                //to ensure the match is not part of a larger symbol
                if(index > 0 && index + missingSymbol.Length < text.Length - 1 && !CharClassifier.IsIdentifierChar(text[index - 1]) && !CharClassifier.IsIdentifierChar(text[index + missingSymbol.Length]))
                    return true;

                nextIndex = index + missingSymbol.Length;
            }

            return false;
        }

        /// <summary>
        /// Sets the flag the worker polls between files and candidates, and hides the bar.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
            IsRelevant = false;
        }

        /// <summary>
        /// Disposing the model stops the background search.
        /// </summary>
        public void Dispose() => Cancel();

        public void DoPeriodicUpdates()
        {
        }

        /// <summary>
        /// A file with an empty relative path falls back to the first suggestion, or to a default
        /// entry when there are none.
        /// </summary>
        public void IncludeFile(PossibleIncludedFile file)
        {
            if (file.RelativePath.IsNullOrEmpty())
                file = Suggestions?.FirstOrDefault() ?? new PossibleIncludedFile();
            IncludeResolver.InsertInclude(buffer, file);
            IsRelevant = false;
        }

        private bool IsExactMatch(SymbolMatch match) => match.Name == missingSymbol && match.IsDefined;
    }

    /// <summary>
    /// Two entries are duplicates when their include arguments are equal as ordinal strings,
    /// whatever their full paths.
    /// </summary>
    private class IncludeFileComparer : IEqualityComparer<PossibleIncludedFile>
    {
        public bool Equals(PossibleIncludedFile a, PossibleIncludedFile b)
        {
            return a.IncludeArgument.Equals(b.IncludeArgument);
        }

        public int GetHashCode(PossibleIncludedFile a)
        {
            return a.IncludeArgument.GetHashCode();
        }
    }

    /// <summary>
    /// Returns true on the first prefix the path begins with, and false for an empty prefix list.
    /// </summary>
    private static bool StartsWithAny(string path, string[] prefixes)
    {
        foreach (var t in prefixes)
        {
            if (path.StartsWith(t))
                return true;
        }

        return false;
    }
}
