/*
 * Turns replace requests into undoable actions. ApplyReplace normalizes the endpoints and chooses
 * a single-line InsertTextAction or a multi-line ReplaceRangeAction. Indent and TogglePrefix wrap
 * the line-based actions, and DeleteRange is the low-level deletion that ReplaceRangeAction calls.
 * Every change goes through Do, which runs the action and pushes it onto the undo stack.
 */
using System;

public partial class TextEditor
{
    /// <summary>
    /// On one line, cuts the columns between the points. Across lines, it edits both end lines at
    /// their columns, removes the lines in between and joins the first line with what was the end
    /// line. Afterwards the caret is at beginPoint with no selection.
    /// </summary>
    void DeleteRange(TextBuffer.TextPosition beginPoint, TextBuffer.TextPosition endPoint)
    {
        if (beginPoint.Line == endPoint.Line)
            editor2.ReplaceInLine(beginPoint.Line, beginPoint.Column, endPoint.Column - beginPoint.Column, "", TextBuffer.EditKind.Normal);
        else
        {
            editor2.ReplaceInLine(beginPoint.Line, beginPoint.Column, -1, "", TextBuffer.EditKind.Normal);
            editor2.ReplaceInLine(endPoint.Line, 0, endPoint.Column, "", TextBuffer.EditKind.Normal);

            int linesCount = endPoint.Line - beginPoint.Line - 1;
            if (linesCount != 0)
            {
                editor2.RemoveLines(beginPoint.Line + 1, linesCount);
                endPoint.Line -= linesCount;
            }

            editor2.JoinWithNext(beginPoint.Line);
        }

        MoveCaret(beginPoint, TextBrowserControl.CaretDirection.Unspecified);
        hasSelection = false;
    }

    /// <summary>
    /// Замещает текст указанного блока выделения на новый, если редактор доступен для изменения
    /// </summary>
    public virtual void ReplaceRange(TextBuffer.TextPosition beginPoint, TextBuffer.TextPosition endPoint, bool IsInserted, string NewText)
    {
        // The read-only check lives only here; ApplyReplace itself performs none.
        if (IsReadOnly)
            return;

        ApplyReplace(beginPoint, endPoint, IsInserted, NewText);
    }

    #region protected : void ApplyReplace(TextBuffer.TextPosition beginPoint, TextBuffer.TextPosition endPoint, bool IsInserted, string NewText)
    /// <summary>
    /// Замещает текст указанного блока выделения на новый
    /// </summary>
    /// <param name="beginPoint">Точка начала выделения</param>
    /// <param name="endPoint">Точка окончания выделения</param>
    /// <param name="IsInserted">Если True то обозначает, что символы требуется вставить в позицию начала выделения</param>
    /// <param name="NewText">Новый текст</param>
    protected void ApplyReplace(TextBuffer.TextPosition beginPoint, TextBuffer.TextPosition endPoint, bool IsInserted, string NewText)
    {
        //
        //Для корректной обработки выделения
        //
        if (IsInserted)
            endPoint = beginPoint;

        // Single-line editors drop line breaks from the new text.
        if (SingleLine)
            NewText = NewText.Replace("\r\n", "").Replace("\n", "");

        // Column -1 stands for the end of the line.
        if (beginPoint.Column == -1)
            beginPoint.Column = GetLineText(beginPoint.Line).Length;

        if (endPoint.Column == -1)
            endPoint.Column = GetLineText(endPoint.Line).Length;

        string newTabPrefix, outVal;

        int n;

        // Deleting just the line break at the end of a line also removes the part of the next
        // line's start that matches this line's prefix from GetTabPrefixOfLine. Example: joining
        // "\tfoo" with "\tbar" when that prefix is "\t" moves endPoint to column 1 and gives
        // "\tfoobar".
        if (NewText == ""
            && endPoint.Column == 0
            && endPoint.Line == beginPoint.Line + 1
            && beginPoint.Column == Document.GetLine(beginPoint.Line).Length)
        {
            newTabPrefix = GetTabPrefixOfLine(beginPoint.Line);

            outVal = Document.GetLine(endPoint.Line);

            for (n = 0; n < Math.Min(outVal.Length, newTabPrefix.Length); n++)
                if (outVal[n] != newTabPrefix[n])
                    break;

            endPoint.Column = n;
        }

        // Same line and no line breaks: a single-line action is used, and Min and Abs accept the
        // two columns in either order.
        if (beginPoint.Line == endPoint.Line && NewText.IndexOfAny(new char[] { '\r', '\n' }) == -1)
        {
            Do(new EditAction.InsertTextAction(this, beginPoint.Line, Math.Min(beginPoint.Column, endPoint.Column), Math.Abs(beginPoint.Column - endPoint.Column), NewText));
            return;
        }

        TextBuffer.TextPosition before;
        TextBuffer.TextPosition after;

        // Endpoints are ordered so ReplaceRangeAction always receives before <= after.
        if (IsInserted)
            before = after = beginPoint;
        else if (TextBuffer.TextPosition.IsLessOrEqual(beginPoint, endPoint))
        {
            before = beginPoint;
            after = endPoint;
        }
        else
        {
            before = endPoint;
            after = beginPoint;
        }

        Do(new EditAction.ReplaceRangeAction(this, before, after, NewText, mergeAdjacent));
    }

    /// <summary>
    /// Изменяет отступ выделенных строк на указанное число табуляций
    /// </summary>
    /// <param name="TabCount"></param>
    public void Indent(int TabCount)
    {
        Do(new EditAction.IndentAction(this, TabCount));
    }

    /// <summary>
    /// Returns the index of word when it begins right at the first non-blank character of text,
    /// else -1. Example: ("  // x", "//") gives 2 and ("a //", "//") gives -1. The loop bound also
    /// gives -1 when word cannot fit.
    /// </summary>
    static int FindFirstWordPosition(string text, string word)
    {
        for (int j = 0; j < text.Length - word.Length + 1; j++)
            if (text[j] != ' ' && text[j] != '\t')
                if (text.Substring(j, word.Length) == word)
                    return j;
                else
                    break;

        return -1;
    }

    /// <summary>
    /// Добавляет или удаляет строку комментариев в начале выделенных строк
    /// </summary>
    /// <param name="comment"></param>
    public void TogglePrefix(string comment)
    {
        // Only the topmost line of the caret or selection decides. If that line lacks the prefix,
        // every covered line gets it; otherwise it is removed from each covered line that starts
        // with it.
        int LineIndex = CaretPosition.Line;

        if (HasSelection && SelectionAnchor.Line < LineIndex)
            LineIndex = SelectionAnchor.Line;

        if (FindFirstWordPosition(Document.GetLine(LineIndex), comment) == -1)
        {
            Do(new EditAction.InsertTextInLinesAction(this, comment));
            return;
        }

        Do(new EditAction.RemoveTextFromLinesAction(this, comment));
    }
    #endregion
}
