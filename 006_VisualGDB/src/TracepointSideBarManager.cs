/*
 * Keeps the tracepoints grouped by normalized source path and sorted by line, and gives them to
 * side bars that the host asks for through Create. Whenever the owner's tracepoint collection
 * changes, the per-file lists are rebuilt. Side-bar creation is switched on or off by creating or
 * disposing a diagnostics subscription, based on settings and suspension. Entries in the path map
 * outlive their side bars, so a side bar attached later still gets the current list.
 */
#pragma warning disable 612
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

class TracepointSideBarManager : IDisposable, IServiceFactory, ITracepointSideBarManager
{
    private readonly ITracepointCreatingSession _Owner;
    /// <summary>
    /// Keys come from HostHelpers.NormalizePath. Create, FindSideBar and UpdateTracepoints each
    /// lock on this dictionary before using it.
    /// </summary>
    private Dictionary<string, SideBarEntry> _SideBarsByFile = new Dictionary<string, SideBarEntry>();
    private IDisposable _SideBarProvider;
    /// <summary>
    /// Incremented on every rebuild. Entries whose Generation differs afterwards had no tracepoints
    /// in the new list.
    /// </summary>
    private int _TracepointListVersion;
    private bool _SuspendSideBars;

    public TracepointSideBarManager(ITracepointCreatingSession owner)
    {
        _Owner = owner;
        // The map is filled before UpdateSideBar may create the subscription.
        UpdateTracepoints(owner.Tracepoints.AllTracepoints);
        owner.Tracepoints.TracepointsChanged += (s, a) => UpdateTracepoints(owner.Tracepoints.AllTracepoints);
        UpdateSideBar();
    }

    public bool IsConfiguring
    {
        get { return _Owner is ITraceViewer; }
    }

    private class SideBarEntry
    {
        public MappedTracepoint[] Tracepoints;
        private TracepointsSideBar _SideBar;
        private int _Generation;

        public int Generation { get { return _Generation; } private set { _Generation = value; } }

        public TracepointsSideBar SideBar { get { return _SideBar; } }

        /// <summary>
        /// Storing the list and pushing it to an attached side bar happen under the entry lock, so
        /// this cannot interleave with AttachSideBar.
        /// </summary>
        public void SetTracepoints(MappedTracepoint[] tracepoints, int version)
        {
            lock (this)
            {
                Tracepoints = tracepoints;
                if (_SideBar != null)
                    _SideBar.ReplaceTracepointList(Tracepoints);
                Generation = version;
            }
        }

        /// <summary>
        /// Replaces any earlier side bar for this file and returns the same instance, so Create can
        /// hand it to the host.
        /// </summary>
        public TracepointsSideBar AttachSideBar(TracepointsSideBar sideBar)
        {
            lock (this)
            {
                _SideBar = sideBar;
                if (sideBar != null)
                    sideBar.ReplaceTracepointList(Tracepoints);
                return sideBar;
            }
        }
    }

    /// <summary>
    /// Missing entries are created here, so a later UpdateTracepoints can still reach this side
    /// bar. The side bar gets the raw path, while the map key is normalized.
    /// </summary>
    public IDocumentView Create(string file)
    {
        if (file == null)
            return null;

        SideBarEntry entry;
        lock (_SideBarsByFile)
            entry = _SideBarsByFile.GetOrInsertNew(HostHelpers.NormalizePath(file, true));
        return entry.AttachSideBar(new TracepointsSideBar(_Owner, file));
    }

    public TracepointsSideBar FindSideBar(string file)
    {
        lock (_SideBarsByFile)
            return _SideBarsByFile.GetOrDefault(HostHelpers.NormalizePath(file, true))?.SideBar;
    }

    public void Dispose()
    {
        ActionDisposable.DisposeAndClear(ref _SideBarProvider);
    }

    public bool ShowSideBars
    {
        get
        {
            if (IsConfiguring)
                return HostHelpers.AppServices.AppSettings.Tracing.ShowSideBarsWhenConfiguring;
            return HostHelpers.AppServices.AppSettings.Tracing.ShowSideBarsWhenTracing;
        }
        set
        {
            if (IsConfiguring)
                HostHelpers.AppServices.AppSettings.Tracing.ShowSideBarsWhenConfiguring = value;
            else
                HostHelpers.AppServices.AppSettings.Tracing.ShowSideBarsWhenTracing = value;
            HostHelpers.AppServices.AppSettings.Save();
            UpdateSideBar();
        }
    }

    public bool SuspendSideBars
    {
        get { return _SuspendSideBars; }
        set
        {
            _SuspendSideBars = value;
            UpdateSideBar();
        }
    }

    private void UpdateSideBar()
    {
        // Example: the setting is on but side bars are suspended, so needSideBar is false and any
        // existing subscription is disposed.
        var needSideBar = ShowSideBars && !_SuspendSideBars;

        if (needSideBar == (_SideBarProvider != null))
            return;

        // The subscription stays null if the registry or diagnostics are absent. A later call then
        // tries again.
        if (!needSideBar)
            ActionDisposable.DisposeAndClear(ref _SideBarProvider);
        else
            _SideBarProvider = HostHelpers.AppServices.ProjectRegistry?.Diagnostics?.CreateSubscription(this);
    }

    public void UpdateTracepoints(ITracepointInfo2[] tracepoints)
    {
        var tracepointsByFile = new Dictionary<string, List<MappedTracepoint>>();

        foreach (var tp in tracepoints.EnsureNotNull())
        {
            // Only the first stored location with a valid source location decides the file.
            // Tracepoints without one are skipped.
            var phys = tp?.StoredTracepoints?.FirstOrDefault(p => p.SourceLocation.IsValid);
            if (phys != null)
                tracepointsByFile.GetOrInsertNew(HostHelpers.NormalizePath(phys.SourceLocation.File ?? "", true)).Add(new MappedTracepoint(tp, phys));
        }

        lock (_SideBarsByFile)
        {
            // Example: file A had tracepoints at version 3 but has none now. Its entry keeps
            // Generation 3 while version is 4, so the loop below clears it with an empty array.
            int version = ++_TracepointListVersion;

            foreach (var pair in tracepointsByFile)
            {
                // Orders each file's tracepoints by ascending line number before handing them to
                // its entry.
                pair.Value.Sort((a, b) => a.LineNumber.CompareTo(b.LineNumber));
                _SideBarsByFile.GetOrInsertNew(pair.Key).SetTracepoints(pair.Value.ToArray(), version);
            }
            var noTp = new MappedTracepoint[0];
            foreach (var pair in _SideBarsByFile.Values)
                if (pair.Generation != version)
                    pair.SetTracepoints(noTp, version);
        }
    }
}
