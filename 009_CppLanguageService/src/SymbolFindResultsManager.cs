/*
 * Drives a results window for global symbol searches and reference (refactor) searches. Start
 * methods get a results control from ResultsControlFactory, cancel any running operation, store
 * the new one and enable a WinForms timer whose ticks poll it. While an operation runs, progress
 * text and fraction go to the control. On completion, GenerateSummaryForOneEntity turns each found
 * symbol into a parent node with sorted reference children, loads each file's line text in one
 * batch and adds the node to the control. Flag and text filters are reapplied to every stored
 * parent node when they change, and a double-click routes back through IFileEventSink.HandleEvent
 * to open the document; SpanEditor separately keeps the two ends of a source range in place as
 * text edits shift them.
 */
using GalleRio.IntelliSense;
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
/// <summary>
/// Implements IFileEventSink so that result nodes can send their double-click navigation back to
/// this manager.
/// </summary>
public class SymbolFindResultsManager : IFileEventSink
{
    /// <summary>
    /// Each value is handed to ResultsControlFactory when a results control is requested; the
    /// attribute on each value carries its description text and flags.
    /// </summary>
    [GalleRio.GUI.ActivationReasonInfo(@"Symbol Find Results", GalleRio.GUI.ActivationReasonFlags.None)]
    public enum ActivationReason
    {
        [GalleRio.GUI.ActivationReasonInfo(@"Displaying search results", GalleRio.GUI.ActivationReasonFlags.DirectUserRequest)]
        DisplaySearchResults,
        [GalleRio.GUI.ActivationReasonInfo(@"Starting symbol search", GalleRio.GUI.ActivationReasonFlags.DirectUserRequest)]
        StartRegularSearch,
        [GalleRio.GUI.ActivationReasonInfo(@"Starting CodeJumps search", GalleRio.GUI.ActivationReasonFlags.None)]
        CodeJumpSearchStarting,
        [GalleRio.GUI.ActivationReasonInfo(@"Navigating to CodeJumps entity", GalleRio.GUI.ActivationReasonFlags.None)]
        GoToCodeJumpsEntity,
        [GalleRio.GUI.ActivationReasonInfo(@"Navigating to Code Map entity", GalleRio.GUI.ActivationReasonFlags.None)]
        GoToCodeMapEntity
    }
    /// <summary>
    /// Supplies the results control for a given reason; when it is unset or returns null, every
    /// show and start method returns right after setting m_w to null, so nothing is displayed and
    /// no new operation is stored.
    /// </summary>
    public System.Func<SymbolFindResultsManager.ActivationReason, GalleRio.IntelliSense.ISymbolFindResultsControl> ResultsControlFactory;
    /// <summary>
    /// Filter set handed to each results control; its entries are built from m_filt in the
    /// constructor.
    /// </summary>
    private GalleRio.IntelliSense.SymbolFindFilters m_Filters;
    /// <summary>
    /// At most one symbol search and one refactor search are tracked; each is cleared when it
    /// completes or is cancelled, and every ShowSearchResults call that gets a control cancels
    /// both.
    /// </summary>
    private GlobalSymbolSearch m_currentSymbolSearchOperation;
    /// <summary>
    /// Symbol the current search started from; used for the completion summary and in the not-found
    /// messages.
    /// </summary>
    private SymbolLookup m_cursor;
    /// <summary>
    /// Start time for the elapsed and ETA figures in the progress label.
    /// </summary>
    private System.DateTime m_searchStartTime;
    private ReferenceSearch m_currentRefactorOperation;
    /// <summary>
    /// Overload references captured by StartRefactorSearch and summarized for m_cursor when the
    /// refactor search completes; null when the symbol had no overload list.
    /// </summary>
    private DirectoryMatcher.SymbolReference[] m_refactorRefs;
    private System.Windows.Forms.Timer m_timer;
    private ProjectJalsaVioBackend m_env;
    private GalleRio.IntelliSense.ISymbolFindResultsControl m_w;
    /// <summary>
    /// Set by StartMultiProjectSearch; when true, GenerateSummaryForOneEntity never opens a single
    /// result automatically.
    /// </summary>
    private bool m_skipChecks;
    /// <summary>
    /// Request behind the current symbol search; its Locations, Key and OnChanged decide what
    /// happens on completion.
    /// </summary>
    private GlobalSymbolSearch.SearchRequest m_lastOperation;
    /// <summary>
    /// Last text typed into the control's filter box, reapplied on every flag filter change.
    /// </summary>
    private string m_lastFilter;
    /// <summary>
    /// Flag filter over reference nodes, keyed on each node's Flags property.
    /// </summary>
    private NodeTypeFilter<SymbolFindResultsManager.ReferenceResultNode, GalleRio.IntelliSense.SymbolFindResultNodeFlags> m_filt = new NodeTypeFilter<SymbolFindResultsManager.ReferenceResultNode, GalleRio.IntelliSense.SymbolFindResultNodeFlags>(a => a.Flags);
    /// <summary>
    /// One parent node per summarized symbol, kept so filter changes can be reapplied to all of
    /// them; cleared by ResetCategories.
    /// </summary>
    private System.Collections.Generic.List<SymbolFindResultsManager.FileResultNode> m_categories = new System.Collections.Generic.List<SymbolFindResultsManager.FileResultNode>();
    /// <summary>
    /// Wraps text in a colored block with the given highlight brush, or the enum's default when
    /// omitted.
    /// </summary>
    public static GalleRio.IntelliSense.ColoredTextBlock CreateColoredText(string text, GalleRio.IntelliSense.HighlightBrushType type = default(GalleRio.IntelliSense.HighlightBrushType))
    {
        return new GalleRio.IntelliSense.ColoredTextBlock(text, type);
    }
    public SymbolFindResultsManager()
    {
        // The timer is enabled only while an operation is outstanding; no interval is set here, so
        // ticks come at the timer's default rate.
        m_timer = new System.Windows.Forms.Timer();
        m_timer.Tick += OnTimerTick;
        m_Filters = new GalleRio.IntelliSense.SymbolFindFilters();
        // Each filter entry covers one result flag; the Instantiation entry uses
        // IsVariableDeclaration, the flag that ReferenceResultNode.Flags sets for instantiations.
        m_Filters.Declaration = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsDeclaration);
        m_Filters.Write = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsWrite);
        m_Filters.Call = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsCall);
        m_Filters.AddressOf = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsAddressOf);
        m_Filters.TypeConversion = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsTypeConversion);
        m_Filters.Instantiation = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsVariableDeclaration);
        m_Filters.Sizeof = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsSizeof);
        m_Filters.Macro = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsMacro);
        m_Filters.Other = m_filt.CreateFilter(GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsOtherReference);
        // Any change to a flag filter refilters every parent node currently stored.
        m_filt.Changed += ApplyFilters;
    }

    void ApplyFilters()
    {
        // Rebuilds each parent's visible children from its full reference list, so filters can be
        // loosened as well as tightened.
        foreach (var c in m_categories)
            c.ApplyFilter(m_filt, m_lastFilter);
    }

    void OnTimerTick(object s, System.EventArgs a)
    {
        try {
            // Fields are read into locals first because Run clears them when an operation
            // completes.
            var symOp = m_currentSymbolSearchOperation;
            var refOp = m_currentRefactorOperation;
            if (symOp != null)
                Run(symOp);
            if (refOp != null)
                Run(refOp);
        }
        catch (System.Exception x) {
            // Only the symbol search is cancelled here; m_currentRefactorOperation is left as it
            // is.
            m_env.ProjectBackendLog.LogException(x, "while trying to query symbol search operation status");
            if (m_currentSymbolSearchOperation != null) {
                m_currentSymbolSearchOperation.Cancel();
                m_currentSymbolSearchOperation = null;
            }
        }
    }

    void Run(ReferenceSearch op)
    {
        // With no results control there is nothing to update, and the operation is not polled on
        // this tick.
        var w = m_w;
        if (w == null)
            return;
        // Asked with a timeout of 0; an incomplete result falls through to the progress display
        // below.
        ReferenceSearch.SearchResult res = op.Wait(0);
        if (res.Completed) {
            m_currentRefactorOperation = null;
            m_timer.Enabled = false;
            w.HideProgressGUI();
            m_env?.ProjectBackendLog?.LogInfo("Refactor search complete. Hiding the progress control.");
            // found is false when there is no result, no group list or an empty one; in that case
            // the captured overloads are summarized with skipChecks true, so a lone overload can
            // open directly (subject to m_skipChecks).
            bool found = res.Result != null && res.Result.Groups != null && res.Result.Groups.Count > 0;
            if (m_refactorRefs != null)
                GenerateSummaryForOneEntity(m_cursor, m_refactorRefs, m_env, !found);
            if (found) {
                foreach (ReferenceSet.ReferenceGroup group in res.Result.Groups) {
                    var locations = new System.Collections.Generic.List<DirectoryMatcher.SymbolReference>();
                    foreach (var pair in group.ReferencesByFile) {
                        foreach (ReferenceSet.ReferenceLocation loc in pair.Value)
                            locations.Add(new DirectoryMatcher.SymbolReference() { m_File = pair.Key, m_Position = loc.Index, m_Flags = loc.Flags });
                    }
                    // Groups with no locations are skipped; the first location supplies the file
                    // and position for the group's parent node, and only a single-group result
                    // lets its sole reference open directly.
                    if (locations.Count >= 1) {
                        var cursor = new SymbolLookup() { m_file = locations[0].m_File, m_linenum = locations[0].m_Position, Kind = group.Kind, m_symbol = group.Name };
                        GenerateSummaryForOneEntity(cursor, locations, m_env, res.Result.Groups.Count == 1);
                    }
                }
            }
        } else
            Run(res.Progress);
    }

    void Run(GlobalSymbolSearch op)
    {
        // Polled with a timeout of 0; the results control is checked only afterwards.
        GlobalSymbolSearch.SearchProgress ev = op.Poll(0);
        var w = m_w;
        if (w == null)
            return;
        if (ev.IsComplete) {
            m_currentSymbolSearchOperation = null;
            m_timer.Enabled = false;
            w.HideProgressGUI();
            if (m_env != null)
                m_env.ProjectBackendLog?.LogInfo("Search complete. Hiding the progress controls.");
            // Completion outcome: summarize the request's locations, else run its OnChanged
            // callback, else tell the user nothing was found, with wording that depends on whether
            // the definition search is limited to the current project.
            if (m_lastOperation != null) {
                if (m_lastOperation?.Locations != null && m_lastOperation.Locations.Length > 0)
                    GenerateSummaryForOneEntity(m_cursor, m_lastOperation.Locations.Select(x => x.Location.GetSymbolReference()), m_env, m_lastOperation.Key.IsPrimary);
                else if (m_lastOperation.OnChanged != null)
                    m_lastOperation.OnChanged();
                else if (m_env.BackendObject.Settings.Indexing.Search.FindDefinitionScope == CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode.CurrentProject)
                    System.Windows.Forms.MessageBox.Show($"Could not find the definition of {m_cursor.DescribeSymbol()} in the current project. Try expanding the search to the entire solution via Tools->Options or navigate to a declaration instead.", "Clang IntelliSense engine", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                else
                    System.Windows.Forms.MessageBox.Show($"Could not find the definition of {m_cursor.DescribeSymbol()}. The symbol may be defined in one of the libraries used by the project. You can also try navigating to the declaration instead.", "Clang IntelliSense engine", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        } else
            Run(ev);
    }

    void Run(GlobalSymbolSearch.SearchProgress ev)
    {
        // Cache access and the done phase get no label; every other phase is treated as slow and
        // gets the explanatory text.
        bool slow = ev.Progress.Phase != CppEngine.SymbolSearchPhase.sspAccessingCache && ev.Progress.Phase != CppEngine.SymbolSearchPhase.sspDone;
        string label = null;
        var w = m_w;
        if (slow) {
            string text = "Updating global symbol cache...\nThis may take a long time first time you search in a large project.\n";
            // Integer percentage, 0 when total is 0; for example 30 of 120 files gives 25.
            int perc = ev.Progress.total == 0 ? 0 : ev.Progress.current * 100 / ev.Progress.total;
            var span = System.DateTime.Now - m_searchStartTime;
            if (ev.Progress.Phase == CppEngine.SymbolSearchPhase.sspBuildingFiles) {
                string eta = "computing...";
                {
                    // No ETA is shown for the first 5 seconds; after that the remaining time is
                    // elapsed / fraction * (1 - fraction), e.g. 60 s elapsed at 0.25 done gives
                    // 180 s, shown as 3:00.
                    double elapsed = span.TotalSeconds;
                    if (elapsed >= 5) {
                        double tot = (double)ev.Progress.current / (double)ev.Progress.total;
                        // With total 0 the fraction is NaN or infinity, which fails this range
                        // check, so the ETA stays at computing...; fractions of exactly 0 and 1
                        // are excluded too.
                        if (tot > 0 && tot < 1) {
                            var etaSpanEstimate = System.TimeSpan.FromSeconds(elapsed / tot * (1 - tot));
                            eta = $"{(int)etaSpanEstimate.TotalMinutes}:{etaSpanEstimate.Seconds:d2}";
                        }
                    }
                }
                text += $"Files done: {ev.Progress.current} out of {ev.Progress.total} in this project ({perc}%), elapsed: {(int)span.TotalMinutes}:{span.Seconds:d2}, ETA: {eta}.\n";
            }
            // The closing hint depends on the multithreaded parsing setting.
            if (m_env.BackendObject.Settings.Indexing.GlobalCache.EnableMultithreadedParsing)
                text += "Using all available CPU cores to update the cache.";
            else
                text += "You can improve performance by enabling multi-core cache updating.";
            // The file-table phase replaces all the text built above rather than appending to it.
            if (ev.Progress.Phase == CppEngine.SymbolSearchPhase.sspUpdatingGFT)
                text = "Updating global file table...\nThis may take a few minutes for large projects.\nOnce the file table is built, the project performance will greatly improve.";
            label = text;
        }
        // label is null outside the slow phases, leaving only the fraction, message and details.
        w.DisplayProgress(label, ev.Fraction, ev.Message, ev.Details);
    }

    internal void ShowRefactorResults(ProjectJalsaVioBackend.ResolvedSymbol[] refs, ProjectJalsaVioBackend env)
    {
        ShowSearchResults(env, ActivationReason.DisplaySearchResults);
        if (m_w == null)
            return;
        // Only when the first entry is a refactor cursor may it open its sole reference directly;
        // later entries never do.
        bool first = refs.Length > 0 && refs[0].Symbol.Kind == SymbolKind.RefactorCursor;
        for (int i = 0; i < refs.Length; i++) {
            var r = refs[i];
            // files is null when the symbol has no overload list, which makes
            // GenerateSummaryForOneEntity add nothing for it.
            System.Collections.Generic.IEnumerable<DirectoryMatcher.SymbolReference> files = r.Overloads?.Select(o => o.GetSymbolReference());
            // A symbol that carries its own file replaces its overload list with a single
            // reference at its file and line.
            if (!string.IsNullOrEmpty(r.Symbol.m_file))
                files = new System.Collections.Generic.List<DirectoryMatcher.SymbolReference> { new DirectoryMatcher.SymbolReference() { m_File = r.Symbol.m_file, m_Position = r.Symbol.m_linenum } };
            GenerateSummaryForOneEntity(r.Symbol, files, env, i == 0 && first);
        }
    }

    void ShowSearchResults(ProjectJalsaVioBackend env, ActivationReason reason)
    {
        m_env = env;
        // A control is requested again on every call; removing each handler before adding it keeps
        // exactly one subscription when the same control instance comes back.
        m_w = ResultsControlFactory?.Invoke(reason);
        if (m_w == null)
            return;
        m_w.Cancel -= M_w_Cancel;
        m_w.Cancel += M_w_Cancel;
        m_w.UnroutedDoubleClick -= M_w_UnroutedDoubleClick;
        m_w.UnroutedDoubleClick += M_w_UnroutedDoubleClick;
        m_w.FilterChanged -= M_w_FilterChanged;
        m_w.FilterChanged += M_w_FilterChanged;
        m_w.HideProgressGUI();
        m_w.Filters = m_Filters;
        // Clearing the content and cancelling both operations means any new show or start discards
        // the previous results and searches.
        ResetCategories();
        if (m_currentSymbolSearchOperation != null) {
            m_currentSymbolSearchOperation.Cancel();
            m_currentSymbolSearchOperation = null;
        }
        if (m_currentRefactorOperation != null) {
            m_currentRefactorOperation.Cancel();
            m_currentRefactorOperation = null;
        }
    }

    void M_w_FilterChanged(string list)
    {
        // Stored so later flag changes reuse the same text filter.
        m_lastFilter = list;
        ApplyFilters();
    }

    void ResetCategories()
    {
        m_w.ResetContent();
        // Clears the flag filter's key together with the control content and the parent list, so a
        // new result set starts without the old nodes.
        m_filt.SetKey(null);
        m_categories.Clear();
    }

    void M_w_UnroutedDoubleClick(object sender, System.EventArgs e)
    {
        // A double-click not handled by any node asks the backend to show a document with no file
        // and no range.
        m_env?.ShowDocument(null, null);
    }

    void M_w_Cancel(object sender, System.EventArgs e)
    {
        // Stops whichever operations are running, hides progress and stops polling; results
        // already added stay in the control.
        if (m_currentSymbolSearchOperation != null) {
            m_currentSymbolSearchOperation.Cancel();
            m_currentSymbolSearchOperation = null;
        }
        if (m_currentRefactorOperation != null) {
            m_currentRefactorOperation.Cancel();
            m_currentRefactorOperation = null;
        }
        m_w.HideProgressGUI();
        m_timer.Enabled = false;
        m_env?.ProjectBackendLog?.LogInfo("Search canceled. Hiding the progress controls.");
    }

    internal void ShowResults(ProjectJalsaVioBackend.ResolvedSymbol[] refs, ProjectJalsaVioBackend env)
    {
        // ShowSearchResults has already reset the content; each symbol is summarized without
        // opening any single reference automatically.
        ShowSearchResults(env, ActivationReason.DisplaySearchResults);
        if (m_w == null)
            return;
        ResetCategories();
        foreach (var r in refs) {
            GenerateSummaryForOneEntity(r.Symbol, r.Overloads?.Select(o => o.GetSymbolReference()), env);
        }
    }

    /// <summary>
    /// Starts polling a global symbol search; skipChecks is stored in m_skipChecks and, when true,
    /// stops completion from opening a single result automatically.
    /// </summary>
    internal void StartMultiProjectSearch(ProjectJalsaVioBackend env, GlobalSymbolSearch op, SymbolLookup cur, GlobalSymbolSearch.SearchRequest lastOperation, ActivationReason reason, bool skipChecks = false)
    {
        ShowSearchResults(env, reason);
        if (m_w == null)
            return;
        m_skipChecks = skipChecks;
        m_lastOperation = lastOperation;
        m_currentSymbolSearchOperation = op;
        m_cursor = cur;
        m_searchStartTime = System.DateTime.Now;
        m_timer.Enabled = true;
        if (m_env != null)
            m_env.ProjectBackendLog?.LogInfo("Starting multi-project search... Showing the progress controls.");
        // An immediate tick handles an operation that has already finished and shows initial
        // progress without waiting for the first timer interval.
        OnTimerTick(null, null);
    }

    internal void StartRefactorSearch(ProjectJalsaVioBackend env, ReferenceSearch op, ProjectJalsaVioBackend.ResolvedSymbol refs)
    {
        ShowSearchResults(env, ActivationReason.DisplaySearchResults);
        if (m_w == null)
            return;
        m_currentRefactorOperation = op;
        m_cursor = refs.Symbol;
        // Overloads are captured now and summarized only when the search completes, together with
        // any groups it finds.
        m_refactorRefs = refs.Overloads?.Select(o => o.GetSymbolReference()).ToArray();
        m_searchStartTime = System.DateTime.Now;
        m_timer.Enabled = true;
        if (m_env != null)
            m_env.ProjectBackendLog?.LogInfo("Starting multi-project refactor search... Showing the progress controls.");
        OnTimerTick(null, null);
    }

    /// <summary>
    /// Fills line info for lst[start..start+count), a run of nodes that share one file, with a
    /// single GetLineInfos call using each node's order as the position.
    /// </summary>
    void LoadLinesForOneFile(ProjectJalsaVioBackend env, System.Collections.Generic.List<SymbolFindResultsManager.ResultNodeBase> lst, int start, int count)
    {

        int[] b = new int[count];
        for (int i = 0; i < count; i++)
            b[i] = lst[start + i].order;
        // If no correctly-cased path is returned, the run keeps its original path and no line info
        // is loaded for it.
        string f = CppLanguageService.CppLanguageServiceObject.GetPathWithCorrectCasing(lst[start].FilePath);
        if (f == null)
            return;
        // lines is read in the same order as b, so lines[i] is applied to lst[start + i].
        var lines = env.GetLineInfos(lst[start].FilePath, b);
        for (int i = 0; i < count; i++)
            lst[start + i].UpdatePath(f, lines[i]);
    }

    void GenerateSummaryForOneEntity(SymbolLookup cur, System.Collections.Generic.IEnumerable<DirectoryMatcher.SymbolReference> refs, ProjectJalsaVioBackend env, bool skipChecks = false)
    {
        var w = m_w;
        // Nothing is added for a null reference sequence or a symbol with no name.
        if (refs == null || cur.m_symbol == null)
            return;

        // The symbol's token category, multiplied by 6, is the image index of the parent node;
        // reference nodes get -1.
        int pos = (int)CppCompletionSet.MapTokenCategory(cur.Kind) * 6;
        System.Collections.Generic.List<SymbolFindResultsManager.ResultNodeBase> allNodes = new System.Collections.Generic.List<SymbolFindResultsManager.ResultNodeBase>();
        // The parent node's order is the symbol's own line, so after sorting it sits among the
        // references by file and position and gets its line loaded with them.
        var parent = new SymbolFindResultsManager.FileResultNode(w, this, cur.m_file, cur.m_linenum, pos, NameFormatter.Format(cur.m_symbol, MemberFlags.None));
        m_categories.Add(parent);
        allNodes.Add(parent);

        SymbolFindResultsManager.ReferenceResultNode firstNode = null;
        int count = 0;
        if (refs != null) {
            foreach (var r in refs) {
                var node = new SymbolFindResultsManager.ReferenceResultNode(w, this, r.m_File, r.m_Position, -1, r.m_Flags);
                allNodes.Add(node);
                if (count++ == 0)
                    firstNode = node;
            }
        }

        // Sorting groups nodes by file (null paths last) and then by order, so the loop below can
        // load lines one file at a time; for example paths a, a, b split into runs of 2 and 1.
        allNodes.Sort(SymbolFindResultsManager.ResultNodeBase.CompareNodes);
        // Only reference nodes become children; the parent itself is excluded by the OfType
        // filter.
        parent.SetEntries(allNodes.OfType<SymbolFindResultsManager.ReferenceResultNode>(), m_filt);
        if (allNodes.Count > 0) {
            int lastProcessed = 0;
            for (int i = 1; i < allNodes.Count; i++) {
                if (allNodes[i].FilePath != allNodes[lastProcessed].FilePath) {
                    LoadLinesForOneFile(env, allNodes, lastProcessed, i - lastProcessed);
                    lastProcessed = i;
                }
            }
            LoadLinesForOneFile(env, allNodes, lastProcessed, allNodes.Count - lastProcessed);
        }
        m_w.AddSingleEntityRefs(parent);
        // Opens the reference directly only when the caller allows it, exactly one reference
        // exists and the current search did not set m_skipChecks.
        if (skipChecks && firstNode != null && count == 1 && !m_skipChecks)
            firstNode.OnDoubleClick();
    }

    void IFileEventSink.HandleEvent(string file, IncludeLocation line)
    {
        try {
            // Nodes without loaded line text are not navigable.
            if (line.Text == null)
                return;
            var pos = new LineColumnRange() { StartLine = line.Start, StartColumn = line.Start, EndLine = line.End, EndColumn = line.End };
            m_env?.ShowDocument(file, pos);
        }
        catch (System.Exception x) {
            // Exceptions are reported instead of escaping into the control's double-click
            // handling.
            CppLanguageService.CppLanguageServiceObject.ReportException(x, true);
        }
    }

    /// <summary>
    /// Event-handler form that forwards to the parameterless ApplyFilters.
    /// </summary>
    void ApplyFilters(object sender, System.EventArgs e)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Shared base for parent and reference nodes: holds the file, order and line info, builds
    /// display data and raises property changes for the view.
    /// </summary>
    private abstract class ResultNodeBase : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl
    {
        private string _fileName;
        public string FilePath { get { return _fileName; } private set { _fileName = value; } }

        protected readonly TokenFlags options;
        /// <summary>
        /// Position used for sorting and line lookup: the symbol's line for parent nodes, the
        /// reference position for reference nodes.
        /// </summary>
        public readonly int order;
        private IncludeLocation _lines;
        public IncludeLocation Location { get { return _lines; } private set { _lines = value; } }
        protected readonly GalleRio.IntelliSense.ISymbolReferenceFormatter formatter;
        private readonly IFileEventSink m_host;

        /// <summary>
        /// Same path, including both null, orders by order; a null path sorts after any non-null
        /// one; other paths compare with String.CompareTo, which is culture-sensitive.
        /// </summary>
        internal static int CompareNodes(ResultNodeBase a, ResultNodeBase b)
        {
            if (a.FilePath == b.FilePath)
                return a.order.CompareTo(b.order);
            if (a.FilePath == null || b.FilePath == null)
                return a.FilePath != null ? -1 : 1;
            return a.FilePath.CompareTo(b.FilePath);
        }

        /// <summary>
        /// Called after line lookup to swap in the correctly-cased path and the line info; it
        /// raises no change notification, so TriggerTextUpdate is needed to refresh shown text.
        /// </summary>
        public void UpdatePath(string f, IncludeLocation l)
        {
            FilePath = f;
            Location = l;
        }
        protected ResultNodeBase(GalleRio.IntelliSense.ISymbolReferenceFormatter fmt, IFileEventSink host, string file, int order, TokenFlags v)
        {
            FilePath = file;
            options = v;
            this.order = order;
            formatter = fmt;
            m_host = host;
        }

        protected CppLanguageService.ParseResult ToDisplayInfo()
        {
            return new CppLanguageService.ParseResult(FilePath, order, options, Location);
        }

        /// <summary>
        /// Routes through the host sink, which opens the document at the node's location.
        /// </summary>
        public void OnDoubleClick()
        {
            m_host.HandleEvent(FilePath, Location);
        }

        public abstract GalleRio.IntelliSense.ColoredTextBlockCollection Blocks { get; }

        public void TriggerTextUpdate()
        {
            OnPropertyChanged("Blocks");
        }
    }

    /// <summary>
    /// One instance is the parent node for one symbol; its children are the symbol's references
    /// that pass the current filters.
    /// </summary>
    private class FileResultNode : SymbolFindResultsManager.ResultNodeBase, GalleRio.IntelliSense.ISymbolFindResultsNode
    {
        private GalleRio.IntelliSense.ISymbolFindResultsNode[] m_childNodes;
        private SymbolFindResultsManager.ReferenceResultNode[] m_references;
        private int m_image;
        private readonly string m_multiFileInstanceName;
        /// <summary>
        /// fn becomes the name passed to BuildErrorBlocks when Blocks is built.
        /// </summary>
        public FileResultNode(GalleRio.IntelliSense.ISymbolReferenceFormatter fmt, SymbolFindResultsManager host, string file, int order, int img, string fn) : base(fmt, host, file, order, TokenFlags.None)
        {
            ImageIndex = img;
            m_multiFileInstanceName = fn;
        }

        /// <summary>
        /// Takes the full reference list, lets the filter evaluate those nodes, then shows them
        /// filtered by flags only, with no text filter.
        /// </summary>
        public void SetEntries(System.Collections.Generic.IEnumerable<SymbolFindResultsManager.ReferenceResultNode> nodes, NodeTypeFilter<SymbolFindResultsManager.ReferenceResultNode, GalleRio.IntelliSense.SymbolFindResultNodeFlags> filt)
        {
            m_references = nodes.ToArray();
            filt.Evaluate(nodes);
            ApplyFilter(filt, null);
        }

        public void ApplyFilter(NodeTypeFilter<SymbolFindResultsManager.ReferenceResultNode, GalleRio.IntelliSense.SymbolFindResultNodeFlags> filt, string text)
        {
            // A reference is shown only if it passes the flag filter and contains the text; a new
            // array is set each time, which raises the ChildNodes change.
            ChildNodes = m_references.Where(a => filt.Passes(a) && a.MatchesFilter(text)).ToArray();
        }

        public GalleRio.IntelliSense.SymbolFindResultIcon Icon { get { return GalleRio.IntelliSense.SymbolFindResultIcon.None; } }
        public GalleRio.IntelliSense.SymbolFindResultNodeFlags Flags { get { return GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsSynthetic; } }

        public GalleRio.IntelliSense.ISymbolFindResultsNode[] ChildNodes
        {
            get { return m_childNodes; }
            private set
            {
                m_childNodes = value;
                OnPropertyChanged("ChildNodes");
            }
        }

        public int ImageIndex
        {
            get { return m_image; }
            private set { m_image = value; }
        }

        /// <summary>
        /// Text is rebuilt on every read, following the formatter's full-path setting at that
        /// moment.
        /// </summary>
        public override GalleRio.IntelliSense.ColoredTextBlockCollection Blocks { get { return ErrorTextExtensions.BuildErrorBlocks(ToDisplayInfo(), formatter.ShowFullFilePaths ? ListMode.FullPath : ListMode.FileNameOnly, m_multiFileInstanceName); } }
    }

    private class ReferenceResultNode : SymbolFindResultsManager.ResultNodeBase, GalleRio.IntelliSense.ISymbolFindResultsNode
    {
        private int m_image;
        private readonly GalleRio.IntelliSense.ISymbolFindResultsNode[] empty = new GalleRio.IntelliSense.ISymbolFindResultsNode[0];
        public ReferenceResultNode(GalleRio.IntelliSense.ISymbolReferenceFormatter fmt, SymbolFindResultsManager host, string file, int order, int img, TokenFlags flags) : base(fmt, host, file, order, flags)
        {
            ImageIndex = img;
        }
        /// <summary>
        /// Macro references add IsMacro on top of any other flag; a definition adds IsWrite only
        /// when its kind is Temporary and no usage flag otherwise; other references get one usage
        /// flag, IsOtherReference for unlisted kinds. For example, a function call through a macro
        /// gives IsMacro | IsCall.
        /// </summary>
        public GalleRio.IntelliSense.SymbolFindResultNodeFlags Flags
        {
            get
            {
                var flag = GalleRio.IntelliSense.SymbolFindResultNodeFlags.None;
                if ((options & TokenFlags.MacroReference) != 0)
                    flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsMacro;
                if (CodeQueries.IsDefinition(options))
                {
                    if (CodeQueries.GetDefinitionKind(options) == ReferenceKind.Temporary)
                        flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsWrite;
                }
                else switch (CodeQueries.GetUsageKind(options))
                        {
                            case ModifierKind.Declaration: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsDeclaration; break;
                            case ModifierKind.Write: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsWrite; break;
                            case ModifierKind.FunctionCall: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsCall; break;
                            case ModifierKind.AddressOf: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsAddressOf; break;
                            case ModifierKind.Cast: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsTypeConversion; break;
                            case ModifierKind.Instantiation: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsVariableDeclaration; break;
                            case ModifierKind.Sizeof: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsSizeof; break;
                            default: flag |= GalleRio.IntelliSense.SymbolFindResultNodeFlags.IsOtherReference; break;
                        }
                return flag;
            }
        }
        public GalleRio.IntelliSense.SymbolFindResultIcon Icon
        {
            get
            {
                // Definitions and unlisted usage kinds show no icon.
                if (CodeQueries.IsDefinition(options))
                    return GalleRio.IntelliSense.SymbolFindResultIcon.None;

                switch (CodeQueries.GetUsageKind(options))
                {
                    case ModifierKind.Declaration: return GalleRio.IntelliSense.SymbolFindResultIcon.Declaration;
                    case ModifierKind.Write: return GalleRio.IntelliSense.SymbolFindResultIcon.Write;
                    case ModifierKind.FunctionCall: return GalleRio.IntelliSense.SymbolFindResultIcon.Call;
                    case ModifierKind.AddressOf: return GalleRio.IntelliSense.SymbolFindResultIcon.AddressOf;
                    case ModifierKind.Cast: return GalleRio.IntelliSense.SymbolFindResultIcon.TypeConversion;
                    case ModifierKind.Instantiation: return GalleRio.IntelliSense.SymbolFindResultIcon.VariableDeclaration;
                    case ModifierKind.Sizeof: return GalleRio.IntelliSense.SymbolFindResultIcon.Sizeof;
                    default: return GalleRio.IntelliSense.SymbolFindResultIcon.None;
                }
            }
        }
        public GalleRio.IntelliSense.ISymbolFindResultsNode[] ChildNodes
        {
            // References are leaves; the same empty array is returned on every read.
            get { return empty; }
        }
        public bool MatchesFilter(string filter)
        {
            // An empty filter or a node with no loaded text passes; otherwise this is a
            // case-insensitive substring match, so foo matches a line containing Foo(x).
            if (string.IsNullOrEmpty(filter) || Location.Text == null)
                return true;
            return (Location.Text.IndexOf(filter, System.StringComparison.InvariantCultureIgnoreCase) != -1);
        }

        public int ImageIndex
        {
            get { return m_image; }
            private set { m_image = value; }
        }

        public override GalleRio.IntelliSense.ColoredTextBlockCollection Blocks { get { return ErrorTextExtensions.BuildErrorBlocks(ToDisplayInfo(), formatter.ShowFullFilePaths ? ListMode.FullPath : ListMode.FileNameOnly, null); } }
    }
}
/// <summary>
/// Holds the two ends of a source range as separately movable boundaries so the range can follow
/// text edits.
/// </summary>
internal class SpanEditor
{
    public readonly SpanEditor.EditBoundary[] Boundaries;
    public readonly bool isReversed;

    public SpanEditor(SourceRange a)
    {
        SourceCoordinates c1, c2;
        // isReversed is set when End comes before Start, and GetSpan then returns the boundaries
        // in swapped order; Boundaries[0] always holds the smaller coordinate and is the one
        // marked IsStart.
        if (a.Start <= a.End) {
            c1 = a.Start;
            c2 = a.End;
        } else {
            c2 = a.Start;
            c1 = a.End;
            isReversed = true;
        }
        Boundaries = new [] { new EditBoundary() { Position = c1, IsStart = true }, new EditBoundary() { Position = c2, IsStart = false } };
    }

    public SourceRange GetSpan()
    {
        // Returns the range in the direction it was given; for example, Start 5:10 and End 2:0
        // come back as 5:10 to 2:0 even though Boundaries[0] holds 2:0.
        if (Boundaries.Length < 2)
            return SourceRange.Invalid;
        if (isReversed)
            return new SourceRange(Boundaries[1].Position, Boundaries[0].Position);
        else
            return new SourceRange(Boundaries[0].Position, Boundaries[1].Position);
    }

    public static SourceCoordinates AdvancePosition(SourceCoordinates b, string data)
    {
        if (data == null)
            data = "";
        int nlcount = data.Count(d => d == '\n');
        int lastpos = data.LastIndexOf('\n');
        int suffixLength = 0;
        // When the text ends with a newline there is no suffix and the offset becomes 0; in
        // every other case the text after the last newline (or all of the text when there is
        // none, since lastpos is -1) counts as columns. Trailing carriage returns are trimmed so
        // "\r\n" line endings add no column.
        if (lastpos == data.Length - 1)
            suffixLength = 0;
        else suffixLength = data.Substring(lastpos + 1).Trim('\r').Length;
        if (nlcount > 0) {
            b.Line += nlcount;
            b.CharOffset = 0;
        }
        b.CharOffset += suffixLength;
        return b;
    }

    public struct EditBoundary
    {
        public SourceCoordinates Position;
        public bool IsStart;
    }

    public void ShiftForEdit(TextChange x)
    {
        SourceCoordinates start = x.Start;
        SourceCoordinates oldEnd = x.OldEnd;
        SourceCoordinates newEnd = x.NewEnd;

        // Each valid boundary is classified against the replaced span from start to oldEnd;
        // results 0 and 4 always move it, 3 moves only an end boundary, 2 invalidates it, and any
        // other result leaves it where it is.
        for (int i = 0; i < Boundaries.Length; i++) {
            // Invalid boundaries are skipped by this and every later edit.
            if (Boundaries[i].Position.Valid) {
                SourceCoordinates.SpanComparisonResult res = TextSpanExtensions.ComparePosition(Boundaries[i].Position, start, oldEnd);
                bool shift = false;
                switch ((int)res) {
                    case 0:
                    case 4:
                        shift = true;
                        break;
                    case 3:
                        shift = !Boundaries[i].IsStart;
                        break;
                    case 2:
                        Boundaries[i].Position = SourceCoordinates.Invalid;
                        break;
                }
                if (shift) {
                    // Lines shift by the edit's line delta; only a boundary on oldEnd's line is
                    // also re-based in columns. For example, boundary 10:15 with 10:5 to 10:8
                    // replaced by text ending at 11:2 becomes 11:9.
                    bool sl = Boundaries[i].Position.Line == oldEnd.Line;

                    Boundaries[i].Position.Line += newEnd.Line - oldEnd.Line;
                    if (sl) {
                        int coloffset = Boundaries[i].Position.CharOffset - oldEnd.CharOffset;
                        Boundaries[i].Position.CharOffset = newEnd.CharOffset + coloffset;
                    }
                }
            }
        }

    }
}
