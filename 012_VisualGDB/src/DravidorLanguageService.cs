/*
 * Connects a pluggable ILanguageService wrapper to the Visual Studio managed package
 * LanguageService. Colorizing, parse requests, error-list and task-list updates, immediate-window
 * statement completion and document navigation all pass through it. Each open text buffer gets one
 * ColorizeContext, kept in m_openFiles: GetCodeFile creates it lazily and the RemoveCodeFile
 * callback drops it, and most entry points resolve a buffer to this context before acting.
 * ParseInternal serves both the package's own parse requests and the single-slot BackgroundParser,
 * turning the wrapper's parse results into brace matches, highlights and CodeMapAuthoringScope
 * objects. The view held in m_LastPreferredView decides which file's errors ParseErrorListProvider
 * shows, and ReparseAll and ReparseMatching clear that view to force the refresh to run again.
 */
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using MeldeTia.Tools;
using GalleRio;
using GalleRio.CppEngine;
using GalleRio.GUI;
using GalleRio.IntelliSense;
using AlviVia;
using System.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;

internal partial class DravidorLanguageService : LanguageService, LanguageServiceProvider, IVsImmediateStatementCompletion, IVsImmediateStatementCompletion2
{
	/// <summary>
	/// Supplies the name, parser, tokenizer, colorable items and reparse settings; the
	/// language-specific decisions in this class are delegated to it.
	/// </summary>
	readonly ILanguageService m_SourceTreeWrapper;
	/// <summary>
	/// Read by EnumerateRunningDocuments and by RunningDocTableWatcher, which skips subscribing
	/// when it is null.
	/// </summary>
	IVsRunningDocumentTable m_runningDocTable;
	/// <summary>
	/// Save-event subscription; Dispose releases it before disposing anything else.
	/// </summary>
	RunningDocTableWatcher m_rdt;
	internal ParseErrorListProvider errorListProvider;
	internal TaskProvider taskProvider;
	/// <summary>
	/// A nonzero value makes IsRefreshSuspended report true.
	/// </summary>
	public int Depth;
	internal ICodeMapProvider codeMapProvider;
	readonly VsFontsAndColorsReader fontsAndColorsReader;
	Microsoft.VisualStudio.Package.LanguagePreferences m_LanguagePreferences;
	BackgroundParser m_ReparseWorker;
	/// <summary>
	/// The view last handled by OnActiveViewChanged. RefreshActiveSource, ForEachMatchingSource and
	/// GetActiveSource find the active file through it. Resetting it to null makes the next
	/// OnActiveViewChanged call with the same view run its full update again.
	/// </summary>
	IVsTextView m_LastPreferredView;
	public readonly Guid languageServiceGuid;
	internal int Sequence;
	internal bool ForceRefresh;
	IVsUIShell uiShell;
	/// <summary>
	/// Key under which a view's IVsUserData exposes its WPF text view host; CreateEditorBarManager
	/// reads it.
	/// </summary>
	public const string EditorHostGuid = "{8c40265e-9fdb-4f54-a0fd-ebb72b7d0476}";
	public object Tag;

	public override string Name
	{
		get { return m_SourceTreeWrapper.Name; }
	}

	/// <summary>
	/// Document data from the running document table is either the text buffer itself or an object
	/// that can hand out its buffer; the method tries both and returns null for anything else. It
	/// does not release docData, so callers release the pointer themselves.
	/// </summary>
	public static IVsTextLines GetTextLinesFromPointer(IntPtr docData)
	{
		object obj = Marshal.GetObjectForIUnknown(docData);
		IVsTextLines lines = obj as IVsTextLines;
		if (lines == null)
		{
			Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider provider = obj as Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider;
			if (provider != null)
				provider.GetTextBuffer(out lines);
		}
		return lines;
	}

	public ILanguageService Wrapper
	{
		get { return m_SourceTreeWrapper; }
	}

	IFontsAndColorsReader LanguageServiceProvider.FontsAndColors
	{
		get { return fontsAndColorsReader; }
	}

	/// <summary>
	/// One ColorizeContext per open buffer. GetCodeFile adds entries and RemoveCodeFile removes and
	/// disposes them.
	/// </summary>
	Dictionary<IVsTextLines, ColorizeContext> m_openFiles = new Dictionary<IVsTextLines, ColorizeContext>();
	/// <summary>
	/// Files that currently have reported errors, compared case-insensitively. UpdateDocumentTasks
	/// fills it, and UpdateCommentTasks skips comment tasks for any file listed here.
	/// </summary>
	HashSet<string> m_sourcesWithErrors = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Immediate-window command filters keyed by view; InstallStatementCompletion adds and removes
	/// them, and the other statement-completion calls look them up.
	/// </summary>
	Dictionary<IVsTextView, CommandFilter> m_commandFilters = new Dictionary<IVsTextView, CommandFilter>();
	/// <summary>
	/// Fallback store for completion contexts on buffers that have no IVsUserData. It is accessed
	/// only under a lock on itself.
	/// </summary>
	Dictionary<IVsTextView, CommandFilter.PendingContext> m_pendingContexts = new Dictionary<IVsTextView, CommandFilter.PendingContext>();

	/// <summary>
	/// Creates the fonts-and-colors reader and sets the wrapper and service GUID before calling
	/// OnWrapperAttached, so the wrapper sees those fields already set.
	/// </summary>
	public DravidorLanguageService(ILanguageService w)
	{
		fontsAndColorsReader = new VsFontsAndColorsReader(this);
		this.m_SourceTreeWrapper = w;
		languageServiceGuid = new Guid("39EF88DA-4F89-4B79-897C-7B641C146734");
		w.OnWrapperAttached(this);
	}

	/// <summary>
	/// Runs on idle before the base handler: it keeps the active source's parse counter bounded and
	/// may start an adaptive background reparse.
	/// </summary>
	public override void OnIdle(bool periodic)
	{
		var source = (CodeSource)GetSource(LastActiveTextView);

		// int.MaxValue >> 12 is 524287, so LastParseTime wraps back to 0 once it reaches that
		// value.
		if (source != null && source.LastParseTime >= int.MaxValue >> 12)
			source.LastParseTime = 0;

		// Adaptive reparse runs only on periodic idle calls, for a dirty source that has no active
		// session.
		if (periodic && source != null && source.IsDirty && source?.IsAnySessionActive() == false)
		{
			var settings = m_SourceTreeWrapper.AdaptiveReparseSettings;
			if (settings.Enabled)
			{
				var lastParse = source.Timing;
				// For example, with MinLines 500, a last parse that took 100 ms and DelayMs 3, the
				// threshold is Math.Min(500, 300) = 300, so more than 300 ms must pass since the
				// change. The Timing value comes from ParseInternal's Check branch.
				if (lastParse != null && lastParse.MillisecondsSinceChange > Math.Min((double)settings.MinLines, lastParse.ElapsedMilliseconds * settings.DelayMs))
				{
					// A second gate compares the time since LastChangeTime with settings.MinChars
					// before BeginParse is called.
					if ((DateTime.Now - source.LastChangeTime).Milliseconds > settings.MinChars)
						source.BeginParse();
				}
			}
		}

		base.OnIdle(periodic);
	}

	/// <summary>
	/// Finds or creates the buffer's ColorizeContext and returns its CreateCommentHandler result as
	/// the package Source; exceptions pass through unchanged.
	/// </summary>
	public override Source CreateSource(IVsTextLines buffer)
	{
		try
		{
			var code = GetCodeFile(buffer, true);
			return code.CreateCommentHandler();
		}
		catch
		{
			throw;
		}
	}

	/// <summary>
	/// The package's own parse entry passes forceTypeMembers false, while BackgroundParser calls
	/// ParseInternal with true.
	/// </summary>
	public override AuthoringScope ParseSource(Microsoft.VisualStudio.Package.ParseRequest request)
	{
		return ParseInternal(request, false);
	}

