/*
 * Builds the per-file analysis state for one parsed source file and answers editor queries against
 * it. The constructor turns parse results into a colorization map keyed by position, outline and
 * comment-block data, diagnostics with their fix-it edits, quoted source lines and code-jump
 * annotations. Later, OnTextChanged records each edit in the adornment set and shifts the comment
 * blocks, so lookups can translate current editor positions back to parse-time coordinates. Most
 * queries take syncRoot, which guards the colorization map, the adornment set and the
 * comment-block cursor. The navigator, file model and code engine are built lazily on first use
 * and cached.
 */
using CppEngine.Outlining;
using CppLanguageService;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio;
using GalleRio.GUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using VisualGDB.Backend.Annotations.Public;
#nullable enable
internal class SourceInsights
{
    /// <summary>
    /// When true, GetErrorTasks adds no diagnostics but still runs span adjustment and smart-tag
    /// scheduling on the empty list.
    /// </summary>
    public bool ClangDiagnosticsDisabled;
    /// <summary>
    /// Receives every edit through OnTextChanged; the Translate calls use it to map current
    /// positions back to the coordinates the parse produced.
    /// </summary>
    private readonly AdornmentSet adornments = new AdornmentSet();
    private object syncRoot = new object();
    private readonly string filePath;
    private readonly DocumentHandle document;
    public readonly SourceText sourceText;
    public readonly TokenSpanIndex codeJumpsProvider;
    public readonly DebugData rdbInfo;
    public CodeQuote[]? Quotes;
    public readonly FoldingRegion[] FoldingRegions;
    public readonly AnnotationCursor CodeAnnotations;
    public readonly OutlineBlock[] Outlines;
    public readonly SourceInsights.DiagnosticEntry[] Diagnostics;
    private readonly LinkedList<LineSpan>? commentBlocks;
    private readonly Statement[]? outlineNodes;
    private readonly OutlineBuilder.OutlineRecord[]? outlineRecords;
    private readonly OutlineBuilder.RuleRecord[]? ruleRecords;
    private readonly byte[]? inferenceData;
    private ParserOptions? parserOptions;

    /// <summary>
    /// Holds at most one result per position; UpdateColorizeResults picks the winner when several
    /// map to the same position.
    /// </summary>
    private Dictionary<ZalmeZa.SourceCoordinates, ColorizeResult> colorizeResults = new Dictionary<ZalmeZa.SourceCoordinates, ColorizeResult>();

    /// <summary>
    /// Cursor into commentBlocks plus its absolute start line, so forward lookups continue from the
    /// last block instead of rescanning from the first one.
    /// </summary>
    private LinkedListNode<LineSpan>? currentBlock;
    private int currentBlockStart;
    /// <summary>
    /// Byte offset of each line start, computed on the first GetOffset call.
    /// </summary>
    private int[]? lineOffsets;

    private Navigator.FileModel? fileModel;

    public readonly string[] Names;
    /// <summary>The include directories the parse used (see ParsedTranslationUnit.ParseResults.IncludeDirectories).</summary>
    public readonly string[]? IncludeDirectories;

    private CppLanguageServiceSettings serviceSettings;
    private Navigator? navigator;
    public readonly byte[]? Payload;

