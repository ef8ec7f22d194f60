/*
 * Gathers symbol search requests for one CodeJumps lookup, runs them as a single
 * GlobalSymbolSearch and reports to an optional progress sink. Callers Register groups, call
 * RunLookup, then call Complete, which notifies the sink and runs the handlers added with
 * OnComplete in the order they were added. Without a sink the lookup just polls until the search
 * finishes.
 */
using System;
using System.Collections.Generic;

internal class ActiveSearch
{
    public readonly CodeJumpsManager.SearchOperation ProgressSink;
    private ProjectJalsaVioBackend backend;

    private List<GlobalSymbolSearch.SearchRequest> groups = new List<GlobalSymbolSearch.SearchRequest>();
    private List<object> otherItems = new List<object>();
    private List<Action> completionHandlers = new List<Action>();

    public bool HasSink
    {
        get { return ProgressSink != null; }
    }

    public bool IsEmpty
    {
        get { return groups.Count == 0 && otherItems.Count == 0; }
    }

    public ActiveSearch(CodeJumpsManager.SearchOperation sink)
    {
        ProgressSink = sink;
        // Hands this batch to the sink so the sink can collect its results.
        if (sink != null)
            sink.CollectResults(this);
    }

    public void Cancel2()
    {
        if (ProgressSink != null)
            ProgressSink.Cancel();
    }

    public void ReportError(Exception ex)
    {
        if (ProgressSink != null)
            ProgressSink.SetError(ex);
    }

    public void RunLookup(CodeJumpsManager manager, EngineLogger.ILogScope log)
    {
        // With nothing registered there is nothing to search, so no backend is needed either.
        if (groups.Count == 0)
            return;

        ProjectJalsaVioBackend lookupBackend = backend;
        if (lookupBackend == null)
            throw new Exception("No project backend registered for CodeJumps lookup.");

        log.LogInfo(string.Format("Running CodeJumps lookup for {0} global objects.", groups.Count));

        // A popup search keeps its results with the engine, so the find-references window can
        // take the search over when the popup closes.
        SearchFlags flags = HasSink ? SearchFlags.Persistent : SearchFlags.None;
        GlobalSymbolSearch search = new GlobalSymbolSearch(lookupBackend, lookupBackend.BackendObject.Settings.Indexing.Search.CodeJumpScope, flags, new OperationTitle(LogCategory.Console, "CodeJumps"), groups.ToArray());

        // Each pass checks cancellation first, then whether the popup moved to the background, and
        // only then polls. Status reaches the sink only while the search is still running.
        for (;;)
        {
            if (ProgressSink != null && ProgressSink.IsCancelled)
            {
                log.LogInfo("CodeJumps lookup was canceled.");
                search.Cancel();
                return;
            }

            if (ProgressSink != null && ProgressSink.IsBackground)
            {
                log.LogInfo("CodeJumps popup closed. Lookup status will be shown in the 'Find references' window...");
                ServiceHost.BackgroundInvoke(() =>
                {
                    // The running search is handed over together with the first registered group,
                    // and this method returns without waiting for it.
                    ProgressSink.context.BackendObject.SymbolFindController.StartMultiProjectSearch(ProgressSink.context, search, ProgressSink.TargetLookup, groups[0], SymbolFindResultsManager.ActivationReason.CodeJumpSearchStarting, true);
                }, false);
                return;
            }

            GlobalSymbolSearch.SearchProgress status = search.Poll(500);
            if (status.IsComplete)
            {
                log.LogInfo("CodeJumps lookup has completed.");
                return;
            }

            if (ProgressSink != null)
                ProgressSink.ShowCacheProgress(status);
        }
    }

    public void Complete()
    {
        if (ProgressSink != null)
            ProgressSink.Complete();

        foreach (Action handler in completionHandlers)
            handler();
    }

    public void Register(ProjectJalsaVioBackend backend, GlobalSymbolSearch.SearchRequest group)
    {
        // Each call replaces the backend, so all groups are searched with the backend passed last.
        this.backend = backend;
        groups.Add(group);
    }

    public void OnComplete(Action handler)
    {
        completionHandlers.Add(handler);
    }
}
