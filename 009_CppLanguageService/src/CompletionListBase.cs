/*
 * Provides the shared engine behind a C++ code-completion list that concrete subclasses fill with
 * suggestions. Search ranks every suggestion against the typed word: it walks the indices in the
 * order GetSortedIndices gives, drops entries hidden by options or kind bits, and returns a
 * SearchResult naming the best match. BuildCompletionSet reads the word at the caret through
 * GetWordSpan and runs Search. It either commits a unique match at once or hands the result to the
 * suggestion form. ReplaceCurrentWord and HandleTypedChar edit the text, going through the buffer
 * or through view commands depending on whether EnableBufferEdits was called. The nested
 * CompletionPreferences exposes setting toggles and per-kind filter bits to the form; those bits
 * are stored in FilterFlags and fed back into Search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;

using CppLanguageService;
using ZalmeZa;
using MeldeTia.Tools;

public abstract class CompletionListBase : ICompletionSource, IDisposable
{
	/// <summary>
	/// Session that supplies the logs and the language service object used throughout; set once in
	/// the constructor.
	/// </summary>
	internal readonly SourceFileSession Services;
	protected int FormWidth;
	protected readonly int FormHeight;
	/// <summary>
	/// Set only by EnableBufferEdits; when true, ReplaceCurrentWord and HandleTypedChar write
	/// straight into the text buffer instead of going through view commands.
	/// </summary>
	private bool TreatOnCommitAsEditingHandler;
	/// <summary>
	/// Bitmask of enabled suggestion kinds, one bit per GetItemBitIndex value; Search treats 0 as
	/// every kind enabled.
	/// </summary>
	private int _filterFlags;
	private IEntryCatalog _settings;

	public abstract int Count { get; }

	public abstract string GetInsertText(int suggestionIndex);

	public abstract string GetDescription(int suggestionIndex);

	public abstract int GetImageIndex(int suggestionIndex);

	public abstract bool SupportsFilters { get; }

	public abstract bool IsInherited(int suggestionIndex);

	public abstract bool IsInaccessible(int suggestionIndex);

	public abstract int FilterFlagCount { get; }

	protected abstract int GetItemBitIndex(int suggestionIndex);

	public abstract string GetItemInfo(int suggestionIndex, bool full, out string header, out string body, out EventHandler clickHandler);

	protected abstract bool IsFilterable { get; }

	/// <summary>
	/// Converts the popup location from the view window's client coordinates to screen coordinates
	/// in place.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

	internal CompletionListBase(SourceFileSession services, int formHeight, int formWidth)
	{
		Services = services;
		FormHeight = formHeight;
		FormWidth = formWidth;
	}

	protected void EnableBufferEdits()
	{
		TreatOnCommitAsEditingHandler = true;
	}

	/// <summary>
	/// Takes the short form of GetItemInfo and throws away the header, body and click handler it
	/// also produces.
	/// </summary>
	public string GetDisplayText(int suggestionIndex)
	{
		string dummy1, dummy2;
		EventHandler dummy3;
		return GetItemInfo(suggestionIndex, false, out dummy1, out dummy2, out dummy3);
	}

	/// <summary>
	/// Matches by name only, with no hiding or prioritising and all kinds enabled. It returns true
	/// in every case; suggestionIndex is -1 when no best match exists, and isUnique mirrors
	/// IsSingleMatch.
	/// </summary>
	public bool TryFindMatch(string text, out int suggestionIndex, out bool isUnique)
	{
		SearchResult res = Search(new SearchResult.SearchOptions(text, true, false, false, false, -1));
		if (res.Items == null || res.MainIndex < 0 || res.MainIndex >= res.Items.Count)
			suggestionIndex = -1;
		else
			suggestionIndex = res.Items[res.MainIndex].Index;
		isUnique = res.IsSingleMatch;
		return true;
	}

	/// <summary>
	/// With the defaults, GetGroupIndex puts everything in group 0. An override of GetGroupIndex
	/// must return a value from 0 to GroupCount, because it is used directly as an array index.
	/// </summary>
	protected virtual int GroupCount => 0;

	protected virtual int GetGroupIndex(int suggestionIndex)
	{
		return 0;
	}

	/// <summary>
	/// Lazily yields start, start+1, … for length values; nothing is yielded when length is 0 or
	/// negative.
	/// </summary>
	public static IEnumerable<int> EnumerateRange(int start, int length)
	{
		for (int i = 0; i < length; i++)
			yield return start + i;
	}

	/// <summary>
	/// Concatenates the lists in argument order into one list whose capacity is sized in advance.
	/// </summary>
	static List<int> Join(params List<int>[] lists)
	{
		int cnt = 0;
		foreach (var l in lists)
			cnt += l.Count;
		List<int> res = new List<int>(cnt);
		foreach (var l in lists)
			res.AddRange(l);
		return res;
	}

	/// <summary>
	/// Produces the order in which Search visits suggestions, so that earlier items win ties for
	/// the best match. Any failure, for example a group index out of range, falls back to plain
	/// 0..Count-1 order.
	/// </summary>
	IEnumerable<int> GetSortedIndices(bool sortByImage, bool groupByCategory)
	{
		int suggestionCount = Count;
		try
		{
			if (sortByImage && groupByCategory)
			{
				// The first half holds non-inherited items per group and the second half holds
				// inherited ones. With GroupCount 2 there are 6 lists, and an inherited item in
				// group 1 lands in list 1+3=4, after every non-inherited group.
				List<int>[] lists = new List<int>[(GroupCount + 1) * 2];
				for (int i = 0; i < lists.Length; i++)
					lists[i] = new List<int>(suggestionCount);
				for (int i = 0; i < suggestionCount; i++)
				{
					int idx = GetGroupIndex(i);
					if (IsInherited(i))
						idx += lists.Length / 2;
					lists[idx].Add(i);
				}

				return Join(lists);
			}
			if (sortByImage)
			{
				List<int> main     = new List<int>(suggestionCount);
				List<int> alt      = new List<int>(suggestionCount);
				for (int i = 0; i < suggestionCount; i++)
					if (IsInherited(i))
						alt.Add(i);
					else
						main.Add(i);
				return Join(main, alt);
			}
			if (groupByCategory)
			{
				List<int>[] lists = new List<int>[GroupCount + 1];
				for (int i = 0; i < lists.Length; i++)
					lists[i] = new List<int>(suggestionCount);
				for (int i = 0; i < suggestionCount; i++)
				{
					int idx = GetGroupIndex(i);
					lists[idx].Add(i);
				}

				return Join(lists);
			}

			return EnumerateRange(0, suggestionCount);
		}
		catch (Exception ex)
		{
			Services.EngineLog.LogException(ex, "while trying to pre-sort suggestion list indicies");
			return EnumerateRange(0, suggestionCount);
		}
	}

	public SearchResult Search(SearchResult.SearchOptions o)
	{
		if (o.Text == null)
			o.Text = "";
		if (o.EnabledFlags == 0)
			o.EnabledFlags = -1;

		// The measured-length filter below applies only for filterable lists, and there only when
		// name filtering is off or nothing has been typed yet.
		bool useFilter = IsFilterable && (!o.FilterByName || o.Text == "");

		// MainIndex stays -1 unless some enabled item improves on NoMatch.
		SearchResult res = new SearchResult { Options = o, MainIndex = -1 };
		int uniqueMatches = 0;
		var filterText = o.Text;
		try
		{
			using (Services.CodeCompletionLog.BeginOperation("Searching completion set for \"{0}\"", new object[] { filterText }))
			{
				int num = Count;
				int nameLength = GetNameLength(filterText);
				var tmp = new List<MatchItem>(num);
				MatchKind bestMatch = MatchKind.NoMatch;

				// An empty filter yields '\0', which makes every surviving item an Exact match.
				char initialChar = string.IsNullOrEmpty(filterText) ? '\0' : char.ToLower(filterText[0]);

				// Tie-breaking relies on this order: since the comparison below is strict, the
				// first item reaching a given MatchKind keeps MainIndex.
				foreach (int i in GetSortedIndices(o.PrioritizeNonInherited, o.PrioritizeTypeMatch))
				{

					if (o.HideInaccessible && IsInaccessible(i))
						continue;

					MatchKind match;
					if (initialChar == '\0')
					{
						match = MatchKind.Exact;
						// GetFilterTextLength and GetNameLength both go through
						// TextMetrics.Measure, so items whose measured length exceeds the typed
						// text's are skipped.
						if (useFilter && GetFilterTextLength(i) > nameLength)
							continue;
					}
					else
					{
						string name = GetInsertText(i);
						if ((useFilter && GetNameLength(name) > nameLength) || string.IsNullOrEmpty(name))
							continue;

						// A single character is searched case-sensitively first, and for letters
						// then in the opposite case. For example "s" in "size" gives Prefix, "S"
						// in "size" gives PrefixIgnoreCase, and "z" in "size" gives Infix.
						if (filterText.Length == 1) //initialChar == first char
						{
							int pos = name.IndexOf(filterText[0]);
							if (pos != -1)
								match = pos == 0 ? MatchKind.Prefix : MatchKind.Infix;
							else if (char.IsLetter(filterText[0]))
							{
								char alt = char.IsLower(filterText[0]) ? char.ToUpper(filterText[0]) : char.ToLower(filterText[0]);
								pos = name.IndexOf(alt);
								match = (pos == -1) ? MatchKind.NoMatch : (pos == 0) ? MatchKind.PrefixIgnoreCase : MatchKind.InfixIgnoreCase;
							}
							else
								match = MatchKind.NoMatch;

							if (o.FilterByName && match == MatchKind.NoMatch)
								continue;
						}
						else
						{
							// A contiguous case-insensitive hit is then checked again
							// case-sensitively, so that an exact-case occurrence gets the stronger
							// Prefix or Infix kind.
							int pos = name.IndexOf(filterText, StringComparison.InvariantCultureIgnoreCase);
							if (pos != -1)
							{
								int posExact = name.IndexOf(filterText, StringComparison.InvariantCulture);
								if (posExact != -1)
									match = posExact == 0 ? MatchKind.Prefix : MatchKind.Infix;
								else
									match = pos == 0 ? MatchKind.PrefixIgnoreCase : MatchKind.InfixIgnoreCase;
							}
							else if (char.ToLower(name[0]) == initialChar)
							{
								bool caseInsensitiveMatch = true;
								int lastPos = 0;
								for (int j = 1; j < filterText.Length; j++)
								{
									lastPos = name.IndexOf(new string(filterText[j], 1), lastPos + 1, StringComparison.InvariantCultureIgnoreCase);
									if (lastPos == -1)
									{
										caseInsensitiveMatch = false;
										break;
									}
								}
								if (caseInsensitiveMatch)
								{
									bool isFullCaseMatch  = false;
									// The case-exact pass runs only when the first characters are
									// identical, and it repeats the in-order scan with ordinal
									// char lookups.
									if (filterText[0] == name[0])
									{
										isFullCaseMatch = true;
										lastPos = 0;
										for (int j = 1; j < filterText.Length; j++)
										{
											lastPos = name.IndexOf(filterText[j], lastPos + 1);
											if (lastPos == -1)
											{
												isFullCaseMatch = false;
												break;
											}
										}
									}
									match = isFullCaseMatch ? MatchKind.Infix : MatchKind.InfixIgnoreCase;
								}
								else
									match = MatchKind.NoMatch;
							}
							else
								match = MatchKind.NoMatch;

							if (o.FilterByName && match == MatchKind.NoMatch)
								continue;
						}

						// A Prefix covering the whole name is upgraded, so typing "size" against
						// "size" gives Exact.
						if (match == MatchKind.Prefix && name.Length == filterText.Length)
							match = MatchKind.Exact;
					}

					// Each item contributes one kind bit. FlagMask gathers bits from every item
					// that survived the name and access filters, including items whose kind is
					// disabled, so callers can tell that disabled kinds would have matched.
					int flag = 1 << GetItemBitIndex(i);

					res.FlagMask |= flag;
					if ((o.EnabledFlags & flag) != 0)
					{
						// Exact, Prefix and PrefixIgnoreCase hits count as strong; IsSingleMatch
						// is true only when exactly one enabled item is strong.
						if (match <= MatchKind.PrefixIgnoreCase)
							uniqueMatches++;
						if (match < bestMatch)
						{
							bestMatch = match;
							// MainIndex indexes into the result list, not the suggestion indices;
							// MatchItem.Index carries the suggestion index.
							res.MainIndex = tmp.Count;
						}
						tmp.Add(new MatchItem { Index = i, Kind = match });
					}
				}
				res.IsSingleMatch = uniqueMatches == 1;
				Services.CodeCompletionLog.Log("Found {0} items matching {1} out of {2}, main index = {3}", new object[] { tmp.Count, filterText, num, res.MainIndex });
				res.IsTypedPrefix = (filterText != "") && (bestMatch <= MatchKind.PrefixIgnoreCase);
				res.Items = tmp;

				return res;
			}
		}
		catch (Exception ex)
		{
			Services.CodeCompletionLog.LogException(ex, "while trying to search within a completion list");
			// On failure Items is null, so callers have to check for null before using it.
			return new SearchResult { Options = o, MainIndex = -1 };
		}
	}

	/// <summary>
	/// Overridable measure used by the empty-filter case in Search; by default it measures the
	/// inserted text.
	/// </summary>
	protected virtual int GetFilterTextLength(int suggestionIndex)
	{
		return GetNameLength(GetInsertText(suggestionIndex));
	}

	private static int GetNameLength(string str)
	{
		return TextMetrics.Measure(str);
	}

	public virtual int FilterFlags
	{
		get { return _filterFlags; }
		set { _filterFlags = value; }
	}

	public CommitResult BuildCompletionSet(IVsTextView view, IVsCompletionSet completionSet, Point location, int flags, ImageList images, bool allowFastCompletion)
	{
		// The conversion has to happen before the form is shown, because the form receives the
		// converted location.
		ClientToScreen(view.GetWindowHandle(), ref location);
		SearchResult result = default(SearchResult);
		var preferences = Services.ServiceObject.Settings.CodeCompletion.Preferences;
		try
		{
			int caretLine, caretColumn;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out caretLine, out caretColumn));
			Microsoft.VisualStudio.TextManager.Interop.TextSpan span = GetWordSpan(view, caretLine, caretColumn);

			string typedText;
			// An empty span means the caret is not on a word, so the filter is "" and no text is
			// read.
			if (span.iStartLine == span.iEndLine && span.iStartIndex == span.iEndIndex)
				typedText = "";
			else
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out typedText));

			Services.CodeCompletionLog.Info2(string.Format("Initial filter for ({0},{1})-({2},{3}): '{4}' ({5} characters)", span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, typedText, typedText?.Length));
			// The search uses the user's stored preferences and the current FilterFlags, so the
			// same result can be passed to the form if fast completion does not happen.
			result = Search(new SearchResult.SearchOptions(typedText, preferences.FilterByName, preferences.HideInaccessibleEntries, preferences.PrioritizeNonInherited, preferences.PrioritizeTypeMatch, FilterFlags));

			string completedText;
			// Fast completion requires a unique strong match, permission from the caller, a valid
			// MainIndex, and S_OK from the completion set's commit for that suggestion.
			if ((result.Items != null && result.IsSingleMatch) & allowFastCompletion && result.MainIndex >= 0 && result.MainIndex < result.Items.Count
				&& completionSet.OnCommit(typedText, result.Items[result.MainIndex].Index, 1, 0, out completedText) == VSConstants.S_OK)
			{
				// The committed text replaces exactly the word span found at the caret, on the
				// caret line.
				if (!string.IsNullOrEmpty(completedText))
					view.ReplaceTextOnLine(caretLine, span.iStartIndex, span.iEndIndex - span.iStartIndex, completedText, completedText.Length);

				IVsCompletionSetEx completionSetEx = completionSet as IVsCompletionSetEx;
				if (completionSetEx != null)
					completionSetEx.OnCommitComplete();

				IProcessable processable = completionSet as IProcessable;
				if (processable != null)
					processable.Process();

				// A null result tells the caller the completion was done without opening a form.
				return null;
			}
		}
		catch (Exception ex)
		{
			Services.CodeCompletionLog.LogException(ex, "while trying to perform fast completion");
		}

		Services.CodeCompletionLog.Info2("Showing custom completion form");
		// Reached when fast completion does not apply or has thrown; result may then still be
		// default, with Items null and MainIndex 0.
		return Services.ServiceObject.ProvideSuggestionListForm().ShowSession(view, completionSet, location, flags, this, images, result, FormHeight, FormWidth);
	}

	/// <summary>
	/// Created on first access and reused, so the same preference items and their _lastMatchedFlags
	/// persist for the list's lifetime.
	/// </summary>
	public IEntryCatalog Settings
	{
		get
		{
			if (_settings == null)
				_settings = new CompletionPreferences(this);
			return _settings;
		}
	}

	/// <summary>
	/// Finds the identifier around a position, defaulting to the caret when either coordinate is
	/// -1.
	/// </summary>
	public static Microsoft.VisualStudio.TextManager.Interop.TextSpan GetWordSpan(IVsTextView view, int utcChangeStartLine = -1, int utcChangeStartIndex = -1)
	{
		if (utcChangeStartLine == -1 || utcChangeStartIndex == -1)
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetCaretPos(out utcChangeStartLine, out utcChangeStartIndex));

		// GetWordExtent fills a caller-supplied array, so a one-element array receives the span.
		Microsoft.VisualStudio.TextManager.Interop.TextSpan[] wordTextSpanContainer = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
		// The editor's word extent is accepted only if it ends at or after the position and on the
		// same line; otherwise the line is scanned by hand.
		if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetWordExtent(utcChangeStartLine, utcChangeStartIndex, 1, wordTextSpanContainer))
				&& wordTextSpanContainer[0].iEndIndex >= utcChangeStartIndex && wordTextSpanContainer[0].iEndLine == utcChangeStartLine)
			return wordTextSpanContainer[0];

		// At column 0 there is nothing before the caret, so an empty span on that line is returned
		// without reading the buffer.
		if (utcChangeStartIndex == 0)
			return new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = utcChangeStartLine, iEndLine = utcChangeStartLine };

		IVsTextLines buffer;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));

		int lineLength;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(utcChangeStartLine, out lineLength));

		string bufferText;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.GetTextStream(utcChangeStartLine, 0, utcChangeStartLine, lineLength, out bufferText));
		if (bufferText == null)
			throw new Exception("GetTextStream() returned an empty result");

		if (bufferText.Length < utcChangeStartIndex)
			utcChangeStartIndex = bufferText.Length;	// happens when trailing spaces are stripped (e.g. when running autoformat)

		// Starts as an empty span at the position and grows over identifier characters in both
		// directions. For example, in "foo.bar" with the position at 7, the start walks back to 4
		// and the end stays at 7, giving "bar".
		Microsoft.VisualStudio.TextManager.Interop.TextSpan suggestionSpan = new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = utcChangeStartLine, iEndLine = utcChangeStartLine, iStartIndex = utcChangeStartIndex, iEndIndex = utcChangeStartIndex };
		while (suggestionSpan.iStartIndex > 0 && CharClassifier.IsIdentifierChar(bufferText[suggestionSpan.iStartIndex - 1]))
			suggestionSpan.iStartIndex--;

		while (suggestionSpan.iEndIndex < bufferText.Length && CharClassifier.IsIdentifierChar(bufferText[suggestionSpan.iEndIndex]))
			suggestionSpan.iEndIndex++;

		return suggestionSpan;
	}

	/// <summary>
	/// Returns the position just after the inserted text, which is also where the caret is left.
	/// </summary>
	public SourceCoordinates ReplaceCurrentWord(IVsTextView view, string str, bool onlyBeforeCaret = false, bool moveCaret = false)
	{
		Microsoft.VisualStudio.TextManager.Interop.TextSpan span = GetWordSpan(view);
		int caretLine, caretColumn;
		// With onlyBeforeCaret, the part of the word after the caret is kept: the span is cut at
		// the caret, and moveCaret then appends a space to the inserted text.
		if (onlyBeforeCaret && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretColumn))
			&& caretLine == span.iStartLine && caretLine == span.iEndLine && caretColumn < span.iEndIndex)
		{
			span.iEndIndex = caretColumn;
			if (moveCaret)
				str = str + " ";
		}

		if (TreatOnCommitAsEditingHandler)
		{
			IVsTextLines buffer;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out buffer)))
			{
				// The BSTR is freed before the HRESULT is checked, so it is released even when
				// ReplaceLines fails.
				IntPtr bstr = Marshal.StringToBSTR(str);
				Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pNewTextSpan = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
				int hr = buffer.ReplaceLines(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, bstr, str.Length, pNewTextSpan);
				Marshal.FreeBSTR(bstr);

				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(hr);
			}
		}
		else
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(span.iStartLine, span.iStartIndex, span.iEndIndex- span.iStartIndex, str, str.Length));

		// For a span starting at 4 and the text "bar_x", the caret ends at column 9.
		SourceCoordinates pos = new SourceCoordinates(span.iStartLine, span.iStartIndex + str.Length);
		view.SetCaretPos(pos.Line, pos.CharOffset);
		return pos;
	}

	public virtual bool TryComplete(IVsTextView view, string currentText, int startLine, int startIndex, char commitChar, out string newText)
	{
		newText = null;
		return false;
	}

	protected void HandleTypedChar(IVsTextView view, char ch)
	{
		// In buffer-edit mode, ordinary characters are inserted at the caret directly; backspace
		// and tab always go through editor commands.
		if (TreatOnCommitAsEditingHandler && ch != '\b' && ch != '\t')
		{
			IVsTextLines buffer;
			int caretLine, caretIndex;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetBuffer(out buffer)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(view.GetCaretPos(out caretLine, out caretIndex)))
			{
				IntPtr bstr = Marshal.StringToBSTR( new string(ch, 1));
				Microsoft.VisualStudio.TextManager.Interop.TextSpan[] pNewTextSpan = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
				int hr = buffer.ReplaceLines(caretLine, caretIndex, caretLine, caretIndex, bstr, 1, pNewTextSpan);
				Marshal.FreeBSTR(bstr);

				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(hr);
			}
		}
		else
		{

			Guid guidStandardCommandSet = VsMenus.guidStandardCommandSet2K;
			// A temporary filter is added to the view so that commands can be sent to the next
			// command target in the view's chain. Disposing the filter removes it again.
			using (var iface = new CommandFilter(view))
			{
				switch (ch)
				{
					case '\b':
						iface.Exec(ref guidStandardCommandSet, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
						break;
					case '\t':
						iface.Exec(ref guidStandardCommandSet, (uint)VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
						break;
					default:
						using (var vi = new NativeVariantBuffer())
						{
							// TYPECHAR expects the character as a VARIANT in native memory, which
							// the buffer owns and releases on dispose.
							Marshal.GetNativeVariantForObject(ch, vi.Handle);
							iface.Exec(ref guidStandardCommandSet, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, vi.Handle, IntPtr.Zero);
						}
						break;
				}
			}
		}
	}

	public virtual Image GetItemImage(int suggestionIndex)
	{
		return null;
	}

	internal EngineLogger.ILogScope Logger => Services.CodeCompletionLog;

	public CppLanguageServiceObject LanguageService => Services.ServiceObject;

	/// <summary>
	/// Defaults to the length of the description string.
	/// </summary>
	public virtual int GetItemLength(int suggestionIndex)
	{
		return GetDescription(suggestionIndex).Length;
	}

	/// <summary>
	/// null is returned by default, which leaves the commit decision to the caller.
	/// </summary>
	public virtual bool? ShouldCommit(string currentText, int suggestionIndex, char ch)
	{
		return null;
	}

	public void Dispose() { }

	public virtual TextPair GetCurrentEntry()
	{
		return default(TextPair);
	}

	public virtual void ApplyText(string committedText, string selectedSuggestionText)
	{
	}

	/// <summary>
	/// Exposes the code-completion setting toggles and the per-kind filter bits as a catalog of
	/// items for the suggestion form.
	/// </summary>
	private class CompletionPreferences : IEntryCatalog
	{
		private readonly CompletionListBase _owner;
		private readonly IColorItem[] _options;
		private NameFilterItem[] _nameFilters;
		/// <summary>
		/// Starts at -1, so every kind filter counts as last selected until FindEntry runs.
		/// </summary>
		private int _lastMatchedFlags = -1;
		private Dictionary<string, IColorItem> _itemsByText = new Dictionary<string, IColorItem>();

		public CompletionPreferences(CompletionListBase owner)
		{
			_owner = owner;
			_options = new IColorItem[]
			{
				new SettingOption(_owner, "suggestion popup when typing", 'q', _owner.LanguageService.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Event),
					s => s.CodeCompletion.SuggestNamesWhileTyping, (s, v) => s.CodeCompletion.SuggestNamesWhileTyping = v),
				new SettingOption(_owner, "non-inherited members first", 'i', _owner.LanguageService.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.UpOrange),
					s => s.CodeCompletion.Preferences.PrioritizeNonInherited, (s, v) => s.CodeCompletion.Preferences.PrioritizeNonInherited = v),
				new SettingOption(_owner, "compatible items", 'z', _owner.LanguageService.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.GreenLED),
					s => s.CodeCompletion.Preferences.PrioritizeTypeMatch, (s, v) => s.CodeCompletion.Preferences.PrioritizeTypeMatch = v),
				new SettingOption(_owner, "items matching typed text", 'h', _owner.LanguageService.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Filter),
					s => s.CodeCompletion.Preferences.FilterByName, (s, v) => s.CodeCompletion.Preferences.FilterByName = v),
				new SettingOption(_owner, "accessible items", 'a', _owner.LanguageService.MapCustomImageIndex(CppLanguageServiceObject.CustomImageIndex.Lock),
					s => s.CodeCompletion.Preferences.HideInaccessibleEntries, (s, v) => s.CodeCompletion.Preferences.HideInaccessibleEntries = v),
			};

			// One filter item is created per kind bit from 0 to FilterFlagCount-1. All items are
			// indexed by display text, and a later item with the same text replaces an earlier one
			// in the lookup.
			_nameFilters = Enumerable.Range(0, owner.FilterFlagCount).Select(bit => new NameFilterItem(this, bit)).ToArray();
			foreach (IColorItem item in _options.Concat(_nameFilters))
				_itemsByText[item.DisplayText] = item;
		}

		/// <summary>
		/// Every setting toggle is always listed, but kind filters are listed only when their bit
		/// appeared in the last search's FlagMask.
		/// </summary>
		public IEnumerable<IColorItem> Entries => _options.Concat(_nameFilters.Where(item => item.IsLastSelected).Cast<IColorItem>());

		public global::SearchResult FindEntry(string text)
		{
			var preferences = _owner.LanguageService.Settings.CodeCompletion.Preferences;
			SearchResult.SearchOptions options = new SearchResult.SearchOptions(text, preferences.FilterByName, preferences.HideInaccessibleEntries, preferences.PrioritizeNonInherited, preferences.PrioritizeTypeMatch, _owner.FilterFlags);
			SearchResult result = _owner.Search(options);
			// If the enabled kinds hide every match but some kind did match, the search is retried
			// with EnabledFlags 0, which Search widens to all kinds.
			if (result.Items.Count == 0 && _owner.FilterFlags != 0 && result.FlagMask != 0)
			{
				options.EnabledFlags = 0;
				result = _owner.Search(options);
			}

			// The recorded mask controls which kind filters Entries shows next.
			_lastMatchedFlags = result.FlagMask;
			return new global::SearchResult
			{
				// MatchIndices lists suggestion indices. EndOffset holds the position in the
				// result list, and StartOffset holds the suggestion index of the main item, or -1
				// when there is none.
				MatchIndices = DataExtensions.ArraySelect(result.Items, item => item.Index),
				EndOffset = result.MainIndex,
				StartOffset = result.MainIndex < 0 ? -1 : DataExtensions.TryGet(result.Items, result.MainIndex).Index,
				IsMatch = result.IsTypedPrefix,
			};
		}

		public void Navigate(string text, bool enabled)
		{
			IColorItem item;
			// A null text is looked up as ""; text with no matching item is ignored.
			if (_itemsByText.TryGetValue(text ?? "", out item))
				item.IsEnabled = enabled;
		}

		/// <summary>
		/// A boolean setting reached through getter and setter delegates applied to the language
		/// service settings.
		/// </summary>
		private class SettingOption : IColorItem
		{
			private CompletionListBase _owner;
			private Func<CppLanguageServiceSettings, bool> _getter;
			private Action<CppLanguageServiceSettings, bool> _setter;
			private readonly int _order;
			private readonly string _displayText;
			private object _tag;
			private readonly char _shortcut;

			public SettingOption(CompletionListBase owner, string displayText, char shortcut, int order, Func<CppLanguageServiceSettings, bool> getter, Action<CppLanguageServiceSettings, bool> setter)
			{
				_owner = owner;
				_order = order;
				_displayText = displayText;
				_shortcut = shortcut;
				_getter = getter;
				_setter = setter;
			}

			public int Order => _order;

			public string DisplayText => _displayText;

			public bool IsEnabled
			{
				get { return _getter(_owner.LanguageService.Settings); }
				// Unchanged values are ignored, so settings are saved only on an actual change.
				set
				{
					if (value == _getter(_owner.LanguageService.Settings))
						return;
					_setter(_owner.LanguageService.Settings, value);
					_owner.LanguageService.Settings.Save();
				}
			}

			public object Tag
			{
				get { return _tag; }
				set { _tag = value; }
			}

			public char Shortcut => _shortcut;
		}

		/// <summary>
		/// A toggle for a single kind bit in the owner's FilterFlags; its order, display text and
		/// shortcut come from CppCompletionSet.GetKindDetails.
		/// </summary>
		private class NameFilterItem : IColorItem
		{
			private CompletionPreferences _catalog;
			private int _bit;
			private readonly int _order;
			private readonly string _displayText;
			private readonly char _shortcut;
			private object _tag;

			public NameFilterItem(CompletionPreferences catalog, int bit)
			{
				_catalog = catalog;
				_bit = bit;
				int order;
				string displayText;
				char shortcut;
				CppCompletionSet.GetKindDetails(_bit, out order, out displayText, out shortcut);
				_order = order;
				_displayText = displayText;
				_shortcut = shortcut;
			}

			public int Order => _order;

			public string DisplayText => _displayText;

			public char Shortcut => _shortcut;

			public bool IsEnabled
			{
				get { return (_catalog._owner.FilterFlags & 1 << _bit) != 0; }
				set
				{
					// Setting the current state again leaves FilterFlags untouched.
					if (value == IsEnabled)
						return;
					if (value)
						_catalog._owner.FilterFlags |= 1 << _bit;
					else
						_catalog._owner.FilterFlags &= ~(1 << _bit);
				}
			}

			public object Tag
			{
				get { return _tag; }
				set { _tag = value; }
			}

			/// <summary>
			/// True when the last FindEntry saw at least one item of this kind.
			/// </summary>
			public bool IsLastSelected => (_catalog._lastMatchedFlags & 1 << _bit) != 0;
		}
	}

	/// <summary>
	/// Registers itself on a view's command chain and forwards every call to the target that came
	/// after it.
	/// </summary>
	private class CommandFilter : IOleCommandTarget, IDisposable
	{
		private IOleCommandTarget _next;
		private IVsTextView _view;

		public CommandFilter(IVsTextView view)
		{
			_view = view;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out _next));
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			// The GUID is copied before being passed on by reference, so the next target cannot
			// change the caller's variable.
			Guid cmdGroup = pguidCmdGroup;
			return _next.Exec(ref cmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			Guid cmdGroup = pguidCmdGroup;
			return _next.QueryStatus(ref cmdGroup, cCmds, prgCmds, pCmdText);
		}

		/// <summary>
		/// Unregisters once only; _next is cleared so that a second Dispose does nothing.
		/// </summary>
		public void Dispose()
		{
			if (_next != null)
			{
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(_view.RemoveCommandFilter(this));
				_next = null;
			}
		}
	}

	/// <summary>
	/// MainIndex is a position in Items, or -1 when there is no best match. FlagMask gathers the
	/// kind bits of items that passed the name and access filters.
	/// </summary>
	public struct SearchResult
	{
		public SearchOptions Options;
		public List<MatchItem> Items;
		public int MainIndex;
		public bool IsSingleMatch;
		public bool IsTypedPrefix;
		public int FlagMask;

		public struct SearchOptions
		{
			public string Text;
			public bool FilterByName;
			public bool HideInaccessible;
			public bool PrioritizeNonInherited;
			public bool PrioritizeTypeMatch;
			/// <summary>
			/// Bitmask of allowed kinds; Search replaces 0 with -1, which enables all bits.
			/// </summary>
			public int EnabledFlags;

			public SearchOptions(string text, bool filterByName, bool hideInaccessible, bool prioritizeNonInherited, bool prioritizeTypeMatch, int enabledFlags)
			{
				Text = text;
				FilterByName = filterByName;
				HideInaccessible = hideInaccessible;
				PrioritizeNonInherited = prioritizeNonInherited;
				PrioritizeTypeMatch = prioritizeTypeMatch;
				EnabledFlags = enabledFlags;
			}
		}
	}

	/// <summary>
	/// Lower values are better; Search picks the best item with &lt; and counts strong matches with
	/// &lt;= PrefixIgnoreCase. Exact and Identical share the value 0.
	/// </summary>
	public enum MatchKind
	{
		Exact = 0,
		Identical = 0,
		Prefix = 1,
		PrefixIgnoreCase = 2,
		Infix = 3,
		InfixIgnoreCase = 4,
		Subsequence = 5,
		SubsequenceIgnoreCase = 6,
		NoMatch = 7,
	}

	public struct MatchItem
	{
		/// <summary>
		/// Index is the suggestion index passed to the abstract accessors, not a position in the
		/// result list.
		/// </summary>
		public int Index;
		public MatchKind Kind;
	}
}
