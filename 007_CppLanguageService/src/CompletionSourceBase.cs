/*
 * Base class for completion lists whose items are supplied by subclasses through index-based
 * accessors. Search ranks and filters the items against the typed text, and its ordering comes
 * from PrepareProcessingOrder and the item buckets. ShowCompletion reads the word at the caret and
 * runs Search with the editor's preferences. It then either commits a unique match at once or
 * passes the search result to the host's completion form, together with Anchor and Limit.
 * InsertText and TypeCharacter change the text either straight through the text buffer, once
 * EnableBufferMode has been called, or through the view and its command chain.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using EnvDTE;

abstract class CompletionSourceBase : CompletionResult3, IDisposable
{
	protected readonly SourceFileSession Context;
	protected int Limit;
	protected readonly int Anchor;
	/// <summary>
	/// Set only by EnableBufferMode. It switches InsertText and TypeCharacter to direct buffer
	/// edits.
	/// </summary>
	bool bufferMode;
	int selectedIndex;

	public abstract int ItemCount { get; }
	public abstract string GetItemText(int i);
	public abstract string GetItemSortText(int i);
	public abstract int GetItemWeight(int i);
	public abstract bool CanCommit { get; }
	public abstract bool IsItemInherited(int i);
	public abstract bool IsItemExcluded(int i);
	public abstract int InitialSelection { get; }
	/// <summary>
	/// The bit position this item sets in FlagMask and tests in AllowedMask; C# uses only the low
	/// five bits of an int shift count, so values above 31 wrap.
	/// </summary>
	protected abstract int GetItemBitIndex(int i);
	public abstract string ResolveItemText(int i, bool full, out string text1, out string text2, out EventHandler handler);
	/// <summary>
	/// When true, Search hides items with more leading underscores than the typed text, unless a
	/// match is required and text was typed.
	/// </summary>
	protected abstract bool IsFilterable { get; }

	/// <summary>
	/// Used to turn the popup position from view-client coordinates into screen coordinates.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "ClientToScreen")]
	private static extern bool ClientToScreen(IntPtr hWnd, ref Point point);

	protected CompletionSourceBase(SourceFileSession context, int anchor, int limit)
	{
		Context = context;
		Anchor = anchor;
		Limit = limit;
	}

	protected void EnableBufferMode()
	{
		bufferMode = true;
	}

	/// <summary>
	/// Returns the short (non-full) text from ResolveItemText and discards its other outputs.
	/// </summary>
	public string GetItemDescription(int index)
	{
		string dummy1, dummy2;
		EventHandler dummy3;
		return ResolveItemText(index, false, out dummy1, out dummy2, out dummy3);
	}

	/// <summary>
	/// Searches with a required match, no hiding or reordering, and every bit allowed, then maps
	/// the best match back to an item index (or -1). It returns true in every case.
	/// </summary>
	public bool GetSuggestedIndex(string text, out int index, out bool isUnique)
	{
		var result = Search(new SearchResult.SearchRequest(text, true, false, false, false, -1));
		if (result.Matches == null || result.MainIndex < 0 || result.MainIndex >= result.Matches.Count)
			index = -1;
		else
			index = result.Matches[result.MainIndex].ItemIndex;
		isUnique = result.IsUnique;
		return true;
	}

	/// <summary>
	/// GetItemSortBucket must return 0..BucketMax; anything else throws while sorting and falls
	/// back to natural order.
	/// </summary>
	protected virtual int BucketMax { get { return 0; } }

	protected virtual int GetItemSortBucket(int i) { return 0; }

	/// <summary>
	/// Lazy sequence start, start+1, ... of count values; a count of zero or less yields nothing.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<int> Range(int start, int count)
	{
		for (int i = 0; i < count; i++)
			yield return start + i;
	}

	static System.Collections.Generic.List<int> ConcatResults(params System.Collections.Generic.List<int>[] indicies)
	{
		int count = 0;
		foreach (var l in indicies) count += l.Count;

		var rs = new System.Collections.Generic.List<int>(count);
		foreach (var l in indicies) rs.AddRange(l);
		return rs;
	}

	/// <summary>
	/// Processing order matters because Search makes the first item with the best match kind its
	/// main match, so earlier items win ties. With both flags and BucketMax 2 there are six lists:
	/// a non-inherited item in bucket 1 goes to list 1, and an inherited item in bucket 1 goes to
	/// list 4, after every non-inherited bucket.
	/// </summary>
	System.Collections.Generic.IEnumerable<int> PrepareProcessingOrder(bool prioritizeNonInherited, bool prioritizeScopes)
	{
		int count = ItemCount;
		try
		{
			if (prioritizeNonInherited && prioritizeScopes)
			{
				var indicies = new System.Collections.Generic.List<int>[(this.BucketMax + 1) * 2];
				for (int i = 0; i < indicies.Length; i++) indicies[i] = new System.Collections.Generic.List<int>(count);
				for (int i = 0; i < count; i++)
				{
					int n = GetItemSortBucket(i);
					if (IsItemInherited(i)) n += indicies.Length / 2;
					indicies[n].Add(i);
				}
				return ConcatResults(indicies);
			}
			else if (prioritizeNonInherited)
			{
				var ni = new System.Collections.Generic.List<int>(count);
				var inh = new System.Collections.Generic.List<int>(count);
				for (int i = 0; i < count; i++)
					if (IsItemInherited(i)) inh.Add(i);
					else ni.Add(i);
				return ConcatResults(ni, inh);
			}
			else if (prioritizeScopes)
			{
				var indicies = new System.Collections.Generic.List<int>[this.BucketMax + 1];
				for (int i = 0; i < indicies.Length; i++) indicies[i] = new System.Collections.Generic.List<int>(count);
				for (int i = 0; i < count; i++)
				{
					int n = GetItemSortBucket(i);
					indicies[n].Add(i);
				}
				return ConcatResults(indicies);
			}
			else
				return Range(0, count);
		}
		catch (Exception ex)
		{
			this.Context.DiagnosticLog.LogException(ex, "while trying to pre-sort suggestion list indicies");
			return Range(0, count);
		}
	}

	/// <summary>
	/// Matches holds the items in processing order, MainIndex is a position in Matches (not an item
	/// index), and FlagMask has a bit for every item kind that was seen.
	/// </summary>
	public struct SearchResult
	{
		public SearchRequest Request;
		public System.Collections.Generic.List<MatchedItem> Matches;
		public int MainIndex;
		public bool IsUnique;
		public bool IsLooseMatch;
		public int FlagMask;

		public struct SearchRequest
		{
			public string Text;
			/// <summary>
			/// In Search, SortBySortKey drives the non-inherited-first ordering and GroupByBucket
			/// drives the bucket grouping.
			/// </summary>
			public bool RequireMatch, HideExcluded, SortBySortKey, GroupByBucket;
			public int AllowedMask;

			public SearchRequest(string text, bool requireMatch, bool hideExcluded, bool sortBySortKey, bool groupByBucket, int allowedMask)
			{
				this.Text = text;
				this.RequireMatch = requireMatch;
				this.HideExcluded = hideExcluded;
				this.SortBySortKey = sortBySortKey;
				this.GroupByBucket = groupByBucket;
				this.AllowedMask = allowedMask;
			}
		}
	}

	/// <summary>
	/// Lower values are better; Search compares kinds with &lt; and &lt;=, and Exact and ExactCase
	/// share 0.
	/// </summary>
	public enum MatchKind : int
	{
		Exact = 0, // used when Text is empty
		ExactCase = 0,
		Prefix = 1,
		PrefixCaseless = 2,
		Substring = 3,
		SubstringCaseless = 4,
		Initials = 5,
		Fuzzy = 6,
		NoMatch = 7
	};

	public struct MatchedItem
	{
		public int ItemIndex;
		public MatchKind Kind;
	}

	public SearchResult Search(SearchResult.SearchRequest filter)
	{
		if (filter.Text == null)
			filter.Text = "";
		if (filter.AllowedMask == 0)
			filter.AllowedMask = -1;

		// Example: with typed text "_f" (one underscore), "__foo" is hidden in blind mode and
		// "_foo" is kept.
		bool blind = IsFilterable && (!filter.RequireMatch || filter.Text == "");

		var search_status = new SearchResult();
		search_status.Request = filter;
		search_status.MainIndex = -1;
		int matches = 0;

		var user_line = filter.Text;
		try
		{
			using (Context.CompletionLog.TrackOperation("Searching completion set for \"{0}\"", user_line))
			{
				int count = ItemCount;
				int userline_level = LevelOfString(user_line);

				var results = new System.Collections.Generic.List<MatchedItem>(count);
				var highest_match_kind = MatchKind.NoMatch;
				// An empty filter gives '\0', which marks every item that is let through as Exact.
				char ch0 = string.IsNullOrEmpty(user_line) ? '\0' : char.ToLower(user_line[0]);

				foreach (var index in PrepareProcessingOrder(filter.SortBySortKey, filter.GroupByBucket))
				{
					if (filter.HideExcluded && IsItemExcluded(index))
						continue;

					var kind = MatchKind.NoMatch;
					if (ch0 == 0)
					{
						kind = MatchKind.Exact;
						if (blind && GetItemLeadingUnderscores(index) > userline_level)
							continue;
					}
					else
					{
						var suggestion = GetItemText(index);
						if (blind && LevelOfString(suggestion) > userline_level)
							continue;
						if (string.IsNullOrEmpty(suggestion))
							continue;

						// A single character is first looked up case-sensitively, then in the
						// other case. For example, 'b' in "Bar" is found only as 'B' at 0, so it
						// is PrefixCaseless.
						if (user_line.Length == 1)
						{
							int pos = suggestion.IndexOf(user_line[0]);
							if (pos != -1)
								kind = pos == 0 ? MatchKind.Prefix : MatchKind.Substring;
							else if (char.IsLetter(user_line[0]))
							{
								char other_case = char.IsLower(user_line[0]) ? char.ToUpper(user_line[0]) : char.ToLower(user_line[0]);
								int pos2 = suggestion.IndexOf(other_case);
								if (pos2 != -1)
									kind = pos2 == 0 ? MatchKind.PrefixCaseless : MatchKind.SubstringCaseless;
								else
									kind = MatchKind.NoMatch;
							}
							else
								kind = MatchKind.NoMatch;

							if (filter.RequireMatch && kind == MatchKind.NoMatch)
								continue;
						}
						else
						{
							// The case-insensitive hit decides that there is a match, and the
							// case-sensitive search then picks Prefix or Substring. For example,
							// "get" in "GetValue" has no case-sensitive hit, so it is
							// PrefixCaseless.
							int pos = suggestion.IndexOf(user_line, StringComparison.InvariantCultureIgnoreCase);
							if (pos != -1)
							{
								int pos2 = suggestion.IndexOf(user_line, StringComparison.InvariantCulture);
								if (pos2 != -1)
									kind = pos2 == 0 ? MatchKind.Prefix : MatchKind.Substring;
								else
									kind = pos == 0 ? MatchKind.PrefixCaseless : MatchKind.SubstringCaseless;
							}
							else if (char.ToLower(suggestion[0]) == ch0)
							{
								// we want to check following combinations: "CTRL", "CuTm", "Ctemp..."
								bool is_match = true;
								int last_pos = 0;
								for (int i = 1; i < user_line.Length; i++)
								{
									last_pos = suggestion.IndexOf(new string(user_line[i], 1), last_pos + 1, StringComparison.InvariantCultureIgnoreCase);
									if (last_pos == -1)
									{
										is_match = false;
										break;
									}
								}
								if (is_match)
								{
									bool exact = false;
									if (user_line[0] == suggestion[0])
									{
										exact = true;
										last_pos = 0;
										for (int i = 1; i < user_line.Length; i++)
										{
											last_pos = suggestion.IndexOf(user_line[i], last_pos + 1);
											if (last_pos == -1)
											{
												exact = false;
												break;
											}
										}
									}
									kind = exact ? MatchKind.Substring : MatchKind.SubstringCaseless;
								}
								else
									kind = MatchKind.NoMatch;
							}
							else
								kind = MatchKind.NoMatch;

							if (filter.RequireMatch && kind == MatchKind.NoMatch)
								continue;
						}

						// Only a case-sensitive prefix of the same length becomes Exact.
						if (kind == MatchKind.Prefix && suggestion.Length == user_line.Length)
							kind = MatchKind.Exact;
					}

					// FlagMask records every kind that was seen, even ones filtered out; matches
					// are counted after the mask check, so IsUnique counts only items it lets through.
					int imgind = GetItemBitIndex(index);
					search_status.FlagMask |= (1 << imgind);

					if ((filter.AllowedMask & (1 << imgind)) == 0)
						continue;

					// Exact, Prefix and PrefixCaseless count toward IsUnique; substring and fuzzy
					// hits do not.
					if (kind <= MatchKind.PrefixCaseless)
						matches++;

					// The strict < keeps the earliest item of the best kind as the main match.
					if (kind < highest_match_kind)
					{
						highest_match_kind = kind;
						search_status.MainIndex = results.Count;
					}

					results.Add(new MatchedItem { ItemIndex = index, Kind = kind });
				}
				search_status.IsUnique = (matches == 1);
				Context.CompletionLog.LogInfoFormat("Found {0} items matching {1} out of {2}, main index = {3}", results.Count, user_line, count, search_status.MainIndex);
				// True only when text was typed and the best kind is PrefixCaseless or better.
				search_status.IsLooseMatch = user_line != "" && highest_match_kind <= MatchKind.PrefixCaseless;
				search_status.Matches = results;
			}
		}
		catch (Exception ex)
		{
			Context.CompletionLog.LogException(ex, "while trying to search within a completion list");
			// Callers get null Matches and MainIndex -1, which GetSuggestedIndex and
			// ShowCompletion both check.
			return new SearchResult { Request = filter, MainIndex = -1 };
		}

		return search_status;
	}

	/// <summary>
	/// Used instead of the text's level when the filter is empty; by default it counts the item
	/// text's leading underscores.
	/// </summary>
	protected virtual int GetItemLeadingUnderscores(int i) { return LevelOfString(GetItemText(i)); }
	/// <summary>
	/// Counts leading underscores, for example "__x" gives 2 and "___" gives 3.
	/// </summary>
	static int LevelOfString(string a)
	{
		int level = 0;
		for (; level < a.Length; level++)
			if (a[level] != '_')
				break;
		return level;
	}

	public virtual int SelectedIndex { get { return selectedIndex; } set { selectedIndex = value; } }

	/// <summary>
	/// Commits directly without a popup only when exactly one prefix-or-better match exists,
	/// allowFast is set and OnCommit succeeds. A main match at any position may be fast-committed.
	/// Otherwise, or on any failure, the completion form is shown with whatever search result was
	/// obtained.
	/// </summary>
	public CompletionResult ShowCompletion(IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet set, Point where, int baseZIndex, System.Windows.Forms.ImageList imageList, bool allowFast)
	{
		// The point is converted in place before it is passed to the completion form; the return
		// value is ignored.
		ClientToScreen(view.GetWindowHandle(), ref where);

		var search_status = new SearchResult();
		var language_service_settings = this.Context.Host.Settings.CodeCompletion.Preferences;

		try
		{
			int line, char_offset;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out char_offset));

			TextSpan span = CompletionSourceBase.GetWordSpanAtCaret(view, line, char_offset);
			string initial_filter;
			if (span.iStartLine == span.iEndLine && span.iStartIndex == span.iEndIndex) initial_filter = "";
			else Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out initial_filter));
			Context.CompletionLog.LogInfo(string.Format("Initial filter for ({0},{1})-({2},{3}): '{4}' ({5} characters)", span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, initial_filter, initial_filter?.Length));

			// FilterByName becomes RequireMatch and HideInaccessibleEntries becomes HideExcluded;
			// PrioritizeNonInherited drives both ordering flags, and SelectedIndex is used as the
			// allowed-kind mask, where 0 means all.
			search_status = Search(new SearchResult.SearchRequest(
				initial_filter,
				language_service_settings.FilterByName, language_service_settings.HideInaccessibleEntries, language_service_settings.PrioritizeNonInherited, language_service_settings.PrioritizeNonInherited,
				SelectedIndex));

			string replacement;
			if (search_status.Matches != null &&
				search_status.IsUnique &&
				allowFast &&
				search_status.MainIndex >= 0 && search_status.MainIndex < search_status.Matches.Count &&
				set.OnCommit(initial_filter, search_status.Matches[search_status.MainIndex].ItemIndex, 1, 0, out replacement) == VSConstants.S_OK)
			{
				// The committed text replaces the word span on the caret line; an empty
				// replacement leaves the text as it is.
				if (!string.IsNullOrEmpty(replacement))
					view.ReplaceTextOnLine(line, span.iStartIndex, span.iEndIndex - span.iStartIndex, replacement, replacement.Length);

				if (set is IVsCompletionSetEx)
					(set as IVsCompletionSetEx).OnCommitComplete();

				if (set is ICommitNotifier)
					(set as ICommitNotifier).AfterCommitCompletion();

				// A null result tells the caller that the completion was already committed and no
				// form is shown.
				return null;
			}
		}
		catch (Exception ex)
		{
			Context.CompletionLog.LogException(ex, "while trying to perform fast completion");
		}

		Context.CompletionLog.LogInfo("Showing custom completion form");
		// After an exception before Search ran, search_status is the default value, with null
		// Matches.
		return Context.Host.GetCompletionSession().CallShowCompletionForm(view, set, where, baseZIndex, this, imageList, search_status, Anchor, Limit);
	}

	/// <summary>
	/// First asks the view for the word extent and accepts it only if it reaches the caret on the
	/// same line. Otherwise it scans identifier characters on both sides. For example, in "a =
	/// fooBar;" with the caret at 6, the span grows to 4..10 ("fooBar").
	/// </summary>
	public static TextSpan GetWordSpanAtCaret(IVsTextView view, int line = -1, int char_offset = -1)
	{
		if (line == -1 || char_offset == -1)
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out char_offset));

		var s = new TextSpan[1];
		if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetWordExtent(line, char_offset, 1u, s)) && s[0].iEndIndex >= char_offset && s[0].iEndLine == line)
			return s[0];

		// At column 0 there is nothing to scan left, so an empty span at the line start is
		// returned.
		if (char_offset == 0)
			return new TextSpan { iStartLine = line, iEndLine = line };

		IVsTextLines buffer;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));

		int line_length;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out line_length));

		string line_text;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, line_length, out line_text));
		if (line_text == null)
			throw new Exception("GetTextStream() returned an empty result");

		// A caret beyond the line's text is clamped to its end so the indexing below stays in
		// range.
		if (line_text.Length < char_offset)
			char_offset = line_text.Length;

		var span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = line, iEndLine = line, iStartIndex = char_offset, iEndIndex = char_offset };
		while (span.iStartIndex > 0 && Tokenizer.IsIdentifierChar(line_text[span.iStartIndex - 1]))
			span.iStartIndex--;
		while (span.iEndIndex < line_text.Length && Tokenizer.IsIdentifierChar(line_text[span.iEndIndex]))
			span.iEndIndex++;
		return span;
	}

	/// <summary>Inserts the given word in defined position and moves currently active position to the end of inserted text</summary>
	public ZalmeZa.SourceCoordinates InsertText(IVsTextView view, string word, bool alsoInsertPostfix = false, bool isMethod = false)
	{
		// The span of the word under the caret is the part that gets replaced.
		var pos = GetWordSpanAtCaret(view, -1, -1);

		int line, char_offset;
		if (alsoInsertPostfix && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out char_offset)) &&
			line == pos.iStartLine &&
			line == pos.iEndLine && char_offset < pos.iEndIndex)
		{
			// in case of something like "Foo.Bla|rg()", we want BLARG to be inserted instead of BLA, and |rg() to be left.
			pos.iEndIndex = char_offset;
			if (isMethod)
				word += " ";
		}

		// The BSTR is freed before the result is checked, so a failed ReplaceLines does not leak
		// it; if GetBuffer fails, nothing is inserted.
		if (bufferMode)
		{
			IVsTextLines txt_buf;

			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out txt_buf)))
			{
				IntPtr bstrword = Marshal.StringToBSTR(word);
				var replaceStatus = new TextSpan[1];

				int result = txt_buf.ReplaceLines(pos.iStartLine, pos.iStartIndex, pos.iEndLine, pos.iEndIndex, bstrword, word.Length, replaceStatus);
				Marshal.FreeBSTR(bstrword);
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(result);
			}
		}
		else
		{
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(pos.iStartLine, pos.iStartIndex, pos.iEndIndex - pos.iStartIndex, word, word.Length));
		}

		// The caret ends right after the inserted word, which assumes the word has no line breaks.
		var coordinates = new ZalmeZa.SourceCoordinates(pos.iStartLine, pos.iStartIndex + word.Length);
		view.SetCaretPos(coordinates.Line, coordinates.CharOffset);
		return coordinates;
	}

	/// <summary>
	/// The base never supplies commit text; subclasses override this.
	/// </summary>
	public virtual bool TryGetCommitText(IVsTextView txtView, string line, int lineNumber, int charOffset, char typedChar, out string result)
	{
		result = null;
		return false;
	}

	/// <summary>
	/// In buffer mode, ordinary characters are inserted at the caret directly, while backspace and
	/// tab are still sent as editor commands. If the buffer or caret cannot be read, the character
	/// is dropped.
	/// </summary>
	protected void TypeCharacter(IVsTextView view, char ch)
	{
		if (bufferMode && ch != 8 && ch != '\t')
		{
			IVsTextLines txt_buf;
			int line, charOffset;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out txt_buf)) &&
				Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out line, out charOffset)))
			{
				IntPtr bstrForReplace = Marshal.StringToBSTR(new string(ch, 1));
				var resultRange = new TextSpan[1];
				int retVal = txt_buf.ReplaceLines(line, charOffset, line, charOffset, bstrForReplace, 1, resultRange);
				Marshal.FreeBSTR(bstrForReplace);
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(retVal);
			}
			return;
		}

		Guid cmdID = Microsoft.VisualStudio.Shell.VsMenus.guidStandardCommandSet2K;

		// The temporary filter gives access to the command target below it, and disposing the
		// filter removes it from the view again.
		using (CommandFilter ex = new CommandFilter(view))
		{
			switch (ch)
			{
				case (char)8: // BACKSPACE
					ex.Exec(ref cmdID, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
					return;

				case '\t': // TAB
					ex.Exec(ref cmdID, (uint)VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
					return;

				default:
					using (var v = new NativeVariantBuffer())
					{
						// The character is packed into a native VARIANT, which is how the TYPECHAR
						// command takes its input.
						System.Runtime.InteropServices.Marshal.GetNativeVariantForObject(ch, v.StructPtr);
						ex.Exec(ref cmdID, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, v.StructPtr, IntPtr.Zero);
						return;
					}
			}
		}
	}

	/// <summary>
	/// AddCommandFilter returns the previous top target. Exec and QueryStatus forward to it, so
	/// commands run through this object reach the rest of the chain.
	/// </summary>
	private class CommandFilter : Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget, IDisposable
	{
		Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget originalTopCommandTarget;
		IVsTextView viewAdapter;
		public CommandFilter(IVsTextView viewAdapter)
		{
			this.viewAdapter = viewAdapter;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(viewAdapter.AddCommandFilter(this as Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget, out this.originalTopCommandTarget));

		}
		public int Exec(ref Guid group, uint id, uint nCmdexecopt, IntPtr pVaIn, IntPtr pVaOut)
		{
			return originalTopCommandTarget.Exec(ref group, id, nCmdexecopt, pVaIn, pVaOut);
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, Microsoft.VisualStudio.OLE.Interop.OLECMD[] prgCmds, IntPtr pCmdText)
		{
			return originalTopCommandTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		#region IDisposable Members

		/// <summary>
		/// The target is cleared after removal, so a second Dispose does nothing.
		/// </summary>
		public void Dispose()
		{
			if (originalTopCommandTarget != null)
			{
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(viewAdapter.RemoveCommandFilter(this as Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget));
				originalTopCommandTarget = null;
			}
		}

		#endregion
	}

	/// <summary>
	/// The base supplies no images; subclasses override this.
	/// </summary>
	public virtual System.Drawing.Image GetItemImage(int index)
	{
		return null;
	}

	public EngineLogger.ILogScope Logger { get { return Context.CompletionLog; } }

	public CppLanguageEngine ServiceProvider { get { return Context.Host; } }

	/// <summary>
	/// By default the length of the sort text is used.
	/// </summary>
	public virtual int GetItemSortLength(int index)
	{
		return GetItemSortText(index).Length;
	}

	/// <summary>
	/// The base returns null for every character; subclasses override this to return true or false.
	/// </summary>
	public virtual bool? ShouldCommitOnChar(string line, int pos, char c) { return null; }

	#region IDisposable Members

	/// <summary>
	/// Nothing is owned that needs releasing here.
	/// </summary>
	public void Dispose()
	{
	}

	#endregion

	/// <summary>
	/// A hook for subclasses; the base does nothing.
	/// </summary>
	public virtual void OnViewAttached(IVsTextView txtView)
	{
	}
}