    private CodeEngine? engine;
    public SourceInsights(ProjectJalsaVioBackend backend, string path, SourceText text, ParsedTranslationUnit.ParseResults data, bool colorize, DocumentHandle document, EngineLogger.ILogScope log)
    {
        this.serviceSettings = backend.BackendObject.Settings;
        sourceText = text;
        filePath = path;
        this.document = document;
        // Runs after sourceText is assigned, because it maps byte offsets through sourceText.
        UpdateColorizeResults(data.ColorizeResults);

        var cti = CppEngine.ClangEngineTuningInfo.Load(ServiceHost.GetUserDataFolder());
        // The setting is a semicolon-separated list with empty items dropped, so "A;;B" gives {A,
        // B}; an empty set becomes null, and the filter below then keeps every rule that has a
        // non-null ID.
        HashSet<string>? disabledRules = Enumerable.ToHashSet((this.serviceSettings.CodeExplorer.DisabledCommentRules ?? "").Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
        if (disabledRules.Count == 0)
            disabledRules = null;
        var settings = new StructuralParserSettings
        {
            TODOKeywords = (this.serviceSettings.Comments.TaskKeywords ?? "").Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries),
            DefineGroupingThreshold = this.serviceSettings.CodeExplorer.DefineGroupingThreshold,
            IncludeGroupingThreshold = this.serviceSettings.CodeExplorer.IncludeGroupingThreshold,
            CommentGroupingRules = cti.CommentGroupingRules?.ArrayWhere(cgr => cgr.ID != null && disabledRules?.Contains(cgr.ID) != true)
        };

        var result = OutlineBuilder.Build(FilePath, text, data, colorize, settings, parserOptions);
        Outlines = result.Blocks;
        commentBlocks = result.CommentBlocks;
        outlineNodes = result.Nodes;
        this.outlineRecords = result.Records;
        ruleRecords = result.Rules;
        inferenceData = data.InferenceData;
        Diagnostics = BuildDiagnosticEntries(text, data.Diagnostics, path);
        Names = data.Names;
        IncludeDirectories = data.IncludeDirectories;
        // If reading or processing the debug block throws, the exception is logged, and fields
        // assigned before the failure keep their values.
        if (data.DebugBlock != null)
        {
            try
            {
                rdbInfo = DebugData.Read(data.DebugBlock);
                FoldingRegions = PairUtilities.GetFoldingRegions(rdbInfo, text, parserOptions);
                if (rdbInfo.ParseTree != null)
                    codeJumpsProvider = new TokenSpanIndex(text, rdbInfo, this);
                // Function outlining is adjusted only when the debug data has jump records,
                // outline nodes exist and the setting is on.
                if (rdbInfo.Jumps != null && outlineNodes != null && (this.serviceSettings.Other.AdjustFunctionOutlining))
                    OutlineBuilder.AdjustFunctionOutlining(outlineNodes, FoldingRegions);
            }
            catch (Exception ex)
            {
                log.LogException(ex, "while trying to parse advanced RDB info block");
            }
        }

        if (data.Quotes != null)
        {
            try
            {
                var ad = ParsedTranslationUnit.ReadQuotes(data.Quotes);
                if (ad?.References != null)
                {
                    List<CodeQuote> quotes = new List<CodeQuote>();
                    foreach (var at in ad.References)
                    {
                        // A reference in this same file reads the text passed in; other files are
                        // fetched from the backend.
                        var src = DirectoryMatcher.IsSameFile(at.File, path) ? text : backend.GetSourceText(at.File);
                        int so = src.ByteToCharIndex(at.Offset);
                        // Moves back to the character after the previous '\n', then forward to the
                        // first '\r' or '\n', so the quoted line excludes its terminator. For
                        // "ab\ncd\r\n" with the offset on 'd', so=3, eo=5 and the line is "cd".
                        for (; so > 0 && src.Text[so - 1] != '\n'; so--)
                            ;
                        int eo = so;
                        for (; eo < src.Text.Length && src.Text[eo] != '\r' && src.Text[eo] != '\n'; eo++)
                            ;
                        string lineText = src.Text.Substring(so, eo - so);

                        int lineNo = 0;

                        // Counts newlines from the line start down to index 0. For "cd" in
                        // "ab\ncd" this is 1, a zero-based line number.
                        for (int i = so; i >= 0; i--)
                            if (src.Text[i] == '\n')
                                lineNo++;

                        quotes.Add(new CodeQuote() { FileName = at.File, LineContent = lineText, LineNumber = lineNo });
                    }

                    Quotes = quotes.ToArray();
                }
            }
            catch
            {
            }
        }

        // Annotations need jump records from the debug block and the setting enabled; a failure
        // while building them is logged and CodeAnnotations stays unset.
        if (rdbInfo?.Jumps != null && this.serviceSettings.CodeJumps.EnableCodeAnnotations)
        {
            try
            {
                CodeAnnotations = BuildCodeAnnotations(backend);
            }
            catch (Exception ex)
            {
                log.LogException(ex, "while trying to build code annotations");
            }
        }

        Payload = data.Payload;
    }

    /// <summary>
    /// Returns the default request when the function kind is 0, the symbol has no full name, or the
    /// settings reject this kind under the given strict flag.
    /// </summary>
    public CodeJumpsManager.SearchRequest CreateCodeJump(uint id, bool strict)
    {
        var ta = rdbInfo.GetFunction(id);
        if (ta.Kind == 0)
            return default;
        var sa = rdbInfo.GetSymbol(id);
        if (sa.GetFullName() == null)
            return default;

        if (!CppLanguageServiceObject.IsCompatibleWithCodeJumps(serviceSettings, ta.Kind, strict))
            return default;
        return new CodeJumpsManager.SearchRequest(sa, document, id, filePath, ta.Kind);
    }

