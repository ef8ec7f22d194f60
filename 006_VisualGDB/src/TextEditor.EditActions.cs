public partial class TextEditor
{
    /// <summary>
    /// Действие пользователя, которое может быть отменено и повторено
    /// </summary>
    private abstract class EditAction
    {
        /// <summary>
        /// Captured when the action is constructed. Do constructs the action before running Redo,
        /// so RestoreCaret returns caret and selection to where they were before the edit.
        /// </summary>
        protected TextBuffer.TextPosition caret;
        protected TextBuffer.TextPosition anchor;
        /// <summary>
        /// Holds editor.hasSelection at construction.
        /// </summary>
        protected bool wasModified;
        protected bool wasRetained;

        public abstract void Undo(TextEditor editor);
        public abstract void Redo(TextEditor editor);

        /// <summary>
        /// Private, yet reachable from the nested subclasses, since nested types may use their
        /// enclosing type's private members.
        /// </summary>
        private EditAction(TextEditor editor)
        {
            wasRetained = editor.OverwriteMode;
            caret = editor.CaretPosition;
            wasModified = editor.hasSelection;
            anchor = editor.SelectionAnchor;
        }

        protected void RestoreCaret(TextEditor editor)
        {
            editor.SetSelection(wasModified, anchor);
            editor.MoveCaret(caret, TextBrowserControl.CaretDirection.Unspecified);
        }

        /// <summary>
        /// Replaces length characters at column of one line with text. Redo records the removed
        /// characters, and Undo puts them back over the inserted ones, so Undo needs Redo to have
        /// run first. Example: on "abcdef" with column 2, length 2 and text "X", Redo leaves
        /// "abXef" with the caret at column 3; Undo replaces one character at column 2 with "cd".
        /// </summary>
        public class InsertTextAction : EditAction
        {
            private string removedText;
            private string text;
            private int line;
            private int column;
            private int length;

            public InsertTextAction(TextEditor editor, int line, int column, int length, string text) : base(editor)
            {
                this.text = text;
                this.line = line;
                this.length = length;
                this.column = column;
            }

            public override void Undo(TextEditor editor)
            {
                editor.editor2.ReplaceInLine(line, column, text.Length, removedText, TextBuffer.EditKind.Normal);
                editor.OnSingleLineChanged(line, column, text.Length, removedText.Length);
                RestoreCaret(editor);
            }

            public override void Redo(TextEditor editor)
            {
                removedText = editor.editor2.ReplaceInLine(line, column, length, text, TextBuffer.EditKind.Normal);
                editor.OnSingleLineChanged(line, column, removedText.Length, text.Length);
                // The replaced characters were the selection, so none remains.
                editor.hasSelection = false;
                editor.SetCaretColumn(column + text.Length);
                editor.InvalidateLine(line);
                editor.RecalculateLayout();
            }
        }

        /// <summary>
        /// Replaces a range that may span lines. Redo deletes start..end when it is non-empty and
        /// keeps the removed text, then inserts text at start and remembers where the insertion
        /// ended in newEnd. Undo deletes start..newEnd and reinserts the removed text.
        /// </summary>
        public class ReplaceRangeAction : EditAction
        {
            private TextBuffer.TextPosition start;
            private TextBuffer.TextPosition end;
            private TextBuffer.TextPosition newEnd;
            private string removedText;
            private string text;
            private bool merge;

            public ReplaceRangeAction(TextEditor editor, TextBuffer.TextPosition start, TextBuffer.TextPosition end, string text, bool merge) : base(editor)
            {
                this.start = start;
                this.end = end;
                this.text = text;
                this.merge = merge;
            }

            public override void Redo(TextEditor editor)
            {
                TextBuffer.TextPosition position = caret;

                if (TextBuffer.TextPosition.IsLess(start, end))
                {
                    removedText = editor.editor2.GetText(start, end, null);
                    editor.DeleteRange(start, end);
                }

                // Empty text means pure deletion, so the changed range collapses to start.
                if (text != null && text != "")
                {
                    position = editor.editor2.InsertText(start, text, merge);
                    newEnd = position;
                }
                else
                    newEnd = position = start;

                // Reports that start..end has been replaced by start..newEnd.
                editor.OnLinesChanged(start, end, newEnd);
                editor.RecalculateLayout();
                editor.MoveCaret(position, TextBrowserControl.CaretDirection.Unspecified);
                editor.Redraw();
                // From here on, RestoreCaret during Undo restores no selection.
                wasModified = false;
            }

            public override void Undo(TextEditor editor)
            {
                if (TextBuffer.TextPosition.IsLess(start, newEnd))
                    editor.DeleteRange(start, newEnd);

                if (removedText != null && removedText != "")
                    editor.editor2.InsertText(start, removedText, false);

                // Reported with the ends swapped relative to Redo, since start..newEnd is now the
                // replaced region.
                editor.OnLinesChanged(start, newEnd, end);
                RestoreCaret(editor);
            }
        }

        /// <summary>
        /// Changes the indentation of the lines selected at construction by count units. Positive
        /// counts prepend tabs; negative counts strip leading indent and keep the stripped text for
        /// Undo.
        /// </summary>
        public class IndentAction : EditAction
        {
            private int count;
            private TextBrowserControl.LineSpan range;
            private string[] removedPrefixes;

            public IndentAction(TextEditor editor, int count) : base(editor)
            {
                range = editor.SelectedRange;
                this.count = count;
            }

            private void Apply(TextEditor editor, int tabCount)
            {
                if (tabCount > 0)
                {
                    string tabs = new string('\t', tabCount);
                    for (int line = range.Start; line <= range.End; line++)
                    {
                        editor.editor2.ReplaceInLine(line, 0, 0, tabs, TextBuffer.EditKind.Normal);
                        editor.OnSingleLineChanged(line, 0, 0, tabs.Length);
                        editor.InvalidateLine(line);
                        editor.RecalculateLayout();
                    }
                    return;
                }

                if (tabCount < 0)
                {
                    // One saved prefix per line of the range, indexed from range.Start.
                    removedPrefixes = new string[range.Length];
                    for (int line = range.Start; line <= range.End; line++)
                    {
                        // The appended space and tab let the scan step past the real end of the
                        // line; the clamp below keeps them out of the removed prefix.
                        string text = editor.editor2.GetLine(line) + " \t";
                        if (text.Length == 0)
                            continue;

                        int position = 0;
                        // Each unit removed is one tab or up to TabWidth spaces. Example with
                        // TabWidth 4 and tabCount -1: "      x" loses four spaces, and "  x" loses
                        // its two spaces because the scan stops at 'x'.
                        for (int n = 0; n < -tabCount; n++)
                        {
                            if (text[position] == '\t')
                                position++;
                            else
                            {
                                if (text[position] != ' ')
                                    break;

                                for (int space = 0; space < editor.TabWidth; space++)
                                    if (text[++position] != ' ')
                                        break;
                            }
                        }

                        // text.Length - 2 is the real line length, so the sentinel characters are
                        // never counted as removed.
                        if (position >= text.Length - 2)
                            position = text.Length - 2;

                        removedPrefixes[line - range.Start] = editor.editor2.ReplaceInLine(line, 0, position, "", TextBuffer.EditKind.Normal);
                        editor.OnSingleLineChanged(line, 0, position, 0);
                        editor.InvalidateLine(line);
                        editor.RecalculateLayout();
                    }
                }
            }

            public override void Redo(TextEditor editor)
            {
                Apply(editor, count);
            }

            /// <summary>
            /// A removal is undone by reinserting the saved prefixes, and an insertion by stripping
            /// the same number of units again.
            /// </summary>
            public override void Undo(TextEditor editor)
            {
                if (count < 0)
                {
                    for (int line = range.Start; line <= range.End; line++)
                    {
                        editor.editor2.ReplaceInLine(line, 0, 0, removedPrefixes[line - range.Start], TextBuffer.EditKind.Normal);
                        editor.OnSingleLineChanged(line, 0, 0, removedPrefixes[line - range.Start].Length);
                    }
                }
                else
                    Apply(editor, -count);

                RestoreCaret(editor);
            }
        }

        /// <summary>
        /// Prepends text at column 0 of each line the selection covers, or of the caret line when
        /// there is no selection.
        /// </summary>
        public class InsertTextInLinesAction : EditAction
        {
            private string text;
            private int firstLine;
            private int lastLine;

            public InsertTextInLinesAction(TextEditor editor, string text) : base(editor)
            {
                this.text = text;

                if (wasModified)
                {
                    if (caret.Line < anchor.Line)
                    {
                        firstLine = caret.Line;
                        lastLine = anchor.Column == 0 ? anchor.Line - 1 : anchor.Line;
                    }
                    else
                    {
                        firstLine = anchor.Line;
                        lastLine = caret.Column == 0 && caret.Line > anchor.Line ? caret.Line - 1 : caret.Line;
                    }
                }
                else
                    firstLine = lastLine = caret.Line;
            }

            public override void Redo(TextEditor editor)
            {
                for (int line = firstLine; line <= lastLine; line++)
                {
                    editor.editor2.ReplaceInLine(line, 0, 0, text, TextBuffer.EditKind.Normal);
                    editor.OnSingleLineChanged(line, 0, 0, text.Length);
                }
                editor.Redraw();
            }

            /// <summary>
            /// Removes text.Length characters from column 0, relying on the prefix added by Redo
            /// still being there.
            /// </summary>
            public override void Undo(TextEditor editor)
            {
                for (int line = firstLine; line <= lastLine; line++)
                {
                    editor.editor2.ReplaceInLine(line, 0, text.Length, "", TextBuffer.EditKind.Normal);
                    editor.OnSingleLineChanged(line, 0, text.Length, 0);
                }
                RestoreCaret(editor);
            }
        }

        /// <summary>
        /// Removes text where it is the first non-blank content of a covered line, using the same
        /// line-range rule as InsertTextInLinesAction.
        /// </summary>
        public class RemoveTextFromLinesAction : EditAction
        {
            private string text;
            private int firstLine;
            private int lastLine;
            private int[] positions;

            public RemoveTextFromLinesAction(TextEditor editor, string text) : base(editor)
            {
                this.text = text;

                if (wasModified)
                {
                    if (caret.Line < anchor.Line)
                    {
                        firstLine = caret.Line;
                        lastLine = anchor.Column == 0 ? anchor.Line - 1 : anchor.Line;
                    }
                    else
                    {
                        firstLine = anchor.Line;
                        lastLine = caret.Column == 0 && caret.Line > anchor.Line ? caret.Line - 1 : caret.Line;
                    }
                }
                else
                    firstLine = lastLine = caret.Line;
            }

            public override void Redo(TextEditor editor)
            {
                // Positions are recomputed on each Redo; -1 marks lines that did not start with
                // text and are left unchanged.
                positions = new int[lastLine - firstLine + 1];
                for (int line = firstLine; line <= lastLine; line++)
                {
                    int position = FindFirstWordPosition(editor.Document.GetLine(line), text);
                    positions[line - firstLine] = position;
                    if (position != -1)
                    {
                        editor.editor2.ReplaceInLine(line, position, text.Length, "", TextBuffer.EditKind.Normal);
                        editor.OnSingleLineChanged(line, position, text.Length, 0);
                    }
                }
                editor.Redraw();
            }

            /// <summary>
            /// Reinserts text at the recorded columns, skipping lines marked -1.
            /// </summary>
            public override void Undo(TextEditor editor)
            {
                for (int line = firstLine; line <= lastLine; line++)
                {
                    if (positions[line - firstLine] == -1)
                        continue;

                    editor.editor2.ReplaceInLine(line, positions[line - firstLine], 0, text, TextBuffer.EditKind.Normal);
                    editor.OnSingleLineChanged(line, positions[line - firstLine], 0, text.Length);
                }
                RestoreCaret(editor);
            }
        }
    }
}
