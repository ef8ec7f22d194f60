/*
 * Holds the nested helpers that CppCompletionSource.ParseSource returns inside a
 * CompletionResult2: deferred list sources that turn captured parse data into completion lists
 * only when a_2 is called, a navigator for definition and reference targets, and data-tip,
 * argument-hint and quick-info objects. The list sources capture the session, position and
 * precomputed data, and the real list objects are created in a_2. DefinitionNavigator.Navigate
 * either returns a target or hands the candidates or a search to the host's pendingQueue and
 * throws OperationCanceledException. Its a_2 wrapper turns that cancellation into an empty result
 * when no progress object is given.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal partial class CppCompletionSource
{
	/// <summary>
	/// Deferred list source for ordinary symbol suggestions; the symbol table, suggestion kind,
	/// timestamp and request flag from ParseSource are held until a_2 builds the list, optionally
	/// with code snippets merged in.
	/// </summary>
	private class SnippetMergeSource : ListSourceBase, CompletionResult2.CompletionSourceBase
	{
		private SymbolTable symbols;

		private readonly SymbolCompletionItem.SuggestionKind kind;

		private readonly DateTime timestamp;

		private readonly bool requestFlag;

		public SnippetMergeSource(SourceFileSession session, SymbolTable symbols, int line, int column, SymbolCompletionItem.SuggestionKind kind, DateTime timestamp, bool requestFlag)
			: base(session, line, column)
		{
			this.symbols = symbols;
			this.kind = kind;
			this.timestamp = timestamp;
			this.requestFlag = requestFlag;
		}

		/// <summary>
		/// Returns null when no symbol table was captured. Otherwise, if snippets are enabled and
		/// the table's context e passes f(), snippet shortcuts are added through a new SymbolTable
		/// wrapping the old one; any exception there is logged and the unmerged table is used, so a
		/// snippet failure never loses the symbol list.
		/// </summary>
		public CompletionResult3 a_2(IVsTextView view, int caretLine, int caretColumn, Microsoft.VisualStudio.Package.Source buffer)
		{
			if (this.symbols == null)
			{
				return null;
			}
			SymbolTable result = this.symbols;
			// Maps each merged shortcut to its expansion and is passed to SymbolCompletionItem
			// with the table; it stays empty when no snippets were merged.
			Dictionary<string, VsExpansion> dictionary = new Dictionary<string, VsExpansion>();
			if (this.session.Host.Settings.CodeCompletion.EnableCodeSnippets)
			{
				je2 context = this.symbols.e;
				if (context.f())
				{
					try
					{
						using (this.session.CompletionLog.TrackOperation("Merging code snippets into suggestion list", new object[0]))
						{
							IEnumerable<VsExpansion> enumerable = this.session.Host.GetSnippets(this.session);
							List<string> list = new List<string>();
							if (enumerable != null)
							{
								foreach (VsExpansion vsExpansion in enumerable)
								{
									// Null shortcuts and shortcuts starting with '#' are left out.
									// A repeated shortcut is added to the list twice, but the
									// dictionary keeps only the last expansion.
									if (vsExpansion.shortcut != null && !vsExpansion.shortcut.StartsWith("#"))
									{
										list.Add(vsExpansion.shortcut);
										dictionary[vsExpansion.shortcut] = vsExpansion;
									}
								}
							}
							// The table is only rewrapped when at least one shortcut got past the
							// filter.
							if (list.Count > 0)
							{
								result = new SymbolTable(result, list);
							}
						}
					}
					catch (Exception ex)
					{
						this.session.CompletionLog.LogException(ex, "while trying to merge code snippets with code suggestions");
					}
				}
			}
			return new SymbolCompletionItem(this.session, result, this.line, this.column, this.kind, this.timestamp, dictionary, buffer, this.requestFlag);
		}
	}

	/// <summary>
	/// Deferred source for #include completion; header suggestions, when given, are placed ahead of
	/// the collected file entries.
	/// </summary>
	private class IncludeSuggestionSource : ListSourceBase, CompletionResult2.CompletionSourceBase
	{
		private List<IncludeFileSource.IncludeEntry> entries;

		private bool quoted;

		private readonly bool hasSuggestions;

		public IncludeSuggestionSource(SourceFileSession session, List<IncludeFileSource.IncludeEntry> entries, bool quoted, int line, int column, SuggestedHeaderFile[] suggestions)
			: base(session, line, column)
		{
			this.entries = entries;
			// The suggestions are inserted at index 0 of the list passed in, so the caller's list
			// itself grows; hasSuggestions records that the leading entries came from suggestions.
			if (suggestions != null)
			{
				this.hasSuggestions = true;
				// Each suggested header becomes an entry marked as a non-fallback project file
				// with its full path and name.
				this.entries.InsertRange(0, suggestions.Select((SuggestedHeaderFile header) => new IncludeFileSource.IncludeEntry
				{
					IsFallback = false,
					FullPath = header.FullPath,
					Name = header.Name,
					IsProjectFile = true
				}));
			}
			this.quoted = quoted;
		}

		public CompletionResult3 a_2(IVsTextView view, int caretLine, int caretColumn, Microsoft.VisualStudio.Package.Source buffer)
		{
			return new IncludeFileSource(this.session, this.entries, this.quoted, this.line, this.column, this.hasSuggestions);
		}
	}

	/// <summary>
	/// Deferred source for the overridable-method list offered when the line ends with 'override';
	/// a_2 wraps the captured method group in a MethodOverloadSource at the stored position.
	/// </summary>
	private class OverrideSource : ListSourceBase, CompletionResult2.CompletionSourceBase
	{
		private MethodGroup methods;

		public OverrideSource(SourceFileSession session, MethodGroup methods, int line, int column)
			: base(session, line, column)
		{
			this.methods = methods;
		}

		public CompletionResult3 a_2(IVsTextView view, int caretLine, int caretColumn, Microsoft.VisualStudio.Package.Source buffer)
		{
			return new MethodOverloadSource(this.session, this.line, this.column, this.methods);
		}
	}

	private partial class SuggestionSource : ListSourceBase, CompletionResult2.CompletionSourceBase
	{
		/// <summary>
		/// Wraps a snippet expansion as a list item; ToString yields the shortcut, which is the
		/// text CommitItem inserts.
		/// </summary>
		private class SnippetItem
		{
			public VsExpansion Expansion;

			/// <summary>
			/// Builds an item from a bare shortcut; its expansion has no path, so committing it
			/// inserts text only and skips the expansion step.
			/// </summary>
			public SnippetItem(string shortcut)
			{
				this.Expansion = new VsExpansion
				{
					shortcut = shortcut
				};
			}

			public SnippetItem(VsExpansion expansion)
			{
				this.Expansion = expansion;
			}

			public override string ToString()
			{
				return Expansion.shortcut;
			}
		}

		/// <summary>
		/// Preprocessor directive names captured for the list when the caret is on a preprocessor
		/// token.
		/// </summary>
		private IEnumerable<string> directives;

		private Microsoft.VisualStudio.Package.Source buffer;

		public SuggestionSource(SourceFileSession session, int line, int column, IEnumerable<string> directives)
			: base(session, line, column)
		{
			this.directives = directives;
		}

		/// <summary>
		/// Among strings of at least two characters, those whose second character is not '_' come
		/// first; e.g. 'abc' against '__x' gives -1. In every other case, including when either
		/// string is shorter than two characters, a culture-invariant case-insensitive comparison
		/// decides.
		/// </summary>
		private static int CompareShortcuts(string a, string b)
		{
			if (a.Length >= 2 && b.Length >= 2)
			{
				bool underscoreA = a[1] == '_';
				if (underscoreA != (b[1] == '_'))
				{
					if (!underscoreA)
					{
						return -1;
					}
					return 1;
				}
			}
			return StringComparer.InvariantCultureIgnoreCase.Compare(a, b);
		}

		/// <summary>
		/// Inserts the committed item at the caret, taking care of the leading '#'. With a commit
		/// character other than space a trailing space is appended, except for '#endif' and
		/// '#else', where Enter sets suppressNewline instead; e.g. committing '#include' with Tab
		/// inserts '#include '. The caret is then moved to the end of the inserted text and handled
		/// is set.
		/// </summary>
		private void CommitItem(zv2 list, IVsTextView view, string typedText, object item, char commitChar, ref bool handled, ref bool suppressNewline)
		{
			string text = item.ToString();
			suppressNewline = false;
			if (commitChar != ' ')
			{
				if (text == "#endif" || text == "#else")
				{
					if (commitChar == '\r')
					{
						suppressNewline = true;
					}
				}
				else
				{
					text += " ";
				}
			}
			TextSpan span = CompletionSourceBase.GetWordSpanAtCaret(view, -1, -1);
			// An empty word span means nothing has been typed past the '#', so the span start is
			// moved back to the last '#' before the caret on that line and the replacement
			// overwrites it; e.g. for '  #' the start moves to index 2.
			if (span.iStartIndex == span.iEndIndex)
			{
				ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, 0, span.iStartLine, span.iStartIndex, out string pbstrText));
				int hashIndex = pbstrText.LastIndexOf('#');
				if (hashIndex != -1)
				{
					span.iStartIndex = hashIndex;
				}
			}
			else
			{
				ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, span.iStartIndex, span.iStartLine, span.iEndIndex, out string word));
				// When the word under the caret does not itself include the '#', that '#' is
				// already in the buffer outside the span, so it is stripped from the inserted text
				// to avoid doubling it.
				if (word != null && !word.StartsWith("#"))
				{
					text = text.TrimStart('#');
				}
			}
			ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(span.iStartLine, span.iStartIndex, span.iEndIndex - span.iStartIndex, text, text.Length));
			SourceCoordinates sourceCoordinates = new SourceCoordinates(span.iStartLine, span.iStartIndex + text.Length);
			view.SetCaretPos(sourceCoordinates.Line, sourceCoordinates.CharOffset);
			handled = true;
			// Only snippet items go on to expansion handling; plain directive strings stop here.
			if (!(item is SnippetItem))
			{
				return;
			}
			VsExpansion expansion = (item as SnippetItem).Expansion;
			// Snippets without a file path are inserted as text only. With Tab or Enter the
			// expansion is passed to the buffer's i1 together with a span from column 0 to the new
			// caret position on that line.
			if (expansion.path != null)
			{
				if (commitChar == '\t' || commitChar == '\r')
				{
					this.buffer.i1(expansion, new TextSpan
					{
						iStartLine = sourceCoordinates.Line,
						iEndLine = sourceCoordinates.Line,
						iStartIndex = 0,
						iEndIndex = sourceCoordinates.CharOffset
					});
					// Unless the settings require an extra Tab for snippets, list.i is also called
					// with the view right away.
					if (!this.session.Host.Settings.CodeCompletion.RequireExtraTabForSnippets)
					{
						list.i(view);
					}
				}
			}
		}
	}

	/// <summary>
	/// Deferred source for 'goto' label completion; the labels gathered by ParseSource are wrapped
	/// as objects in a zv2 list with glyph GlyphKind.w.
	/// </summary>
	private class LabelSource : ListSourceBase, CompletionResult2.CompletionSourceBase
	{
		private string[] labels;

		public LabelSource(SourceFileSession session, int line, int column, string[] labels)
			: base(session, line, column)
		{
			this.labels = labels;
		}

		public CompletionResult3 a_2(IVsTextView view, int caretLine, int caretColumn, Microsoft.VisualStudio.Package.Source buffer)
		{
			return new zv2(this.session, this.line, this.column, this.labels.Cast<object>().ToList(), GlyphKind.w);
		}
	}

	/// <summary>
	/// Navigation target that points at a fixed file path with no position or display name,
	/// whatever mode, view or caret is passed; ParseSource uses it for a resolved #include path.
	/// </summary>
	private class StaticTextSource : CompletionResult2.a
	{
		private readonly string path;

		public StaticTextSource(string path)
		{
			this.path = path;
		}

		public CompletionResult2.o a_2(CompletionResult2.j mode, IVsTextView view, int line, int column, CompletionResult2.b progress)
		{
			return new CompletionResult2.o(this.path, null, null);
		}
	}

	/// <summary>
	/// Resolves navigation for the candidates found at a position. A cancellation thrown from
	/// Navigate usually follows handing the candidates or a search to the host's pendingQueue, so
	/// it marks a request passed on rather than one that failed.
	/// </summary>
	public class DefinitionNavigator : CompletionResult2.a
	{
		private readonly JalsaVioBackend.CompletionCandidate[] candidates;

		private SourceFileSession session;

		private SourceCoordinates position;

		public DefinitionNavigator(JalsaVioBackend.CompletionCandidate[] candidates, SourceFileSession session, SourceCoordinates position)
		{
			this.candidates = candidates;
			this.session = session;
			this.position = position;
		}

		/// <summary>
		/// With a progress object the caller gets every exception, including cancellation,
		/// unchanged. Without one, cancellation yields the default result, and any other exception
		/// is logged, reported through CppLanguageEngine.ReportException and rethrown as
		/// OperationCanceledException, so such callers only ever see cancellation.
		/// </summary>
		public CompletionResult2.o a_2(CompletionResult2.j mode, IVsTextView view, int line, int column, CompletionResult2.b progress)
		{
			if (progress != null)
			{
				return this.Navigate(mode, progress);
			}
			try
			{
				return this.Navigate(mode, progress);
			}
			catch (OperationCanceledException)
			{
				return default(CompletionResult2.o);
			}
			catch (Exception ex)
			{
				this.session.ParserBackend.ProjectBackendLog.LogException(ex, "while trying to navigate to a specified location");
				CppLanguageEngine.ReportException(ex, false);
				throw new OperationCanceledException();
			}
		}

		/// <summary>
		/// Throws when there are no candidates. Mode j.a searches for a definition and mode j.c
		/// queues a reference search; anything not returned there, including mode j.b, falls
		/// through to the single-declaration shortcuts at the end and finally to pendingQueue.g.
		/// </summary>
		public CompletionResult2.o Navigate(CompletionResult2.j mode, CompletionResult2.b progress)
		{
			if (this.candidates == null || this.candidates.Length < 1)
			{
				throw new Exception("The selected location does not refer to a C/C++ entity");
			}
			if (mode == CompletionResult2.j.a)
			{
				// A candidate counts as navigable when its item has a file (g) or is a namespace;
				// several navigable candidates without a progress object are handed to
				// pendingQueue.i instead of being resolved here.
				bool allNavigable = true;
				foreach (JalsaVioBackend.CompletionCandidate candidate in this.candidates)
				{
					if (candidate.Item.g == null && candidate.Item.c != SymbolKind.Namespace)
					{
						allNavigable = false;
						break;
					}
				}
				if (this.candidates.Length > 1 && allNavigable && progress == null)
				{
					this.session.Host.pendingQueue.i(this.candidates, this.session.ParserBackend);
					throw new OperationCanceledException();
				}
				// With a progress object the first candidate is taken without asking; otherwise
				// SelectCandidate may consult v03.a and cancel when it returns -1.
				JalsaVioBackend.CompletionCandidate selected = this.SelectCandidate(progress != null);
				if (selected.Item.g != null && selected.Item.c != SymbolKind.Namespace)
				{
					BraceSpan location = this.session.ParserBackend.GetPositionInfo(selected.Item.g, selected.Item.e);
					// When s2 accepts the symbol's file against this session's file and the
					// position equals the symbol's recorded start (line b, column d), the request
					// already sits on this location; then a single other parameter with bit 4 set
					// in its c value, lying in another file or at another offset, is returned
					// instead, so the command moves away from where it started.
					if (GraphModel.s2(selected.Item.g, this.session.FilePath) && this.position.Line == location.b && this.position.CharOffset == location.d && selected.Parameters != null)
					{
						GraphModel.ResolvedSymbol[] others = selected.Parameters.Where((GraphModel.ResolvedSymbol symbol) => ((int)symbol.c & 4) == 4 && (!GraphModel.s2(symbol.d, this.session.FilePath) || symbol.a != selected.Item.e)).ToArray();
						if (others.Length == 1)
						{
							return new CompletionResult2.o(others[0].d, this.session.ParserBackend.GetPositionInfo(others[0].d, others[0].a), selected.DisplayName);
						}
					}
					// Otherwise the item's own file and position are the target, labelled with the
					// candidate's display name.
					return new CompletionResult2.o(selected.Item.g, location, selected.DisplayName);
				}
				// A namespace is not navigated directly: a reference search is started, queued on
				// pendingQueue.x, and the request ends by cancellation.
				if (selected.Item.c == SymbolKind.Namespace)
				{
					ReferenceSearchBase referenceSearch = ReferenceSearchBase.CreateFromSymbol(this.session, selected);
					referenceSearch.Start(false);
					this.session.Host.pendingQueue.x(this.session.ParserBackend, referenceSearch, selected);
					throw new OperationCanceledException();
				}
				// For items where h() holds, a definition search is run; when the matching-files
				// setting is on, a narrower search over name-matched files is tried first, and any
				// exception in it is only logged before the full search below.
				if (selected.Item.h())
				{
					if (this.session.Host.Settings.Indexing.Search.SearchForDefinitionInMatchingFilesFirst)
					{
						try
						{
							// Translation units to search, keyed case-insensitively by path and
							// mapped to the backend that owns them. Files are picked when their
							// name without extension equals that of the first parameter's file and
							// their extension is an enabled source type; e.g. a declaration in
							// 'widget.h' selects 'widget.cpp' if '.cpp' is enabled. Only when this
							// project yields none are the projects listed by projectManager
							// scanned.
							Dictionary<string, JalsaVioBackend> files = new Dictionary<string, JalsaVioBackend>(StringComparer.InvariantCultureIgnoreCase);
							if (selected.Parameters != null && selected.Parameters.Length != 0 && selected.Parameters[0].d != null)
							{
								string baseName = Path.GetFileNameWithoutExtension(selected.Parameters[0].d);
								foreach (string file in this.session.ParserBackend.GetSourceFiles())
								{
									if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(file)) == 0 && this.session.Host.IsEnabledSource(Path.GetExtension(file)))
									{
										files[file] = this.session.ParserBackend;
									}
								}
								if (files.Count == 0)
								{
									foreach (string project in this.session.ParserBackend.HostInstance.projectManager.p())
									{
										JalsaVioBackend backend = this.session.ParserBackend.HostInstance.projectManager.c2(project, true) as JalsaVioBackend;
										if (backend != null)
										{
											foreach (string file in backend.GetSourceFiles())
											{
												if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(file)) == 0 && this.session.Host.IsEnabledSource(Path.GetExtension(file)))
												{
													files[file] = backend;
												}
											}
										}
									}
								}
							}
							GlobalSymbolSearch.SymbolDefinition definition = default(GlobalSymbolSearch.SymbolDefinition);
							definition.Symbol = selected.Item.f();
							definition.Kind = CodeMapLinkKind.Definition;
							GlobalSymbolSearch.SymbolGroup previousResults = definition.CreateGroup(null);
							// Cached-mode search over FindDefinitionScope bounded by the
							// go-to-definition timeout; if it completes, files recorded in its
							// results are added to the candidates, otherwise it is cancelled and
							// only the name-matched files remain.
							GlobalSymbolSearch quickSearch = new GlobalSymbolSearch(this.session.ParserBackend, this.session.ParserBackend.HostInstance.Settings.Indexing.Search.FindDefinitionScope, SearchMode.Cached, new GlobalSymbolSearch.SymbolGroup[1]
							{
								previousResults
							});
							if (quickSearch.GetNextResult(this.session.ParserBackend.HostInstance.Settings.Indexing.Search.GoToDefinitionTimeout).IsComplete && previousResults.Results != null)
							{
								foreach (GlobalSymbolSearch.SymbolMatch match in previousResults.Results.Where((GlobalSymbolSearch.SymbolMatch m) => m.Source != null))
								{
									this.session.DiagnosticLog.LogInfo(match.Symbol.b + " previously contained a definition for the searched item");
									files[match.Symbol.b] = match.Source;
								}
							}
							else
							{
								quickSearch.Cancel();
							}
							if (files.Count > 0)
							{
								// The outline's identifier table gives the key used for the index
								// lookup: the first entry whose g equals the item's k. If none is
								// found, 0 is used and a warning says results may be inaccurate.
								CallGraph outline = this.session.GetOutline(DeclarationFlags.IdentifierNames, true);
								uint nameType = uint.MaxValue;
								if (outline.q != null)
								{
									foreach (KeyValuePair<uint, CallGraph.IdentifierName> name in outline.q)
									{
										if (name.Value.g == selected.Item.k)
										{
											nameType = name.Key;
											break;
										}
									}
								}
								if (nameType == uint.MaxValue)
								{
									this.session.DiagnosticLog.LogWarningFormat("Could not determine name type for {0}. Search results may be inaccurate.", new object[1]
									{
										selected.DisplayName
									});
									nameType = 0u;
								}
								this.session.DiagnosticLog.LogInfoFormat("Found {0} TUs with matching names to search for {1}", new object[2]
								{
									files.Count,
									selected.DisplayName
								});
								// Files are tried in dictionary order and the first whose index
								// data yields a file (g) wins; entries for which
								// LookupSourceFile's identity fails b() are skipped with a
								// warning.
								foreach (KeyValuePair<string, JalsaVioBackend> entry in files)
								{
									this.session.DiagnosticLog.LogInfoFormat("Searching in {0} from {1}...", new object[2]
									{
										entry.Key,
										entry.Value.ProjectFilePath
									});
									FileIdentity identity = entry.Value.LookupSourceFile(entry.Key, true, default(FileIdentity), out bool _);
									if (!identity.b())
									{
										this.session.DiagnosticLog.LogWarningFormat("{0} in {1} is not a TU...", new object[2]
										{
											entry.Key,
											entry.Value.ProjectFilePath
										});
										continue;
									}
									NodeUpdate node = entry.Value.GetFileIndexData(identity, selected.Item.k, nameType);
									if (node.g != null)
									{
										this.session.DiagnosticLog.LogInfoFormat("Found definition in {0}.", new object[1]
										{
											entry.Key
										});
										return new CompletionResult2.o(node.g, this.session.ParserBackend.GetPositionInfo(node.g, node.e), node.b());
									}
								}
								// Nothing was found in the matching files, so execution continues
								// into the full search below.
								this.session.DiagnosticLog.LogInfoFormat("No definition of {0} in files with matching names. Performing a full search...", new object[1]
								{
									selected.DisplayName
								});
							}
						}
						catch (Exception ex)
						{
							this.session.DiagnosticLog.LogException(ex, "while trying to do a smart go-to-definition");
						}
					}
					// Full definition search seeded with the candidate's parameters; a result
					// inside the timeout with exactly one definition is returned at once.
					GlobalSymbolSearch.SymbolDefinition fullDefinition = default(GlobalSymbolSearch.SymbolDefinition);
					fullDefinition.Symbol = selected.Item.f();
					fullDefinition.Kind = CodeMapLinkKind.Definition;
					GlobalSymbolSearch.SymbolGroup definitions = fullDefinition.CreateGroup(selected.Parameters);
					GlobalSymbolSearch search = new GlobalSymbolSearch(this.session.ParserBackend, this.session.ParserBackend.HostInstance.Settings.Indexing.Search.FindDefinitionScope, new GlobalSymbolSearch.SymbolGroup[1]
					{
						definitions
					});
					GlobalSymbolSearch.SearchProgress searchProgress = search.GetNextResult(this.session.ParserBackend.HostInstance.Settings.Indexing.Search.GoToDefinitionTimeout);
					if (searchProgress.IsComplete && definitions.Results != null && definitions.Results.Length == 1)
					{
						GraphModel.ParentSymbol symbol = definitions.Results[0].Symbol;
						return new CompletionResult2.o(symbol.b, this.session.ParserBackend.GetPositionInfo(symbol.b, symbol.d), symbol.b);
					}
					// With a progress object the search is driven here in 100 ms steps, reporting
					// progress and cancelling when progress.c is set; if it was still running
					// after the first wait, pendingQueue.m is also scheduled through
					// BackgroundDispatcher.w. Zero results then throw, and otherwise the first
					// definition is returned even if several were found.
					if (progress != null)
					{
						if (!searchProgress.IsComplete)
						{
							BackgroundDispatcher.w(new ThreadStart(delegate
							{
								this.session.Host.pendingQueue.m(this.session.ParserBackend, search, selected.Item, definitions, true, true);
							}), false);
						}
						while (!searchProgress.IsComplete)
						{
							searchProgress = search.GetNextResult(100);
							if (progress.c)
							{
								throw new OperationCanceledException();
							}
							progress.b_2(searchProgress.Progress);
						}
						if (definitions.Results == null || definitions.Results.Length == 0)
						{
							throw new Exception("Failed to find any definitions");
						}
						GraphModel.ParentSymbol firstSymbol = definitions.Results[0].Symbol;
						return new CompletionResult2.o(firstSymbol.b, this.session.ParserBackend.GetPositionInfo(firstSymbol.b, firstSymbol.d), firstSymbol.b);
					}
					// Without progress, an unfinished or ambiguous search is handed to
					// pendingQueue.m and the request ends by cancellation.
					this.session.Host.pendingQueue.m(this.session.ParserBackend, search, selected.Item, definitions, false, true);
					throw new OperationCanceledException();
				}
			}
			else if (mode == CompletionResult2.j.c)
			{
				// For j.c the candidate comes from SelectCandidate; a reference search over
				// FindReferencesScope, or a macro-reference search for macros, is queued only when
				// l() holds for the master translation unit.
				JalsaVioBackend.CompletionCandidate candidate = this.SelectCandidate(false);
				if (candidate.Item.l(this.session.MasterTu))
				{
					GlobalSymbolSearch.SymbolDefinition referenceDefinition = default(GlobalSymbolSearch.SymbolDefinition);
					referenceDefinition.Symbol = candidate.Item.f();
					referenceDefinition.Kind = (candidate.IsMacro ? CodeMapLinkKind.MacroReference : CodeMapLinkKind.Reference);
					GlobalSymbolSearch.SymbolGroup references = referenceDefinition.CreateGroup(candidate.Parameters);
					GlobalSymbolSearch referenceSearch = new GlobalSymbolSearch(this.session.ParserBackend, this.session.ParserBackend.HostInstance.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[1]
					{
						references
					});
					this.session.Host.pendingQueue.m(this.session.ParserBackend, referenceSearch, candidate.Item, references, false, true);
					throw new OperationCanceledException();
				}
			}
			// Fallback when no branch above returned: a single candidate with exactly one
			// declaration goes straight to it, and in mode j.a the status bar says no definition
			// was found.
			if (this.candidates.Length == 1 && this.candidates[0].Parameters != null && this.candidates[0].Parameters.Length == 1)
			{
				if (mode == CompletionResult2.j.a)
				{
					this.session.ParserBackend.GetService<SVsStatusbar, IVsStatusbar>().SetText("Found no definition for " + this.candidates[0].Item.b() + ". Navigating to the first declaration.");
				}
				GraphModel.ResolvedSymbol declaration = this.candidates[0].Parameters[0];
				return new CompletionResult2.o(declaration.d, this.session.ParserBackend.GetPositionInfo(declaration.d, declaration.a), null);
			}
			// In mode j.b, a single candidate with a file and exactly one parameter at another
			// file or offset than its own navigates to that parameter, so the command moves
			// between the two sites.
			if (mode == CompletionResult2.j.b && this.candidates.Length == 1 && this.candidates[0].Item.g != null && this.candidates[0].Parameters != null)
			{
				NodeUpdate item = this.candidates[0].Item;
				GraphModel.ResolvedSymbol[] others = this.candidates[0].Parameters.Where((GraphModel.ResolvedSymbol symbol) => symbol.d != item.g || symbol.a != item.e).ToArray();
				if (others.Length == 1)
				{
					GraphModel.ResolvedSymbol other = others[0];
					return new CompletionResult2.o(other.d, this.session.ParserBackend.GetPositionInfo(other.d, other.a), null);
				}
			}
			// Every remaining case hands the candidates to pendingQueue.g and ends by
			// cancellation.
			this.session.Host.pendingQueue.g(this.candidates, this.session.ParserBackend);
			throw new OperationCanceledException();
		}

		/// <summary>
		/// Returns the only candidate or, when useFirst is set, the first; otherwise v03.a picks an
		/// index and -1 cancels the request.
		/// </summary>
		private JalsaVioBackend.CompletionCandidate SelectCandidate(bool useFirst)
		{
			if (this.candidates.Length == 1 || useFirst)
			{
				return this.candidates[0];
			}
			int index = v03.a(this.candidates, this.session.ParserBackend);
			if (index == -1)
			{
				throw new OperationCanceledException();
			}
			return this.candidates[index];
		}
	}

	/// <summary>
	/// Attached to a Check result after a reparse produced a session; a reports the parse results
	/// for the view and buffer and always returns true.
	/// </summary>
	private class ContextClickHandler : rq2
	{
		private SourceFileSession session;

		public ContextClickHandler(SourceFileSession session)
		{
			this.session = session;
		}

		public bool a(Microsoft.VisualStudio.Package.Source buffer, IVsTextView view)
		{
			this.session.ReportParseResults(view, buffer);
			return true;
		}
	}

	/// <summary>
	/// Data tip for one token: holds the formatted expression-type handle, the token span and an
	/// optional search target for a code-jumps popup.
	/// </summary>
	private class DataTip : CompletionResult2.e, ms
	{
		private readonly JalsaVioBackend backend;

		public readonly k71.ObjectHandle Source;

		public readonly BraceSpan Span;

		public readonly CodeJumpsManager.SearchTarget Context;

		/// <summary>
		/// Start column and length are read from the span's d and e fields; e.g. d 4 and e 9 give
		/// start 4 and length 5.
		/// </summary>
		private readonly int start;

		private readonly int length;

		public int d_2
		{
			get
			{
				return this.start;
			}
		}

		public int b_2
		{
			get
			{
				return this.length;
			}
		}

		public DataTip(JalsaVioBackend backend, k71.ObjectHandle source, BraceSpan span, CodeJumpsManager.SearchTarget context)
		{
			this.backend = backend;
			this.Source = source;
			this.Span = span;
			this.Context = context;
			this.start = span.d;
			this.length = span.e - span.d;
		}

		/// <summary>
		/// Returns the formatted handle, or, when the target is valid and annotations are not
		/// suspended, a popup built around it whose content falls back to the target's text when
		/// formatting gave null.
		/// </summary>
		public object c_2()
		{
			object result = this.backend.HostInstance.annotationManager.FormatHandle(this.Source);
			if (this.Context.IsValid && !this.backend.HostInstance.SuspendCodeAnnotations)
			{
				CodeJumpsManager manager = this.backend.HostInstance.annotationManager;
				JalsaVioBackend owner = this.backend;
				CodeJumpsManager.SearchTarget context = this.Context;
				object content = result ?? this.Context.ToString();
				return manager.CreatePopup(owner, context, content);
			}
			return result;
		}

		/// <summary>
		/// Pairs the handle's text, null when there is no handle, with the token span.
		/// </summary>
		public KeyValuePair<string, BraceSpan> a_4(IVsTextView view, int line, int column)
		{
			return new KeyValuePair<string, BraceSpan>(this.Source?.ToString(), this.Span);
		}
	}

	/// <summary>
	/// Per-file tokenizing state for ApplyTokenBounds. Kind carries the tokenizer's state from one
	/// line into the next, and CurrentIndex is the last line tokenized, -1 before the first, so
	/// each line is tokenized once while the file's errors are visited in order.
	/// </summary>
	private class IncludeLineCache
	{
		public string FileName;

		public string[] Lines;

		public Tokenizer.TokenKind Kind;

		public Tokenizer.Token[] Ranges;

		public int CurrentIndex = -1;
	}

	/// <summary>
	/// Argument hint list built from hint data held by the base class; it also turns comments
	/// attached to each overload into descriptions.
	/// </summary>
	private class ArgumentHintSource : j11, CompletionResult2.f, IDisposable
	{
		private readonly SourceFileSession session;

		/// <summary>
		/// Builds one entry per overload, or returns null when the base holds none. Each entry
		/// joins fields b and d with a space as its text and copies the parameters; comment parsing
		/// runs only when the verbosity setting is nonzero, and a parse failure is logged and
		/// leaves the description null for that overload alone.
		/// </summary>
		public c01[] a_2
		{
			get
			{
				if (base.a == null)
				{
					return null;
				}
				c01[] array = new c01[base.a.Length];
				for (int i = 0; i < base.a.Length; i++)
				{
					os.f comments = null;
					string description = null;
					if (this.session.Host.Settings.ArgumentHints.CommentVerbosityLevel != 0)
					{
						try
						{
							using (this.session.CompletionLog.TrackOperation("Parsing function comments for " + base.a[i].d, new object[0]))
							{
								comments = os.h(base.a[i].c);
								if (comments != null)
								{
									// Brief uses comments.a, Extended joins a and d with a blank
									// line and trims the result, and Full uses comments.b; any
									// other level leaves the description null.
									switch (this.session.Host.Settings.ArgumentHints.CommentVerbosityLevel)
									{
									case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Brief:
										description = comments.a;
										break;
									case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Extended:
										description = (comments.a + "\n\n" + comments.d).Trim();
										break;
									case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Full:
										description = comments.b;
										break;
									}
								}
							}
						}
						catch (Exception ex)
						{
							this.session.CompletionLog.LogException(ex, "while trying to parse function comments for " + base.a[i].d);
						}
					}
					array[i] = new c01
					{
						a = string.Join(" ", base.a[i].b, base.a[i].d),
						d = base.a[i].a,
						b = new c01.e[base.a[i].e.Length],
						c = description
					};
					for (int j = 0; j < base.a[i].e.Length; j++)
					{
						array[i].b[j] = new c01.e
						{
							b = base.a[i].e[j].a,
							a = base.a[i].e[j].b
						};
						// Parameter descriptions are looked up by parameter name in the parsed
						// comment map; unnamed parameters and names missing from the map leave it
						// at its default.
						if (comments != null && comments.c != null && base.a[i].e[j].a != null)
						{
							comments.c.TryGetValue(base.a[i].e[j].a, out array[i].b[j].c);
						}
					}
				}
				return array;
			}
		}

		public int CommentVerbosity
		{
			get
			{
				return base.g();
			}
		}

		public ArgumentHintSource(eh1 hints, string fileName, int line, int column, SourceFileSession session)
			: base(hints, fileName, line, column)
		{
			this.session = session;
		}

		/// <summary>
		/// Forwards to the base check with a fresh tokenizer; any exception counts as no match.
		/// </summary>
		public bool IsMatch(int a, int c, string b)
		{
			try
			{
				return base.d(a, c, b, (string)null, new Tokenizer((string)null, false));
			}
			catch
			{
				return false;
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Anchor for the hint: one is subtracted from the base's line (b.c) and column (b.a), e.g.
		/// 5 and 12 become 4 and 11, and the delimiters are '&lt;' and '&gt;' when h equals xf2.d,
		/// parentheses otherwise.
		/// </summary>
		public CompletionResult2.q d
		{
			get
			{
				return new CompletionResult2.q
				{
					c = new SourceCoordinates
					{
						Line = base.b.c - 1,
						CharOffset = base.b.a - 1
					},
					a = ((this.h == xf2.d) ? '<' : '('),
					b = ((this.h == xf2.d) ? '>' : ')')
				};
			}
		}
	}

	/// <summary>
	/// Quick-info entry point created by CreateQuickInfoProvider; a_2 passes a default TokenInfo,
	/// so BuildDataTip reads the token from the buffer, and asks for a code-jumps target only when
	/// quick-info replacement is enabled.
	/// </summary>
	private class QuickInfoProvider : oy
	{
		private CppCompletionSource owner;

		private m9 request;

		public QuickInfoProvider(CppCompletionSource owner, m9 request)
		{
			this.owner = owner;
			this.request = request;
		}

		public void b_2()
		{
		}

		public ms a_2()
		{
			return this.owner.BuildDataTip(new SourceCoordinates(this.request.c, this.request.e), this.request.b, default(TokenInfo), (SourceFileSession)(object)this.request.a, this.owner.engine.Settings.CodeJumps.ReplaceQuickInfoTooltips);
		}
	}
}