    /// <summary>
    /// Skips suppressed jump records and keeps only requests that are valid and have a global id.
    /// All kept offsets are mapped to coordinates in one MapToCoordinates call, and the results are
    /// wrapped in an AnnotationCursor.
    /// </summary>
    private AnnotationCursor? BuildCodeAnnotations(ProjectJalsaVioBackend backend)
    {
        var inlinedAnnotations = new List<PairUtilities.Pair<int, ICodeAnnotation>>();

        foreach (var t in rdbInfo.Jumps!.Records)
        {
            if (t.Suppressed)
                continue;

            var ta = CreateCodeJump(t.SymbolId, false);
            if (ta.IsValid && ta.HasGlobalId)
                inlinedAnnotations.Add(new PairUtilities.Pair<int, ICodeAnnotation>(t.Offset, new CodeJumpAnnotation(backend, ta)));
        }

        return new AnnotationCursor(PairUtilities.MapToCoordinates(sourceText, inlinedAnnotations).Select(z => new CodeAnnotationRecord { Location = z.First.Key, Annotation = z.Second }).ToList());
    }

    /// <summary>
    /// Returns one entry per input record at the same index, with PrimaryEdits and SecondaryEdits
    /// attached from each record's encoded fix-its. Each fix-it in this file adds start and end
    /// markers for its own range, plus markers for its moved-from range. A single MapToCoordinates
    /// call turns all markers into coordinates, and edits are built only where the needed
    /// coordinates came back valid.
    /// </summary>
    private static SourceInsights.DiagnosticEntry[]? BuildDiagnosticEntries(SourceText text, DirectoryMatcher.s2[]? records, string path)
    {
        if (records == null)
            return null;

        List<PairUtilities.Pair<int, SourceInsights.RangeMarker>> words = new List<PairUtilities.Pair<int, SourceInsights.RangeMarker>>();
        List<SourceInsights.LocationPair> r = new List<SourceInsights.LocationPair>();
        var f2g = CollectionHelpers.q1<DirectoryMatcher.s2, SourceInsights.DiagnosticEntry>(records, at => new SourceInsights.DiagnosticEntry { diagnostic = at.a });

        for (int i = 0; i < records.Length; i++)
        {
            if (records[i].b == null)
                continue;
            var v = DiagnosticFixIt.Read(records[i].b);
            if (v == null)
                continue;

            foreach (var at in v)
            {
                if (DirectoryMatcher.IsSameFile(at.File, path))
                {
                    // lineIndex is the record's index i, which is later used to reach the matching
                    // entry in f2g.
                    var p = new SourceInsights.LocationPair { lineIndex = i, diagnostic = at };
                    // isEnd true marks the fix-it's own range and false marks the moved-from
                    // range; isStart selects slot 0 (start) or 1 (end) in the matching coordinate
                    // array.
                    words.Add(new PairUtilities.Pair<int, SourceInsights.RangeMarker>(at.Offset, new SourceInsights.RangeMarker { span = p, isEnd = true, isStart = true }));
                    words.Add(new PairUtilities.Pair<int, SourceInsights.RangeMarker>(at.Offset + at.Length, new SourceInsights.RangeMarker { span = p, isEnd = true }));
                    if (at.MovedFromFile != null && at.MovedFromOffset != -1)
                    {
                        // A fix-it moved from another file leaves this loop before r.Add, so no
                        // edit is built for it, although its own-range markers are already in the
                        // list.
                        if (!DirectoryMatcher.IsSameFile(at.MovedFromFile, path))
                            continue;
                        words.Add(new PairUtilities.Pair<int, SourceInsights.RangeMarker>(at.MovedFromOffset, new SourceInsights.RangeMarker { span = p, isEnd = false, isStart = true }));
                        words.Add(new PairUtilities.Pair<int, SourceInsights.RangeMarker>(at.MovedFromOffset + at.MovedLength, new SourceInsights.RangeMarker { span = p, isEnd = false }));
                    }
                    r.Add(p);
                }
            }
        }

        var wordPositions = PairUtilities.MapToCoordinates(text, words);
        // RangeMarker is a struct, but span refers to the shared LocationPair, so these writes
        // land in the object that r also holds.
        foreach (var w in wordPositions)
        {
            if (w.Second.isEnd)
                w.Second.span.currentCoords[w.Second.isStart ? 0 : 1] = w.First.Key;
            else
                w.Second.span.originalCoords[w.Second.isStart ? 0 : 1] = w.First.Key;
        }

        foreach (var g in r)
        {
            if (!g.currentCoords[0].Valid || !g.currentCoords[1].Valid)
                continue;
            // For example, a fix-it at offset 10 with length 3 and replacement "x" becomes a
            // TextEdit over that range, with the three characters at offset 10 as its old text.
            SourceRange rng = new SourceRange(g.currentCoords[0], g.currentCoords[1]);
            SourceInsights.FixItEdit val;
            // A move needs both ends of its original range as well; if either is invalid, the
            // fix-it is skipped.
            if (g.diagnostic.MovedFromFile != null)
            {
                if (!g.originalCoords[0].Valid || !g.originalCoords[1].Valid)
                    continue;
                val = new SourceInsights.FixItEdit.MoveEdit(new SourceRange(g.originalCoords[0], g.originalCoords[1]), rng, text.GetTextRange(g.diagnostic.MovedFromOffset, g.diagnostic.MovedLength), text.GetTextRange(g.diagnostic.Offset, g.diagnostic.Length));
            }
            else
                val = new SourceInsights.FixItEdit.TextEdit(rng, text.GetTextRange(g.diagnostic.Offset, g.diagnostic.Length), g.diagnostic.Replacement);

            if (g.diagnostic.IsSecondary)
            {
                // Each list is created only when the first edit of its kind arrives, so entries
                // without fix-its keep null lists.
                if (f2g[g.lineIndex].SecondaryEdits == null)
                    f2g[g.lineIndex].SecondaryEdits = new List<SourceInsights.FixItEdit>();
                f2g[g.lineIndex].SecondaryEdits.Add(val);
            }
            else
            {
                if (f2g[g.lineIndex].PrimaryEdits == null)
                    f2g[g.lineIndex].PrimaryEdits = new List<SourceInsights.FixItEdit>();
                f2g[g.lineIndex].PrimaryEdits.Add(val);
            }
        }
        return f2g;
    }

