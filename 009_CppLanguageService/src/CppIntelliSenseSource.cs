/*
 * Answers the C/C++ editor's language-service requests: completion lists, parameter tips, quick
 * info, go-to navigation and highlight groups. Parse is the entry point, and it works against the
 * file's SourceFileSession. It runs the session's pending work, can compute highlight groups, and
 * then uses the token and line text at the caret to pick a provider for the request's reason. The
 * nested provider classes keep the session and the caret line and column, and they build the real
 * list or result only when the host calls back into them. NavigationHandler works through go-to
 * requests in stages and reports "no location" by throwing OperationCanceledException, often after
 * opening a results window. ExpressionChainReader turns a backward stream of tokens into an access
 * chain in text order.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa;
using GalleRio.IntelliSense;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

/// <summary>
/// Takes on the lexer, parser and TokenParser provider roles over one language-service object. Its
/// only state is that service and a log scope, so each request is worked out from its own
/// IParseContext.
/// </summary>
internal class CppIntelliSenseSource : ILexerProvider, IParserProvider, TokenParser {
	private readonly CppLanguageService.CppLanguageServiceObject m_Service;
	/// <summary>
	/// Log scope for the C++ parser component, created once. Each Parse call runs inside an
	/// operation on it, and IsEnabled gates the costlier message formatting.
	/// </summary>
	private readonly EngineLogger.ILogScope m_CppLog;

	public CppIntelliSenseSource(CppLanguageService.CppLanguageServiceObject service) {
		m_Service = service;
		m_CppLog = m_Service.LogManager.CreateContext(EngineLogger.Component.CppParser, null, false);
	}

	/// <summary>
	/// Reports the CodeJumps ReplaceQuickInfoTooltips setting; TokenParser.w returns the same
	/// value.
	/// </summary>
	public bool IsCaseSensitive {
		get {
			return m_Service.Settings.CodeJumps.ReplaceQuickInfoTooltips;
		}
	}

	/// <summary>
	/// Answers one editor request. Throughout, the context's ChangeNumber is used as the caret line
	/// and LineNumber as the caret column. When expected is true, highlight groups are computed
	/// before the dispatch so every branch that returns SpanGroups can attach them. The default
	/// value is returned when there is no view or no session, or when completion is deliberately
	/// withheld.
	/// </summary>
	public LanguageServiceProviders Parse(IParseContext state, bool expected, bool checkCache) {
		using (m_CppLog.BeginOperation("Parse - {0}", state.Reason)) {
			if (state.TextView == null)
				return default(LanguageServiceProviders);
			// The start time travels with the engine result into MergedSuggestionSource.
			DateTime start = DateTime.Now;
			SourceFileSession squb = state.FileHandler as SourceFileSession;
			// Without a SourceFileSession nothing can be queried, so the failure is logged and an
			// empty result returned.
			if (squb == null) {
				m_Service.LogManager.WriteAt(EngineLogger.EntryType.Error, EngineLogger.Component.CppParser, "Cannot retrieve source backend for " + state.FileName, DateTime.Now);
				return default(LanguageServiceProviders);
			}
			squb.FlushPendingWork();
			List<LineColumnRange[]> highlight = null;
			if (expected) {
				// A highlight failure only loses the highlights. ParseAbortedException counts as
				// normal cancellation and is not logged; other errors go to the completion log.
				try {
					highlight = ComputeHighlights(state, squb);
				} catch (Exception ex) {
					if (!(ex is ParseAbortedException))
						squb.CodeCompletionLog.LogException(ex, "while trying to match braces");
				}
			}
			switch (state.Reason) {
				case ParseReasonWrapper.MemberSelect:
				case ParseReasonWrapper.MemberSelectAndHighlightBraces:
				case ParseReasonWrapper.CompleteWord:
				case ParseReasonWrapper.DisplayMemberList:
					Token cp = state.Token;
					// When the request carries no token (Line is zero), the caret column is used
					// as the token start.
					if (cp.Line == 0)
						cp.Start = state.LineNumber;
					// The token category chooses the path. Directives get keyword snippets and
					// include names get a file list. Comments and literals get nothing. Keywords,
					// identifiers and macros set ad, which anchors completion at the token start
					// instead of the caret.
					CharClassifier.KeywordCategory ct = CppTokenizer.GetTokenCategory(cp.Line);
					bool ad = false;
					// Directive and include lists are only offered on non-incremental requests;
					// incremental ones fall through to the general path below.
					if (ct == CharClassifier.KeywordCategory.PreprocessorDirective && !state.IsIncremental) {
						CppTokenizer tokenizer1 = (CppTokenizer)squb.ServiceObject.GetTokenizer();
						return new LanguageServiceProviders() { CompletionProvider = new SnippetSuggestionSource(squb, state.ChangeNumber, cp.Start, tokenizer1.AnnotatedKeywords), SpanGroups = highlight };
					}
					if (ct == CharClassifier.KeywordCategory.IncludeFileName && !state.IsIncremental) {
						LanguageServiceProviders.ICompletionSourceProvider includeTip = BuildIncludeList(state, squb);
						return new LanguageServiceProviders() { SpanGroups = highlight, CompletionProvider = includeTip };
					}

					if (ct == CharClassifier.KeywordCategory.Keyword || ct == CharClassifier.KeywordCategory.Identifier || ct == CharClassifier.KeywordCategory.Macro) {
						ad = true;
					}
					else if (ct == CharClassifier.KeywordCategory.Comment || ct == CharClassifier.KeywordCategory.CharLiteral || ct == CharClassifier.KeywordCategory.StringLiteral) {
						if (m_CppLog.IsEnabled)
							m_CppLog.Log("Ignoring code completion request inside comment/literal at {0}:({1},{2})", Path.GetFileName(squb.FilePath), state.ChangeNumber + 1, state.LineNumber + 1);
						return default(LanguageServiceProviders);
					}

					// ap is the completion mode. sm, when not -1, replaces the column sent to the
					// engine. isPreProc marks #ifdef, #ifndef, #undef, #if and #elif lines. ae
					// marks directives whose rest is free text.
					CppCompletionSet.CompletionMode ap = CppCompletionSet.CompletionMode.Default;
					int sm = -1;
					bool isPreProc = false;
					bool ae = false;
					string line = null;
					// Reads the text from column 0 to the caret. From VSVersion 16 the read is
					// direct; otherwise it goes through m_Service.Invoke, where any exception is
					// swallowed and leaves line null, which skips all the line-based checks below.
					if (m_Service.VSVersion >= 16)
						state.TextView.GetTextStream(state.ChangeNumber, 0, state.ChangeNumber, state.LineNumber, out line);
					else
						m_Service.Invoke(() => {
							try {
								state.TextView.GetTextStream(state.ChangeNumber, 0, state.ChangeNumber, state.LineNumber, out line);
							}
							catch {
							}
						});
					if (line != null) {
						IVsTextLines blinetext;
						// When the buffer is available, its own line text replaces the view text,
						// with trailing NUL characters removed.
						if (Microsoft.VisualStudio.ErrorHandler.Succeeded(state.TextView.GetBuffer(out blinetext)) && blinetext != null) {
							blinetext.GetLineText(state.ChangeNumber, 0, state.ChangeNumber, state.LineNumber, out line);
							if (line != null)
								line = line.TrimEnd('\0');
						}
						// The directive name is the word after '#' up to the first space or tab.
						// For example, '  #elif FOO' yields 'elif', which sets isPreProc and the
						// Defined mode. Directives not listed change nothing.
						if (line.TrimStart().StartsWith("#")) {
							string directive = line.TrimStart().Substring(1);
							int whitespace = directive.IndexOfAny(new char[] { ' ', '\t' });
							if (whitespace != -1)
								directive = directive.Substring(0, whitespace);
							switch (directive) {
								case "ifdef":
								case "ifndef":
								case "undef":
									isPreProc = true;
									break;
								case "if":
								case "elif":
									isPreProc = true;
									ap = CppCompletionSet.CompletionMode.Defined;
									break;
								case "error":
								case "pragma":
								case "line":
								case "define":
									ae = true;
									break;
							}
						}
						else if (ct == CharClassifier.KeywordCategory.Whitespace) {
							cp.Start = state.LineNumber;
							try {
								line = line.TrimEnd();
								int lastTokenStart = line.LastIndexOfAny(new char[] { ' ', '\t' });
								string idFShorthande = line.Substring(lastTokenStart + 1);
								if (idFShorthande == "new") {
									sm = lastTokenStart + 1;
									ap = CppCompletionSet.CompletionMode.FunctionCall;
								}
								else if (idFShorthande == "return") {
									sm = lastTokenStart + 1;
									ap = CppCompletionSet.CompletionMode.Constructor;
								}
							}
							catch (Exception ex) {
								// A failure here only loses the mode hint; completion continues
								// with the defaults.
								m_CppLog.LogException(ex, "while trying to scan the preceding token");
							}
						}
						else if (ct == CharClassifier.KeywordCategory.Bracket) {
							// Spaces and tabs are removed first, so 'f( (' and 'f((' both end in
							// '((' and select Identifier mode.
							string r = line.Replace(" ", "").Replace("\t", "");
							if (r.EndsWith("((") || r.EndsWith(",(") || r.EndsWith("=("))
								ap = CppCompletionSet.CompletionMode.Identifier;
						}
						string trimmedLine = line.Trim();
						// A line that is the word override, or ends in it, gets the list of
						// overridable base-class methods. BuildOverrideList throws when there are
						// none; that is logged, and the general completion path runs instead.
						if (trimmedLine == "override" || trimmedLine.EndsWith(" override") || trimmedLine.EndsWith("\toverride")) {
							try {
								LanguageServiceProviders.ICompletionSourceProvider rv = BuildOverrideList(state, squb);
								if (rv != null)
									return new LanguageServiceProviders() { SpanGroups = highlight, CompletionProvider = rv };
							}
							catch (Exception ex) {
								m_CppLog.LogException(ex, "while trying to build an overridable method list");
							}
						}
					}
					// pos is the column sent to the engine and kept by the list: the token start
					// for keywords, identifiers and macros, otherwise the caret column.
					int pos = ad ? cp.Start : state.LineNumber;
					if (line != null && line.Length > 4) {
						string updatedPrefix = line.Substring(0, Math.Min(cp.Start, line.Length)).Trim();
						// The trimmed text before the token start must end in the word goto, and
						// the character five from its end must be whitespace unless goto is the
						// whole prefix. For example, '  goto lbl' with the token at 7 gives the
						// prefix 'goto' of length 4, so labels are offered; 'xgoto' is rejected.
						if (updatedPrefix.EndsWith("goto") && (updatedPrefix.Length == 4 || char.IsWhiteSpace(updatedPrefix[updatedPrefix.Length - 5]))) {
							// Takes the leading word of every buffer line shaped like 'word:' as a
							// label, in line order with duplicates kept. This list replaces engine
							// completion and carries no highlights.
							Regex rx = new Regex("^[ \t]*([a-zA-Z0-9_]+):[ \t]*");
							int lines = state.TextAccessor.GetLineCount();
							List<string> LabelNames = new List<string>();
							for (int i = 0; i < lines; i++) {
								string line2 = state.TextAccessor.GetLine(i);
								if (line2 == null)
									continue;
								Match m = rx.Match(line2);
								if (!m.Success)
									continue;
								LabelNames.Add(m.Groups[1].Value);
							}
							return new LanguageServiceProviders() { CompletionProvider = new LabelSuggestionSource(squb, state.ChangeNumber, cp.Start, LabelNames.ToArray()) };
						}
					}

					ProjectJalsaVioBackend.ImmediateCompletionPoint methodContext = null;
					// Only incremental requests that have a document get the statement-start
					// context from GetCompletionPoint.
					if (state.IsIncremental && state.Document != null)
						methodContext = GetCompletionPoint(state, squb, line);
					// The engine gets the line text and token category. The Constructor-mode flag
					// and isPreProc (passed twice) shape the result, and sm overrides pos when it
					// is set.
					var fe = squb.GetCodeCompletionWords(state.ChangeNumber, sm != -1 ? sm : pos, new CodeReference { Text = line, Location = ct }, ap == CppCompletionSet.CompletionMode.Constructor, isPreProc, isPreProc, methodContext);
					// For full requests the completion start is moved up to the caret when only
					// identifier characters were typed after it; any failure there is ignored.
					try {
						if (!state.IsIncremental)
							ExtendToCaret(state);
					} catch {
					}
					// A list triggered by typing a member-select character is withheld while a
					// variable name is being declared, after free-text directives, and where type
					// qualifiers are expected.
					if (state.Reason == ParseReasonWrapper.MemberSelectAndHighlightBraces) {
						if (fe.Options.IsDeclaringVariable) {
							m_CppLog.Info2("Suppressing code suggestion list while entering variable name");
							return default(LanguageServiceProviders);
						}
						if (ae) {
							m_CppLog.Info2("Suppressing code suggestion list while expecting free text");
							return default(LanguageServiceProviders);
						}
						if (fe.Options.ExpectedKind == LanguageKind.TypeQualifier) {
							m_CppLog.Info2("Suppressing code suggestion list while expecting type qualifiers");
							return default(LanguageServiceProviders);
						}
					}
					if (fe.GetItemCount() == 0 && line != null) {
						// An empty result right after '.', '::' or '->' is dropped rather than
						// shown as an empty list.
						if (line.EndsWith(".") || line.EndsWith("::") || line.EndsWith("->")) {
							m_CppLog.Info2("Empty suggestion list returned after a scope operator. Probably a syntax error. Suppressing snippet display.");
							return default(LanguageServiceProviders);
						}
					}
					return new LanguageServiceProviders() { CompletionProvider = new MergedSuggestionSource(squb, fe, state.ChangeNumber, pos, ap, start, state.RequiresFullParse), SpanGroups = highlight };
				// Reparses the buffer. When the result has a handle, a CommandHandler is attached
				// as Source so the check results reach the view. The reparse result is disposed
				// when the using ends. A failure is logged and leads to the last return, which
				// keeps only the highlights.
				case ParseReasonWrapper.Check:
					try {
						LanguageServiceProviders parse = new LanguageServiceProviders() { SpanGroups = highlight };
						using (var r = squb.ReparseSource(state.TextView, state.TextAccessor, false, false))
							if (r?.Handle != null)
								parse.Source = new CommandHandler(squb);
						return parse;
					}
					catch (Exception ex) {
						squb.EngineLog.LogException(ex, "while trying to check source for errors");
					}
					break;
				case ParseReasonWrapper.MethodTip:
					return new LanguageServiceProviders() { ScanSession = BuildMethodTip(state, squb) };
				case ParseReasonWrapper.Goto:
					Token suffix = state.Token;
					if (suffix.Line == 0)
						suffix.Start = state.LineNumber;
					// An include file name navigates straight to the resolved file. An include
					// that cannot be resolved returns nothing; TryResolveIncludePath has already
					// logged why.
					if (CppTokenizer.GetTokenCategory(suffix.Line) == CharClassifier.KeywordCategory.IncludeFileName) {
						string path = TryResolveIncludePath(squb, state);
						if (path == null)
							return default(LanguageServiceProviders);
						return new LanguageServiceProviders() { QuickInfoProvider = new StaticNavigation(path) };
					}
					// method is the token text, read from its start column over Length + 1
					// characters. It stays null when there is no token or the read fails.
					string method = null;
					if (suffix.Line != 0 && Microsoft.VisualStudio.ErrorHandler.Failed(state.TextView.GetTextStream(state.ChangeNumber, suffix.Start, state.ChangeNumber, suffix.Length + 1, out method)))
						method = null;

					// Settings may add HideMacroExpansions. Explicit triggers search for
					// references; all others search for definitions.
					CodeCompletionMode opts = CodeCompletionMode.Navigation;
					SourceCoordinates pt = new SourceCoordinates(state.ChangeNumber, suffix.Start);
					if (m_Service.Settings.Indexing.Other.PreprocessorMacrosHideExpandedSymbols)
						opts |= CodeCompletionMode.HideMacroExpansions;
					var defs = squb.FindEntityReferences(pt, CppTokenizer.GetTokenCategory(suffix.Line), method, false, opts, state.ParseScope == LanguageServiceProviders.TriggerKind.Explicit ? ExpressionMode.References : ExpressionMode.Definition, false, SourceFileSession.ParseTrigger.Forced);
					// If nothing is found and there is token text, a second search treats the
					// token as a macro and allows fallback matching. The flag test skips this when
					// the first search already allowed fallback.
					if (defs == null && method != null && (opts & CodeCompletionMode.AllowFallback) != CodeCompletionMode.AllowFallback)
						defs = squb.FindEntityReferences(pt, CharClassifier.KeywordCategory.Macro, method, false, opts | CodeCompletionMode.AllowFallback, state.ParseScope == LanguageServiceProviders.TriggerKind.Explicit ? ExpressionMode.References : ExpressionMode.Definition, false, SourceFileSession.ParseTrigger.Forced);

					// The results, which may be null, are resolved only when the host asks
					// NavigationHandler for the location.
					return new LanguageServiceProviders() { QuickInfoProvider = new NavigationHandler(defs, squb, pt) };
				case ParseReasonWrapper.QuickInfo:
					return new LanguageServiceProviders() { HoverProvider = BuildQuickInfo(new SourceCoordinates(state.ChangeNumber, state.LineNumber), state.TextAccessor, state.Token, squb) };
			}
			// Reasons not handled above, and a Check that failed, return just the highlight
			// groups.
			return new LanguageServiceProviders() { SpanGroups = highlight };
		}
	}

	/// <summary>
	/// Builds the hover result for one token, with co holding line and column. When c is empty, the
	/// token is looked up in the buffer at co; if there is still no token, null is returned. While
	/// debugging no type is computed, and the result carries only the span. With makeClickable and
	/// exactly one resolved symbol whose kind the code-jump settings accept, the result also
	/// carries a jump request. Any exception is logged and yields null.
	/// </summary>
	private CodeJumpTarget BuildQuickInfo(SourceCoordinates co, ITextBuffer r, Token c, SourceFileSession e3, bool makeClickable = false) {
		try {
			if (c.Line == 0)
				c = r.GetToken(co.Line, co.CharOffset);
			if (c.Line == 0)
				return null;
			Microsoft.VisualStudio.TextManager.Interop.TextSpan[] tips = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[] { new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = co.Line, iEndLine = co.Line, iStartIndex = c.Start, iEndIndex = c.Length } };
			QuickInfo.Content tip = null;
			CodeJumpsManager.SearchRequest tooltipSymbol = default(CodeJumpsManager.SearchRequest);
			if (!m_Service.IsDebugging) {
				// The text sent to the type query covers the token from its start over Length + 1
				// characters.
				string snippet = r.GetText(co.Line, c.Start, co.Line, c.Length + 1);
				ProjectJalsaVioBackend.ResolvedSymbol[] allDefs;
				tip = e3.GetExpressionType(new SourceCoordinates(co.Line, c.Start), CppTokenizer.GetTokenCategory(c.Line), snippet, r, out allDefs);
				// The tooltip is cut to the configured TooltipLineLimit lines.
				if (tip != null)
					tip.TrimToLines(m_Service.Settings.CodeCompletion.TooltipLineLimit);
				if (makeClickable && allDefs != null && allDefs.Length == 1 && CppLanguageService.CppLanguageServiceObject.IsCompatibleWithCodeJumps(m_Service.Settings, allDefs[0].Symbol.Kind, true))
					tooltipSymbol = new CodeJumpsManager.SearchRequest(allDefs[0].Symbol, e3.MasterTU, e3.FilePath);
			}
			// The range is filled as start line, end line, start index and end index into
			// StartLine, StartColumn, EndLine and EndColumn. CodeJumpTarget reads Line and Column
			// back from EndLine and EndColumn, and the reference highlights use the same order.
			return new CodeJumpTarget(e3.CodeEngine, tip, new LineColumnRange { StartLine = tips[0].iStartLine, StartColumn = tips[0].iEndLine, EndLine = tips[0].iStartIndex, EndColumn = tips[0].iEndIndex }, tooltipSymbol);
		}
		catch (Exception ex) {
			m_CppLog.LogException(ex, "while trying to build data tip");
			return null;
		}
	}

	/// <summary>
	/// Calls ResolveIncludePath with the context's line (ChangeNumber) and column (LineNumber).
	/// Every failure, including not-found with its list of tried paths, is logged and turned into
	/// null.
	/// </summary>
	private string TryResolveIncludePath(SourceFileSession b, IParseContext a) {
		try {
			return ResolveIncludePath(b, a.TextView, a.ChangeNumber, a.LineNumber);
		}
		catch (Exception ex) {
			m_CppLog.LogException(ex, null);
			return null;
		}
	}

	/// <summary>
	/// Extracts the #include argument around column nCol of line nLine and returns a file path.
	/// Each failure throws with a message saying what went wrong. Rooted names are returned without
	/// checking that they exist. Quoted names try the including file's directory first. After that,
	/// the project's include search path is searched.
	/// </summary>
	public static string ResolveIncludePath(SourceFileSession backend, IVsTextView e2, int nLine, int nCol) {
		IVsTextLines IVsTextLines;
		e2.GetBuffer(out IVsTextLines);
		if (IVsTextLines == null)
			throw new Exception("Cannot get IVsTextLines for current document");
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(IVsTextLines.GetLengthOfLine(nLine, out int iLength));
		string text;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(e2.GetTextStream(nLine, 0, nLine, iLength, out text));
		if (nCol < 0 || nCol >= text.Length)
			throw new Exception("Invalid coordinates in source file");
		// Delimiters are searched outward from nCol: the last '<' or '"' at or before it, and the
		// first '>' or '"' at or after it. For example, in '#include "a/b.h"' with nCol 12, iStart
		// is 9 and iEnd is 15, giving '"a/b.h"'. With nCol on the opening quote, both searches hit
		// the same character, the argument is one character long, and the length check throws.
		int iStart = text.LastIndexOfAny(new char[] { '<', '"' }, nCol);
		int iEnd = text.IndexOfAny(new char[] { '>', '"' }, nCol);
		if (iStart == -1 || iEnd == -1 || iEnd < iStart)
			throw new Exception("Cannot find #include directive argument");
		string filename = text.Substring(iStart, iEnd - iStart + 1);
		if (filename.Length < 2)
			throw new Exception("Cannot find extract file name from the #include directive argument");
		string f = filename.Substring(1, filename.Length - 2);
		// quot decides whether the including file's own directory is tried; angle-bracket names
		// skip it.
		bool quot = filename[0] == '"';
		// Path.IsPathRooted can throw on invalid path characters. That is ignored, and the name is
		// then resolved as relative.
		try {
			if (Path.IsPathRooted(f))
				return f;
		}
		catch {
		}
		string localdir = null;
		if (quot) {
			try {
				localdir = Path.Combine(Path.GetDirectoryName(backend.FilePath), f);
				if (File.Exists(localdir))
					return localdir;
			}
			catch {
			}
		}
		string[] x1 = backend.GetIncludeSearchPath();
		if (x1 == null)
			throw new Exception(string.Format("Cannot query include path for {0} in {1}", backend.FilePath, backend.CodeEngine.ProjectPath));
		string resultingFile = backend.CodeEngine.FindInDirectories(x1, f);
		if (resultingFile != null)
			return resultingFile;
		// The error message lists each include directory joined with the name, plus the local
		// candidate when one was built, so the log shows every place that was tried.
		StringBuilder sb = new StringBuilder();
		sb.AppendFormat("Cannot find '{0}' in any of the include directories. Tried:\r\n", f);
		foreach (string p in x1)
			try {
				sb.AppendLine("    " + Path.Combine(p, f));
			}
			catch {
				sb.AppendLine("    (invalid dir) " + p);
			}
		if (localdir != null)
			sb.AppendFormat("    {0}", localdir);
		throw new Exception(sb.ToString());
	}

	/// <summary>
	/// Widens each span so it covers the whole token containing its start column, by tokenizing the
	/// source lines again. tokens is updated in place. Spans with no file path, an unreadable file,
	/// a line past the end of the file or a column inside no token are left unchanged. file and t4
	/// supply the in-memory text of the current file; other files are read through bj.
	/// </summary>
	public static void AdjustSpanBoundaries(List<AnnotatedSpan> tokens, string file, SourceText t4, ProjectJalsaVioBackend bj) {
		// Spans are visited through an index list sorted by file, line and column. Each file's
		// lines are then tokenized once from the top with state carried across lines, while the
		// caller's list keeps its order.
		List<int> order = new List<int>();
		for (int i = 0; i < tokens.Count; i++)
			order.Add(i);
		order.Sort((a, b) => {
			if (tokens[a].FilePath != tokens[b].FilePath)
				return string.Compare(tokens[a].FilePath, tokens[b].FilePath);
			if (tokens[a].Span.iStartLine != tokens[b].Span.iStartLine)
				return tokens[a].Span.iStartLine.CompareTo(tokens[b].Span.iStartLine);
			return tokens[a].Span.iStartIndex.CompareTo(tokens[b].Span.iStartIndex);
		});
		CppLanguageService.CppLanguageServiceObject tl = bj.BackendObject;
		CppTokenizer Tokenizer = tl.CreateTemporaryTokenizer();
		LineTokenCache frd = null;
		foreach (int id in order) {
			if (string.IsNullOrEmpty(tokens[id].FilePath))
				continue;
			// A new cache starts when the file changes. Because of the sort, each file's spans are
			// contiguous, so no file is loaded twice. A load failure leaves Lines null, and every
			// span of that file is skipped.
			if (frd == null || tokens[id].FilePath != frd.Identifier) {
				frd = new LineTokenCache { Identifier = tokens[id].FilePath };
				try {
					if (DirectoryMatcher.PathsEqual(frd.Identifier, file))
						frd.Lines = t4.Text.Split('\n');
					else
						frd.Lines = bj.GetSourceText(frd.Identifier).Text.Split('\n');
				}
				catch {
				}
			}
			if (frd.Lines == null)
				continue;
			int line = tokens[id].Span.iStartLine;
			if (line >= frd.Lines.Length)
				continue;
			// Lines are tokenized forward up to the span's line. frd.Kind carries the end-of-line
			// state into the next line, so constructs spanning lines are classified in context.
			// Spans on the same line reuse Tokens.
			while (frd.LineIndex < line) {
				frd.Tokens = Tokenizer.TokenizeWithState(frd.Lines[++frd.LineIndex], ref frd.Kind, true);
			}
			int offset = tokens[id].Span.iStartIndex;
			if (frd.Tokens != null)
				foreach (CharClassifier.KeywordMatch t in frd.Tokens)
					if (offset >= t.StartIndex && offset < t.EndIndex) {
						AnnotatedSpan tt = tokens[id];
						tt.Span.iStartIndex = t.StartIndex;
						// An include file name can come out as several tokens. Its span then runs
						// to the end of the last include-name token on the line, so a span
						// starting inside 'sys' of '<sys/x.h>' covers the whole name.
						if (t.Category == CharClassifier.KeywordCategory.IncludeFileName) {
							tt.Span.iEndIndex = t.EndIndex;
							for (int k = frd.Tokens.Length - 1; k >= 0; k--)
								if (frd.Tokens[k].Category == CharClassifier.KeywordCategory.IncludeFileName) {
									tt.Span.iEndIndex = frd.Tokens[k].EndIndex;
									break;
								}
						}
						else
							tt.Span.iEndIndex = t.EndIndex;
						// The adjusted copy is stored back at the same index.
						tokens[id] = tt;
						break;
					}
		}
	}

	/// <summary>
	/// Finds where the statement containing the caret begins by scanning back from the end of
	/// document line a.Document.Line. b is the caret line's text and is stored as FilePath. If the
	/// scan fails, it logs and returns position (-1, -1) so completion can still go ahead.
	/// </summary>
	private ProjectJalsaVioBackend.ImmediateCompletionPoint GetCompletionPoint(IParseContext a, SourceFileSession c, string b) {
		try {
			using (PreprocessorLines.LineTokenizer Parser = new PreprocessorLines.LineTokenizer(c, a.SourceText?.Split('\n'), a.Document.Line, int.MaxValue, a.TextAccessor)) {
				SourceCoordinates FirstArgumentStart = FindStatementStart(Parser, a.Document.Line, int.MaxValue);
				return new ProjectJalsaVioBackend.ImmediateCompletionPoint { FilePath = b, Column = a.Document.Line, Position = FirstArgumentStart };
			}
		}
		catch (Exception ex) {
			c.CodeCompletionLog.LogException(ex, "while trying to determine the bounds of the current statement");
			return new ProjectJalsaVioBackend.ImmediateCompletionPoint { FilePath = b, Column = a.Document.Line, Position = new SourceCoordinates(-1, -1) };
		}
	}

	/// <summary>
	/// Walks tokens backward from column b of the tokenizer's line, skipping balanced braces: each
	/// '}' raises the depth and each '{' lowers it. At depth zero, if, for, do or while mark the
	/// start at the keyword itself, and ';' or '{' mark it just after that token. For example, 'x =
	/// 1; foo(' yields the end of ';'. c is used only in the error thrown when the file start is
	/// reached.
	/// </summary>
	static public SourceCoordinates FindStatementStart(PreprocessorLines.LineTokenizer a, int c, int b = int.MaxValue) {
		int nestingLevel = 0;
		foreach (var t in a.EnumerateTokens(false, b, -1, false)) {
			PreprocessorLines.TokenSpan tk = t;
			string tv = a.GetTokenText(tk);
			if (tv == "}")
				nestingLevel++;
			else if (nestingLevel > 0 && tv == "{")
				nestingLevel--;
			else if (nestingLevel == 0) {
				if (tv == "if" || tv == "for" || tv == "do" || tv == "while") {
					return new SourceCoordinates { Line = tk.Line, CharOffset = tk.Token.StartIndex };
				}
				else if (tv == ";" || tv == "{")
					return new SourceCoordinates { Line = tk.Line, CharOffset = tk.Token.EndIndex };
			}
		}
		throw new Exception("Reached beginning of file while trying to find the start of statement on line " + (c + 1));
	}

	/// <summary>
	/// Builds the parameter-tip session at the caret. Incremental requests that have a document
	/// also get a statement-start context from the line text up to the caret. That text comes from
	/// the view, or from the buffer with trailing NULs removed when the view gives null. Returns
	/// null when the engine finds no methods.
	/// </summary>
	private LanguageServiceProviders.IScanSession BuildMethodTip(IParseContext a, SourceFileSession b) {
		ProjectJalsaVioBackend.ImmediateCompletionPoint context = null;
		if (a.IsIncremental && a.Document != null) {
			string methodOpen;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(a.TextView.GetTextStream(a.ChangeNumber, 0, a.ChangeNumber, a.LineNumber, out methodOpen));
			if (methodOpen == null) {
				IVsTextLines bb;
                if (Microsoft.VisualStudio.ErrorHandler.Succeeded(a.TextView.GetBuffer(out bb)) && bb != null) {
                    bb.GetLineText(a.ChangeNumber, 0, a.ChangeNumber, a.LineNumber, out methodOpen);
                    if (methodOpen != null) {
                        methodOpen = methodOpen.TrimEnd('\0');
                    }
                }
			}
			context = GetCompletionPoint(a, b, methodOpen);
		}
		Token hints = a.Token;
		int pos = a.LineNumber;
		// Inside a string or character literal, the request uses the literal's start column
		// instead of the caret.
		if (CppTokenizer.GetTokenCategory(a.Token.Line) == CharClassifier.KeywordCategory.StringLiteral || CppTokenizer.GetTokenCategory(a.Token.Line) == CharClassifier.KeywordCategory.CharLiteral)
			pos = hints.Start;
		MethodTipInfo rj = b.GetMethodTip(a.ChangeNumber, pos, context);
		if (rj.Methods == null)
			return null;
		return new SignatureHelp(rj, a.SourceText, a.ChangeNumber, pos, b);
	}

	/// <summary>
	/// Collects highlight groups for the tokens at the caret; each group is an array of ranges
	/// shown together. Brackets pair with their match. Loop, switch, jump and if/else keywords show
	/// their statement's parts, as enabled by the BracketHighlight settings. Conditional directives
	/// show their #if/#else/#endif chain, and identifiers show their references. Returns null
	/// instead of an empty list.
	/// </summary>
	private List<LineColumnRange[]> ComputeHighlights(IParseContext a, SourceFileSession b) {
		List<LineColumnRange[]> highlight = new List<LineColumnRange[]>();
		bool d = b.ServiceObject.Settings.BracketHighlight.HighlightLoops;
		bool e = b.ServiceObject.Settings.BracketHighlight.HighlightConditionals;
		bool f = b.ServiceObject.Settings.BracketHighlight.HighlightSwitches;
		int MaxDistance = b.ServiceObject.Settings.BracketHighlight.MaxUpwardScanDistance;
		// currentLine is the caret line. Every scan stops once a token lies more than MaxDistance
		// lines away from it; a MaxDistance of zero or less means no limit.
		int currentLine = a.ChangeNumber;
		if (MaxDistance <= 0)
			MaxDistance = int.MaxValue;

		using (PreprocessorLines.LineTokenizer Parser = new PreprocessorLines.LineTokenizer(a, b)) {
			PreprocessorLines.TokenSpan[] leftBraceSuffix = Parser.GetTokensAtCaret();
			if (leftBraceSuffix == null || leftBraceSuffix.Length == 0)
				return null;
			foreach (PreprocessorLines.TokenSpan sL in leftBraceSuffix) {
				PreprocessorLines.TokenSpan bsni = sL;
				if (bsni.Token.Category == CharClassifier.KeywordCategory.Bracket) {
					string br = Parser.GetTokenText(bsni);
					if (br.Length >= 1) {
						char bv = br[0];
						LineColumnRange bw = FindMatchingBrace(Parser, bv, bsni.Token.StartIndex);
						if (bw != null)
							highlight.Add(new LineColumnRange[] { bsni.ToTask(), bw });
					}
				}
				else if (bsni.Token.Category == CharClassifier.KeywordCategory.Keyword) {
					string token = Parser.GetTokenText(bsni);
					bool bs = false;
					// With loop or switch highlighting on, the token's own block is shown when
					// FindEnclosingBlock finds at least two parts. bs then skips the search for an
					// outer statement.
					if (d && (token == "for" || token == "do" || token == "while") || f && token == "switch") {
						PreprocessorLines.DirectiveTracker bt = PreprocessorLines.FindEnclosingBlock(Parser, true, bsni.Line, bsni.Token.StartIndex, m_Service.Settings.Formatting);
						if (bt != null && bt.Entries.Count >= 2) {
							highlight.Add(bt.GetAllTasks());
							bs = true;
						}
					}

					// break, continue and while look back for a loop; break, case and default look
					// back for a switch. All of these are searched only when loop highlighting (d)
					// is on.
					bool backRef = token == "break" || token == "continue" || token == "while";
					bool forwardRef = token == "break" || token == "case" || token == "default";
					if (!bs && d && (backRef || forwardRef)) {
						SourceCoordinates statementPosition = new SourceCoordinates(bsni.Line, bsni.Token.StartIndex);
						foreach (PreprocessorLines.TokenSpan suffix in Parser.EnumerateTokens(false, bsni.Token.StartIndex - 1, -1, false)) {
							PreprocessorLines.TokenSpan lastToken = suffix;
							if (Math.Abs(lastToken.Line - currentLine) > MaxDistance)
								break;
							if (lastToken.Token.Category == CharClassifier.KeywordCategory.Keyword) {
								string foo = Parser.GetTokenText(lastToken);
								if (backRef && (foo == "for" || foo == "while" || foo == "do") || forwardRef && foo == "switch") {
									PreprocessorLines.DirectiveTracker loopBraces = PreprocessorLines.FindEnclosingBlock(Parser, true, lastToken.Line, lastToken.Token.StartIndex, m_Service.Settings.Formatting);
									if (loopBraces != null)
										if (loopBraces.Start < statementPosition && loopBraces.End > statementPosition) {
											if (m_Service.Settings.BracketHighlight.ShowAllRelevantLoopStatements) {
												highlight.Add(loopBraces.GetAllTasks());
											}
											else
												highlight.Add(loopBraces.GetEntriesForToken(bsni));
											break;
										}
								}
							}
						}
					}
					else if (e && (token == "if" || token == "else")) {
						SourceCoordinates position = new SourceCoordinates(bsni.Line, bsni.Token.StartIndex);
						PreprocessorLines.TokenSpan elseSuffix = bsni;
						// Walks back up an else-if chain. For example, with the caret on the
						// second if in 'if (a) x; else if (b) y;', the preceding 'else' keeps the
						// scan going, and the first if is found. The token before that is not
						// 'else', so the scan stops, and elseSuffix is that first if.
						bool detectedElseStatement = token == "if";
						bool detectedIfStatement = false;
						foreach (var suffix in Parser.EnumerateTokens(false, bsni.Token.StartIndex - 1, -1, false)) {
							PreprocessorLines.TokenSpan lastToken = suffix;
							if (Math.Abs(lastToken.Line - currentLine) > MaxDistance)
								break;
							if (detectedElseStatement) {
								if (lastToken.Token.Category != CharClassifier.KeywordCategory.Keyword)
									break;
								if (Parser.GetTokenText(lastToken) != "else")
									break;
								detectedElseStatement = false;
								continue;
							}
							if (lastToken.Token.Category == CharClassifier.KeywordCategory.Keyword && Parser.GetTokenText(lastToken) == "if") {
								detectedElseStatement = true;
								elseSuffix = lastToken;
								detectedIfStatement = true;
							}
						}
						// If the chain's block does not surround the token, or no earlier if was
						// found, the token's own enclosing block is shown instead.
						bool done = false;
						if (detectedIfStatement) {
							PreprocessorLines.DirectiveTracker elseBraces = PreprocessorLines.FindEnclosingBlock(Parser, true, elseSuffix.Line, elseSuffix.Token.StartIndex, m_Service.Settings.Formatting);
							if (elseBraces != null) {
								if (elseBraces.Start < position && elseBraces.End > position) {
									highlight.Add(elseBraces.GetAllTasks());
									done = true;
								}
							}
						}
						if (!done) {
							PreprocessorLines.DirectiveTracker compoundBraces = PreprocessorLines.FindEnclosingBlock(Parser, true, bsni.Line, bsni.Token.StartIndex, m_Service.Settings.Formatting);
							if (compoundBraces != null) {
								highlight.Add(compoundBraces.GetAllTasks());
							}
						}
					}
				}
				else if (bsni.Token.Category == CharClassifier.KeywordCategory.PreprocessorDirective && b.ServiceObject.Settings.BracketHighlight.HighlightPreprocessorDirectives) {
					PreprocessorLines.DirectiveKind blockType = PreprocessorLines.ParseDirective(Parser.GetTokenText(bsni));
					if (blockType != PreprocessorLines.DirectiveKind.None) {
						List<LineColumnRange> ranges = new List<LineColumnRange>() { bsni.ToTask() };
						// For #if and #else the scan runs forward, counting nested #if. An #else
						// at depth zero is collected, and the matching #endif ends the scan.
						// 'if_count-- > 0' tests before it decrements, so at depth zero the
						// directive is taken.
						if (blockType == PreprocessorLines.DirectiveKind.If || blockType == PreprocessorLines.DirectiveKind.Else) {
							int if_count = 0;
							foreach (var suffix in Parser.EnumerateTokens(true, bsni.Token.StartIndex + 1, -1, false)) {
								PreprocessorLines.TokenSpan lastToken = suffix;
								if (Math.Abs(lastToken.Line - currentLine) > MaxDistance)
									break;
								if (lastToken.Token.Category == CharClassifier.KeywordCategory.PreprocessorDirective) {
									PreprocessorLines.DirectiveKind fs = PreprocessorLines.ParseDirective(Parser.GetTokenText(lastToken));
									if (fs == PreprocessorLines.DirectiveKind.If)
										if_count++;
									else if (fs == PreprocessorLines.DirectiveKind.EndIf) {
										if (if_count-- > 0)
											continue;
										ranges.Add(lastToken.ToTask());
										break;
									}
									else if (fs == PreprocessorLines.DirectiveKind.Else)
										if (if_count == 0)
											ranges.Add(lastToken.ToTask());
								}
							}
						}
						// For #endif and #else the scan runs backward with the roles swapped, so
						// an #else collects both neighbours. Only groups with at least two
						// directives are shown.
						if (blockType == PreprocessorLines.DirectiveKind.EndIf || blockType == PreprocessorLines.DirectiveKind.Else) {
							int if_count = 0;
							foreach (var suffix in Parser.EnumerateTokens(false, bsni.Token.StartIndex - 1, -1, false)) {
								PreprocessorLines.TokenSpan lastToken = suffix;
								if (Math.Abs(lastToken.Line - currentLine) > MaxDistance)
									break;
								if (lastToken.Token.Category == CharClassifier.KeywordCategory.PreprocessorDirective) {
									PreprocessorLines.DirectiveKind fs = PreprocessorLines.ParseDirective(Parser.GetTokenText(lastToken));
									if (fs == PreprocessorLines.DirectiveKind.EndIf)
										if_count++;
									else if (fs == PreprocessorLines.DirectiveKind.If) {
										if (if_count-- > 0)
											continue;
										ranges.Add(lastToken.ToTask());
										break;
									}
									else if (fs == PreprocessorLines.DirectiveKind.Else)
										if (if_count == 0)
											ranges.Add(lastToken.ToTask());
								}
							}
						}
						if (ranges.Count >= 2)
							highlight.Add(ranges.ToArray());
					}
				}
				else if (bsni.Token.Category == CharClassifier.KeywordCategory.Identifier || bsni.Token.Category == CharClassifier.KeywordCategory.Macro) {
					// Reference highlighting waits until the session's ElapsedMilliseconds passes
					// the configured delay, and the silent lookup does not force a parse.
					if (b.ServiceObject.Settings.BracketHighlight.HighlightSameVariableReferences && b.ElapsedMilliseconds > m_Service.Settings.BracketHighlight.ReferenceHighlightDelay) {
						SourceText f1 = b.CodeEngine.GetSourceText(a.FileName);
						string token = Parser.GetTokenText(bsni);
						ProjectJalsaVioBackend.ResolvedSymbol[] hrk = b.FindEntityReferences(bsni.StartPosition, bsni.Token.Category, token, true, CodeCompletionMode.None, ExpressionMode.References, true, SourceFileSession.ParseTrigger.Silent);
						if (hrk != null) {
							b.UpdateSymbolContext(hrk);
							// If any result is a local variable, only that one is highlighted.
							foreach (ProjectJalsaVioBackend.ResolvedSymbol d2 in hrk) {
								if (d2.Symbol.Kind == SymbolKind.LocalVariable) {
									hrk = new ProjectJalsaVioBackend.ResolvedSymbol[] { d2 };
									break;
								}
							}

							List<LineColumnRange> ranges = new List<LineColumnRange>();
							foreach (ProjectJalsaVioBackend.ResolvedSymbol d3 in hrk) {
								if (d3.Overloads != null) {
									List<DirectoryMatcher.Occurrence> allMatches = new List<DirectoryMatcher.Occurrence>(d3.Overloads);
									// Occurrences are sorted by offset. For multi-byte files the
									// offsets are adjusted against the file bytes, then each one
									// is mapped to line, column and word extent; lookups that fail
									// are skipped.
									allMatches.Sort((x, y) => x.Offset.CompareTo(y.Offset));
									int[] offsets = new int[allMatches.Count];
									for (int i = 0; i < allMatches.Count; i++)
										offsets[i] = allMatches[i].Offset;
									if (f1.IsMultiByte)
										LineMarker.AdjustOffsets(f1.Bytes, offsets);
									for (int i = 0; i < allMatches.Count; i++) {
										int l, cc;
										if (Microsoft.VisualStudio.ErrorHandler.Failed(a.TextView.GetLineAndColumn(offsets[i], out l, out cc)))
											continue;
										Microsoft.VisualStudio.TextManager.Interop.TextSpan[] ws = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
										if (Microsoft.VisualStudio.ErrorHandler.Failed(a.TextView.GetWordExtent(l, cc, 0u, ws)))
											continue;
										ranges.Add(new LineColumnRange { StartLine = ws[0].iStartLine, EndLine = ws[0].iStartIndex, StartColumn = ws[0].iEndLine, EndColumn = ws[0].iEndIndex });
									}
								}
							}
							if (ranges.Count > 0)
								highlight.Add(ranges.ToArray());
						}
					}
				}
			}
		}
		if (highlight.Count == 0)
			return null;
		return highlight;
	}

	/// <summary>
	/// Finds the bracket that pairs with o, starting from column col on the tokenizer's line:
	/// forward for opening brackets, backward otherwise. The stack holds unmatched brackets of the
	/// same direction met on the way. For example, forward from '(' in 'f(x[1])': '[' is pushed,
	/// ']' pops it, and ')' with an empty stack matches o and is returned. Returns null when
	/// nothing matches.
	/// </summary>
	static private LineColumnRange FindMatchingBrace(PreprocessorLines.LineTokenizer s, char o, int col) {
		bool forward = CharClassifier.IsOpeningBrace(o);
		Stack<char> closingBraceStack = new Stack<char>();

		foreach (var c in s.EnumerateTokens(forward, col + (forward ? 1 : -1), -1, false)) {
			PreprocessorLines.TokenSpan token = c;
			if (token.Token.Category != CharClassifier.KeywordCategory.Bracket && token.Token.Category != CharClassifier.KeywordCategory.Operator)
				continue;
			string s2 = s.GetTokenText(token);
			if (s2.Length < 1)
				continue;
			char tc = s2[0];
			// A ';' ends any angle-bracket pair. A search for '<' or '>' gives up, and other
			// searches drop the pending angle brackets from the stack while keeping the rest in
			// order.
			if (tc == ';') {
				if (o == '<' || o == '>')
					return null;
				if (closingBraceStack.Contains('<') || closingBraceStack.Contains('>')) {
					char[] data = closingBraceStack.ToArray();
					closingBraceStack.Clear();
					// ToArray lists the top first, so walking it from the end pushes the remaining
					// brackets back bottom-first.
					for (int i = data.Length - 1; i >= 0; i--)
						if (data[i] != '<' && data[i] != '>')
							closingBraceStack.Push(data[i]);
				}
			}
			// Operators were let through only for the ';' check.
			if (token.Token.Category != CharClassifier.KeywordCategory.Bracket)
				continue;

			if (CharClassifier.IsOpeningBrace(tc) == forward)
				closingBraceStack.Push(tc);
			else {
				if (closingBraceStack.Count != 0 || !CharClassifier.IsMatchingPair(tc, o)) {
					if (closingBraceStack.Count == 0)
						continue;
					// When the top does not pair with tc but its counterpart is deeper in the
					// stack, the entries above it are popped, so a stray bracket does not block
					// the match.
					if (!CharClassifier.IsMatchingPair(tc, closingBraceStack.Peek())) {
						char openBrace = CharClassifier.GetMatchingBrace(tc);
						if (closingBraceStack.Contains(openBrace))
							while (closingBraceStack.Count > 0 && !CharClassifier.IsMatchingPair(tc, closingBraceStack.Peek()))
								closingBraceStack.Pop();
					}
					if (closingBraceStack.Count > 0 && CharClassifier.IsMatchingPair(tc, closingBraceStack.Peek())) {
						closingBraceStack.Pop();
						continue;
					}
					if (!CharClassifier.IsMatchingPair(tc, o))
						continue;
				}
				return token.ToTask();
			}
		}
		return null;
	}

	/// <summary>
	/// When the caret sits on the request line past the request column, and the text between them
	/// (leading blanks removed) holds only identifier characters, the request's revision is set to
	/// the caret column. hasText means a non-identifier character was found. For example, 'abc'
	/// between column 4 and caret 7 extends the request, 'a.b' does not, and empty text also
	/// extends it.
	/// </summary>
	static void ExtendToCaret(IParseContext a) {
		a.TextView.GetCaretPos(out int l, out int i);
		if (l == a.ChangeNumber && i > a.LineNumber) {
			string t;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(a.TextView.GetTextStream(l, a.LineNumber, l, i, out t));
			t = t.TrimStart(' ', '\t');
			bool hasText = false;
			foreach (char ch in t)
				if (!CharClassifier.IsIdentifierChar(ch)) {
					hasText = true;
					break;
				}
			if (!hasText)
				a.SetRevision(i);
		}
	}

	/// <summary>
	/// Throws when the base classes offer no overridable methods; Parse catches this and falls back
	/// to general completion.
	/// </summary>
	static private LanguageServiceProviders.ICompletionSourceProvider BuildOverrideList(IParseContext b, SourceFileSession a) {
		ClassDeclaration hints = a.GetOverridableMethods(b.ChangeNumber, b.LineNumber);
		if (hints.Methods == null || hints.Methods.Length == 0)
			throw new Exception("Could not find any overridable methods in base classes");
		return new OverrideListSource(a, hints, b.ChangeNumber, b.LineNumber);
	}

	/// <summary>
	/// Builds the include file list for the partial name before the caret. offsetLength is the
	/// column where the typed file name starts, and subdir is the folder typed so far. For example,
	/// for '#include &lt;sys/ty' with the caret at 16: lastBrace is 9, subdir is 'sys', and
	/// offsetLength is 14.
	/// </summary>
	static private LanguageServiceProviders.ICompletionSourceProvider BuildIncludeList(IParseContext a, SourceFileSession b) {
		string fileName;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(a.TextView.GetTextStream(a.ChangeNumber, 0, a.ChangeNumber, a.LineNumber, out fileName));
		int lastBrace = fileName.LastIndexOfAny(new char[] { '<', '"' });
		int offsetLength = a.LineNumber;
		string subdir = "";
		string tmp = null;
		bool quot = false;
		if (lastBrace != -1) {
			if (fileName[lastBrace] == '"')
				quot = true;
			subdir = fileName.Substring(lastBrace + 1);
			offsetLength = lastBrace + 1;
			int si = subdir.LastIndexOfAny(new char[] { '\\', '/' });
			// A separator right after the delimiter (si is 0) is not treated as a folder and does
			// not shift the column.
			if (si > 0) {
				offsetLength += si + 1;
				subdir = subdir.Substring(0, si);
			}
			else
				subdir = "";
			// A ':' two characters after the delimiter marks a drive-rooted path. tmp then holds
			// the typed text up to the last separator and is listed instead of the include
			// directories; for example, '"C:\dir\fi' gives tmp 'C:\dir\'.
			if (fileName.Length >= lastBrace + 3 && fileName[lastBrace + 2] == ':')
				tmp = fileName.Substring(lastBrace + 1, offsetLength - lastBrace - 1);
		}
		string[] includeDirs = b.GetIncludeSearchPath();
		if (includeDirs != null)
			b.CodeCompletionLog.Log("Found {0} include paths for {1}", includeDirs.Length, b.FilePath);
		List<IncludeFileList.IncludeFileItem> files;
		using (b.CodeCompletionLog.BeginOperation("Searching for files in {0} include directories, subdir = {1}", includeDirs?.Length ?? 0, subdir)) {
			if (tmp != null)
				files = IncludeFileList.GetIncludeItems(b.CodeEngine.RemoteFileSystem, null, null, b.ServiceObject, tmp);
			else
				files = IncludeFileList.GetIncludeItems(b.CodeEngine.RemoteFileSystem, includeDirs, subdir, b.ServiceObject, quot ? ProjectJalsaVioBackend.IsUrl(b.FilePath) ? PathUtilities.GetParentUrl(b.FilePath) : Path.GetDirectoryName(b.FilePath) : null);
			b.CodeCompletionLog.Log("Found {0} include files", files.Count);
		}
		// A '..' folder entry with no path is added after the files that were found.
		files.Add(new IncludeFileList.IncludeFileItem { FullPath = null, DisplayName = "..", IsFolder = true });
		// Header suggestions, when the language extension has a provider, are taken for tmp or,
		// failing that, for subdir.
		return new IncludeCompletionSource(b, files, quot, a.ChangeNumber, offsetLength, b.CodeEngine.languageExtension?.HeaderProvider?.GetSuggestedHeaderFiles(b.FilePath, tmp ?? subdir));
	}

	/// <summary>
	/// Defers the work: the returned session builds the quick info only when it is opened.
	/// </summary>
	public IQuickInfoSession CreateLexer(ParseRequest t) {
		return new QuickInfoRequest(this, t);
	}

	// The package's quick-info source asks through TokenParser: its request names the buffer's
	// source (its text and its per-file session), the line and the column.
	bool TokenParser.w() {
		return IsCaseSensitive;
	}

	/// <summary>
	/// Returns null when the source's host has no SourceFileSession. Otherwise the request's Line
	/// and Column become StartIndex and EndIndex, which QuickInfoRequest reads back as line and
	/// column.
	/// </summary>
	TokenParser.ParseResult TokenParser.GetTypeSymbolAtPosition(TokenParser.ParseRequest a) {
		var session = a.Source?.Host?.SourceFileExtension as SourceFileSession;
		if (session == null)
			return null;
		return new QuickInfoRequest(this, new ParseRequest { Context = a.Source, StartIndex = a.Line, EndIndex = a.Column, ParseState = session });
	}

	/// <summary>
	/// Shared state for the deferred providers: the session plus the line and column captured when
	/// the request was parsed, used when the host later asks for the list.
	/// </summary>
	private abstract class ParseContextBase {
		protected readonly SourceFileSession Backend;
		protected readonly int LineIndex;
		protected readonly int ColumnIndex;
		protected ParseContextBase(SourceFileSession c, int a, int b) {
			Backend = c;
			LineIndex = a;
			ColumnIndex = b;
		}
	}

	/// <summary>
	/// Holds the engine's completion result until the host asks for the list, then merges snippets
	/// into it.
	/// </summary>
	private class MergedSuggestionSource : ParseContextBase, LanguageServiceProviders.ICompletionSourceProvider
    {
		ParseResult2 m_Result;
		System.DateTime m_Timestamp;
		private readonly bool m_RequiresFullParse;
		private readonly CppCompletionSet.CompletionMode m_Mode;

		public MergedSuggestionSource(SourceFileSession c, ParseResult2 b, int a, int g, CppCompletionSet.CompletionMode d, System.DateTime f, bool e)
			: base(c, a, g) {
			m_Result = b;
			m_Mode = d;
			m_Timestamp = f;
			m_RequiresFullParse = e;
		}

		/// <summary>
		/// Returns null when there was no engine result. With code snippets enabled and the
		/// result's options allowing them, shortcuts not starting with '#' are added and mapped to
		/// their expansions; a later snippet with the same shortcut replaces the earlier one in the
		/// map. A merge failure is logged, and the unmerged result is used.
		/// </summary>
		public ICompletionSource CreateCompletionSource(IVsTextView c, int b, int a, ITextBuffer d) {
			if (m_Result == null)
				return null;
			ParseResult2 ch2 = m_Result;
			var ci = new Dictionary<string, VsExpansion>();
			if (Backend.ServiceObject.Settings.CodeCompletion.EnableCodeSnippets) {
				ParseOptions2 ow = m_Result.Options;
				if (ow.AllowsSnippets()) {
                    try
                    {
                        using (Backend.CodeCompletionLog.BeginOperation("Merging code snippets into suggestion list"))
                        {
                            IEnumerable<VsExpansion> cl = Backend.ServiceObject.GetVsExpansionList();
                            List<string> shortCuts = new List<string>();
                            if (cl != null)
                            {
                                foreach (VsExpansion d3 in cl)
                                {
                                    if (d3.shortcut != null && !d3.shortcut.StartsWith("#"))
                                    {
                                        shortCuts.Add(d3.shortcut);
                                        ci[d3.shortcut] = d3;
                                    }
                                }
                            }
                            if (shortCuts.Count > 0)
                                ch2 = new ParseResult2(ch2, shortCuts);
                        }
                    }
                    catch (Exception ex)
					{
						Backend.CodeCompletionLog.LogException(ex, "while trying to merge code snippets with code suggestions");
					}
				}
			}
			return new CppCompletionSet(Backend, ch2, LineIndex, ColumnIndex, m_Mode, m_Timestamp, ci, d, m_RequiresFullParse);
		}
	}

	/// <summary>
	/// Holds the include file items for the list. Suggested headers are inserted at the front of
	/// the passed list itself and marked as packages, and m_HasSuggestions records that they are
	/// there.
	/// </summary>
	private class IncludeCompletionSource : ParseContextBase, LanguageServiceProviders.ICompletionSourceProvider {
		readonly bool m_HasSuggestions;
		private List<IncludeFileList.IncludeFileItem> m_Files;
		bool m_Quoted;

		public IncludeCompletionSource(SourceFileSession f, List<IncludeFileList.IncludeFileItem> b, bool d, int c, int e, GalleRio.CppEngine.SuggestedHeaderFile[] a)
			: base(f, c, e) {
			m_Files = b;
			if (a != null)
			{
				m_Files.InsertRange(0, a.Select(h => new IncludeFileList.IncludeFileItem { IsFallback = false, FullPath = h.FullPath, DisplayName = h.Name, IsPackage = true }));
				m_HasSuggestions = true;
			}
			m_Quoted = d;
		}

		public ICompletionSource CreateCompletionSource(IVsTextView d, int c, int b, ITextBuffer a) {
			return new IncludeFileList(Backend, m_Files, m_Quoted, LineIndex, ColumnIndex, m_HasSuggestions);
		}
	}

	/// <summary>
	/// Holds the overridable methods found at the caret for the out-of-line definition list.
	/// </summary>
	private class OverrideListSource : ParseContextBase, LanguageServiceProviders.ICompletionSourceProvider {
		ClassDeclaration m_Declaration;

		public OverrideListSource(SourceFileSession d, ClassDeclaration b, int c, int a)
			: base(d, c, a) {
			m_Declaration = b;
		}

		public ICompletionSource CreateCompletionSource(IVsTextView b, int a, int d, ITextBuffer c) {
			return new OutOfLineMethodDefinition(Backend, LineIndex, ColumnIndex, m_Declaration);
		}
	}

	/// <summary>
	/// Offers preprocessor keywords merged with '#'-prefixed snippets and performs the commit
	/// itself in OnTypedChar. m_Buffer is set by CreateCompletionSource and used by OnTypedChar, so
	/// a list must be created before a commit.
	/// </summary>
	private class SnippetSuggestionSource : ParseContextBase, LanguageServiceProviders.ICompletionSourceProvider {
		private IEnumerable<string> m_Keywords;
		ITextBuffer m_Buffer;

		public SnippetSuggestionSource(SourceFileSession b, int d, int c, IEnumerable<string> a)
			: base(b, d, c) {
			m_Keywords = a;
		}

		/// <summary>
		/// Words whose second character is '_' sort after all others; otherwise the order is
		/// invariant and case-insensitive. For example, '#define' comes before '#_x' because only
		/// the latter has '_' at index 1.
		/// </summary>
		private static int CompareKeywords(string b, string a) {
			if (b.Length >= 2 && a.Length >= 2) {
				bool s = b[1] == '_';
				bool k = a[1] == '_';
				if (s != k) {
					if (!s)
						return -1;
					else
						return 1;
				}
			}
			return StringComparer.InvariantCultureIgnoreCase.Compare(b, a);
		}

		public ICompletionSource CreateCompletionSource(IVsTextView a, int b, int d, ITextBuffer c) {
			var Members = new List<string>(m_Keywords);
			Members.Sort(CompareKeywords);
			var membersList = new List<object>();
			if (Backend.ServiceObject.Settings.CodeCompletion.EnableCodeSnippets) {
				List<VsExpansion> snippets = new List<VsExpansion>(Backend.ServiceObject.GetVsExpansionList()?.Select(x => x)?.Where(x => x.shortcut != null && x.shortcut.StartsWith("#")) ?? new List<VsExpansion>());
				snippets.Sort((x, y) => CompareKeywords(x.shortcut, y.shortcut));
				// Both lists are sorted by CompareKeywords and then merged. A snippet whose
				// shortcut equals a keyword takes its place; otherwise the one that is smaller
				// under invariant comparison goes first. Whatever is left of either list is
				// appended.
				int si = 0, mi = 0;
				while (si < snippets.Count && mi < Members.Count) {
					if (snippets[si].shortcut == Members[mi]) {
						membersList.Add(new SnippetItem(snippets[si++]));
						mi++;
						continue;
					}
					else if (StringComparer.InvariantCulture.Compare(snippets[si].shortcut, Members[mi]) < 0) {
						membersList.Add(new SnippetItem(snippets[si++]));
						continue;
					}
					else {
						membersList.Add(new SnippetItem(Members[mi++]));
					}
				}
				while (si < snippets.Count) {
					membersList.Add(new SnippetItem(snippets[si++]));
				}
				while (mi < Members.Count) {
					membersList.Add(new SnippetItem(Members[mi++]));
				}
			}
			else {
				foreach (string member in Members)
					membersList.Add(new SnippetItem(member));
			}
			m_Buffer = c;
			var ax = new SnippetCompletionSet(Backend, LineIndex, ColumnIndex, membersList, LanguageFeature.Feature25);
			ax.TypedCharHandled += new TypedCharFilter.TypedCharHandler(OnTypedChar);
			return ax;
		}

		/// <summary>
		/// Commits item f when character g is typed. The word at the caret, or the text back to the
		/// last '#' when that word is empty, is replaced with the item name, the caret moves after
		/// it, and b is set true. Committing with anything but a space appends a space to the name,
		/// except for '#endif' and '#else', where Enter sets d true instead.
		/// </summary>
		void OnTypedChar(TypedCharFilter e, IVsTextView a, string c, object f, char g, ref bool b, ref bool d) {
			string name = f.ToString();
			d = false;
			if (g != ' ') {
				if (name == "#endif" || name == "#else") {
					if (g == '\r')
						d = true;
				}
				else
					name += " ";
			}
			Microsoft.VisualStudio.TextManager.Interop.TextSpan ts = CompletionListBase.GetWordSpan(a, -1, -1);
			SourceCoordinates at;
			if (ts.iStartIndex == ts.iEndIndex) {
				string line;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(a.GetTextStream(ts.iStartLine, 0, ts.iStartLine, ts.iStartIndex, out line));
				int hash = line.LastIndexOf('#');
				if (hash != -1)
					ts.iStartIndex = hash;
			}
			else {
				string l2;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(a.GetTextStream(ts.iStartLine, ts.iStartIndex, ts.iStartLine, ts.iEndIndex, out l2));
				// When the word being replaced does not start with '#', the '#' stays in the
				// buffer, so it is stripped from the name.
				if (l2 != null && !l2.StartsWith("#"))
					name = name.TrimStart('#');
			}
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(a.ReplaceTextOnLine(ts.iStartLine, ts.iStartIndex, ts.iEndIndex - ts.iStartIndex, name, name.Length));
			at = new SourceCoordinates(ts.iStartLine, ts.iStartIndex + name.Length);
			a.SetCaretPos(at.Line, at.CharOffset);
			b = true;
			// For real snippets (with a path) committed by Tab or Enter, the text from column 0 to
			// the caret is tagged with the expansion. Unless settings require an extra Tab, the
			// expansion is committed at once.
			if (f is SnippetItem) {
				VsExpansion d3 = (f as SnippetItem).Expansion;
				if (d3.path != null)
					if (g == '\t' || g == '\r') {
						m_Buffer.SetSpanTag(d3, new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = at.Line, iEndLine = at.Line, iStartIndex = 0, iEndIndex = at.CharOffset });
						if (!Backend.ServiceObject.Settings.CodeCompletion.RequireExtraTabForSnippets)
							e.CommitOnTab(a);
					}
			}
		}

		/// <summary>
		/// A keyword is wrapped as an expansion with only a shortcut; a non-null path is what marks
		/// a real snippet elsewhere. ToString gives the shortcut, which the list shows and
		/// OnTypedChar inserts.
		/// </summary>
		private class SnippetItem
        {
			public VsExpansion Expansion;
			public SnippetItem(string a) {
				Expansion = new VsExpansion() { shortcut = a };
			}
			public SnippetItem(VsExpansion a)
			{
				Expansion = a;
			}
			public override string ToString() {
				return Expansion.shortcut;
			}
		}

		/// <summary>
		/// Items with a snippet path get the snippet icon and the snippet's description; all others
		/// fall back to the base list.
		/// </summary>
		private class SnippetCompletionSet : TypedCharFilter
        {
			public SnippetCompletionSet(SourceFileSession a, int e, int c, List<object> b, LanguageFeature d) : base(a, e, c, b, d) { }

			public override int GetImageIndex(int index) {
				if (index < Items.Count && Items[index] is SnippetItem && (Items[index] as SnippetItem).Expansion.path != null)
					return Services.ServiceObject.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Snippet);
				return base.GetImageIndex(index);
			}

			public override string GetItemInfo(int d, bool e, out string a, out string c, out EventHandler b) {
				if (d < Items.Count && Items[d] is SnippetItem) {
					VsExpansion inf = (Items[d] as SnippetItem).Expansion;
					if (inf.path != null) {
						a = null;
						c = null;
						b = null;
						return Services.ServiceObject.BuildSnippetDescription(inf);
					}
				}
				return base.GetItemInfo(d, e, out a, out c, out b);
			}
		}
	}

	/// <summary>
	/// Offers the collected goto labels as a plain list at the captured line and column.
	/// </summary>
	private class LabelSuggestionSource : ParseContextBase, LanguageServiceProviders.ICompletionSourceProvider {
		private string[] m_Labels;

		public LabelSuggestionSource(SourceFileSession b, int c, int a, string[] d)
			: base(b, c, a) {
			m_Labels = d;
		}

		public ICompletionSource CreateCompletionSource(IVsTextView d, int b, int a, ITextBuffer c) {
			return new TypedCharFilter(Backend, LineIndex, ColumnIndex, new List<object>(m_Labels.Cast<object>()), LanguageFeature.Feature06);
		}
	}

	/// <summary>
	/// Navigates to a fixed file, with no line or column.
	/// </summary>
	private class StaticNavigation : LanguageServiceProviders.IQuickInfoProvider
    {
		readonly string m_Path;

		public StaticNavigation(string a) {
			m_Path = a;
		}

		public LanguageServiceProviders.SourceLocation GetQuickInfo(LanguageServiceProviders.TriggerKind c, IVsTextView e, int b, int d, LanguageServiceProviders.IProgressSink a) {
			return new LanguageServiceProviders.SourceLocation(m_Path, null, null);
		}
	}

	/// <summary>
	/// Resolves a go-to request from the symbols found at m_Position. m_Definitions may be null or
	/// empty, which ResolveNavigation turns into an exception. "No location to return" is signalled
	/// by OperationCanceledException, often after a results window or a search has been opened.
	/// </summary>
	public class NavigationHandler : LanguageServiceProviders.IQuickInfoProvider
    {
		readonly ProjectJalsaVioBackend.ResolvedSymbol[] m_Definitions;
		SourceCoordinates m_Position;
		SourceFileSession m_Session;

		public NavigationHandler(ProjectJalsaVioBackend.ResolvedSymbol[] a, SourceFileSession c, SourceCoordinates b) {
			m_Definitions = a;
			m_Session = c;
			m_Position = b;
		}

		/// <summary>
		/// With a progress sink the request is resolved directly. Otherwise a popup point and the
		/// word under (c, a) are gathered: the x of the word's column and the y of line c + 1 when
		/// that line exists, converted to screen coordinates. A failure there only drops the popup
		/// hint. Cancellation returns the default location; other errors are logged, reported and
		/// turned into cancellation.
		/// </summary>
		public LanguageServiceProviders.SourceLocation GetQuickInfo(LanguageServiceProviders.TriggerKind b, IVsTextView e, int c, int a, LanguageServiceProviders.IProgressSink d) {
			if (d != null) {
				return ResolveNavigation(b, d, null);
			}
			try {
				NavigationHandler.PopupLocation move = null;
				try {
					POINT[] pt = new POINT[1];
					Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(e.GetPointOfLineColumn(c, a, pt));
					Point screenPoint = new Point(pt[0].x, pt[0].y);
                    string logMessage = "GoTo popup location: ";
                    if (Microsoft.VisualStudio.ErrorHandler.Succeeded(e.GetPointOfLineColumn(c + 1, 0, pt)))
                    {
                        logMessage += string.Format("text:({0}, {1})[+1] => wnd:({2}, {3})", c, a, screenPoint.X, screenPoint.Y);
                        screenPoint = new Point(screenPoint.X, pt[0].y);
                    }
                    else
                        logMessage += string.Format("text:({0}, {1}) => wnd({2}, {3})", c, a, screenPoint.X, screenPoint.Y);

                    SmartSuggestionListForm.ClientToScreen(e.GetWindowHandle(), ref screenPoint);
                    m_Session.ServiceObject.LogEvent(logMessage + string.Format(" => screen:({0}, {1})", screenPoint.X, screenPoint.Y));
                    string id = null;
					Microsoft.VisualStudio.TextManager.Interop.TextSpan[] ts = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(e.GetWordExtent(c, a, 0u, ts)))
						e.GetTextStream(ts[0].iStartLine, ts[0].iStartIndex, ts[0].iEndLine, ts[0].iEndIndex, out id);
					move = new NavigationHandler.PopupLocation { WordText = id, PopupPosition = screenPoint };
				}
				catch {
				}
				return ResolveNavigation(b, d, move);
			}
			catch (System.OperationCanceledException) {
				return default(LanguageServiceProviders.SourceLocation);
			}
			catch (Exception ex) {
				m_Session.CodeEngine.ProjectBackendLog.LogException(ex, "while trying to navigate to a specified location");
				CppLanguageService.CppLanguageServiceObject.ReportException(ex, false);
				throw new OperationCanceledException();
			}
		}

		/// <summary>
		/// Picks the target by trigger kind. Hover resolves definitions, and Explicit starts a
		/// reference search for globally indexed symbols. After that, any kind falls back to a sole
		/// declaration, or, for Declaration, to the single other occurrence. Otherwise every result
		/// is shown and the call cancels.
		/// </summary>
		public LanguageServiceProviders.SourceLocation ResolveNavigation(LanguageServiceProviders.TriggerKind c, LanguageServiceProviders.IProgressSink b, NavigationHandler.PopupLocation a = null) {
			if (m_Definitions == null || m_Definitions.Length < 1)
				throw new Exception("The selected location does not refer to a C/C++ entity");
			if (c == LanguageServiceProviders.TriggerKind.Hover) {
				// allGlobal stays true only when every symbol has a file path or is a namespace.
				// Several such symbols with no progress sink go straight to a results window.
				bool allGlobal = true;
				foreach (var lu in m_Definitions)
					if (lu.Symbol.FilePath == null && lu.Symbol.Kind != SymbolKind.Namespace) {
						allGlobal = false;
						break;
					}
				if (m_Definitions.Length > 1 & allGlobal && b == null) {
					m_Session.ServiceObject.SymbolFindController.ShowRefactorResults(m_Definitions, m_Session.CodeEngine);
					throw new OperationCanceledException();
				}
				var e = ChooseDefinition(b != null, a);
				if (e.Symbol.FilePath != null && e.Symbol.Kind != SymbolKind.Namespace) {
					var bm5 = m_Session.CodeEngine.GetLineColumn(e.Symbol.FilePath, e.Symbol.Offset);
					// If the chosen symbol lies exactly at the starting position and exactly one
					// other definition occurrence exists, that occurrence is the target. Going to
					// definition from a definition thus jumps to its counterpart.
					if (DirectoryMatcher.PathsEqual(e.Symbol.FilePath, m_Session.FilePath) && m_Position.Line == bm5.StartLine && m_Position.CharOffset == bm5.EndLine && e.Overloads != null) {
						var localOccurrences = e.Overloads.Where(o => o.IsDefinition() && (!DirectoryMatcher.PathsEqual(o.FilePath, m_Session.FilePath) || o.Offset != e.Symbol.Offset)).ToArray();
						if (localOccurrences.Length == 1)
							return new LanguageServiceProviders.SourceLocation(localOccurrences[0].FilePath, m_Session.CodeEngine.GetLineColumn(localOccurrences[0].FilePath, localOccurrences[0].Offset), e.SymbolText);
					}
					return new LanguageServiceProviders.SourceLocation(e.Symbol.FilePath, bm5, e.SymbolText);
				}
				else if (e.Symbol.Kind == SymbolKind.Namespace) {
					var fs = ReferenceSearch.CreateForDeclaration(m_Session, e);
					fs.Start(false);
					m_Session.ServiceObject.SymbolFindController.StartRefactorSearch(m_Session.CodeEngine, fs, e);
					throw new OperationCanceledException();
				}
				else if (e.Symbol.IsDeclaration()) {
					if (m_Session.ServiceObject.Settings.Indexing.Search.SearchForDefinitionInMatchingFilesFirst) {
						try {
							// Candidate translation units, keyed by path without regard to case:
							// open source files whose base name equals that of the first
							// occurrence's file (say 'foo.cpp' for 'foo.h'). Only this project is
							// searched first; all projects are searched when it has none.
							Dictionary<string, ProjectJalsaVioBackend> files = new Dictionary<string, ProjectJalsaVioBackend>(StringComparer.InvariantCultureIgnoreCase);
							if (e.Overloads != null && e.Overloads.Length > 0 && e.Overloads[0].FilePath != null) {
								string name = Path.GetFileNameWithoutExtension(e.Overloads[0].FilePath);
								foreach (string file in m_Session.CodeEngine.GetOpenFilePaths())
									if (StringComparer.InvariantCultureIgnoreCase.Compare(name, Path.GetFileNameWithoutExtension(file)) == 0)
										if (m_Session.ServiceObject.IsSourceFileExtension(Path.GetExtension(file)))
											files[file] = m_Session.CodeEngine;
								if (files.Count == 0)
									foreach (string project in m_Session.CodeEngine.BackendObject.ProjectManager.GetProjectPaths())
									{
										if ((m_Session.CodeEngine.BackendObject.ProjectManager.GetEngine(project, true) as ProjectJalsaVioBackend) is ProjectJalsaVioBackend proj)
											foreach (string file in proj.GetOpenFilePaths())
												if (StringComparer.InvariantCultureIgnoreCase.Compare(name, Path.GetFileNameWithoutExtension(file)) == 0)
													if (m_Session.ServiceObject.IsSourceFileExtension(Path.GetExtension(file)))
														files[file] = proj;
									}
							}
							// A quick search that stops at its first match, limited by
							// GoToDefinitionTimeout, adds the files that held a definition before.
							// If it does not finish, it is cancelled.
							var cb2 = new GlobalSymbolSearch.SearchGroupKey { ProjectId = e.Symbol.GetProjectId(), Kind = CodeMapRelationKind.Definitions };
							var search = cb2.CreateRequest(null);
							var c1 = new GlobalSymbolSearch(m_Session.CodeEngine, m_Session.CodeEngine.BackendObject.Settings.Indexing.Search.FindDefinitionScope, SearchFlags.StopAtFirstMatch, NavigationLabels.GoToTitle, new GlobalSymbolSearch.SearchRequest[] { search });
							if (c1.Poll(m_Session.CodeEngine.BackendObject.Settings.Indexing.Search.GoToDefinitionTimeout).IsComplete && search.Locations != null) {
								foreach (GlobalSymbolSearch.ProjectSymbol row in search.Locations.Where(x => x.Project != null)) {
									m_Session.EngineLog.Info2(row.Location.FilePath + " previously contained a definition for the searched item");
									files[row.Location.FilePath] = row.Project;
								}
							}
							else
								c1.Cancel();

							if (files.Count > 0) {
								// The symbol's name-type id is looked up by UniqueName in the
								// session's symbol table; if it is not there, 0 is used and a
								// warning is logged.
								DebugData ll = m_Session.GetSemanticInfo(ParseFlags.SymbolTable | ParseFlags.NameTypes, true);
								uint d = uint.MaxValue;
								if (ll.Symbols != null)
									foreach (var id in ll.Symbols)
										if (id.Value.UniqueName == e.Symbol.UniqueName) {
											d = id.Key;
											break;
										}
								if (d == uint.MaxValue) {
									m_Session.EngineLog.LogWarning("Could not determine name type for {0}. Search results may be inaccurate.", e.SymbolText);
									d = 0;
								}
								m_Session.EngineLog.Log("Found {0} TUs with matching names to search for {1}", files.Count, e.SymbolText);
								foreach (var j7 in files) {
									m_Session.EngineLog.Log("Searching in {0} from {1}...", j7.Key, j7.Value.ProjectPath);
									// Each candidate is opened as a translation unit and asked for
									// the symbol; the first answer with a file path is returned.
									var findMethodInFile = j7.Value.LookupTranslationUnit(j7.Key, true, default(DocumentHandle), out bool isNew);
									if (!findMethodInFile.IsTranslationUnit()) {
										m_Session.EngineLog.LogWarning("{0} in {1} is not a TU...", j7.Key, j7.Value.ProjectPath);
										continue;
									}
									var type = j7.Value.GetSymbolAt(findMethodInFile, e.Symbol.UniqueName, d, false);
									if (type.FilePath != null) {
										m_Session.EngineLog.Log("Found definition in {0}.", j7.Key);
										return new LanguageServiceProviders.SourceLocation(type.FilePath, j7.Value.GetLineColumn(type.FilePath, type.Offset), type.GetDisplayName());
									}
								}
								m_Session.EngineLog.Log("No definition of {0} in files with matching names. Performing a full search...", e.SymbolText);
							}
						}
						catch (Exception ex) {
							m_Session.EngineLog.LogException(ex, "while trying to do a smart go-to-definition");
						}
					}

					// Full definition search over the configured scope; a single location found
					// within the timeout is returned at once.
					var cb = new GlobalSymbolSearch.SearchGroupKey { ProjectId = e.Symbol.GetProjectId(), Kind = CodeMapRelationKind.Definitions };
					GlobalSymbolSearch.SearchRequest definitionRequest = cb.CreateRequest(e.Overloads);
					GlobalSymbolSearch definitionSearch = new GlobalSymbolSearch(m_Session.CodeEngine, m_Session.CodeEngine.BackendObject.Settings.Indexing.Search.FindDefinitionScope, NavigationLabels.GoToTitle, new GlobalSymbolSearch.SearchRequest[] { definitionRequest });
					var p = definitionSearch.Poll(m_Session.CodeEngine.BackendObject.Settings.Indexing.Search.GoToDefinitionTimeout);
					if (p.IsComplete && definitionRequest.Locations != null && definitionRequest.Locations.Length == 1) {
						DirectoryMatcher.SourceEntity r2 = definitionRequest.Locations[0].Location;
						return new LanguageServiceProviders.SourceLocation(r2.FilePath, m_Session.CodeEngine.GetLineColumn(r2.FilePath, r2.Offset), r2.FilePath);
					}
					else if (b != null) {
						if (!p.IsComplete)
							ServiceHost.BackgroundInvoke(() => m_Session.ServiceObject.SymbolFindController.StartMultiProjectSearch(m_Session.CodeEngine, definitionSearch, e.Symbol, definitionRequest, SymbolFindResultsManager.ActivationReason.StartRegularSearch, true), false);
						while (!p.IsComplete) {
							p = definitionSearch.Poll(100);
							if (b.IsCancelled)
								throw new OperationCanceledException();
							b.ReportProgress(p.Fraction);
						}

						if (definitionRequest.Locations == null || definitionRequest.Locations.Length == 0)
							throw new Exception("Failed to find any definitions");

						DirectoryMatcher.SourceEntity r2 = definitionRequest.Locations[0].Location;
						return new LanguageServiceProviders.SourceLocation(r2.FilePath, m_Session.CodeEngine.GetLineColumn(r2.FilePath, r2.Offset), r2.FilePath);
					}
					// Without a progress sink the results window takes over the search, and this
					// call cancels.
					m_Session.ServiceObject.SymbolFindController.StartMultiProjectSearch(m_Session.CodeEngine, definitionSearch, e.Symbol, definitionRequest, SymbolFindResultsManager.ActivationReason.StartRegularSearch, false);
					throw new OperationCanceledException();
				}
			}
			else if (c == LanguageServiceProviders.TriggerKind.Explicit) {
				// Globally indexed symbols start a reference search, counting definition
				// references when the symbol is a definition; other symbols fall through to the
				// fallbacks below.
				var d = ChooseDefinition(false, a);
				if (d.Symbol.IsIndexedGlobally(m_Session.MasterTU)) {
					GlobalSymbolSearch s;
					GlobalSymbolSearch.SearchRequest f;
					var cb = new GlobalSymbolSearch.SearchGroupKey { ProjectId = d.Symbol.GetProjectId(), Kind = d.IsDefinition ? CodeMapRelationKind.DefinitionReferences : CodeMapRelationKind.References };
					f = cb.CreateRequest(d.Overloads);
					s = new GlobalSymbolSearch(m_Session.CodeEngine, m_Session.CodeEngine.BackendObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.GoToTitle, new GlobalSymbolSearch.SearchRequest[] { f });
					m_Session.ServiceObject.SymbolFindController.StartMultiProjectSearch(m_Session.CodeEngine, s, d.Symbol, f, SymbolFindResultsManager.ActivationReason.StartRegularSearch, false);
					throw new OperationCanceledException();
				}
			}
			// Fallback: one symbol with exactly one occurrence is the target. For Hover, the
			// status bar says no definition was found.
			if (m_Definitions.Length == 1 && m_Definitions[0].Overloads != null && m_Definitions[0].Overloads.Length == 1) {
				if (c == LanguageServiceProviders.TriggerKind.Hover)
					m_Session.CodeEngine.GetService<SVsStatusbar, IVsStatusbar>().SetText("Found no definition for " + m_Definitions[0].Symbol.GetDisplayName() + ". Navigating to the first declaration.");
				var jm = m_Definitions[0].Overloads[0];
				return new LanguageServiceProviders.SourceLocation(jm.FilePath, m_Session.CodeEngine.GetLineColumn(jm.FilePath, jm.Offset), null);
			}
			else if (c == LanguageServiceProviders.TriggerKind.Declaration) {
				// For Declaration, a single symbol with a location goes to its only other
				// occurrence, when there is exactly one.
				if (m_Definitions.Length == 1 && m_Definitions[0].Symbol.FilePath != null && m_Definitions[0].Overloads != null) {
					var matches = m_Definitions[0].Overloads.Where(o => o.FilePath != m_Definitions[0].Symbol.FilePath || o.Offset != m_Definitions[0].Symbol.Offset).ToArray();
					if (matches.Length == 1) {
						var jk = matches[0];
						return new LanguageServiceProviders.SourceLocation(jk.FilePath, m_Session.CodeEngine.GetLineColumn(jk.FilePath, jk.Offset), null);
					}
				}
			}
			m_Session.ServiceObject.SymbolFindController.ShowResults(m_Definitions, m_Session.CodeEngine);
			throw new OperationCanceledException();
		}


        /// <summary>
        /// A single symbol, or b being true, selects the first symbol. Otherwise the one symbol
        /// whose formatted display name equals the clicked word is used. Failing that, a picker
        /// opens at the popup position (the origin if there is none), and closing it without a
        /// choice cancels.
        /// </summary>
        ProjectJalsaVioBackend.ResolvedSymbol ChooseDefinition(bool b, NavigationHandler.PopupLocation a) {
			if (m_Definitions.Length == 1 | b)
				return m_Definitions[0];
			Point gs = a?.PopupPosition ?? default(Point);
			if (!string.IsNullOrEmpty(a?.WordText)) {
				var ms = m_Definitions.ArrayWhere(d => NameFormatter.Format(d.Symbol.GetDisplayName(), MemberFlags.Default) == a.WordText);
				if (ms.Length == 1)
					return ms[0];
			}
			using (IImageListHolder fp = m_Session.ServiceObject.ServiceWrapper.GetImageListHolder()) {
				var sb = m_Session.ServiceObject.ServiceWrapper.SelectEntityAt(gs, m_Definitions.ArraySelect(d => new DefinitionChoice(d, fp))) as DefinitionChoice;
				if (sb != null)
					return sb.Reference;
			}
			throw new OperationCanceledException();
		}

		public class PopupLocation {
			public string WordText;
			public Point PopupPosition;
		}

		private class DefinitionChoice : ISimpleSelectableEntity
        {
			public ProjectJalsaVioBackend.ResolvedSymbol Reference;
			BitmapImage m_Icon;
			public DefinitionChoice(ProjectJalsaVioBackend.ResolvedSymbol b, IImageListHolder a) {
				Reference = b;
				int r = (int)CppCompletionSet.MapTokenCategory(b.Symbol.Kind);
				// The image index is the category times 6, or -1 for a negative category.
				int index = r < 0 ? -1 : r * 6;
				m_Icon = a.GetImage(index);
			}

			public System.Windows.Media.Imaging.BitmapImage Icon {
				get {
					return m_Icon;
				}
			}

			public string Text {
				get {
					return Reference.Symbol.GetDisplayName();
				}
			}
		}
	}

	/// <summary>
	/// Carries a finished check parse to the view: MatchesView reports the session's parse results
	/// to the view and accepts every view.
	/// </summary>
	private class CommandHandler : ITextViewFilter, SpanHighlight
    {
		SourceFileSession m_Session;
		public CommandHandler(SourceFileSession a) {
			m_Session = a;
		}

		public bool MatchesView(ITextBuffer a, IVsTextView b) {
			m_Session.ReportParseResults(b, a);
			return true;
		}

		// The package's source hands the finished check parse on as its highlights.
		bool SpanHighlight.a(CodeSource source, IVsTextView view) { return MatchesView(source, view); }
	}

	/// <summary>
	/// Hover and quick-info result: the declaration text, its span and an optional code-jump
	/// request.
	/// </summary>
	private class CodeJumpTarget : TokenParser.QuickInfoProvider, LanguageServiceProviders.IHoverProvider, IPosition
    {
		readonly ProjectJalsaVioBackend m_Backend;
		public readonly QuickInfo.Content Declaration;
		public readonly LineColumnRange Span;
		public readonly CodeJumpsManager.SearchRequest JumpTarget;
		readonly int m_Line;
		readonly int m_Column;
		public CodeJumpTarget(ProjectJalsaVioBackend b, QuickInfo.Content a, LineColumnRange c, CodeJumpsManager.SearchRequest d) {
			m_Backend = b;
			Declaration = a;
			Span = c;
			JumpTarget = d;
			m_Line = c.EndLine;
			m_Column = c.EndColumn - c.EndLine;
		}

		public int Line {
			get {
				return m_Line;
			}
		}

		public int Column {
			get {
				return m_Column;
			}
		}

		/// <summary>
		/// The formatted declaration is the content. A valid jump target, while code-jump
		/// annotations are not suspended, wraps it in a popup, falling back to the target's text
		/// when formatting gives null.
		/// </summary>
		public object GetTag() {
			object baseValue = m_Backend.BackendObject.CodeJumpsManager.FormatValue(Declaration);
			if (JumpTarget.IsValid && !m_Backend.BackendObject.SuspendCodeJumpsAnnotations)
				return m_Backend.BackendObject.CodeJumpsManager.ShowPopup(m_Backend, JumpTarget, baseValue ?? JumpTarget.ToString());
			return baseValue;
		}

		/// <summary>
		/// Returns the declaration text (null when there is none) together with the span.
		/// </summary>
		public KeyValuePair<string, LineColumnRange> GetHover(IVsTextView c, int b, int a) {
			return new KeyValuePair<string, LineColumnRange>(Declaration?.ToString(), Span);
		}

		// Line and Column are the token's start in its line and its length.
		public override object GetContent() { return GetTag(); }
		public override int GetStartOffset() { return Line; }
		public override int GetLength() { return Column; }
	}

	/// <summary>
	/// Per-file tokenizing progress for AdjustSpanBoundaries. LineIndex is the last tokenized line
	/// (-1 before the first), Kind is the tokenizer state after it, and Tokens are that line's
	/// tokens.
	/// </summary>
	private class LineTokenCache
    {
		public string Identifier;
		public string[] Lines;
		public int LineIndex = -1;
		public CharClassifier.KeywordCategory Kind;
		public CharClassifier.KeywordMatch[] Tokens;
	}

	/// <summary>
	/// Parameter-tip session built from the engine's method signatures.
	/// </summary>
	private class SignatureHelp : SignatureHelpBase, LanguageServiceProviders.IScanSession, IDisposable {
		private readonly SourceFileSession m_Session;
		public SignatureHelp(MethodTipInfo e, string c, int b, int a, SourceFileSession d) : base(e, c, b, a) {
			m_Session = d;
		}

		/// <summary>
		/// Builds one entry per signature; null when there are no signatures. Comments are parsed
		/// at the configured verbosity: Brief gives the brief, Extended gives brief and details
		/// trimmed, Full gives the whole text. A parse failure is logged and leaves the entry
		/// without a comment.
		/// </summary>
		public ProjectDescriptor[] Tokens {
			get {
				if (Signatures == null)
					return null;
				ProjectDescriptor[] q = new ProjectDescriptor[Signatures.Length];
				for (int j = 0; j < Signatures.Length; j++) {
					CommentParser.ParsedComment cmt = null;
					string cmts = null;
					if (m_Session.ServiceObject.Settings.ArgumentHints.CommentVerbosityLevel != CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.None)
						try {
							using (m_Session.CodeCompletionLog.BeginOperation("Parsing function comments for " + Signatures[j].Name)) {
								cmt = CommentParser.Parse(Signatures[j].Comment);
								if (cmt != null)
									switch (m_Session.ServiceObject.Settings.ArgumentHints.CommentVerbosityLevel) {
										case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Brief:
											cmts = cmt.Brief;
											break;

										case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Extended:
											cmts = (cmt.Brief + "\n\n" + cmt.Details).Trim();
											break;

										case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Full:
											cmts = cmt.FullText;
											break;
									}
							}
						}
						catch (Exception ex) {
							m_Session.CodeCompletionLog.LogException(ex, "while trying to parse function comments for " + Signatures[j].Name);
						}
					// The title is the return type and name joined with a space, and each
					// parameter's description is looked up by its name in the parsed comment.
					q[j] = new ProjectDescriptor { Title = string.Join(" ", Signatures[j].ReturnType, Signatures[j].Name), Location = Signatures[j].Location, Dependencies = new ProjectDescriptor.Dependency[Signatures[j].Parameters.Length], Identifier = cmts };
					for (int i = 0; i < Signatures[j].Parameters.Length; i++) {
						q[j].Dependencies[i] = new ProjectDescriptor.Dependency { Id = Signatures[j].Parameters[i].Name, Name = Signatures[j].Parameters[i].Type };
						if (cmt != null && cmt.ParameterDescriptions != null && Signatures[j].Parameters[i].Name != null)
							cmt.ParameterDescriptions.TryGetValue(Signatures[j].Parameters[i].Name, out q[j].Dependencies[i].Path);
					}
				}
				return q;
			}
		}

		public int Depth {
			get {
				// The index of the parameter the caret is in, as tracked by the base class.
				return base.GetCurrentParameter();
			}
		}

		public bool TryAdvance(int c, int a, string b) {
			try {
				// Any exception while advancing is reported as false.
				return base.Advance(c, a, b, null, new CharClassifier(null, false));
			}
			catch {
				return false;
			}
		}

		public void Dispose() {
		}

		public LanguageServiceProviders.DelimiterPair Delimiters {
			get {
				// OpenBracket is 1-based and is converted to 0-based; angle-bracket calls use '<'
				// and '>', all others parentheses.
				return new LanguageServiceProviders.DelimiterPair { Coordinates = new SourceCoordinates { Line = OpenBracket.Line - 1, CharOffset = OpenBracket.Column - 1 }, OpenChar = BracketKind == BracketType.Angle ? '<' : '(', CloseChar = BracketKind == BracketType.Angle ? '>' : ')' };
			}
		}
	}

	/// <summary>
	/// Deferred quick-info request. The stored request's StartIndex and EndIndex are used as line
	/// and column. The result is clickable when ReplaceQuickInfoTooltips is set. Closing and
	/// cancelling do nothing.
	/// </summary>
	private class QuickInfoRequest : TokenParser.ParseResult, IQuickInfoSession
    {
		CppIntelliSenseSource m_Owner;
		ParseRequest m_Request;

		public QuickInfoRequest(CppIntelliSenseSource a, ParseRequest b) {
			m_Owner = a;
			m_Request = b;
		}

		public void CloseSession() {
		}

		public override TokenParser.QuickInfoProvider RetrieveExtendedQuickInfo() { return OpenSession() as TokenParser.QuickInfoProvider; }
		public override void Cancel() { CloseSession(); }

		public IPosition OpenSession() {
			return m_Owner.BuildQuickInfo(new SourceCoordinates(m_Request.StartIndex, m_Request.EndIndex), m_Request.Context, default(Token), (SourceFileSession)m_Request.ParseState, m_Owner.m_Service.Settings.CodeJumps.ReplaceQuickInfoTooltips);
		}
	}

	/// <summary>
	/// Reads a C++ access chain such as 'a-&gt;b[i].c' from tokens that arrive in reverse text
	/// order, scanning back from the caret.
	/// </summary>
	internal static class ExpressionChainReader {
		/// <summary>
		/// Reads one part ending at the current token and leaves the enumerator on the token before
		/// it; a is set when the tokens run out. Returns a default part (Kind None) when the token
		/// cannot end a part or a bracket is never closed.
		/// </summary>
		static ChainPart ReadPart(PreprocessorLines.ITokenTextSource b, IEnumerator<PreprocessorLines.TokenSpan> c, out bool a) {
			if (c.Current.Token.Category == CharClassifier.KeywordCategory.Identifier || (c.Current.Token.Category == CharClassifier.KeywordCategory.Keyword && b.GetTokenText(c.Current) == "this")) {
				var cv = new ChainPart { Start = c.Current.StartPosition, End = c.Current.EndPosition, Text2 = b.GetTokenText(c.Current), Kind = ChainKind.Identifier };
				a = !c.MoveNext();
				if (!a && c.Current.Token.Category == CharClassifier.KeywordCategory.Operator) {
					string a2 = b.GetTokenText(c.Current);
					// A preceding '.', '->' or '::' becomes part of the text, and the start moves
					// to the operator; for example, 'c' after '.' reads as '.c'.
					if (a2 == "." || a2 == "->" || a2 == "::") {
						cv.Text2 = a2 + cv.Text2;
						cv.Start = c.Current.StartPosition;
						a = !c.MoveNext();
						cv.Kind = ChainKind.MemberAccess;
					}
				}
				return cv;
			}
			if (c.Current.Token.Category == CharClassifier.KeywordCategory.Bracket) {
				string a2 = b.GetTokenText(c.Current);
				string open;
				ChainKind type;
				if (a2 == "]") {
					open = "[";
					type = ChainKind.Index;
				}
				else if (a2 == ")") {
					open = "(";
					type = ChainKind.Call;
				}
				else {
					a = false;
					return default(ChainPart);
				}
				SourceCoordinates end = c.Current.EndPosition;
				StringBuilder r = new StringBuilder(a2);
				// b3 counts nested brackets of the same kind. Text is prepended so it comes out in
				// text order, with a space between two adjacent words.
				int b3 = 0;
				bool hasVariables = false;
				bool isCast = false;
				while (true) {
					if (!c.MoveNext()) {
						a = true;
						return default(ChainPart);
					}
					// HasInnerReference is set when an identifier comes right before a '(' inside
					// the brackets; for example, reading '[f(x)]' back meets '(' and then 'f'.
					if (hasVariables && c.Current.Token.Category == CharClassifier.KeywordCategory.Identifier)
						isCast = true;
					string next = b.GetTokenText(c.Current);
					hasVariables = next == "(";
					if (next.Length > 0) {
						if (CharClassifier.IsIdentifierChar(next[next.Length - 1]) && r.Length > 0 && CharClassifier.IsIdentifierChar(r[0]))
							r.Insert(0, next + " ");
						else
							r.Insert(0, next);
					}
					if (next == a2) {
						b3++;
						continue;
					}
					else if (next == open) {
						if (b3 == 0)
							break;
						b3--;
					}
				}
				SourceCoordinates begin = c.Current.StartPosition;
				a = !c.MoveNext();
				return new ChainPart { Text2 = r.ToString(), Start = begin, End = end, Kind = type, HasInnerReference = isCast };
			}
			a = false;
			return default(ChainPart);
		}

		/// <summary>
		/// Skips tokens until an identifier (or, with a, a bracket). It then reads parts while the
		/// chain can go on: after member-access and index parts, and, with a, after calls and after
		/// a called function's name. The parts are reversed into text order, so 'a-&gt;b[i].c'
		/// gives 'a', '-&gt;b', '[i]', '.c'. Returns null when no part was read.
		/// </summary>
		public static ExpressionChain ReadChain(PreprocessorLines.ITokenTextSource c, IEnumerable<PreprocessorLines.TokenSpan> b, bool a = false) {
			using (IEnumerator<PreprocessorLines.TokenSpan> s = b.GetEnumerator()) {
				bool d2 = false;
				do {
					if (!s.MoveNext())
						return null;
				} while (s.Current.Token.Category != CharClassifier.KeywordCategory.Identifier && (!a || s.Current.Token.Category != CharClassifier.KeywordCategory.Bracket));
				List<ChainPart> ws = new List<ChainPart>();
				while (!d2) {
					ChainPart wd = ReadPart(c, s, out d2);
					if (wd.Kind == ChainKind.None)
						break;
					ws.Add(wd);

					if (wd.Kind != ChainKind.MemberAccess && wd.Kind != ChainKind.Index && (!a || wd.Kind != ChainKind.Call && (wd.Kind != ChainKind.Identifier || ws.Count < 2 || ws[ws.Count - 2].Kind != ChainKind.Call)))
						break;
				}
				ws.Reverse();
				if (ws.Count > 0)
					return new ExpressionChain { Parts = ws.ToArray() };
				return null;
			}
		}

		public class ExpressionChain
        {
			public ChainPart[] Parts;

			/// <summary>
			/// Joins the parts' text. Returns null when a part has no text, or when a is true and a
			/// part contains an inner call.
			/// </summary>
			public string BuildText(bool a = true) {
				if (Parts == null)
					return null;
				StringBuilder sb = new StringBuilder();
				foreach (var token in Parts) {
					if (token.Text2 == null || token.HasInnerReference && a)
						return null;
					sb.Append(token.Text2);
				}
				return sb.ToString();
			}

			/// <summary>
			/// From the first part's start to the last part's end; an empty chain gives an invalid
			/// range.
			/// </summary>
			public SourceRange GetSpan() {
				if (Parts.Length == 0)
					return new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
				var th = Parts[0].Start;
				var t = Parts[Parts.Length - 1].End;
				return new SourceRange(th, t);
			}

			/// <summary>
			/// Ignores inner references, so chains containing calls still print.
			/// </summary>
			public override string ToString() {
				return BuildText(false);
			}
		}

		public enum ChainKind
        {
			/// <summary>
			/// None marks a failed read and ends ReadChain's loop.
			/// </summary>
			None = 0,
			Identifier = 1,
			Call = 2,
			MemberAccess = 3,
			Index = 4,
		}

		public struct ChainPart
        {
			public ChainKind Kind;
			public SourceCoordinates Start;
			public SourceCoordinates End;
			public string Text2;
			public bool HasInnerReference;
		}
	}
}
