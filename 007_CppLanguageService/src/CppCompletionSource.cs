/*
 * Parser entry point for the C/C++ language service: ParseSource inspects the request's reason and
 * the token at the caret and returns a CompletionResult2 holding a deferred list source (symbols
 * with snippets, preprocessor directives, include files, overridable methods or goto labels),
 * argument hints, a navigation target, a data tip or, for Check, a context-click handler. Brace
 * and keyword highlights from MatchBraces are computed first when requested and attached to many
 * of these results. Static helpers resolve #include paths, widen error spans to whole tokens, find
 * where a statement begins and locate matching brackets. Failures in optional steps are logged and
 * the request continues with less information.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal partial class CppCompletionSource : su2, IParser
{
	private readonly CppLanguageEngine engine;

	/// <summary>
	/// Log scope for the C++ parser component, opened once in the constructor and used for
	/// operation tracking and info messages.
	/// </summary>
	private readonly EngineLogger.ILogScope log;

	/// <summary>
	/// Tied to the ReplaceQuickInfoTooltips setting, the same one that decides whether quick info
	/// asks for a code-jumps target.
	/// </summary>
	public bool Enabled
	{
		get
		{
			return this.engine.Settings.CodeJumps.ReplaceQuickInfoTooltips;
		}
	}

	public CppCompletionSource(CppLanguageEngine engine)
	{
		this.engine = engine;
		this.log = engine.logger.BeginScope(EngineLogger.Component.CppParser, null, false);
	}

	/// <summary>
	/// Returns the default result when the request has no text view (z) or its c is not a
	/// SourceFileSession; session caches are reset before each parse.
	/// </summary>
	public CompletionResult2 ParseSource(ParseRequest request, bool matchBraces, bool extraFlag)
	{
		using (this.log.TrackOperation("Parse - {0}", new object[1]
		{
			request.q
		}))
		{
			if (request.z == null)
			{
				return default(CompletionResult2);
			}
			// Taken before any work and passed to SnippetMergeSource as the list's timestamp.
			DateTime now = DateTime.Now;
			SourceFileSession session = request.c as SourceFileSession;
			if (session == null)
			{
				this.engine.logger.WriteEntryAt(EngineLogger.EntryType.Error, EngineLogger.Component.CppParser, "Cannot retrieve source backend for " + request.x, DateTime.Now);
				return default(CompletionResult2);
			}
			session.ResetCaches();
			List<BraceSpan[]> braces = null;
			if (matchBraces)
			{
				try
				{
					braces = this.MatchBraces(request, session);
				}
				catch (Exception ex)
				{
					// Exceptions of type l91 are dropped silently and others are logged; either
					// way braces stays null and the parse continues.
					if (!(ex is l91))
					{
						session.CompletionLog.LogException(ex, "while trying to match braces");
					}
				}
			}
			switch (request.q)
			{
			case ParseReasonWrapper.MemberSelect:
			case ParseReasonWrapper.MemberSelectAndHighlightBraces:
			case ParseReasonWrapper.CompleteWord:
			case ParseReasonWrapper.DisplayMemberList:
			{
				TokenInfo tokenInfo = request.u;
				// A zero token type means no token info came with the request, so the request
				// column stands in as the token start.
				if (tokenInfo.a == 0)
				{
					tokenInfo.d = request.e;
				}
				Tokenizer.TokenKind tokenKind = SyntaxTokenSource.GetTokenKind(tokenInfo.a);
				bool useTokenStart = false;
				// Preprocessor tokens and include paths get their own lists unless f1 is set on
				// the request.
				if (tokenKind == Tokenizer.TokenKind.Preprocessor && !request.f1)
				{
					SyntaxTokenSource tokenSource = (SyntaxTokenSource)session.Host.CreateFeatureSession();
					return new CompletionResult2
					{
						n = new SuggestionSource(session, request.o, tokenInfo.d, tokenSource.preprocessorDirectives),
						h = braces
					};
				}
				if (tokenKind == Tokenizer.TokenKind.IncludePath && !request.f1)
				{
					CompletionResult2.CompletionSourceBase includeSource = CreateIncludeSource(request, session);
					return new CompletionResult2
					{
						h = braces,
						n = includeSource
					};
				}
				// For keywords, identifiers and type names the completion column is the token
				// start instead of the request column.
				if (tokenKind == Tokenizer.TokenKind.Keyword || tokenKind == Tokenizer.TokenKind.Identifier || tokenKind == Tokenizer.TokenKind.TypeName)
				{
					useTokenStart = true;
				}
				else if (tokenKind == Tokenizer.TokenKind.Comment || tokenKind == Tokenizer.TokenKind.Character || tokenKind == Tokenizer.TokenKind.String)
				{
					// Completion inside comments, character and string literals is refused with an
					// empty result; the message, with one-based line and column, is only built
					// when logging is on.
					if (!this.log.IsDisabled)
					{
						this.log.LogInfoFormat("Ignoring code completion request inside comment/literal at {0}:({1},{2})", new object[3]
						{
							Path.GetFileName(session.FilePath),
							request.o + 1,
							request.e + 1
						});
					}
					return default(CompletionResult2);
				}
				SymbolCompletionItem.SuggestionKind kind = SymbolCompletionItem.SuggestionKind.Plain;
				int keywordColumn = -1;
				bool expectsFreeText = false;
				bool preprocessorCondition = false;
				string lineText = null;
				// The line up to the caret is read on the UI thread with failures swallowed,
				// leaving lineText null; when a buffer is available it is re-read from there with
				// trailing NUL characters trimmed.
				this.engine.InvokeOnUi(new ThreadStart(delegate
				{
					try
					{
						request.z.GetTextStream(request.o, 0, request.o, request.e, out lineText);
					}
					catch
					{
					}
				}));
				if (lineText != null)
				{
					IVsTextLines textLines;
					if (ErrorHandler.Succeeded(request.z.GetBuffer(out textLines)) && textLines != null)
					{
						textLines.GetLineText(request.o, 0, request.o, request.e, out lineText);
						if (lineText != null)
						{
							lineText = lineText.TrimEnd('\0');
						}
					}
					if (lineText.TrimStart().StartsWith("#"))
					{
						string directive = lineText.TrimStart().Substring(1);
						int separatorIndex = directive.IndexOfAny(new char[2]
						{
							' ',
							'\t'
						});
						if (separatorIndex != -1)
						{
							directive = directive.Substring(0, separatorIndex);
						}
						switch (directive)
						{
						case "if":
						case "elif":
							kind = SymbolCompletionItem.SuggestionKind.Defined;
							preprocessorCondition = true;
							break;
						case "ifdef":
						case "ifndef":
						case "undef":
							preprocessorCondition = true;
							break;
						case "error":
						case "pragma":
						case "line":
						case "define":
							expectsFreeText = true;
							break;
						}
					}
					else if (tokenKind == Tokenizer.TokenKind.None)
					{
						// With no token at the caret, the last word before it decides: e.g. 'p =
						// new ' trims to 'p = new', the last blank is at 3, so keywordColumn is 4
						// and the kind is FunctionCall, while 'return' gives Constructor. A line
						// with no blank uses the whole line and column 0.
						tokenInfo.d = request.e;
						try
						{
							lineText = lineText.TrimEnd();
							int wordStart = lineText.LastIndexOfAny(new char[2]
							{
								' ',
								'\t'
							});
							string lastWord = lineText.Substring(wordStart + 1);
							if (lastWord == "new")
							{
								keywordColumn = wordStart + 1;
								kind = SymbolCompletionItem.SuggestionKind.FunctionCall;
							}
							else if (lastWord == "return")
							{
								keywordColumn = wordStart + 1;
								kind = SymbolCompletionItem.SuggestionKind.Constructor;
							}
						}
						catch (Exception ex2)
						{
							this.log.LogException(ex2, "while trying to scan the preceding token");
						}
					}
					string trimmedLine = lineText.Trim();
					// A line that is just 'override' or ends with it after a blank asks for
					// overridable methods; when there are none CreateOverrideSource throws, which
					// is logged, and normal completion continues.
					if (trimmedLine == "override" || trimmedLine.EndsWith(" override") || trimmedLine.EndsWith("\toverride"))
					{
						try
						{
							CompletionResult2.CompletionSourceBase overrideSource = CreateOverrideSource(request, session);
							if (overrideSource != null)
							{
								return new CompletionResult2
								{
									h = braces,
									n = overrideSource
								};
							}
						}
						catch (Exception ex3)
						{
							this.log.LogException(ex3, "while trying to build an overridable method list");
						}
					}
				}
				int column = useTokenStart ? tokenInfo.d : request.e;
				// Label completion: the text before the token start must end in a 'goto' that is
				// the whole prefix or follows whitespace, so '  goto ' qualifies and 'xgoto' does
				// not. Every source line is then matched for a leading 'name:' and the names
				// become the list, e.g. '  retry:' gives 'retry'.
				if (lineText != null && lineText.Length > 4)
				{
					string prefix = lineText.Substring(0, Math.Min(tokenInfo.d, lineText.Length)).Trim();
					if (prefix.EndsWith("goto") && (prefix.Length == 4 || char.IsWhiteSpace(prefix[prefix.Length - 5])))
					{
						Regex regex = new Regex("^[ \t]*([a-zA-Z0-9_]+):[ \t]*");
						int lineCount = request.e1.GetLineCount();
						List<string> labels = new List<string>();
						for (int i = 0; i < lineCount; i++)
						{
							string line = request.e1.GetLine(i);
							if (line != null)
							{
								Match match = regex.Match(line);
								if (match.Success)
								{
									labels.Add(match.Groups[1].Value);
								}
							}
						}
						return new CompletionResult2
						{
							n = new LabelSource(session, request.o, tokenInfo.d, labels.ToArray())
						};
					}
				}
				JalsaVioBackend.ImmediateCompletionInfo statementInfo = null;
				// Statement bounds are only computed when f1 is set and v is present;
				// GetStatementInfo does not throw and falls back to a location of (-1, -1).
				if (request.f1 && request.v != null)
				{
					statementInfo = this.GetStatementInfo(request, session, lineText);
				}
				// The keyword column from a trailing 'new' or 'return' takes precedence over the
				// token column, and the Constructor kind sets the third argument.
				SymbolTable symbols = session.GetCompletions(request.o, (keywordColumn != -1) ? keywordColumn : column, kind == SymbolCompletionItem.SuggestionKind.Constructor, preprocessorCondition, preprocessorCondition, statementInfo, null);
				try
				{
					// ExtendToCaret runs only when f1 is not set, and any failure in it is
					// ignored.
					if (!request.f1)
					{
						ExtendToCaret(request);
					}
				}
				catch
				{
				}
				// For MemberSelectAndHighlightBraces the list is withheld while symbols.e.b is
				// set, after a free-text directive, or where only type qualifiers fit.
				if (request.q == ParseReasonWrapper.MemberSelectAndHighlightBraces)
				{
					if (symbols.e.b)
					{
						this.log.LogInfo("Suppressing code suggestion list while entering variable name");
						return default(CompletionResult2);
					}
					if (expectsFreeText)
					{
						this.log.LogInfo("Suppressing code suggestion list while expecting free text");
						return default(CompletionResult2);
					}
					if (symbols.e.c == LanguageKind.TypeQualifier)
					{
						this.log.LogInfo("Suppressing code suggestion list while expecting type qualifiers");
						return default(CompletionResult2);
					}
				}
				// An empty table right after '.', '::' or '->' returns nothing, so snippets are
				// not shown on their own there.
				if (symbols.m() == 0 && lineText != null && (lineText.EndsWith(".") || lineText.EndsWith("::") || lineText.EndsWith("->")))
				{
					this.log.LogInfo("Empty suggestion list returned after a scope operator. Probably a syntax error. Suppressing snippet display.");
					return default(CompletionResult2);
				}
				return new CompletionResult2
				{
					n = new SnippetMergeSource(session, symbols, request.o, column, kind, now, request.t),
					h = braces
				};
			}
			// Check reparses the document and attaches a ContextClickHandler only if the lease
			// came back with a session; an exception is logged and control falls to the
			// braces-only result at the end.
			case ParseReasonWrapper.Check:
				try
				{
					CompletionResult2 result = new CompletionResult2
					{
						h = braces
					};
					using (IndexSession.IndexLease lease = session.ReparseDocument(request.z, request.e1, false, false))
					{
						if (lease?.Session != null)
						{
							result.i = new ContextClickHandler(session);
						}
					}
					return result;
				}
				catch (Exception innerException)
				{
					session.DiagnosticLog.LogException(innerException, "while trying to check source for errors");
				}
				break;
			// Method tips carry only argument hints and no brace highlights; BuildArgumentHints
			// may return null.
			case ParseReasonWrapper.MethodTip:
				return new CompletionResult2
				{
					m = this.BuildArgumentHints(request, session)
				};
			case ParseReasonWrapper.Goto:
			{
				TokenInfo gotoToken = request.u;
				if (gotoToken.a == 0)
				{
					gotoToken.d = request.e;
				}
				// On an include path, Goto resolves the header file; if it cannot be resolved the
				// result is empty and TryResolveIncludePath has logged the reason.
				if (SyntaxTokenSource.GetTokenKind(gotoToken.a) == Tokenizer.TokenKind.IncludePath)
				{
					string includePath = this.TryResolveIncludePath(session, request);
					if (includePath == null)
					{
						return default(CompletionResult2);
					}
					return new CompletionResult2
					{
						d = new StaticTextSource(includePath)
					};
				}
				string tokenText = null;
				// The token text runs from the token start through column b inclusive; a failed
				// read leaves it null.
				if (gotoToken.a != 0 && ErrorHandler.Failed(request.z.GetTextStream(request.o, gotoToken.d, request.o, gotoToken.b + 1, out tokenText)))
				{
					tokenText = null;
				}
				ResolveMode mode = ResolveMode.Navigation;
				SourceCoordinates position = new SourceCoordinates(request.o, gotoToken.d);
				if (this.engine.Settings.Indexing.Other.PreprocessorMacrosHideExpandedSymbols)
				{
					mode |= ResolveMode.HideMacroExpansions;
				}
				// Mode j.c searches all references and other modes only declarations. When nothing
				// is found and the token text is known, the search is repeated as a type name with
				// ResolveMode.AnyKind added, unless that flag was already present.
				JalsaVioBackend.CompletionCandidate[] candidates = session.FindNearbyReferences(position, SyntaxTokenSource.GetTokenKind(gotoToken.a), tokenText, false, mode, (request.s == CompletionResult2.j.c) ? SearchOptions.AllReferences : SearchOptions.Declarations, false, SourceFileSession.ParseMode.Full);
				if (candidates == null && tokenText != null && (mode & ResolveMode.AnyKind) != ResolveMode.AnyKind)
				{
					candidates = session.FindNearbyReferences(position, Tokenizer.TokenKind.TypeName, tokenText, false, mode | ResolveMode.AnyKind, (request.s == CompletionResult2.j.c) ? SearchOptions.AllReferences : SearchOptions.Declarations, false, SourceFileSession.ParseMode.Full);
				}
				// The navigator is returned even when candidates is null; Navigate then throws.
				return new CompletionResult2
				{
					d = new DefinitionNavigator(candidates, session, position)
				};
			}
			case ParseReasonWrapper.QuickInfo:
				return new CompletionResult2
				{
					l = this.BuildDataTip(new SourceCoordinates(request.o, request.e), request.e1, request.u, session, false)
				};
			}
			// Other reasons, and a Check that failed, return only the brace highlights.
			return new CompletionResult2
			{
				h = braces
			};
		}
	}

	/// <summary>
	/// Builds the data tip for the token at a position. A missing token (type 0) is read from the
	/// buffer, and if there is still none no tip is made. While debugging no expression type is
	/// computed, so the tip carries only the span. Any exception is logged and gives null.
	/// </summary>
	private DataTip BuildDataTip(SourceCoordinates position, Microsoft.VisualStudio.Package.Source buffer, TokenInfo token, SourceFileSession session, bool withContext = false)
	{
		try
		{
			if (token.a == 0)
			{
				token = buffer.GetTokenInfo(position.Line, position.CharOffset);
			}
			if (token.a == 0)
			{
				return null;
			}
			TextSpan[] spans = new TextSpan[1]
			{
				new TextSpan
				{
					iStartLine = position.Line,
					iEndLine = position.Line,
					iStartIndex = token.d,
					iEndIndex = token.b
				}
			};
			k71.ObjectHandle handle = null;
			CodeJumpsManager.SearchTarget target = default(CodeJumpsManager.SearchTarget);
			if (!this.engine.IsDebugging)
			{
				// The token text ends at column b inclusive; GetExpressionType also reports the
				// candidates it found, which decide whether a code-jumps target is attached.
				string text = buffer.GetText(position.Line, token.d, position.Line, token.b + 1);
				JalsaVioBackend.CompletionCandidate[] candidates;
				handle = session.GetExpressionType(new SourceCoordinates(position.Line, token.d), SyntaxTokenSource.GetTokenKind(token.a), text, buffer, out candidates);
				handle?.c(this.engine.Settings.CodeCompletion.TooltipLineLimit);
				// A target is attached only when withContext is set, exactly one candidate was
				// found and ShouldAnnotateToken accepts its kind.
				if (withContext && candidates != null && candidates.Length == 1 && CppLanguageEngine.ShouldAnnotateToken(this.engine.Settings, candidates[0].Item.c, true))
				{
					target = new CodeJumpsManager.SearchTarget(candidates[0].Item, session.MasterTu, session.FilePath);
				}
			}
			return new DataTip(session.ParserBackend, handle, new BraceSpan
			{
				b = spans[0].iStartLine,
				a = spans[0].iEndLine,
				d = spans[0].iStartIndex,
				e = spans[0].iEndIndex
			}, target);
		}
		catch (Exception ex)
		{
			this.log.LogException(ex, "while trying to build data tip");
			return null;
		}
	}

	/// <summary>
	/// Wraps ResolveIncludePath so that any failure is logged and becomes null.
	/// </summary>
	private string TryResolveIncludePath(SourceFileSession session, ParseRequest request)
	{
		try
		{
			return ResolveIncludePath(session, request.z, request.o, request.e);
		}
		catch (Exception innerException)
		{
			this.log.LogException(innerException, null);
			return null;
		}
	}

	/// <summary>
	/// Finds the quoted or angle-bracketed argument around the column and resolves it to a file.
	/// E.g. for '#include &lt;vector&gt;' with column 12, the last '&lt;' or '"' at or before it is
	/// at 9 and the first '&gt;' or '"' at or after it is at 16, giving 'vector' with quoted false.
	/// Every failure throws with a message.
	/// </summary>
	public static string ResolveIncludePath(SourceFileSession session, IVsTextView view, int line, int column)
	{
		view.GetBuffer(out IVsTextLines pBuffer);
		if (pBuffer == null)
		{
			throw new Exception("Cannot get IVsTextLines for current document");
		}
		ErrorHandler.ThrowOnFailure(pBuffer.GetLengthOfLine(line, out int piLength));
		ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, piLength, out string text));
		if (column < 0 || column >= text.Length)
		{
			throw new Exception("Invalid coordinates in source file");
		}
		int start = text.LastIndexOfAny(new char[2]
		{
			'<',
			'"'
		}, column);
		int end = text.IndexOfAny(new char[2]
		{
			'>',
			'"'
		}, column);
		// With a '"' under the caret both searches find that same quote, and the one-character
		// argument is rejected below.
		if (start == -1 || end == -1 || end < start)
		{
			throw new Exception("Cannot find #include directive argument");
		}
		string argument = text.Substring(start, end - start + 1);
		if (argument.Length < 2)
		{
			throw new Exception("Cannot find extract file name from the #include directive argument");
		}
		string fileName = argument.Substring(1, argument.Length - 2);
		bool quoted = argument[0] == '"';
		// Rooted names are returned as they stand; an exception from IsPathRooted is swallowed and
		// the search goes on.
		try
		{
			if (Path.IsPathRooted(fileName))
			{
				return fileName;
			}
		}
		catch
		{
		}
		string localCandidate = null;
		// Quoted includes are first looked up next to the current file; the candidate path is kept
		// for the error message even if it does not exist.
		if (quoted)
		{
			try
			{
				localCandidate = Path.Combine(Path.GetDirectoryName(session.FilePath), fileName);
				if (File.Exists(localCandidate))
				{
					return localCandidate;
				}
			}
			catch
			{
			}
		}
		// Next the include search paths are tried through FindHeaderFile; with no paths at all the
		// method throws.
		string[] includePaths = session.GetIncludeSearchPaths();
		if (includePaths == null)
		{
			throw new Exception($"Cannot query include path for {session.FilePath} in {session.ParserBackend.ProjectFilePath}");
		}
		string found = session.ParserBackend.FindHeaderFile(includePaths, fileName);
		if (found != null)
		{
			return found;
		}
		// The failure message lists each directory joined with the file name, marking directories
		// that Path.Combine rejects, plus the local candidate for quoted includes.
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendFormat("Cannot find '{0}' in any of the include directories. Tried:\r\n", fileName);
		foreach (string directory in includePaths)
		{
			try
			{
				stringBuilder.AppendLine("    " + Path.Combine(directory, fileName));
			}
			catch
			{
				stringBuilder.AppendLine("    (invalid dir) " + directory);
			}
		}
		if (localCandidate != null)
		{
			stringBuilder.AppendFormat("    {0}", localCandidate);
		}
		throw new Exception(stringBuilder.ToString());
	}

	/// <summary>
	/// Widens each error's start column to the whole token it falls in, using a fresh tokenizer
	/// session. Errors without a file, whose file cannot be read or whose line lies past the end of
	/// the file keep their span.
	/// </summary>
	public static void ApplyTokenBounds(List<ErrorInfo> errors, string currentFile, JalsaVioBackend.SourceText currentText, JalsaVioBackend backend)
	{
		List<int> indices = new List<int>();
		CppLanguageEngine engine = backend.HostInstance;
		for (int index = 0; index < errors.Count; index++)
		{
			indices.Add(index);
		}
		// Errors are visited in order, grouped by file and then by line, so one cache can tokenize
		// each file forward only once. This comparer checks iStartLine against the other error's
		// iStartLine.
		indices.Sort(delegate(int x, int y)
		{
			if (errors[x].d != errors[y].d)
			{
				return errors[x].d.CompareTo(errors[y].d);
			}
			if (errors[x].c.iStartLine != errors[y].c.iStartLine)
			{
				return errors[x].c.iStartLine.CompareTo(errors[y].c.iStartLine);
			}
			return errors[x].c.iStartIndex.CompareTo(errors[y].c.iStartIndex);
		});
		SyntaxTokenSource tokenSource = engine.CreateSession();
		IncludeLineCache cache = null;
		foreach (int item in indices)
		{
			if (string.IsNullOrEmpty(errors[item].d))
			{
				continue;
			}
			// A new cache is made whenever the file changes; the edited file is taken from
			// currentText, other files are loaded through the backend, and a failed load leaves
			// Lines null so every error for that file is skipped.
			if (cache == null || errors[item].d != cache.FileName)
			{
				cache = new IncludeLineCache
				{
					FileName = errors[item].d
				};
				try
				{
					if (GraphModel.s2(cache.FileName, currentFile))
					{
						cache.Lines = currentText.Text.Split('\n');
					}
					else
					{
						cache.Lines = backend.LoadSourceText(cache.FileName).Text.Split('\n');
					}
				}
				catch
				{
				}
			}
			if (cache.Lines == null)
			{
				continue;
			}
			int startLine = errors[item].c.iStartLine;
			if (startLine >= cache.Lines.Length)
			{
				continue;
			}
			// Lines are tokenized forward up to the error's line with Kind passed by reference, so
			// the tokenizer state carries from line to line; because errors are sorted,
			// CurrentIndex never has to move back within a file, and errors on the same line reuse
			// Ranges. Lines come from splitting on '\n', so a trailing '\r' stays in each line.
			while (cache.CurrentIndex < startLine)
			{
				cache.Ranges = tokenSource.TokenizeWithKind(cache.Lines[++cache.CurrentIndex], ref cache.Kind, true);
			}
			int startIndex = errors[item].c.iStartIndex;
			if (cache.Ranges == null)
			{
				continue;
			}
			// The token with b <= start < c is chosen; e.g. an error at column 7 in a token from 4
			// to 10 gets columns 4 to 10. For an include path the end is stretched to the end of
			// the last include-path token on the line. An error outside every token is left
			// unchanged.
			foreach (Tokenizer.Token token in cache.Ranges)
			{
				if (startIndex >= token.b && startIndex < token.c)
				{
					ErrorInfo value = errors[item];
					value.c.iStartIndex = token.b;
					if (token.d == Tokenizer.TokenKind.IncludePath)
					{
						value.c.iEndIndex = token.c;
						for (int last = cache.Ranges.Length - 1; last >= 0; last--)
						{
							if (cache.Ranges[last].d == Tokenizer.TokenKind.IncludePath)
							{
								value.c.iEndIndex = cache.Ranges[last].c;
								break;
							}
						}
					}
					else
					{
						value.c.iEndIndex = token.c;
					}
					errors[item] = value;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Finds where the statement containing the caret begins, starting the backward scan on line
	/// v.b; on any exception the failure is logged and a location of (-1, -1) is returned with the
	/// same text and fallback line.
	/// </summary>
	private JalsaVioBackend.ImmediateCompletionInfo GetStatementInfo(ParseRequest request, SourceFileSession session, string lineText)
	{
		try
		{
			using (DirectiveUtilities.LineTokenizer tokenizer = new DirectiveUtilities.LineTokenizer(session, request.b, request.v.b, int.MaxValue, request.e1))
			{
				SourceCoordinates start = FindStatementStart(tokenizer, request.v.b, int.MaxValue);
				return new JalsaVioBackend.ImmediateCompletionInfo
				{
					Text = lineText,
					FallbackLine = request.v.b,
					Location = start
				};
			}
		}
		catch (Exception innerException)
		{
			session.CompletionLog.LogException(innerException, "while trying to determine the bounds of the current statement");
			return new JalsaVioBackend.ImmediateCompletionInfo
			{
				Text = lineText,
				FallbackLine = request.v.b,
				Location = new SourceCoordinates(-1, -1)
			};
		}
	}

	/// <summary>
	/// Scans tokens backward from startIndex, skipping whole '{...}' blocks by counting closing
	/// braces. At depth 0, 'if', 'for', 'do' or 'while' starts the statement at the keyword, and
	/// ';' or '{' starts it right after that token; e.g. for 'x = 1; foo(a, ' the ';' is met first
	/// and the statement begins after it. Reaching the start of the file throws, naming the
	/// one-based line.
	/// </summary>
	public static SourceCoordinates FindStatementStart(DirectiveUtilities.LineTokenizer tokenizer, int line, int startIndex = int.MaxValue)
	{
		int depth = 0;
		foreach (DirectiveUtilities.TokenPosition item in tokenizer.EnumerateTokens(false, startIndex, -1, false))
		{
			string text = tokenizer.GetTokenText(item);
			if (text == "}")
			{
				depth++;
			}
			else if (depth > 0 && text == "{")
			{
				depth--;
			}
			else
			{
				if (depth != 0)
				{
					continue;
				}
				if (text == "if" || text == "for" || text == "do" || text == "while")
				{
					SourceCoordinates result = default(SourceCoordinates);
					result.Line = item.Line;
					result.CharOffset = item.Token.b;
					return result;
				}
				if (text == ";" || text == "{")
				{
					return new SourceCoordinates
					{
						Line = item.Line,
						CharOffset = item.Token.c
					};
				}
			}
		}
		throw new Exception("Reached beginning of file while trying to find the start of statement on line " + (line + 1));
	}

	/// <summary>
	/// Statement bounds are only computed when f1 is set and v is present, reading the line through
	/// the view and, when that gives null, through the buffer. Inside a string or character token
	/// the token start is used as the column, and a null hints.b yields no hints.
	/// </summary>
	private CompletionResult2.f BuildArgumentHints(ParseRequest request, SourceFileSession session)
	{
		JalsaVioBackend.ImmediateCompletionInfo statementInfo = null;
		if (request.f1 && request.v != null)
		{
			ErrorHandler.ThrowOnFailure(request.z.GetTextStream(request.o, 0, request.o, request.e, out string pbstrText));
			if (pbstrText == null && ErrorHandler.Succeeded(request.z.GetBuffer(out IVsTextLines ppTextLines)) && ppTextLines != null)
			{
				ppTextLines.GetLineText(request.o, 0, request.o, request.e, out pbstrText);
				if (pbstrText != null)
				{
					pbstrText = pbstrText.TrimEnd('\0');
				}
			}
			statementInfo = this.GetStatementInfo(request, session, pbstrText);
		}
		TokenInfo tokenInfo = request.u;
		int column = request.e;
		Tokenizer.TokenKind tokenKind = SyntaxTokenSource.GetTokenKind(request.u.a);
		if (tokenKind == Tokenizer.TokenKind.String || tokenKind == Tokenizer.TokenKind.Character)
		{
			column = tokenInfo.d;
		}
		eh1 hints = session.GetArgumentHints(request.o, column, statementInfo);
		if (hints.b == null)
		{
			return null;
		}
		return new ArgumentHintSource(hints, request.b, request.o, column, session);
	}

	/// <summary>
	/// Collects groups of spans to highlight together for the tokens at the caret: matching
	/// brackets, loop and switch keywords with their parts, break, continue, case and default with
	/// their enclosing statement, if/else chains, preprocessor conditional groups and references to
	/// the same variable. Scans stop once they are more than MaxUpwardScanDistance lines from the
	/// caret, where zero or less means no limit. Returns null when nothing was found.
	/// </summary>
	private List<BraceSpan[]> MatchBraces(ParseRequest request, SourceFileSession session)
	{
		List<BraceSpan[]> list = new List<BraceSpan[]>();
		bool highlightLoops = session.Host.Settings.BracketHighlight.HighlightLoops;
		bool highlightConditionals = session.Host.Settings.BracketHighlight.HighlightConditionals;
		bool highlightSwitches = session.Host.Settings.BracketHighlight.HighlightSwitches;
		int maxDistance = session.Host.Settings.BracketHighlight.MaxUpwardScanDistance;
		int caretLine = request.o;
		if (maxDistance <= 0)
		{
			maxDistance = int.MaxValue;
		}
		using (DirectiveUtilities.LineTokenizer tokenizer = new DirectiveUtilities.LineTokenizer(request, session))
		{
			DirectiveUtilities.TokenPosition[] tokens = tokenizer.GetTokensAtColumn();
			if (tokens == null || tokens.Length == 0)
			{
				return null;
			}
			foreach (DirectiveUtilities.TokenPosition token in tokens)
			{
				if (token.Token.d == Tokenizer.TokenKind.Bracket)
				{
					string text = tokenizer.GetTokenText(token);
					if (text.Length >= 1)
					{
						char brace = text[0];
						// A bracket is paired with its match, or skipped when FindMatchingBrace
						// finds none.
						BraceSpan match = FindMatchingBrace(tokenizer, brace, token.Token.b);
						if (match != null)
						{
							list.Add(new BraceSpan[2]
							{
								token.ToSourceSpan(),
								match
							});
						}
					}
				}
				else if (token.Token.d == Tokenizer.TokenKind.Keyword)
				{
					string keyword = tokenizer.GetTokenText(token);
					bool highlighted = false;
					// Loop and switch heads are highlighted when DirectiveUtilities.d yields a
					// span map with at least two entries; only then is highlighted set, which
					// keeps such a 'while' out of the jump handling below.
					if ((highlightLoops && (keyword == "for" || keyword == "do" || keyword == "while")) || (highlightSwitches && keyword == "switch"))
					{
						DirectiveUtilities.SpanMap spans = DirectiveUtilities.d(tokenizer, true, token.Line, token.Token.b, this.engine.Settings.Formatting);
						if (spans != null && spans.Entries.Count >= 2)
						{
							list.Add(spans.GetAllSpans());
							highlighted = true;
						}
					}
					// 'while' counts both as a loop head and as a loop jump, so a 'while' without
					// a span map of its own is matched to an enclosing loop; 'break' fits both
					// loops and switches.
					bool isLoopJump = keyword == "break" || keyword == "continue" || keyword == "while";
					bool isSwitchJump = keyword == "break" || keyword == "case" || keyword == "default";
					if (!highlighted && highlightLoops && (isLoopJump || isSwitchJump))
					{
						SourceCoordinates position = new SourceCoordinates(token.Line, token.Token.b);
						// Walks backward for the nearest loop or switch keyword whose span map
						// encloses the jump keyword, passing over ones that do not; the first
						// enclosing one ends the scan, adding all its spans when
						// ShowAllRelevantLoopStatements is set and otherwise those GetSpansAt
						// returns for this token.
						foreach (DirectiveUtilities.TokenPosition previous in tokenizer.EnumerateTokens(false, token.Token.b - 1, -1, false))
						{
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
							{
								break;
							}
							if (previous.Token.d != Tokenizer.TokenKind.Keyword)
							{
								continue;
							}
							string previousKeyword = tokenizer.GetTokenText(previous);
							if ((isLoopJump && (previousKeyword == "for" || previousKeyword == "while" || previousKeyword == "do")) || (isSwitchJump && previousKeyword == "switch"))
							{
								DirectiveUtilities.SpanMap enclosing = DirectiveUtilities.d(tokenizer, true, previous.Line, previous.Token.b, this.engine.Settings.Formatting);
								if (enclosing != null && enclosing.StartCoordinates < position && enclosing.EndCoordinates > position)
								{
									if (this.engine.Settings.BracketHighlight.ShowAllRelevantLoopStatements)
									{
										list.Add(enclosing.GetAllSpans());
										break;
									}
									list.Add(enclosing.GetSpansAt(token));
									break;
								}
							}
						}
						continue;
					}
					if (highlightConditionals && (keyword == "if" || keyword == "else"))
					{
						SourceCoordinates position = new SourceCoordinates(token.Line, token.Token.b);
						DirectiveUtilities.TokenPosition chainStart = token;
						// Walks backward along an if/else-if chain: after an 'if' the previous
						// token must be 'else' or the walk stops, and after an 'else' the next
						// 'if' found becomes the chain start. E.g. on the second 'if' of 'if (a)
						// {} else if (b) {}' chainStart moves to the first 'if'; that chain's span
						// map is used if it encloses the caret, otherwise the keyword's own.
						bool expectElse = keyword == "if";
						bool foundChain = false;
						foreach (DirectiveUtilities.TokenPosition previous in tokenizer.EnumerateTokens(false, token.Token.b - 1, -1, false))
						{
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
							{
								break;
							}
							if (expectElse)
							{
								if (previous.Token.d != Tokenizer.TokenKind.Keyword || tokenizer.GetTokenText(previous) != "else")
								{
									break;
								}
								expectElse = false;
							}
							else if (previous.Token.d == Tokenizer.TokenKind.Keyword && tokenizer.GetTokenText(previous) == "if")
							{
								expectElse = true;
								chainStart = previous;
								foundChain = true;
							}
						}
						if (foundChain)
						{
							DirectiveUtilities.SpanMap chainSpans = DirectiveUtilities.d(tokenizer, true, chainStart.Line, chainStart.Token.b, this.engine.Settings.Formatting);
							if (chainSpans != null && chainSpans.StartCoordinates < position && chainSpans.EndCoordinates > position)
							{
								list.Add(chainSpans.GetAllSpans());
								highlighted = true;
							}
						}
						if (!highlighted)
						{
							DirectiveUtilities.SpanMap ownSpans = DirectiveUtilities.d(tokenizer, true, token.Line, token.Token.b, this.engine.Settings.Formatting);
							if (ownSpans != null)
							{
								list.Add(ownSpans.GetAllSpans());
							}
						}
					}
				}
				else if (token.Token.d == Tokenizer.TokenKind.Preprocessor && session.Host.Settings.BracketHighlight.HighlightPreprocessorDirectives)
				{
					DirectiveUtilities.DirectiveKind directive = DirectiveUtilities.ParseDirective(tokenizer.GetTokenText(token));
					if (directive != DirectiveUtilities.DirectiveKind.None)
					{
						List<BraceSpan> directiveSpans = new List<BraceSpan>
						{
							token.ToSourceSpan()
						};
						// If and Else directives scan forward, counting nested If directives,
						// collecting Else at depth 0 and stopping at the matching EndIf; EndIf and
						// Else scan backward the same way. E.g. on an Else the group holds the
						// Else, its EndIf and its If. A group is only added when at least one
						// partner was found.
						if (directive == DirectiveUtilities.DirectiveKind.If || directive == DirectiveUtilities.DirectiveKind.Else)
						{
							int depth = 0;
							foreach (DirectiveUtilities.TokenPosition next in tokenizer.EnumerateTokens(true, token.Token.b + 1, -1, false))
							{
								if (Math.Abs(next.Line - caretLine) > maxDistance)
								{
									break;
								}
								if (next.Token.d != Tokenizer.TokenKind.Preprocessor)
								{
									continue;
								}
								DirectiveUtilities.DirectiveKind nextDirective = DirectiveUtilities.ParseDirective(tokenizer.GetTokenText(next));
								if (nextDirective == DirectiveUtilities.DirectiveKind.If)
								{
									depth++;
									continue;
								}
								if (nextDirective == DirectiveUtilities.DirectiveKind.EndIf)
								{
									if (depth-- > 0)
									{
										continue;
									}
									directiveSpans.Add(next.ToSourceSpan());
									break;
								}
								if (nextDirective == DirectiveUtilities.DirectiveKind.Else && depth == 0)
								{
									directiveSpans.Add(next.ToSourceSpan());
								}
							}
						}
						if (directive == DirectiveUtilities.DirectiveKind.EndIf || directive == DirectiveUtilities.DirectiveKind.Else)
						{
							int depth = 0;
							foreach (DirectiveUtilities.TokenPosition previous in tokenizer.EnumerateTokens(false, token.Token.b - 1, -1, false))
							{
								if (Math.Abs(previous.Line - caretLine) > maxDistance)
								{
									break;
								}
								if (previous.Token.d != Tokenizer.TokenKind.Preprocessor)
								{
									continue;
								}
								DirectiveUtilities.DirectiveKind previousDirective = DirectiveUtilities.ParseDirective(tokenizer.GetTokenText(previous));
								if (previousDirective == DirectiveUtilities.DirectiveKind.EndIf)
								{
									depth++;
									continue;
								}
								if (previousDirective == DirectiveUtilities.DirectiveKind.If)
								{
									if (depth-- > 0)
									{
										continue;
									}
									directiveSpans.Add(previous.ToSourceSpan());
									break;
								}
								if (previousDirective == DirectiveUtilities.DirectiveKind.Else && depth == 0)
								{
									directiveSpans.Add(previous.ToSourceSpan());
								}
							}
						}
						if (directiveSpans.Count >= 2)
						{
							list.Add(directiveSpans.ToArray());
						}
					}
				}
				else if (token.Token.d == Tokenizer.TokenKind.Identifier || token.Token.d == Tokenizer.TokenKind.TypeName)
				{
					// Same-variable highlighting runs only when enabled and once
					// session.ElapsedMilliseconds exceeds ReferenceHighlightDelay; the references
					// found also update the semantic highlights.
					if (session.Host.Settings.BracketHighlight.HighlightSameVariableReferences && session.ElapsedMilliseconds > this.engine.Settings.BracketHighlight.ReferenceHighlightDelay)
					{
						JalsaVioBackend.SourceText sourceText = session.ParserBackend.LoadSourceText(request.x);
						string name = tokenizer.GetTokenText(token);
						JalsaVioBackend.CompletionCandidate[] references = session.FindNearbyReferences(token.Start, token.Token.d, name, true, ResolveMode.None, SearchOptions.AllReferences, true, SourceFileSession.ParseMode.Skip);
						if (references == null)
						{
							continue;
						}
						session.UpdateSemanticHighlights(references);
						// If any candidate is a local variable, only the first such candidate is
						// highlighted.
						foreach (JalsaVioBackend.CompletionCandidate candidate in references)
						{
							if (candidate.Item.c == SymbolKind.LocalVariable)
							{
								references = new JalsaVioBackend.CompletionCandidate[1]
								{
									candidate
								};
								break;
							}
						}
						List<BraceSpan> referenceSpans = new List<BraceSpan>();
						foreach (JalsaVioBackend.CompletionCandidate candidate in references)
						{
							if (candidate.Parameters == null)
							{
								continue;
							}
							// Each candidate's reference offsets are sorted ascending; for
							// multi-byte source text they pass through ValueMapper.i with the raw
							// bytes before the view maps them to line and column.
							List<GraphModel.ResolvedSymbol> sorted = new List<GraphModel.ResolvedSymbol>(candidate.Parameters);
							sorted.Sort((GraphModel.ResolvedSymbol x, GraphModel.ResolvedSymbol y) => x.a.CompareTo(y.a));
							int[] offsets = new int[sorted.Count];
							for (int i = 0; i < sorted.Count; i++)
							{
								offsets[i] = sorted[i].a;
							}
							if (sourceText.IsMultiByte)
							{
								ValueMapper.i(sourceText.Bytes, offsets);
							}
							for (int i = 0; i < sorted.Count; i++)
							{
								// Each offset is widened to the word at that position; offsets the
								// view cannot map, and words it cannot measure, are skipped.
								if (!ErrorHandler.Failed(request.z.GetLineAndColumn(offsets[i], out int piLine, out int piIndex)))
								{
									TextSpan[] pSpans = new TextSpan[1];
									if (!ErrorHandler.Failed(request.z.GetWordExtent(piLine, piIndex, 0u, pSpans)))
									{
										referenceSpans.Add(new BraceSpan
										{
											b = pSpans[0].iStartLine,
											d = pSpans[0].iStartIndex,
											a = pSpans[0].iEndLine,
											e = pSpans[0].iEndIndex
										});
									}
								}
							}
						}
						if (referenceSpans.Count > 0)
						{
							list.Add(referenceSpans.ToArray());
						}
					}
				}
			}
		}
		if (list.Count != 0)
		{
			return list;
		}
		return null;
	}

	/// <summary>
	/// Finds the bracket matching brace from the token at column, scanning in the direction
	/// Tokenizer.b gives for it. A stack holds brackets of the same direction met on the way, which
	/// must be closed before the match counts. A ';' ends an angle-bracket search with no match,
	/// and in other searches removes pending '&lt;' and '&gt;' from the stack while keeping the
	/// rest in order. Returns null when the scan ends without a match.
	/// </summary>
	private static BraceSpan FindMatchingBrace(DirectiveUtilities.LineTokenizer tokenizer, char brace, int column)
	{
		bool forward = Tokenizer.b(brace);
		Stack<char> stack = new Stack<char>();
		foreach (DirectiveUtilities.TokenPosition item in tokenizer.EnumerateTokens(forward, column + (forward ? 1 : (-1)), -1, false))
		{
			if (item.Token.d != Tokenizer.TokenKind.Bracket && item.Token.d != Tokenizer.TokenKind.Operator)
			{
				continue;
			}
			string text = tokenizer.GetTokenText(item);
			if (text.Length < 1)
			{
				continue;
			}
			char current = text[0];
			if (current == ';')
			{
				if (brace == '<' || brace == '>')
				{
					return null;
				}
				if (stack.Contains('<') || stack.Contains('>'))
				{
					char[] pending = stack.ToArray();
					stack.Clear();
					for (int i = pending.Length - 1; i >= 0; i--)
					{
						if (pending[i] != '<' && pending[i] != '>')
						{
							stack.Push(pending[i]);
						}
					}
				}
			}
			// Operator tokens take part only in the ';' handling above.
			if (item.Token.d != Tokenizer.TokenKind.Bracket)
			{
				continue;
			}
			if (Tokenizer.b(current) == forward)
			{
				stack.Push(current);
				continue;
			}
			if (stack.Count == 0 && Tokenizer.j(current, brace))
			{
				return item.ToSourceSpan();
			}
			if (stack.Count == 0)
			{
				continue;
			}
			// When the bracket does not pair with the stack top but its counterpart from
			// Tokenizer.g is somewhere in the stack, entries are popped until the top pairs with
			// it.
			if (!Tokenizer.j(current, stack.Peek()))
			{
				char counterpart = Tokenizer.g(current);
				if (stack.Contains(counterpart))
				{
					while (stack.Count > 0 && !Tokenizer.j(current, stack.Peek()))
					{
						stack.Pop();
					}
				}
			}
			// Then the bracket either closes the top entry or, if that still fails, is taken as
			// the match when Tokenizer.j pairs it with brace.
			if (stack.Count > 0 && Tokenizer.j(current, stack.Peek()))
			{
				stack.Pop();
			}
			else if (Tokenizer.j(current, brace))
			{
				return item.ToSourceSpan();
			}
		}
		return null;
	}

	/// <summary>
	/// When the caret is on the request line to the right of the request column and every character
	/// between them, after leading blanks, passes Tokenizer.h, request.a is called with the caret
	/// column.
	/// </summary>
	private static void ExtendToCaret(ParseRequest request)
	{
		request.z.GetCaretPos(out int piLine, out int piIndex);
		if (piLine == request.o && piIndex > request.e)
		{
			ErrorHandler.ThrowOnFailure(request.z.GetTextStream(piLine, request.e, piLine, piIndex, out string pbstrText));
			pbstrText = pbstrText.TrimStart(' ', '\t');
			bool hasOtherChars = false;
			string text = pbstrText;
			for (int i = 0; i < text.Length; i++)
			{
				if (!Tokenizer.h(text[i]))
				{
					hasOtherChars = true;
					break;
				}
			}
			if (!hasOtherChars)
			{
				request.a(piIndex);
			}
		}
	}

	/// <summary>
	/// Throws when there are no overridable methods; ParseSource logs that and continues with
	/// normal completion.
	/// </summary>
	private static CompletionResult2.CompletionSourceBase CreateOverrideSource(ParseRequest request, SourceFileSession session)
	{
		MethodGroup methods = session.GetOverridableMethods(request.o, request.e);
		if (methods.d == null || methods.d.Length == 0)
		{
			throw new Exception("Could not find any overridable methods in base classes");
		}
		return new OverrideSource(session, methods, request.o, request.e);
	}

	/// <summary>
	/// Builds the include-file list for the text before the caret. The last '&lt;' or '"' sets the
	/// quoting, and the typed part after it is split at the last '\' or '/' into a subdirectory and
	/// the column where the list starts; e.g. '#include "sys/ty' gives the quote at 9, subdirectory
	/// 'sys' and column 14. With no delimiter the request column and an empty subdirectory are
	/// kept.
	/// </summary>
	private static CompletionResult2.CompletionSourceBase CreateIncludeSource(ParseRequest request, SourceFileSession session)
	{
		ErrorHandler.ThrowOnFailure(request.z.GetTextStream(request.o, 0, request.o, request.e, out string pbstrText));
		int quoteIndex = pbstrText.LastIndexOfAny(new char[2]
		{
			'<',
			'"'
		});
		int column = request.e;
		string subdirectory = "";
		string absoluteDirectory = null;
		bool quoted = false;
		if (quoteIndex != -1)
		{
			if (pbstrText[quoteIndex] == '"')
			{
				quoted = true;
			}
			subdirectory = pbstrText.Substring(quoteIndex + 1);
			column = quoteIndex + 1;
			int separatorIndex = subdirectory.LastIndexOfAny(new char[2]
			{
				'\\',
				'/'
			});
			// A separator at index 0, as in '/x', is not taken as a subdirectory and leaves the
			// column at the first typed character.
			if (separatorIndex > 0)
			{
				column += separatorIndex + 1;
				subdirectory = subdirectory.Substring(0, separatorIndex);
			}
			else
			{
				subdirectory = "";
			}
			// A ':' as the second typed character marks a drive path: e.g. '#include "C:\inc\f'
			// gives column 17 and absoluteDirectory 'C:\inc\', and only that directory is listed.
			if (pbstrText.Length >= quoteIndex + 3 && pbstrText[quoteIndex + 2] == ':')
			{
				absoluteDirectory = pbstrText.Substring(quoteIndex + 1, column - quoteIndex - 1);
			}
		}
		string[] includePaths = session.GetIncludeSearchPaths();
		if (includePaths != null)
		{
			session.CompletionLog.LogInfoFormat("Found {0} include paths for {1}", new object[2]
			{
				includePaths.Length,
				session.FilePath
			});
		}
		List<IncludeFileSource.IncludeEntry> entries;
		using (session.CompletionLog.TrackOperation("Searching for files in {0} include directories, subdir = {1}", new object[2]
		{
			(includePaths != null) ? includePaths.Length : 0,
			subdirectory
		}))
		{
			// Relative lookups search the include paths plus, for quoted includes, the current
			// file's folder, taken through PathUtilities.d when the file path is a URL.
			entries = ((absoluteDirectory == null) ? IncludeFileSource.CollectEntries(session.ParserBackend.FileSystemSettings, includePaths, subdirectory, session.Host, quoted ? (JalsaVioBackend.IsUrl(session.FilePath) ? PathUtilities.d(session.FilePath) : Path.GetDirectoryName(session.FilePath)) : null) : IncludeFileSource.CollectEntries(session.ParserBackend.FileSystemSettings, null, null, session.Host, absoluteDirectory));
			session.CompletionLog.LogInfoFormat("Found {0} include files", new object[1]
			{
				entries.Count
			});
		}
		// A '..' folder entry is always appended after the collected files.
		entries.Add(new IncludeFileSource.IncludeEntry
		{
			FullPath = null,
			Name = "..",
			IsFolder = true
		});
		// Header suggestions are requested for the absolute directory or, when there is none, the
		// subdirectory; a missing language extension or provider gives null and no suggestions.
		return new IncludeSuggestionSource(session, entries, quoted, request.o, column, session.ParserBackend.LanguageExtension?.HeaderProvider?.GetSuggestedHeaderFiles(session.FilePath, absoluteDirectory ?? subdirectory));
	}

	/// <summary>
	/// Accepts only ASCII letters, digits and '_'.
	/// </summary>
	internal static bool IsIdentifierChar(char a)
	{
		if ((a < '0' || a > '9') && (a < 'a' || a > 'z') && (a < 'A' || a > 'Z') && a != '_')
		{
			return false;
		}
		return true;
	}

	public oy CreateQuickInfoProvider(m9 a)
	{
		return new QuickInfoProvider(this, a);
	}
}