    /// <summary>
    /// A null argument clears the map. Otherwise results are mapped to coordinates and, within each
    /// run of consecutive results at the same coordinate, a later result replaces the stored one
    /// unless its kind's priority is lower than the best seen so far. Kinds not set in the table
    /// have priority 0.
    /// </summary>
    private void UpdateColorizeResults(ColorizeResult[]? results)
    {
        if (results == null)
        {
            lock (syncRoot)
                colorizeResults.Clear();
            return;
        }
        List<PairUtilities.Pair<int, ColorizeResult>> es = new List<PairUtilities.Pair<int, ColorizeResult>>();
        foreach (var at in results)
            es.Add(new PairUtilities.Pair<int, ColorizeResult>(at.Offset, at));
        var ts = PairUtilities.MapToCoordinates(sourceText, es);
        ZalmeZa.SourceCoordinates pc = ZalmeZa.SourceCoordinates.Invalid;
        int maxPrio = 0;
        int[] prio = new int[32];
        prio[22] = -1;
        prio[0] = -1;
        prio[1] = 1;
        prio[17] = 2;
        prio[16] = 3;
        prio[8] = 100;

        lock (syncRoot)
        {
            foreach (var at in ts)
            {
                // maxPrio resets to int.MinValue at each new coordinate, so the first result there
                // is always stored. Example: kinds 1, 16, 0 at one coordinate have priorities 1,
                // 3, -1, so 16 replaces 1 and 0 is skipped.
                if (at.First.Key != pc)
                {
                    pc = at.First.Key;
                    maxPrio = int.MinValue;
                }
                // A kind outside 0..31 is stored without changing maxPrio.
                if ((int)at.Second.Kind >= 0 && (int)at.Second.Kind < prio.Length)
                {
                    int newPrio = prio[(int)at.Second.Kind];
                    if (newPrio < maxPrio)
                        continue;
                    maxPrio = newPrio;
                }
                colorizeResults[at.First.Key] = at.Second;
            }
        }
    }

