/*
 * Holds the editor-side state for one open C or C++ file and connects editor events to the project
 * backend. The constructor picks a master translation unit at once if the lookup worker already
 * has one; otherwise it uses an interim unit and polls the worker on a UI timer until a better one
 * arrives. Parse results live in currentResult behind resultLock. ReportChange records edits into
 * pendingChanges while a reparse runs, and ReparseSource replays them onto the new result before
 * swapping it in. Typing, formatting, navigation, smart-tag and code-map handlers read the cached
 * result through AcquireParseResult or GetOrParse, and they format with clang-format when a config
 * exists or with the built-in SmartIndenter otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using MeldeTia.Tools;
using Dravidor.LanguageServices.Interfaces;
using VisualGDB.Backend.AdvancedAnalysis;
using KeywordCategory = CharClassifier.KeywordCategory;

partial class SourceFileSession : ISourceFileHandler, IDisposable, ISmartTagSymbolResolver
{
	/// <summary>
	/// Backend for the owning project; nearly every query, parse and navigation call in this class
	/// goes through it.
	/// </summary>
	private ProjectJalsaVioBackend backend;
	private readonly CppLanguageServiceObject hostObject;
	private readonly string projectFile;
	private readonly string filePath;
	private readonly AutoPairHandler autoPairHandler;
	public readonly EngineLogger.ILogScope CodeCompletionLog;
	public readonly EngineLogger.ILogScope FileOperationsLog;
	public readonly EngineLogger.ILogScope FormattingLog;
	public readonly EngineLogger.ILogScope SmartTagsLog;
	public readonly EngineLogger.ILogScope CodeMapLog;
	/// <summary>
	/// Master-unit lookup still running in the background; read and replaced only under lookupLock,
	/// and null once its result has been applied or it was aborted.
	/// </summary>
	private LookupWorker pendingLookup;
	/// <summary>
	/// UI-thread timer that polls pendingLookup; created by BeginLookup and stopped once a lookup
	/// result has been applied.
	/// </summary>
	private System.Windows.Forms.Timer lookupTimer;
	/// <summary>
	/// Set from the backend's index check on the master unit; cleared whenever a new lookup starts,
	/// and exposed inverted through IsNotDetached.
	/// </summary>
	private bool detachedSource;
	/// <summary>
	/// Reported by the lookup worker together with the master unit; IsOrphanSource combines it with
	/// the unit having no source file.
	/// </summary>
	private bool startedWithoutMasterTU;
	/// <summary>
	/// Shared, disposable reference to the latest parse; always read and swapped under resultLock,
	/// and disposed outside the lock once detached.
	/// </summary>
	private SearchEngineHandle.HandleReference currentResult;
	private readonly SmartTagManager smartTagManager;
	private readonly AnnotationCache annotationCache;
	public readonly ProcessedTypeRegistry changeTracker;
	/// <summary>
	/// Node by which the host tracks this session among open files; handed back to the host on
	/// activation and on Dispose.
	/// </summary>
	private readonly LinkedListNode<SourceFileSession> openFilesNode;
	/// <summary>
	/// Null when no formatter config could be created; every formatting path then falls back to the
	/// built-in indenter.
	/// </summary>
	private readonly ProjectJalsaVioBackend.ClangFormatConfig clangFormat;
	private RefactorScriptTagProvider refactorScriptProvider;
	private bool disposed;
	/// <summary>
	/// Stays null until BeginLookup runs, so Dispose and ReparseSource skip the lookup checks for
	/// files whose master unit was known at once.
	/// </summary>
	private object lookupLock;
	/// <summary>
	/// Line-ending or encoding tip shown above the editor; RefreshTopBarModel keeps an existing
	/// instance rather than creating a new one on every refresh.
	/// </summary>
	private ITopSourceBarModel fixTip;
	private ITopSourceBarModel detachedSourceTip;
	private IDeclarationSearchBarModel searchBarModel;
	/// <summary>
	/// Non-null only between the text snapshot and the result swap in ReparseSource; ReportChange
	/// appends to it so edits made during a parse are not lost.
	/// </summary>
	private List<TextChange> pendingChanges;
	private readonly NavigationBarManager navigationBar;
	/// <summary>
	/// Character set by SetTypedChar; OnBeforeCharTyped swallows exactly one following keystroke of
	/// the same character, then clears it.
	/// </summary>
	private char lastTypedChar;
	private bool linkedRenamesEnabled;
	/// <summary>
	/// Its Revision is read as the file's code page by RefreshTopBarModel, and the encoding tip
	/// writes the UTF-8 code page into it.
	/// </summary>
	private IResettable changeCounter;
	/// <summary>
	/// Updated by every ReportChange; ElapsedMilliseconds measures from it.
	/// </summary>
	private DateTime lastChangeTime = DateTime.Now;
	/// <summary>
	/// Defaults are replaced by the IDE's settings in the constructor and again by every GetTooltip
	/// call.
	/// </summary>
	private int indentSize = 4;
	private bool useTabs = true;
	/// <summary>
	/// Serializes ReparseSource so that two parses never interleave their snapshot, replay and swap
	/// steps.
	/// </summary>
	private readonly object reparseLock = new object();
	/// <summary>
	/// Guards currentResult and pendingChanges; ReportChange, AcquireParseResult, ReparseSource,
	/// Dispose and ResolveTarget all take it.
	/// </summary>
	private readonly object resultLock = new object();
	public int PendingLine = -1;

	public DocumentHandle MasterTU { get; private set; }

	/// <summary>
	/// Builds the per-file helpers and log scopes, reads indentation settings, resolves the master
	/// unit, then sets up the top bar and the formatter; helpers are created first because
	/// RefreshTopBarModel and later handlers use them.
	/// </summary>
	public SourceFileSession(CppLanguageServiceObject hostObject, string projectFile, ProjectJalsaVioBackend backend, string filePath, LookupWorker lookupWorker)
	{
		openFilesNode = new LinkedListNode<SourceFileSession>(this);
		// With bracket insertion turned off no pair handler exists, and every autoPairHandler use
		// below is null-guarded.
		if (hostObject.Settings.TypingAssist.InsertMatchingBrackets)
			autoPairHandler = new AutoPairHandler();
		this.hostObject = hostObject;
		this.projectFile = projectFile;
		this.backend = backend;
		this.filePath = filePath;
		changeTracker = new ProcessedTypeRegistry();
		CodeCompletionLog = hostObject.LogManager.CreateContext(EngineLogger.Component.CodeCompletion, null, false);
		FileOperationsLog = hostObject.LogManager.CreateContext(EngineLogger.Component.FileOperations, null, false);
		FormattingLog = hostObject.LogManager.CreateContext(EngineLogger.Component.Formatting, null, false);
		SmartTagsLog = hostObject.LogManager.CreateContext(EngineLogger.Component.SmartTags, null, false);
		CodeMapLog = hostObject.LogManager.CreateContext(EngineLogger.Component.CodeMap, null, false);
		smartTagManager = new SmartTagManager(hostObject, this, SmartTagsLog);
		annotationCache = new AnnotationCache(this);
		navigationBar = new NavigationBarManager(this);
		// The refactoring tag provider is only created when the host reports an IDE version of 14
		// or above.
		if (hostObject.VSVersion >= 14)
			refactorScriptProvider = new RefactorScriptTagProvider(this, smartTagManager, navigationBar);
		hostObject.ServiceWrapper.GetIndentationSettings(out indentSize, out useTabs);
		FormattingLog.Info2(string.Format("Indentation size: {0}, will insert ", indentSize) + (useTabs ? "tabs" : "spaces"));

		DocumentHandle tu;
		// If the worker already has a result, it becomes the master unit and no polling timer is
		// created.
		if (lookupWorker.TryGetResult(0, out tu, out startedWithoutMasterTU))
		{
			MasterTU = tu;
			detachedSource = backend.IsFileInIndex(tu);
		}
		else
		{
			// Without a ready result the file starts on the backend's unit for its own path, and
			// BeginLookup replaces it once the worker finishes.
			startedWithoutMasterTU = false;
			FileOperationsLog.Log("{0} is not built directly. Looking up for files including it in the background...", new object[] { filePath });
			MasterTU = backend.GetTranslationUnitByPath(filePath);
			BeginLookup(lookupWorker);
		}
		// Top-bar errors are swallowed so that a failed text read does not stop the session from
		// opening.
		try
		{
			RefreshTopBarModel(null);
		}
		catch
		{
		}
		// A formatter failure is only logged; clangFormat then stays null and the built-in
		// indentation code is used everywhere.
		try
		{
			clangFormat = backend.CreateFormattingConfig(filePath);
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to create a code formatting backend");
		}
	}

	/// <summary>
	/// Creates the lock and the polling timer for a lookup worker; RetryMasterLookup calls it again
	/// to restart the search with a fresh worker and a fresh timer.
	/// </summary>
	private void BeginLookup(LookupWorker worker)
	{
		lookupLock = new object();
		detachedSource = false;
		pendingLookup = worker;
		// A Windows Forms timer raises Tick on the UI thread, so OnLookupTimerTick can touch the
		// tip models without marshalling.
		lookupTimer = new System.Windows.Forms.Timer();
		lookupTimer.Tick += OnLookupTimerTick;
		lookupTimer.Enabled = true;
	}

	/// <summary>
	/// Polls the pending lookup; when it has finished, swaps in the new master unit, stops polling,
	/// rebuilds the detached-source tip and, if an older valid unit was replaced, tells the backend
	/// on a worker thread and then marshals OnMasterTUChanged back through the host.
	/// </summary>
	private void OnLookupTimerTick(object sender, EventArgs e)
	{
		try
		{
			DocumentHandle previousMasterTU = default(DocumentHandle);
			DocumentHandle newMasterTU = default(DocumentHandle);
			LookupWorker completedLookup = null;
			// The swap happens under lookupLock so that Dispose cannot abort and dispose the
			// worker while its result is being taken.
			lock (lookupLock)
			{
				bool withoutMasterTU = false;
				// With no pending worker the null-conditional yields null and the check is false,
				// so later ticks change nothing.
				if (pendingLookup?.TryGetResult(0, out newMasterTU, out withoutMasterTU) ?? false)
				{
					startedWithoutMasterTU = withoutMasterTU;
					previousMasterTU = MasterTU;
					MasterTU = newMasterTU;
					completedLookup = pendingLookup;
					pendingLookup = null;
				}
			}

			if (completedLookup != null)
			{
				// The timer is stopped and the worker disposed outside the lock, after
				// pendingLookup was cleared, so no later tick can reach the disposed worker.
				lookupTimer.Enabled = false;
				FileOperationsLog.Log("Found a source file that includes {0}: {1}.", new object[] { filePath, newMasterTU.SourceFile ?? "" });
				((ILookupTask)completedLookup).Dispose();
			}

			// The tip only appears for a detached unit with no including source and when the
			// warning setting is on; its wording depends on whether the path ends in .h or .hpp,
			// compared case-insensitively.
			if (MasterTU.IsDetached() && string.IsNullOrEmpty(MasterTU.SourceFile) && backend.BackendObject.Settings.ErrorReporting.WarnAboutDetachedSources)
				detachedSourceTip = new DetachedSourceTipModel(this, PathUtilities.GetDisplayName(backend?.ProjectPath), filePath.EndsWith(".h", StringComparison.InvariantCultureIgnoreCase) || filePath.EndsWith(".hpp", StringComparison.InvariantCultureIgnoreCase));
			else
				detachedSourceTip = null;

			// Only a replacement of a valid earlier unit is reported; the backend call runs on its
			// own thread so the UI tick does not block, and any failure there is swallowed.
			if (previousMasterTU.IsValid())
			{
				new Thread(() =>
				{
					try
					{
						backend.ReportTuChange(previousMasterTU, filePath);
						ServiceObject.BeginInvoke(new ThreadStart(OnMasterTUChanged));
					}
					catch
					{
					}
				}).Start();
			}
		}
		catch (System.Runtime.Remoting.RemotingException)
		{
			// A remoting failure drops the pending worker, so further ticks find nothing to apply.
			pendingLookup = null;
		}
		catch (Exception ex)
		{
			FileOperationsLog.LogException(ex, "while trying to apply new master TU for " + filePath);
		}
	}

	public SymbolMatch[] GetParserDefinedIdentifiers(string tag, string[] defines)
	{
		return backend.GetSourceFileInfos(MasterTU, tag, defines);
	}

	/// <summary>
	/// Releases everything the session holds, in this order: abort and dispose the lookup, detach
	/// and dispose the parse result, release formatter and timer, notify backend and host, then
	/// dispose the bars; the disposed flag makes a queued ReportParseResults return early.
	/// </summary>
	public void Dispose()
	{
		if (lookupLock != null)
		{
			lock (lookupLock)
			{
				if (pendingLookup != null)
				{
					// Abort and dispose happen under lookupLock so that a concurrent timer tick
					// cannot pick up the result of a worker being torn down.
					pendingLookup.Abort(100);
					((ILookupTask)pendingLookup).Dispose();
					pendingLookup = null;
				}
			}
		}

		SearchEngineHandle.HandleReference result;
		// The result is detached under the lock but disposed outside it, so other threads waiting
		// on resultLock are not held up by the disposal.
		lock (resultLock)
		{
			result = currentResult;
			currentResult = null;
		}

		result?.Dispose();
		clangFormat?.Dispose();
		lookupTimer?.Dispose();
		backend.HandleSourceFileClosed(MasterTU, this);
		hostObject.OnSourceFileClosed(openFilesNode);
		navigationBar?.Dispose();
		((IDisposable)searchBarModel)?.Dispose();
		disposed = true;
	}

	/// <summary>
	/// Posts ScheduleReparse through the host's BeginInvoke instead of calling it on the caller's
	/// thread.
	/// </summary>
	public void ForceReparse()
	{
		ServiceObject.BeginInvoke(new ThreadStart(ScheduleReparse));
	}

	public EngineLogger.ILogScope EngineLog
	{
		get { return backend.ProjectBackendLog; }
	}

	/// <summary>
	/// Builds a completion list for the 0-based position; the log shows 1-based coordinates, and
	/// any exception is logged and then rethrown to the caller.
	/// </summary>
	public ParseResult2 GetCodeCompletionWords(int line, int column, CodeReference provider, bool suggestWordsFromKnownFiles, bool suggestWordsFromPreprocessor, bool filterResults, ProjectJalsaVioBackend.ImmediateCompletionPoint completionPoint)
	{
		try
		{
			ParseResult2 result;
			using (CodeCompletionLog.BeginOperation("Code Completion at {0}:({1},{2})", new object[] { Path.GetFileName(filePath), line + 1, column + 1 }))
				result = backend.CreateCompletionList(MasterTU, filePath, line, column, provider, suggestWordsFromKnownFiles, suggestWordsFromPreprocessor, filterResults, completionPoint);

			// A null list is logged as a warning and still returned, so callers must handle null.
			if (result == null)
				CodeCompletionLog.LogWarning("Code completion yielded a null result", Array.Empty<object>());
			else
				CodeCompletionLog.Log("Code completion yielded {0} suggestions (raw time: {1}/{2}/{3}/{4} msec)", new object[] { result.GetItemCount(), result.Timings.ParseTime, result.Timings.QueryTime, result.Timings.SortTime, result.Timings.FilterTime });

			return result;
		}
		catch (Exception ex)
		{
			CodeCompletionLog.LogException(ex, "while trying to perform code completion");
			throw;
		}
	}

	/// <summary>
	/// Asks the backend for the functions callable at the position; as with completion, failures
	/// are logged and rethrown.
	/// </summary>
	public ArgumentHintResult ListCallableFunctions(int line, int column, ProjectJalsaVioBackend.ImmediateCompletionPoint completionPoint)
	{
		try
		{
			NoOpUtilities.DoNothing();
			ArgumentHintResult result;
			using (CodeCompletionLog.BeginOperation("Function argument hint request at {0}:({1},{2})", new object[] { Path.GetFileName(filePath), line + 1, column + 1 }))
				result = backend.GetArgumentHints(MasterTU, filePath, line, column, completionPoint);

			// An empty or missing entry array is logged as a warning but still returned unchanged.
			if (result.Entries == null || result.Entries.Length == 0)
				CodeCompletionLog.LogWarning("Argument hint request yielded no results", Array.Empty<object>());
			else
				CodeCompletionLog.Log("Found {0} callable functions", new object[] { result.Entries.Length });

			return result;
		}
		catch (Exception ex)
		{
			CodeCompletionLog.LogException(ex, "while trying to build function argument hint");
			throw;
		}
	}

	/// <summary>
	/// The parameter help at a 0-based line and column: the functions the argument list there can
	/// call, the argument the caret is in and where the list's bracket is.
	/// </summary>
	public MethodTipInfo GetMethodTip(int line, int column, ProjectJalsaVioBackend.ImmediateCompletionPoint completionPoint)
	{
		// Exceptions from ListCallableFunctions propagate, since it rethrows after logging.
		ArgumentHintResult hints = ListCallableFunctions(line, column, completionPoint);
		return new MethodTipInfo
		{
			Methods = hints.Entries != null && hints.Entries.Length > 0 ? hints.Entries : null,
			CurrentParameter = hints.CurrentParameter,
			OpenBracketLine = hints.i,
			OpenBracketColumn = hints.i != 0 ? hints.b + 1 : 0,
		};
	}

	/// <summary>
	/// The names a header declares at global scope or directly in one of the namespaces (given
	/// with or without "::"), as a missing name could be written where those namespaces are in
	/// use; names in other scopes are listed as not matching (IsDefined unset). Null when the
	/// header could not be parsed.
	/// </summary>
	public SymbolMatch[] GetHeaderSymbols(string headerPath, string[] namespaces)
	{
		// The header is parsed as its own unit with symbol-only flags, using the text the backend
		// currently holds for that path, so unsaved editor changes are included.
		var handle = backend.LookupTranslationUnit(headerPath, false, default(DocumentHandle), out _);
		SourceText text = backend.GetSourceText(headerPath);
		using (var parse = backend.ParseFile(handle, headerPath, ParseFlags.Symbols, text))
		{
			var names = parse?.Context?.Names;
			if (names == null)
				return null;
			// Normalizes each namespace to one trailing "::": " std " and "std::" both become
			// "std::", and "::ns" becomes "ns::"; blank entries are dropped.
			string[] scopes = (namespaces ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim().Trim(':') + "::").ToArray();
			var result = new List<SymbolMatch>();
			// Distinct keeps each name once, so duplicate declarations yield one entry.
			foreach (var name in names.Distinct())
			{
				if (string.IsNullOrEmpty(name))
					continue;
				// A name without "::" is taken as global scope and is always usable.
				if (!name.Contains("::"))
				{
					result.Add(new SymbolMatch { Name = name, IsDefined = true });
					continue;
				}
				// A scope matches only when nothing but a plain name follows it: with "std::",
				// "std::vector" gives "vector" (defined), while "std::chrono::seconds" has a
				// further "::" and is kept whole with IsDefined false.
				string prefix = scopes.FirstOrDefault(scope => name.StartsWith(scope, StringComparison.Ordinal) && name.IndexOf("::", scope.Length, StringComparison.Ordinal) < 0);
				result.Add(prefix != null ? new SymbolMatch { Name = name.Substring(prefix.Length), IsDefined = true } : new SymbolMatch { Name = name, IsDefined = false });
			}
			return result.ToArray();
		}
	}

	/// <summary>
	/// Returns the backend's suggested names for the master unit; failures are logged and rethrown.
	/// </summary>
	public string[] GetIncludeSearchPath()
	{
		try
		{
			return backend.GetSuggestedNames(MasterTU);
		}
		catch (Exception ex)
		{
			CodeCompletionLog.LogException(ex, "while trying to query include search path");
			throw;
		}
	}

	/// <summary>
	/// Drops the backend's copy of this open buffer and always answers true.
	/// </summary>
	public void CheckDirty(out bool result)
	{
		backend.ClearOpenBuffer(this, true);
		result = true;
	}

	/// <summary>
	/// Milliseconds since the last reported edit, or since construction if there has been none; the
	/// cast truncates the fraction.
	/// </summary>
	public int ElapsedMilliseconds
	{
		get { return (int)(DateTime.Now - lastChangeTime).TotalMilliseconds; }
	}

	/// <summary>
	/// Code page 0 or UTF-8 counts as readable; the caller treats a missing change counter as 0,
	/// which therefore also counts as readable.
	/// </summary>
	private static bool IsClangCompatibleCodePage(int codePage) { return codePage == 0 || codePage == Encoding.UTF8.CodePage; }

	public SourceText GetSourceText()
	{
		return backend.GetSourceText(filePath);
	}

	/// <summary>
	/// Chooses the fix tip: invalid line endings come first, then characters above 255 in a code
	/// page other than 0 or UTF-8 (when that hint is enabled); otherwise no tip. Passing null
	/// rereads the text from the backend.
	/// </summary>
	public void RefreshTopBarModel(string text)
	{
		if (text == null)
			text = GetSourceText().Text;

		if (CppLanguageServiceObject.StringHasInvalidLineEndings(text))
		{
			// An existing tip is kept rather than recreated, so the bar does not get a new object
			// on every refresh.
			if (fixTip == null)
				fixTip = new LineEndingFixModel(this);
		}
		else if (hostObject.Settings.Other.ShowUnsupportedEncodingHints && HasNonASCIIChars(text) && !IsClangCompatibleCodePage(ChangeCounter?.Revision ?? 0))
		{
			if (fixTip == null)
				fixTip = new EncodingFixModel(this);
		}
		else
			fixTip = null;
	}

	/// <summary>
	/// Counts only characters above 255, so Latin-1 range text such as "é" returns false.
	/// </summary>
	private bool HasNonASCIIChars(string text)
	{
		for (int i = 0; i < text.Length; i++)
			if (text[i] > 255)
				return true;

		return false;
	}

	/// <summary>
	/// Called by the detached-source tip's button; opens the unit afresh and polls the new worker.
	/// </summary>
	private void RetryMasterLookup()
	{
		BeginLookup(backend.OpenTranslationUnit(FilePath, false, default(DocumentHandle), false, false));
	}

	/// <summary>
	/// The search bar wins while it is relevant and is dropped as soon as it reports otherwise; the
	/// fix tip comes next, then the detached-source tip.
	/// </summary>
	public ITopSourceBarModel CurrentTopBarModel
	{
		get
		{
			if (searchBarModel?.IsRelevant == false)
				searchBarModel = null;

			ITopSourceBarModel model = searchBarModel;
			return model ?? fixTip ?? detachedSourceTip;
		}
	}

	/// <summary>
	/// Shifts every position tracker by one edit: auto-pairs, smart tags, the change tracker, the
	/// annotation cache and the cached parse. Inside resultLock it also records the edit for a
	/// running reparse, then re-registers the buffer with the backend and tells the host the file
	/// changed.
	/// </summary>
	public void ReportChange(ITextBuffer buffer, SourceCoordinates start, SourceCoordinates end, SourceCoordinates newEnd, bool generatedByLanguageService)
	{
		try
		{
			lastChangeTime = DateTime.Now;
			var change = new TextChange(start, end, newEnd);
			autoPairHandler?.UpdateTrackedPairs(start, end, newEnd);
			smartTagManager?.UpdateTags(buffer, change);
			changeTracker.RefreshTag(buffer, change);
			annotationCache.ApplyChange(buffer, change);
			// Recording and shifting are done under one lock, so each edit reaches either the old
			// result, which ReparseSource then replaces, or the replay list, and is applied to the
			// new result in both cases.
			lock (resultLock)
			{
				pendingChanges?.Add(change);
				currentResult?.Handle?.Context?.OnTextChanged(start, end, newEnd);
			}
			backend.RegisterOpenBuffer(filePath, buffer.GetTextLines(), this);
			hostObject.OnSourceFileModified(filePath);
		}
		catch (Exception ex)
		{
			// Failures are logged and swallowed so that an editor change event never raises.
			EngineLog.LogException(ex, "while trying to process source change event");
		}
	}

	public void OnTextLinesLoaded(IVsTextLines textLines)
	{
		try
		{
			backend.RegisterOpenBuffer(filePath, textLines, this);
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to process source change event");
		}
	}

	internal void FlushPendingWork()
	{
		backend.RefreshOpenBuffers();
	}

	/// <summary>
	/// Builds the tooltip text for one completion entry; on failure it logs, returns an empty
	/// string and a null snippet.
	/// </summary>
	internal string GetSuggestionDescription(int line, int column, bool showAll, ParseResult2 completion, int index, bool compact, out SnippetExpansionRef snippet)
	{
		try
		{
			return backend.GetOverloadTip(filePath, line, column, showAll, completion, index, compact, out snippet, null, false)?.ToString();
		}
		catch (Exception ex)
		{
			hostObject.LogManager.Write(EngineLogger.EntryType.Exception, EngineLogger.Component.CppParser, ex.Message + " while trying to retrieve description for a suggestion entry", ex, default(TimeSpan?));
			snippet = null;
			return "";
		}
	}

	public string FilePath => filePath;
	public CppLanguageServiceObject ServiceObject => hostObject;
	public int IndentSize => indentSize;
	public bool UseTabs => useTabs;

	/// <summary>
	/// Classifies a line by its first identifier after leading tabs and spaces: "  public:" is an
	/// access specifier, "case 1:" a case label, "done:" a label because only ":" follows the word,
	/// and "x = a ? b : c;" stays normal.
	/// </summary>
	private static LineKind ClassifyLine(string line)
	{
		string trimmed = line.Trim('\t', ' ');
		if (trimmed.StartsWith("#"))
			return LineKind.Preprocessor;

		// Length counts the leading identifier characters; a line with none gives an empty word
		// and is Normal, since Label also needs a non-empty word.
		int length = 0;
		for (; length < trimmed.Length; length++)
		{
			if (!CharClassifier.IsIdentifierChar(trimmed[length]))
				break;
		}

		switch (trimmed.Substring(0, length))
		{
			case "case":
			case "default":
				return LineKind.CaseLabel;
			case "private":
			case "protected":
			case "public":
				return LineKind.AccessSpecifier;
			default:
				if (length != 0 && trimmed.Substring(length).Trim() == ":")
					return LineKind.Label;
				break;
		}
		return LineKind.Normal;
	}

	/// <summary>
	/// True when the position lies in a comment, string or character literal; when the token lookup
	/// gives zero, the category comes from the buffer's GetLineLength value for the line instead.
	/// </summary>
	private bool IsInCommentOrString(IVsTextView view, ITextBuffer buffer, int line, int column)
	{
		Token token = buffer.GetToken(line, column);
		KeywordCategory category;
		if (token.Line != 0)
			category = CppTokenizer.GetTokenCategory(token.Line);
		else
			category = CppTokenizer.GetTokenCategory(buffer.GetLineLength(line));
		return category == KeywordCategory.Comment || category == KeywordCategory.StringLiteral || category == KeywordCategory.CharLiteral;
	}

	public void OnCharTyped(IVsTextView view, char ch, ITextBuffer buffer)
	{
		bool suppressed = false;
		if (ch == '{')
		{
			try
			{
				int line, column;
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				{
					// A '}' already at the same indentation on the next non-blank line means the
					// block is closed, so auto-pairing is suppressed for this brace.
					if (HasClosingBraceAtSameIndent(buffer, line, column))
						suppressed = true;

					int blockStart, blockLength;
					// With the setting on, a '{' placed above an indented block with balanced
					// braces and no preprocessor lines gets its '}' after the block instead of
					// right after the caret.
					if (!suppressed && hostObject.Settings.TypingAssist.InsertBracesAroundIndentedStatements && FindIndentedBlock(buffer, line, column, out blockStart, out blockLength) && HasBalancedBraces(view, buffer, blockStart, blockLength))
					{
						suppressed = true;
						int lastLine = blockStart + blockLength - 1;
						string lastLineText;
						if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetTextStream(lastLine, 0, lastLine + 1, 0, out lastLineText)))
						{
							// Keeps whatever line ending the block's last line uses, so the new
							// line matches the file's convention.
							string lineEnding = lastLineText.Substring(lastLineText.TrimEnd('\r', '\n').Length);
							// The '}' takes the indentation of the line above the caret, normally
							// the one with the if or for.
							string indent = IndentationHelper.GetLeadingWhitespace(buffer.GetLine(line - 1));
							string insertion = lineEnding + indent + "}";
							// Inserts before the existing line ending: with lines "if (a)", "{",
							// "\tb();", the text becomes "\tb();" + ending + "}" + ending, so the
							// brace sits on its own line.
							view.ReplaceTextOnLine(lastLine, lastLineText.Length - lineEnding.Length, 0, insertion, insertion.Length);
							// The new brace line is then formatted as a closing brace, and the
							// method returns without any other handling for this keystroke.
							AutoFormatStatement(view, buffer, lastLine + 1, indent.Length, EditorOptions.ClosingBrace);
							return;
						}
					}
				}
			}
			catch (Exception ex)
			{
				FormattingLog.LogException(ex, "while trying to check whether an opening brace needs completing");
			}
		}

		if (ch == '{')
			FormattingLog.Log("Opening brace typed: bracket matching {0}, this occurence will be {1}", new object[] { autoPairHandler != null ? "enabled" : "disabled", suppressed ? "suppressed" : "processed" });

		// Auto-pairing runs for every character, not only brackets, unless the '{' checks above
		// suppressed it.
		if (autoPairHandler != null && !suppressed)
			autoPairHandler.OnTypedChar(view, ch, buffer);

		// Re-indents the line after ':' so labels, case labels and access specifiers move to their
		// configured column; nothing happens inside comments or strings.
		if (ch == ':')
		{
			try
			{
				int line, column;
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				{
					if (IsInCommentOrString(view, buffer, line, column))
						return;

					string lineText = buffer.GetLine(line);
					string currentIndent = IndentationHelper.GetLeadingWhitespace(lineText);
					string newIndent;
					if (clangFormat != null)
					{
						string closingIndent;
						// The clang-format answer is used as is; when it returns null the current
						// indentation is kept.
						newIndent = ComputeClangFormatIndent(buffer, line, null, out closingIndent) ?? currentIndent;
					}
					else
					{
						LineKind kind = ClassifyLine(lineText);
						// The built-in indenter is only asked for labels and similar lines, or
						// after a "::" preceded only by identifiers and blanks; ordinary lines
						// keep their indentation.
						if (kind != LineKind.Normal || IsAfterScopeOperator(lineText, column))
						{
							string closingIndent;
							newIndent = ComputeSmartIndent(view, buffer, line, indentSize, useTabs, kind, out closingIndent, false);
						}
						else
							newIndent = currentIndent;
					}

					if (newIndent != currentIndent)
					{
						// Replaces only the leading whitespace and moves the caret by the length
						// difference: "\t\tcase 1:" re-indented to "\tcase 1:" moves a caret at
						// column 9 to column 8.
						view.ReplaceTextOnLine(line, 0, currentIndent.Length, newIndent, newIndent.Length);
						int delta = newIndent.Length - currentIndent.Length;
						view.SetCaretPos(line, column + delta);
					}
				}
			}
			catch (Exception ex)
			{
				FormattingLog.LogException(ex, "while trying to reformat a line triggered by ':'");
			}
			// ':' always ends processing here, whether or not the line changed.
			return;
		}

		if (ch == ';' || ch == '}' || ch == '{' || ch == 'e')
		{
			// Settings are synced from the IDE first so the options read below reflect the current
			// configuration.
			hostObject.SynchronizeSettingsWithVSSettings();
			int line, column;
			if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				return;

			if (IsInCommentOrString(view, buffer, line, column))
				return;

			bool reformat = false;
			EditorOptions trigger = EditorOptions.None;
			switch (ch)
			{
				case ';':
					reformat = hostObject.Settings.Formatting.AutoFormat.Semicolon;
					trigger = EditorOptions.Semicolon;
					break;
				case '}':
					reformat = hostObject.Settings.Formatting.AutoFormat.ClosingBrace;
					trigger = EditorOptions.ClosingBrace;
					break;
				case '{':
					reformat = hostObject.Settings.Formatting.AutoFormat.BraceCompletion;
					trigger = EditorOptions.OpeningBrace;
					break;
				case 'e':
					string currentLine = buffer.GetLine(line);
					// 'e' only counts when the text before the caret ends in "else", for example
					// "} else"; the trigger is set even when the setting keeps reformat false.
					if (column <= currentLine.Length && currentLine.Substring(0, column).EndsWith("else"))
						reformat = hostObject.Settings.Formatting.AutoFormat.ElseKeyword;
					trigger = EditorOptions.ElseKeyword;
					break;
			}

			string lineText = buffer.GetLine(line);
			// An opening brace is formatted only when the next non-blank character is the '}' the
			// auto-pairer added; column then points past that '}' so the statement includes both
			// braces.
			if (reformat && ch == '{')
			{
				int pos = column;
				for (; pos < lineText.Length; pos++)
				{
					if (lineText[pos] != ' ' && lineText[pos] != '\t')
						break;
				}

				if (pos < lineText.Length && lineText[pos] == '}')
					column = pos + 1;
				else
					reformat = false;
			}

			// Moves a semicolon typed inside an empty call's parentheses outside them: "  foo(;)"
			// with the caret after ';' becomes "  foo();".
			if (ch == ';' && lineText != null && column >= 2 && column < lineText.Length && lineText[column] == ')' && lineText[column - 1] == ';' && lineText[column - 2] == '(' && hostObject.Settings.TypingAssist.MoveSemicolonOutsideBrackets)
			{
				int pos = column - 3;
				for (; pos > 0 && char.IsWhiteSpace(lineText[pos]); pos--)
				{
				}

				// The scan skips back over whitespace to the token before '('; a keyword there, as
				// in "for (;)", leaves the semicolon inside because it starts a loop header.
				if (pos > 0 && CppTokenizer.GetTokenCategory(buffer.GetToken(line, pos).Line) != KeywordCategory.Keyword)
					view.ReplaceTextOnLine(line, column - 1, 2, ");", 2);
			}

			if (reformat)
			{
				// For "else" the start is four characters back, at the 'e'; for the other triggers
				// it is the character just typed.
				if (trigger == EditorOptions.ElseKeyword)
					AutoFormatStatement(view, buffer, line, column - 4, trigger);
				else
					AutoFormatStatement(view, buffer, line, column - 1, trigger);
				return;
			}

			// Brace un-indenting applies only to a typed brace when no auto-pairer handled it,
			// when braces are not indented by style, and when un-indenting typed braces is
			// enabled.
			if ((autoPairHandler != null && !suppressed) || (ch != '{' && ch != '}') || hostObject.Settings.Formatting.Indentation.IndentBraces || !hostObject.Settings.Formatting.Indentation.UnindentTypedClosingBraces)
				return;

			if (lineText != null)
			{
				FormattingLog.Info2("Automatically un-indenting a line with '{': '" + lineText + "'");
				string indent = IndentationHelper.GetLeadingWhitespace(lineText);
				// Only a brace that is the first non-blank character of its line is moved.
				if (indent == null || indent.Length != column - 1)
					return;

				string indentUnit = useTabs ? "\t" : new string(' ', indentSize);
				FormattingLog.Log("Indentation: '{0}', expected: '{1}'", new object[] { indent.Replace("\t", "\\t"), indentUnit.Replace("\t", "\\t") });
				// Removes one indent unit from the front: with four spaces per level, "        }"
				// becomes "    }"; a line not starting with a full unit is left as it is.
				if (!indent.StartsWith(indentUnit))
					return;

				view.ReplaceTextOnLine(line, 0, indentUnit.Length, "", 0);
				return;
			}

			FormattingLog.Log("Failed to get line #{0}", new object[] { line });
			return;
		}

		if (ch == '*')
		{
			int line, column;
			// Auto-closing needs the setting, a known caret at column 2 or more, and a comment
			// token at the caret.
			if (backend.BackendObject.Settings.Comments.AutoCloseBlockComments && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)) && column >= 2 && CppTokenizer.GetTokenCategory(buffer.GetToken(line, column).Line) == KeywordCategory.Comment)
			{
				string lineText = buffer.GetLine(line);
				if (lineText.Length >= column && lineText[column - 2] == '/')
				{
					bool hasTextAfterCaret = false;
					if (lineText.Length > column && !char.IsWhiteSpace(lineText[column]))
						hasTextAfterCaret = true;

					if (!hasTextAfterCaret)
					{
						buffer.ApplySpanEdits(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>[] { new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(TextSpanExtensions.ToTextSpanFromRange(SourceRange.FromPoint(new SourceCoordinates(line, column))), "*/") }, view, default(SourceRange?));
						view.SetCaretPos(line, column);
					}
				}
			}
		}
		else
		{
			int line, column;
			if (ch == '!' && backend.BackendObject.Settings.Comments.GenerateDoxygenCommentTemplates && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)) && column >= 3 && CppTokenizer.GetTokenCategory(buffer.GetToken(line, column).Line) == KeywordCategory.Comment)
			{
				string lineText = buffer.GetLine(line);
				if (lineText.Length >= column && lineText[column - 3] == '/' && (lineText[column - 2] == '/' || lineText[column - 2] == '*'))
				{
					try
					{
						// Uses only the cached parse, without refreshing or reparsing, so nothing
						// is inserted until a parse exists.
						using (var result = AcquireParseResult(false, false))
						{
							if (result?.Handle?.Context != null)
								InsertDoxygenComment(result.Handle.Context, view, buffer, new SourceCoordinates(line, column), lineText[column - 2] == '*');
						}
					}
					catch (Exception ex)
					{
						backend.BackendObject.LogException(ex, "while trying to build a structured function comment");
					}
				}
			}
		}
	}

	/// <summary>
	/// Checks that the lines from startLine through startLine + lineCount - 1 can be wrapped in
	/// braces: the first line must not be in a comment or string, the annotated tokens must not
	/// include preprocessor tokens, and '{' and '}' must cancel out.
	/// </summary>
	private bool HasBalancedBraces(IVsTextView view, ITextBuffer buffer, int startLine, int lineCount)
	{
		string indent = IndentationHelper.GetLeadingWhitespace(buffer.GetLine(startLine));
		if (IsInCommentOrString(view, buffer, startLine, indent.Length))
			return false;

		CodeModel model = new CodeModel(hostObject.GetAnnotatedKeywords(), false);
		using (var tokenizer = new PreprocessorLines.LineTokenizer(this, null, startLine, 0, buffer))
		{
			int depth = 0;
			foreach (CodeModel.CodeNode node in model.Annotate(tokenizer.EnumerateDirectives(startLine, 0, null), true, false))
			{
				// Tokens are read from startLine onward and the walk stops at the first token
				// below the block.
				if (node.Location.Line >= startLine + lineCount)
					break;

				if (node.Token.Category == KeywordCategory.Bracket)
				{
					if (node.Text == "{")
						depth++;
					else if (node.Text == "}")
						depth--;
					continue;
				}

				if (node.Token.Category == KeywordCategory.Preprocessor)
					return false;
			}

			// A net depth other than zero, such as a block holding "a(); }" (depth -1), means
			// wrapping would unbalance the code.
			if (depth != 0)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Scans the lines below the caret, skipping blank lines, and looks only at the first non-blank
	/// one: it matches if its '}' sits at column - 1, exactly where its indentation ends.
	/// </summary>
	private bool HasClosingBraceAtSameIndent(ITextBuffer buffer, int line, int column)
	{
		for (int count = buffer.GetLineCount(), i = line + 1; i < count; i++)
		{
			string text = buffer.GetLine(i);
			if (text != null)
			{
				string indent = IndentationHelper.GetLeadingWhitespace(text);
				// Example: after typing '{' at column 5 (index 4), a following line "    }" has
				// four characters of indentation and '}' at index 4, so it matches.
				if (text.Length > indent.Length && indent.Length == column - 1 && text[column - 1] == '}')
				{
					FormattingLog.Log("Found a closing bracket at the same indentation level (line {0}, level {1}). Bracket matching suppressed.", new object[] { line, column - 1 });
					return true;
				}

				if (indent.Length != text.Length)
					break;
			}
		}
		return false;
	}

	/// <summary>
	/// Finds the run of lines below the caret that are indented deeper than the statement owning
	/// the brace. The start is line + 1, and the result is true only when at least one such line is
	/// found before a line at or above the base indentation.
	/// </summary>
	private bool FindIndentedBlock(ITextBuffer buffer, int line, int column, out int blockStart, out int blockLength)
	{
		blockStart = blockLength = 0;
		string text = buffer.GetLine(line);
		if (text == null)
			return false;

		// When the caret line holds only "{", the base indentation comes from the line above,
		// which holds the if, for or similar.
		if (text.Trim() == "{")
		{
			text = buffer.GetLine(line - 1);
			if (text == null)
				return false;
		}

		string baseIndent = IndentationHelper.GetLeadingWhitespace(text);
		blockStart = line + 1;
		int lastBlockLine = -1;
		string blockIndent = null;
		int lineCount = buffer.GetLineCount();
		for (int i = line + 1; i < lineCount; i++)
		{
			text = buffer.GetLine(i);
			if (text == null)
				continue;

			string indent = IndentationHelper.GetLeadingWhitespace(text);
			if (indent.Length == text.Length)
			{
				// A blank line right after the brace means there is no block to wrap.
				if (i == line + 1)
					return false;
				continue;
			}

			// Lines deeper than the base indentation extend the block; blank lines inside it are
			// skipped without ending it.
			if (indent.Length > baseIndent.Length && indent.StartsWith(baseIndent))
			{
				if (blockIndent == null)
					blockIndent = baseIndent;
				else if (!indent.StartsWith(blockIndent))
				{
					blockLength = lastBlockLine - blockStart + 1;
					break;
				}

				lastBlockLine = i;
				continue;
			}

			if (lastBlockLine > 0)
			{
				blockLength = lastBlockLine - blockStart + 1;
				break;
			}

			// The first non-blank line after the brace is not deeper, so the caret does not
			// precede an indented block.
			return false;
		}
		return blockLength > 0;
	}

	/// <summary>
	/// Builds a Doxygen comment for the function declared on the line after the caret and replaces
	/// the caret line with it. Argument names and the return flag come from the parse's function
	/// table and string table, and the text comes from a snippet file in the package folder.
	/// </summary>
	private void InsertDoxygenComment(SourceInsights insights, IVsTextView view, ITextBuffer buffer, SourceCoordinates position, bool blockComment)
	{
		if (insights?.rdbInfo?.FunctionTable?.Entries == null || insights?.rdbInfo?.Strings == null)
			return;

		string nextLine = buffer.GetLine(position.Line + 1);
		if (nextLine == null)
			return;

		int length = nextLine.Length;
		// The next line is mapped to parse offsets from its first to its last column; a failed end
		// mapping or a start offset of 0 stops here.
		int startOffset = insights.GetOffset(new SourceCoordinates(position.Line + 1, 0), AdornmentSet.ParseOptions.None);
		int endOffset = insights.GetOffset(new SourceCoordinates(position.Line + 1, length), AdornmentSet.ParseOptions.None);
		if (endOffset == -1 || startOffset == 0)
			return;

		// Takes the first function entry whose offset falls inside that line; an entry without
		// argument ids ends the method.
		var function = insights.rdbInfo.FunctionTable.Entries.FirstOrDefault(f => f.Offset >= startOffset && f.Offset < endOffset);
		if (function.ArgumentNameIds == null)
			return;

		string[] argumentNames = function.ArgumentNameIds.Select(id => insights.rdbInfo.Strings[id].GetText()).ToArray();
		string templatePath = Path.Combine(Path.GetDirectoryName(ServiceHost.GetPackagePath()), "CommentTemplates\\" + (blockComment ? "DoxygenBlock.snippet" : "DoxygenLine.snippet"));
		if (!File.Exists(templatePath))
		{
			// A missing template is reported as an exception through the backend rather than
			// thrown.
			backend.BackendObject.ReportException(new Exception(templatePath + " does not exist"));
			return;
		}

		string lineText = buffer.GetLine(position.Line);
		string indent = IndentationHelper.GetLeadingWhitespace(lineText);
		StringBuilder builder = new StringBuilder();
		foreach (string templateLine in File.ReadAllLines(templatePath))
		{
			// "%indent%" becomes the caret line's leading whitespace on every template line.
			string expanded = templateLine.Replace("%indent%", indent);
			if (expanded.Contains("%return%"))
			{
				// Template lines mentioning "%return%" are dropped for functions without a return
				// value.
				if (!function.HasReturnValue)
					continue;
				expanded = expanded.Replace("%return%", "return");
			}

			if (expanded.Contains("%argname%"))
			{
				// A template line with "%argname%" is repeated once per argument: for arguments a
				// and b, "%indent%/// \param %argname%" yields two lines.
				foreach (string argumentName in argumentNames)
					builder.AppendLine(expanded.Replace("%argname%", argumentName));
			}
			else
				builder.AppendLine(expanded);
		}

		ServiceHost.PrepareForEdit();
		buffer.InsertAt(builder.ToString(), new SourceRange(new SourceCoordinates(position.Line, 0), new SourceCoordinates(position.Line, lineText.Length)));
	}

	/// <summary>
	/// True when the caret follows "::" and everything before it is identifier characters, tabs or
	/// spaces: "  std::" at column 7 matches, "a + b::" does not because of '+'.
	/// </summary>
	private bool IsAfterScopeOperator(string line, int column)
	{
		if (column >= 2 && line[column - 1] == ':' && line[column - 2] == ':')
		{
			for (int i = 0; i < column - 2; i++)
			{
				if (!CharClassifier.IsIdentifierChar(line[i]) && line[i] != '\t' && line[i] != ' ')
					return false;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Formats the single statement around a typed trigger character. It stops early when real code
	/// follows the position, finds the enclosing statement, builds edits with clang-format or
	/// SmartIndenter, optionally adds a semicolon after a type body, applies the edits while
	/// keeping the selection in place, and after an opening brace puts the caret on a sensible
	/// line.
	/// </summary>
	private void AutoFormatStatement(IVsTextView view, ITextBuffer buffer, int line, int column, EditorOptions trigger)
	{
		try
		{
			using (var tokenizer = new PreprocessorLines.LineTokenizer(this, null, line, column, buffer))
			{
				bool followedByCode = false;
				// Only the first token the tokenizer yields from the position is checked: an
				// operator, bracket or keyword still allows formatting, while anything else means
				// code follows and the statement is left unformatted.
				foreach (PreprocessorLines.TokenSpan token in tokenizer.EnumerateTokens(false, column, -1, false))
				{
					if (token.Token.Category == KeywordCategory.Operator || token.Token.Category == KeywordCategory.Bracket || token.Token.Category == KeywordCategory.Keyword)
						break;

					followedByCode = true;
					break;
				}

				if (followedByCode)
					return;

				CodeModel model = new CodeModel(hostObject.GetAnnotatedKeywords(), false);
				SmartIndenter.BlockContext context = SmartIndenter.FindBlockContext(tokenizer, line, column);
				SourceCoordinates position = new SourceCoordinates(line, column);
				// The range is the single position, so at most the enclosing statement comes back,
				// and only the first one is formatted.
				List<FormattableStatement> statements = SmartIndenter.GetStatementsInRange(tokenizer, SkipComments, context, model, position, position, true, hostObject.Settings.Formatting, null);
				FormattableStatement statement = null;
				if (statements != null && statements.Count > 0)
					statement = statements[0];

				if (statement == null)
					return;

				List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits;
				SpanEditor selectionTracker = null;
				if (clangFormat != null)
				{
					// The selection is tracked through the clang-format edits so it can be
					// restored after they shift the text.
					selectionTracker = new SpanEditor(TextSpanExtensions.GetSelection(view));
					// clang-format is given exactly the span from the statement's first token to
					// its last.
					edits = GetClangFormatEdits(buffer, new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = statement.GetFirstNode().Location.Line, iStartIndex = statement.GetFirstNode().Token.StartColumn, iEndLine = statement.GetLastNode().Location.Line, iEndIndex = statement.GetLastNode().Token.EndColumn }, false);
				}
				else
				{
					SmartIndenter indenter = new SmartIndenter(context, hostObject.Settings.Formatting, statement.GetFirstNode().Location.Line, statement.GetLastNode().Location.Line, trigger);
					indenter.ApplyIndent(statement);
					edits = indenter.FormatLines(buffer, indentSize, useTabs);
				}

				bool extraNewLine = false;
				// For an opening brace, the statement kind decides where its body is, whether a
				// semicolon should follow it, and which extra-newline setting applies.
				if (trigger == EditorOptions.OpeningBrace && edits != null)
				{
					bool addSemicolon = false;
					StatementBody body = null;
					FormattableStatement inner = statement;
					if (statement is WrappedStatement)
						inner = ((WrappedStatement)statement).Inner;

					if (inner is CompoundStatement && ((CompoundStatement)inner).Statements.Length != 0)
					{
						// A compound statement here is assumed to start with a control statement,
						// and its body is taken from that first statement.
						body = ((ControlStatement)((CompoundStatement)inner).Statements[0]).Body as StatementBody;
						extraNewLine = hostObject.Settings.Formatting.NewLines.ControlBlocksExtraNewline;
					}
					else if (inner is ControlStatement)
					{
						body = ((ControlStatement)inner).Body as StatementBody;
						extraNewLine = hostObject.Settings.Formatting.NewLines.ControlBlocksExtraNewline;
					}
					else if (inner is TypeBodyStatement)
					{
						body = ((TypeBodyStatement)inner).Body;
						addSemicolon = hostObject.Settings.Formatting.AutoFormat.AddSemicolonToTypeBodies;
						extraNewLine = hostObject.Settings.Formatting.NewLines.TypesExtraNewline;
					}
					else if (inner is DeclarationStatement)
					{
						FormattableStatement.Declaration declaration = ((DeclarationStatement)inner).Declaration;
						body = new StatementBody { Open = ((BodyDeclaration)declaration).Open, Close = ((BodyDeclaration)declaration).Close };
						addSemicolon = hostObject.Settings.Formatting.AutoFormat.AddSemicolonToTypeBodies;
						extraNewLine = hostObject.Settings.Formatting.NewLines.TypesExtraNewline;
					}

					// With the setting on, a type body such as "struct S {}" gets a ';' after its
					// closing brace when none follows.
					if (body != null && addSemicolon && body.Close.IsValid())
					{
						string closingLine = body.Close.Location.LineText;
						if (closingLine.Length <= body.Close.Token.EndColumn || closingLine[body.Close.Token.EndColumn] != ';')
						{
							bool insertSemicolon = true;
							SourceCoordinates semicolonPosition = new SourceCoordinates(body.Close.Location.Line, body.Close.Token.EndColumn);
							// Each edit is compared with the semicolon position: if CompareToSpan
							// says the edit contains it or precedes it, no semicolon is added; if
							// an edit starts or ends there, the ';' is prepended to that edit's
							// text so two edits do not claim the same point.
							for (int i = 0; i < edits.Count; i++)
							{
								SourceCoordinates.SpanComparisonResult comparison = TextSpanExtensions.CompareToSpan(semicolonPosition, edits[i].Key);
								if (comparison == SourceCoordinates.SpanComparisonResult.SpanContains || comparison == SourceCoordinates.SpanComparisonResult.SpanPreceeds)
								{
									insertSemicolon = false;
									break;
								}

								if (comparison == SourceCoordinates.SpanComparisonResult.SpanStartsAt || comparison == SourceCoordinates.SpanComparisonResult.SpanEndsAt)
								{
									KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> edit = edits[i];
									edits[i] = new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(edit.Key, ";" + edit.Value);
									insertSemicolon = false;
									break;
								}
							}

							// When no edit touches the position, a separate one-character
							// insertion is put at the front of the list.
							if (insertSemicolon)
								edits.Insert(0, new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(TextSpanExtensions.ToTextSpan(semicolonPosition), ";"));
						}
					}
				}

				// The tracker shifts the selection for every edit before they are applied, so
				// ApplySpanEdits can restore it on the same text.
				if (selectionTracker != null)
				{
					foreach (KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> edit in DataExtensions.EnsureNotNull(edits))
						selectionTracker.ShiftForEdit(TextSpanExtensions.ToTagUpdate(edit));
				}

				buffer.ApplySpanEdits(edits, view, selectionTracker?.GetSpan());

				int caretLine, caretColumn;
				// After an opening brace, when the caret has moved to another line and sits just
				// before a '}', the caret is placed inside the new block.
				if (trigger == EditorOptions.OpeningBrace && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn)) && caretLine != line)
				{
					string caretText = buffer.GetLine(caretLine);
					if (caretColumn < caretText.Length && caretText[caretColumn] == '}' && caretLine > 0)
					{
						string previousLine = buffer.GetLine(caretLine - 1);
						// With the extra-newline setting and a '{' on the previous line, an
						// indented blank line is inserted before the '}' line: "if (a) {" / "}"
						// becomes "if (a) {" / "    " / "}" with the caret at the end of the blank
						// line.
						if (extraNewLine && previousLine.IndexOf('{') != -1)
						{
							string indent;
							string closingIndent;
							if (clangFormat != null)
							{
								using (EngineLog.BeginOperation(string.Format("Determining indentation for line #{0} using clang-format...", line), Array.Empty<object>()))
									indent = ComputeClangFormatIndent(buffer, caretLine, ClangFormatSnippets.SemicolonNewlineSuffix, out closingIndent);
							}
							else
								indent = ComputeSmartIndent(view, buffer, caretLine - 1, indentSize, useTabs, LineKind.Normal, out closingIndent, true);

							// A failed indentation lookup becomes no indentation rather than
							// aborting the insertion.
							if (indent == null)
								indent = "";

							IVsTextLines textLines;
							if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out textLines)))
							{
								string insertion = indent + buffer.GetNewLine(caretLine - 1);
								Microsoft.VisualStudio.TextManager.Interop.TextSpan[] changedSpan = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
								// ReplaceLines takes an unmanaged string, so the BSTR is allocated
								// here and always freed in the finally block.
								IntPtr text = Marshal.StringToBSTR(insertion);
								try
								{
									textLines.ReplaceLines(caretLine, 0, caretLine, 0, text, insertion.Length, changedSpan);
								}
								finally
								{
									Marshal.FreeBSTR(text);
								}
								view.SetCaretPos(caretLine, indent.Length);
							}
						}
						else
						{
							// Otherwise the caret simply moves to the end of the line holding the
							// opening brace.
							view.SetCaretPos(caretLine - 1, previousLine.Length);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			FormattingLog.LogException(ex, "while trying to automatically reformat a statement");
		}
	}

	/// <summary>
	/// Drops the cached parse so the next request reparses, then tells the backend through
	/// NotifyTuRenamed; the result is detached under the lock and disposed outside it, and disposal
	/// errors are ignored.
	/// </summary>
	public void DiscardCachedParse()
	{
		try
		{
			SearchEngineHandle.HandleReference result;
			lock (resultLock)
			{
				result = currentResult;
				currentResult = null;
			}

			try
			{
				result?.Dispose();
			}
			catch
			{
			}

			backend.NotifyTuRenamed(MasterTU, filePath);
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to discard cached data");
		}
	}

	/// <summary>
	/// Has no effect when bracket insertion was disabled at construction and no handler exists.
	/// </summary>
	public bool BracketMatchingEnabled
	{
		set
		{
			if (autoPairHandler != null)
				autoPairHandler.Enabled = value;
		}
	}

	/// <summary>
	/// Runs when this file's view becomes active: informs backend, host, outline view and status
	/// bar of this file and its master unit, always answers true, and invalidates the annotations.
	/// </summary>
	public void ShouldHandle(IVsTextView view, out bool result)
	{
		backend.HandleActiveDocumentChanged(filePath, MasterTU);
		hostObject.OnSourceFileActivated(view, openFilesNode);
		hostObject.CodeExplorerController?.OutlineView.SetSymbolContext(navigationBar);
		hostObject.Status.UpdateLastKnownTU(MasterTU);
		result = true;
		RefreshOutlines();
	}

	public void RefreshOutlines()
	{
		annotationCache.Invalidate();
	}

	/// <summary>
	/// Returns a new reference to the current parse that the caller must dispose, or null when
	/// there is none. Unless preliminary results are allowed, the handle must refresh; a failed
	/// refresh also gives null.
	/// </summary>
	public SearchEngineHandle.HandleReference AcquireParseResult(bool allowDelayedParse = false, bool allowPreliminaryResults = false)
	{
		SearchEngineHandle.HandleReference result;
		lock (resultLock)
		{
			// The new reference is created under the lock so a concurrent swap in ReparseSource
			// cannot release the handle between reading and wrapping it.
			SearchEngineHandle handle = currentResult?.Handle;
			if (handle == null)
				return null;
			result = new SearchEngineHandle.HandleReference(handle);
		}

		try
		{
			if (!allowPreliminaryResults && !result.Handle.TryRefresh(hostObject, allowDelayedParse))
			{
				result.Dispose();
				return null;
			}
		}
		catch
		{
			// When refreshing throws, the shared result is dropped, but only if it still holds the
			// same handle, so a newer result from a concurrent reparse is kept and the next caller
			// reparses.
			lock (resultLock)
			{
				if (ReferenceEquals(currentResult?.Handle, result.Handle))
				{
					currentResult.Dispose();
					currentResult = null;
				}
			}

			result?.Dispose();
			return null;
		}

		return result;
	}

	public static void LogParseStart(EngineLogger.ILogScope log)
	{
	}

	/// <summary>
	/// Parses the file against the master unit, replays edits made meanwhile, swaps in the new
	/// result and optionally posts a UI update; it returns an extra reference that the caller must
	/// dispose, or null when the parse fails.
	/// </summary>
	public SearchEngineHandle.HandleReference ReparseSource(IVsTextView viewToUpdate, ITextBuffer buffer, bool reportResults, bool detailed)
	{
		lock (reparseLock)
		{
			LogParseStart(FileOperationsLog);
			SearchEngineHandle parsed;
			ParseFlags flags = ParseFlags.All;
			// Detailed analysis is dropped for ordinary reparses when the backend supports
			// lightweight analysis.
			if (!detailed && backend.SupportsLightweightAnalysis)
				flags &= ~ParseFlags.DetailedAnalysis;

			// The master unit is captured once, so a lookup that finishes during the parse does
			// not change which unit this parse uses.
			DocumentHandle masterTU = MasterTU;
			bool lookupPending = false;
			SourceText text;
			SearchEngineHandle.HandleReference previous;

			if (lookupLock != null)
			{
				// While a better master unit is still being searched for, the result's Clang
				// diagnostics are turned off.
				lock (lookupLock)
					lookupPending = pendingLookup != null;
			}

			// Snapshot and new change list are taken together under resultLock, so every edit
			// after the snapshot lands in the list and is replayed below.
			lock (resultLock)
			{
				text = backend.GetSourceText(filePath);
				pendingChanges = new List<TextChange>();
			}

			// The parse itself runs outside resultLock, so edits and readers keep working during a
			// long parse.
			using (FileOperationsLog.BeginOperation("Reparsing {0}", new object[] { MasterTU }))
				parsed = backend.ParseFile(masterTU, filePath, flags, text);

			if (parsed == null)
				return null;

			parsed.Context.ClangDiagnosticsDisabled = lookupPending;

			lock (resultLock)
			{
				// Exchange sets pendingChanges back to null, which stops ReportChange from
				// recording, and the collected edits are replayed in order so the new result's
				// positions match the current text.
				List<TextChange> changes = Interlocked.Exchange(ref pendingChanges, null);
				if (changes != null)
				{
					foreach (TextChange change in changes)
						parsed.Context.OnTextChanged(change.Start, change.End, change.NewEnd);
				}

				// The new result is swapped in under the same lock as the replay, so no edit can
				// slip between them; the old result is disposed afterwards, outside the lock.
				previous = currentResult;
				currentResult = new SearchEngineHandle.HandleReference(parsed);
			}

			try
			{
				previous?.Dispose();
			}
			catch
			{
			}

			if (reportResults && viewToUpdate != null && buffer != null)
				ServiceObject.BeginInvoke(new ThreadStart(() => ReportParseResults(viewToUpdate, buffer)));

			return new SearchEngineHandle.HandleReference(parsed);
		}
	}

	/// <summary>
	/// Pushes the cached parse into the editor: navigation bar, smart tag at the caret,
	/// recolouring, error list, outlines and folding (unless outlining is disabled), and the
	/// annotation cache.
	/// </summary>
	public void ReportParseResults(IVsTextView view, ITextBuffer buffer)
	{
		try
		{
			using (var result = AcquireParseResult(false, false))
			{
				if (result?.Handle == null)
					return;

				navigationBar.UpdateContext(view, buffer, result.Handle.Context, MasterTU.SourceFile);
				if (view != null)
				{
					IVsTextLines textLines;
					try
					{
						// A session disposed after this call was queued does nothing, because the
						// post from ReparseSource may run after Dispose.
						if (disposed)
							return;

						int line, column;
						view.GetCaretPos(out line, out column);
						smartTagManager.RefreshCurrentTag(view, buffer, new SourceCoordinates(line, column));
					}
					catch
					{
					}

					view.GetBuffer(out textLines);
					(textLines as IVsTextColorState)?.ReColorizeLines(-1, -1);
					if (textLines != null)
					{
						buffer.ApplyChanges(result.Handle.Context.GetErrorTasks(this, buffer, textLines));
						buffer.InsertWithSpans(backend.ProjectPath, result.Handle.Context.Outlines);
						if (!hostObject.Settings.Other.DisableOutlining)
							buffer.AddRanges(result.Handle.Context.GetFoldingItems());
					}

					buffer.AttachView(view);
				}

				annotationCache?.SetDocument(result.Handle.Context);
			}
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to report parse results to VS");
		}
	}

	/// <summary>
	/// Returns the cached parse when it refreshes, otherwise a new parse, unless the trigger is
	/// Silent, in which case null. With Default, the cached result must also be indexed.
	/// </summary>
	public SearchEngineHandle.HandleReference GetOrParse(ParseTrigger trigger, bool allowDelayedParse)
	{
		using (var result = AcquireParseResult(allowDelayedParse, false))
		{
			if (result != null && result.Handle?.TryRefresh(hostObject, allowDelayedParse) == true)
			{
				// Duplicate hands the caller its own reference, since the using block disposes the
				// one taken here.
				if (trigger != ParseTrigger.Default || result.Handle.IsIndexed())
					return result.Duplicate();
			}
		}

		if (trigger == ParseTrigger.Silent)
			return null;

		return ReparseSource(null, null, false, allowDelayedParse);
	}

	/// <summary>
	/// Resolves the entity at a position, first from the cached parse, then by parsing afresh if
	/// that finds nothing. The search may be widened to the unit of the master's source file, and
	/// with filterTypes a mix of types and other symbols is cut down to the other symbols.
	/// </summary>
	public ProjectJalsaVioBackend.ResolvedSymbol[] FindEntityReferences(SourceCoordinates position, KeywordCategory category, string text, bool suppressScopeExtension, CodeCompletionMode mode, ExpressionMode expressionMode, bool filterTypes, ParseTrigger trigger)
	{
		try
		{
			DocumentHandle tu = MasterTU;
			bool scopeExtended = false;
			// Unless suppressed, a master unit with an including source file is replaced by that
			// file's own unit; the cached parse belongs to the narrower unit, so it is then
			// skipped in favour of a parse against the wider one.
			if (MasterTU.SourceFile != null && !suppressScopeExtension)
			{
				DocumentHandle extendedTU = backend.GetTranslationUnit(MasterTU.SourceFile);
				if (extendedTU.IsValid())
				{
					EngineLog.Info2("Extending reference search scope from " + MasterTU.ToString() + " to " + extendedTU.ToString());
					tu = extendedTU;
					scopeExtended = true;
				}
			}

			SourceText sourceText = backend.GetSourceText(filePath);
			ProjectJalsaVioBackend.ResolvedSymbol[] result = null;
			if (!scopeExtended)
			{
				try
				{
					using (var parsed = AcquireParseResult(!suppressScopeExtension, false))
					{
						// The cached parse is used only if it refreshes, and with the Default
						// trigger only if it is indexed.
						if (parsed != null && parsed.Handle?.TryRefresh(hostObject, !suppressScopeExtension) == true)
						{
							if (trigger != ParseTrigger.Default || parsed.Handle.IsIndexed())
							{
								result = backend.ResolveSymbols(tu, filePath, parsed.Handle, position, category, text, suppressScopeExtension, mode, expressionMode);
								if (result != null)
								{
									foreach (ProjectJalsaVioBackend.ResolvedSymbol symbol in result)
									{
										// Positions come back relative to the text as it was
										// parsed and are converted to the current text so that
										// later edits do not point them at the wrong place.
										parsed.Handle.Context.TryConvertPosition(symbol.Symbol.File, ref symbol.Symbol.Offset, sourceText);
										if (symbol.Overloads != null)
										{
											for (int i = 0; i < symbol.Overloads.Length; i++)
												parsed.Handle.Context.TryConvertPosition(symbol.Overloads[i].File, ref symbol.Overloads[i].Offset, sourceText);
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A failure with the cached parse is only a warning, and the fresh-parse path
					// below still runs.
					EngineLog.LogWarning("Could not lookup local entity references using previous parse result: " + ex.Message, Array.Empty<object>());
				}
			}

			if (result == null || result.Length == 0)
			{
				// Silent never parses here, except when the scope was widened, since the cached
				// parse was not tried in that case.
				if (trigger == ParseTrigger.Silent && !scopeExtended)
					return null;

				SearchEngineHandle.HandleReference freshResult;
				if (scopeExtended)
					freshResult = SearchEngineHandle.CreateReference(backend.ParseFile(tu, filePath, ParseFlags.All, sourceText));
				else
					freshResult = ReparseSource(null, null, false, !suppressScopeExtension);

				try
				{
					result = backend.ResolveSymbols(tu, filePath, freshResult.Handle, position, category, text, suppressScopeExtension, mode, expressionMode);
				}
				finally
				{
					freshResult?.Dispose();
				}
			}

			if (CodeCompletionLog.IsEnabled && result != null)
			{
				foreach (ProjectJalsaVioBackend.ResolvedSymbol symbol in result)
					CodeCompletionLog.Info2("Found entity at cursor location: " + symbol.Symbol.Id + " (" + symbol.Symbol.Kind.ToString() + ")");
			}

			// Example: if the position resolves to both "struct S" and a function "S", only the
			// function is kept; a result that is all types or all non-types is left as it is.
			if (filterTypes && result != null && result.Length > 1)
			{
				int typeCount = 0, otherCount = 0;
				foreach (ProjectJalsaVioBackend.ResolvedSymbol symbol in result)
				{
					if (symbol.Symbol.Kind == SymbolKind.Struct || symbol.Symbol.Kind == SymbolKind.Enum)
						typeCount++;
					else
						otherCount++;
				}

				if (typeCount > 0 && otherCount > 0)
				{
					var filtered = new ProjectJalsaVioBackend.ResolvedSymbol[otherCount];
					int index = 0;
					foreach (ProjectJalsaVioBackend.ResolvedSymbol symbol in result)
					{
						if (symbol.Symbol.Kind != SymbolKind.Struct && symbol.Symbol.Kind != SymbolKind.Enum)
						{
							if (index >= filtered.Length)
								break;

							filtered[index++] = symbol;
						}
					}

					result = filtered;
				}
			}

			return result;
		}
		catch (Exception ex)
		{
			CodeCompletionLog.LogException(ex, "while trying to locate nearby references to an entity");
			throw;
		}
	}

	/// <summary>
	/// Quick info for a position: "auto" is first resolved to its deduced type; other keywords,
	/// include paths and preprocessor tokens give null; everything else uses a forced parse and the
	/// backend's tooltip.
	/// </summary>
	public QuickInfo.Content GetExpressionType(SourceCoordinates position, KeywordCategory category, string text, ITextBuffer buffer, out ProjectJalsaVioBackend.ResolvedSymbol[] references)
	{
		references = null;

		if (text == "auto" && category == KeywordCategory.Keyword)
		{
			try
			{
				AutoExpressionInfo info = ResolveAutoExpression(position.Line, position.CharOffset, buffer);
				// If resolving "auto" fails or yields no description, the method goes on to the
				// keyword check and returns null.
				if (info.Result.Description != null)
					return QuickInfo.Content.FromDescription(info.Result.Description);
			}
			catch (Exception ex)
			{
				CodeCompletionLog.LogException(ex, "while trying to determine the type of the 'auto' expression");
			}
		}

		if (category == KeywordCategory.Keyword || category == KeywordCategory.IncludePath || category == KeywordCategory.Preprocessor)
			return null;

		using (var result = GetOrParse(ParseTrigger.Forced, false))
		{
			if (result == null)
				return null;

			return backend.GetTooltip(MasterTU, filePath, result.Handle, position, category, text, this, buffer, out references);
		}
	}

	/// <summary>
	/// Scans tokens from the position to find the variable name and the end of the "auto"
	/// statement; it stops at an unmatched '}' (its start), an unmatched ')' (its end) or a ';'
	/// outside all brackets and braces (its end).
	/// </summary>
	private SourceCoordinates FindStatementEnd(int line, int column, ITextBuffer buffer, out string autoName, out SourceCoordinates nameStart)
	{
		autoName = null;
		nameStart = SourceCoordinates.Invalid;
		using (var tokenizer = new PreprocessorLines.LineTokenizer(this, null, line, column, buffer))
		{
			int brackets = 0, braces = 0;

			foreach (PreprocessorLines.TokenSpan token in tokenizer.EnumerateTokens(true, column, -1, false))
			{
				string literal = tokenizer.GetTokenText(token);

				// The first identifier other than "auto" becomes the name: in "auto it =
				// v.begin();" it is "it", and the end is just after ';'.
				if (literal != "auto" && autoName == null && token.Token.Category == KeywordCategory.Identifier)
				{
					autoName = literal;
					nameStart = new SourceCoordinates(token.Line, token.Token.StartColumn);
				}

				if (literal == "{")
					braces++;
				else if (literal == "}")
				{
					if (--braces < 0)
						return new SourceCoordinates(token.Line, token.Token.StartColumn);
				}

				if (literal == "(")
					brackets++;
				else if (literal == ")")
				{
					if (--brackets < 0)
						return new SourceCoordinates(token.Line, token.Token.EndColumn);
				}
				else if (brackets == 0 && braces == 0 && literal == ";")
					return new SourceCoordinates(token.Line, token.Token.EndColumn);
			}
		}
		return SourceCoordinates.Invalid;
	}

	/// <summary>
	/// Finds the type of an "auto" variable by giving it a unique name in a copy of the buffer
	/// text, so the backend's declaration query finds exactly this variable, then puts the real
	/// name back into the answer.
	/// </summary>
	public AutoExpressionInfo ResolveAutoExpression(int line, int charOffset, ITextBuffer buffer)
	{
		string autoName;
		SourceCoordinates nameStart;
		var statementEnd = FindStatementEnd(line, charOffset, buffer, out autoName, out nameStart);
		if (!statementEnd.Valid || string.IsNullOrEmpty(autoName))
			throw new Exception("Cannot find the end of the 'auto' statement.");

		var current = buffer.GetText();
		int lineOffset;
		if (Microsoft.VisualStudio.ErrorHandler.Failed(buffer.GetTextLines().GetPositionOfLine(nameStart.Line, out lineOffset)))
			throw new Exception("Cannot get the absolute offset of the current line");

		// Checks that the buffer really holds the name at the computed offset, so that an outdated
		// token position cannot corrupt the copy.
		if (current.Substring(lineOffset + nameStart.CharOffset, autoName.Length) != autoName)
			throw new Exception("Auto variable name mismatch: " + current.Substring(lineOffset + nameStart.CharOffset, autoName.Length) + " instead of " + autoName);

		// The default GUID text is 36 characters, so with '-' changed to '_', "it" becomes a
		// 39-character identifier that cannot clash with real names.
		var nameToSubst = autoName + "_" + Guid.NewGuid().ToString().Replace('-', '_');

		var modified = current.Substring(0, lineOffset + nameStart.CharOffset) + nameToSubst + current.Substring(lineOffset + nameStart.CharOffset + autoName.Length);
		// On the name's own line the end column moves by the added length, 37 in this example; an
		// end on a later line is unaffected.
		if (statementEnd.Line == nameStart.Line)
			statementEnd.CharOffset += nameToSubst.Length - autoName.Length;

		DirectoryMatcher.TypeQueryResult result = backend.QueryDeclarationInfo(MasterTU, filePath, statementEnd.Line, statementEnd.CharOffset, nameToSubst, modified);

		if (result.Type != null)
			result.Type = result.Type.Replace(nameToSubst, autoName);

		return new AutoExpressionInfo() { Result = result, Location = nameStart };
	}

	/// <summary>
	/// Answers from the cached parse only: false when there is none, otherwise whatever the
	/// context's IsInsideCommentBlock says for the offset.
	/// </summary>
	public bool HasDiagnosticAt(int offset)
	{
		using (var result = AcquireParseResult(false, false))
		{
			if (result == null)
				return false;
			return result.Handle?.Context?.IsInsideCommentBlock(offset) == true;
		}
	}

	/// <summary>
	/// Reads the cached parse at the position; without a parse it returns the default value.
	/// </summary>
	public ColorizeResult GetSymbolInfo(SourceCoordinates position)
	{
		using (var result = AcquireParseResult(false, false))
			return result?.Handle?.Context?.GetDiagnosticAt(position) ?? default(ColorizeResult);
	}

	public void RequestParse(ParseReasonWrapper reason, int line, int column, int length, ITextBuffer buffer)
	{
	}

	public bool RequiresReparse => true;

	public IDiagnosticImageList ErrorImages => hostObject.ErrorImageListProvider;

	public ProjectJalsaVioBackend CodeEngine => backend;

	public Guid LanguageId => hostObject.ExtensionCommandGuid;

	/// <summary>
	/// Looks up the token's start rather than the caret column, so a caret in the middle of a name
	/// still finds it; a failed caret query returns the default value.
	/// </summary>
	private ColorizeResult GetColorizeResultAtCaret(IVsTextView view, ITextBuffer buffer)
	{
		int line, column;
		if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
			return default(ColorizeResult);

		Token token = buffer.GetToken(line, column);
		using (var result = AcquireParseResult(false, false))
			return result?.Handle?.Context?.GetDiagnosticAt(new SourceCoordinates(line, token.Start)) ?? default(ColorizeResult);
	}

	/// <summary>
	/// Returns 3 or 0 depending on the command; Command08 returns 3 only for a variable at the
	/// caret when the realtime watch feature is available.
	/// </summary>
	public int ComputeIndent(IVsTextView view, ITextBuffer buffer, uint commandId)
	{
		switch ((CppCommandId)commandId)
		{
			case CppCommandId.Command01:
			case CppCommandId.Command10:
				return 3;
			case CppCommandId.Command08:
			{
				ColorizeResult info = GetColorizeResultAtCaret(view, buffer);
				JumpNode variable = JumpNode.Variable;
				if (variable.Matches(info.Kind) && ServiceHost.SettingsManager.GetInstance().IsRealtimeWatchAvailable())
					return 3;
				return 0;
			}
			case CppCommandId.Command09:
				return 3;
			default:
				return 0;
		}
	}

	/// <summary>
	/// Runs a context-menu command; any failure, including no entity at the caret, is logged, and
	/// the method always returns 0.
	/// </summary>
	public int ProcessCommand(IVsTextView view, ITextBuffer buffer, uint commandId, uint options, IntPtr input, IntPtr output)
	{
		try
		{
			ProjectJalsaVioBackend.ResolvedSymbol[] symbols;
			switch ((CppCommandId)commandId)
			{
				case CppCommandId.Command01:
					backend.RefreshOpenBuffers();
					backend.PreprocessSelection(MasterTU, filePath, this, TextSpanExtensions.GetSelection(view), null);
					break;
				case CppCommandId.Command08:
					symbols = FindEntitiesAtCaret(view, buffer);
					// Only the first symbol found at the caret is used.
					ServiceHost.SettingsManager.GetInstance().AddRealtimeWatch(new RealtimeWatchRequest.ByClangID() { ClangGlobalID = symbols[0].Symbol.Id, DemangledName = symbols[0].Symbol.GetQualifiedName() });
					break;
				case CppCommandId.Command10:
					symbols = FindEntitiesAtCaret(view, buffer);
					CppLanguageServiceObject.ShowEntityInCodeExplorer(symbols[0].Symbol.Id);
					break;
				case CppCommandId.Command09:
					ToggleCodeJumpsAnnotations();
					break;
			}
		}
		catch (Exception ex)
		{
			backend.PreprocessorLog.LogException(ex, "while trying handle context menu command");
		}
		return 0;
	}

	/// <summary>
	/// Resolves the entity at the caret token's start without widening the scope, forcing a parse
	/// if needed; throws when nothing is found, so callers can always use element 0.
	/// </summary>
	private ProjectJalsaVioBackend.ResolvedSymbol[] FindEntitiesAtCaret(IVsTextView view, ITextBuffer buffer)
	{
		int line, column;
		if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
			throw new Exception("Failed to get the current cursor position");

		Token token = buffer.GetToken(line, column);
		var symbols = FindEntityReferences(new SourceCoordinates(line, token.Start), KeywordCategory.Identifier, null, true, CodeCompletionMode.References, ExpressionMode.Default, true, ParseTrigger.Forced);
		if (symbols == null || symbols.Length == 0)
			throw new Exception("Cannot locate entity at cursor location");
		return symbols;
	}

	/// <summary>
	/// Flips the host-wide suspension flag, which affects every open file, then tells this file's
	/// annotation cache to refresh.
	/// </summary>
	public void ToggleCodeJumpsAnnotations()
	{
		hostObject.SuspendCodeJumpsAnnotations = !hostObject.SuspendCodeJumpsAnnotations;
		annotationCache.RaiseChanged();
	}

	/// <summary>
	/// When the preprocessor lens follows the caret, open buffers are flushed to the backend first
	/// so the selection is preprocessed against current text.
	/// </summary>
	public void OnCaretMoved(IVsTextView view, ITextBuffer buffer, int line)
	{
		if (hostObject.AutoUpdatePreprocessorLens)
		{
			backend.RefreshOpenBuffers();
			backend.ScheduleSelectionPreprocess(MasterTU, filePath, TextSpanExtensions.GetSelection(view), this);
		}

		ServiceHost.SettingsManager.GetInstance()?.GetDebugSession()?.Windows?.Disassembly?.OnActiveDocumentLineChanged(filePath, line);
	}

	/// <summary>
	/// Tokenizes a watch-window line and returns its last token, or the default token when no
	/// tokenizer exists, nothing is produced or tokenizing throws.
	/// </summary>
	public Token GetTokenAt(ITokenSource source, string text)
	{
		CppTokenizer tokenizer = hostObject.ProvideImmediateWindowTokenizer();
		if (tokenizer == null)
			return default(Token);

		try
		{
			int state = 0;
			IEnumerable<Token> tokens = tokenizer.TokenizeWithState(source, -1, text, ref state, null, true);
			Token lastToken = default(Token);
			if (tokens != null)
			{
				foreach (Token token in tokens)
					lastToken = token;
			}
			return lastToken;
		}
		catch (Exception ex)
		{
			CodeCompletionLog.LogException(ex, "while trying to tokenize a watch window line");
			return default(Token);
		}
	}

	/// <summary>
	/// Yields the list from startIndex down to 0 lazily, so the chain reader sees the nearest
	/// tokens first.
	/// </summary>
	private IEnumerable<PreprocessorLines.TokenSpan> EnumerateBackwards(List<PreprocessorLines.TokenSpan> tokens, int startIndex)
	{
		for (int i = startIndex; i >= 0; i--)
			yield return tokens[i];
	}

	private bool SkipComments => !hostObject.Settings.Formatting.Indentation.IndentComments;

	/// <summary>
	/// Collects the expressions that the statements starting at startingLine refer to, in order of
	/// first appearance and without duplicates, optionally followed by "[returned value]"; it
	/// returns null on any failure.
	/// </summary>
	public string[] GetLineSymbols(IVsTextLines textLines, ITextBuffer buffer, int startingLine, int endingLine, int maxVariables)
	{
		try
		{
			string[] lines = ReadSourceLines(textLines);
			CodeModel model = new CodeModel(hostObject.GetAnnotatedKeywords(), false);
			var seenExpressions = new Dictionary<string, bool>();
			using (var tokenizer = new PreprocessorLines.LineTokenizer(this, lines, startingLine, 0, buffer))
			{
				SourceCoordinates start = CppIntelliSenseSource.FindStatementStart(tokenizer, startingLine, 0);
				var collectedTokens = new List<PreprocessorLines.TokenSpan>();
				// The runner calls this hint for each node it visits, collecting the statement's
				// tokens in source order.
				IndentationRunner.RunnerHint hint = node => collectedTokens.Add(new PreprocessorLines.TokenSpan() { Token = node.Token, Line = node.Location.Line });
				using (IndentationRunner runner = new IndentationRunner(model.Annotate(tokenizer.EnumerateDirectives(start.Line, start.CharOffset, null), SkipComments, true), SkipComments, hostObject.Settings.Formatting, hint, -1, -1))
				{
					runner.Run();
					var expressions = new List<string>();
					// The last collected token is dropped before the scan.
					if (collectedTokens.Count > 0)
						collectedTokens.RemoveAt(collectedTokens.Count - 1);

					for (int i = 0; i < collectedTokens.Count; i++)
					{
						if (collectedTokens[i].Token.Category == KeywordCategory.Identifier)
						{
							string identifier = tokenizer.GetTokenText(collectedTokens[i]);
							// Identifier tokens that start with a digit are skipped.
							if (identifier.Length <= 0 || identifier[0] < '0' || identifier[0] > '9')
							{
								// For each identifier the chain is read backwards from it, so
								// "a.b->c" becomes one expression rather than three names.
								CppIntelliSenseSource.ExpressionChainReader.ExpressionChain chain = CppIntelliSenseSource.ExpressionChainReader.ReadChain(tokenizer, EnumerateBackwards(collectedTokens, i), false);
								if (chain != null)
								{
									string expression = chain.BuildText(true);
									if (!string.IsNullOrEmpty(expression) && !seenExpressions.ContainsKey(expression))
									{
										expressions.Add(expression);
										seenExpressions[expression] = true;
									}
								}
							}
						}
					}

					if (ServiceHost.SettingsManager.GetInstance().ShowReturnedValue())
						expressions.Add("[returned value]");

					return expressions.ToArray();
				}
			}
		}
		catch (Exception ex)
		{
			CodeCompletionLog.LogException(ex, "while trying to scan for auto expressions");
			return null;
		}
	}

	/// <summary>
	/// Reads the whole buffer as one string and splits it on '\n', so lines of a CRLF file keep
	/// their trailing '\r'; failures from the text interfaces throw.
	/// </summary>
	static string[] ReadSourceLines(IVsTextLines tl)
	{
		int iLine;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(tl.GetLineCount(out iLine));
		int iLen;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(tl.GetLengthOfLine(iLine - 1, out iLen));
		string content;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(tl.GetLineText(0, 0, iLine - 1, iLen, out content));
		return content?.Split('\n');
	}

	/// <summary>
	/// Returns the span of the expression chain at the position, or an empty range when there is
	/// none or an error occurs.
	/// </summary>
	public SourceRange ResolveLocation(IVsTextView view, ITextBuffer buffer, SourceCoordinates position)
	{
		try
		{
			IVsTextLines textLines;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetBuffer(out textLines));
			var lines = ReadSourceLines(textLines);
			using (var tokenizer = new PreprocessorLines.LineTokenizer(this, lines, position.Line, position.CharOffset, buffer))
			{
				var chain = CppIntelliSenseSource.ExpressionChainReader.ReadChain(tokenizer, tokenizer.EnumerateTokens(false, position.CharOffset, -1, false), false);
				if (chain == null)
					return SourceRange.Empty;
				return chain.GetSpan();
			}
		}
		catch (Exception ex)
		{
			FileOperationsLog.LogException(ex, string.Format(" while trying to determine the expression span at ({0}, {1})", position.Line, position.CharOffset));
			return SourceRange.Empty;
		}
	}

	public bool IsNotDetached { get { return !detachedSource; } }

	private static string GetCommentContinuation(string line)
	{
		int starIndex = -1;
		for (int i = 0; i < line.Length; i++)
		{
			if (!char.IsWhiteSpace(line[i]) && line[i] != '/')
			{
				if (line[i] == '*')
					starIndex = i;
				else if (starIndex != -1)
					return line.Substring(0, i).Replace('/', ' ');
			}
		}

		if (starIndex != -1)
			return line.Substring(0, starIndex + 1).Replace('/', ' ');

		return null;
	}

	/// <summary>
	/// Computes the indentation for a new line and remembers the indent size and tab mode it was
	/// given; inside a multi-line comment with the star setting on, it continues the comment prefix
	/// of the line above instead.
	/// </summary>
	public string GetTooltip(IVsTextView view, ITextBuffer buffer, int line, int indentSize, bool useTabs, out string closingIndent)
	{
		this.indentSize = indentSize;
		this.useTabs = useTabs;
		if (backend.BackendObject.Settings.Comments.InsertStarForMultilineComments && line > 0 && CppTokenizer.GetTokenCategory(buffer.GetLineLength(line)) == KeywordCategory.Comment)
		{
			string continuation = GetCommentContinuation(buffer.GetLine(line - 1));
			if (continuation != null)
			{
				closingIndent = null;
				return continuation;
			}
		}

		return ComputeSmartIndent(view, buffer, line, indentSize, useTabs, LineKind.Normal, out closingIndent, false);
	}

	/// <summary>
	/// Returns the leading whitespace for a line, or null on failure. With clang-format it asks the
	/// formatter; otherwise it scans backwards through tokens to find the enclosing block, an open
	/// parenthesis and whether the previous statement ended, then adds indent levels according to
	/// the settings. For a '}' right after a line ending in '{', closingIndent receives the brace's
	/// own indentation.
	/// </summary>
	private string ComputeSmartIndent(IVsTextView view, ITextBuffer buffer, int line, int indentSize, bool useTabs, LineKind lineKind, out string closingIndent, bool keepBraceLevel = false)
	{
		closingIndent = null;
		try
		{
			hostObject.SynchronizeSettingsWithVSSettings();
			if (clangFormat != null)
			{
				using (EngineLog.BeginOperation(string.Format("Determining indentation for line #{0} using clang-format...", line), Array.Empty<object>()))
				{
					string closing;
					// The "x;" placeholder gives the formatter a statement on the line to place;
					// if a '}' shares the line, the brace's indentation is returned and the
					// placeholder's goes to closingIndent.
					string indent = ComputeClangFormatIndent(buffer, line, ClangFormatSnippets.PlaceholderSuffix, out closing) ?? "";
					if (closing != null)
					{
						closingIndent = indent;
						return closing;
					}
					return indent;
				}
			}

			using (var tokenizer = new PreprocessorLines.LineTokenizer(this, null, line, 0, buffer))
			{
				KeywordCategory lineCategory = CppTokenizer.GetTokenCategory(buffer.GetLineLength(line));
				if (lineCategory == KeywordCategory.Comment || lineCategory == KeywordCategory.StringLiteral || lineCategory == KeywordCategory.CharLiteral)
				{
					if (line == 0)
						return "";
					return IndentationHelper.GetLeadingWhitespace(buffer.GetLine(line - 1));
				}

				if (lineKind == LineKind.Normal)
				{
					string currentLine = tokenizer.GetLine(line);
					// Normal lines are reclassified when they end in ':' or start with '#', so
					// labels and directives entered without a kind are still handled.
					if (currentLine.TrimEnd(' ', '\t').EndsWith(":") || currentLine.TrimStart(' ', '\t').StartsWith("#"))
						lineKind = ClassifyLine(currentLine);
				}

				if (lineKind == LineKind.Preprocessor)
					return "";

				bool statementTerminated = false;
				bool hasComma = false;
				bool foundPreviousToken = false;
				int braceDepth = 0;
				int conditionDepth = 0;
				int parenthesisDepth = 0;
				bool inSwitch = false;
				bool inEnum = false;
				bool inNamespace = false;
				bool afterControlStatement = false;
				IndentState state = IndentState.Start3;
				string blockIndent = null;
				string parenthesisIndent = null;
				bool braceStartsLine = false;
				bool isInitializer = false;
				bool afterOpeningBrace = false;

				// The counting below treats the tokens as running backwards from the line: a '}'
				// raises braceDepth, and the '{' that brings it below zero encloses the line.
				foreach (PreprocessorLines.TokenSpan token in tokenizer.EnumerateTokens(false, -1, -1, true))
				{
					if (token.Token.Category == KeywordCategory.Comment || token.Token.Category == KeywordCategory.Whitespace)
						continue;

					// An '=' seen just before the enclosing '{' marks a brace initializer such as
					// "int a[] = {".
					if (afterOpeningBrace && token.Token.Category == KeywordCategory.Operator && tokenizer.GetTokenText(token) == "=")
						isInitializer = true;

					afterOpeningBrace = false;

					// Once the enclosing brace has been passed, the words before it classify the
					// block as a switch, enum or namespace; reaching '{', '}' or ';' first means
					// an ordinary block.
					if (blockIndent != null && braceDepth <= -1)
					{
						string text = tokenizer.GetTokenText(token);
						if (text == "{" || text == "}" || text == ";")
							break;
						if (text == "switch")
						{
							inSwitch = true;
							break;
						}
						if (text == "enum")
						{
							inEnum = true;
							break;
						}
						if (text == "namespace")
						{
							inNamespace = true;
							break;
						}
					}

					if (token.Token.Category == KeywordCategory.Bracket)
					{
						string text = tokenizer.GetTokenText(token);
						if (text == "}")
							braceDepth++;
						else if (text == "{")
						{
							// Only the '{' found while braceDepth is 0 is the enclosing one; its
							// line's indentation is the block's base, and braceStartsLine tells
							// whether the brace opened that line.
							if (braceDepth-- == 0)
							{
								blockIndent = IndentationHelper.GetLeadingWhitespace(tokenizer.GetLine(token.Line));
								braceStartsLine = blockIndent.Length == token.Token.StartColumn;
								afterOpeningBrace = true;
								isInitializer = false;
							}
						}
						else if (text == ")")
							parenthesisDepth++;
						else if (text == "(")
						{
							// The first unmatched '(' found before any enclosing brace fixes the
							// alignment column: for "    foo(a," the '(' ends at column 8, so the
							// next line gets four spaces plus four more and lines up under 'a'.
							if (parenthesisDepth-- == 0 && blockIndent == null && parenthesisIndent == null)
							{
								parenthesisIndent = IndentationHelper.GetLeadingWhitespace(tokenizer.GetLine(token.Line));
								int padding = token.Token.EndColumn - parenthesisIndent.Length;
								if (padding > 0)
									parenthesisIndent += new string(' ', padding);
							}
						}
					}

					// The first significant token before the line decides whether the previous
					// statement ended: ';', a brace, or the ':' of a label line ends it, ',' is
					// noted, and ')' switches to finding the matching '('.
					if (!foundPreviousToken)
					{
						if (token.Token.Category != KeywordCategory.Comment)
						{
							if (token.Token.Category == KeywordCategory.Operator)
							{
								string text = tokenizer.GetTokenText(token);
								if (text == ";")
									statementTerminated = true;
								else if (text == ":")
								{
									string tokenLine = tokenizer.GetLine(token.Line);
									if (tokenLine.TrimEnd(' ', '\t').EndsWith(":") && ClassifyLine(tokenLine) != LineKind.Normal)
										statementTerminated = true;
								}
								else if (text == ",")
									hasComma = true;
							}
							else if (token.Token.Category == KeywordCategory.Bracket)
							{
								string text = tokenizer.GetTokenText(token);
								if (text == "{" || text == "}")
									statementTerminated = true;
								else if (text == ")")
									state = IndentState.Parenthesis;
							}
							else if (token.Token.Category == KeywordCategory.Keyword && tokenizer.GetTokenText(token) == "else")
							{
								// A preceding "else" makes its own line the base and stops the
								// scan.
								blockIndent = IndentationHelper.GetLeadingWhitespace(tokenizer.GetLine(token.Line));
								break;
							}

							foundPreviousToken = true;
						}
					}
					else if (state == IndentState.Parenthesis)
					{
						if (token.Token.Category == KeywordCategory.Bracket)
						{
							string text = tokenizer.GetTokenText(token);
							if (text == ")")
								conditionDepth++;
							else if (text == "(")
							{
								// Once the '(' matching that ')' is found, the scan looks for the
								// keyword that owns the condition.
								if (conditionDepth-- == 0)
									state = IndentState.Body;
							}
						}
					}
					else if (state == IndentState.Body && token.Token.Category == KeywordCategory.Keyword && braceDepth == 0)
					{
						string text = tokenizer.GetTokenText(token);
						// An if, for or while owning the condition means the line is the unbraced
						// body of a control statement, indented one level from that keyword's
						// line.
						if (text == "if" || text == "for" || text == "while")
							afterControlStatement = true;

						if (afterControlStatement)
						{
							blockIndent = IndentationHelper.GetLeadingWhitespace(tokenizer.GetLine(token.Line));
							break;
						}
					}
				}

				// Inside a brace initializer outside parentheses the statement counts as ended
				// only after a comma, so "1," needs no continuation indent.
				if (isInitializer && parenthesisDepth == 0)
					statementTerminated = hasComma;

				// With parenthesis alignment enabled, an open '(' overrides every other rule.
				if (parenthesisIndent != null && hostObject.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation)
					return parenthesisIndent;

				bool noEnclosingBlock = false;
				if (blockIndent == null)
				{
					// Without an enclosing block the base is column 0 and block contents are not
					// indented.
					blockIndent = "";
					noEnclosingBlock = true;
				}

				string result = blockIndent;
				int levels = 0;
				if (afterControlStatement)
					levels++;
				else
				{
					bool indentOneMore = false;
					switch (lineKind)
					{
						case LineKind.CaseLabel:
							indentOneMore = hostObject.Settings.Formatting.Indentation.IndentCaseLabels;
							break;
						case LineKind.AccessSpecifier:
							indentOneMore = hostObject.Settings.Formatting.Indentation.IndentAccessSpecifiers;
							break;
						case LineKind.Label:
							switch (hostObject.Settings.Formatting.Indentation.IndentLabels)
							{
								case CppEngine.Statements.StatementFormattingSettings.LabelIndentation.Leftmost:
									result = "";
									indentOneMore = false;
									break;
								case CppEngine.Statements.StatementFormattingSettings.LabelIndentation.LessOneIndent:
									indentOneMore = false;
									break;
								case CppEngine.Statements.StatementFormattingSettings.LabelIndentation.None:
									indentOneMore = true;
									break;
							}
							break;
						default:
							// Braces on their own line under IndentBraces already carry the
							// indent, so block contents are indented only in the other cases, or
							// inside a switch or namespace.
							if ((!hostObject.Settings.Formatting.Indentation.IndentBraces || !braceStartsLine) | inSwitch | inNamespace)
							{
								if (inSwitch)
								{
									indentOneMore = hostObject.Settings.Formatting.Indentation.IndentCaseContents || hostObject.Settings.Formatting.Indentation.IndentCaseLabels;
									// With both case-label and case-content indentation on, switch
									// contents get two levels: one for the label and one for the
									// statement.
									if (hostObject.Settings.Formatting.Indentation.IndentCaseContents && hostObject.Settings.Formatting.Indentation.IndentCaseLabels)
										levels++;
								}
								else if (inNamespace)
									indentOneMore = hostObject.Settings.Formatting.Indentation.IndentNamespaceContents;
								else if (noEnclosingBlock)
									indentOneMore = false;
								else
									indentOneMore = hostObject.Settings.Formatting.Indentation.IndentBlockContents;
							}
							break;
					}

					if (indentOneMore)
						levels++;

					// An unfinished previous statement adds a continuation level: after "int x ="
					// inside a function with four-space levels, the next line gets 8 spaces; a
					// comma inside an enum does not count as unfinished.
					if (foundPreviousToken && !statementTerminated && !(inEnum & hasComma) && lineKind == LineKind.Normal)
						levels++;
				}

				string lineText = tokenizer.GetLine(line).TrimStart(' ', '\t');
				// For "}" right after a line ending in "{", closingIndent gets the full level
				// count before braces lose a level below.
				if (lineText.Length > 0 && lineText[0] == '}' && line > 0 && buffer.GetLine(line - 1).TrimEnd(' ', '\t').EndsWith("{"))
				{
					closingIndent = blockIndent;
					for (int i = 0; i < levels; i++)
						IndentationHelper.Indent(ref closingIndent, indentSize, useTabs);
				}

				// A line starting with '{' or '}' loses one level unless braces are indented or
				// keepBraceLevel asks to keep it.
				if (levels > 0 && !hostObject.Settings.Formatting.Indentation.IndentBraces && lineText.Length > 0 && (lineText[0] == '{' || lineText[0] == '}') && !keepBraceLevel)
					levels--;

				while (levels-- > 0)
					IndentationHelper.Indent(ref result, indentSize, useTabs);

				return result;
			}
		}
		catch (Exception ex)
		{
			FormattingLog.LogException(ex, "while trying to compute smart indentation");
			return null;
		}
	}

	/// <summary>
	/// Asks clang-format where a line's first character would be placed. The optional insertion
	/// goes at the line start with the line's leading blanks removed, and a '}' on that same line
	/// is tracked as well. Only replacements at or before the tracked offsets are applied to a
	/// copy, and the whitespace before each tracked offset is the answer.
	/// </summary>
	private string ComputeClangFormatIndent(ITextBuffer buffer, int line, string insertion, out string closingIndent)
	{
		string text = buffer.GetText();
		int lineOffset;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetTextLines().GetPositionOfLine(line, out lineOffset));
		int closingBraceOffset = -1;
		string modified;
		if (!string.IsNullOrEmpty(insertion))
		{
			// Example: a line "    }" with insertion "x;" becomes "x;}", and closingBraceOffset
			// points at the '}'.
			modified = text.Substring(0, lineOffset) + insertion + text.Substring(lineOffset).TrimStart(' ', '\t');
			for (int i = lineOffset; i < modified.Length; i++)
			{
				if (modified[i] == '}')
				{
					closingBraceOffset = i;
					break;
				}
				if (modified[i] == '\n')
					break;
			}
		}
		else
		{
			modified = text;
			// Without an insertion the tracked offset moves past the line's existing blanks to its
			// first visible character.
			for (; lineOffset < text.Length && (text[lineOffset] == ' ' || text[lineOffset] == '\t'); lineOffset++)
			{
			}
		}

		SourceText source = new SourceText(modified);
		closingIndent = null;
		int byteOffset = source.ToByteOffset(lineOffset);
		int closingByteOffset = closingBraceOffset < 0 ? -1 : source.ToByteOffset(closingBraceOffset);
		int lineStart = lineOffset;
		int closingStart = closingBraceOffset;
		byte[] replacementData = null;
		int count = 0;
		// The formatter works on UTF-8 bytes, so offsets are converted; it is asked about a
		// one-byte range at the line start.
		byte[] result = clangFormat.FormatBytes(filePath, source.Bytes, byteOffset, 1, ref count, out replacementData, 1);
		if (result == null)
			return null;

		string formatted = modified;
		foreach (CompletionContext.Replacement replacement in CompletionContext.ParseReplacements(result, replacementData))
		{
			// Replacements after the tracked offsets do not move them and are skipped; each
			// earlier one shifts the tracked offsets by its change in length.
			if (replacement.Offset <= Math.Max(byteOffset, closingByteOffset) && replacement.Text != null)
			{
				int start = source.ToCharOffset(replacement.Offset);
				int end = source.ToCharOffset(replacement.Offset + replacement.Length);
				formatted = formatted.Substring(0, start) + replacement.Text + formatted.Substring(end);
				if (replacement.Offset <= byteOffset)
					lineStart += replacement.Text.Length - (end - start);
				if (replacement.Offset <= closingStart)
					closingStart += replacement.Text.Length - (end - start);
			}
		}

		// The closing indentation is null when no '}' was tracked, because GetIndentationAt
		// rejects the offset -1.
		closingIndent = GetIndentationAt(formatted, closingStart);
		return GetIndentationAt(formatted, lineStart);
	}

	/// <summary>
	/// Returns the whitespace between the start of the offset's line and the offset: in "
	/// foo\n\t\tbar" the offset of 'b' gives "\t\t". Null when the offset is out of range or
	/// anything but tabs and spaces precedes it, for example after the formatter joined the line
	/// onto the previous one.
	/// </summary>
	private static string GetIndentationAt(string text, int offset)
	{
		if (offset >= 0 && offset < text.Length)
		{
			int lineStart = offset;
			for (; lineStart > 0; lineStart--)
			{
				if (text[lineStart - 1] == '\n')
					break;
			}

			string prefix = text.Substring(lineStart, offset - lineStart);
			if (prefix.FirstOrDefault(c => c != '\t' && c != ' ') != 0)
				return null;

			return prefix;
		}
		return null;
	}

	/// <summary>
	/// Converts the 0-based position to a text offset and asks the backend for the class
	/// information at that offset.
	/// </summary>
	public ClassDeclaration GetOverridableMethods(int line, int column)
	{
		using (CodeCompletionLog.BeginOperation("Overridable method list at {0}:({1},{2})", new object[] { Path.GetFileName(filePath), line + 1, column + 1 }))
		{
			int offset = backend.GetSourceText(filePath).GetOffset(new SourceCoordinates(line, column));
			return backend.GetIncludeInfo(MasterTU, filePath, offset);
		}
	}

	/// <summary>
	/// Runs before a character is inserted: swallows one repeat of the character recorded by
	/// SetTypedChar, and with the reset setting moves a '#' typed in the leading whitespace to the
	/// indentation computed for a preprocessor line.
	/// </summary>
	public void OnBeforeCharTyped(IVsTextView view, char ch, ITextBuffer buffer, ref bool handled)
	{
		bool matchesLastTypedChar = lastTypedChar == ch;
		// The recorded character is cleared on every call, so only the very next keystroke can be
		// swallowed.
		lastTypedChar = '\0';
		if (matchesLastTypedChar)
		{
			handled = true;
			return;
		}

		if (ch == '#' && hostObject.Settings.Formatting.Indentation.ResetPreprocessorDirectivesIndent)
		{
			try
			{
				int line, column;
				if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)) && column > 0)
				{
					string indent = IndentationHelper.GetLeadingWhitespace(buffer.GetLine(line));
					// Only when the caret is still within the leading whitespace, that is, '#'
					// starts the line's text.
					if (indent.Length >= column)
					{
						string closingIndent;
						string newIndent = ComputeSmartIndent(view, buffer, line, indentSize, useTabs, LineKind.Preprocessor, out closingIndent, false);
						view.ReplaceTextOnLine(line, 0, indent.Length, newIndent, newIndent.Length);
						int delta = newIndent.Length - indent.Length;
						view.SetCaretPos(line, column + delta);
					}
				}
			}
			catch (Exception ex)
			{
				FormattingLog.LogException(ex, "while trying to change the indentation of a preprocessor directive");
			}
		}
	}

	private List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> GetClangFormatEdits(ITextBuffer buffer, Microsoft.VisualStudio.TextManager.Interop.TextSpan span, bool stripMissingSemicolon = false)
	{
		return BuildFormatEdits(clangFormat, filePath, buffer.GetTextLines(), buffer.GetText(), span, stripMissingSemicolon);
	}

	/// <summary>
	/// Runs clang-format over a span, or the whole text for a default span, and turns its
	/// replacements into editor edits sorted by CompareSpans; null when the formatter returns
	/// nothing.
	/// </summary>
	public static List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> BuildFormatEdits(ProjectJalsaVioBackend.ClangFormatConfig clangFormat, string filePath, IVsTextLines textLines, string text, Microsoft.VisualStudio.TextManager.Interop.TextSpan sel = default(Microsoft.VisualStudio.TextManager.Interop.TextSpan), bool stripMissingSemicolon = false)
	{
		int start, end;
		if (!sel.Equals(default(Microsoft.VisualStudio.TextManager.Interop.TextSpan)))
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLine(sel.iStartLine, out start));
			start += sel.iStartIndex;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLine(sel.iEndLine, out end));
			end += sel.iEndIndex;
		}
		else
		{
			start = 0;
			end = text.Length;
		}

		var source = new SourceText(text);
		// Editor positions are character offsets but the formatter expects UTF-8 byte offsets, so
		// both ends are converted first.
		start = source.ToByteOffset(start);
		end = source.ToByteOffset(end);
		// A span whose end precedes its start is swapped, so the length passed is never negative.
		if (end < start)
		{
			int tmp = end;
			end = start;
			start = tmp;
		}

		int count = 0;
		byte[] replacementData = null;
		int flags = 0;
		// stripMissingSemicolon sets the value 2 in the flags given to FormatBytes.
		if (stripMissingSemicolon)
			flags |= 2;

		byte[] result = clangFormat.FormatBytes(filePath, source.Bytes, start, end - start, ref count, out replacementData, flags);
		if (result != null)
		{
			var entries = new List<PairUtilities.Pair<int, SpanEdit>>();
			var entriesMoving = new List<PairUtilities.Pair<int, SpanEdit>>();
			// Each replacement is listed twice, once by start and once by end offset, so that
			// MapToCoordinates can turn both into line and column positions.
			foreach (CompletionContext.Replacement replacement in CompletionContext.ParseReplacements(result, replacementData))
			{
				var edit = new SpanEdit() { tokenInfo = replacement };
				entries.Add(new PairUtilities.Pair<int, SpanEdit>(replacement.Offset, edit));
				entriesMoving.Add(new PairUtilities.Pair<int, SpanEdit>(replacement.GetEnd(), edit));
			}

			foreach (var r in PairUtilities.MapToCoordinates<SpanEdit>(source, entries))
				r.Second.startCoordinates = r.First.Key;

			foreach (var r in PairUtilities.MapToCoordinates<SpanEdit>(source, entriesMoving))
				r.Second.endCoordinates = r.First.Key;

			var replacements = entries.Select(x => x.Second.ToTextSpanPair()).ToList();
			replacements.Sort(SmartIndenter.CompareSpans);
			return replacements;
		}
		return null;
	}

	/// <summary>
	/// Formats the span and returns the edits, also giving back where the selection ends up. Paste
	/// formatting obeys its own setting. With clang-format the edits come from the formatter;
	/// otherwise statements in the span are re-indented by SmartIndenter.
	/// </summary>
	public IEnumerable<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> GetHighlights(IVsTextView view, ITextBuffer buffer, Microsoft.VisualStudio.TextManager.Interop.TextSpan span, SearchDirection direction, out SourceRange? selectionReformattingResult)
	{
		selectionReformattingResult = null;

		using (FormattingLog.BeginOperation("Reformatting text", Array.Empty<object>()))
		{
			try
			{
				hostObject.SynchronizeSettingsWithVSSettings();

				if (direction == SearchDirection.Paste && !hostObject.Settings.Formatting.AutoFormat.Pasting)
					return null;

				if (clangFormat != null)
				{
					SpanEditor selectionTracker = new SpanEditor(TextSpanExtensions.GetSelection(view));
					// The missing-semicolon flag is only set when the span reaches the buffer's
					// last line.
					List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits = GetClangFormatEdits(buffer, span, span.iEndLine >= buffer.GetLineCount() - 1);
					SourceRange range = TextSpanExtensions.ToRange(span);
					if (direction == SearchDirection.Paste)
						edits = edits != null ? edits.Where(p => TextSpanExtensions.ToRange(p.Key).Start < range.End).ToList() : null;

					if (edits != null)
					{
						foreach (KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> edit in edits)
							selectionTracker.ShiftForEdit(TextSpanExtensions.ToTagUpdate(edit));
					}

					selectionReformattingResult = selectionTracker.GetSpan();
					return edits;
				}

				int lineCount = buffer.GetLineCount();
				int startingLine = span.iStartLine, endingLine = span.iEndLine;
				CodeModel model = new CodeModel(hostObject.GetAnnotatedKeywords(), false);
				using (var tokenizer = new PreprocessorLines.LineTokenizer(this, null, 0, 0, buffer))
				{
					List<FormattableStatement> statements;
					SmartIndenter.BlockContext context = new SmartIndenter.BlockContext() { Kind = SmartIndenter.BlockKind.Global, Name = "" };
					var preprocessorLines = new List<CodeModel.LineRecord>();
					// For a partial span the block context is taken from the span's start and end;
					// if they differ, the global context is used.
					if (startingLine != 0 || endingLine != lineCount)
					{
						SmartIndenter.BlockContext startContext = SmartIndenter.FindBlockContext(tokenizer, span.iStartLine, span.iStartIndex - 1);
						SmartIndenter.BlockContext endContext = SmartIndenter.FindBlockContext(tokenizer, span.iEndLine, span.iEndIndex - 1);
						if (startContext.Equals(endContext))
							context = startContext;

						statements = SmartIndenter.GetStatementsInRange(tokenizer, SkipComments, context, model, new SourceCoordinates(span.iStartLine, span.iStartIndex), new SourceCoordinates(span.iEndLine, span.iEndIndex), false, hostObject.Settings.Formatting, preprocessorLines);
					}
					else
						statements = SmartIndenter.GetStatementsInRange(tokenizer, SkipComments, context, model, SourceCoordinates.Invalid, SourceCoordinates.Invalid, false, hostObject.Settings.Formatting, preprocessorLines);

					SmartIndenter indenter = new SmartIndenter(context, hostObject.Settings.Formatting, startingLine, endingLine, EditorOptions.None);
					foreach (FormattableStatement statement in statements)
						indenter.ApplyIndent(statement);

					// With the reset setting, every preprocessor line found in the range has its
					// indentation reset.
					if (hostObject.Settings.Formatting.Indentation.ResetPreprocessorDirectivesIndent)
					{
						foreach (CodeModel.LineRecord record in preprocessorLines)
							indenter.ResetIndentAt(record.Line);
					}

					return indenter.FormatLines(buffer, indentSize, useTabs);
				}
			}
			catch (Exception ex)
			{
				FormattingLog.LogException(ex, "while trying to reformat selection");
				return null;
			}
		}
	}

	public IUniversalSmartTagManager SmartTags => smartTagManager;

	public CacheBase CodeMap => annotationCache;

	/// <summary>
	/// Picks a smart tag for the position: any line containing "auto" (as a substring) gets the
	/// auto-type tag, then an implementation tag for the navigation bar's symbol, then the parse's
	/// quick fix for the token at the position; otherwise null, including on errors.
	/// </summary>
	public ISmartTagResolver ResolveSymbol(IVsTextView view, ITextBuffer buffer, SourceCoordinates position, out FlatSpan tagSpan)
	{
		tagSpan = default(FlatSpan);

		try
		{
			if (view == null || buffer == null)
				return null;

			var line = buffer.GetLine(position.Line);
			if (line != null && line.Contains("auto"))
				return AutoTypeSmartTag.Create(this, view, buffer, position, out tagSpan, line);

			NavigationBarManager.NavigationLocation location = navigationBar.CurrentLocation;
			if (location != null && location.Symbol != null && location.Source != null)
			{
				ISmartTagResolver tag = CreateImplementationSmartTag.TryCreate(this, location, view, buffer, position, out tagSpan);
				if (tag != null)
					return tag;
			}

			using (var result = AcquireParseResult(false, false))
			{
				if (result?.Handle?.Context?.codeJumpsProvider != null)
				{
					// The token just right of the position is tried first, and if that gives zero
					// the token at the position is used.
					Token token = buffer.GetToken(position.Line, position.CharOffset + 1);
					if (token.Line == 0)
						token = buffer.GetToken(position.Line, position.CharOffset);

					var tokenStart = new SourceCoordinates(position.Line, token.Start);
					ISmartTagResolver tag = result.Handle.Context?.codeJumpsProvider.CreateQuickFix(buffer, view, this, tokenStart, out tagSpan);
					if (tag != null)
						return tag;
				}
			}

			return null;
		}
		catch (Exception ex)
		{
			SmartTagsLog.LogException(ex, "while trying to create context-driven smart tags");
			return null;
		}
	}

	public void UpdateSymbolContext(ProjectJalsaVioBackend.ResolvedSymbol[] symbols)
	{
		navigationBar.ShowLocations(symbols);
	}

	/// <summary>
	/// Updates the navigation bar and smart tag for a caret move and tells the code map which
	/// entity is under the caret.
	/// </summary>
	public void OnPositionChanged(IVsTextView view, ITextBuffer buffer, SourceCoordinates position)
	{
		try
		{
			navigationBar.ShowFileTarget(view, buffer, position);
			smartTagManager.RefreshCurrentTag(view, buffer, position);

			ICodeMapProvider provider = hostObject.ServiceWrapper.CodeMapProvider;
			if (provider != null)
				provider.SetEntityAtCursorLocation(navigationBar?.CurrentLocation?.Info.Id);
		}
		catch (Exception ex)
		{
			FileOperationsLog.LogException(ex, "while handling caret move event");
		}
	}

	/// <summary>
	/// Creates a suggestion, such as a rename tag, after an edit that stays on one line; nothing is
	/// created while the host suppresses change-driven tags, during completion, or before any parse
	/// exists.
	/// </summary>
	public ISmartTagSession ResolveTarget(ITextBuffer buffer, TextChange change, out FlatSpan tagSpan)
	{
		tagSpan = default(FlatSpan);

		if (ServiceObject.SuppressChangeDrivenTags != 0 || ServiceObject.ServiceWrapper.IsCompleting)
			return null;

		try
		{
			// AcquireParseResult takes resultLock again on the same thread, which Monitor allows,
			// so the null check and the reference are taken without another thread swapping the
			// result in between.
			lock (resultLock)
			{
				if (currentResult == null)
					return null;

				if (change.End.Line == change.Start.Line && change.NewEnd.Line == change.End.Line && buffer.GetLine(change.Start.Line) != null)
				{
					using (var result = AcquireParseResult(false, false))
					{
						if (result?.Handle?.Context?.codeJumpsProvider != null)
						{
							ISmartTagSession tag = result.Handle.Context?.codeJumpsProvider.CreateSpanSuggestion(buffer, this, change, out tagSpan);
							if (tag is RenameSmartTag)
								SmartTagsLog.Log("Created a rename smart tag for '{0}' (original token = '{1}')", new object[] { ((RenameSmartTag)tag).Symbol, ((RenameSmartTag)tag).SymbolName });
							return tag;
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			SmartTagsLog.LogException(ex, "while trying to create a change-driven smart tag");
		}

		return null;
	}

	public void OnWindowActivated(IVsCodeWindow window, bool prepareToPerformSyncCallbacks)
	{
		navigationBar.AttachCodeWindow(window, prepareToPerformSyncCallbacks, MasterTU, null);
	}

	/// <summary>
	/// Fetches semantic data for the master unit directly from the backend, without using the
	/// cached parse.
	/// </summary>
	public DebugData GetSemanticInfo(ParseFlags flags, bool allowDelayedParse = true)
	{
		return backend.GetRdbDataBlock(MasterTU, filePath, flags, allowDelayedParse);
	}

	public void NavigateToOffset(int offset, SourceInsights insights)
	{
		try
		{
			// A missing insights object is turned into an exception so that it is logged like any
			// other failure.
			if (insights == null)
				throw new Exception();

			var coordinates = insights.GetPositionCoordinates(offset);
			NavigateToCoordinates(coordinates);
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to navigate to offset");
		}
	}

	public void NavigateToCoordinates(SourceCoordinates coordinates)
	{
		try
		{
			backend.ShowDocument(filePath, new LineColumnRange() { StartLine = coordinates.Line, StartColumn = coordinates.Line, EndLine = coordinates.CharOffset, EndColumn = coordinates.CharOffset });
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to navigate to offset");
		}
	}

	public SymbolLookup GetEntityMetadata(uint offset, string name, bool exactMatch = false)
	{
		return backend.GetSymbolAt(MasterTU, name, offset, exactMatch);
	}

	/// <summary>
	/// Resolves a symbol to its definition and opens it. The first attempt forces a parse; if it
	/// finds no overloads, a second attempt accepts only an indexed result. The resolved location
	/// is opened on the backend's UI thread.
	/// </summary>
	private void NavigateToDefinition(SymbolLookup lookup, LanguageServiceProviders.TriggerKind kind)
	{
		try
		{
			for (int attempt = 0; attempt < 2; attempt++)
			{
				using (var result = GetOrParse(attempt != 0 ? ParseTrigger.Default : ParseTrigger.Forced, kind == LanguageServiceProviders.TriggerKind.Explicit))
				{
					if (result == null)
						throw new Exception("Failed to parse source");

					ProjectJalsaVioBackend.ResolvedSymbol symbol = result.FindSymbol(lookup, filePath, false, ExpressionMode.Exact);
					// A first-attempt symbol without overloads is retried with the Default trigger
					// rather than used.
					if (attempt == 0 && (symbol?.Overloads?.Length ?? 0) == 0)
						continue;

					if (attempt == 0 && symbol != null)
					{
						SourceText sourceText = backend.GetSourceText(filePath);
						// First-attempt positions are converted to the current text, as in
						// FindEntityReferences.
						result.Handle.Context.TryConvertPosition(symbol.Symbol.File, ref symbol.Symbol.Offset, sourceText);
						if (symbol.Overloads != null)
						{
							for (int i = 0; i < symbol.Overloads.Length; i++)
								result.Handle.Context.TryConvertPosition(symbol.Overloads[i].File, ref symbol.Overloads[i].Offset, sourceText);
						}
					}

					var handler = new CppIntelliSenseSource.NavigationHandler(new ProjectJalsaVioBackend.ResolvedSymbol[] { symbol }, this, SourceCoordinates.Invalid);
					// The navigation itself runs on the backend's UI thread, and failures there
					// are swallowed.
					backend.BackendObject.BeginInvoke(new ThreadStart(() =>
					{
						try
						{
							LanguageServiceProviders.SourceLocation location = handler.ResolveNavigation(kind, null, null);
							if (location.FullPath != null)
								backend.ShowDocument(location.FullPath, location.Position);
						}
						catch
						{
						}
					}));
					return;
				}
			}
		}
		catch (Exception ex)
		{
			EngineLog.LogException(ex, "while trying to navigate to definition/declaration");
			CppLanguageServiceObject.ReportException(ex, false);
		}
	}

	/// <summary>
	/// Resolving needs a parse, so it runs on its own thread to keep the caller responsive.
	/// </summary>
	public void StartNavigation(SymbolLookup lookup, LanguageServiceProviders.TriggerKind kind)
	{
		new Thread(() => NavigateToDefinition(lookup, kind)).Start();
	}

	internal void SetTypedChar(char charTyped)
	{
		lastTypedChar = charTyped;
	}

	/// <summary>
	/// Tells whether an action can run at the caret: Previous when the entity maps to a code-map
	/// node type, None when the caret is on an include path, Next always, and Definition when the
	/// parse has a span at the caret.
	/// </summary>
	public bool TryNavigate(NavigationAction action, IVsTextView view, ITextBuffer buffer)
	{
		switch (action)
		{
			case NavigationAction.Previous:
				return CodeMapBackend.ToNodeType(GetColorizeResultAtCaret(view, buffer).Kind) != 0;
			case NavigationAction.None:
			{
				int line, column;
				if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
					return false;
				return CppTokenizer.GetTokenCategory(buffer.GetToken(line, column).Line) == KeywordCategory.IncludePath;
			}
			case NavigationAction.Next:
				return true;
			case NavigationAction.Definition:
				try
				{
					using (var result = AcquireParseResult(false, false))
					{
						if (result?.Handle?.Context?.codeJumpsProvider != null)
						{
							int line, column;
							if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
								return false;

							TokenSpanIndex.ResolvedSpan? span = result.Handle.Context?.codeJumpsProvider.FindSpanAt(buffer, this, new SourceCoordinates(line, column));
							if (span?.Text != null)
								return true;
						}
					}
				}
				catch (Exception ex)
				{
					CodeCompletionLog.LogException(ex, null);
				}
				return false;
			default:
				return false;
		}
	}

	/// <summary>
	/// Runs an action: Previous adds the caret entity to the code map, Next switches between header
	/// and source, None opens the included file, and Definition asks for a new name for the symbol
	/// at the caret and applies the rename.
	/// </summary>
	public void ExecuteNavigation(NavigationAction action, IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMapProvider)
	{
		switch (action)
		{
			case NavigationAction.Previous:
				AddToCodeMap(view, buffer, codeMapProvider);
				return;
			case NavigationAction.Next:
				try
				{
					// A file whose extension is not a source extension is taken as a header, so
					// its counterpart is a source.
					bool lookingForSource = !hostObject.IsSourceFileExtension(Path.GetExtension(filePath));
					var nameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
					var directory = Path.GetDirectoryName(filePath);
					EngineLog.Info2("Searching for a source/header file matching " + filePath + "...");

					string partialMatch = null;

					// Open project files are searched first: one in the same folder opens at once,
					// otherwise the first match from another folder is remembered; for
					// "src/foo.cpp", "src/foo.h" beats "inc/foo.h".
					foreach (string file in backend.GetOpenFilePaths())
					{
						if (IsCounterpartFile(file, nameWithoutExtension, lookingForSource))
						{
							if (partialMatch == null)
								partialMatch = file;

							if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetDirectoryName(file), directory) == 0)
							{
								EngineLog.Info2("\tFound full match: " + file + ".");
								hostObject.ServiceWrapper.CreateTextView(file, null, true);
								return;
							}
							EngineLog.Info2("\tFound a partial match: " + file + ".");
						}
					}

					if (partialMatch != null)
					{
						EngineLog.Info2("No full match found. Opening a partial match: " + partialMatch + ".");
						hostObject.ServiceWrapper.CreateTextView(partialMatch, null, true);
						break;
					}

					EngineLog.Info2("No match found. Looking for other similar files in " + Path.GetDirectoryName(filePath) + "...");
					// Next come files in this folder with the same base name and a supported
					// extension.
					foreach (string file in Directory.GetFiles(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".*"))
					{
						EngineLog.Info2("Found " + file + ".");
						if (hostObject.IsSupportedFileExtension(Path.GetExtension(file)) && IsCounterpartFile(file, nameWithoutExtension, lookingForSource))
						{
							hostObject.ServiceWrapper.CreateTextView(file, null, true);
							return;
						}
					}

					EngineLog.Info2("No match found. Looking for open documents with similar names...");
					// Last come open documents; if none matches, the status bar names the missing
					// file kind and the project file.
					foreach (OpenDocument document in hostObject.ServiceWrapper.GetOpenDocuments())
					{
						if (IsCounterpartFile(document.FilePath, nameWithoutExtension, lookingForSource))
						{
							EngineLog.Info2("Found " + document.FilePath);
							hostObject.ServiceWrapper.CreateTextView(document.FilePath, null, true);
							return;
						}
					}

					IVsStatusbar statusBar = backend.GetService<SVsStatusbar, IVsStatusbar>();
					if (statusBar != null)
						statusBar.SetText("No " + (lookingForSource ? "source" : "header") + " with a name of " + nameWithoutExtension + " found in " + Path.GetFileName(projectFile));
				}
				catch (Exception ex)
				{
					CppLanguageServiceObject.ReportException(ex, true);
				}
				break;
			case NavigationAction.None:
				try
				{
					int line, column;
					Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out column));
					string includePath = CppIntelliSenseSource.ResolveIncludePath(this, view, line, column);
					// The include opens only if it is a URL or an existing file; otherwise the
					// status bar explains the failure.
					if (!string.IsNullOrEmpty(includePath) && (ProjectJalsaVioBackend.IsUrl(includePath) || File.Exists(includePath)))
						hostObject.ServiceWrapper.CreateTextView(includePath, null, true);
					else
					{
						IVsStatusbar statusBar = backend.GetService<SVsStatusbar, IVsStatusbar>();
						if (statusBar != null)
							statusBar.SetText("Cannot resolve the #include directive. Please check your include search path in IntelliSense settings.");
					}
				}
				catch (Exception ex)
				{
					CodeCompletionLog.LogException(ex, null);
				}
				break;
			case NavigationAction.Definition:
				try
				{
					using (var result = AcquireParseResult(false, false))
					{
						if (result?.Handle?.Context?.codeJumpsProvider != null)
						{
							int line, column;
							if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
								break;

							TokenSpanIndex.ResolvedSpan span = result.Handle.Context?.codeJumpsProvider.FindSpanAt(buffer, this, new SourceCoordinates(line, column)) ?? default(TokenSpanIndex.ResolvedSpan);
							// The span is the one at the caret in the cached parse; if it has no
							// text, the rename is refused.
							if (span.Text == null)
								throw new Exception("Invalid rename trigger");

							// The span's start is mapped to the current text; when mapping fails
							// the user is asked to save and retry.
							SourceCoordinates updatedCoordinates = result.Handle.Context.MapSourceCoordinates(span.Span.Start, AdornmentSet.ParseOptions.None);
							if (!updatedCoordinates.Valid)
								throw new Exception("Failed to locate the token in the updated file. Please save your code and retry.");

							// The dialog may toggle linked renames, and the choice is kept for the
							// next rename in this session.
							var newName = VisualGDB.Common_GUI.WPF.RenameWindow.Ask(span.Text, span.Symbol.GetQualifiedName(), ref linkedRenamesEnabled);
							if (newName != null && newName != span.Text)
								RenameSmartTag.ApplyRename(this, buffer, span, updatedCoordinates, newName, !linkedRenamesEnabled, null);
						}
					}
				}
				catch (Exception ex)
				{
					CppLanguageServiceObject.ReportException(ex, true);
				}
				break;
			default:
				return;
		}
	}

	public event EventHandler TopBarChanged;

	/// <summary>
	/// A counterpart has the same base name, compared case-insensitively, and the opposite kind of
	/// file to the one the caller has.
	/// </summary>
	private bool IsCounterpartFile(string file, string nameWithoutExtension, bool lookingForSource)
	{
		if (StringComparer.InvariantCultureIgnoreCase.Compare(nameWithoutExtension, Path.GetFileNameWithoutExtension(file)) != 0)
			return false;

		return hostObject.IsSourceFileExtension(Path.GetExtension(file)) == lookingForSource;
	}

	/// <summary>
	/// Adds the caret entity to the project's code map in one transaction; when enabled and more
	/// than one node exists, it also searches references among all nodes and links them, but only
	/// if the search is complete when polled.
	/// </summary>
	private void AddToCodeMap(IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMapProvider)
	{
		try
		{
			int line, column;
			if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
				return;

			Token token = buffer.GetToken(line, column);
			backend.RefreshOpenBuffers();

			var symbols = FindEntityReferences(new SourceCoordinates(line, token.Start), KeywordCategory.Identifier, null, true, CodeCompletionMode.References, ExpressionMode.Default, true, ParseTrigger.Forced);
			if (symbols == null || symbols.Length == 0)
				throw new Exception("Cannot locate entity at cursor location");

			IOwnedCodeMapTransaction transaction = codeMapProvider.CreateOrGetCodeMapForCurrentProject().BeginTransaction();
			CodeMapBackend.FindOrCreateNode(transaction, symbols[0].Symbol.CreateNodeDescriptor(), CodeMapBackend.ToNodeType(symbols[0].Symbol.Kind), ServiceObject.Settings.CodeMap.StripScopeFromNodeNames);

			if (ServiceObject.Settings.CodeMap.FetchConnectionsToExistingNodes)
			{
				ICodeMapNode[] nodes = transaction.GetAllGraphNodes();
				if (nodes != null && nodes.Length > 1)
				{
					GlobalSymbolSearch.SearchGroupKey key = default(GlobalSymbolSearch.SearchGroupKey);
					key.Kind = CodeMapRelationKind.References;
					key.Filters = CollectionHelpers.Map<ICodeMapNode, DirectoryMatcher.NodeDescriptor>(nodes, CodeMapBackend.ToSymbolKey);
					GlobalSymbolSearch.SearchRequest request = key.CreateRequest(null);

					var search = new GlobalSymbolSearch(backend, backend.BackendObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.CodeMapTitle, new GlobalSymbolSearch.SearchRequest[] { request });
					RefactorSearchStatusForm.ShowForProgress(search, symbols[0].Symbol.GetQualifiedName());

					if (search.Poll(0).IsComplete)
						CodeMapBackend.CreateLinks(transaction, nodes, request.Records);
				}
			}

			transaction.Complete();
		}
		catch (Exception ex)
		{
			CodeMapLog.LogException(ex, "while trying to add entity on code map");
			// A missing method is shown as a message that the IDE is too old; other errors go to
			// the host's report.
			if (ex is MissingMethodException)
				System.Windows.Forms.MessageBox.Show("Your Visual Studio version is too old. Please install VS2012 Update 3 or later.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			else
				CppLanguageServiceObject.ReportException(ex, false);
		}
	}

	/// <summary>
	/// Returns this file when it is already of the requested kind; otherwise the first open project
	/// file with the same base name (lowercased) and that kind, or this file if there is none.
	/// </summary>
	internal string GetCounterpartFile(bool source)
	{
		if (ServiceObject.IsSourceFileExtension(Path.GetExtension(filePath)) == source)
			return FilePath;

		var filenameNoExt = Path.GetFileNameWithoutExtension(filePath).ToLower();

		foreach (string s in backend.GetOpenFilePaths())
			if (Path.GetFileNameWithoutExtension(s).ToLower() == filenameNoExt && hostObject.IsSourceFileExtension(Path.GetExtension(s)) == source)
				return s;

		return FilePath;
	}

	/// <summary>
	/// Reads the clipboard text as context; on failure the context is null.
	/// </summary>
	public void GetContext(IVsTextView view, ITextBuffer buffer, out object context)
	{
		try
		{
			context = ClipboardHelper.GetText(IntPtr.Zero);
		}
		catch
		{
			context = null;
		}
	}

	/// <summary>
	/// Shows the clipboard history menu one line below the caret; false when the line height is
	/// unavailable.
	/// </summary>
	public bool RunWithLock(IVsTextView view, ITextBuffer buffer, ThreadStart callback)
	{
		System.Drawing.Point caretPoint = SmartSuggestionListForm.GetCaretScreenPoint(view);
		int lineHeight;
		if (Microsoft.VisualStudio.ErrorHandler.Failed(view.GetLineHeight(out lineHeight)))
			return false;

		return backend.BackendObject.ClipboardRing.ShowHistoryMenu(caretPoint.X, caretPoint.Y + lineHeight, view, callback);
	}

	/// <summary>
	/// Records the string into the clipboard ring; non-string context becomes null, and errors are
	/// ignored.
	/// </summary>
	public void SetContext(IVsTextView view, ITextBuffer buffer, object context)
	{
		try
		{
			backend.BackendObject.ClipboardRing.RecordClipboard(context as string);
		}
		catch
		{
		}
	}

	public void OnViewClosed(IVsTextView view)
	{
		navigationBar.InstallSmartBar(view);
	}

	/// <summary>
	/// Comments or uncomments every line of the selection with "//" and always returns true. A
	/// selection ending at column 0 leaves its last line out, and lines are processed from the
	/// bottom up.
	/// </summary>
	public bool TryAdjustSpan(ITextBuffer buffer, ref Microsoft.VisualStudio.TextManager.Interop.TextSpan selection, bool comment)
	{
		var lineCount = buffer.GetLineCount();
		var transformations = new List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>>();

		int iEnd = selection.iEndLine;
		if (selection.iEndIndex == 0)
			iEnd--;

		for (int i = Math.Min(iEnd, lineCount - 1); i >= selection.iStartLine; i--)
		{
			var str = buffer.GetLine(i);
			if (str != null)
			{
				if (comment)
				{
					int indent = 0;
					// With the start-of-text style, "//" goes after the line's indentation;
					// otherwise at column 0.
					if (backend.BackendObject.Settings.TypingAssist.CommentingStyle == CppLanguageServiceSettings.CommentingStyle.StartOfText)
						indent = IndentationHelper.GetLeadingWhitespace(str).Length;

					transformations.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan() { iStartLine = i, iEndLine = i, iStartIndex = indent, iEndIndex = indent }, "//"));
				}
				else
				{
					var indent = (IndentationHelper.GetLeadingWhitespace(str) ?? "").Length;

					// Uncommenting removes "//" only when it directly follows the indentation: "
					// //x" becomes "    x", while "x; // note" is left alone.
					if (str.Length >= indent + 2 && str[indent] == '/' && str[indent + 1] == '/')
						transformations.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan() { iStartLine = i, iEndLine = i, iStartIndex = indent, iEndIndex = indent + 2 }, ""));
				}
			}
		}

		buffer.ApplySpanEdits(transformations, null, default(SourceRange?));
		return true;
	}

	/// <summary>
	/// True when the project manager now gives this path an engine other than the current backend.
	/// </summary>
	public bool TryResume()
	{
		ICompilerFlagsSession session = hostObject.ProjectManager.GetEngineForPath(FilePath, null);
		return session != null && !ReferenceEquals(session, backend);
	}

	public bool CanApply(IJalsaVioProject project)
	{
		return ReferenceEquals(project, backend);
	}

	public Guid ServiceId => CppLanguageServiceObject.guidVcLanguageService;

	public bool IsBuildConfigured => backend.IsSystemHeader(MasterTU.GetFileName(false));

	/// <summary>
	/// True only for a file that started without a master unit and whose current unit is valid but
	/// has no including source.
	/// </summary>
	public bool IsOrphanSource
	{
		get { return startedWithoutMasterTU && MasterTU.IsValid() && MasterTU.SourceFile == null; }
	}

	public string FormattingBackendName => clangFormat?.FormatFilePath;

	/// <summary>
	/// The getter is private, for the fix tips and top bar; setting a new non-null counter
	/// refreshes the top bar, and setting the same one does nothing.
	/// </summary>
	public IResettable ChangeCounter
	{
		private get
		{
			return changeCounter;
		}
		set
		{
			if (ReferenceEquals(changeCounter, value))
				return;

			changeCounter = value;
			if (value != null)
				RefreshTopBarModel(null);
		}
	}

	public bool HasErrors => ServiceObject.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.Advanced;

	public IJalsaVioHost SymbolContextTracker => navigationBar;

	public bool IsDisposed => disposed;

	/// <summary>
	/// The previous search bar is disposed before the new one replaces it.
	/// </summary>
	public void SetDeclarationSearchBar(IDeclarationSearchBarModel model)
	{
		((IDisposable)searchBarModel)?.Dispose();
		searchBarModel = model;
	}

	/// <summary>
	/// Installs a filter matching exactly this file's path with a handler that logs the reparse;
	/// any failure is logged.
	/// </summary>
	private void OnMasterTUChanged()
	{
		try
		{
			hostObject.ServiceWrapper.SetFilterHandler(new FileFilter(IsMasterChangeTarget), new FileEventHandler(OnMasterChangeReparse));
			hostObject.Status.UpdateLastKnownTU(MasterTU);
		}
		catch (Exception ex)
		{
			FileOperationsLog.LogException(ex, "while trying to initiate TU change-triggered reparse for " + filePath);
		}
	}

	/// <summary>
	/// Compares paths with culture rules and case-sensitively, so only the identical string
	/// matches.
	/// </summary>
	private bool IsMasterChangeTarget(string file)
	{
		return StringComparer.InvariantCulture.Compare(file, filePath) == 0;
	}

	private void OnMasterChangeReparse(string file)
	{
		FileOperationsLog.Log("Reparsing {0} after a the master TU has changed", new object[] { file });
	}

	/// <summary>
	/// Installs a filter for this file with the header-discovery handler; called through
	/// ForceReparse on the host's thread.
	/// </summary>
	private void ScheduleReparse()
	{
		try
		{
			hostObject.ServiceWrapper.SetFilterHandler(new FileFilter(IsReparseTarget), new FileEventHandler(OnHeaderDiscoveryReparse));
		}
		catch (Exception ex)
		{
			FileOperationsLog.LogException(ex, "while trying to initiate a reparse for " + filePath);
		}
	}

	private bool IsReparseTarget(string file)
	{
		return StringComparer.InvariantCulture.Compare(file, filePath) == 0;
	}

	private void OnHeaderDiscoveryReparse(string file)
	{
		FileOperationsLog.Log("Reparsing {0} after discovering more header directories", new object[] { file });
	}

	/// <summary>
	/// Top-bar tip for invalid line endings; its button calls Reset on the session's change
	/// counter.
	/// </summary>
	private class LineEndingFixModel : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		private SourceFileSession session;

		public LineEndingFixModel(SourceFileSession session)
		{
			this.session = session;
		}

		public string Text => "The current file contains invalid line endings incompatible with Clang IntelliSense.";

		public string ButtonText => "Fix line endings";

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			session.ChangeCounter?.Reset();
		}
	}

	/// <summary>
	/// Top-bar tip for an unsupported encoding; its button writes the UTF-8 code page into the
	/// counter's Revision, which RefreshTopBarModel then treats as supported.
	/// </summary>
	private class EncodingFixModel : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		private SourceFileSession session;

		public EncodingFixModel(SourceFileSession session)
		{
			this.session = session;
		}

		public string Text => "The current file is using an encoding that is not supported by Clang IntelliSense.";

		public string ButtonText => "Switch Encoding to UTF-8";

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			session.ChangeCounter.Revision = Encoding.UTF8.CodePage;
		}
	}

	/// <summary>
	/// Top-bar tip for a file outside every known unit; the text differs for headers, and the
	/// button restarts the master lookup and raises HighLevelFixAttempted.
	/// </summary>
	private class DetachedSourceTipModel : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, IBasicTopBarFixModel, ITopSourceBarModel, IDisposable, IHighLevelHeaderDiscoveryTip
	{
		private SourceFileSession session;
		private readonly string text;

		public DetachedSourceTipModel(SourceFileSession session, string projectName, bool isHeader)
		{
			this.session = session;
			if (isHeader)
			{
				text = "The current header file is not included by any known sources. IntelliSense will use default settings for " + projectName + " until the file is included from a C/C++ source.";
				return;
			}
			text = "The current file is not built by any known projects or included by any known sources. IntelliSense will use default settings for " + projectName + " until this is resolved.";
		}

		public string Text => text;

		public string ButtonText => "Refresh";

		public event EventHandler HighLevelFixAttempted;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}

		public void Execute()
		{
			try
			{
				// Errors from restarting the lookup are reported through the host instead of
				// reaching the bar.
				session.RetryMasterLookup();
				HighLevelFixAttempted?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				session.ServiceObject.ReportException(ex);
			}
		}
	}

	/// <summary>
	/// A formatter replacement whose byte offsets BuildFormatEdits has mapped to start and end
	/// coordinates; ToTextSpanPair turns it into an editor edit.
	/// </summary>
	private class SpanEdit
	{
		public CompletionContext.Replacement tokenInfo;
		public SourceCoordinates startCoordinates;
		public SourceCoordinates endCoordinates;

		public KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> ToTextSpanPair()
		{
			return new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(TextSpanExtensions.ToTextSpanFromRange(new SourceRange(startCoordinates, endCoordinates)), tokenInfo.Text);
		}
	}

	/// <summary>
	/// Placeholder text inserted before asking clang-format for a line's indentation: "x;" stands
	/// for a statement on an empty line, and ";\r\n" is used for the blank line inside a new block.
	/// </summary>
	private static class ClangFormatSnippets
	{
		public const string PlaceholderSuffix = "x;";
		public const string SemicolonNewlineSuffix = ";\r\n";
	}

	/// <summary>
	/// How a request may use the cached parse: Default needs a refreshed and indexed result, Forced
	/// accepts any refreshed result, and Silent never parses in GetOrParse.
	/// </summary>
	public enum ParseTrigger
	{
		Default = 0,
		Forced = 1,
		Silent = 2,
	}

	/// <summary>
	/// Type answer for an "auto" variable together with where its name starts in the buffer.
	/// </summary>
	public struct AutoExpressionInfo
	{
		public DirectoryMatcher.TypeQueryResult Result;
		public SourceCoordinates Location;
	}

	/// <summary>
	/// Phases of the backward scan in ComputeSmartIndent: the previous token, then the matching '('
	/// of a condition, then the keyword owning it.
	/// </summary>
	private enum IndentState
	{
		Start3 = 0,
		Parenthesis = 1,
		Body = 2,
	}

	/// <summary>
	/// Line kinds from ClassifyLine; only Normal lines can get a continuation indent.
	/// </summary>
	private enum LineKind
	{
		Normal = 0,
		Label = 1,
		CaseLabel = 2,
		AccessSpecifier = 3,
		Preprocessor = 4,
	}
}
