/*
 * Caches, for one source file, the annotation records and adornment sets produced by each
 * annotation-manager entry, and merges them into per-line rows and over-line adornments for the
 * editor. The public query methods and Invalidate and ApplyChange first assert the main thread and
 * call UpdateAnnotations. UpdateAnnotations does work only when the manager's revision moved or a
 * retry is pending. When a provider asks for function-start alignment, AlignFunctionAnnotations
 * uses the current parse result to move each record to the start of its enclosing function.
 * ApplyChange forwards text edits to the adornment sets so later location translations stay in
 * step with the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa;
using VisualGDB.Backend.Annotations.Public;

class AnnotationCache : CacheBase
{
    public event Action Changed;
    public event Action Rebuilt;
    public class CacheEntry
    {
        public AdornmentSet Adornments;
        public AnnotationCursor Records;
        /// <summary>
        /// Compared with the node's AnnotationChanges counter, so an entry is rebuilt whenever the
        /// two differ, including on its first update.
        /// </summary>
        public int Version = -1;
    }

    /// <summary>
    /// Pairs a function span with its start and end as source coordinates, which are filled in by
    /// two batch mapping passes in AlignFunctionAnnotations.
    /// </summary>
    class AlignmentTarget
    {
        public Navigator.FileModel.FunctionSpan Function;
        public SourceCoordinates Start;
        public SourceCoordinates End;
    }

    readonly SourceFileSession _doc;

    public AnnotationCache(SourceFileSession doc)
    {
        _doc = doc;
    }

    /// <summary>
    /// Keyed by manager entry; entries whose node reports IsRemoved are pruned at the start of each
    /// update that runs.
    /// </summary>
    Dictionary<AnnotationManager.AnnotationEntry, CacheEntry> Entries = new Dictionary<AnnotationManager.AnnotationEntry, CacheEntry>();
    int _lastProcessedBuildRevision = -1;
    /// <summary>
    /// Set when alignment had to be deferred because no parse context existed, forcing the next
    /// update to run even if the revision is unchanged.
    /// </summary>
    bool _aggregatedAnnotationsDirty;

    /// <summary>
    /// Parse result supplied through SetDocument; CollectAnnotations reads document-level
    /// annotations from it.
    /// </summary>
    SourceInsights _lastRelevantDoc;

    public void SetDocument(SourceInsights doc)
    {
        _lastRelevantDoc = doc;
        Changed?.Invoke();
    }

    void AssertMainThread()
    {
        _doc.ServiceObject.AssertMainThread();
    }

    /// <summary>
    /// Returns true whenever it rescans, even if no entry ended up rebuilt, and false only on the
    /// early exit.
    /// </summary>
    bool UpdateAnnotations()
    {
        AssertMainThread();
        var revision = _doc.ServiceObject.CodeAnnotationManager.Revision;
        if(_lastProcessedBuildRevision == revision && !_aggregatedAnnotationsDirty)
            return false;
        _lastProcessedBuildRevision = revision;
        _aggregatedAnnotationsDirty = false;
        // Keys are copied first because removing from the dictionary while enumerating it directly
        // would throw.
        foreach (var removedNode in Entries.Keys.ToArray())
            if (removedNode.IsRemoved)
                Entries.Remove(removedNode);
        foreach (var node in _doc.ServiceObject.CodeAnnotationManager.SnapshotEntries)
        {
            var entry = Entries.GetOrInsertNew(node);
            // Hidden entries are never skipped, so an entry whose alignment was deferred is
            // retried on every update until a parse context appears.
            if(entry.Version == node.AnnotationChanges && !node.IsHidden)
                continue;
            using (var proj = _doc.AcquireParseResult(false, false))
            {
                entry.Adornments = null;
                // A source without IAnnotationSource, or a null result, falls back to an empty
                // set, which leads to Records being cleared below.
                var records = (node.Element as IAnnotationSource)?.GetAllAnnotationsForSourceFile(_doc.FilePath)??new CodeAnnotationSet();
                var records2 = records.Records?.ToList();
                if ((records2?.Count ?? 0) > 0)
                {
                    if (records.AlignmentMode == AnnotationAlignmentMode.ToFunctionStarts)
                    {
                        // Without a context the records are still stored below, just unaligned,
                        // and the entry is marked hidden so it is rebuilt later.
                        if (proj?.Handle?.Context != null)
                        {
                            node.IsHidden = false;
                            try
                            {
                                // Alignment failures are logged and the records keep whatever
                                // locations they had reached, so one bad provider does not stop
                                // the update.
                                using (Diagnostics2.Log.Operation("aligning function annotations to Clang-reported locations", -1))
                                    AlignFunctionAnnotations(proj.Handle.Context, records2);
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.Log.HandleException(ex, "failed to align function annotations");
                            }
                        }
                        else
                            _aggregatedAnnotationsDirty = node.IsHidden = true;
                    }
                    entry.Adornments = new AdornmentSet();
                    entry.Records = new AnnotationCursor(records2);
                }
                else
                    entry.Records = null;

                // Full-mode over-line providers get an adornment set even without records, because
                // GetOverLineAdornments translates through it in that mode.
                if (entry.Adornments == null && (node.Element as IOverLineAnnotationProvider)?.GetMode(_doc.FilePath) == DisplayMode.Full)
                    entry.Adornments = new AdornmentSet();
                entry.Version = node.AnnotationChanges;
            }
        }
        return true;
    }
    /// <summary>
    /// Sorts records by location, then walks them alongside the function list with one forward
    /// index. For example, with functions spanning 10–20 and 30–50, a record at 35 skips the first
    /// function (end 20 ≤ 35) and moves to 30, while a record at 25 stays put because 30 is not
    /// before 25. A record exactly at a function start is left unchanged. The forward scan relies
    /// on the function list being in ascending position order.
    /// </summary>
    void AlignFunctionAnnotations(SourceInsights doc, List<CodeAnnotationRecord> records)
    {
        if (records.Count == 0)
            return;
        // Ascending record order is what lets functionIndex only move forward.
        records.Sort((c, b)=>c.Location.CompareTo(b.Location));
        var ast = doc.Locator;
        if (ast == null)
            return;
        var functions = ast.AllFiles.SelectMany(a => a.Functions).Select(b => new AlignmentTarget { Function = b }).ToArray();
        var startOffsets = functions.Select(f => new PairUtilities.Pair<int, AlignmentTarget>(f.Function.Range.GetStartOffset(), f)).ToList();
        var endOffsets = functions.Select(f => new PairUtilities.Pair<int, AlignmentTarget>(f.Function.Range.GetEndOffset(), f)).ToList();
        foreach (var kv in doc.MapToCoordinates(startOffsets))
            kv.Second.Start = kv.First.Key;
        foreach (var kv in doc.MapToCoordinates(endOffsets))
            kv.Second.End = kv.First.Key;
        int functionIndex = 0;
        for (int i = 0; i < records.Count; i++)
        {
            var pos = records[i].Location;
            // Records whose location cannot be resolved keep their original location.
            if (!doc.TryResolve(ref pos, AdornmentSet.ParseOptions.VisualGDB))
                continue;
            while (functionIndex < functions.Length && functions[functionIndex].End <= pos)
                functionIndex++;
            if (functionIndex < functions.Length && functions[functionIndex].Start < pos)
            {
                // The record is replaced only if the function start maps back to a valid
                // coordinate.
                pos = doc.MapSourceCoordinates(functions[functionIndex].Start, AdornmentSet.ParseOptions.VisualGDB);
                if (pos.Valid)
                    records[i] = new CodeAnnotationRecord { Annotation = records[i].Annotation, Location = pos };
            }
        }

    }

    /// <summary>
    /// Gathers annotations from the last document and from every cached entry that intersect the
    /// trigger ranges. It keeps one record per line and TypeKey, the one with the highest
    /// InTypePriority. Returns null when nothing was found. Range starts are resolved with
    /// VisualGDB options and ends with Clang options.
    /// </summary>
    public List<AdornmentBase> CollectAnnotations(SourceRange[] eventTriggers)
    {
        AssertMainThread();
        var doc = _lastRelevantDoc;
        UpdateAnnotations();
        // Line number to TypeKey to the winning record.
        var seenAnnotations = new Dictionary<int, Dictionary<object, CodeAnnotationRecord>>();
        if (doc?.CodeAnnotations != null && !_doc.ServiceObject.SuspendCodeJumpsAnnotations)
            foreach (var trigger in eventTriggers.EnsureNotNull())
            {
                var start = trigger.StartSourceCoordinates;
                var end = trigger.EndSourceCoordinates;
                if (doc.TryResolve(ref start, AdornmentSet.ParseOptions.VisualGDB) &&
                    doc.TryResolve(ref end, AdornmentSet.ParseOptions.Clang))
                    foreach (var annotation in doc.CodeAnnotations
                        .GetInRange(new SourceRange(start, end))
                        .EnsureNotNull())
                    {
                        var newLoc = annotation.Location;
                        if (doc.TryMapCoordinates(ref newLoc, AdornmentSet.ParseOptions.VisualGDB))
                        {
                            var dict = seenAnnotations.GetOrInsertNew(newLoc.Line);
                            // Strict comparison means that on equal priority the earlier record
                            // wins, so document-level annotations beat entry records of the same
                            // priority.
                            if (!dict.TryGetValue(annotation.Annotation.TypeKey, out var existing) || existing.Annotation.InTypePriority < annotation.Annotation.InTypePriority)
                                dict[annotation.Annotation.TypeKey] = annotation;
                        }
                    }
            }

        // The try wraps one entry, so an exception skips only that entry's remaining records.
        foreach (var entry in Entries.Values)
            if (entry.Adornments != null && entry.Records != null)
                try
                {
                    foreach (var trigger in eventTriggers.EnsureNotNull())
                    {
                        var start = trigger.StartSourceCoordinates;
                        var end = trigger.EndSourceCoordinates;

                        if (entry.Adornments.TranslateCarbonLocationToOriginal(ref start, false, AdornmentSet.ParseOptions.VisualGDB) &&
                            entry.Adornments.TranslateCarbonLocationToOriginal(ref end, false, AdornmentSet.ParseOptions.Clang))
                            foreach (var annotation in entry.Records
                                .GetInRange(new SourceRange(start, end))
                                .EnsureNotNull())
                            {
                                var newLoc = annotation.Location;
                                // The location is translated back to the original text; invalid
                                // results are dropped.
                                newLoc = entry.Adornments.TranslateFromAlignedLocationToOriginal(newLoc, AdornmentSet.ParseOptions.VisualGDB, false, false);
                                if (newLoc.Valid)
                                {
                                    var dict = seenAnnotations.GetOrInsertNew(newLoc.Line);
                                    if (!dict.TryGetValue(annotation.Annotation.TypeKey, out _) ||dict[annotation.Annotation.TypeKey].Annotation.InTypePriority < annotation.Annotation.InTypePriority)
                                        dict[annotation.Annotation.TypeKey] = new CodeAnnotationRecord { Annotation = annotation.Annotation, Location = newLoc };
                                }

                            }
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.HandleException(ex, "failed to collect code annotations");
                }

        if (seenAnnotations.Count == 0)
            return null;
        var result = new List<AdornmentBase>();
        // Extenders are taken from all snapshot entries, not just the ones cached here.
        var extenders = _doc.ServiceObject.CodeAnnotationManager.SnapshotEntries.Select(a => a.Element).OfType<AnnotationProvider>().ToArray();
        foreach (var kv in seenAnnotations)
        {
            var lineMap = kv.Value;
            if (extenders.Length != 0)
            {
                // Every extender receives the same extendable set computed once per line, not the
                // output of earlier extenders. A returned annotation replaces the record with its
                // TypeKey and takes the first extendable record's location.
                var nonTempMapped = lineMap.Values.ArrayWhere(a => a.Annotation is IExtendableCodeAnnotation);
                if (nonTempMapped.Length != 0)
                    foreach (var ext in extenders)
                    {
                        var newAnnotation = ext.TryHandleNewCodeAnnotation(_doc.FilePath, kv.Key, nonTempMapped.ArraySelect(a => (IExtendableCodeAnnotation)a.Annotation));
                        if (newAnnotation != null)
                            lineMap[newAnnotation.TypeKey] = new CodeAnnotationRecord { Annotation = newAnnotation, Location = nonTempMapped[0].Location };
                    }
            }

            // One row per line, ordered by SortOrder.
            result.Add(new AnnotationRow(lineMap.OrderBy(a => a.Value.Annotation.SortOrder).Select(a => a.Value)));
        }

        return result;
    }

    public bool HasEditorEntries
    {
        get
        {
            AssertMainThread();
            UpdateAnnotations();
            // True if any cached entry's element is an over-line provider; a default pair has a
            // null Key, giving false.
            return Entries.FirstOrDefault(a=>a.Key.Element is IOverLineAnnotationProvider).Key != null;
        }
    }

    public void Invalidate()
    {
        AssertMainThread();
        // Changed fires only if the update ran, while Rebuilt always fires.
        if (UpdateAnnotations())
            Changed?.Invoke();
        Rebuilt?.Invoke();
    }

    public void RaiseChanged()
    {
        Changed?.Invoke();
    }

    public void ApplyChange(ITextBuffer buffer, TextChange change)
    {
        AssertMainThread();
        // Updating first means adornment sets built by this update also receive the edit.
        this.UpdateAnnotations();

        foreach (var entry in Entries.Values)
            entry.Adornments?.LineTransformationApplied(change.Kind, change.Line, change.Count);
    }

    public List<OverLineAdornment> GetOverLineAdornments(SourceRange range)
    {
        AssertMainThread();
        UpdateAnnotations();
        var result = new List<OverLineAdornment>();
        foreach (var entry in Entries)
        {
            var ext = entry.Key.Element as IOverLineAnnotationProvider;
            if (ext == null) continue;
            var mode = ext.GetMode(_doc.FilePath);
            // Fast mode proceeds without an adornment set and uses the range lines untranslated;
            // otherwise an entry needs an adornment set.
            if (entry.Value.Adornments == null && mode != DisplayMode.Fast)
                continue;

            var data = entry.Value;
            try
            {
                var start = range.StartSourceCoordinates;
                var end = range.EndSourceCoordinates;
                if (mode == DisplayMode.Full)
                {
                    // In Full mode an entry is skipped when either end cannot be translated to
                    // original coordinates.
                    if (!data.Adornments.TranslateCarbonLocationToOriginal(ref start, false, AdornmentSet.ParseOptions.VisualGDB) ||
                        !data.Adornments.TranslateCarbonLocationToOriginal(ref end, false, AdornmentSet.ParseOptions.Clang))
                        continue;
                }

                var adornment = ext.GetOverLineAdornmentForFirstMatchingLine(_doc.FilePath, start.Line, end.Line);
                if (adornment != null)
                    result.Add(adornment);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.HandleException(ex, "failed to collect code annotations");
            }
        }

        return result;
    }
}