    //Computes better source coordinates, using the current edit state
    public bool TryResolve(ref ZalmeZa.SourceCoordinates position, AdornmentSet.ParseOptions options)
    {
        lock (syncRoot)
            return adornments.TranslateCarbonLocationToOriginal(ref position, false, options);
    }
    /// <summary>
    /// Writes position only when the mapped value is valid, so the caller's value is left unchanged
    /// on failure.
    /// </summary>
    public bool TryMapCoordinates(ref ZalmeZa.SourceCoordinates position, AdornmentSet.ParseOptions options)
    {
        lock (syncRoot)
        {
            var mapped = adornments.TranslateFromAlignedLocationToOriginal(position, options, false, false);
            if (!mapped.Valid)
                return false;
            position = mapped;
            return true;
        }
    }
    public List<PairUtilities.Pair<KeyValuePair<ZalmeZa.SourceCoordinates, int>, _DataTy>> MapToCoordinates<_DataTy>(List<PairUtilities.Pair<int, _DataTy>> items)
    {
        return PairUtilities.MapToCoordinates(sourceText, items);
    }

    /// <summary>
    /// Nodes whose t() is false are skipped, and a node whose start or end cannot be mapped is
    /// dropped. The nested lock taken by TryMapCoordinates is re-entered by the same thread, so it
    /// does not block.
    /// </summary>
    public List<LanguageServiceProviders.MarkerEntry> GetFoldingItems()
    {
        lock (syncRoot)
        {
            List<LanguageServiceProviders.MarkerEntry> r = new List<LanguageServiceProviders.MarkerEntry>();
            FoldingOptions at = new FoldingOptions { CollapseToDefinitionsAffectsComments = serviceSettings.Other.CollapseToDefinitionsAffectsComments };
            foreach (var node in outlineNodes.EnsureNotNull())
            {
                if (!node.t())
                    continue;
                // The display text falls back to "..." when e_2() returns null.
                LanguageServiceProviders.MarkerEntry c = new LanguageServiceProviders.MarkerEntry { Text = node.e_2() ?? "...", IsHidden = node.f(at) };
                var sc = node.u.g;
                var ec = node.p.g;
                if (!TryMapCoordinates(ref sc, 0) || !TryMapCoordinates(ref ec, 0))
                    continue;
                c.Span = TextSpanExtensions.ToTextSpanFromRange(new SourceRange(sc, ec));
                r.Add(c);
            }
            return r;
        }
    }

