/*
 * Drives a symbol results control for two background operations, a global symbol search and a
 * refactor reference search, and for result sets handed over ready-made. StartSearch and
 * StartRefactorSearch first attach a control, which cancels whatever was running, then store the
 * search and enable a Windows Forms timer. Each tick polls the stored searches without waiting and
 * shows progress until one completes, then stops the timer and adds its results. Results become
 * one group node plus one item node per location, sorted by file and line, with each file's line
 * texts fetched in one GetLineRanges call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio.IntelliSense;

public class SymbolSearchPresenter
{
    public ResultsControlProvider ResultsControlFactory;
    private GlobalSymbolSearch globalSearch;
    private NodeUpdate searchedSymbol;
    private DateTime searchStartTime;
    private ReferenceSearchBase refactorSearch;
    private GraphModel.ResolvedSymbol[] refactorDefinitions;
    /// <summary>
    /// A Windows Forms timer, so polling and control updates run on the thread running the message
    /// loop.
    /// </summary>
    private Timer timer;
    private JalsaVioBackend backend;
    private ISymbolFindResultsControl resultsControl;
    /// <summary>
    /// Set only by StartSearch and left in effect for every later AddEntityResults call, including
    /// direct and refactor results, until the next StartSearch.
    /// </summary>
    private bool suppressAutoNavigation;
    private GlobalSymbolSearch.SymbolGroup symbolGroup;

    public static HighlightBrushType ToHighlightBrush(HighlightFlags flags)
    {
        // Write together with Declaration gives WriteDeclaration, Write alone gives Write, and
        // flags with neither bit map to Reference.
        if ((flags & HighlightFlags.Write) == HighlightFlags.Write)
        {
            if ((flags & HighlightFlags.Declaration) == HighlightFlags.Declaration)
                return HighlightBrushType.WriteDeclaration;
            return HighlightBrushType.Write;
        }
        if ((flags & HighlightFlags.Declaration) == HighlightFlags.Declaration)
            return HighlightBrushType.Declaration;
        return HighlightBrushType.Reference;
    }

    public SymbolSearchPresenter()
    {
        timer = new Timer();
        timer.Tick += OnTimerTick;
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        try
        {
            // The snapshots keep each call on the search present at the start of the tick, because
            // the update methods null the fields when a search completes.
            GlobalSymbolSearch search = globalSearch;
            ReferenceSearchBase referenceSearch = refactorSearch;
            if (search != null)
                UpdateGlobalSearch(search);
            if (referenceSearch != null)
                UpdateRefactorSearch(referenceSearch);
        }
        catch (Exception ex)
        {
            // On any failure only the global search is cancelled and cleared; the timer and any
            // refactor search keep running, so the refactor search is polled again on the next
            // tick.
            backend.ProjectBackendLog.j(ex, "while trying to query symbol search operation status");
            if (globalSearch != null)
            {
                globalSearch.Cancel();
                globalSearch = null;
            }
        }
    }

    private void UpdateRefactorSearch(ReferenceSearchBase search)
    {
        ISymbolFindResultsControl control = resultsControl;
        // Without a control the search is not polled, and the timer keeps ticking.
        if (control == null)
            return;

        // Polls with a zero wait, so the tick does not hold up the message loop.
        ReferenceSearchBase.SearchOutcome outcome = search.WaitForResult(0);
        if (outcome.Succeeded)
        {
            refactorSearch = null;
            timer.Enabled = false;
            control.HideProgressGUI();
            backend?.ProjectBackendLog?.c("Refactor search complete. Hiding the progress control.");

            bool hasChanges = outcome.Results != null && outcome.Results.Changes != null && outcome.Results.Changes.Count > 0;
            // The original definitions are listed first and may open automatically only when the
            // search found no changes.
            if (refactorDefinitions != null)
                AddEntityResults(searchedSymbol, refactorDefinitions, backend, !hasChanges);

            if (hasChanges)
            {
                foreach (RenameSession.RenameChange change in outcome.Results.Changes)
                {
                    List<GraphModel.ResolvedSymbol> symbols = new List<GraphModel.ResolvedSymbol>();
                    // Each change's references are flattened across all files into one location
                    // list.
                    foreach (KeyValuePair<string, List<RenameSession.ReferenceLocation>> file in change.ReferencesByFile)
                    {
                        foreach (RenameSession.ReferenceLocation location in file.Value)
                            symbols.Add(new GraphModel.ResolvedSymbol { d = file.Key, a = location.Line, c = location.Flags });
                    }

                    // A change with no references adds nothing; otherwise its group node is placed
                    // at the first reference, and it may auto-open only when it is the sole
                    // change.
                    if (symbols.Count >= 1)
                    {
                        NodeUpdate node = new NodeUpdate { g = symbols[0].d, e = symbols[0].a, c = change.Kind, k = change.Name };
                        AddEntityResults(node, symbols, backend, outcome.Results.Changes.Count == 1);
                    }
                }
            }
        }
        else
        {
            DisplayProgress(outcome.Response);
        }
    }

    private void UpdateGlobalSearch(GlobalSymbolSearch search)
    {
        // The result is fetched before the control check, so it is consumed even when no control
        // is attached.
        GlobalSymbolSearch.SearchProgress progress = search.GetNextResult(0);
        ISymbolFindResultsControl control = resultsControl;
        if (control == null)
            return;

        if (progress.IsComplete)
        {
            globalSearch = null;
            timer.Enabled = false;
            control.HideProgressGUI();
            backend?.ProjectBackendLog?.c("Search complete. Hiding the progress controls.");
            // Completion adds the group's matches, auto-opening a single match only when
            // IsTypeKind is true. With no matches a message box explains the failure, its wording
            // chosen by whether FindDefinitionScope is 0, and with no symbolGroup nothing more is
            // shown.
            if (symbolGroup != null)
            {
                if (symbolGroup.Results != null && symbolGroup.Results.Length != 0)
                {
                    AddEntityResults(searchedSymbol,
                        Enumerables.Selector<GlobalSymbolSearch.SymbolMatch, GraphModel.ResolvedSymbol>(symbolGroup.Results, match => match.Symbol.f()),
                        backend, symbolGroup.IsTypeKind);
                    return;
                }

                if (backend.HostInstance.Settings.Indexing.Search.FindDefinitionScope == 0)
                {
                    MessageBox.Show(string.Format("Could not find the definition of {0} in the current project. Try expanding the search to the entire solution via Tools->Options or navigate to a declaration instead.", searchedSymbol.b()), "Clang IntelliSense engine", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                MessageBox.Show(string.Format("Could not find the definition of {0}. The symbol may be defined in one of the libraries used by the project. You can also try navigating to the declaration instead.", searchedSymbol.b()), "Clang IntelliSense engine", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
        else
        {
            DisplayProgress(progress);
        }
    }

    private void DisplayProgress(GlobalSymbolSearch.SearchProgress progress)
    {
        // Details are built in every phase except Done and SearchingCache; otherwise a null
        // message goes to the control with only the progress values.
        bool showDetails = progress.Status.b != CppEngine.SymbolSearchPhase.Done && progress.Status.b != CppEngine.SymbolSearchPhase.SearchingCache;
        string message = null;
        ISymbolFindResultsControl control = resultsControl;
        if (showDetails)
        {
            string text = "Updating global symbol cache...\nThis may take a long time first time you search in a large project.\n";
            // Integer percent guarded against a zero total; 25 done of 100 gives 25.
            int percent = progress.Status.a == 0 ? 0 : progress.Status.e * 100 / progress.Status.a;
            TimeSpan elapsed = DateTime.Now - searchStartTime;
            if (progress.Status.b == CppEngine.SymbolSearchPhase.UpdatingCache)
            {
                string eta = "computing...";
                double elapsedSeconds = elapsed.TotalSeconds;
                // The ETA appears only in the cache-update phase, after at least five seconds, and
                // with a fraction strictly between 0 and 1, extrapolating linearly from elapsed
                // time. Example: 20 s elapsed at 25 of 100 files means 80 s total and 60 s left,
                // shown as 1:00.
                if (elapsedSeconds >= 5d)
                {
                    double fraction = (double)progress.Status.e / (double)progress.Status.a;
                    if (fraction > 0d && fraction < 1d)
                    {
                        TimeSpan remaining = TimeSpan.FromSeconds(elapsedSeconds / fraction * (1d - fraction));
                        eta = string.Format("{0}:{1:d2}", (int)remaining.TotalMinutes, remaining.Seconds);
                    }
                }
                text += string.Format("Files done: {0} out of {1} in this project ({2}%), elapsed: {3}:{4:d2}, ETA: {5}.\n",
                    new object[] { progress.Status.e, progress.Status.a, percent, (int)elapsed.TotalMinutes, elapsed.Seconds, eta });
            }

            if (backend.HostInstance.Settings.Indexing.GlobalCache.EnableMultithreadedParsing)
                text += "Using all available CPU cores to update the cache.";
            else
                text += "You can improve performance by enabling multi-core cache updating.";

            // The file-table phase replaces the whole text built above, including the core-usage
            // line.
            if (progress.Status.b == CppEngine.SymbolSearchPhase.UpdatingFileTable)
                text = "Updating global file table...\nThis may take a few minutes for large projects.\nOnce the file table is built, the project performance will greatly improve.";
            message = text;
        }
        control.DisplayProgress(message, progress.Progress, progress.Text, progress.Detail);
    }

    internal void ShowSearchResults(JalsaVioBackend.CompletionCandidate[] candidates, JalsaVioBackend owner)
    {
        AttachResultsControl(owner, true);
        if (resultsControl == null)
            return;

        // Only the first candidate may open automatically, and only when its Item.c is
        // SymbolKind.Macro and it ends up with exactly one location.
        bool openSingleResult = candidates.Length != 0 && candidates[0].Item.c == SymbolKind.Macro;
        for (int i = 0; i < candidates.Length; i++)
        {
            JalsaVioBackend.CompletionCandidate candidate = candidates[i];
            IEnumerable<GraphModel.ResolvedSymbol> locations = candidate.Parameters;
            // A candidate whose Item.g is set is shown at that single location instead of its
            // Parameters.
            if (!string.IsNullOrEmpty(candidate.Item.g))
                locations = new List<GraphModel.ResolvedSymbol> { new GraphModel.ResolvedSymbol { d = candidate.Item.g, a = candidate.Item.e } };
            AddEntityResults(candidate.Item, locations, owner, i == 0 && openSingleResult);
        }
    }

    /// <summary>
    /// Every entry point calls this first. It records the backend and asks the factory for a
    /// control; when one comes back it is cleared and both running searches are cancelled, so the
    /// new request replaces the previous one. A null factory or null control leaves resultsControl
    /// null, and the callers stop.
    /// </summary>
    private void AttachResultsControl(JalsaVioBackend owner, bool activate = true)
    {
        backend = owner;
        resultsControl = ResultsControlFactory?.Invoke(activate);
        if (resultsControl == null)
            return;

        // Removing before adding keeps exactly one subscription when the factory returns the same
        // control on repeated calls.
        resultsControl.Cancel -= OnCancel;
        resultsControl.Cancel += OnCancel;
        resultsControl.UnroutedDoubleClick -= OnUnroutedDoubleClick;
        resultsControl.UnroutedDoubleClick += OnUnroutedDoubleClick;
        resultsControl.HideProgressGUI();
        resultsControl.ResetContent();

        if (globalSearch != null)
        {
            globalSearch.Cancel();
            globalSearch = null;
        }
        if (refactorSearch != null)
        {
            refactorSearch.Cancel();
            refactorSearch = null;
        }
    }

    private void OnUnroutedDoubleClick(object sender, EventArgs e)
    {
        backend?.ShowTextView(null, null);
    }

    private void OnCancel(object sender, EventArgs e)
    {
        if (globalSearch != null)
        {
            globalSearch.Cancel();
            globalSearch = null;
        }
        if (refactorSearch != null)
        {
            refactorSearch.Cancel();
            refactorSearch = null;
        }
        resultsControl.HideProgressGUI();
        timer.Enabled = false;
        backend?.ProjectBackendLog?.c("Search canceled. Hiding the progress controls.");
    }

    internal void AppendResults(JalsaVioBackend.CompletionCandidate[] candidates, JalsaVioBackend owner)
    {
        AttachResultsControl(owner, true);
        if (resultsControl == null)
            return;

        // Unlike ShowSearchResults, appended candidates never auto-open.
        resultsControl.ResetContent();
        foreach (JalsaVioBackend.CompletionCandidate candidate in candidates)
            AddEntityResults(candidate.Item, candidate.Parameters, owner, false);
    }

    internal void StartSearch(JalsaVioBackend owner, GlobalSymbolSearch search, NodeUpdate symbol, GlobalSymbolSearch.SymbolGroup group, bool noAutoNavigation = false, bool activate = true)
    {
        AttachResultsControl(owner, activate);
        if (resultsControl == null)
            return;

        suppressAutoNavigation = noAutoNavigation;
        symbolGroup = group;
        globalSearch = search;
        searchedSymbol = symbol;
        searchStartTime = DateTime.Now;
        timer.Enabled = true;
        backend?.ProjectBackendLog?.c("Starting multi-project search... Showing the progress controls.");
        // Polling once right away lets an already finished search show its results without waiting
        // for the first tick.
        OnTimerTick(null, null);
    }

    internal void StartRefactorSearch(JalsaVioBackend owner, ReferenceSearchBase search, JalsaVioBackend.CompletionCandidate candidate)
    {
        AttachResultsControl(owner, true);
        if (resultsControl == null)
            return;

        refactorSearch = search;
        searchedSymbol = candidate.Item;
        // The candidate's Parameters become the definitions listed when the refactor search
        // completes.
        refactorDefinitions = candidate.Parameters;
        searchStartTime = DateTime.Now;
        timer.Enabled = true;
        backend?.ProjectBackendLog?.c("Starting multi-project refactor search... Showing the progress controls.");
        OnTimerTick(null, null);
    }

    /// <summary>
    /// Handles a run of count nodes from first that share one file name. Their Order values are the
    /// lines requested in one GetLineRanges call, and ranges[i] goes back to the i-th node. If the
    /// name does not resolve to a path, the nodes keep their raw name and get no location, so their
    /// text is only the name.
    /// </summary>
    private void UpdateLocations(JalsaVioBackend owner, List<SearchResultNode> nodes, int first, int count)
    {
        int[] lines = new int[count];
        for (int i = 0; i < count; i++)
            lines[i] = nodes[first + i].Order;

        string path = CppLanguageEngine.ResolveCaseInsensitivePath(nodes[first].DisplayName);
        if (path == null)
            return;

        JalsaVioBackend.SourceRange[] ranges = owner.GetLineRanges(nodes[first].DisplayName, lines);
        for (int i = 0; i < count; i++)
            nodes[first + i].Update(path, ranges[i]);
    }

    private void AddEntityResults(NodeUpdate symbol, IEnumerable<GraphModel.ResolvedSymbol> locations, JalsaVioBackend owner, bool openSingleResult = false)
    {
        ISymbolFindResultsControl control = resultsControl;
        if (locations == null || symbol.k == null)
            return;

        int imageIndex = (int)SymbolCompletionItem.MapTypeKind(symbol.c) * 6;
        List<SearchResultNode> nodes = new List<SearchResultNode>();
        // symbol.g and symbol.e fill the group node's file name and order, so it is sorted and has
        // its location resolved together with the items.
        SearchResultGroupNode groupNode = new SearchResultGroupNode(control, this, symbol.g, symbol.e, imageIndex, CallGraph.IdentifierName.c(symbol.k, symbol.a));
        nodes.Add(groupNode);

        SearchResultItemNode firstItem = null;
        int itemCount = 0;
        foreach (GraphModel.ResolvedSymbol location in locations)
        {
            SearchResultItemNode item = new SearchResultItemNode(control, this, location.d, location.a, imageIndex, location.c);
            nodes.Add(item);
            // itemCount counts every location, so auto-open below needs exactly one.
            if (itemCount++ == 0)
                firstItem = item;
        }

        // Sorting orders nodes by file, with null names last, then by line, so each file forms one
        // contiguous run. Example: group a.cpp:10 and items b.h:3 and a.cpp:4 sort to a.cpp:4,
        // a.cpp:10, b.h:3, giving runs of two and one.
        nodes.Sort(SearchResultNode.Compare);
        groupNode.ChildNodes = nodes.Where(node => node is SearchResultItemNode).Cast<SearchResultItemNode>().ToArray();

        if (nodes.Count > 0)
        {
            int groupStart = 0;
            // Each time the file name changes, the previous run is resolved; the final run is
            // resolved after the loop.
            for (int i = 1; i < nodes.Count; i++)
            {
                if (nodes[i].DisplayName != nodes[groupStart].DisplayName)
                {
                    UpdateLocations(owner, nodes, groupStart, i - groupStart);
                    groupStart = i;
                }
            }
            UpdateLocations(owner, nodes, groupStart, nodes.Count - groupStart);
        }

        resultsControl.AddSingleEntityRefs(groupNode);
        // Auto-navigation simulates a double click on the only item and is skipped when
        // StartSearch asked for no auto-navigation.
        if (openSingleResult && firstItem != null && itemCount == 1 && !suppressAutoNavigation)
            firstItem.OnDoubleClick();
    }

    /// <summary>
    /// Base for group and item rows. It holds the raw file name and line until UpdateLocations
    /// swaps in the resolved path and source range, builds coloured text blocks, and navigates on
    /// double click.
    /// </summary>
    private abstract class SearchResultNode : INotifyPropertyChanged
    {
        /// <summary>
        /// The line sent to GetLineRanges, and the tie-breaker when sorting within one file.
        /// </summary>
        public readonly int Order;
        protected readonly ISymbolFindResultsControl control;
        private readonly SymbolSearchPresenter presenter;

        public abstract ColoredTextBlock[] Text { get; }

        public string DisplayName { get; private set; }

        public JalsaVioBackend.SourceRange Location { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void TriggerTextUpdate()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Text"));
        }

        protected SearchResultNode(ISymbolFindResultsControl control, SymbolSearchPresenter presenter, string displayName, int order)
        {
            DisplayName = displayName;
            Order = order;
            this.control = control;
            this.presenter = presenter;
        }

        /// <summary>
        /// Equal names, including two nulls, order by Order; a null name sorts after any non-null
        /// one, and other names use string.CompareTo, which is culture-sensitive.
        /// </summary>
        internal static int Compare(SearchResultNode x, SearchResultNode y)
        {
            if (x.DisplayName == y.DisplayName)
                return x.Order.CompareTo(y.Order);
            if (x.DisplayName == null || y.DisplayName == null)
            {
                if (x.DisplayName != null)
                    return -1;
                return 1;
            }
            return x.DisplayName.CompareTo(y.DisplayName);
        }

        public void Update(string displayName, JalsaVioBackend.SourceRange location)
        {
            DisplayName = displayName;
            Location = location;
        }

        protected ColoredTextBlock BuildLocationText()
        {
            if (DisplayName != null && Location.Source != null)
                return CreateBlock((control.ShowFullFilePaths ? DisplayName : Path.GetFileName(DisplayName)) + string.Format(" ({0}, {1})", Location.Line + 1, Location.Start + 1), HighlightBrushType.Default);
            return null;
        }

        protected ColoredTextBlock CreateBlock(string text, HighlightBrushType brush = HighlightBrushType.Default)
        {
            // Default leaves both colours null so the control's own colours apply; any other brush
            // fetches a background and a foreground from the control.
            return new ColoredTextBlock
            {
                Text = text,
                Background = brush == HighlightBrushType.Default ? null : control.GetHighlightBrush(brush, false),
                Foreground = brush == HighlightBrushType.Default ? null : control.GetHighlightBrush(brush, true)
            };
        }

        public void OnDoubleClick()
        {
            // A node without source text does not navigate, and exceptions go to
            // CppLanguageEngine.ReportException instead of propagating into UI event handlers or
            // AddEntityResults.
            try
            {
                if (Location.Source == null)
                    return;
                BraceSpan span = new BraceSpan { b = Location.Line, a = Location.Line, d = Location.Start, e = Location.Start };
                presenter.backend?.ShowTextView(DisplayName, span);
            }
            catch (Exception ex)
            {
                CppLanguageEngine.ReportException(ex, true);
            }
        }
    }

    private class SearchResultGroupNode : SearchResultNode, ISymbolFindResultsNode
    {
        private readonly string title;

        public SearchResultGroupNode(ISymbolFindResultsControl control, SymbolSearchPresenter presenter, string fileName, int order, int imageIndex, string title)
            : base(control, presenter, fileName, order)
        {
            ImageIndex = imageIndex;
            this.title = title;
        }

        public ISymbolFindResultsNode[] ChildNodes { get; set; }

        public int ImageIndex { get; private set; }

        /// <summary>
        /// Reads as "title: location" once a location is known, otherwise as the title alone.
        /// </summary>
        public override ColoredTextBlock[] Text
        {
            get
            {
                ColoredTextBlock location = BuildLocationText();
                if (location != null)
                    return new ColoredTextBlock[] { CreateBlock(title + ": ", HighlightBrushType.Default), location };
                return new ColoredTextBlock[] { CreateBlock(title, HighlightBrushType.Default) };
            }
        }
    }

    private class SearchResultItemNode : SearchResultNode, ISymbolFindResultsNode
    {
        private readonly HighlightFlags flags;

        public SearchResultItemNode(ISymbolFindResultsControl control, SymbolSearchPresenter presenter, string fileName, int order, int imageIndex, HighlightFlags flags)
            : base(control, presenter, fileName, order)
        {
            ImageIndex = imageIndex;
            this.flags = flags;
        }

        public ISymbolFindResultsNode[] ChildNodes
        {
            // Items are leaves; a new empty array is returned on each read.
            get { return new ISymbolFindResultsNode[0]; }
        }

        public int ImageIndex { get; private set; }

        public override ColoredTextBlock[] Text
        {
            get
            {
                ColoredTextBlock location = BuildLocationText();
                if (Location.Source == null || location == null)
                    return new ColoredTextBlock[] { CreateBlock(DisplayName, HighlightBrushType.Default) };

                JalsaVioBackend.SourceRange range = Location;
                // An out-of-range range is reset to zero length, so nothing is highlighted.
                if (range.Start < 0 || range.Start >= range.Source.Length || range.Start + range.Length > range.Source.Length)
                {
                    range.Start = 0;
                    range.Length = 0;
                }

                try
                {
                    string trimmed = range.Source.Trim();
                    // Start is shifted left by the leading whitespace that Trim removed. Example:
                    // Source "    foo(x);" with Start 8 and Length 1 gives offset 4 and the blocks
                    // "foo(", highlighted "x", and ");".
                    int offset = range.Start - (range.Source.Length - range.Source.TrimStart().Length);
                    return new ColoredTextBlock[]
                    {
                        location,
                        CreateBlock(": ", HighlightBrushType.Default),
                        CreateBlock(trimmed.Substring(0, offset), HighlightBrushType.Default),
                        CreateBlock(trimmed.Substring(offset, range.Length), ToHighlightBrush(flags)),
                        CreateBlock(trimmed.Substring(offset + range.Length), HighlightBrushType.Default)
                    };
                }
                catch
                {
                    // If Start lies in the leading whitespace (negative offset) or the range
                    // reaches trimmed trailing whitespace, Substring throws and the untrimmed line
                    // is shown without highlight.
                    return new ColoredTextBlock[] { location, CreateBlock(": ", HighlightBrushType.Default), CreateBlock(range.Source, HighlightBrushType.Default) };
                }
            }
        }
    }

    /// <summary>
    /// Supplies the results control; activate is true except when StartSearch is called with
    /// activate false, and a null return makes the request stop before doing anything.
    /// </summary>
    public delegate ISymbolFindResultsControl ResultsControlProvider(bool activate);
}
