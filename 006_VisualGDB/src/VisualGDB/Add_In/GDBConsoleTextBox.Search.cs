/*
 * Highlights every occurrence of the search text in the console, moves the selection to matches,
 * and can limit the document to matching command blocks through RebuildUnderlyingDocument.
 * GetLineColoringInfo paints matches with a yellow background over each line's base color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VisualGDB.Add_In
{
    public partial class GDBConsoleTextBox
    {
        string _HighlightedText;
        bool _CaseInsensitiveSearch;
        bool _ShowOnlyMatchingCommands;
        Brush _SearchHighlightBrush = Brushes.Yellow;
        TextBuffer.TextPosition _SearchStartLocation;

        /// <summary>
        /// Search mode is on whenever the text is non-null, even when it is empty.
        /// </summary>
        private bool SearchModeActive { get { return _HighlightedText != null; } }

        public void SetTextToHighlight(string searchedText, bool caseInsensitive, bool showOnlyMatchingCommands)
        {
            // The start location is captured only on entering search mode, so each refined search
            // text is sought again from the same point.
            if (!SearchModeActive)
                _SearchStartLocation = CaretPosition;

            _HighlightedText = searchedText;
            _CaseInsensitiveSearch = caseInsensitive;
            bool oldShowOnlyMatchingCommands = _ShowOnlyMatchingCommands;
            _ShowOnlyMatchingCommands = showOnlyMatchingCommands;

            // Rebuilds when matching-only filtering is turned on, turned off, or stays on with new
            // text; otherwise the document is left alone.
            if (showOnlyMatchingCommands || oldShowOnlyMatchingCommands)
                lock (_SyncContext)
                    RebuildUnderlyingDocument();

            FindText(_SearchStartLocation, searchedText, false, _CaseInsensitiveSearch, true, TextBrowserControl.SearchMode.SelectOnly);

            Redraw();
        }

        public void FindNext(bool searchUp)
        {
            if (string.IsNullOrEmpty(_HighlightedText))
                return;

            FindText(GetSelectionBoundary(!searchUp), _HighlightedText, searchUp, _CaseInsensitiveSearch, true, TextBrowserControl.SearchMode.SelectOnly);
        }

        protected override void OnCursorMoved(TextBuffer.TextPosition oldLocation, TextBuffer.TextPosition newLocation, bool selectionActive, TextBrowserControl.MoveOrigin actionType)
        {
            base.OnCursorMoved(oldLocation, newLocation, selectionActive, actionType);
            // Only user-driven moves set the next search start; programmatic moves leave it where
            // it was.
            if (actionType != TextBrowserControl.MoveOrigin.Programmatic)
                _SearchStartLocation = newLocation;
        }

        struct SearchMatch
        {
            public int Offset;
            public int Length;
        }

        /// <summary>
        /// Finds non-overlapping matches left to right with invariant-culture comparison: "aaaa"
        /// searched for "aa" gives offsets 0 and 2. Returns null rather than an empty list when
        /// nothing matches, including for a null line or an empty pattern.
        /// </summary>
        private static List<SearchMatch> GetMatches(string line, string pattern, bool caseInsensitive)
        {
            List<SearchMatch> result = new List<SearchMatch>();

            if (line != null && !string.IsNullOrEmpty(pattern))
            {
                for (int pos = 0; pos < line.Length; )
                {
                    int index = line.IndexOf(pattern, pos, caseInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
                    if (index == -1)
                        break;

                    result.Add(new SearchMatch {Offset = index, Length = pattern.Length});
                    pos = index + pattern.Length;
                }
            }

            if (result.Count == 0)
                return null;

            return result;
        }

        /// <summary>
        /// Splits a line into spans in the base color, with a highlight background over each match
        /// and a final span to int.MaxValue; "break main" searched for "main" gives [0,6), [6,10)
        /// highlighted and [10,max).
        /// </summary>
        protected override TextBrowserControl.ColoringSpan[] GetLineColoringInfo(int line)
        {
            try
            {
                GDBLine lineObj;
                Brush baseBrush = GetLineBrush(line, out lineObj);
                List<SearchMatch> matches = null;

                // Matches are sought in the same raw or unescaped text that the filter displays,
                // so offsets line up with what is drawn.
                if (lineObj != null && _HighlightedText != null)
                    matches = GetMatches(ShowUnescapedLines ? lineObj.UnescapedLine : lineObj.RawLine, _HighlightedText, _CaseInsensitiveSearch);
          
                if (matches == null)
                {
                    // With no match and no base color, the line gets no coloring info.
                    if (baseBrush == null)
                        return null;
                    else
                        return new TextBrowserControl.ColoringSpan[] { new TextBrowserControl.ColoringSpan { ForegroundBrush = baseBrush, Start = 0, End = int.MaxValue } };
                }
                else
                {
                    int offset = 0;
                    List<TextBrowserControl.ColoringSpan> result = new List<TextBrowserControl.ColoringSpan>();

                    foreach (var match in matches)
                    {
                        // A gap span is added only when text lies between the previous match end
                        // and this match.
                        if (match.Offset > offset)
                            result.Add(new TextBrowserControl.ColoringSpan { ForegroundBrush = baseBrush, Start = offset, End = match.Offset });

                        result.Add(new TextBrowserControl.ColoringSpan { ForegroundBrush = baseBrush, Start = match.Offset, End = match.Offset + match.Length, BackgroundBrush = _SearchHighlightBrush });

                        offset = match.Offset + match.Length;
                    }

                    result.Add(new TextBrowserControl.ColoringSpan { ForegroundBrush = baseBrush, Start = offset, End = int.MaxValue });

                    return result.ToArray();
                }
            }
            catch
            {
                //Never allow an exception to reach the text control, as it would cause it to ignore any further Paint calls
                return null;
            }
        }
    }
}