    public AnnotatedSpan[]? GetErrorTasks(SourceFileSession session, ITextBuffer buffer, IVsTextLines lines)
    {
        List<AnnotatedSpan> uc = new List<AnnotatedSpan>();

        // Diagnostics are listed only when the session has no configured build and Clang
        // diagnostics are not disabled.
        if(Diagnostics!=null && !session.IsBuildConfigured && !ClangDiagnosticsDisabled)
            foreach (var at in Diagnostics)
            {
                var lc = at.diagnostic;
                string path = lc.File;
                path = CppLanguageServiceObject.GetPathWithCorrectCasing(path);
                // Converts the diagnostic's 1-based line and column to 0-based coordinates; the
                // span stays empty when the path is empty.
                var wc = new SourceCoordinates(lc.Line - 1, lc.Column - 1);

                var bc = new Microsoft.VisualStudio.TextManager.Interop.TextSpan();
                if (!string.IsNullOrEmpty(path))
                    bc = TextSpanExtensions.ToTextSpanFromRange(new SourceRange(wc, wc));

                ExplorerSort bc1;
                string prefix = "";
                // Each known severity gets an owner value and a message prefix; any other severity
                // value is skipped by the continue.
                switch (lc.Severity)
                {
                    case DiagnosticSeverity.HINT:
                        bc1 = ExplorerSort.Custom;
                        prefix = "Error: ";
                        break;
                    case DiagnosticSeverity.ERROR:
                        bc1 = ExplorerSort.Descending;
                        prefix = "Error: ";
                        break;
                    case DiagnosticSeverity.WARNING:
                        bc1 = ExplorerSort.Ascending;
                        prefix = "Warning: ";
                        break;
                    case DiagnosticSeverity.NOTE:
                        bc1 = ExplorerSort.None;
                        break;
                    default:
                        continue;
                }
                // Code is split: the low 24 bits become ErrorCode and the top 8 bits become
                // Options, so 0x05000123 gives ErrorCode 0x123 and Options 5.
                uc.Add(new AnnotatedSpan()
                {
                    FilePath = path,
                    Message = "[Clang IntelliSense] " + prefix + lc.Message,
                    Span = bc,
                    Owner = bc1,
                    Tag = at,  //For smart tags
                    ErrorCode = lc.Code & 0xFFFFFF,
                    Options = (uint)lc.Code >> 24,
                });
            }
        // If span adjustment fails, the error is logged and the unadjusted spans are kept.
        try
        {
            CppIntelliSenseSource.AdjustSpanBoundaries(uc, filePath, sourceText, session.CodeEngine);
        }
        catch (Exception ex)
        {
            session.EngineLog.LogException(ex, "while trying to extend error record ranges");
        }
        AnnotatedSpan[] fc = uc.ToArray();

        var vc = lines as IVsTextStream;
        var wc2 = session.SmartTags as SmartTagManager;
        // Smart tags are built only when the lines object is an IVsTextStream and the session's
        // tag source is a SmartTagManager.
        if (wc2 != null && vc != null)
        {
            try
            {
                List<IStaticSmartTag> er = new List<IStaticSmartTag>();
                for (int i = 0; i < fc.Length; i++)
                {
                    if (!DirectoryMatcher.IsSameFile(fc[i].FilePath, filePath))
                        continue;

                    var sc = new SourceCoordinates(fc[i].Span.iStartLine, fc[i].Span.iStartIndex);
                    var ec2 = new SourceCoordinates(fc[i].Span.iEndLine, fc[i].Span.iEndIndex);
                    // A span whose ends cannot be mapped keeps its unmapped coordinates.
                    if (TryMapCoordinates(ref sc, 0) && TryMapCoordinates(ref ec2, 0))
                        fc[i].Span = TextSpanExtensions.ToTextSpanFromRange(new SourceRange(sc, ec2));

                    string[] contents = sourceText.Text.Split('\n');

                    CreateFromUsageAction nc = CreateFromUsageAction.Create(fc[i], session, buffer, contents);
                    IHierarchyNode hc = IncludeResolver.TryCreate(fc[i], session, buffer, contents);
                    SourceInsights.DiagnosticEntry e2g = default;

                    if (fc[i].Tag is SourceInsights.DiagnosticEntry e)
                        e2g = e;

                    List<IStaticSmartTag> mc = new List<IStaticSmartTag>();

                    // A diagnostic can get an ignore-warning tag when it names a warning option,
                    // and a fix-it tag when it has primary edits or either action could be
                    // created. One tag is added directly; two are wrapped in a CompositeSmartTag.
                    if (!string.IsNullOrEmpty(e2g.diagnostic.WarningOption))
                        mc.Add(new IgnoreWarningSmartTag(fc[i], e2g, lines, vc, e2g.diagnostic.WarningOption, session.CodeEngine, this));

                    if (e2g.PrimaryEdits != null || nc != null || hc != null)
                        mc.Add(new FixItSmartTag(fc[i], e2g, lines, vc, this, new IHierarchyNode[] { nc, hc }));

                    if (mc.Count == 1)
                        er.Add(mc[0]);
                    else if (mc.Count > 1)
                        er.Add(new CompositeSmartTag(mc.ToArray()));
                }

                // Tags are scheduled once, after the loop, so an exception for any span means none
                // are scheduled; the span array is still returned.
                wc2.ScheduleStaticTagsUpdate(er);
            }
            catch (Exception ax)
            {
                session.EngineLog.LogException(ax, "while trying to build smart tags for FixIt-s");
            }
        }
        return fc;
    }
    private LinkedListNode<LineSpan>? FindCommentBlock(int line)
    {
        if (commentBlocks == null || commentBlocks.Count == 0)
            return null;
        if (currentBlock == null || line < currentBlockStart)
        {
            currentBlock = commentBlocks.First;
            currentBlockStart = currentBlock.Value.a;
        }
        while (currentBlock.Next != null && line >= currentBlockStart + currentBlock.Value.b + currentBlock.Next.Value.a)
        {
            currentBlockStart += currentBlock.Value.b + currentBlock.Next.Value.a;
            currentBlock = currentBlock.Next;
        }
        return currentBlock;
    }
    public bool IsInsideCommentBlock(int line)
    {
        lock (syncRoot)
        {
            try
            {
                var block = FindCommentBlock(line);
                if (block == null)
                    return false;
                // A negative relative line (before the first block) and a line past the block's
                // length both count as outside; any exception also yields false.
                var relative = line - currentBlockStart;
                return relative >= 0 && relative < block.Value.b;
            }
            catch
            {
                return false;
            }
        }
    }
    public void OnTextChanged(SourceCoordinates changeStart, SourceCoordinates oldEnd, SourceCoordinates newEnd)
    {
        lock (syncRoot)
        {
            if (oldEnd.Line != newEnd.Line)
                ShiftCommentBlocks(changeStart.Line, oldEnd.Line, newEnd.Line - oldEnd.Line);
            adornments.RecordEdit(changeStart, oldEnd, newEnd);
        }
    }
    private void ShiftCommentBlocks(int startLine, int endLine, int delta)
    {
        var node = FindCommentBlock(startLine);
        if (node == null)
            return;
        var position = currentBlockStart;
        currentBlockStart = 0;
        currentBlock = null;
        while (node != null)
        {
            var first = position;
            var last = position + node.Value.b - 1;
            if (endLine < first)
            {
                var value = node.Value;
                value.a += delta;
                node.Value = value;
                break;
            }
            else if (startLine > last)
            {
                position += node.Value.b;
                node = node.Next;
                if (node != null)
                    position += node.Value.a;
            }
            else if (startLine >= first && startLine <= last && endLine >= first && endLine <= last)
            {
                var value = node.Value;
                value.b += delta;
                node.Value = value;
                break;
            }
            else
            {
                var removed = node;
                int curPos = node.Value.a + node.Value.b;
                position += node.Value.b;
                node = node.Next;
                if (node != null)
                {
                    position += node.Value.a;
                    var next = node.Value;
                    next.a += curPos;
                    node.Value = next;
                }
                commentBlocks!.Remove(removed);
            }
        }
    }
    /// <summary>
    /// Translates the position to parse coordinates and returns the colorization result stored
    /// there, or the default when translation fails or there is no entry.
    /// </summary>
    public ColorizeResult GetDiagnosticAt(SourceCoordinates position)
    {
        lock (syncRoot)
        {
            if (!adornments.TranslateCarbonLocationToOriginal(ref position, false, 0))
                return default;
            colorizeResults.TryGetValue(position, out var result);
            return result;
        }
    }
    public SourceCoordinates MapSourceCoordinates(SourceCoordinates position, AdornmentSet.ParseOptions options)
    {
        lock (syncRoot)
            return adornments.TranslateFromAlignedLocationToOriginal(position, options, true, false);
    }
    /// <summary>
    /// Maps one byte offset in the parsed text to coordinates, then through the recorded edits with
    /// Clang options; returns Invalid when the offset cannot be mapped.
    /// </summary>
    public SourceCoordinates GetPositionCoordinates(int offset)
    {
        List<PairUtilities.Pair<int, int>> offsets = new List<PairUtilities.Pair<int, int>> { new PairUtilities.Pair<int, int>(offset, 0) };
        var mapped = PairUtilities.MapToCoordinates(sourceText, offsets);
        if (mapped == null || mapped.Count == 0)
            return SourceCoordinates.Invalid;
        var first = mapped[0].First;
        return MapSourceCoordinates(first.Key, AdornmentSet.ParseOptions.Clang);
    }
    public string FilePath => filePath;
    /// <summary>
    /// The file model is built once from the Navigator. While no Navigator exists, this returns
    /// null and tries again on the next access.
    /// </summary>
    public Navigator.FileModel? Locator
    {
        get
        {
            if (fileModel != null)
                return fileModel;
            var at = Navigator;
            if (at != null)
                fileModel = at.BuildFileModel(sourceText);
            return fileModel;
        }
    }
    public Navigator? Navigator
    {
        get
        {
            // Created only when CanNavigate accepts the debug data, then cached.
            if (navigator == null && Navigator.CanNavigate(rdbInfo))
                navigator = new Navigator(rdbInfo, FoldingRegions);
            return navigator;
        }
    }
    /// <summary>
    /// A cached engine is reused only when its options equal flags exactly; otherwise a new engine
    /// replaces the cache. If no Navigator exists, this returns null and leaves the cache as it
    /// was.
    /// </summary>
    public CodeEngine? GetOrCreateEngine(CodeEngineOptions flags)
    {
        if (engine?.Options == flags)
            return engine;
        var ze = outlineRecords;
        // When d1_2 is set, the records are extended with inferred types; if that throws, the
        // plain records are used.
        if ((flags & CodeEngineOptions.d1_2) != 0 && ze != null)
        {
            try
            {
                var ne = RawBlockReader.Deserialize<TypeInferenceData>(inferenceData, 0);
                ze = OutlineTypeAnnotator.AddInferredTypes(filePath, outlineRecords, ne, parserOptions);
            }
            catch
            {
            }
        }
        return Navigator != null ? (engine = new CodeEngine(Navigator, outlineNodes, ze, ruleRecords, flags, parserOptions)) : null;
    }