	/// <summary>
	/// Chooses its work by request reason. MethodTip uses a cached parse session, the listed
	/// interactive reasons run a full wrapper parse that feeds the sink, and any other reason gets
	/// an empty scope.
	/// </summary>
	public AuthoringScope ParseInternal(Microsoft.VisualStudio.Package.ParseRequest req, bool forceTypeMembers)
	{
		DateTime started = DateTime.Now;
		var cont = new ParseRequestWrapper(this, req);

		if (req.Reason == ParseReason.Goto)
		{
			m_SourceTreeWrapper.LogEvent("Starting GoTo parsing");
		}

		CodeSource vsSrc = cont.Buffer as CodeSource;

		// For a caret at column 10 on the request line while req.Col is 9, req.Col becomes 10
		// before the session match below.
		if (req.Reason == ParseReason.MethodTip)
		{
			if (ErrorHandler.Succeeded(req.View.GetCaretPos(out var l, out var c)) && l == req.Line && c == req.Col + 1)
				req.Col = c;	//We've made the completion at the end of the word, and the caret is after the closing brace.

			CommandSupport.DisposableSession earlier = null;
			// A cached session is reused only when it matches this line, column and text;
			// otherwise it is disposed and cleared so no stale session stays on the source.
			if (vsSrc != null && vsSrc.ParseSession != null)
			{
				if (vsSrc.ParseSession.MatchesForLine(req.Line, req.Col, req.Text))
					earlier = vsSrc.ParseSession;
				else
				{
					((IDisposable)vsSrc.ParseSession).Dispose();
					vsSrc.ParseSession = null;
				}
			}

			if (earlier == null)
			{
				// A fresh parse without brace matching or hidden regions, stored on the source so
				// later method tips at the same spot can reuse it.
				var parsed = m_SourceTreeWrapper.Parser.CreateParseInfo(cont, false, false);

				earlier = parsed.ParseInfo;
				vsSrc.ParseSession = earlier;
			}

			if (earlier != null)
			{
				// The scope carries the session's declarations, type members and context display
				// name instead of a parse result.
				return new CodeMapAuthoringScope(null, req.View, this, vsSrc) { MethodItems = earlier.GetDeclarations(), Version = earlier.GetTypeMembers(), ScopeData = earlier.GetCurrentContextDisplayName() };
			}
		}

		// These reasons need a full parse; the sink's BraceMatching and HiddenRegions flags tell
		// the wrapper which extras to compute.
		if (req.Reason == ParseReason.MemberSelect
			|| req.Reason == ParseReason.HighlightBraces
			|| req.Reason == ParseReason.MemberSelectAndHighlightBraces
			|| req.Reason == ParseReason.MatchBraces
			|| req.Reason == ParseReason.Check
			|| req.Reason == ParseReason.CompleteWord
			|| req.Reason == ParseReason.DisplayMemberList
			|| req.Reason == ParseReason.QuickInfo
			|| req.Reason == ParseReason.Goto)
		{
			var parsed = m_SourceTreeWrapper.Parser.CreateParseInfo(cont, req.Sink.BraceMatching, req.Sink.HiddenRegions);

			if (parsed.BraceMatches != null && req.Sink.BraceMatching)
			{
				foreach (var array2 in parsed.BraceMatches)
				{
					var lines = TokenConverters.ToTextSpans(array2);
					// A group with fewer than two spans is not passed to MatchMultiple, but it is
					// still queued on a HighlightSink.
					if (lines.Length >= 2)
						req.Sink.MatchMultiple(lines, 1);

					if (req.Sink is CodeSource.HighlightSink)
						((CodeSource.HighlightSink)req.Sink).EnqueueSpans(lines);
				}
			}

			CodeSource.HighlightSink wordSink = req.Sink as CodeSource.HighlightSink;
			if (wordSink != null)
			{
				// When the parser returns markers of interest they replace the highlights, and
				// smart tags and hidden regions are skipped for this request.
				if (parsed.MarkersOfInterest != null)
					wordSink.Highlights = parsed.MarkersOfInterest;
				else
				{
					wordSink.SetSmartTagSpans(parsed.Declarations);
					if (req.Sink.HiddenRegions)
						wordSink.AddHiddenRegions(parsed.RegionStructure);
				}
			}

			// Only a Check parse records its start and end times, which OnIdle later uses to
			// decide when to reparse.
			if (req.Reason == ParseReason.Check)
			{
				vsSrc.Timing = new CodeSource.ParseTiming() { StartTime = started, EndTime = DateTime.Now };
			}

			return new CodeMapAuthoringScope(parsed, req.View, this, vsSrc);
		}
		// Reached for reasons outside the list, and for a MethodTip that produced no session.
		return new CodeMapAuthoringScope(null, req.View, this, vsSrc);
	}

