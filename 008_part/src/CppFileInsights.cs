/*
 * Holds per-file C++ analysis results that the constructor builds once from cached parse results
 * and the file's text, then answers editor queries against them. The constructor runs the
 * structural parser and loads error markers, diagnostics with their fix-its, optional debug-info
 * outlines, code quotes and annotations, storing most of them in readonly fields. Later edits do
 * not re-parse: ApplyEdit feeds positionTracker and shifts lineBlocks, and the query methods pass
 * incoming coordinates through positionTracker before reading the stored data. Most methods lock
 * syncRoot around errorMarkers, positionTracker and the lineBlocks cursor. NavigatorProvider,
 * CatalogInfo, lineOffsets and cachedEngine are built lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine;
using CppEngine.Outlining;
using CppLanguageService;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio;
using GalleRio.GUI;
using VisualGDB.Backend.Annotations.Public;

internal class CppFileInsights
{
	/// <summary>
	/// One entry per cached diagnostic, in the same order, carrying the fix-its resolved for this
	/// file; null when the cache had no diagnostics.
	/// </summary>
	public readonly DiagnosticEntry[] DiagnosticEntries;
	/// <summary>
	/// When set, GetErrorRecords produces no diagnostic records, though it still runs the
	/// range-extension and smart-tag steps on the empty list.
	/// </summary>
	public bool IsDisabled;
	private readonly no3 positionTracker = new no3();
	/// <summary>
	/// Lock object for errorMarkers, positionTracker and the lineBlocks cursor (cachedBlock,
	/// cachedBlockStart).
	/// </summary>
	private object syncRoot = new object();
	public readonly gm DebugInfo;
	private readonly string filePath;
	private readonly zw jumpContext;
	public readonly dc1 sourceText;
	public readonly yz2 CodeMapper;
	public CodeQuote[] CodeQuotes;
	public readonly tk2[] Outlines;
	public readonly pc2 AnnotationSet;
	public readonly l12[] Regions;
	private readonly LinkedList<g62> lineBlocks;
	private readonly k2[] outlineNodes;
	private readonly kp.o[] parsedItems;
	private readonly kp.m[] parsedGroups;
	private readonly byte[] engineData;
	private ve3 parseContext;
	/// <summary>
	/// Markers keyed by coordinates computed against sourceText at load time; GetErrorAt translates
	/// caller coordinates through positionTracker before looking up.
	/// </summary>
	private Dictionary<SourceCoordinates, x93> errorMarkers = new Dictionary<SourceCoordinates, x93>();
	/// <summary>
	/// Cursor into lineBlocks reused by FindBlock so that ascending lookups do not rescan from the
	/// head; cachedBlockStart is the absolute start of cachedBlock.
	/// </summary>
	private LinkedListNode<g62> cachedBlock;
	private int cachedBlockStart;
	/// <summary>
	/// Lazily built per-line start offsets into sourceText.n, used only by CoordinatesToOffset.
	/// </summary>
	private int[] lineOffsets;
	public readonly string[] ExtraTags;
	public readonly byte[] Checksum;
	private readonly CppLanguageServiceSettings settings;
	private jg1.a catalogInfo;
	private jg1 navigatorProvider;
	private z2 cachedEngine;

	public CppFileInsights(gi3 workspace, string filePath, dc1 sourceText, ParsedTranslationUnit.ParseResults cacheData, bool parseOption, zw jumpContext, wq3.a log)
	{
		settings = workspace.x3.Settings;
		this.sourceText = sourceText;
		this.filePath = filePath;
		this.jumpContext = jumpContext;
		// sourceText must already be assigned here, because LoadErrorMarkers converts marker
		// offsets against it.
		LoadErrorMarkers(cacheData.ColorizeResults);
		ClangEngineTuningInfo tuning = ClangEngineTuningInfo.Load(pc1.h3());
		// Rule IDs are split on ';' with empty parts dropped, so "R1;;R2" yields {R1, R2}; an
		// empty set becomes null so the filter below keeps every rule with a non-null ID.
		HashSet<string> ignoredRuleIds = (settings.CodeExplorer.DisabledCommentRules ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet<string>(null);
		if (ignoredRuleIds.Count == 0)
			ignoredRuleIds = null;

		StructuralParserSettings parserSettings = default(StructuralParserSettings);
		string taskKeywords = settings.Comments.TaskKeywords ?? "";
		parserSettings.TODOKeywords = taskKeywords.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		parserSettings.DefineGroupingThreshold = settings.CodeExplorer.DefineGroupingThreshold;
		parserSettings.IncludeGroupingThreshold = settings.CodeExplorer.IncludeGroupingThreshold;
		// A rule survives only if its ID is non-null and not in ignoredRuleIds; with
		// ignoredRuleIds null the Contains test yields null, which is not true, so the rule is
		// kept.
		parserSettings.CommentGroupingRules = tuning.CommentGroupingRules?.ArrayWhere(rule => rule.ID != null && ignoredRuleIds?.Contains(rule.ID) != true);

		// FilePath reads filePath, so the assignment above must come before this call.
		kp.f parseResult = kp.h(FilePath, sourceText, cacheData, parseOption, parserSettings, (hz)parseContext);
		Regions = parseResult.c;
		lineBlocks = parseResult.b;
		outlineNodes = parseResult.e;
		parsedItems = parseResult.d;
		parsedGroups = parseResult.a;
		engineData = cacheData.InferenceData;
		DiagnosticEntries = BuildDiagnosticEntries(sourceText, cacheData.Diagnostics, filePath);
		ExtraTags = cacheData.Names;

		// A failure in this block is logged and the remaining debug-derived fields keep whatever
		// was set before the throw; for example, DebugInfo can be set while Outlines is null.
		if (cacheData.DebugBlock != null)
		{
			try
			{
				DebugInfo = gm.r(cacheData.DebugBlock);
				Outlines = np1.c(DebugInfo, sourceText, parseContext);
				if (DebugInfo.s != null)
					CodeMapper = new yz2(sourceText, DebugInfo, this);
				// Outline adjustment runs only when DebugInfo.x, the parsed outline nodes and the
				// AdjustFunctionOutlining setting are all present.
				if (DebugInfo.x != null && outlineNodes != null && settings.Other.AdjustFunctionOutlining)
					kp.r(outlineNodes, Outlines);
			}
			catch (Exception ex)
			{
				log.f_2(ex, "while trying to parse advanced RDB info block");
			}
		}

		// Each quote becomes one CodeQuote holding the full text of the line that contains its
		// offset; any exception drops all quotes and leaves CodeQuotes null.
		if (cacheData.Quotes != null)
		{
			try
			{
				ParsedTranslationUnit.s quoteData = ParsedTranslationUnit.ReadQuotes(cacheData.Quotes);
				if (quoteData?.a != null)
				{
					List<CodeQuote> quotes = new List<CodeQuote>();
					foreach (dj.s3 location in quoteData.a)
					{
						dc1 text;
						// Locations for which dj.j1 with filePath holds read from the already
						// loaded sourceText; others are fetched through workspace.b1.
						if (dj.j1(location.a, filePath))
							text = sourceText;
						else
							text = workspace.b1(location.a);

						int lineStart = text.j(location.b);
						// Walks back to just after the previous '\n', which gives the start of the
						// line holding the offset.
						for (; lineStart > 0; lineStart--)
						{
							if (text.r[lineStart - 1] == '\n')
								break;
						}

						int lineEnd = lineStart;
						// Walks forward to the first '\r' or '\n', so the line content excludes
						// the terminator of both CRLF and LF lines.
						for (; lineEnd < text.r.Length; lineEnd++)
						{
							if (text.r[lineEnd] == '\r' || text.r[lineEnd] == '\n')
								break;
						}

						string lineContent = text.r.Substring(lineStart, lineEnd - lineStart);
						// Counts '\n' characters from lineStart back to index 0, giving a
						// zero-based number: a quote on the third line, with two newlines before
						// it, gets 2.
						int lineNumber = 0;
						for (int pos = lineStart; pos >= 0; pos--)
						{
							if (text.r[pos] == '\n')
								lineNumber++;
						}

						quotes.Add(new CodeQuote { FileName = location.a, LineContent = lineContent, LineNumber = lineNumber });
					}
					CodeQuotes = quotes.ToArray();
				}
			}
			catch
			{
			}
		}

		// Annotations are built only when the debug info has its x table and the
		// EnableCodeAnnotations setting is on; failures are logged and AnnotationSet stays null.
		if (DebugInfo?.x != null && settings.CodeJumps.EnableCodeAnnotations)
		{
			try
			{
				AnnotationSet = BuildAnnotations(workspace);
			}
			catch (Exception ex)
			{
				log.f_2(ex, "while trying to build code annotations");
			}
		}

		Checksum = cacheData.Payload;
	}

	/// <summary>
	/// Expects DebugInfo to be non-null. Returns default(qd2.h) when the address has no entry kind,
	/// no resolvable location, or a kind that IsCompatibleWithCodeJumps rejects for the given
	/// strictness.
	/// </summary>
	public qd2.h GetJumpTarget(uint address, bool strict)
	{
		gm.b entry = DebugInfo.i(address);
		if (entry.f == default(lb3))
			return default(qd2.h);

		gm.w location = DebugInfo.t(address);
		if (location.f() == null)
			return default(qd2.h);

		if (!CppLanguageServiceObject.IsCompatibleWithCodeJumps(settings, entry.f, strict))
			return default(qd2.h);

		return new qd2.h(location, jumpContext, address, filePath, entry.f);
	}

	private pc2 BuildAnnotations(gi3 workspace)
	{
		List<np1.f<int, ICodeAnnotation>> annotations = new List<np1.f<int, ICodeAnnotation>>();
		// Records with c set are skipped, and a record is kept only if its non-strict jump target
		// has both ki and b set; it is keyed by its offset record.e.
		foreach (gm.y.e record in DebugInfo.x.d)
		{
			if (!record.c)
			{
				qd2.h target = GetJumpTarget(record.f, false);
				if (target.ki && target.b)
					annotations.Add(new np1.f<int, ICodeAnnotation>(record.e, new ae(workspace, target)));
			}
		}

		// np1.e pairs each offset with a SourceCoordinates key, which becomes the annotation's
		// Location.
		return new pc2(np1.e<ICodeAnnotation>(sourceText, annotations)
			.Select(entry => new CodeAnnotationRecord { Location = entry.a.Key, Annotation = entry.b })
			.ToList());
	}

	/// <summary>
	/// Builds one entry per diagnostic and then attaches resolved fix-its. Offsets from every
	/// fix-it are batched into one np1.e call and written back into each PendingFixRange, and a fix
	/// is kept only if all of its positions resolved. SourceIndex indexes entries, which relies on
	/// entries lining up with diagnostics.
	/// </summary>
	private static DiagnosticEntry[] BuildDiagnosticEntries(dc1 text, dj.s2[] diagnostics, string filePath)
	{
		if (diagnostics == null)
			return null;

		List<np1.f<int, RangeBoundary>> boundaries = new List<np1.f<int, RangeBoundary>>();
		List<PendingFixRange> ranges = new List<PendingFixRange>();
		DiagnosticEntry[] entries = t81.q1<dj.s2, DiagnosticEntry>(diagnostics, diagnostic => new DiagnosticEntry { Diagnostic = diagnostic.a });

		for (int index = 0; index < diagnostics.Length; index++)
		{
			if (diagnostics[index].b == null)
				continue;

			// Diagnostics without fix-it data, or whose data reads as null, keep empty fix lists.
			DiagnosticFixIt[] fixIts = DiagnosticFixIt.Read(diagnostics[index].b);
			if (fixIts == null)
				continue;

			foreach (DiagnosticFixIt fixIt in fixIts)
			{
				// Fix-its that target other files are ignored.
				if (!dj.j1(fixIt.File, filePath))
					continue;

				PendingFixRange range = new PendingFixRange { SourceIndex = index, Record = fixIt };
				// Each fix-it adds an opening and a closing boundary for its own range; for
				// example, Offset 40 and Length 3 add boundaries at 40 and 43.
				boundaries.Add(new np1.f<int, RangeBoundary>(fixIt.Offset, new RangeBoundary { Entry = range, IsStart = true, IsOpening = true }));
				boundaries.Add(new np1.f<int, RangeBoundary>(fixIt.Offset + fixIt.Length, new RangeBoundary { Entry = range, IsStart = true }));

				if (fixIt.MovedFromFile != null && fixIt.MovedFromOffset != -1)
				{
					// A moved-from range in another file skips ranges.Add, so the whole fix-it is
					// dropped even though its own-range boundaries were already added.
					if (!dj.j1(fixIt.MovedFromFile, filePath))
						continue;

					boundaries.Add(new np1.f<int, RangeBoundary>(fixIt.MovedFromOffset, new RangeBoundary { Entry = range, IsStart = false, IsOpening = true }));
					boundaries.Add(new np1.f<int, RangeBoundary>(fixIt.MovedFromOffset + fixIt.MovedLength, new RangeBoundary { Entry = range, IsStart = false }));
				}

				ranges.Add(range);
			}
		}

		foreach (np1.f<KeyValuePair<SourceCoordinates, int>, RangeBoundary> located in np1.e<RangeBoundary>(text, boundaries))
		{
			// IsStart marks the fix-it's own range (Offset, Offset+Length); the other pair (MovedFromOffset, MovedFromOffset+MovedLength) is the
			// moved-from range. Index 0 holds the opening offset and index 1 the closing offset.
			SourceCoordinates[] positions = located.b.IsStart ? located.b.Entry.EndPositions : located.b.Entry.BeginPositions;
			positions[located.b.IsOpening ? 0 : 1] = located.a.Key;
		}

		foreach (PendingFixRange range in ranges)
		{
			// Unresolved own-range positions drop the fix.
			if (!range.EndPositions[0].Valid || !range.EndPositions[1].Valid)
				continue;

			hw1 span = new hw1(range.EndPositions[0], range.EndPositions[1]);
			FixIt fix;
			// A fix with MovedFromFile set but MovedFromOffset -1 added no moved-from boundaries,
			// so its BeginPositions stay invalid and the check below drops it.
			if (range.Record.MovedFromFile != null)
			{
				if (!range.BeginPositions[0].Valid || !range.BeginPositions[1].Valid)
					continue;

				// The moved-from range becomes TargetSpan and its text MovedText; the own range's
				// text becomes Replacement.
				fix = new FixIt.MoveFixIt(new hw1(range.BeginPositions[0], range.BeginPositions[1]), span, text.h(range.Record.MovedFromOffset, range.Record.MovedLength), text.h(range.Record.Offset, range.Record.Length));
			}
			else
			{
				fix = new FixIt.TextFixIt(span, text.h(range.Record.Offset, range.Record.Length), range.Record.Replacement);
			}

			// Record.IsSecondary sends the fix into AdditionalFixes; all others go into PrimaryFixes. Only
			// PrimaryFixes decides whether a fix-it smart tag is offered.
			if (range.Record.IsSecondary)
			{
				// entries holds structs, so indexing the array element modifies it in place; lists
				// are created on first use, so null means no fixes of that kind.
				if (entries[range.SourceIndex].AdditionalFixes == null)
					entries[range.SourceIndex].AdditionalFixes = new List<FixIt>();
				entries[range.SourceIndex].AdditionalFixes.Add(fix);
			}
			else
			{
				if (entries[range.SourceIndex].PrimaryFixes == null)
					entries[range.SourceIndex].PrimaryFixes = new List<FixIt>();
				entries[range.SourceIndex].PrimaryFixes.Add(fix);
			}
		}

		return entries;
	}

	/// <summary>
	/// At each coordinate only one marker is stored. A later marker replaces an earlier one at the
	/// same position only if its table priority is not lower; kinds outside the table always
	/// replace, and unlisted kinds in range get 0.
	/// </summary>
	private void LoadErrorMarkers(x93[] markers)
	{
		// A null array clears the existing markers instead of leaving stale ones.
		if (markers == null)
		{
			lock (syncRoot)
			{
				errorMarkers.Clear();
			}
			return;
		}

		List<np1.f<int, x93>> offsets = new List<np1.f<int, x93>>();
		foreach (x93 marker in markers)
			offsets.Add(new np1.f<int, x93>(marker.b, marker));

		List<np1.f<KeyValuePair<SourceCoordinates, int>, x93>> located = np1.e<x93>(sourceText, offsets);
		SourceCoordinates lastPosition = SourceCoordinates.Invalid;
		int lastPriority = 0;
		// Kind-indexed priority table; for example, kind 1 (priority 1) followed at the same
		// position by kind 0 (priority -1) keeps the kind 1 marker.
		int[] priorities = new int[32];
		priorities[22] = -1;
		priorities[0] = -1;
		priorities[1] = 1;
		priorities[17] = 2;
		priorities[16] = 3;
		priorities[8] = 100;

		lock (syncRoot)
		{
			foreach (np1.f<KeyValuePair<SourceCoordinates, int>, x93> entry in located)
			{
				// The priority baseline resets to int.MinValue whenever the coordinate changes, so
				// the first marker at a new position is always stored.
				if (entry.a.Key != lastPosition)
				{
					lastPosition = entry.a.Key;
					lastPriority = int.MinValue;
				}

				int kind = (int)entry.b.a;
				if (kind >= 0 && kind < priorities.Length)
				{
					int priority = priorities[kind];
					if (priority < lastPriority)
						continue;
					lastPriority = priority;
				}

				errorMarkers[entry.a.Key] = entry.b;
			}
		}
	}

	public bool TryResolveCoordinates(ref SourceCoordinates coordinates, no3.i mode)
	{
		lock (syncRoot)
		{
			// Returns the tracker's success flag; the ref argument carries the translated
			// coordinates back.
			return positionTracker.t(ref coordinates, false, mode);
		}
	}

	/// <summary>
	/// Unlike TryResolveCoordinates, this uses positionTracker.u and leaves coordinates untouched
	/// when the result is invalid.
	/// </summary>
	public bool TryResolveValid(ref SourceCoordinates coordinates, no3.i mode)
	{
		lock (syncRoot)
		{
			SourceCoordinates resolved = positionTracker.u(coordinates, mode, false, false);
			if (!resolved.Valid)
				return false;
			coordinates = resolved;
			return true;
		}
	}

	public List<np1.f<KeyValuePair<SourceCoordinates, int>, TData>> ConvertToLocations<TData>(List<np1.f<int, TData>> offsets)
	{
		return np1.e<TData>(sourceText, offsets);
	}

	/// <summary>
	/// Builds folding regions from outline nodes whose t() holds, labelled by e_2() or "..." when
	/// that is null. A region is dropped when either end fails to resolve through TryResolveValid;
	/// the nested lock is the same Monitor and is reentrant.
	/// </summary>
	public List<kj.p> GetOutlinedRegions()
	{
		lock (syncRoot)
		{
			List<kj.p> result = new List<kj.p>();
			FoldingOptions options = new FoldingOptions { CollapseToDefinitionsAffectsComments = settings.Other.CollapseToDefinitionsAffectsComments };
			foreach (k2 node in outlineNodes.EnsureNotNull())
			{
				if (!node.t())
					continue;

				kj.p region = new kj.p { c = node.e_2() ?? "...", d = node.f(options) };
				SourceCoordinates start = node.u.g;
				SourceCoordinates end = node.p.g;
				if (TryResolveValid(ref start, default(no3.i)) && TryResolveValid(ref end, default(no3.i)))
				{
					region.b = um1.g(new hw1(start, end));
					result.Add(region);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Produces editor error records from DiagnosticEntries and then attaches smart tags. Failures
	/// in range extension or tag building are logged and the records are still returned.
	/// </summary>
	public gc3[] GetErrorRecords(p22 session, v51 environment, IVsTextLines textLines)
	{
		List<gc3> records = new List<gc3>();
		if (DiagnosticEntries != null && !session.q4 && !IsDisabled)
		{
			foreach (DiagnosticEntry entry in DiagnosticEntries)
			{
				ParserDiagnostic diagnostic = entry.Diagnostic;
				string path = CppLanguageServiceObject.GetPathWithCorrectCasing(diagnostic.File);
				// Diagnostic line and column are 1-based and converted to 0-based; the span stays
				// default when the corrected path is empty.
				SourceCoordinates position = new SourceCoordinates(diagnostic.Line - 1, diagnostic.Column - 1);
				TextSpan span = default(TextSpan);
				if (!string.IsNullOrEmpty(path))
					span = um1.g(new hw1(position, position));

				x72 severity;
				string prefix = "";
				switch (diagnostic.Severity)
				{
					case DiagnosticSeverity.Fatal:
						severity = x72.d;
						prefix = "Error: ";
						break;
					case DiagnosticSeverity.Error:
						severity = x72.e;
						prefix = "Error: ";
						break;
					case DiagnosticSeverity.Warning:
						severity = x72.a;
						prefix = "Warning: ";
						break;
					case DiagnosticSeverity.Note:
						severity = x72.b;
						break;
					default:
						// Severities outside the four handled cases produce no record.
						continue;
				}

				records.Add(new gc3
				{
					d = path,
					e = "[Clang IntelliSense] " + prefix + diagnostic.Message,
					f = span,
					b = severity,
					g = entry,
					a = diagnostic.Code & 0xFFFFFF,
					c = (uint)diagnostic.Code >> 24
				});
			}
		}

		try
		{
			c6.f(records, filePath, sourceText, session.x1);
		}
		catch (Exception ex)
		{
			session.b.f_2(ex, "while trying to extend error record ranges");
		}

		gc3[] result = records.ToArray();
		IVsTextStream textStream = textLines as IVsTextStream;
		hr3 tagSink = session.m_2 as hr3;
		if (tagSink != null && textStream != null)
		{
			try
			{
				List<IStaticSmartTag> tags = new List<IStaticSmartTag>();
				// Only records for this file get smart tags; their spans are first translated
				// through positionTracker and left as is if either end fails.
				for (int i = 0; i < result.Length; i++)
				{
					if (!dj.j1(result[i].d, filePath))
						continue;

					SourceCoordinates start = new SourceCoordinates(result[i].f.iStartLine, result[i].f.iStartIndex);
					SourceCoordinates end = new SourceCoordinates(result[i].f.iEndLine, result[i].f.iEndIndex);
					if (TryResolveValid(ref start, default(no3.i)) && TryResolveValid(ref end, default(no3.i)))
						result[i].f = um1.g(new hw1(start, end));

					string[] lines = sourceText.r.Split(new char[] { '\n' });
					uu2 lineFix = uu2.g(result[i], session, environment, lines);
					v6 extraFix = u53.k(result[i], session, environment, lines);

					DiagnosticEntry entry = default(DiagnosticEntry);
					if (result[i].g is DiagnosticEntry)
						entry = (DiagnosticEntry)result[i].g;

					List<IStaticSmartTag> entryTags = new List<IStaticSmartTag>();
					if (!string.IsNullOrEmpty(entry.Diagnostic.WarningOption))
						entryTags.Add(new r22(result[i], entry, textLines, textStream, entry.Diagnostic.WarningOption, session.x1, this));
					if (entry.PrimaryFixes != null || lineFix != null || extraFix != null)
						entryTags.Add(new jt1(result[i], entry, textLines, textStream, this, new v6[] { lineFix, extraFix }));

					// A single tag is added directly, and several are wrapped together in one b31.
					if (entryTags.Count == 1)
						tags.Add(entryTags[0]);
					else if (entryTags.Count > 1)
						tags.Add(new b31(entryTags.ToArray()));
				}
				// Receives the collected list even when it is empty.
				tagSink.e(tags);
			}
			catch (Exception ex)
			{
				session.b.f_2(ex, "while trying to build smart tags for FixIt-s");
			}
		}

		return result;
	}

	/// <summary>
	/// Blocks are stored relatively: Value.a is the gap after the previous block and Value.b is the
	/// block length. With blocks (a=2, b=3) and (a=4, b=1), the first starts at 2 and the second at
	/// 2+3+4=9. Returns the last block starting at or before line, or the first block when line
	/// precedes it.
	/// </summary>
	private LinkedListNode<g62> FindBlock(int line)
	{
		if (lineBlocks == null || lineBlocks.Count == 0)
			return null;

		// Restarts from the head only when moving backwards; forward lookups continue from the
		// cursor.
		if (cachedBlock == null || line < cachedBlockStart)
		{
			cachedBlock = lineBlocks.First;
			cachedBlockStart = cachedBlock.Value.a;
		}

		while (cachedBlock.Next != null && line >= cachedBlockStart + cachedBlock.Value.b + cachedBlock.Next.Value.a)
		{
			cachedBlockStart += cachedBlock.Value.b + cachedBlock.Next.Value.a;
			cachedBlock = cachedBlock.Next;
		}

		return cachedBlock;
	}

	/// <summary>
	/// True when offset falls inside its block. With the blocks above, 3 gives relative 1 &lt; 3
	/// and is covered, while 6 gives relative 4 &gt;= 3 and is not.
	/// </summary>
	public bool IsOffsetCovered(int offset)
	{
		lock (syncRoot)
		{
			try
			{
				LinkedListNode<g62> block = FindBlock(offset);
				if (block == null)
					return false;
				int relative = offset - cachedBlockStart;
				return relative >= 0 && relative < block.Value.b;
			}
			catch
			{
				return false;
			}
		}
	}

	public void ApplyEdit(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		lock (syncRoot)
		{
			// Blocks are shifted only when the edit changes the line count; positionTracker
			// records every edit.
			if (oldEnd.Line != newEnd.Line)
				ShiftBlocks(start.Line, oldEnd.Line, newEnd.Line - oldEnd.Line);
			positionTracker.o(start, oldEnd, newEnd);
		}
	}

	/// <summary>
	/// Applies a line delta from an edit spanning startLine..endLine. An edit before a block
	/// changes only that block's gap, since later starts are relative. An edit inside one block
	/// resizes it. A block that the edit only partly overlaps is removed, and its gap and length
	/// fold into the next block's gap so that later starts do not move.
	/// </summary>
	private void ShiftBlocks(int startLine, int endLine, int delta)
	{
		LinkedListNode<g62> node = FindBlock(startLine);
		if (node == null)
			return;

		int blockStart = cachedBlockStart;
		// Starts change after this edit, so the cursor is reset and the next FindBlock rescans
		// from the head.
		cachedBlockStart = 0;
		cachedBlock = null;

		while (node != null)
		{
			int firstLine = blockStart;
			int lastLine = blockStart + node.Value.b - 1;
			if (endLine < firstLine)
			{
				g62 shifted = node.Value;
				shifted.a += delta;
				node.Value = shifted;
				return;
			}

			if (startLine > lastLine)
			{
				blockStart += node.Value.b;
				node = node.Next;
				if (node != null)
					blockStart += node.Value.a;
			}
			else
			{
				if (startLine >= firstLine && startLine <= lastLine && endLine >= firstLine && endLine <= lastLine)
				{
					g62 resized = node.Value;
					resized.b += delta;
					node.Value = resized;
					return;
				}

				LinkedListNode<g62> removed = node;
				int removedSpan = node.Value.a + node.Value.b;
				blockStart += node.Value.b;
				node = node.Next;
				if (node != null)
				{
					blockStart += node.Value.a;
					g62 merged = node.Value;
					merged.a += removedSpan;
					node.Value = merged;
				}
				lineBlocks.Remove(removed);
			}
		}
	}

	public x93 GetErrorAt(SourceCoordinates coordinates)
	{
		lock (syncRoot)
		{
			// Returns default(x93) when the coordinates cannot be translated or no marker was
			// stored at the result.
			if (!positionTracker.t(ref coordinates, false, default(no3.i)))
				return default(x93);

			x93 marker;
			errorMarkers.TryGetValue(coordinates, out marker);
			return marker;
		}
	}

	public SourceCoordinates ResolveCoordinates(SourceCoordinates coordinates, no3.i mode)
	{
		lock (syncRoot)
		{
			return positionTracker.u(coordinates, mode, true, false);
		}
	}

	/// <summary>
	/// Converts one offset against the original sourceText, then maps the result forward through
	/// positionTracker; returns Invalid when the conversion yields nothing.
	/// </summary>
	public SourceCoordinates OffsetToCoordinates(int offset)
	{
		List<np1.f<int, int>> offsets = new List<np1.f<int, int>>();
		offsets.Add(new np1.f<int, int>(offset, 0));
		List<np1.f<KeyValuePair<SourceCoordinates, int>, int>> located = np1.e<int>(sourceText, offsets);
		if (located == null || located.Count == 0)
			return SourceCoordinates.Invalid;

		return ResolveCoordinates(located[0].a.Key, no3.i.Forward);
	}

	public string FilePath
	{
		get { return filePath; }
	}

	public jg1.a CatalogInfo
	{
		get
		{
			// Computed only once NavigatorProvider exists; until then it stays null and is retried
			// on each access.
			if (catalogInfo == null)
			{
				jg1 provider = NavigatorProvider;
				if (provider != null)
					catalogInfo = provider.d(sourceText);
			}
			return catalogInfo;
		}
	}

	public jg1 NavigatorProvider
	{
		get
		{
			// Created only when jg1.i accepts DebugInfo; otherwise null is returned and the check
			// runs again on the next access.
			if (navigatorProvider == null && jg1.i(DebugInfo))
				navigatorProvider = new jg1(DebugInfo, Outlines);
			return navigatorProvider;
		}
	}

	/// <summary>
	/// Reuses the cached engine only when it was built for the same mode; any other mode replaces
	/// it. Returns null, leaving the cache unchanged, when there is no NavigatorProvider.
	/// </summary>
	public z2 GetEngine(CodeEngineOptions mode)
	{
		if (cachedEngine != null && cachedEngine.d == mode)
			return cachedEngine;

		kp.o[] items = parsedItems;
		// Flag bit 4 adds inferred types to the items; any failure falls back to the plain
		// parsedItems.
		if (((int)mode & 4) != 0 && items != null)
		{
			try
			{
				TypeInferenceData cachedData = cv2.f<TypeInferenceData>(engineData, 0, default(t4.d));
				items = OutlineTypeAnnotator.AddInferredTypes(filePath, parsedItems, cachedData, (hz)parseContext);
			}
			catch
			{
			}
		}

		if (NavigatorProvider != null)
		{
			cachedEngine = new z2(NavigatorProvider, outlineNodes, items, parsedGroups, mode, (hz)parseContext);
			return cachedEngine;
		}

		return null;
	}

	/// <summary>
	/// Returns -1 when translation fails or the line lies past the table. Otherwise it advances
	/// from the line's start offset by ji1.k of each character, once per CharOffset, stopping at
	/// the end of sourceText.n.
	/// </summary>
	internal int CoordinatesToOffset(SourceCoordinates coordinates, no3.i mode)
	{
		if (!positionTracker.t(ref coordinates, false, mode))
			return -1;

		if (lineOffsets == null)
			lineOffsets = ji1.m(sourceText.n);

		if (lineOffsets == null || coordinates.Line >= lineOffsets.Length)
			return -1;

		int offset = lineOffsets[coordinates.Line];
		for (int i = 0; i < coordinates.CharOffset; i++)
		{
			if (offset >= sourceText.n.Length)
				break;
			offset += ji1.k(sourceText.n[offset]);
		}
		return offset;
	}

	/// <summary>
	/// Handles only this file's path; on success the offset becomes targetText's offset for the
	/// same coordinates, and on failure it is unchanged.
	/// </summary>
	public bool TryMapOffset(string path, ref int offset, dc1 targetText)
	{
		if (!dj.j1(path, filePath))
			return false;

		SourceCoordinates coordinates = OffsetToCoordinates(offset);
		if (!coordinates.Valid)
			return false;

		offset = targetText.f(coordinates);
		return true;
	}

	public override string ToString()
	{
		return base.ToString();
	}

	/// <summary>
	/// Span is the range in this file where the fix applies.
	/// </summary>
	public abstract class FixIt
	{
		public readonly hw1 Span;

		protected FixIt(hw1 span)
		{
			Span = span;
		}

		public class TextFixIt : FixIt
		{
			public readonly string OldText;
			public readonly string NewText;

			public TextFixIt(hw1 span, string oldText, string newText)
				: base(span)
			{
				OldText = oldText;
				NewText = newText;
			}

			/// <summary>
			/// Chooses a label: empty NewText gives "Remove", so both empty gives "Remove ''"; Old
			/// "vector" with New "std::vector" gives "std::vector" alone; empty OldText gives
			/// "Insert"; otherwise "Replace".
			/// </summary>
			public override string ToString()
			{
				if (string.IsNullOrEmpty(NewText))
					return string.Format("Remove '{0}'", OldText);
				if (NewText.EndsWith("::" + OldText))
					return NewText;
				if (string.IsNullOrEmpty(OldText))
					return string.Format("Insert '{0}'", NewText);
				return string.Format("Replace '{0}' with '{1}'", OldText, NewText);
			}
		}

		public class MoveFixIt : FixIt
		{
			public readonly hw1 TargetSpan;
			public readonly string MovedText;
			public readonly string Replacement;

			public MoveFixIt(hw1 targetSpan, hw1 span, string movedText, string replacement)
				: base(span)
			{
				TargetSpan = targetSpan;
				MovedText = movedText;
				Replacement = replacement;
			}

			/// <summary>
			/// Replacement is the text at Span and MovedText the text at TargetSpan, so the label
			/// reads "Replace '&lt;text at Span&gt;' with '&lt;moved text&gt;'".
			/// </summary>
			public override string ToString()
			{
				if (string.IsNullOrEmpty(Replacement))
					return string.Format("Move '{0}'", MovedText);
				return string.Format("Replace '{0}' with '{1}'", Replacement, MovedText);
			}
		}
	}

	/// <summary>
	/// Collects resolved positions for one fix-it: EndPositions for its own range and
	/// BeginPositions for the moved-from range, each starting as Invalid until a boundary fills it.
	/// </summary>
	private class PendingFixRange
	{
		public int SourceIndex;
		public DiagnosticFixIt Record;
		public SourceCoordinates[] BeginPositions = new SourceCoordinates[] { SourceCoordinates.Invalid, SourceCoordinates.Invalid };
		public SourceCoordinates[] EndPositions = new SourceCoordinates[] { SourceCoordinates.Invalid, SourceCoordinates.Invalid };
	}

	/// <summary>
	/// Entry is the fix-it the boundary belongs to; IsStart chooses the own range over the
	/// moved-from range, and IsOpening chooses the first position over the second.
	/// </summary>
	private struct RangeBoundary
	{
		public PendingFixRange Entry;
		public bool IsStart;
		public bool IsOpening;
	}

	/// <summary>
	/// A struct, so copies share the same fix lists; a null list means that kind has no fixes.
	/// </summary>
	public struct DiagnosticEntry
	{
		public ParserDiagnostic Diagnostic;
		public List<FixIt> AdditionalFixes;
		public List<FixIt> PrimaryFixes;
	}
}