    /// <summary>
    /// Returns -1 when translation fails or the line is past the line-start table. Otherwise it
    /// starts at the line's byte offset and advances one encoded character per step, using the
    /// sequence length of each lead byte, stopping at the end of the bytes. For example, line start
    /// 40 with CharOffset 2, where the first character is two bytes and the second is one, gives
    /// 43.
    /// </summary>
    internal int GetOffset(SourceCoordinates position, AdornmentSet.ParseOptions options)
    {
        if (!adornments.TranslateCarbonLocationToOriginal(ref position, false, options))
            return -1;
        if (lineOffsets == null)
            lineOffsets = LineMarker.GetLineStarts(sourceText.Bytes);
        if (lineOffsets == null || position.Line >= lineOffsets.Length)
            return -1;
        int offset = lineOffsets[position.Line];
        for (int i = 0; i < position.CharOffset; i++)
        {
            if (offset >= sourceText.Bytes.Length)
                break;
            int step = LineMarker.GetSequenceLength(sourceText.Bytes[offset]);
            offset += step;
        }
        return offset;
    }

    /// <summary>
    /// Only a path that names this file is converted. The byte offset is mapped through the
    /// recorded edits and then into target's byte offset; on failure, offset is left unchanged.
    /// </summary>
    public bool TryConvertPosition(string path, ref int offset, SourceText target)
    {
        if (!DirectoryMatcher.IsSameFile(path, filePath))
            return false;

        var cd = GetPositionCoordinates(offset);
        if (!cd.Valid)
            return false;
        offset = target.CoordinatesToByteOffset(cd);
        return true;
    }

