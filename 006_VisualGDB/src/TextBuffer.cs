using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Lines of text shown by the text controls. It always holds at least one (possibly empty) line;
/// editable buffers derive from it.
/// </summary>
public class TextBuffer : IEnumerable<string>
{
    /// <summary>
    /// A place in the buffer: column within the line and line number, both from 0.
    /// </summary>
    public struct TextPosition
    {
        public int Column;
        public int Line;

        public TextPosition(int column, int line)
        {
            Column = column;
            Line = line;
        }

        /// <summary>
        /// False for the (-1, -1) position that hit tests return off the text.
        /// </summary>
        public bool IsValid => Line >= 0 && Column >= 0;

        /// <summary>The same as Column.</summary>
        public int Character => Column;

        public static bool IsLess(TextPosition left, TextPosition right) => left.Line == right.Line ? left.Column < right.Column : left.Line < right.Line;

        public static bool IsBefore(TextPosition left, TextPosition right) => IsLess(left, right);

        public static bool IsLessOrEqual(TextPosition left, TextPosition right) => !IsLess(right, left);
    }

    public enum EditKind
    {
        Normal,
    }

    protected readonly List<string> Lines = new List<string> { "" };

    public int LineCount => Lines.Count;

    public string GetLine(int line) => Lines[line];

    /// <summary>
    /// The screen column of a character column of a line: each tab reaches the next multiple of
    /// tabWidth. Columns past the end of the line count one each.
    /// </summary>
    public int GetDisplayColumn(int line, int column, int tabWidth)
    {
        string text = line >= 0 && line < Lines.Count ? Lines[line] : "";
        if (tabWidth < 1)
            tabWidth = 1;
        int display = 0;
        for (int i = 0; i < column; i++)
        {
            if (i < text.Length && text[i] == '\t')
                display = (display / tabWidth + 1) * tabWidth;
            else
                display++;
        }
        return display;
    }

    public IEnumerator<string> GetEnumerator() => Lines.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
