/*
 * Builds the displayed document from the full GDB log according to the view filter and, when
 * search filtering is on, keeps only command blocks that match. AppendLineToDocument fills Buffer
 * and EffectiveLines together, and every rebuild clears both and replays AllLines through it while
 * its callers hold _SyncContext.
 */
using System;

namespace VisualGDB.Add_In
{
    public partial class GDBConsoleTextBox
    {
        GDBConsoleViewFilter _ViewMode;

        /// <summary>
        /// Specifies which lines to display in the Full GDB Console window.
        /// </summary>
        public GDBConsoleViewFilter ViewMode
        {
            get
            {
                return _ViewMode;
            }
            set
            {
                // Rebuilding only on a real change avoids clearing the document and selection when
                // the same mode is set again.
                if (_ViewMode != value)
                {
                    _ViewMode = value;
                    lock (_SyncContext)
                        RebuildUnderlyingDocument();
                }
            }
        }

        /// <summary>
        /// Every mode except RawGDBOutput shows the unescaped text.
        /// </summary>
        bool ShowUnescapedLines { get { return _ViewMode != GDBConsoleViewFilter.RawGDBOutput; } }

        private void RebuildUnderlyingDocument()
        {
            {
                Buffer.Clear();
                EffectiveLines.Clear();
                SetSelection(false, default(TextBuffer.TextPosition));

                if (!string.IsNullOrEmpty(_HighlightedText) && _ShowOnlyMatchingCommands)
                {
                    var oldMode = _ViewMode;

                    // At most two passes: the chosen mode, then AllCommands if the first pass
                    // showed nothing.
                    for (int i = 0; i < 2; i++)
                    {
                        bool[] matchingCommands = new bool[AllLines.Count];

                        int addedLines = 0;
                        int commandLine = -1;

                        for (int j = 0; j < AllLines.Count; j++)
                        {
                            string line = TranslateLineToDocumentLine(AllLines[j]);
                            if (line == null)
                            {
                                commandLine = -1;
                                continue;
                            }

                            // A line with Direction On opens a block, and later lines belong to it
                            // until a hidden line ends it.
                            if (AllLines[j].Direction == ToggleState.On)
                                commandLine = j;

                            // A match marks its own line and the line that opened its block, so
                            // the second pass shows the whole block.
                            if (GetMatches(line, _HighlightedText, _CaseInsensitiveSearch) != null)
                            {
                                matchingCommands[j] = true;
                                if (commandLine != -1)
                                    matchingCommands[commandLine] = true;
                            }
                        }

                        commandLine = -1;
                        for (int j = 0; j < AllLines.Count; j++)
                        {
                            string line = TranslateLineToDocumentLine(AllLines[j]);
                            if (line == null)
                            {
                                commandLine = -1;
                                continue;
                            }

                            if (AllLines[j].Direction == ToggleState.On)
                                commandLine = j;

                            if (j < matchingCommands.Length && (matchingCommands[j] || (commandLine != -1 && matchingCommands[commandLine])))
                            {
                                AppendLineToDocument(AllLines[j]);
                                addedLines++;
                            }
                        }

                        // Example: in UserCommandsOnly, a search matching only internal lines adds
                        // nothing, so the loop retries in AllCommands, which filters no line out;
                        // RawGDBOutput gets no retry.
                        if (addedLines != 0)
                            break;

                        if (_ViewMode == GDBConsoleViewFilter.RawGDBOutput)
                            break;

                        _ViewMode = GDBConsoleViewFilter.AllCommands;
                    }

                    // The mode is restored even when the shown document came from the AllCommands
                    // retry.
                    _ViewMode = oldMode;
                }
                else
                {
                    foreach (GDBLine line in AllLines)
                        AppendLineToDocument(line);
                }

                HandleDocumentChanges(true);    //True forces scrolling to the end
            }
        }


        /// <summary>
        /// Returns null when a line must be hidden, either because the chosen text is null or the
        /// mode rejects it; modes without a case show every line.
        /// </summary>
        private string TranslateLineToDocumentLine(GDBLine line)
        {
            string s = ShowUnescapedLines ? line.UnescapedLine : line.RawLine;
            if(s == null)
                return null;

            switch(_ViewMode)
            {
                case GDBConsoleViewFilter.UserCommandsOnly:
                    if (line.IsInternalCommand)
                        return null;
                    break;

                case GDBConsoleViewFilter.UserCommandsAndErrors:
                    // Internal lines stay only for these three TokenKind values.
                    if (line.IsInternalCommand && line.Type != TokenKind.Whitespace && line.Type != TokenKind.Literal && line.Type != TokenKind.EndOfInput)
                        return null;
                    break;
            }

            return s;
        }

        private void AppendLineToDocument(GDBLine line)
        {
            string s = TranslateLineToDocumentLine(line);
            if (s == null)
                return;

            // Adding to EffectiveLines alongside Buffer lets a document line index look up its
            // GDBLine for coloring and the timing bar.
            EffectiveLines.Add(line);
            Buffer.Append(s);
        }
    }
}
