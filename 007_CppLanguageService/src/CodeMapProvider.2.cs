/*
 * Runs symbol searches that add nodes and links to a code map. For each selected C++ node of its
 * source type, CodeMapLinkCommand searches the related symbols of its link kind and links them to
 * new or existing target nodes. CodeMapOperation holds the running search and offers an optional
 * follow-up query that links all nodes already in the graph. The running search is kept in
 * ActiveJob so that Abort can cancel it.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using GalleRio;
using static CppLanguageService.CppLanguageServiceSettings;

internal class CodeMapOperation
{
    /// <summary>
    /// Holds the search in progress, or null between searches, and is read by Abort.
    /// </summary>
    protected GlobalSymbolSearch ActiveJob;

    public void Abort()
    {
        // Copied to a local so that a search which finishes and clears the field between the check
        // and the call is not dereferenced as null.
        GlobalSymbolSearch job = ActiveJob;
        if (job != null)
        {
            job.Cancel();
        }
    }

    /// <summary>
    /// Finds links among all nodes already in the graph by searching with the ExistingNodes kind.
    /// The found locations are applied once the search completes, and progress is reported while it
    /// runs.
    /// </summary>
    protected void RunGraphQuery(ICodeMapTransaction transaction, ICodeMapProgress progress, JalsaVioBackend backend)
    {
        ICodeMapNode[] nodes = transaction.GetAllGraphNodes();
        if (nodes == null)
            return;

        GlobalSymbolSearch.SymbolDefinition definition = default(GlobalSymbolSearch.SymbolDefinition);
        definition.Kind = CodeMapLinkKind.ExistingNodes;
        definition.Matches = Enumerables.Selector<ICodeMapNode, GraphModel.GraphNode>(nodes, new Enumerables.Projection<ICodeMapNode, GraphModel.GraphNode>(CodeMapProvider.CreateLinkQuery));
        GlobalSymbolSearch.SymbolGroup group = definition.CreateGroup(null);

        GlobalSymbolSearch search = new GlobalSymbolSearch(backend, backend.HostInstance.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] { group });
        ActiveJob = search;
        for (;;)
        {
            // Progress text and fraction are passed on only while the search is incomplete, and
            // progress may be null.
            GlobalSymbolSearch.SearchProgress status = search.GetNextResult(500);
            if (status.IsComplete)
            {
                CodeMapProvider.ApplyLinks(transaction, nodes, group.Locations);
                break;
            }

            if (progress != null)
                progress.ReportProgress(status.Text, status.Progress);
        }
        ActiveJob = null;
    }
}

/// <summary>
/// One code map command that expands nodes along a single link kind. reverse flips the link
/// direction so the found target points at the selected node.
/// </summary>
internal class CodeMapLinkCommand : CodeMapOperation, ICodeMapCommand
{
    private CodeMapProvider provider;
    private CodeMapNodeType sourceType;
    private CodeMapNodeType targetType;
    private CodeMapLinkKind linkKind;
    private string name;
    private string progressOpName;
    private CodeMapLinkType linkType;
    private bool reverse;

    public CodeMapLinkCommand(CodeMapProvider provider, CodeMapNodeType sourceType, CodeMapNodeType targetType, CodeMapLinkKind linkKind, CodeMapLinkType linkType, bool reverse, string name, string progressOpName)
    {
        this.provider = provider;
        this.sourceType = sourceType;
        this.targetType = targetType;
        this.linkKind = linkKind;
        this.name = name;
        this.progressOpName = progressOpName;
        this.linkType = linkType;
        this.reverse = reverse;
    }

    public string GetName(ICodeMapNode[] nodes)
    {
        return name;
    }

    public void Invoke(ICodeMapTransaction transaction, ICodeMapProgress progress)
    {
        try
        {
            bool nothingFound = true;
            // Without an active backend of this type the command does nothing.
            JalsaVioBackend backend = provider.Host.projectManager.GetActiveBackend() as JalsaVioBackend;
            if (backend == null)
                return;

            foreach (ICodeMapNode node in transaction.SelectedNodes)
            {
                // Nodes from other languages, or of a different type than this command handles,
                // are skipped.
                if (node.LanguageID != typeof(CppLanguageEngine).GUID || node.Type != sourceType)
                    continue;

                GlobalSymbolSearch.SymbolDefinition definition = default(GlobalSymbolSearch.SymbolDefinition);
                definition.Symbol = CodeMapProvider.CreateIdentity(node);
                definition.Kind = linkKind;
                GlobalSymbolSearch.SymbolGroup group = definition.CreateGroup(null);

                GlobalSymbolSearch search = new GlobalSymbolSearch(backend, backend.HostInstance.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] { group });
                ActiveJob = search;
                for (;;)
                {
                    GlobalSymbolSearch.SearchProgress status = search.GetNextResult(500);
                    if (status.IsComplete)
                    {
                        // An empty result adds nothing and leaves nothingFound as it was for this
                        // node.
                        if (group.Results == null || group.Results.Length == 0)
                            break;

                        // Above the configured threshold the user is asked on the UI thread.
                        // started and completed let this worker thread wait for the answer.
                        if (group.Results.Length > provider.Host.Settings.CodeMap.TooManyNodesWarningThreshold)
                        {
                            ManualResetEvent started = new ManualResetEvent(false);
                            ManualResetEvent completed = new ManualResetEvent(false);
                            bool keepGoing = false;
                            provider.Host.PostToUi(() =>
                            {
                                started.Set();
                                keepGoing = MessageBox.Show("Found " + group.Results.Length + " results for '" + node.Name + "'. Displaying all of them may take a long time. Do you want to proceed?",
                                    "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
                                completed.Set();
                            });

                            // If the dialog has not opened within 5 seconds, the wait gives up and
                            // the results are added as if the user agreed. Once it has opened, the
                            // thread waits without a time limit and stops if the user answers No.
                            if (started.WaitOne(5000, false))
                            {
                                completed.WaitOne();
                                if (!keepGoing)
                                    break;
                            }
                        }

                        nothingFound = false;
                        foreach (GlobalSymbolSearch.SymbolMatch match in group.Results)
                        {
                            GraphModel.ParentSymbol symbol = match.Symbol;
                            GraphModel.NodeIdentity identity = symbol.GetIdentity();
                            ICodeMapNode target = CodeMapProvider.GetOrCreateNode(transaction, identity, targetType, provider.Host.Settings.CodeMap.StripScopeFromNodeNames);
                            if (target != null)
                            {
                                // reverse decides whether the link runs from the found node to the
                                // selected one or the other way round.
                                if (reverse)
                                    transaction.CreateLinkIfMissing(target, node, linkType);
                                else
                                    transaction.CreateLinkIfMissing(node, target, linkType);
                            }
                        }
                        break;
                    }

                    if (progress != null)
                        progress.ReportProgress(status.Text, status.Progress);
                }
                ActiveJob = null;
            }

            // The hint to widen the scope is shown only when the search scope is not already the
            // entire solution.
            if (nothingFound)
            {
                if (backend.HostInstance.Settings.Indexing.Search.FindReferencesScope != ProjectSearchMode.EntireSolution)
                    transaction.SetInfoText("No items found. Try expanding reference finding scope to Entire Solution.");
                else
                    transaction.SetInfoText("No items found.");
            }
            else if (provider.Host.Settings.CodeMap.FetchConnectionsToExistingNodes)
            {
                // Links all nodes now in the graph to one another, the new ones included, when the
                // setting asks for it.
                RunGraphQuery(transaction, progress, backend);
            }

            // Kinds with their own index (calls, inheritance, overrides and data uses) warn when
            // that index is off. Every other kind keeps indexingEnabled true and shows no warning.
            bool indexingEnabled = true;
            string treeName = null;
            switch (linkKind)
            {
                case CodeMapLinkKind.Calls:
                    indexingEnabled = backend.HostInstance.Settings.Indexing.GlobalCache.IndexCallTree;
                    treeName = "call";
                    break;
                case CodeMapLinkKind.Inheritance:
                    indexingEnabled = backend.HostInstance.Settings.Indexing.GlobalCache.IndexInheritanceTree;
                    treeName = "inheritance";
                    break;
                case CodeMapLinkKind.Overrides:
                    indexingEnabled = backend.HostInstance.Settings.Indexing.GlobalCache.IndexOverrideTree;
                    treeName = "override";
                    break;
                case CodeMapLinkKind.DataUses:
                    indexingEnabled = backend.HostInstance.Settings.Indexing.GlobalCache.IndexDataUses;
                    treeName = "data use";
                    break;
            }

            if (!indexingEnabled)
                transaction.SetInfoText("Indexing for the " + treeName + " tree is disabled in Language Options. The results will only include recently modified files.");
        }
        catch (Exception ex)
        {
            // Any exception is reported through the engine rather than passed on to the caller.
            CppLanguageEngine.ReportException(ex, true);
        }
    }

    public CodeMapNodeType[] SupportedNodeTypes
    {
        // Returns a new array on each call, holding only the source type.
        get { return new CodeMapNodeType[] { sourceType }; }
    }

    public string ProgressOpName
    {
        get { return progressOpName; }
    }
}
