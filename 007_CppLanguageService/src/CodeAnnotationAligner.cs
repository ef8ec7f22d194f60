/*
 * Collects code annotations for one source file from two places: the current analysis context set
 * through SetDocument, and a cache with one entry per query in the host's snapshot.
 * UpdateQueriesIfNeeded rebuilds that cache when the host's version changes or a retry is pending,
 * and every public entry point calls it first. Paint passes edit data to each entry's
 * SourceChangeTracker, so cached positions can be mapped onto the current text. CollectAnnotations
 * merges both sources into one row per line, and GetOverLineAdornments asks overline-capable
 * queries for their hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MeldeTia.Tools;
using ZalmeZa;
using VisualGDB.Backend.Annotations.Public;

/// <summary>
/// Collects all indexer-driven annotations
/// </summary>
class CodeAnnotationAligner : AnnotationSourceBase
{
    /// <summary>
    /// Raised by SetDocument and RaiseAnnotationsChanged, and by Update only when a rebuild pass
    /// ran; Refreshed is raised on every Update.
    /// </summary>
    public event Action AnnotationsChanged;
    public event Action Refreshed;
    FixItAnalysis m_Context;
    /// <summary>
    /// Only swaps the context that CollectAnnotations reads and notifies listeners; the per-query
    /// cache is left untouched.
    /// </summary>
    public void SetDocument(FixItAnalysis ctx)
    {
        m_Context = ctx;
        AnnotationsChanged?.Invoke();
    }

    /// <summary>
    /// The revision field holds the query's AnnotationChanges value as of the last processing, and
    /// -1 means it has never been processed. The mapper carries cached positions forward through
    /// the recorded edits, and annotations holds the query's records.
    /// </summary>
    public class CacheEntry
    {
        public int revision = -1;
        public SourceChangeTracker mapper;
        public AnnotationCursor annotations;
    }

    /// <summary>
    /// Holds one navigation item plus its start and end, which AlignFunctionAnnotations fills in:
    /// the end drives the forward scan, and the start is where records are moved to.
    /// </summary>
    class MatchedRange
    {
        public DeclarationTree.NavigationResult.NavigationItem debugEntry;
        public SourceCoordinates startCoordinates;
        public SourceCoordinates endCoordinates;
    }

    /// <summary>
    /// An entry is dropped on the next rebuild pass once its key reports Detached.
    /// </summary>
    Dictionary<AnnotationManager.AnnotationState, CacheEntry> m_CollectionsByQuery = new Dictionary<AnnotationManager.AnnotationState, CacheEntry>();

    /// <summary>
    /// Starts at -1, so the first UpdateQueriesIfNeeded call always runs a full pass.
    /// </summary>
    int mAnnotationPageVersion = -1;

    readonly SourceFileSession mInstance;
    public CodeAnnotationAligner(SourceFileSession instance)
    {
        this.mInstance = instance;
    }

    void CheckCurrentIntegrationResult()
    {
        mInstance.Host.p7();
    }

    //If the flag is set, we run a new query on the next CollectAnnotations call.
    bool mCollectionProhibited;

    /// <summary>
    /// Returns true when a pass ran and false when the version is unchanged and no retry is
    /// pending. A pass drops detached queries and then reprocesses each snapshot query whose
    /// AnnotationChanges differs from the cached revision or whose IsVisible is still set.
    /// </summary>
    bool UpdateQueriesIfNeeded()
    {
        CheckCurrentIntegrationResult();

        int newVersion = mInstance.Host.b1.Version;

        if (mAnnotationPageVersion == newVersion && !mCollectionProhibited)
            return false;
        mAnnotationPageVersion = newVersion;
        mCollectionProhibited = false;
        
        //Remove all old queries 
        foreach (var k in m_CollectionsByQuery.Keys.ToArray())
        {
            if (k.Detached)
                m_CollectionsByQuery.Remove(k);
        }

        //Initialize new queries
        foreach (var _q in mInstance.Host.b1.Snapshot)
        {
            var q = m_CollectionsByQuery.GetOrInsertNew(_q);
            // A query flagged IsVisible is never skipped here, so one that is waiting for parsed
            // source is retried on every pass even when its revision matches.
            if (q.revision == _q.AnnotationChanges && !_q.IsVisible)
                continue;

            using (var _ra = mInstance.AcquireParse(false))
            {
                // Cleared up front, so a query with no records ends up with no tracker unless the
                // incremental-search case below supplies one.
                q.mapper = null;

                var result = _q.Node.GetAllAnnotationsForSourceFile(mInstance.FilePath);
                var records = result.Records?.ToList();
                if ((records?.Count ?? 0) > 0) //We need a fully linked file to adjust coordinates. Wait if it's not there yet.
                {
                    if (result.AlignmentMode == AnnotationAlignmentMode.FunctionLevel)
                    {
                        if (_ra?.Session?.Source != null)
                        {
                            // Once source is available, the records are aligned in place before
                            // being stored, and the flag is cleared so later passes can skip this
                            // query.
                            _q.IsVisible = false; //This isn't a real integration result, so we don't need to retry
                            try
                            {
                                using (Diagnostics2.Logger.k("aligning function annotations to Clang-reported locations", -1))
                                    AlignFunctionAnnotations(_ra.Session.Source, records);
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.Logger.m(ex, "failef");
                            }
                        }
                        else
                        {
                            // Without parsed source the records are stored unaligned, and both
                            // flags force another pass on the next call even at the same host
                            // version.
                            _q.IsVisible = true;
                            mCollectionProhibited = true;
                        }
                    }
                    // A new tracker starts recording edits from this pass, so stored positions
                    // refer to the text as it was at this rebuild.
                    q.mapper = new SourceChangeTracker();
                    q.annotations = new AnnotationCursor(records);
                }
                else
                    q.annotations = null;

                if (q.mapper == null && _q.Node is IOverlineAnnotatable searchQuery && searchQuery.Mode == AdornmentMode.SinceLastIntegration)
                    q.mapper = new SourceChangeTracker(); //In incremental search mode we should provide an annotation source even if there are no annotations (to hide old ones)
            }

            q.revision = _q.AnnotationChanges;
        }

        return true; //We need to redraw
    }

    /// <summary>
    /// Sorts the records by location and computes the start and end of every navigation item. It
    /// then walks the records and functions together, moving each record that lies strictly inside
    /// a function to that function's start. If d1 fails, or q1 yields an invalid location, the
    /// record is left unchanged. Example: functions span 10–20 and 30–40, with records at 15, 25
    /// and 35; 15 moves to 10, 25 advances the scan to the second function but stays because 30 is
    /// not below 25, and 35 moves to 30.
    /// </summary>
    void AlignFunctionAnnotations(FixItAnalysis clang, List<CodeAnnotationRecord> records)
    {
        if (records.Count == 0)
            return;

        records.Sort((a, b) => a.Location.CompareTo(b.Location));


        //Find all function boundaries. We can't rely on indexer treating functions as tokens, because it extends all tokens to nearby preprocessor lines, 
        //which result in most functions getting inflated to the next one.
        DeclarationTree.NavigationResult navigation = clang.v;
        if (navigation == null)
            return;

        // One range per item across all groups, in group order; the scan below relies on this
        // order matching source order.
        var functionAndEnd = navigation.Groups.SelectMany(group => group.Items.Select(item => new MatchedRange { debugEntry = item })).ToArray();

        var funcStartIndex = functionAndEnd.Select(f => new FixItAnalysis.SourceLinePair<int, MatchedRange>(f.debugEntry.Declaration.e, f)).ToList();
        var funcEndIndex = functionAndEnd.Select(f => new FixItAnalysis.SourceLinePair<int, MatchedRange>(f.debugEntry.Declaration.b, f)).ToList();

        foreach (var s in clang.u<MatchedRange>(funcStartIndex))
            s.b.startCoordinates = s.a.Key;

        foreach (var s in clang.u<MatchedRange>(funcEndIndex))
            s.b.endCoordinates = s.a.Key;


        //Now we have all functions in the preprocessed file to which the indexer might have extended itself.
        //Adjust annotation coordinates to make sure (within the function) they are adjacent to the function start.

        int currentFunction=0;

        // currentFunction only ever increases, which relies on the sort above; a record exactly at
        // a function's start is left as it is.
        for (int i=0; i<records.Count; i++)
        {
            var ann = records[i];

            SourceCoordinates clangLoc = ann.Location;
            if (!clang.d1(ref clangLoc, SourceChangeTracker.MappingMode.Default))
                continue; //Discard this annotation

            while (currentFunction < functionAndEnd.Length && functionAndEnd[currentFunction].endCoordinates <= clangLoc)
                currentFunction++;

            if (currentFunction < functionAndEnd.Length && functionAndEnd[currentFunction].startCoordinates < clangLoc)
            {
                clangLoc = clang.q1(functionAndEnd[currentFunction].startCoordinates, SourceChangeTracker.MappingMode.Default);
                if (clangLoc.Valid)
                    records[i] = new CodeAnnotationRecord() { Annotation = ann.Annotation, Location = clangLoc };
            }
        }
    }

    /// <summary>
    /// Context annotations are read only when z is non-null and t4 is false, and cached ones only
    /// from entries that have both a tracker and records. Results are grouped by line and then by
    /// TypeKey, and the higher InTypePriority wins.
    /// </summary>
    public List<AnnotationBase> CollectAnnotations(SourceSpan[] RawVisibleSpans)
    {
        CheckCurrentIntegrationResult();

        FixItAnalysis rawRenderDataSource = m_Context;

        UpdateQueriesIfNeeded();

        Dictionary<int, Dictionary<object, CodeAnnotationRecord>> dedupedAnnotationSources = new Dictionary<int, Dictionary<object, CodeAnnotationRecord>>();

        if (rawRenderDataSource?.z != null && !mInstance.Host.t4)
        {
            foreach (var span in RawVisibleSpans.EnsureNotNull())
            {
                SourceCoordinates spanStart = span.c, spanEnd = span.i;
                // The span start is mapped with Default mode and the end with mode b; if either
                // fails, the span contributes nothing.
                if (rawRenderDataSource.d1(ref spanStart, SourceChangeTracker.MappingMode.Default) && rawRenderDataSource.d1(ref spanEnd, SourceChangeTracker.MappingMode.b))
                    foreach (var ann in rawRenderDataSource.z.a(new SourceSpan(spanStart, spanEnd)).EnsureNotNull())
                    {
                        SourceCoordinates loc = ann.Location;
                        if (!rawRenderDataSource.c1(ref loc, SourceChangeTracker.MappingMode.Default))
                            continue;

                        var records = dedupedAnnotationSources.GetOrInsertNew(loc.Line);

                        if (!records.TryGetValue(ann.Annotation.TypeKey, out var oldEntry) || oldEntry.Annotation.InTypePriority < ann.Annotation.InTypePriority)
                            records[ann.Annotation.TypeKey] = ann;
                    }
            }
        }


        //Collect and resolve annotations
        foreach (var info in m_CollectionsByQuery.Values)
        {
            if (info.mapper == null || info.annotations == null)
                continue;

            // A failure in one query is logged, and the remaining queries are still collected.
            try
            {
                foreach (var span in RawVisibleSpans.EnsureNotNull())
                {
                    SourceCoordinates spanStart = span.c, spanEnd = span.i;
                    if (info.mapper.TryMapPosition(ref spanStart, false, SourceChangeTracker.MappingMode.Default) && info.mapper.TryMapPosition(ref spanEnd, false, SourceChangeTracker.MappingMode.b))
                        foreach (var ann in info.annotations.GetRecordsInRange(new SourceSpan(spanStart, spanEnd)).EnsureNotNull())
                        {
                            SourceCoordinates loc = ann.Location;
                            // Moves the stored position through the edits recorded since the
                            // rebuild; a result that is not Valid is dropped.
                            loc = info.mapper.MapPosition(loc, SourceChangeTracker.MappingMode.Default, false, false);

                            if (!loc.Valid)
                                continue;

                            var records = dedupedAnnotationSources.GetOrInsertNew(loc.Line);
                            if (!records.TryGetValue(ann.Annotation.TypeKey, out var oldEntry) || oldEntry.Annotation.InTypePriority < ann.Annotation.InTypePriority)
                                records[ann.Annotation.TypeKey] = new CodeAnnotationRecord() { Annotation = ann.Annotation, Location = loc };

                        }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Logger.m(ex, "failed to collect code annotations");
            }
        }

        // Callers get null, not an empty list, when no line has annotations.
        if (dedupedAnnotationSources.Count == 0)
            return null;

        //Return aggregated annotations
        List<AnnotationBase> ret = new List<AnnotationBase>();
        foreach (var perLine in dedupedAnnotationSources)
            ret.Add(new AnnotationRow(perLine.Value.OrderBy(_val => _val.Value.Annotation.SortOrder).Select(_val => _val.Value)));
        return ret;
    }

    public bool HasAnnotations
    {
        get
        {
            CheckCurrentIntegrationResult();

            UpdateQueriesIfNeeded();

            // True when any cached query is overline-capable, whether or not it has records; the
            // default pair has a null key.
            return m_CollectionsByQuery.FirstOrDefault(_kv => _kv.Key.Node is IOverlineAnnotatable).Key != null;
        }
    }

    public void Update()
    {
        CheckCurrentIntegrationResult();

        if (UpdateQueriesIfNeeded())
            AnnotationsChanged?.Invoke();

        Refreshed?.Invoke();
    }

    public void RaiseAnnotationsChanged()
    {
        AnnotationsChanged?.Invoke();
    }

    /// <summary>
    /// The rebuild runs first, so a tracker created during this call also receives this edit.
    /// </summary>
    public void Paint(Microsoft.VisualStudio.Package.Source g, ISourceText a)
    {
        CheckCurrentIntegrationResult();

        UpdateQueriesIfNeeded();

        foreach (var v in m_CollectionsByQuery.Values)
            v.mapper?.RecordEdit(a.f, a.b, a.c);
    }

    public List<OverLineAdornment> GetOverLineAdornments(SourceSpan span)
    {
        CheckCurrentIntegrationResult();

        UpdateQueriesIfNeeded();

        var ret = new List<OverLineAdornment>();
        foreach (var kv in m_CollectionsByQuery)
        {
            if (!(kv.Key.Node is IOverlineAnnotatable query))
                continue;
            // Entries without a tracker are skipped unless the query is in Full mode, which uses
            // the span unmapped.
            if (kv.Value.mapper == null && query.Mode != AdornmentMode.Full)
                continue;

            var info = kv.Value; //Avoid the "accessing modified closure" issue

            try
            {
                SourceCoordinates spanStart = span.c, spanEnd = span.i;
                // Only SinceLastIntegration queries map the span through the tracker; if mapping
                // fails, the query gives no hint.
                if (query.Mode == AdornmentMode.SinceLastIntegration)
                    if (!info.mapper.TryMapPosition(ref spanStart, false, SourceChangeTracker.MappingMode.Default) || !info.mapper.TryMapPosition(ref spanEnd, false, SourceChangeTracker.MappingMode.b))
                        continue;

                // Each query contributes at most one adornment: the first matching line in the
                // mapped range.
                var hint = query.GetOverLineAdornmentForFirstMatchingLine(mInstance.FilePath, spanStart.Line, spanEnd.Line);
                if (hint != null)
                    ret.Add(hint);
            }
            catch (Exception ex)
            {
                Diagnostics2.Logger.m(ex, "failed to collect code annotations");
            }
        }

        return ret;
    }
}