    public override string ToString()
    {
        return base.ToString();
    }

    public abstract class FixItEdit
    {
        /// <summary>
        /// The range to edit, in the coordinates found when the diagnostics were built.
        /// </summary>
        public readonly SourceRange Span;
        protected FixItEdit(SourceRange span)
        {
            Span = span;
        }

        public class TextEdit : FixItEdit
        {
            public readonly string oldText;
            public readonly string newText;
            public TextEdit(SourceRange span, string oldValue, string newValue) : base(span) { oldText = oldValue; newText = newValue; }
            /// <summary>
            /// The order of checks matters: an empty new text reads as a removal even if the old
            /// text is also empty. A new text that ends in "::" plus the old one is shown as is, so
            /// "vector" replaced by "std::vector" reads "std::vector".
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrEmpty(newText))
                    return "Remove '" + oldText + "'";
                if (newText.EndsWith("::" + oldText))
                    return newText;
                if (string.IsNullOrEmpty(oldText))
                    return "Insert '" + newText + "'";
                return "Replace '" + oldText + "' with '" + newText + "'";
            }
        }

        public class MoveEdit : FixItEdit
        {
            /// <summary>
            /// SourceSpan is where the moved text comes from; Span, in the base class, is where it
            /// goes.
            /// </summary>
            public readonly SourceRange SourceSpan;
            public readonly string movedText;
            public readonly string targetText;
            public MoveEdit(SourceRange source, SourceRange span, string moved, string target) : base(span) { SourceSpan = source; movedText = moved; targetText = target; }
            public override string ToString()
            {
                if (string.IsNullOrEmpty(targetText))
                    return "Move '" + movedText + "'";
                return "Replace '" + targetText + "' with '" + movedText + "'";
            }
        }
    }

    /// <summary>
    /// A class, so that the start and end markers, which are structs, all update the same instance.
    /// Slot 0 of each array is the start and slot 1 the end, and both stay Invalid until mapping
    /// fills them.
    /// </summary>
    private class LocationPair
    {
        public SourceCoordinates[] originalCoords = new[] { SourceCoordinates.Invalid, SourceCoordinates.Invalid };
        public SourceCoordinates[] currentCoords = new[] { SourceCoordinates.Invalid, SourceCoordinates.Invalid };
        public int lineIndex;
        public DiagnosticFixIt diagnostic;
    }
    /// <summary>
    /// Each edit list stays null until an edit of that kind is found for the diagnostic.
    /// </summary>
    public struct DiagnosticEntry
    {
        public List<FixItEdit>? SecondaryEdits, PrimaryEdits;
        public ParserDiagnostic diagnostic;
    }
    private struct RangeMarker
    {
        public LocationPair span;
        public bool isEnd;
        public bool isStart;
    }
}
