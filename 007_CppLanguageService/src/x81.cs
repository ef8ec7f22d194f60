/*
 * Builds completion lists for include-directive paths and for inserting overrides, adds a code-map
 * command that shows containing types, and supplies the session factories that create these lists.
 * GetIncludeEntries scans search directories, local or remote, and then a fallback directory, and
 * returns one sorted list. IncludeSessionFactory hands that list to IncludeFileCompletion, which
 * indexes it for display, selection, descriptions and commit. On commit, IncludeFileCompletion
 * rewrites the path segment under the caret. OverrideCompletionSource sorts snippet methods and,
 * on insertion, writes a declaration and, when bd.n5 yields a file other than bd.a2, a qualified
 * definition in that file. SnippetMergeFactory adds snippet shortcuts to a completion context
 * before building the declaration list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using MeldeTia.Tools;
using GalleRio;
using CppEngine.Statements;


internal class IncludeFileCompletion : CompletionListBase
{
    /// <summary>
    /// One include candidate: Name is the path relative to the directory that was scanned, after
    /// the typed prefix was added to it. IsFallback marks entries found only in the fallback pass,
    /// and IsDirectory marks subdirectories.
    /// </summary>
    public struct IncludeEntry
    {
        public string FullPath;
        public string Name;
        public bool IsFallback;
        public bool IsDirectory;

        /// <summary>
        /// Compares names case-insensitively under the invariant culture, so "Stdio.h" and
        /// "stdio.h" sort together; GetIncludeEntries sorts with this.
        /// </summary>
        static public int CompareByName(IncludeEntry first, IncludeEntry second)
        {
            return StringComparer.InvariantCultureIgnoreCase.Compare(first.Name, second.Name);
        }
    }

    /// <summary>
    /// Every per-index member below reads this list, and each one guards against out-of-range
    /// indexes.
    /// </summary>
    List<IncludeEntry> entries = new List<IncludeEntry>();
    CompletionSession session;
    /// <summary>
    /// Chooses the closing character that CommitItem may add after a file name: '"' when true,
    /// '&gt;' otherwise.
    /// </summary>
    bool useQuotes;

    /// <summary>
    /// Runs two passes, first over searchDirs and then over fallbackDir, and scans each directory
    /// after joining the typed prefix onto it. Directories are skipped if already visited, and
    /// names are kept only on first sight, so search directories take precedence over the fallback.
    /// Any error while scanning one directory drops that directory alone, and the result may be
    /// empty.
    /// </summary>
    static public List<IncludeEntry> GetIncludeEntries(yi2 project, string[] searchDirs, string prefix, CppLanguageEngine catalog, string fallbackDir)
    {
        List<IncludeEntry> result = new List<IncludeEntry>();
        // Keyed by full path with case ignored and shared by both passes, so a fallback directory
        // that equals a search directory is not scanned twice.
        Dictionary<string, bool> visitedDirs = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        // Name dedup uses the default, case-sensitive comparer; the stored bool (true for
        // directories) is written but not read here.
        Dictionary<string, bool> seenNames = new Dictionary<string, bool>();
        HashSet<string> excludedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        // Each entry is normalised to exactly one leading dot, so both "h" and "..h" exclude ".h".
        foreach (string ext in (catalog.b4.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "").Split(';'))
            excludedExtensions.Add("." + ext.TrimStart('.'));

        // The first search directory that is a remote path is treated as the remote root;
        // absolute prefixes starting with "/" are resolved against its scheme and host part only.
        string remoteDir = searchDirs?.FirstOrDefault(PathHelper.IsRemotePath);
        for (int pass = 0; pass < 2; pass++)
        {
            string[] dirs = pass == 0 ? searchDirs : new string[] { fallbackDir };
            // With a remote root and a prefix starting with "/", both passes scan only the remote
            // root cut just before the first '/' after "://". The pass is skipped when either
            // separator is missing, and the second pass adds nothing new because that directory is
            // already visited.
            if (remoteDir != null && (prefix?.StartsWith("/") ?? false))
            {
                int separator = remoteDir.IndexOf("://");
                if (separator == -1)
                    continue;
                separator = remoteDir.IndexOf('/', separator + 3);
                if (separator == -1)
                    continue;
                dirs = new string[] { remoteDir.Substring(0, separator) };
            }

            // searchDirs may be null, in which case the first pass is skipped.
            if (dirs == null)
                continue;

            // Local directories are joined with Path.Combine, while remote ones are joined with a
            // literal "/" so the remote path keeps forward slashes.
            if (!string.IsNullOrEmpty(prefix))
            {
                dirs = dirs.Select(dir => (!string.IsNullOrEmpty(dir) && !PathHelper.IsRemotePath(dir))
                    ? Path.Combine(dir, prefix)
                    : string.Format("{0}/{1}", dir, prefix)).ToArray();
            }

            // Remote directories are listed in one project.r1 call and keyed by each listing's b
            // for the lookup below; without a project, remote directories yield nothing.
            Dictionary<string, nz1> remoteListings = null;
            if (project != null)
                remoteListings = project.r1(dirs.Where(PathHelper.IsRemotePath).ToArray()).ToOverridingDictionary<string, nz1>(listing => listing.b, null);

            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir))
                    continue;

                // Local paths are resolved before the visited check, so "inc\..\inc" and "inc"
                // count as one directory. If resolution throws, the directory is still scanned but
                // is not recorded as visited.
                try
                {
                    string fullDir = dir;
                    if (!PathHelper.IsRemotePath(dir))
                        fullDir = Path.GetFullPath(dir);
                    if (visitedDirs.ContainsKey(fullDir))
                        continue;
                    visitedDirs[fullDir] = true;
                }
                catch
                {
                }

                try
                {
                    string[] files, subdirs;
                    if (PathHelper.IsRemotePath(dir))
                    {
                        // Items are split on item.d() into directories and files, items with a
                        // null e are dropped, and full paths are built with "/".
                        c01[] listing = remoteListings != null ? remoteListings.GetOrDefault(dir).a : null;
                        if (listing == null)
                            continue;
                        files = listing.Where(item => !item.d() && item.e != null).Select(item => dir + "/" + item.e).ToArray();
                        subdirs = listing.Where(item => item.d() && item.e != null).Select(item => dir + "/" + item.e).ToArray();
                    }
                    else
                    {
                        if (!Directory.Exists(dir))
                            continue;
                        files = Directory.GetFiles(dir);
                        subdirs = Directory.GetDirectories(dir);
                    }

                    foreach (string file in files)
                    {
                        // A file that has an extension is kept only if catalog.a2 accepts it;
                        // files without an extension skip that check but still face the exclusion
                        // set.
                        string ext = Path.GetExtension(file);
                        if (ext != "" && !catalog.a2(ext))
                            continue;
                        if (excludedExtensions.Contains(ext))
                            continue;

                        // The name is the part after the scanned directory with leading separators
                        // trimmed; for example, directory "C:\inc\sys" and file
                        // "C:\inc\sys\types.h" give "types.h".
                        string name = file.Substring(dir.Length).TrimStart('\\', '/');
                        // The first occurrence wins: earlier search directories beat later ones,
                        // and all of them beat the fallback pass.
                        if (!seenNames.ContainsKey(name))
                        {
                            seenNames[name] = false;
                            result.Add(new IncludeEntry { FullPath = file, Name = name, IsFallback = pass == 1 });
                        }
                    }

                    foreach (string subdir in subdirs)
                    {
                        string name = subdir.Substring(dir.Length).TrimStart('\\', '/');
                        string ext = Path.GetExtension(subdir);
                        // Directories go through the same extension exclusion, so a folder whose
                        // name has an excluded suffix is hidden; a file and a folder with the same
                        // name yield one entry, whichever was seen first.
                        if (!excludedExtensions.Contains(ext) && !seenNames.ContainsKey(name))
                        {
                            seenNames[name] = true;
                            result.Add(new IncludeEntry { FullPath = subdir, Name = name, IsDirectory = true, IsFallback = pass == 1 });
                        }
                    }
                }
                catch
                {
                }
            }

            // Sorting after each pass means the final list mixes fallback entries in name order
            // among the others.
            result.Sort(IncludeEntry.CompareByName);
        }

        return result;
    }

    public IncludeFileCompletion(CompletionSession session, List<IncludeEntry> entries, bool useQuotes, int start, int length)
        : base(session, start, length)
    {
        this.session = session;
        this.entries = entries;
        this.useQuotes = useQuotes;
    }
    public override int ItemCount { get { return entries.Count; } }

    public override string GetDisplayText(int index)
    {
        if (index < 0 || index >= entries.Count)
            return null;
        return entries[index].Name;
    }

    public override string GetInsertText(int index)
    {
        if (index < 0 || index >= entries.Count)
            return null;
        return entries[index].Name;
    }

    public override int GetGlyph(int index)
    {
        if (index < 0 || index >= entries.Count)
            return -1;
        bool isDirectory = entries[index].IsDirectory;
        return bd.a3.n2(isDirectory ? CppLanguageEngine.ImageIndex.Folder : CppLanguageEngine.ImageIndex.File);
    }

    public override bool HasDescriptions { get { return true; } }

    /// <summary>
    /// Fallback entries are shown but cannot be chosen; an out-of-range index is treated as
    /// selectable.
    /// </summary>
    public override bool IsSelectable(int index)
    {
        if (index < 0 || index >= entries.Count)
            return true;
        return !entries[index].IsFallback;
    }

    public override bool IsPreselected(int index)
    {
        return false;
    }

    public override int InitialSelection { get { return 0; } }
    protected override int GetDefaultSelection(int index)
    {
        return 0;
    }

    /// <summary>
    /// The description starts with the full path. Local folders add a file count and an action that
    /// passes the path to Process.Start, and local files add the last write time and an action that
    /// calls bd.a3.t. Remote entries get only the path and no action, and a failed lookup just
    /// leaves out its line.
    /// </summary>
    public override string BuildDescription(int index, bool selected, out string detail, out string actionText, out EventHandler action)
    {
        if (index < 0 || index >= entries.Count)
        {
            detail = actionText = null;
            action = null;
            return "";
        }

        detail = "";
        actionText = null;
        action = null;
        string path = entries[index].FullPath;
        string text = path + "\r\n";
        if (!PathHelper.IsRemotePath(path))
        {
            if (entries[index].IsDirectory)
            {
                try
                {
                    if (path != null)
                        text += "Contains: " + Directory.GetFiles(path).Length + " files\r\n";
                }
                catch
                {
                }
                detail = "";
                actionText = "Open in Explorer";
                action = (sender, args) => Process.Start(path);
            }
            else
            {
                try
                {
                    DateTime modified = File.GetLastWriteTime(path);
                    text += "Last modified: " + modified.ToString() + "\r\n";
                }
                catch
                {
                }
                detail = "";
                actionText = "Open in Visual Studio";
                action = (sender, args) => bd.a3.t(path, -1, -1);
            }
        }
        return text;
    }

    protected override bool HasHeaderLine { get { return false; } }
    /// <summary>
    /// Replaces the text between the nearest '&lt;', '"', '/' or '\' before the caret and the next
    /// '&gt;', '"', '/' or '\' after it. For "#include &lt;sys/types.h&gt;" with the caret at
    /// column 16, start is 14 and end is 21, so "types.h" is replaced with entry.Name. It returns
    /// false when no opener is found, when count is 0, or when any editor call fails, and failures
    /// are logged.
    /// </summary>
    public override bool CommitItem(IVsTextView view, string text, int index, int count, char commitChar, out string result)
    {
        result = null;
        try
        {
            if (index < 0 || index >= entries.Count || count == 0)
                return false;

            IncludeEntry entry = entries[index];
            IVsTextLines buffer;
            ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
            int line, column;
            ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out column));
            int lineLength;
            ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out lineLength));
            string lineText;
            ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, lineLength, out lineText));

            int start = lineText.LastIndexOfAny(new char[] { '<', '"', '/', '\\' }, column - 1);
            if (start == -1)
                return false;
            start++;

            int end = lineText.IndexOfAny(new char[] { '>', '"', '/', '\\' }, column);
            bool followedBySeparator = false;
            // Without a closer after the caret, the replacement runs to the end of the line.
            if (end == -1)
                end = lineLength;
            else
                followedBySeparator = lineText[end] == '/' || lineText[end] == '\\';

            ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(line, start, end - start, entry.Name, entry.Name.Length));
            // Nothing more is added when '/' or '\' committed the item. A directory gets e1 called
            // with '/' unless a separator already follows. A file gets the closing character only
            // if the commit character was not '>' or '"' and no '>' or '"' follows the caret.
            if (commitChar != '/' && commitChar != '\\')
            {
                if (entry.IsDirectory)
                {
                    if (!followedBySeparator)
                        e1(view, '/');
                }
                else if (commitChar != '>' && commitChar != '"' && lineText.IndexOfAny(new char[] { '>', '"' }, column) == -1)
                {
                    e1(view, useQuotes ? '"' : '>');
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            bd.k.f_2(ex, "while trying to insert an include file name/dir");
            result = null;
            return false;
        }
    }

    /// <summary>
    /// Commits on tab, newline, carriage return, quote, angle brackets and both slashes; any other
    /// character returns false, never null.
    /// </summary>
    public override bool? ShouldCommitOnChar(string text, int index, char ch)
    {
        switch (ch)
        {
            case '\t':
            case '\n':
            case '\r':
            case '"':
            case '/':
            case '<':
            case '>':
            case '\\':
                return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// Items are sorted by Name with string.CompareTo; className qualifies the definition when one is
/// written to a separate file.
/// </summary>
internal class OverrideCompletionSource : CompletionListBase
{
    string className;
    SnippetData.SnippetItem[] items;

    public OverrideCompletionSource(CompletionSession session, int start, int length, SnippetData overrides)
        : base(session, start, length)
    {
        List<SnippetData.SnippetItem> sorted = overrides.Methods.ToList();
        sorted.Sort((x, y) => x.Name.CompareTo(y.Name));

        className = overrides.ClassName;
        items = sorted.ToArray();
    }
    public override int ItemCount { get { return items.Length; } }

    public override int InitialIndex { get { return 0; } }

    public override bool HasDescriptions { get { return true; } }

    protected override bool HasHeaderLine { get { return false; } }
    /// <summary>
    /// Shows the item's Description; the index is not range-checked here.
    /// </summary>
    public override string GetDisplayText(int index, bool selected, out string detail, out string actionText, out EventHandler action)
    {
        detail = null;
        actionText = null;
        action = null;
        return items[index].Description;
    }

    public override string GetSignature(int index)
    {
        // Joins parameter names with a bare comma, so Name "Draw" with parameters "dc" and "rect"
        // gives "Draw(dc,rect)".
        return items[index].Name + "(" + string.Join(",", items[index].Parameters.Select(parameter => parameter.Name).ToArray()) + ")";
    }

    public override int GetGlyph(int index)
    {
        return 72;
    }

    public override string GetFunctionName(int index)
    {
        return items[index].Name;
    }

    public override bool IsPreselected(int index)
    {
        return false;
    }

    public override bool IsSelectable(int index)
    {
        return true;
    }

    protected override int GetDefaultSelection(int index)
    {
        return 0;
    }

    /// <summary>
    /// Builds the declaration from the item's Description and passes " " and "override" to k. When
    /// no separate source file is found, the body goes inline after the declaration. Otherwise the
    /// declaration is passed ";", the function is prefixed with className + "::", and a definition
    /// with the body is built and sent to the source file at position -1. It always reports
    /// success.
    /// </summary>
    public override bool InsertOverride(IVsTextView view, string text, int index, int count, char commitChar, out string result)
    {
        SnippetData.SnippetItem item = items[index];
        ft function = ft.f(item.Description, new SourceCoordinates(0, 0), item.Name, false, false);
        string lineText;
        view.GetTextStream(be, 0, be + 1, 0, out lineText);
        // A null text stream becomes an empty string, so lineText.Length stays valid when the line
        // is cleared.
        lineText = lineText?.TrimEnd('\r', '\n')?.TrimEnd() ?? "";
        string indent = ab1.d(lineText);

        ft.e declaration = function.o(bd.a3, function.d, bd.v3, bd.f2, ft.a.c, indent);
        declaration.k(" ", "override");

        string sourceFile = bd.n5(true);
        // The file from bd.n5 counts as separate only when it differs from bd.a2.
        if (sourceFile == bd.a2)
            sourceFile = null;

        OverrideBodyWriter bodyWriter = new OverrideBodyWriter(item);
        string[] definitionLines = null;
        if (sourceFile == null)
        {
            // dt is called before the body only when the Functions new-line setting is anything
            // other than Never.
            if (bd.a3.b4.Formatting.NewLines.Functions != StatementFormattingSettings.NewLineMode.Never)
                declaration.dt();
            bodyWriter.WriteBody(declaration);
        }
        else
        {
            declaration.k("", ";");
            function.n(className + "::");
            ft.e definition = function.o(bd.a3, function.d, bd.v3, bd.f2, ft.a.a, "");
            if (bd.a3.b4.Formatting.NewLines.Functions != StatementFormattingSettings.NewLineMode.Never)
                definition.dt();
            bodyWriter.WriteBody(definition);
            definitionLines = definition.o();
        }

        // Blank lines are removed from both ends by skipping, reversing, skipping and reversing
        // again, while inner blank lines stay.
        string[] lines = declaration.o()
            .SkipWhile(line => line.Trim() == "")
            .Reverse()
            .SkipWhile(line => line.Trim() == "")
            .Reverse()
            .ToArray();

        // The current line is emptied first, so the typed text does not stay in front of the
        // inserted declaration.
        view.ReplaceTextOnLine(be, 0, lineText.Length, "", 0);
        global::b.d(bd.a3, bd.a2, be, lines, 0);
        if (definitionLines != null && sourceFile != null)
            global::b.d(bd.a3, sourceFile, -1, definitionLines, 0);

        result = null;
        return true;
    }

    /// <summary>
    /// Passes k the tokens for an opening brace and, unless EmptyBody is set, a call to the base
    /// method, then a closing brace. With BaseClass "CWnd", Name "OnSize" and parameters nType, cx
    /// and cy, the tokens spell "return CWnd::OnSize(nType, cx, cy);". When NoReturnValue is set,
    /// "return" is left out.
    /// </summary>
    class OverrideBodyWriter
    {
        SnippetData.SnippetItem method;
        public OverrideBodyWriter(SnippetData.SnippetItem method)
        {
            this.method = method;
        }
        public void WriteBody(ft.e writer)
        {
            writer.k(" ", "{");
            if ((method.Flags & SnippetData.ReturnStyle.EmptyBody) != SnippetData.ReturnStyle.EmptyBody)
            {
                writer.i();
                writer.dt();
                if ((method.Flags & SnippetData.ReturnStyle.NoReturnValue) != SnippetData.ReturnStyle.NoReturnValue)
                {
                    writer.k(null, "return");
                    writer.k(" ", method.BaseClass);
                }
                else
                {
                    writer.k(null, method.BaseClass);
                }
                writer.k(null, "::");
                writer.k(null, method.Name);
                writer.k(null, "(");
                for (int i = 0; i < method.Parameters.Length; i++)
                {
                    string argName = method.Parameters[i].Name;
                    // Unnamed parameters are named from their 1-based position, so an unnamed
                    // third parameter becomes "arg3".
                    if (string.IsNullOrEmpty(argName))
                        argName = "arg" + (i + 1);
                    if (i != 0)
                    {
                        writer.k(null, ",");
                        writer.k(" ", argName);
                    }
                    else
                    {
                        writer.k(null, argName);
                    }
                }
                writer.k(null, ")");
                writer.k(null, ";");
                writer.p();
            }
            writer.dt();
            writer.k(null, "}");
            writer.dt();
        }
    }
}

/// <summary>
/// Offers "Show Containing Type" for data-type, function and member nodes.
/// </summary>
internal class ContainingTypeCodeMapAction : CodeMapNodeBase
{
    public ContainingTypeCodeMapAction(x6 owner) : base(owner) { }
    public override CodeMapNodeType[] NodeTypes
    {
        get { return new CodeMapNodeType[] { CodeMapNodeType.DataType, CodeMapNodeType.Function, CodeMapNodeType.Member }; }
    }
    public override string GetMenuText(ICodeMapNode[] nodes)
    {
        return "Show Containing Type";
    }

    public override string ProgressText
    {
        get { return "Searching for containing type"; }
    }
    /// <summary>
    /// Walks each entry of hierarchy.q.e and stops at the first member whose b equals symbolId. It
    /// resolves the owner through hierarchy.b and paths.r, then creates the type node. The type is
    /// linked to each of the entry's members that hierarchy.b knows and for which transaction.l
    /// returns a node, and then to the starting node. If any lookup fails, only that entry is
    /// skipped. The method returns null when hierarchy data is missing and an empty array when
    /// nothing matches.
    /// </summary>
    protected override ICodeMapNode[] FindContainingTypes(ICodeMapNode node, PathHelper paths, rt1 context, uint symbolId, HierarchyResult hierarchy, ICodeMapTransaction transaction, ICodeMapProgress progress)
    {
        if (hierarchy == null || hierarchy.q == null || hierarchy.b == null)
            return null;

        List<ICodeMapNode> result = new List<ICodeMapNode>();
        foreach (var entry in hierarchy.q.e)
        {
            if (entry.Value.d != null)
            {
                foreach (var member in entry.Value.d)
                {
                    if (member.b == symbolId)
                    {
                        HierarchyResult.v owner;
                        if (!hierarchy.b.TryGetValue(entry.Value.a, out owner))
                            break;

                        ItemInfo info = paths.r(context, owner.i, entry.Value.a);
                        if (info.f == null)
                            break;

                        var typeNode = x6.b(transaction, info.h(), x6.i(entry.Value.c), this.d.t.b4.CodeMap.StripScopeFromNodeNames);
                        if (typeNode == null)
                            break;

                        foreach (var otherMember in entry.Value.d)
                        {
                            HierarchyResult.v memberInfo;
                            if (hierarchy.b.TryGetValue(otherMember.b, out memberInfo))
                            {
                                var memberNode = transaction.l(memberInfo.i);
                                if (memberNode != null)
                                    transaction.k(typeNode, memberNode, CodeMapLinkType.Calls);
                            }
                        }
                        result.Add(typeNode);
                        transaction.k(typeNode, node, CodeMapLinkType.Calls);
                        break;
                    }
                }
            }
        }

        return result.ToArray();
    }
}

internal partial class CompletionSourceProvider : CompletionSourceProviderBase
{
    /// <summary>
    /// Returns null without a context. When snippets are enabled and target.g() holds, it collects
    /// expansions whose shortcut is set and does not start with "#". A later duplicate shortcut
    /// replaces an earlier one in the map but stays in the list, and the list wraps the context.
    /// Errors are logged, the unmerged context is used, and the map is passed on even when empty.
    /// </summary>
    private class SnippetMergeFactory : l, ICompletionSessionFactory
    {
        CompletionContext context;
        DeclarationCompletionSource.CompletionMode mode;
        DateTime timestamp;
        bool flag;

        public SnippetMergeFactory(CompletionSession session, CompletionContext context, int start, int length, DeclarationCompletionSource.CompletionMode mode, DateTime timestamp, bool flag)
            : base(session, start, length)
        {
            this.context = context;
            this.mode = mode;
            this.timestamp = timestamp;
            this.flag = flag;
        }

        public yf2 CreateSession(IVsTextView view, int line, int column, ExpansionHost host)
        {
            if (context == null)
                return null;

            CompletionContext mergedContext = context;
            Dictionary<string, VsExpansion> snippets = new Dictionary<string, VsExpansion>();
            if (cc.a3.b4.CodeCompletion.EnableCodeSnippets)
            {
                CompletionTarget target = context.i;
                if (target.g())
                {
                    try
                    {
                        using (cc.k.a_2("Merging code snippets into suggestion list", new object[0]))
                        {
                            IEnumerable<VsExpansion> expansions = cc.a3.c(cc);
                            List<string> shortcuts = new List<string>();
                            if (expansions != null)
                            {
                                foreach (VsExpansion expansion in expansions)
                                {
                                    if (expansion.shortcut != null && !expansion.shortcut.StartsWith("#"))
                                    {
                                        shortcuts.Add(expansion.shortcut);
                                        snippets[expansion.shortcut] = expansion;
                                    }
                                }
                            }
                            if (shortcuts.Count > 0)
                                mergedContext = new CompletionContext(mergedContext, shortcuts);
                        }
                    }
                    catch (Exception ex)
                    {
                        cc.k.f_2(ex, "while trying to merge code snippets with code suggestions");
                    }
                }
            }
            return new DeclarationCompletionSource(cc, mergedContext, cd, ce, mode, timestamp, snippets, host, flag);
        }
    }

    /// <summary>
    /// Holds the entries from GetIncludeEntries and the quote mode, and passes both unchanged to a
    /// new IncludeFileCompletion.
    /// </summary>
    private class IncludeSessionFactory : l, ICompletionSessionFactory
    {
        List<IncludeFileCompletion.IncludeEntry> entries;
        bool useQuotes;

        public IncludeSessionFactory(CompletionSession session, List<IncludeFileCompletion.IncludeEntry> entries, bool useQuotes, int start, int length)
            : base(session, start, length)
        {
            this.entries = entries;
            this.useQuotes = useQuotes;
        }
        public yf2 CreateSession(IVsTextView view, int line, int column, ExpansionHost host)
        {
            return new IncludeFileCompletion(cc, entries, useQuotes, cd, ce);
        }
    }

    private partial class SnippetSessionFactory : l, ICompletionSessionFactory
    {
        /// <summary>
        /// Items that are aw with a non-null expansion path get the Snippet image and a description
        /// from bd.a3.o3; all others defer to the base list. Indexes are checked only against the
        /// upper bound b.Count.
        /// </summary>
        private class SnippetItemList : ObjectCompletionSource
        {
            public SnippetItemList(CompletionSession session, int start, int length, List<object> items, SymbolKind kind)
                : base(session, start, length, items, kind) { }

            public override int GetIconIndex(int index)
            {
                if (index < b.Count && b[index] is aw && (b[index] as aw).a.path != null)
                    return bd.a3.n2(CppLanguageEngine.ImageIndex.Snippet);
                return base.GetIconIndex(index);
            }

            public override string GetDescription(int index, bool selected, out string detail, out string actionText, out EventHandler action)
            {
                if (index < b.Count && b[index] is aw)
                {
                    VsExpansion expansion = (b[index] as aw).a;
                    if (expansion.path != null)
                    {
                        detail = null;
                        actionText = null;
                        action = null;
                        return bd.a3.o3(expansion);
                    }
                }
                return base.GetDescription(index, selected, out detail, out actionText, out action);
            }
        }
    }
}
