/// <summary>
/// Difference of two positions: a number of lines and a character offset.
/// </summary>
public struct TextDelta
{
    public TextDelta(int lines, int chars) { this.Lines = lines; this.Chars = chars; }
    public int Lines, Chars;
    /// <summary>
    /// Composes moves in order: {1 line, char 5} then {0 lines, 3 chars} gives {1, 8}, while {1
    /// line, char 5} then {2 lines, char 7} gives {3, 7}.
    /// </summary>
    public static TextDelta Add(TextDelta left, TextDelta right)
    {
        if (right.Lines == 0)
            return new TextDelta { Lines = left.Lines, Chars = left.Chars + right.Chars };
        return new TextDelta { Lines = left.Lines + right.Lines, Chars = right.Chars };
    }
    /// <summary>
    /// When Lines is nonzero, Chars is an absolute column, hence "character".
    /// </summary>
    public override string ToString()
    {
        if (Lines == 0)
            return string.Format("{0}{1} chars", Chars > 0 ? "+" : "", Chars);
        return string.Format("{0}{1} lines, character {2}", this.Lines > 0 ? "+" : "", Lines, Chars);
    }
    public bool IsZero { get { return Lines == 0 && Chars == 0; } }
}