	/// <summary>
	/// Two null lists are equal and a null list never equals a non-null one. Elements are compared
	/// pairwise with Equals, and two nulls at the same index count as equal.
	/// </summary>
	internal static bool AreListsEqual<T>(IList<T> a, IList<T> b)
	{
		if (a == null && b == null)
			return true;
		if (a == null && b != null)
			return false;
		if (b == null && a != null)
			return false;

		if (a.Count != b.Count)
			return false;

		for (var i = 0; i < a.Count; i++)
		{
			if ((a[i] == null) != (b[i] == null))
				return false;

			if (a[i] != null)
			{
				if (!a[i].Equals(b[i]))
					return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Created once on first use, keyed by the wrapper type's GUID and the service name, and then
	/// reused.
	/// </summary>
	public override Microsoft.VisualStudio.Package.LanguagePreferences GetLanguagePreferences()
	{
		if (m_LanguagePreferences == null)
		{
			m_LanguagePreferences = new Microsoft.VisualStudio.Package.LanguagePreferences(Site, m_SourceTreeWrapper.GetType().GUID, Name);
			m_LanguagePreferences.Init();
		}

		return m_LanguagePreferences;
	}

	/// <summary>
	/// Creates the buffer's context if needed, so the scanner and the colorizer share the same
	/// ColorizeContext.
	/// </summary>
	public override IScanner GetScanner(IVsTextLines buffer)
	{
		ColorizeContext cf = GetCodeFile(buffer, true);
		if (cf == null)
			return null;

		var scanner = new TokenScanner(buffer, m_SourceTreeWrapper.GetTokenizer(), cf, this);
		return scanner;
	}

	/// <summary>
	/// Unsubscribes from save events and disposes the error list first, then the base service and
	/// the wrapper, and finally every tracked context before clearing the map.
	/// </summary>
	public override void Dispose()
	{
		if (m_rdt != null)
			m_rdt.Dispose();

		if (errorListProvider != null)
		{
			errorListProvider.Dispose();
			errorListProvider = null;
		}

		base.Dispose();
		m_SourceTreeWrapper.Dispose();

		foreach (ColorizeContext cf in m_openFiles.Values)
		{
			cf.Dispose();
		}
		m_openFiles.Clear();
	}

	/// <summary>
	/// Colorable item indexes are 1-based: index 3 maps to ColorableItems[2]. Index 0 or anything
	/// past the array length returns E_INVALIDARG, and an empty or null array falls back to the
	/// base implementation.
	/// </summary>
	public override int GetColorableItem(int index, out IVsColorableItem item)
	{
		try
		{
			if (m_SourceTreeWrapper.ColorableItems == null || m_SourceTreeWrapper.ColorableItems.Length == 0)
				return base.GetColorableItem(index, out item);

			if (index > 0 && index <= m_SourceTreeWrapper.ColorableItems.Length)
			{
				var info = m_SourceTreeWrapper.ColorableItems[index - 1];
				item = new ColorableItemAdapter(info.Key, info.Label, (COLORINDEX)info.ForegroundStyle, (COLORINDEX)info.BackgroundStyle,
					info.ForegroundColor, info.BackgroundColor, (FONTFLAGS)(int)info.Decoration, info.Group, info.Origin, uiShell);
				return 0;
			}

			item = null;
			return VSConstants.E_INVALIDARG;
		}
		catch (Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// Uses the same empty-array fallback as GetColorableItem, so the reported count matches the
	/// items that can be fetched.
	/// </summary>
	public override int GetItemCount(out int count)
	{
		if (m_SourceTreeWrapper.ColorableItems == null || m_SourceTreeWrapper.ColorableItems.Length == 0)
			return base.GetItemCount(out count);

		count = m_SourceTreeWrapper.ColorableItems.Length;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Returns the tracked context for the buffer. When it is missing, it returns null if create is
	/// false, and otherwise registers a new context whose removal callback is RemoveCodeFile.
	/// </summary>
	ColorizeContext GetCodeFile(IVsTextLines a, bool create = true)
	{
		ColorizeContext cf;
		if (m_openFiles.TryGetValue(a, out cf))
			return cf;
		if (!create)
			return null;
		return m_openFiles[a] = new ColorizeContext(a, this, m_SourceTreeWrapper, new ColorizeContext.SourceBufferOptions(RemoveCodeFile));
	}

	/// <summary>
	/// Looks up the entry by the context's TextLines, then disposes the stored context and removes
	/// the entry; a context that is not tracked is ignored.
	/// </summary>
	void RemoveCodeFile(ColorizeContext a)
	{
		ColorizeContext ret;
		if (m_openFiles.TryGetValue(a.TextLines, out ret))
		{
			if (ret != null)
				ret.Dispose();
			m_openFiles.Remove(a.TextLines);
		}
	}

	/// <summary>
	/// Parsing counts as disabled only when the buffer's user data holds the integer 1 under this
	/// key; a missing key, another type or another value all mean enabled.
	/// </summary>
	public static bool IsParsingDisabled(IVsTextLines a)
	{
		IVsUserData userData = a as IVsUserData;
		if (userData != null)
		{
			Guid readOnlyGuid = new Guid("{944e3fe0-cd33-44a2-931c-1d7f842c9d05}");
			object val;
			userData.GetData(ref readOnlyGuid, out val);
			if (val is int && (int)val == 1)
				return true;
		}
		return false;
	}

	/// <summary>
	/// A buffer with parsing disabled gets a CppColorizer built on a scanner with no context.
	/// Otherwise the base colorizer is used when the wrapper has no colorable items, and the
	/// tracked context's parse source in every other case.
	/// </summary>
	public override Colorizer GetColorizer(IVsTextLines a)
	{
		if (IsParsingDisabled(a))
		{
			var scanner = new TokenScanner(a, m_SourceTreeWrapper.GetTokenizer(), null, this);
			return new CppColorizer(this, a, scanner, null, null, true);
		}

		if (m_SourceTreeWrapper.ColorableItems == null || m_SourceTreeWrapper.ColorableItems.Length == 0)
			return base.GetColorizer(a);

		var codeFile = GetCodeFile(a, true);
		return codeFile.GetParseSource();
	}

	public override string GetFormatFilterList()
	{
		return m_SourceTreeWrapper.FormatFilterList;
	}

	/// <summary>
	/// OnSetFocus is called on the new filter right away, before the package hands it to the view.
	/// </summary>
	public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView)
	{
		var ret = new SnippetViewFilter(mgr, newView, Wrapper.SupportAutoBracesAroundSelection);
		ret.OnSetFocus(newView);
		return ret;
	}

	/// <summary>
	/// Called from RunningDocTableWatcher.OnAfterSave. A tracked file is reparsed only when its
	/// extension reports that the external-modification check rescheduled work.
	/// </summary>
	void AfterFileSaved(IVsTextLines a)
	{
		ColorizeContext cf;
		if (m_openFiles.TryGetValue(a, out cf) && cf != null)
		{
			var source = cf.SourceFileExtension;
			bool rescheduled = false;
			if (source != null)
				source.CheckExternalModifications(out rescheduled);

			if (rescheduled)
				cf.RequestParse();
		}
	}

	/// <summary>
	/// Returns false when the shell does not implement IVsUIShell5.
	/// </summary>
	public bool ApplyWindowTheme(IntPtr hWnd)
	{
		var shell = GetService(typeof(SVsUIShell)) as IVsUIShell5;
		return shell != null && shell.ThemeWindow(hWnd);
	}

	/// <summary>
	/// Creates the background worker on first use. Requests overwrite any request still pending, so
	/// only the latest one is parsed.
	/// </summary>
	public void QueueParse(Microsoft.VisualStudio.Package.ParseRequest parseRequest, Action<Microsoft.VisualStudio.Package.ParseRequest> onComplete)
	{
		if (m_ReparseWorker == null)
			m_ReparseWorker = new BackgroundParser(this);

		m_ReparseWorker.Enqueue(parseRequest, onComplete);
	}

	/// <summary>
	/// filterError is both the key in m_sourcesWithErrors and the Document of the tasks it owns. A
	/// null sortedErrors removes the file from the error set, and a non-null array adds it.
	/// </summary>
	public void UpdateDocumentTasks(string sSourceFile, string filterError, DiagnosticItem[] sortedErrors)
	{
		if (filterError != null)
		{
			if (sortedErrors == null)
				m_sourcesWithErrors.Remove(filterError);
			else
				m_sourcesWithErrors.Add(filterError);
		}

		try
		{
			// Refresh is suspended while tasks are replaced and resumed in finally, so the list
			// updates once even if adding fails.
			taskProvider.SuspendRefresh();
			for (var i = 0; i < taskProvider.Tasks.Count; i++)
			{
				// RemoveAt(i--) steps the index back so the element that shifted into slot i is
				// checked too.
				if (taskProvider.Tasks[i].Document == filterError)
					taskProvider.Tasks.RemoveAt(i--);
			}

			foreach (var error in sortedErrors.EnsureNotNull())
			{
				taskProvider.Tasks.Add(new CommentTask(this, sSourceFile) { Document = filterError, Line = error.HighlightRange.Line, Column = error.HighlightRange.CharOffset, Category = TaskCategory.Comments, Text = error.Description });
			}
		}
		finally
		{
			taskProvider.ResumeRefresh();
		}
	}

	/// <summary>
	/// The list the base class returns is extended with the wrapper's custom icons; ImageListHolder
	/// builds its themed copy from this result.
	/// </summary>
	public override System.Windows.Forms.ImageList GetImageList()
	{
		System.Windows.Forms.ImageList ret = base.GetImageList();
		m_SourceTreeWrapper.InsertCustomIconsToServiceImageList(ret);
		return ret;
	}

	/// <summary>
	/// The base handler runs only when the view actually changes or is null. The rest reacts to a
	/// new view: it updates the error list from the file's helpers and lets the file's extension
	/// decide whether a reparse is needed.
	/// </summary>
	public override void OnActiveViewChanged(IVsTextView a)
	{
		if (m_LastPreferredView != a || a == null)
			base.OnActiveViewChanged(a);

		if (m_LastPreferredView != a)
		{
			m_LastPreferredView = a;

			IVsTextLines buffer;
			if (a != null && ErrorHandler.Succeeded(a.GetBuffer(out buffer)) && buffer != null)
			{
				var file = GetCodeFile(buffer, false);
				if (file != null)
				{
					errorListProvider?.SetErrors(file.auxiliaryHelpers, buffer);

					if (file.SourceFileExtension != null)
					{
						// If activation reports a change, the file is reparsed and the method
						// returns at once.
						file.SourceFileExtension.OnActivate(a, out bool changed);
						if (changed)
						{
							file.RequestParse();
							return;
						}
					}
					else
					{
						// A file with no extension is handed to the wrapper instead.
						m_SourceTreeWrapper.OnSourceFileWithNoBackendActivated(a, file.filePath);
						return;
					}
				}
			}
			else if (errorListProvider != null)
				errorListProvider.SetErrors(null, null);
		}
	}

	/// <summary>
	/// Reparses the active view's file only if a context already exists for it; no context is
	/// created here.
	/// </summary>
	public void RefreshActiveSource()
	{
		IVsTextView a = m_LastPreferredView;
		IVsTextLines buffer;
		if (a != null && ErrorHandler.Succeeded(a.GetBuffer(out buffer)) && buffer != null)
		{
			var file = GetCodeFile(buffer, false);
			file?.RequestParse();
		}
	}

	public string GetFilePath(IVsTextLines a)
	{
		return GetDocumentPath(a);
	}

	/// <summary>
	/// A path stored in the buffer's user data under the IRemoteFileAccessManager GUID takes
	/// precedence over the normal file path lookup.
	/// </summary>
	public static string GetDocumentPath(IVsTextLines a)
	{
		var id = typeof(IRemoteFileAccessManager).GUID;
		object val = null;
		var ud = a as IVsUserData;
		if (a is IVsUserData && ud.GetData(ref id, out val) == VSConstants.S_OK && val != null)
			return val.ToString();

		return FilePathUtilities.GetFilePath(a);
	}

	/// <summary>
	/// Checks each character with CodeSource.IsIdentifierChar, so an empty string counts as an
	/// identifier.
	/// </summary>
	private static bool IsIdentifier(string sFile)
	{
		string s = sFile;
		for (int i = 0; i < s.Length; i++)
		{
			char ch = s[i];
			if (!CodeSource.IsIdentifierChar(ch))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// The wrapper may cancel any request by reason, in which case OperationCanceledException is
	/// thrown before the base request is built. For Goto requests on a CodeSource, the token under
	/// the caret may be swapped for the next one.
	/// </summary>
	public override Microsoft.VisualStudio.Package.ParseRequest CreateParseRequest(Source src, int line, int col, TokenInfo info, string text, string reason, ParseReason r, IVsTextView view)
	{
		if (m_SourceTreeWrapper.ShouldCancelParse((Dravidor.LanguageServices.Interfaces.ParseReasonWrapper)r))
			throw new OperationCanceledException();

		var req = base.CreateParseRequest(src, line, col, info, text, reason, r, view);
		if (r == ParseReason.Goto && src is CodeSource)
		{
			try
			{
				req.TokenInfo = src.GetTokenInfo(line, col);

				// For example, on "(foo" with col 1, the token found is "(" at 0..0 and the one
				// found for col 2 is "foo" starting at 1. That start equals col, "(" is not an
				// identifier and "foo" is, so Goto targets "foo".
				if (col >= req.TokenInfo.EndIndex)
				{
					var nextTokenInfo = src.GetTokenInfo(line, col + 1);
					if (nextTokenInfo.StartIndex == col)
					{
						var l = src.GetLine(line);
						// Token end indexes are treated as inclusive, hence the +1 in the
						// substring lengths.
						var cur = l.Substring(req.TokenInfo.StartIndex, req.TokenInfo.EndIndex - req.TokenInfo.StartIndex + 1);
						var next = l.Substring(nextTokenInfo.StartIndex, nextTokenInfo.EndIndex - nextTokenInfo.StartIndex + 1);
						if (!IsIdentifier(cur) && IsIdentifier(next))
							req.TokenInfo = nextTokenInfo;
					}
				}
			}
			catch
			{
			}
		}
		return req;
	}

	public void ApplyErrorListOptions(ErrorListOptions options)
	{
		// The field is copied to a local first, so the null check and the call use the same
		// provider instance.
		var provider = errorListProvider;
		if (provider != null)
			provider.ApplyFilter(options);
	}

	/// <summary>
	/// Opens the file in the code view and optionally selects and reveals a span. With
	/// setSourceFile, the buffer is also switched to the wrapper's language service when it uses
	/// another one.
	/// </summary>
	public IVsTextView OpenDocumentAt(string filePath, CommentSpanState span, bool setSourceFile = true)
	{
		IVsUIHierarchy uihierarchy;
		uint item;
		IVsWindowFrame vsWindowFrame;
		IVsTextView textView;
		var openDocManager = (IVsUIShellOpenDocument3)GetService(typeof(SVsUIShellOpenDocument));
		IVsNewDocumentStateContext newDocumentStateContext = null;

		if (openDocManager != null)
		{
			Guid reason = m_SourceTreeWrapper.GetType().GUID;
			// The document opens as provisional, and Restore in finally puts the previous
			// new-document state back even if opening throws.
			newDocumentStateContext = openDocManager.SetNewDocumentState((uint)__VSNEWDOCUMENTSTATE.NDS_Provisional, ref reason);
		}
		try
		{
			VsShellUtilities.OpenDocument(this.Site, filePath, VSConstants.LOGVIEWID_Code, out uihierarchy, out item, out vsWindowFrame, out textView);
		}
		finally
		{
			if (newDocumentStateContext != null)
				newDocumentStateContext.Restore();
		}

		if (textView != null && span != null)
		{
			// The span is first made visible and then selected; either failure throws.
			ErrorHandler.ThrowOnFailure(textView.EnsureSpanVisible(TokenConverters.ToTextSpan(span)));
			ErrorHandler.ThrowOnFailure(textView.SetSelection(span.StartLine, span.StartCol, span.EndLine, span.EndCol));
		}

		if (textView != null && setSourceFile)
		{
			textView.GetBuffer(out var buffer);
			if (buffer != null && ErrorHandler.Succeeded(buffer.GetLanguageServiceID(out var oldLangId)) && oldLangId != m_SourceTreeWrapper.GetType().GUID)
			{
				var newLangId = m_SourceTreeWrapper.GetType().GUID;
				buffer.SetLanguageServiceID(ref newLangId);
			}
		}

		return textView;
	}

	/// <summary>
	/// A lazy iterator that fetches one cookie at a time and stops on a failed or empty Next.
	/// Documents whose data is not a text buffer are skipped.
	/// </summary>
	public IEnumerable<RunningDocumentEntry> EnumerateRunningDocuments()
	{
		IEnumRunningDocuments enumDocuments;

		ErrorHandler.ThrowOnFailure(m_runningDocTable.GetRunningDocumentsEnum(out enumDocuments));

		uint[] cookie = new uint[1];
		for (;;)
		{
			uint fetched;
			if (!ErrorHandler.Succeeded(enumDocuments.Next(1, cookie, out fetched)) || fetched != 1)
				break;

			uint flags, readLocks, editLocks, itemId;
			IVsHierarchy ownerHierarchy;
			string docMoniker;
			IVsTextLines buffer = null;
			IntPtr docData = IntPtr.Zero;
			try
			{
				m_runningDocTable.GetDocumentInfo(cookie[0], out flags, out readLocks, out editLocks, out docMoniker, out ownerHierarchy, out itemId, out docData);
				if (docData != IntPtr.Zero)
					buffer = GetTextLinesFromPointer(docData);
			}
			finally
			{
				// The docData pointer returned by GetDocumentInfo is released in finally once the
				// buffer has been extracted.
				if (docData != IntPtr.Zero)
					Marshal.Release(docData);
			}

			if (buffer != null)
				yield return new RunningDocumentEntry() { Buffer = buffer, ItemId = itemId, Moniker = docMoniker };
		}
	}

	/// <summary>
	/// A null filter does nothing. Otherwise, each running text buffer on oldLanguageService whose
	/// moniker passes the filter is reported to onChanged first and then switched to
	/// newLanguageService.
	/// </summary>
	public void ChangeLanguageServiceForBuffers(Guid oldLanguageService, Guid newLanguageService, BufferFilter filter, BufferAction onChanged)
	{
		if (filter == null)
			return;

		foreach (var doc in EnumerateRunningDocuments())
		{
			Guid langId;
			if (ErrorHandler.Failed(doc.Buffer.GetLanguageServiceID(out langId)) || langId != oldLanguageService || !filter(doc.Moniker))
				continue;

			if (onChanged != null)
				onChanged(doc.Moniker);

			Guid newLangId = newLanguageService;
			doc.Buffer.SetLanguageServiceID(ref newLangId);
		}
	}

	public void ForEachMatchingSource(BufferFilter filter, BufferAction onMatched)
	{
		if (filter == null)
			return;

		// Works on a snapshot of m_openFiles, so RequestParse and OnActivate can change the map
		// without breaking the loop.
		var files = new List<KeyValuePair<IVsTextLines, ColorizeContext>>(m_openFiles);
		IVsTextView activeView = m_LastPreferredView;
		ColorizeContext activeFile = null;
		IVsTextLines activeBuffer;
		if (activeView != null && ErrorHandler.Succeeded(activeView.GetBuffer(out activeBuffer)) && activeBuffer != null)
			activeFile = GetCodeFile(activeBuffer, false);

		foreach (var pair in files)
		{
			if (pair.Key != null && pair.Value != null)
			{
				string path = GetFilePath(pair.Key);
				if (path != null && filter(path))
				{
					if (onMatched != null)
						onMatched(path);

					pair.Value.RequestParse();
					// Only the active file's extension is reactivated, after its reparse has been
					// requested.
					if (pair.Value == activeFile && activeView != null)
					{
						bool changed;
						pair.Value.SourceFileExtension?.OnActivate(activeView, out changed);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns null when there is no active view or no tracked context for its buffer.
	/// </summary>
	public AdornmentManager GetActiveSource()
	{
		IVsTextLines buffer;
		IVsTextView a = m_LastPreferredView;
		if (a != null && ErrorHandler.Succeeded(a.GetBuffer(out buffer)) && buffer != null)
		{
			var file = GetCodeFile(buffer, false);
			if (file != null)
				return file.SourceFileExtension;
		}
		return null;
	}

	/// <summary>
	/// Returns E_INVALIDARG for a view that has no installed command filter.
	/// </summary>
	public int EnableStatementCompletion(int fEnable, int iStartIndex, int iEndIndex, IVsTextView pTextView)
	{
		CommandFilter filter = null;
		if (!m_commandFilters.TryGetValue(pTextView, out filter) || filter == null)
			return VSConstants.E_INVALIDARG;

		filter.OnFilterChanged(fEnable != 0, iStartIndex, iEndIndex);
		return VSConstants.S_OK;
	}

	public int EnableStatementCompletion_Deprecated(int fEnable, int iStartIndex, int iEndIndex)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// A view without a filter yields a null filter and S_FALSE rather than an error.
	/// </summary>
	public int GetFilter(IVsTextView pTextView, out IVsTextViewFilter ppFilter)
	{
		CommandFilter filter = null;
		if (!m_commandFilters.TryGetValue(pTextView, out filter) || filter == null)
		{
			ppFilter = null;
			return VSConstants.S_FALSE;
		}

		ppFilter = filter;
		return VSConstants.S_OK;
	}

	public int InstallStatementCompletion(int fInstall, IVsTextView pCmdWinView, int fInitialEnable)
	{
		// A null view returns E_POINTER before the filter map is touched.
		if (pCmdWinView == null)
			return VSConstants.E_POINTER;

		// A nonzero fInstall installs a new filter and replaces any existing one. Otherwise
		// the view's filter is removed and disposed, and E_INVALIDARG is returned if there is
		// none.
		if (fInstall != 0)
		{
			var filter = new CommandFilter(this, pCmdWinView);
			m_commandFilters[pCmdWinView] = filter;
		}
		else
		{
			CommandFilter filter;
			if (!m_commandFilters.TryGetValue(pCmdWinView, out filter) || filter == null)
				return VSConstants.E_INVALIDARG;

			m_commandFilters.Remove(pCmdWinView);
			filter.Dispose();
		}
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Needs an installed filter and a buffer, and creates the buffer's context if needed before
	/// passing everything to the filter as pending context.
	/// </summary>
	public int SetCompletionContext(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext, IVsTextView pTextView)
	{
		CommandFilter filter = null;
		if (!m_commandFilters.TryGetValue(pTextView, out filter) || filter == null || pBuffer == null)
			return VSConstants.E_INVALIDARG;

		var file = GetCodeFile(pBuffer, true);
		if (file == null)
			return VSConstants.S_FALSE;

		filter.SetPendingContext(pszFilePath, file, pBuffer, ptsCurStatement, punkContext);
		return VSConstants.S_OK;
	}

	public int SetCompletionContext_Deprecated(string pszFilePath, IVsTextLines pBuffer, TextSpan[] ptsCurStatement, object punkContext)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// The context is attached to the buffer's user data when possible, and kept in
	/// m_pendingContexts per view otherwise. RetrieveCompletionContext reads from the same place.
	/// </summary>
	internal void StoreCompletionContext(IVsTextView view, CommandFilter.PendingContext context)
	{
		IVsTextLines buffer;
		ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
		IVsUserData userData = buffer as IVsUserData;
		if (userData == null)
		{
			lock (m_pendingContexts)
			{
				m_pendingContexts[view] = context;
			}
		}
		else
		{
			Guid key = completionContextGuid;
			ErrorHandler.ThrowOnFailure(userData.SetData(ref key, context));
		}
	}

	/// <summary>
	/// Returns null when nothing was stored, when GetData fails, or when the stored object is not a
	/// PendingContext.
	/// </summary>
	internal CommandFilter.PendingContext RetrieveCompletionContext(IVsTextView view)
	{
		IVsTextLines buffer;
		ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
		IVsUserData userData = buffer as IVsUserData;
		CommandFilter.PendingContext context;
		if (userData == null)
		{
			lock (m_pendingContexts)
			{
				if (!m_pendingContexts.TryGetValue(view, out context))
					context = null;
			}
			return context;
		}

		Guid key = completionContextGuid;
		object data;
		if (ErrorHandler.Failed(userData.GetData(ref key, out data)))
			return null;

		return data as CommandFilter.PendingContext;
	}

	/// <summary>
	/// Every requested line is accepted: the span collapses to column 0 of that line and col is
	/// ignored. The caller's array must have at least one element.
	/// </summary>
	public override int ValidateBreakpointLocation(IVsTextBuffer buffer, int line, int col, TextSpan[] pCodeSpan)
	{
		pCodeSpan[0].iStartLine = pCodeSpan[0].iEndLine = line;
		pCodeSpan[0].iStartIndex = pCodeSpan[0].iEndIndex = 0;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Returns the file's suggestions when there are any; otherwise, and for non-IVsTextLines
	/// buffers, the base implementation answers.
	/// </summary>
	public override int GetProximityExpressions(IVsTextBuffer buffer, int line, int col, int cLines, out IVsEnumBSTR ppEnum)
	{
		IVsTextLines lines = buffer as IVsTextLines;
		if (lines != null)
		{
			var file = GetCodeFile(lines, true);
			if (file != null)
			{
				string[] expressions = file.GetSuggestions(lines, line, col, cLines);
				if (expressions != null && expressions.Length != 0)
				{
					ppEnum = new StringEnumerator(expressions, 0);
					return VSConstants.S_OK;
				}
			}
		}
		return base.GetProximityExpressions(buffer, line, col, cLines, out ppEnum);
	}

	/// <summary>
	/// Finds a document already open in any view and returns its tracked context, never creating
	/// one.
	/// </summary>
	private ColorizeContext FindOpenFile(string filePath)
	{
		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame frame;
		if (!VsShellUtilities.IsDocumentOpen(Site, filePath, Guid.Empty, out hierarchy, out itemId, out frame) || frame == null)
			return null;

		IVsTextView view = VsShellUtilities.GetTextView(frame);
		if (view == null)
			return null;

		IVsTextLines buffer;
		if (ErrorHandler.Failed(view.GetBuffer(out buffer)) || buffer == null)
			return null;

		return GetCodeFile(buffer, false);
	}

	/// <summary>
	/// Returns null when the file is not open or not tracked.
	/// </summary>
	public AdornmentManager GetOpenDocumentState(string filePath)
	{
		var file = FindOpenFile(filePath);
		if (file == null)
			return null;
		return file.SourceFileExtension;
	}

	/// <summary>
	/// Passes flag to the open file's SetFilePath and returns false when the file is not open or
	/// not tracked.
	/// </summary>
	public bool SetOpenDocumentFlag(string filePath, string flag)
	{
		var file = FindOpenFile(filePath);
		if (file == null)
			return false;
		file.SetFilePath(flag);
		return true;
	}

	/// <summary>
	/// The returned manager attaches and detaches the file's adornments along with the code window.
	/// </summary>
	public override CodeWindowManager CreateCodeWindowManager(IVsCodeWindow codeWindow, Source source)
	{
		return new AdornmentWindowManager(codeWindow, source);
	}

	public EditableBuffer GetSourceFor(IVsTextView view)
	{
		return GetSource(view) as CodeSource;
	}

	public bool IsRefreshSuspended
	{
		get { return Depth != 0; }
	}

	public ICodeMapProvider CodeMapProvider
	{
		get { return codeMapProvider; }
	}

	/// <summary>
	/// Builds a new snapshot from the current preferences on each read.
	/// </summary>
	IndentSettings LanguageServiceProvider.IndentSettings
	{
		get
		{
			var prefs = Preferences;
			return new IndentSettings() { InsertTabs = prefs.InsertTabs, TabSize = prefs.TabSize, IndentSize = prefs.IndentSize };
		}
	}

	public IImageListHolder CreateImageListHolder()
	{
		return new ImageListHolder(this);
	}

	public IEditorBarManager GetEditorBarManager(IVsTextView view)
	{
		return CreateEditorBarManager(view);
	}

	/// <summary>
	/// Returns null when the view has no user data, no WPF host under EditorHostGuid, or a host
	/// without a control.
	/// </summary>
	public static IEditorBarManager CreateEditorBarManager(IVsTextView view)
	{
		IVsUserData userData = view as IVsUserData;
		if (userData == null)
			return null;

		Guid key = new Guid(EditorHostGuid);
		object data;
		userData.GetData(ref key, out data);
		var host = data as Microsoft.VisualStudio.Text.Editor.IWpfTextViewHost;
		if ((host != null ? host.HostControl : null) == null)
			return null;

		return new WpfBarHost(view, host);
	}

	/// <summary>
	/// Returns null, with a null handle, when there is no bar manager or when the window is nested
	/// in a containing code window. Otherwise the bar is attached and barHandle receives the
	/// handle.
	/// </summary>
	public ISmartNavigationBar CreateSmartNavigationBar(IVsTextView view, IVsCodeWindow codeWindow, out IDisposable barHandle)
	{
		IEditorBarManager barManager = GetEditorBarManager(view);
		barHandle = null;
		if (barManager == null)
			return null;

		IVsCodeWindow2 codeWindow2 = codeWindow as IVsCodeWindow2;
		if (codeWindow2 != null)
		{
			IVsCodeWindow containingWindow;
			codeWindow2.GetContainingCodeWindow(out containingWindow);
			if (containingWindow != null)
				return null;
		}

		var bar = new SmartNavigationBar(fontsAndColorsReader, CreateImageListHolder(), (barManager as IBarHostService)?.HostControl);
		barHandle = barManager.AttachWpfBar(bar, false);
		return bar;
	}

	public void GetIndentAndTabs(out int indentSize, out bool insertTabs)
	{
		var prefs = Preferences;
		indentSize = prefs.IndentSize;
		insertTabs = prefs.InsertTabs;
	}

	/// <summary>
	/// Returns the project item info only for files in a project whose hierarchy is a
	/// ProjectHierarchy; any exception gives null.
	/// </summary>
	public object GetDocumentExtensibilityObject(string filePath)
	{
		try
		{
			var openDoc = (IVsUIShellOpenDocument)GetService(typeof(SVsUIShellOpenDocument));
			IVsUIHierarchy hierarchy;
			int found;
			uint itemId;
			Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider;
			if (ErrorHandler.Succeeded(openDoc.IsDocumentInAProject(filePath, out hierarchy, out itemId, out serviceProvider, out found)))
			{
				var project = hierarchy as ProjectHierarchy;
				if (project != null)
					return project.ItemInfo;
			}
			return null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Replaces all tasks that came from sourceDocument. Files currently in m_sourcesWithErrors get
	/// no comment tasks.
	/// </summary>
	public void UpdateCommentTasks(string sourceDocument, CommentBasedTaskCollection[] collections)
	{
		try
		{
			taskProvider.SuspendRefresh();
			for (var i = 0; i < taskProvider.Tasks.Count; i++)
			{
				if ((taskProvider.Tasks[i] as CommentTask)?.SourceDocument == sourceDocument)
					taskProvider.Tasks.RemoveAt(i--);
			}

			foreach (var collection in collections.EnsureNotNull())
			{
				if (!m_sourcesWithErrors.Contains(collection.FilePath))
				{
					foreach (var task in collection.Tasks.EnsureNotNull())
					{
						taskProvider.Tasks.Add(new CommentTask(this, sourceDocument) { Document = collection.FilePath, Line = task.Line, Column = task.Character, Category = TaskCategory.Comments, Text = task.Text });
					}
				}
			}
		}
		finally
		{
			taskProvider.ResumeRefresh();
		}
	}

	/// <summary>
	/// Resets the path of contexts whose extension allows shutdown on timeout, and, with
	/// forceRescan, of contexts with no extension. It then replays OnActiveViewChanged for the
	/// current view.
	/// </summary>
	public void ReparseAll(bool forceRescan)
	{
		foreach (var file in m_openFiles.ToArray())
		{
			if ((file.Value.SourceFileExtension?.AllowShutdownOnTimeout() ?? false) || (forceRescan && file.Value.SourceFileExtension == null))
				GetCodeFile(file.Key, true)?.SetFilePath(null);
		}

		if (m_LastPreferredView != null)
		{
			var tmp = m_LastPreferredView;
			// Clearing the field first makes OnActiveViewChanged treat the same view as new.
			m_LastPreferredView = null;
			OnActiveViewChanged(tmp);
		}
	}

	public void ReparseMatching(SourceChangeInfo change)
	{
		foreach (var file in m_openFiles.ToArray())
		{
			// Only files whose extension accepts the change from WarmupParser are reparsed.
			if (file.Value.SourceFileExtension?.WarmupParser(change) ?? false)
				GetCodeFile(file.Key, true)?.RequestParse();
		}

		if (m_LastPreferredView != null)
		{
			var tmp = m_LastPreferredView;
			m_LastPreferredView = null;
			OnActiveViewChanged(tmp);
		}
	}

	/// <summary>
	/// The default Point, (0, 0), means no position was given, so the current mouse position is
	/// used instead.
	/// </summary>
	public ISimpleSelectableEntity SelectEntity(Point p, ISimpleSelectableEntity[] items)
	{
		System.Windows.Point pt = new System.Windows.Point(p.X, p.Y);
		if (p == default(Point))
			pt = System.Windows.Input.Mouse.GetPosition(null);
		return VisualGDB.WPF.EntitySelectionPopupWindow.Show(pt, items) as ISimpleSelectableEntity;
	}

	/// <summary>
	/// User-data key used by StoreCompletionContext and RetrieveCompletionContext.
	/// </summary>
	static readonly Guid completionContextGuid = new Guid("{117EA35A-A5F7-459A-ADE3-AF94B500AD83}");

	bool LanguageServiceProvider.IsDebugging
	{
		get { return base.IsDebugging; }
	}

	object LanguageServiceProvider.GetService(Type serviceType)
	{
		return base.GetService(serviceType);
	}

	/// <summary>
	/// Subscribes to running document table events and reacts only to saves; the other handlers
	/// just return S_OK.
	/// </summary>
	class RunningDocTableWatcher : IDisposable, IVsRunningDocTableEvents
	{
		DravidorLanguageService owner;
		uint m_cookie;

		public RunningDocTableWatcher(DravidorLanguageService owner)
		{
			this.owner = owner;

			if (owner.m_runningDocTable != null)
				this.owner.m_runningDocTable.AdviseRunningDocTableEvents(this, out m_cookie);
		}

		public void Dispose()
		{
			// A cookie of 0 means not subscribed, so repeated Dispose calls do nothing.
			if (owner.m_runningDocTable != null && m_cookie != 0)
			{
				owner.m_runningDocTable.UnadviseRunningDocTableEvents(m_cookie);
				m_cookie = 0;
			}
		}

		#region IVsRunningDocTableEvents Members

		public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Resolves the saved document to a text buffer and hands it to AfterFileSaved, releasing
		/// docData in finally.
		/// </summary>
		public int OnAfterSave(uint docCookie)
		{
			uint flags, docCookie2, itemid;
			string moniker;
			IVsHierarchy hierarchy;
			uint itemid2;
			IntPtr docData = IntPtr.Zero;
			try
			{
				owner.m_runningDocTable.GetDocumentInfo(docCookie, out flags, out docCookie2, out itemid, out moniker, out hierarchy, out itemid2, out docData);
				if (docData != IntPtr.Zero)
				{
					IVsTextLines buffer = DravidorLanguageService.GetTextLinesFromPointer(docData);
					if (buffer != null)
					{
						owner.AfterFileSaved(buffer);
					}
				}
			}
			finally
			{
				if (docData != IntPtr.Zero)
					Marshal.Release(docData);
			}

			return VSConstants.S_OK;
		}

		public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
		{
			return VSConstants.S_OK;
		}

		public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
		{
			return VSConstants.S_OK;
		}
		#endregion
	}

	/// <summary>
	/// Task provider for comment-based tasks; IVsTaskProvider3 reports a fixed surrogate provider
	/// GUID.
	/// </summary>
	class CommentTaskProvider : TaskProvider, IVsTaskProvider3
	{
		public CommentTaskProvider(DravidorLanguageService owner)
			: base(owner.Site)
		{
			ProviderGuid = typeof(CommentTaskProvider).GUID;
			ProviderName = "Dravidor Comment-based Tasks";
		}

		int IVsTaskProvider3.GetSurrogateProviderGuid(out Guid pguidProvider)
		{
			pguidProvider = new Guid("{5A2D2729-ADFF-4a2e-A44F-55EBBF5DF64B}");
			return VSConstants.S_OK;
		}
	}

	/// <summary>
	/// A colorable item whose colors come from the current theme when the shell supports it, with
	/// the base colors as fallback.
	/// </summary>
	class ColorableItemAdapter : ColorableItem
	{
		static readonly Guid ThemeCategory = new Guid("75a05685-00a8-4ded-bae5-e7a50bfa929a");

		IVsUIShell m_Shell;
		string m_ThemedGroupName;
		string m_ThemedItemName;

		public ColorableItemAdapter(string name, string displayName, COLORINDEX foreground, COLORINDEX background, Color hiForeColor, Color hiBackColor, FONTFLAGS fontFlags, string themedGroupName, string themedItemName, IVsUIShell shell)
			: base(name, displayName, foreground, background, hiForeColor, hiBackColor, fontFlags)
		{
			m_Shell = shell;
			m_ThemedGroupName = themedGroupName;
			m_ThemedItemName = themedItemName;
		}

		public override int GetMergingPriority(out int priority)
		{
			// A fixed merging priority reported for every item.
			priority = 0x2001;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The themed value is looked up under the group name first and the item name second.
		/// </summary>
		public override int GetColorData(int element, out uint color)
		{
			var kind = (__tagVSCOLORDATA)element;
			IVsUIShell5 shell5 = m_Shell as IVsUIShell5;
			if (shell5 != null && m_ThemedGroupName != null)
			{
				bool foreground = kind == __tagVSCOLORDATA.CD_FOREGROUND;
				uint? value = VsFontsAndColorsReader.TryGetThemedColorValue(shell5, ThemeCategory, m_ThemedGroupName, foreground);
				if (!value.HasValue && m_ThemedItemName != null)
					value = VsFontsAndColorsReader.TryGetThemedColorValue(shell5, ThemeCategory, m_ThemedItemName, foreground);

				// A themed foreground of 0 is replaced by the plain-text foreground.
				if (foreground && value.HasValue && value.Value == 0)
					value = VsFontsAndColorsReader.TryGetThemedColorValue(shell5, VsFontsAndColorsReader.DefaultTextCategory, "Plain Text", true);

				if (value.HasValue)
				{
					if (foreground)
						color = value.Value;
					else
						color = value.Value & 0xFFFFFF;
					return VSConstants.S_OK;
				}
			}
			return base.GetColorData(element, out color);
		}
	}

	/// <summary>
	/// A single-slot worker: one thread parses the latest enqueued request, and results are posted
	/// back through the synchronization context captured when the worker was created.
	/// </summary>
	class BackgroundParser
	{
		Thread m_Thread;
		bool m_Finished;
		Microsoft.VisualStudio.Package.ParseRequest m_PendingRequest;
		Action<Microsoft.VisualStudio.Package.ParseRequest> m_PendingCallback;
		readonly DravidorLanguageService m_Owner;
		object m_Lock = new object();
		SynchronizationContext m_SyncContext = SynchronizationContext.Current;

		public BackgroundParser(DravidorLanguageService owner)
		{
			m_Owner = owner;
		}

		void ThreadBody()
		{
			while (true)
			{
				try
				{
					Microsoft.VisualStudio.Package.ParseRequest request;
					Action<Microsoft.VisualStudio.Package.ParseRequest> callback;
					lock (m_Lock)
					{
						request = m_PendingRequest;
						callback = m_PendingCallback;
						m_PendingRequest = null;
						m_PendingCallback = null;
						// The thread sets m_Finished and leaves under the lock, so a concurrent
						// Enqueue either sees its request taken or starts a new thread.
						if (request == null)
						{
							m_Finished = true;
							break;
						}
					}

					request.Scope = m_Owner.ParseInternal(request, true);
					// Scope is set on the worker thread and the callback runs through
					// m_SyncContext. Exceptions are swallowed and the loop goes on to the next
					// request.
					if (callback != null)
						m_SyncContext.Post(state => callback(request), null);
				}
				catch
				{
				}
			}
		}

		public void Enqueue(Microsoft.VisualStudio.Package.ParseRequest request, Action<Microsoft.VisualStudio.Package.ParseRequest> callback)
		{
			lock (m_Lock)
			{
				m_PendingRequest = request;
				m_PendingCallback = callback;
				// A new thread starts when none exists, the old one has died, or it has announced
				// it is finished.
				if (m_Thread?.IsAlive != true || m_Finished)
				{
					m_Finished = false;
					m_Thread = new Thread(ThreadBody);
					m_Thread.Start();
				}
			}
		}
	}

	/// <summary>
	/// Fills the error list with the active buffer's errors, filtered by severity through
	/// ErrorListOptions. The last update is kept so that a filter change can rebuild the list.
	/// </summary>
	public class ParseErrorListProvider : ErrorListProvider, IVsTaskProvider3
	{
		readonly DravidorLanguageService m_Owner;
		readonly IDiagnosticImageList m_ImageListProvider;
		ErrorUpdate m_LastUpdate;
		ErrorListOptions m_Options = new ErrorListOptions() { ShowErrors = true, ShowMessages = true, ShowWarnings = true };

		public ParseErrorListProvider(DravidorLanguageService owner)
			: base(owner.Site)
		{
			m_Owner = owner;
			m_ImageListProvider = owner.Wrapper.ImageListProvider;
			ProviderGuid = owner.GetLanguageServiceGuid();
			ProviderName = owner.Name;
			MaintainInitialTaskOrder = true;
			var imageListProvider = owner.Wrapper.ImageListProvider;
			if (imageListProvider != null)
				ImageList = imageListProvider.CreateImageList();
		}

		/// <summary>
		/// Message, Warning and every other severity map to message, warning and error categories
		/// and markers. With an image list provider, tasks are ErrorItemTask with a matching icon
		/// index; without one, they are plain DocumentTask.
		/// </summary>
		DocumentTask CreateTask(ErrorItem error, IVsTextLines buffer, bool inThisFile)
		{
			DocumentTask task;
			MARKERTYPE markerType;
			TaskErrorCategory category;
			switch (error.Severity)
			{
				case ErrorSeverity.Message:
					category = TaskErrorCategory.Message;
					markerType = MARKERTYPE.MARKER_OTHER_ERROR;
					break;
				case ErrorSeverity.Warning:
					category = TaskErrorCategory.Warning;
					markerType = (MARKERTYPE)MARKERTYPE2.MARKER_WARNING;
					break;
				default:
					category = TaskErrorCategory.Error;
					markerType = MARKERTYPE.MARKER_CODESENSE_ERROR;
					break;
			}

			// Errors in other files get invisible markers so the current buffer is not marked for
			// them.
			if (!inThisFile)
				markerType = MARKERTYPE.MARKER_INVISIBLE;

			if (m_ImageListProvider != null)
			{
				task = new ErrorItemTask(m_Owner.Site, buffer, markerType, error.Span, error.FileName);
				switch (error.Severity)
				{
					case ErrorSeverity.Message:
						task.ImageIndex = m_ImageListProvider.NoteImageIndex;
						break;
					case ErrorSeverity.Warning:
						task.ImageIndex = m_ImageListProvider.WarningImageIndex;
						break;
					default:
						task.ImageIndex = m_ImageListProvider.ErrorImageIndex;
						break;
				}
			}
			else
				task = new DocumentTask(m_Owner.Site, buffer, markerType, error.Span, error.FileName);

			task.Priority = TaskPriority.Normal;
			task.ErrorCategory = category;
			task.Category = TaskCategory.CodeSense;
			task.Text = error.Text;
			task.IsTextEditable = false;
			task.IsCheckedEditable = false;
			return task;
		}

		public void SetErrors(ErrorItem[] errors, IVsTextLines buffer)
		{
			// Replaces the stored update and rebuilds the list from it right away.
			m_LastUpdate = new ErrorUpdate() { Buffer = buffer, Errors = errors };
			Refresh();
		}

		/// <summary>
		/// Clears the list and rebuilds it from m_LastUpdate inside SuspendRefresh and
		/// ResumeRefresh. Errors and Fatal share the ShowErrors flag.
		/// </summary>
		void Refresh()
		{
			SuspendRefresh();
			try
			{
				Tasks.Clear();
				var update = m_LastUpdate;
				if (update != null && update.Buffer != null && update.Errors != null)
				{
					string path = m_Owner.GetFilePath(update.Buffer);
					// A buffer with no path compares as the empty string. Other paths are compared
					// after converting slashes to backslashes and lowercasing.
					if (path == null)
						path = "";
					else
						path = path.Replace('/', '\\').ToLower();

					var rdt = new RunningDocumentTable(m_Owner.Site);
					foreach (ErrorItem error in update.Errors)
					{
						switch (error.Severity)
						{
							case ErrorSeverity.Error:
							case ErrorSeverity.Fatal:
								if (!m_Options.ShowErrors)
									continue;
								break;
							case ErrorSeverity.Warning:
								if (!m_Options.ShowWarnings)
									continue;
								break;
							case ErrorSeverity.Message:
								if (!m_Options.ShowMessages)
									continue;
								break;
						}

						bool inThisFile = false;
						try
						{
							if (error.FileName != null && path == error.FileName.Replace('/', '\\').ToLower())
								inThisFile = true;
						}
						catch
						{
						}

						try
						{
							DocumentTask task = CreateTask(error, update.Buffer, inThisFile);
							if (!string.IsNullOrEmpty(error.FileName))
							{
								try
								{
									// The hierarchy item is filled in on a best-effort basis; a
									// failed lookup leaves the task without one.
									task.HierarchyItem = rdt.GetHierarchyItem(error.FileName);
								}
								catch
								{
								}
							}
							Tasks.Add(task);
						}
						catch (Exception ex)
						{
							// A task that cannot be created is logged and skipped, and the loop
							// continues.
							Diagnostics2.Log.ReportException(ex, "failed to create task item");
						}
					}
				}
			}
			finally
			{
				ResumeRefresh();
			}
		}

		internal void ApplyFilter(ErrorListOptions options)
		{
			m_Options = options;
			Refresh();
		}

		/// <summary>
		/// Navigation does nothing when the task was created with a null or empty file name.
		/// </summary>
		class NavigableDocumentTask : DocumentTask
		{
			readonly bool m_NoFile;

			public NavigableDocumentTask(IServiceProvider site, IVsTextLines buffer, MARKERTYPE markerType, TextSpan span, string fileName)
				: base(site, buffer, markerType, span, fileName)
			{
				m_NoFile = string.IsNullOrEmpty(fileName);
			}

			protected override void OnNavigate(EventArgs e)
			{
				if (m_NoFile)
					return;
				base.OnNavigate(e);
			}
		}

		class ErrorItemTask : NavigableDocumentTask, IVsErrorItem2
		{
			public ErrorItemTask(IServiceProvider site, IVsTextLines buffer, MARKERTYPE markerType, TextSpan span, string fileName)
				: base(site, buffer, markerType, span, fileName)
			{
			}

			/// <summary>
			/// Returns E_NOTIMPL while ImageIndex is -1, and S_OK with the index otherwise.
			/// </summary>
			public int GetCustomIconIndex(out int index)
			{
				index = ImageIndex;
				if (index == -1)
					return VSConstants.E_NOTIMPL;
				return VSConstants.S_OK;
			}
		}

		class ErrorUpdate
		{
			public IVsTextLines Buffer;
			public ErrorItem[] Errors;
		}
	}

	/// <summary>
	/// Enumerates a fixed string array from a movable position. Clone copies the position, and
	/// GetCount reports the full length regardless of it.
	/// </summary>
	class StringEnumerator : IVsEnumBSTR
	{
		string[] m_Items;
		int m_Position;

		public StringEnumerator(string[] items, int position = 0)
		{
			m_Items = items;
			m_Position = position;
		}

		public int Clone(out IVsEnumBSTR ppEnum)
		{
			ppEnum = new StringEnumerator(m_Items, m_Position);
			return VSConstants.S_OK;
		}

		public int GetCount(out uint pceltCount)
		{
			pceltCount = (uint)m_Items.Length;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// With 5 items at position 3 and celt 4, Math.Min(4, 2) fetches 2 items and returns S_OK;
		/// the next call fetches 0 and returns S_FALSE.
		/// </summary>
		public int Next(uint celt, string[] rgelt, out uint pceltFetched)
		{
			int count = Math.Min((int)celt, m_Items.Length - m_Position);
			if (count < 0)
				count = 0;

			for (int i = 0; i < count; i++)
				rgelt[i] = m_Items[m_Position++];

			pceltFetched = (uint)count;
			if (pceltFetched != 0)
				return VSConstants.S_OK;
			return VSConstants.S_FALSE;
		}

		public int Reset()
		{
			m_Position = 0;
			return VSConstants.S_OK;
		}

		public int Skip(uint celt)
		{
			// Skipping past the end clamps the position to the array length.
			m_Position = Math.Min(m_Position + (int)celt, m_Items.Length);
			return VSConstants.S_OK;
		}
	}

	class AdornmentWindowManager : CodeWindowManager
	{
		public AdornmentWindowManager(IVsCodeWindow codeWindow, Source source)
			: base(source.LanguageService, codeWindow, source)
		{
		}

		/// <summary>
		/// Attaches the file's adornments before the base adds its own, and RemoveAdornments
		/// detaches them in the same order.
		/// </summary>
		public override int AddAdornments()
		{
			CodeSource source = Source as CodeSource;
			if (source != null)
			{
				AdornmentManager manager = source.Host.SourceFileExtension;
				if (manager != null)
					manager.AttachToCodeWindow(CodeWindow, true);
			}
			return base.AddAdornments();
		}

		public override int RemoveAdornments()
		{
			CodeSource source = Source as CodeSource;
			if (source != null)
			{
				AdornmentManager manager = source.Host.SourceFileExtension;
				if (manager != null)
					manager.AttachToCodeWindow(CodeWindow, false);
			}
			return base.RemoveAdornments();
		}
	}

	/// <summary>
	/// Holds a themed copy of the service image list and converts entries into cached 16-pixel WPF
	/// bitmaps. The native handle is owned here and destroyed in Dispose.
	/// </summary>
	class ImageListHolder : IImageListHolder, IDisposable
	{
		IntPtr m_Handle;
		readonly int m_Count;

		[DllImport("comctl32.dll", EntryPoint = "ImageList_Destroy")]
		public static extern bool ImageList_Destroy(IntPtr himl);

		[DllImport("comctl32.dll", EntryPoint = "ImageList_GetImageInfo")]
		public static extern bool ImageList_GetImageInfo(IntPtr himl, int index, ImageInfo info);

		readonly Dictionary<int, BitmapImage> m_Cache = new Dictionary<int, BitmapImage>();

		public ImageListHolder(DravidorLanguageService owner)
		{
			Color background = owner.fontsAndColorsReader.GetThemedColor(new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}"), "ComboBoxBackground", true);
			// Packs the color as a Win32 COLORREF, 0x00BBGGRR: R 0x12, G 0x34, B 0x56 gives
			// 0x563412.
			uint colorRef = (uint)background.B << 16 | (uint)background.G << 8 | background.R;
			System.Windows.Forms.ImageList list = owner.GetImageList();
			m_Handle = ((IVsUIShell5)owner.uiShell).CreateThemedImageList(list.Handle, colorRef);
			m_Count = list.Images.Count;
		}

		IntPtr Handle
		{
			get { return m_Handle; }
		}

		public void Dispose()
		{
			// Interlocked.Exchange ensures the handle is destroyed at most once.
			IntPtr handle = Interlocked.Exchange(ref m_Handle, IntPtr.Zero);
			if (handle != IntPtr.Zero)
				ImageList_Destroy(handle);
		}

		public int ImageCount
		{
			get { return m_Count; }
		}

		/// <summary>
		/// Builds and caches one bitmap per index. If the image info cannot be read, a null result
		/// is cached for that index.
		/// </summary>
		public BitmapImage GetImage(int index)
		{
			BitmapImage result;
			if (!m_Cache.TryGetValue(index, out result))
			{
				var info = new ImageInfo();
				if (ImageList_GetImageInfo(Handle, index, info))
				{
					Bitmap strip = Image.FromHbitmap(info.hbmImage);
					Bitmap bitmap = strip.Clone(new Rectangle(0, 0, 16, 16), PixelFormat.Format32bppArgb);
					using (Graphics g = Graphics.FromImage(bitmap))
					{
						// Copies one 16x16 tile from the strip; index 3 is read from y = 48.
						g.DrawImage(strip, new Rectangle(0, 0, 16, 16), new Rectangle(0, index * 16, 16, 16), GraphicsUnit.Pixel);
					}

					// The pixel at column 0 and row one less than the image width becomes the
					// transparent color.
					bitmap.MakeTransparent(bitmap.GetPixel(0, info.rectRight - info.rectLeft - 1));
					var stream = new MemoryStream();
					bitmap.Save(stream, ImageFormat.Png);
					stream.Position = 0;
					result = new BitmapImage();
					result.BeginInit();
					result.StreamSource = stream;
					result.EndInit();
				}
				m_Cache[index] = result;
			}
			return result;
		}

		/// <summary>
		/// Laid out to match the comctl32 IMAGEINFO structure: two bitmap handles, two unused ints
		/// and the image rectangle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ImageInfo
		{
			public IntPtr hbmImage = IntPtr.Zero;
			public IntPtr hbmMask = IntPtr.Zero;
			public int unused1;
			public int unused2;
			public int rectLeft;
			public int rectTop;
			public int rectRight;
			public int rectBottom;
		}
	}

	/// <summary>
	/// A task-list item that records the document whose update produced it, which is how
	/// UpdateCommentTasks finds and replaces it.
	/// </summary>
	class CommentTask : Microsoft.VisualStudio.Shell.TaskListItem
	{
		public readonly string SourceDocument;
		readonly DravidorLanguageService m_Owner;

		public CommentTask(DravidorLanguageService owner, string sourceDocument)
		{
			m_Owner = owner;
			SourceDocument = sourceDocument;
		}

		protected override void OnNavigate(EventArgs e)
		{
			// Opens Document with a zero-width selection at the task's line and column.
			m_Owner.OpenDocumentAt(Document, new CommentSpanState() { StartLine = Line, EndLine = Line, StartCol = Column, EndCol = Column }, true);
		}
	}
}
