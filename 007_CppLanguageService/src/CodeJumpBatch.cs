using System;
using System.Collections.Generic;

/// <summary>
/// Collects symbol groups for one CodeJumps lookup and relays progress to an optional sink. Without
/// a sink, the lookup runs in regular search mode.
/// </summary>
internal class CodeJumpBatch
{
    public readonly CodeJumpsManager.CodeJumpSearch ProgressSink;
    private JalsaVioBackend backend;

    private List<GlobalSymbolSearch.SymbolGroup> groups = new List<GlobalSymbolSearch.SymbolGroup>();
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

    public CodeJumpBatch(CodeJumpsManager.CodeJumpSearch sink)
    {
        ProgressSink = sink;
        // The sink gets a reference to this batch as soon as the batch is constructed.
        if (sink != null)
            sink.ApplyPlaneSearch(this);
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
        // A batch with no groups does nothing, even when it holds other items.
        if (groups.Count == 0)
            return;

        // Only the backend passed to the last Register call is used for all groups.
        JalsaVioBackend lookupBackend = backend;
        if (lookupBackend == null)
            throw new Exception("No project backend registered for CodeJumps lookup.");

        log.LogInfo(string.Format("Running CodeJumps lookup for {0} global objects.", groups.Count));

        SearchMode mode = HasSink ? SearchMode.CodeJumps : SearchMode.Regular;
        GlobalSymbolSearch search = new GlobalSymbolSearch(lookupBackend, lookupBackend.HostInstance.Settings.Indexing.Search.CodeJumpScope, mode, groups.ToArray());

        for (;;)
        {
            // Cancellation is checked before every poll, and the underlying search is cancelled
            // too.
            if (ProgressSink != null && ProgressSink.IsCancelled)
            {
                log.LogInfo("CodeJumps lookup was canceled.");
                search.Cancel();
                return;
            }

            // Once the popup has closed, the still-running search is handed to the find-references
            // window and this loop stops polling it.
            if (ProgressSink != null && ProgressSink.IsBackground)
            {
                log.LogInfo("CodeJumps popup closed. Lookup status will be shown in the 'Find references' window...");
                BackgroundDispatcher.Invoke(() =>
                {
                    bool activate = ProgressSink.Source.HostInstance.Settings.CodeJumps.ActivateSymbolFindWindow;
                    ProgressSink.Source.HostInstance.pendingQueue.ShowSearchResults(ProgressSink.Source, search, default(NodeUpdate), null, true, activate);
                }, false);
                return;
            }

            GlobalSymbolSearch.SearchProgress status = search.GetNextResult(500);
            if (status.IsComplete)
            {
                log.LogInfo("CodeJumps lookup has completed.");
                return;
            }

            if (ProgressSink != null)
                ProgressSink.ReportCacheProgress(status);
        }
    }

    /// <summary>
    /// The sink is completed before the handlers run. The handlers run in the order they were
    /// registered.
    /// </summary>
    public void Complete()
    {
        if (ProgressSink != null)
            ProgressSink.CompleteSearch();

        foreach (Action handler in completionHandlers)
            handler();
    }

    public void Register(JalsaVioBackend backend, GlobalSymbolSearch.SymbolGroup group)
    {
        this.backend = backend;
        groups.Add(group);
    }

    public void OnComplete(Action handler)
    {
        completionHandlers.Add(handler);
    }
}
