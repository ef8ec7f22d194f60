/*
 * Connects one editor text buffer to a language service and an optional extension object reached
 * through Host.SourceFileExtension. The extension gets a chance at commenting, completion, brace
 * matching, reformatting, auto-indent and caret tracking; when it is null, the Source base
 * behaviour runs instead. Parses are started through BeginParse with callbacks (HandleParseResult,
 * HandleMatchBracesCallback, HandleMethodTipCallback). These callbacks apply results only when the
 * request's Timestamp still equals ChangeCount, so edits made while a parse ran discard its
 * output. HighlightSink carries brace spans, smart tags and hidden regions from a parse back to
 * those callbacks, and m_HiddenRegionsToCollapse links region creation to CollapseRegions.
 * ServiceLocator reaches a property bag stored on the buffer, which the smart-tag and color
 * backends share with this source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio;

internal partial class CodeSource : Source, EditableBuffer, IUniversalSmartTagBackendClient
{
	/// <summary>
	/// Set once from the constructor argument and handed out by GetCommentFormat.
	/// </summary>
	protected CommentInfo CommentFormat;
	/// <summary>
	/// Backing delegate for Disposed; it is raised at the very end of Dispose.
	/// </summary>
	private EventHandler DisposedEvent;
	public event EventHandler Disposed
	{
		// Lock-free subscribe: combine with the current list, then retry while another thread
		// replaced the field between the read and the CompareExchange, so concurrent subscriptions
		// are never lost.
		add
		{
			EventHandler prev, wanted;
			do
			{
				prev = DisposedEvent;
				wanted = (EventHandler)Delegate.Combine(prev, value);
			}
			while (prev != Interlocked.CompareExchange(ref DisposedEvent, wanted, prev));
		}
		// Same compare-and-swap loop with Delegate.Remove; removing a handler that is not
		// subscribed leaves the list as it was.
		remove
		{
			EventHandler prev, wanted;
			do
			{
				prev = DisposedEvent;
				wanted = (EventHandler)Delegate.Remove(prev, value);
			}
			while (prev != Interlocked.CompareExchange(ref DisposedEvent, wanted, prev));
		}
	}

	/// <summary>
	/// Builds a parse request at the position without running it. completeWord selects
	/// CompleteWord, otherwise MemberSelectAndHighlightBraces, but the sink is always created with
	/// CompleteWord, so the start-of-word check in CreateAuthoringSink runs either way.
	/// </summary>
	public ParseRequestWrapper StartCompletionParse(int line, int col, IVsTextView textView, bool completeWord)
	{
		AuthoringSink sink = CreateAuthoringSink(ParseReason.CompleteWord, line, col);
		Microsoft.VisualStudio.Package.ParseRequest request = new Microsoft.VisualStudio.Package.ParseRequest(line, col, GetTokenInfo(line, col), FilePath, FilePath, completeWord ? ParseReason.CompleteWord : ParseReason.MemberSelectAndHighlightBraces, textView, sink, true);
		return new ParseRequestWrapper(LanguageService as DravidorLanguageService, request);
	}

	public readonly string FilePath;
	public readonly ColorizeContext Host;
	public CommandSupport.DisposableSession ParseSession;
	public readonly uint HiddenCookie;

	/// <summary>
	/// Raised to true by CheckParserCapability when the parser reports the capability; the setter
	/// is private.
	/// </summary>
	private bool m_NeedsReparse = false;
	public bool NeedsReparse
	{
		get
		{
			return m_NeedsReparse;
		}
		private set
		{
			m_NeedsReparse = value;
		}
	}

	/// <summary>
	/// True while the language service this source belongs to has its parser (the backend the
	/// quick-info and peek providers query) running.
	/// </summary>
	public bool IsBackendClientAvailable()
	{
		return (LanguageService as DravidorLanguageService)?.Wrapper?.Parser != null;
	}

	/// <summary>
	/// Returns true, and flags NeedsReparse, only when the service is a DravidorLanguageService
	/// whose parser is a TokenParser and w() returns true; a null anywhere along that chain yields
	/// false.
	/// </summary>
	public bool CheckParserCapability()
	{
		TokenParser parser = (LanguageService as DravidorLanguageService)?.Wrapper?.Parser as TokenParser;
		if (parser != null && parser.w())
		{
			NeedsReparse = true;
			return true;
		}

		return false;
	}

	public readonly ParseTracker ParseQueue = new ParseTracker();

	/// <summary>
	/// Spans of regions marked IsDefault by ApplyHiddenRegions or HighlightSink.AddHiddenRegions.
	/// CollapseRegions toggles only regions whose span is in this set, and it is cleared each time
	/// a new region list arrives.
	/// </summary>
	private HashSet<TextSpan> m_HiddenRegionsToCollapse = new HashSet<TextSpan>();

	/// <summary>
	/// Position at which CreateAuthoringSink last judged a completion request to start a word; -1
	/// means none is recorded.
	/// </summary>
	private int m_lastCharLine = -1;
	private int m_lastCharPos = -1;

	private CompletionSet m_CompletionSet;
	/// <summary>
	/// Character of the TYPECHAR command in progress, visible to CreateAuthoringSink and MethodTip
	/// while base.OnCommand runs; it is '\0' at all other times.
	/// </summary>
	private char m_CharacterJustInserted;
	/// <summary>
	/// Method tip window from CreateMethodData, refreshed or closed by HandleMethodTipCallback.
	/// </summary>
	private MethodData m_method;
	/// <summary>
	/// Spans from the last completed brace-highlight parse, re-shown by MatchBraces while the caret
	/// stays on the same brace.
	/// </summary>
	private BraceHighlight m_MatchedBraces;
	public VSConstants.VSStd97CmdID LastCommand;
	private IUniversalSmartTagBackend m_SmartTagBackend;

	/// <summary>
	/// Caret position at the previous OnCmdFilter call; starting at (-1,-1) makes the first call
	/// count as a move.
	/// </summary>
	private SourceCoordinates lastCommandCaretPosition = new SourceCoordinates(-1, -1);

	/// <summary>
	/// Cleared when the caret moves in OnCmdFilter or when SetExpansion receives something that is
	/// not a VsExpansion.
	/// </summary>
	internal VsExpansion CurrentExpansion;
	internal TextSpan ExpansionSpan;

	internal ParseTiming Timing;

	internal DateTime LastChangeTime;
	internal ReformatEdit PendingReformat;
	private ContextTracker m_ContextTracker;
	private readonly bool m_LegacyCompletionActive;
	internal ISessionState SessionState;
	private IMEFColorBackend m_Colorer;

	/// <summary>
	/// host must be non-null, since it is dereferenced here. FilePath is resolved through the
	/// language service and is null when that service is not a DravidorLanguageService.
	/// </summary>
	public CodeSource(DravidorLanguageService service, IVsTextLines textLines, Colorizer colorizer, CommentInfo commentInfo, ColorizeContext host)
		: base(service, textLines, colorizer)
	{
		this.CommentFormat = commentInfo;
		this.Host = host;
		host.PathChanged += OnHostReset;
		FilePath = this.GetFilePath();
		ConnectToSmartTagManager();
		m_ContextTracker = ContextTracker.FromTextLines(textLines);
		m_ContextTracker?.SetValue<AnnotationCache>(host?.SourceFileExtension?.d1_2());

		try
		{
			// Reads the non-public static HiddenRegionCookie of Source by reflection, so regions
			// created here carry the same client cookie Source uses for its own. If the field is
			// missing or unreadable, a fixed value is used instead.
			var value = typeof(Source).GetField("HiddenRegionCookie", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			HiddenCookie = Convert.ToUInt32(value);
		}
		catch
		{
			HiddenCookie = 25;
		}
	}

	/// <summary>
	/// Drops the backend reference so that ConnectToSmartTagManager looks it up again instead of
	/// returning early.
	/// </summary>
	private void OnHostReset(object sender, EventArgs e)
	{
		m_SmartTagBackend = null;
		ConnectToSmartTagManager();
	}

	/// <summary>
	/// Enumerates the regions owned by HiddenCookie across the whole document. For each region in
	/// the expanded state (bit 1 of the hidden-region state flags) whose span was marked default,
	/// it clears that bit, collapsing it; state 1 becomes 1 ^ 1 = 0. All changes share one undo
	/// unit.
	/// </summary>
	public void CollapseRegions()
	{
		IVsEnumHiddenRegions regions;
		IVsHiddenTextSession session = GetHiddenTextSession();
		TextSpan[] documentSpan = new[] { GetDocumentSpan() };
		ErrorHandler.ThrowOnFailure(session.EnumHiddenRegions(1, (IntPtr)HiddenCookie, documentSpan, out regions));

		var arr = new IVsHiddenRegion[1];
		using (new CompoundAction(this, "CollapseToDefinitions"))
		{
			uint fetched;
			// Fetches one region at a time and stops when Next returns anything other than S_OK or
			// fetches none.
			while (regions.Next(1, arr, out fetched) == VSConstants.S_OK && fetched == 1)
			{
				uint s;
				arr[0].GetState(out s);
				if ((s & 1) == 1)
				{
					var span = new TextSpan[1];
					ErrorHandler.ThrowOnFailure(arr[0].GetSpan(span));

					if (m_HiddenRegionsToCollapse.Contains(span[0]))
					{
						s ^= 1;
						ErrorHandler.ThrowOnFailure(arr[0].SetState(s, 0));
					}
				}
			}
		}
	}

	public override string GetFilePath()
	{
		return (LanguageService as DravidorLanguageService)?.GetFilePath(GetTextLines());
	}

	/// <summary>
	/// The cache value is refreshed on every call, but the backend lookup runs only while none is
	/// held. The source registers itself under typeof(CodeSource), and, when no backend exists yet,
	/// also as the backend client, so OnBackendAvailable can call back later. AttachProvider runs
	/// only when a backend was just found with a non-null manager.
	/// </summary>
	void ConnectToSmartTagManager()
	{
		m_ContextTracker?.SetValue<AnnotationCache>(Host?.SourceFileExtension?.d1_2());

		if (m_SmartTagBackend != null)
			return;

		IUniversalSmartTagManager mgr = Host?.SourceFileExtension?.b1_2();
		if (mgr != null)
		{
			var locator = new ServiceLocator(GetTextLines());
			m_SmartTagBackend = locator.GetService(typeof(IUniversalSmartTagBackend)) as IUniversalSmartTagBackend;
			locator.SetService(typeof(CodeSource), this);
			if (m_SmartTagBackend == null)
				locator.SetService(typeof(IUniversalSmartTagBackendClient), this);
		}

		m_SmartTagBackend?.AttachProvider(mgr);
	}

	/// <summary>
	/// Gets the comment format
	/// </summary>
	public override CommentInfo GetCommentFormat()
	{
		return CommentFormat;
	}

	private void AdjustSpanToFullLines(ref TextSpan span)
	{
		if (span.iEndIndex == 0)
		{
			try
			{
				span.iEndLine--;
				span.iEndIndex = GetLineLength(span.iEndLine);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Perform the commenting of a block of text and returns the span afterwards
	/// </summary>
	/// <param name="span">Text span</param>
	/// <returns>The text span after adding the comment</returns>
	public override TextSpan CommentSpan(TextSpan span)
	{
		// The extension gets the first chance; if it reports the span handled, its possibly
		// modified span is returned and base commenting is skipped.
		if (Host?.SourceFileExtension?.e1_2(this, ref span, true) == true)
			return span;

		AdjustSpanToFullLines(ref span);

		return base.CommentSpan(span);
	}

	/// <summary>
	/// Perform the uncommenting of a block of text and returns the span afterwards
	/// </summary>
	/// <param name="span">Text span</param>
	/// <returns>The text span after removing the comment</returns>
	public override TextSpan UncommentSpan(TextSpan span)
	{
		// The original span is saved first, because when the extension handles uncommenting the
		// caller gets back that original span, not the one the extension modified.
		CommentSpanState origSpan = TokenConverters.ToTextSpanData(span);

		if (Host?.SourceFileExtension?.e1_2(this, ref span, false) == true)
			return TokenConverters.ToTextSpan(origSpan);

		AdjustSpanToFullLines(ref span);
		return base.UncommentSpan(span);
	}

	/// <summary>
	/// Only ASCII digits, ASCII letters and underscore count, so non-ASCII letters are treated as
	/// word breaks.
	/// </summary>
	internal static bool IsIdentifierChar(char ch)
	{
		return (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch == '_');
	}

	public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
	{
		var adornments = Host.SourceFileExtension;
		DravidorLanguageService svc = LanguageService as DravidorLanguageService;
		if (reason == ParseReason.Goto && svc != null)
			svc.Wrapper?.LogEvent("Preparing for GoTo parsing");

		adornments?.g_2(reason, base.ChangeCount, line, col, this);
		bool isStartOfWord = false;
		// Only completion-related reasons update the start-of-word tracking; every other reason
		// passes isStartOfWord = false without touching m_lastCharLine or m_lastCharPos.
		switch (reason)
		{
			case ParseReason.MemberSelect:
			case ParseReason.MemberSelectAndHighlightBraces:
			case ParseReason.CompleteWord:
			case ParseReason.DisplayMemberList:
				try
				{
					string lineText = GetLine(line);
					if (lineText != null && col < lineText.Length)
					{
						// Example for the third branch: the user types 'a' into "x = ab" with col
						// 5. Then lineText[4] is 'a', lineText[5] 'b' is an identifier character
						// and lineText[3] is a space, so the request counts as a word start.
						if (col == 0 && IsIdentifierChar(lineText[col]))
							isStartOfWord = true;
						else if (!IsIdentifierChar(lineText[col - 1]))
							isStartOfWord = true;
						else if (col >= 1 && col < lineText.Length && m_CharacterJustInserted == lineText[col - 1] && reason == ParseReason.MemberSelectAndHighlightBraces && IsIdentifierChar(lineText[col]))
						{
							if (col < 2 || !IsIdentifierChar(lineText[col - 2]))
								isStartOfWord = true;   //This is a single-character identifier. We sometimes need to request a completion immediately after the first character is typed
						}
					}

					// Continuation rule: a request one column right of the last recorded start, on
					// the same line, while a character is being typed, still counts. A start at
					// col 4 followed by typing at col 5 qualifies, and col 5 is then recorded, so
					// each keystroke chains.
					if (!isStartOfWord && m_lastCharLine == line &&
						m_lastCharPos == col - 1 && m_lastCharPos != -1 && m_CharacterJustInserted != 0)
					{
						isStartOfWord = true;
					}

					if (!isStartOfWord)
						svc?.Wrapper?.LogEvent($"Creating non-word-start authoring sink ({reason}, text=\"{lineText}\", col={col}, lastLine={m_lastCharLine}, lastCol={m_lastCharPos}, ch={(int)m_CharacterJustInserted})");
				}
				catch (Exception ex)
				{
					svc?.Wrapper?.LogEvent("Failed to determine start-of-word status: " + ex.Message);
				}

				if (isStartOfWord)
				{
					m_lastCharLine = line;
					m_lastCharPos = col;
				}
				else
					m_lastCharPos = m_lastCharLine = -1;
				break;
		}
		return new HighlightSink(this, reason, line, col, LanguageService.Preferences.MaxErrorMessages, isStartOfWord);
	}

	public override void Dispose()
	{
		// ParseSession is taken out atomically, so it is disposed at most once even if Dispose
		// runs again.
		var session = Interlocked.Exchange(ref ParseSession, null);
		(session as IDisposable)?.Dispose();

		if (m_SmartTagBackend != null)
		{
			m_SmartTagBackend.DetachProvider();
			m_SmartTagBackend = null;
		}
		base.Dispose();

		// Raised after base.Dispose, so handlers receive a source that is already disposed.
		DisposedEvent?.Invoke(this, EventArgs.Empty);
	}

	public TextLineChange[] LineChanges { get; private set; }

	public bool IsTypingSuppressed => false;

	/// <summary>
	/// Keeps the raw change array, but forwards only the first change's start, old end and new end
	/// to the extension, together with whether this is the last notification of the batch.
	/// </summary>
	public override void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
	{
		base.OnChangeLineText(pTextLineChange, fLast);

		LineChanges = pTextLineChange;
		if (pTextLineChange != null && pTextLineChange.Length != 0)
		{
			Host.SourceFileExtension?.y_2(this, new SourceCoordinates(pTextLineChange[0].iStartLine, pTextLineChange[0].iStartIndex), new SourceCoordinates(pTextLineChange[0].iOldEndLine, pTextLineChange[0].iOldEndIndex), new SourceCoordinates(pTextLineChange[0].iNewEndLine, pTextLineChange[0].iNewEndIndex), fLast != 0);
		}
		LastChangeTime = DateTime.Now;
	}

	/// <summary>
	/// The created set is remembered so Completion can tell whether a list is on screen and whether
	/// it has committed.
	/// </summary>
	public override CompletionSet CreateCompletionSet()
	{
		DravidorLanguageService svc = LanguageService as DravidorLanguageService;
		if (svc != null && svc.Wrapper.SupportsExtendedCompletionInterfaces)
			return (m_CompletionSet = new CompletionSetSession(this.LanguageService.GetImageList(), this));

		return (m_CompletionSet = base.CreateCompletionSet());
	}

	/// <summary>
	/// Notifies the extension only when the caret has moved since the last command, and ends any
	/// expansion then. If the caret cannot be read, the stored position is left unchanged.
	/// </summary>
	internal void OnCmdFilter(IVsTextView textView)
	{
		if (Host.SourceFileExtension == null)
			return;

		SourceCoordinates newPosition = default(SourceCoordinates);
		if (!ErrorHandler.Succeeded(textView.GetCaretPos(out newPosition.Line, out newPosition.CharOffset)))
			return;
		if (newPosition != lastCommandCaretPosition)
		{
			lastCommandCaretPosition = newPosition;
			Host.SourceFileExtension?.f_2(textView, this, newPosition);
			CurrentExpansion = default(VsExpansion);
		}
	}

	public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID command, char ch)
	{
		var adornments = Host.SourceFileExtension;

		// The extension sees typed characters and backspaces, the latter as '\b', before base
		// processing.
		if (command == VSConstants.VSStd2KCmdID.TYPECHAR || command == VSConstants.VSStd2KCmdID.BACKSPACE)
		{
			if (adornments != null)
				adornments.AfterTypeChar(textView, command == VSConstants.VSStd2KCmdID.BACKSPACE ? '\b' : ch, this);
		}
		OnCmdFilter(textView);
		try
		{
			if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				if (IsTypingSuppressed)
					return;
				m_CharacterJustInserted = ch;
			}

			base.OnCommand(textView, command, ch);
		}
		finally
		{
			// Reset in finally, so an exception in base.OnCommand cannot leave a stale character
			// behind for later requests.
			m_CharacterJustInserted = '\0';
		}
	}

	/// <summary>
	/// While a CompletionSetSession list is showing and has not committed, a
	/// MemberSelectAndHighlightBraces request is dropped so the list is not rebuilt under the user.
	/// The wrapper can also cancel a request for any reason.
	/// </summary>
	public override void Completion(IVsTextView textView, TokenInfo info, ParseReason reason)
	{
		if (reason == ParseReason.MemberSelectAndHighlightBraces)
		{
			if (m_CompletionSet?.IsDisplayed == true)
			{
				CompletionSetSession session = m_CompletionSet as CompletionSetSession;
				if (session != null && !session.HasCommitted)
					return;
			}
		}

		if ((LanguageService as DravidorLanguageService)?.Wrapper?.ShouldCancelParse((Dravidor.LanguageServices.Interfaces.ParseReasonWrapper)reason) == true)
			return;

		base.Completion(textView, info, reason);
	}

	ColorSpan EditableBuffer.GetTokenColorInfo(int line, int col)
	{
		TokenInfo info = GetTokenInfo(line, col);
		return TokenConverters.ToLexToken(info);
	}

	/// <summary>
	/// Returns 0 when the buffer has no color state or the call fails, so callers cannot tell
	/// failure from a real state of 0.
	/// </summary>
	public int GetStartOfLineColorState(int lineIndex)
	{
		var lines = GetTextLines() as IVsTextColorState;
		if (lines == null)
			return 0;

		int val;
		if (ErrorHandler.Failed(lines.GetColorStateAtStartOfLine(lineIndex, out val)))
			return 0;

		return val;
	}

	public override MethodData CreateMethodData()
	{
		return m_method = base.CreateMethodData();
	}

	/// <summary>
	/// A stale result (Timestamp != ChangeCount) closes a tip that is showing instead of updating
	/// it. A fresh result with no methods dismisses the completor. Exceptions are swallowed because
	/// this runs as a parse callback.
	/// </summary>
	private void HandleMethodTipCallback(Microsoft.VisualStudio.Package.ParseRequest req)
	{
		try
		{
			if (req.Timestamp == ChangeCount && m_method != null)
			{
				var methods = req.Scope.GetMethods(req.Line, req.Col, null) as MethodList;
				if (methods != null && methods.GetCount() > 0)
				{
					m_method.Refresh(req.View, methods, methods.Position, TokenConverters.ToTextSpan(methods.Delimiters.CallSpan));
					return;
				}
				DismissCompletor();
			}
			else if (m_method != null && m_method.IsDisplayed)
				m_method.Close();
		}
		catch
		{
		}
	}

	/// <summary>
	/// No method tip while an identifier character is being typed; punctuation such as '(' or ','
	/// still starts a MethodTip parse.
	/// </summary>
	public override void MethodTip(IVsTextView textView, int line, int col, TokenInfo info)
	{
		if (IsIdentifierChar(m_CharacterJustInserted))
			return;

		BeginParse(line, col, info, ParseReason.MethodTip, textView, HandleMethodTipCallback);
	}

	/// <summary>
	/// When the extension opts in, the cached highlight is shown at once if it is for the same
	/// brace token on the same line. A fresh HighlightBraces parse then starts, and its callback
	/// replaces the cache.
	/// </summary>
	public override void MatchBraces(IVsTextView textView, int line, int col, TokenInfo brace)
	{
		if (Host.SourceFileExtension != null && Host.SourceFileExtension.q_2())
		{
			BraceHighlight matched = m_MatchedBraces;
			if (matched != null && matched.Token != null && brace != null &&
				matched.Token.StartIndex == brace.StartIndex && matched.Line == line &&
				matched.Spans != null)
			{
				textView.HighlightMatchingBrace((uint)LanguageService.Preferences.HighlightMatchingBraceFlags,
					(uint)matched.Spans.Length, matched.Spans);
			}

			BeginParse(line, col, brace, ParseReason.HighlightBraces, textView, HandleMatchBracesCallback);
			return;
		}

		base.MatchBraces(textView, line, col, brace);
	}

	/// <summary>
	/// Applies and caches spans only when the buffer has not changed since the request and the sink
	/// collected any spans.
	/// </summary>
	private void HandleMatchBracesCallback(Microsoft.VisualStudio.Package.ParseRequest req)
	{
		try
		{
			if (LanguageService != null && req.Timestamp == ChangeCount &&
				req.Sink is HighlightSink && (req.Sink as HighlightSink).CollectedSpans != null)
			{
				TextSpan[] spans = (req.Sink as HighlightSink).CollectedSpans.ToArray();
				m_MatchedBraces = new BraceHighlight { Spans = spans, Token = req.TokenInfo, Line = req.Line };
				ErrorHandler.ThrowOnFailure(req.View.HighlightMatchingBrace(
					(uint)LanguageService.Preferences.HighlightMatchingBraceFlags, (uint)spans.Length, spans));
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// ("a.c", 3, 7, "x") gives "a.c:3:7:x".
	/// </summary>
	private static string FormatLocationKey(string file, int line, int col, string text)
	{
		return string.Format("{0}:{1}:{2}:{3}", file, line, col, text);
	}

	/// <summary>
	/// LastParseTime is always updated. Smart tags and hidden regions are applied only when the
	/// sink's highlights did not handle the result and the buffer is unchanged, and OnParseComplete
	/// runs in every case that does not throw.
	/// </summary>
	private void HandleParseResult(Microsoft.VisualStudio.Package.ParseRequest req)
	{
		try
		{
			if (LanguageService == null)
				return;

			LastParseTime = req.Timestamp;
			HighlightSink sink = req.Sink as HighlightSink;
			bool notHandled = sink == null || sink.Highlights?.a(this, req.View) != true;

			if (notHandled && req.Timestamp == ChangeCount)
			{
				if ((LanguageService as DravidorLanguageService)?.errorListProvider != null)
				{
					if (req.Sink is HighlightSink)
						SetSmartTags((req.Sink as HighlightSink).SmartTags);

					if (req.Sink.ProcessHiddenRegions)
					{
						// hiddenRegions is a non-public AuthoringSink field read by reflection; if
						// it is absent or not an ArrayList, regions are skipped silently.
						FieldInfo regionSetInfo = typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.Instance | BindingFlags.NonPublic);
						if (regionSetInfo != null)
						{
							object val = regionSetInfo.GetValue(req.Sink);
							if (val is ArrayList)
								ProcessHiddenRegions((ArrayList)val);
						}
					}
				}
			}

			LanguageService.OnParseComplete(req);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Parses only when the last active view shows this buffer, and clears IsDirty first. With a
	/// secondary parsing thread, a Check request holding a full text snapshot, stamped with
	/// ChangeCount, is queued on the service; otherwise the base overload is used.
	/// </summary>
	public override void BeginParse()
	{
		IVsTextView textView = LanguageService.LastActiveTextView;
		if (textView == null)
			return;

		IVsTextLines buffer;
		if (ErrorHandler.Failed(textView.GetBuffer(out buffer)) || buffer != GetTextLines())
			return;

		IsDirty = false;
		DravidorLanguageService svc = LanguageService as DravidorLanguageService;
		if (svc?.Wrapper?.SupportsSecondaryParsingThread == true)
		{
			Microsoft.VisualStudio.Package.ParseRequest req = LanguageService.CreateParseRequest(this, 0, 0, new TokenInfo(), GetText(), GetFilePath(), ParseReason.Check, textView);
			req.Timestamp = ChangeCount;
			svc.QueueParse(req, HandleParseResult);
			return;
		}

		BeginParse(0, 0, new TokenInfo(), ParseReason.Check, textView, HandleParseResult);
	}

	/// <summary>
	/// Edits come from the extension. Edits are applied here only when a selection is returned;
	/// otherwise they stay queued in mgr for the caller.
	/// </summary>
	public override void ReformatSpan(EditArray mgr, TextSpan span)
	{
		var adornments = Host.SourceFileExtension;
		if (adornments != null)
		{
			IVsTextLines buffer;
			ErrorHandler.ThrowOnFailure(mgr.TextView.GetBuffer(out buffer));
			int lineCount;
			ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out lineCount));

			SourceRange? selection;
			IEnumerable<KeyValuePair<TextSpan, string>> edits = adornments.ComputeFormattingEdits(mgr.TextView, this, span, FormatOptions.Selection, out selection);
			foreach (KeyValuePair<TextSpan, string> edit in edits.EnsureNotNull())
			{
				TextSpan editSpan = edit.Key;
				string text = edit.Value;
				if (editSpan.iStartLine >= lineCount || editSpan.iEndLine >= lineCount)
				{
					if (lineCount == 0)
						continue;

					string newLine = LineEndings.GetLineEnding(buffer, lineCount - 1);
					int lastLineLength;
					ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(lineCount - 1, out lastLineLength));
					editSpan.iStartLine = lineCount - 1;
					editSpan.iStartIndex = lastLineLength;
					editSpan.iEndLine = lineCount - 1;
					editSpan.iEndIndex = lastLineLength;
					text = newLine + text;
				}

				mgr.Add(new EditSpan(editSpan, text));
			}

			if (selection.HasValue)
			{
				IVsTextView textView = mgr.TextView;
				mgr.ApplyEdits();
				ApplySelection(textView, selection.Value);
			}
			return;
		}

		base.ReformatSpan(mgr, span);
	}

	private static void ApplySelection(IVsTextView textView, SourceRange range)
	{
		if (range.IsValid())
			textView.SetSelection(range.Start.Line, range.Start.CharOffset, range.End.Line, range.End.CharOffset);
	}

	/// <summary>
	/// Without a view, each edit is applied on its own through SetText. With a view, all edits
	/// share one EditArray named "Reformat code", and the selection is restored afterwards.
	/// </summary>
	public void ApplyTextEdits(IEnumerable<KeyValuePair<TextSpan, string>> edits, IVsTextView textView, SourceRange? selection = null)
	{
		if (edits == null)
			return;

		if (textView == null)
		{
			foreach (KeyValuePair<TextSpan, string> edit in edits)
				SetText(edit.Key, edit.Value);
		}
		else
		{
			using (EditArray editArray = new EditArray(this, textView, false, "Reformat code"))
			{
				foreach (KeyValuePair<TextSpan, string> edit in edits)
					editArray.Add(new EditSpan(edit.Key, edit.Value));

				editArray.ApplyEdits();
				if (selection.HasValue)
					ApplySelection(textView, selection.Value);
			}
		}
	}

	public void SetExpansion(object expansion, TextSpan span)
	{
		if (expansion is VsExpansion)
		{
			CurrentExpansion = (VsExpansion)expansion;
			ExpansionSpan = span;
			return;
		}

		CurrentExpansion = default(VsExpansion);
	}

	/// <summary>
	/// The extension computes the indent for the caret line and, optionally, a line to insert above
	/// it. Returns false when there is no extension or the indent is null, so the caller can fall
	/// back to default behaviour.
	/// </summary>
	public bool ApplyAutoIndent(IVsTextView textView)
	{
		LanguagePreferences prefs = LanguageService.Preferences;
		int indentSize = prefs.IndentSize;
		bool insertTabs = prefs.InsertTabs;
		int line, col;
		ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out line, out col));

		string lineToInsert;
		var adornments = Host.SourceFileExtension;
		if (adornments == null)
			return false;

		string indent = adornments.w_2(textView, this, line, indentSize, insertTabs, out lineToInsert);
		if (indent == null)
			return false;

		string lineText = GetLine(line);
		int whitespaceLength = 0;
		for (; whitespaceLength < lineText.Length; whitespaceLength++)
		{
			if (lineText[whitespaceLength] != ' ' && lineText[whitespaceLength] != '\t')
				break;
		}

		// Leading spaces and tabs are replaced only when they differ: "  foo" with indent "\t"
		// gives whitespaceLength 2, replaced by "\t".
		if (indent != lineText.Substring(0, whitespaceLength))
			textView.ReplaceTextOnLine(line, 0, whitespaceLength, indent, indent.Length);

		if (col < indent.Length && lineToInsert == null)
			textView.SetCaretPos(line, indent.Length);

		IVsTextLines buffer;
		// The new line goes in at row `line`, taking its ending from the line above; row 0 never
		// gets one. The BSTR is freed in finally even if ReplaceLines throws.
		if (lineToInsert != null && line > 0 && ErrorHandler.Succeeded(textView.GetBuffer(out buffer)))
		{
			string text = lineToInsert + GetNewLine(line - 1);
			TextSpan[] changedSpan = new TextSpan[1];
			IntPtr bstr = Marshal.StringToBSTR(text);
			try
			{
				buffer.ReplaceLines(line, 0, line, 0, bstr, text.Length, changedSpan);
			}
			finally
			{
				Marshal.FreeBSTR(bstr);
			}
			textView.SetCaretPos(line, lineToInsert.Length);
		}

		return true;
	}

	public void OnBackendAvailable(IUniversalSmartTagBackend curMgr)
	{
		ConnectToSmartTagManager();
	}

	/// <summary>
	/// null becomes an empty array, so the host and the error list are cleared rather than left
	/// stale.
	/// </summary>
	public void SetSmartTags(ErrorItem[] items)
	{
		if (items == null)
			items = new ErrorItem[0];

		Host.auxiliaryHelpers = items;
		(LanguageService as DravidorLanguageService)?.errorListProvider?.SetErrors(items, GetTextLines());
	}

	public override void OnHiddenRegionChange(IVsHiddenRegion pHidden, HIDDEN_REGION_EVENT dwEvent, int operation)
	{
		base.OnHiddenRegionChange(pHidden, dwEvent, operation);
	}

	/// <summary>
	/// A throwaway AuthoringSink is used only to build its hidden-region list for
	/// ProcessHiddenRegions. IsHidden maps to state 0 (collapsed), otherwise 1 (expanded), and
	/// default regions are remembered for CollapseRegions.
	/// </summary>
	public void ApplyHiddenRegions(List<CommandSupport.HiddenRegionInfo> regions)
	{
		AuthoringSink regionSet = new AuthoringSink(ParseReason.Check, 0, 0, 0);
		regionSet.ProcessHiddenRegions = true;
		m_HiddenRegionsToCollapse.Clear();
		if (regions != null)
		{
			foreach (CommandSupport.HiddenRegionInfo region in regions)
			{
				regionSet.AddHiddenRegion(new NewHiddenRegion { dwBehavior = 0, dwState = region.IsHidden ? 0u : 1u, iType = 1, pszBanner = region.Banner, tsHiddenText = region.Span, dwClient = (IntPtr)HiddenCookie });
				if (region.IsDefault)
					m_HiddenRegionsToCollapse.Add(region.Span);
			}
		}

		FieldInfo regionSetInfo = typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.Instance | BindingFlags.NonPublic);
		if (regionSetInfo != null)
		{
			object val = regionSetInfo.GetValue(regionSet);
			if (val is ArrayList)
				ProcessHiddenRegions((ArrayList)val);
		}
	}

	public void RefreshBraceMatch(IVsTextView view)
	{
		if (view == null)
			return;
		int line, col;
		if (ErrorHandler.Failed(view.GetCaretPos(out line, out col)))
			return;

		MatchBraces(view, line, col, GetTokenInfo(line, col));
	}

	/// <summary>
	/// Converts an absolute offset to line and column. range holds the token's bounds as absolute
	/// offsets: a line starting at 100 with token columns 4..7 gives 104..107. Throws when no view
	/// is active.
	/// </summary>
	public Microsoft.VisualStudio.Package.ParseRequest CreateParseRequestAt(int pos, out CharRange range)
	{
		int line, col;
		GetLineIndexOfPosition(pos, out line, out col);
		int startPos = GetPositionOfLineIndex(line, 0);
		TokenInfo info = GetTokenInfo(line, col);
		range = new CharRange { Start = startPos + info.StartIndex, End = startPos + info.EndIndex };
		IVsTextView textView = LanguageService.LastActiveTextView;
		if (textView == null)
			throw new Exception("Last known active text view not defined");

		return LanguageService.CreateParseRequest(this, line, col, info, GetText(), GetFilePath(), ParseReason.Goto, textView);
	}

	/// <summary>
	/// Parses synchronously and throws unless the result is a CodeMapAuthoringScope.
	/// </summary>
	public CodeMapAuthoringScope ParseSourceAt(int pos)
	{
		CharRange range;
		Microsoft.VisualStudio.Package.ParseRequest req = CreateParseRequestAt(pos, out range);
		CodeMapAuthoringScope result = LanguageService.ParseSource(req) as CodeMapAuthoringScope;
		if (result == null)
			throw new Exception("Source parse failed");

		return result;
	}

	public void ReportErrors(string id, DiagnosticItem[] messages)
	{
		(LanguageService as DravidorLanguageService).UpdateDocumentTasks(id, GetFilePath(), messages);
	}

	/// <summary>
	/// Obsolete with error set to true, so any reference to it fails to compile.
	/// </summary>
	[Obsolete("Use 'IsCompletionSessionActive()' instead", true)]
	public bool LegacyCompletionActive => m_LegacyCompletionActive;

	/// <summary>
	/// A null SessionState counts as inactive.
	/// </summary>
	public bool IsAnySessionActive()
	{
		if (IsCompletorActive)
			return true;

		return SessionState?.IsActive ?? false;
	}

	public void SetReformatEdit(string text, SourceRange range)
	{
		PendingReformat = new ReformatEdit { Text = text, Span = range.ToTextSpanFromRange() };
	}

	/// <summary>
	/// The color backend is looked up lazily; the lookup is retried on each call until one is
	/// found.
	/// </summary>
	public void ReportColors(GalleRio.LineColorizedArgs colors)
	{
		if (m_Colorer == null)
			m_Colorer = new ServiceLocator(GetTextLines()).GetService(typeof(IMEFColorBackend)) as IMEFColorBackend;
		m_Colorer?.ReportMEFColors(colors);
	}

	/// <summary>
	/// EditableBuffer is implemented explicitly by forwarding to the Source members of the same
	/// name.
	/// </summary>
	string EditableBuffer.GetText()
	{
		return GetText();
	}

	string EditableBuffer.GetLine(int num)
	{
		return GetLine(num);
	}

	string EditableBuffer.GetText(int iLine, int iStart, int iEndLine, int iEnd)
	{
		return GetText(iLine, iStart, iEndLine, iEnd);
	}

	IVsTextLines EditableBuffer.GetTextLines()
	{
		return GetTextLines();
	}

	int EditableBuffer.ChangeCount => ChangeCount;

	int EditableBuffer.GetLineCount()
	{
		return GetLineCount();
	}

	string EditableBuffer.GetNewLine(int lineNum)
	{
		return GetNewLine(lineNum);
	}

	/// <summary>
	/// Carries brace spans, smart tags, highlights and hidden regions from a parse back to the
	/// callbacks. IsInteractive holds the start-of-word result from CreateAuthoringSink.
	/// </summary>
	public class HighlightSink : AuthoringSink
	{
		public readonly CodeSource Owner;
		internal ErrorItem[] SmartTags;
		internal List<TextSpan> CollectedSpans;
		public readonly bool IsInteractive;
		internal SpanHighlight Highlights;

		public HighlightSink(CodeSource owner, ParseReason reason, int line, int col, int maxErrorMessages, bool isInteractive)
			: base(reason, line, col, maxErrorMessages)
		{
			this.Owner = owner;
			this.IsInteractive = isInteractive;
		}

		/// <summary>
		/// Spans are validated against the buffer on the language service's thread, through Invoke
		/// when called from another thread. Null or empty input does nothing, invalid spans are
		/// dropped, and the list is created lazily.
		/// </summary>
		public void EnqueueSpans(TextSpan[] spans)
		{
			var collector = new SpanCollector();
			collector.Sink = this;
			collector.Spans = spans;
			if ((collector.Spans?.Length ?? 0) == 0)
				return;

			if (Owner.LanguageService.InvokeRequired)
			{
				Owner.LanguageService.Invoke(new ThreadStart(collector.Collect), new object[0]);
				return;
			}

			collector.CollectValidSpans(collector.Spans);
		}

		internal void SetSmartTagSpans(ErrorItem[] items)
		{
			SmartTags = items;
		}

		/// <summary>
		/// null input leaves the owner's collapse set untouched; otherwise that set is cleared and
		/// refilled from the default regions.
		/// </summary>
		public void AddHiddenRegions(List<CommandSupport.HiddenRegionInfo> regions)
		{
			try
			{
				if (regions == null)
					return;

				Owner.m_HiddenRegionsToCollapse.Clear();
				foreach (CommandSupport.HiddenRegionInfo region in regions)
				{
					this.ProcessHiddenRegions = true;
					this.AddHiddenRegion(new NewHiddenRegion { dwBehavior = 0, dwState = region.IsHidden ? 0u : 1u, iType = 1, pszBanner = region.Banner, tsHiddenText = region.Span, dwClient = (IntPtr)Owner.HiddenCookie });
					if (region.IsDefault)
						Owner.m_HiddenRegionsToCollapse?.Add(region.Span);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Holds the sink and spans so that Collect can serve as a parameterless ThreadStart.
		/// </summary>
		private sealed class SpanCollector
		{
			public HighlightSink Sink;
			public TextSpan[] Spans;

			internal void CollectValidSpans(TextSpan[] spans)
			{
				try
				{
					foreach (TextSpan txtSpan in spans)
					{
						if (TextSpanHelper.ValidSpan(Sink.Owner, txtSpan))
						{
							if (Sink.CollectedSpans == null)
								Sink.CollectedSpans = new List<TextSpan>();
							Sink.CollectedSpans.Add(txtSpan);
						}
					}
				}
				catch
				{
				}
			}

			internal void Collect()
			{
				CollectValidSpans(Spans);
			}
		}
	}

	/// <summary>
	/// Reads the object stored under a fixed GUID in the buffer's IVsUserData and reaches its
	/// "Properties" object by reflection; without IVsUserData, every call does nothing.
	/// </summary>
	private class ServiceLocator
	{
		private object m_FallbackRegistration;

		public ServiceLocator(IVsTextLines buffer)
		{
			IVsUserData userData = buffer as IVsUserData;
			if (userData != null)
			{
				Guid RefGuid_VsTextLines_FallbackRegistration = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
				userData.GetData(ref RefGuid_VsTextLines_FallbackRegistration, out m_FallbackRegistration);
			}
		}

		/// <summary>
		/// Calls the first non-generic GetProperty it finds. An exception from that call stops the
		/// search, and any failure yields null.
		/// </summary>
		public object GetService(object key)
		{
			if (m_FallbackRegistration == null)
				return null;

			try
			{
				var props = m_FallbackRegistration.GetType().GetProperty("Properties").GetValue(m_FallbackRegistration, new object[0]);

				foreach (MethodInfo getMethod in props.GetType().GetMethods())
				{
					if (!getMethod.IsGenericMethod && getMethod.Name == "GetProperty")
					{
						try
						{
							return getMethod.Invoke(props, new object[] { key });
						}
						catch
						{
							break;
						}
					}
				}
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// Invokes the first non-generic indexer setter, set_Item; failures are ignored.
		/// </summary>
		public void SetService(object key, object value)
		{
			if (m_FallbackRegistration == null)
				return;

			try
			{
				var props = m_FallbackRegistration.GetType().GetProperty("Properties").GetValue(m_FallbackRegistration, new object[0]);

				foreach (MethodInfo setMethod in props.GetType().GetMethods())
				{
					if (!setMethod.IsGenericMethod && setMethod.Name == "set_Item")
					{
						setMethod.Invoke(props, new object[] { key, value });
						break;
					}
				}
			}
			catch
			{
			}
		}
	}

	private class BraceHighlight
	{
		public TextSpan[] Spans;
		public TokenInfo Token;
		public int Line;
	}

	/// <summary>
	/// ElapsedMilliseconds is EndTime minus StartTime, so an EndTime 250 ms after StartTime gives
	/// 250. MillisecondsSinceChange measures from EndTime to now.
	/// </summary>
	internal class ParseTiming
	{
		public DateTime StartTime;
		public DateTime EndTime;

		public double ElapsedMilliseconds
		{
			get
			{
				return (EndTime - StartTime).TotalMilliseconds;
			}
		}

		public double MillisecondsSinceChange
		{
			get
			{
				return (DateTime.Now - EndTime).TotalMilliseconds;
			}
		}
	}

	internal class ReformatEdit
	{
		public string Text;
		public TextSpan Span;
	}

	/// <summary>
	/// Absolute character offsets, filled from a token's StartIndex and EndIndex by
	/// CreateParseRequestAt.
	/// </summary>
	public struct CharRange
	{
		public int Start;
		public int End;
	}

	public interface ISessionState
	{
		bool IsActive { get; }
	}
}
