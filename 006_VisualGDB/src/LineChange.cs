/// <summary>
/// An edit that added (Delta above 0) or removed (Delta below 0) lines of a document, starting at
/// the 0-based line LineNumStart; LinesChangedAtLineStart tells that the edit began at the first
/// column of that line, so the line itself moved.
/// </summary>
public struct LineChange
{
    public int LineNumStart;
    public int Delta;
    public bool LinesChangedAtLineStart;

    /// <summary>
    /// Moves a 0-based line number past this edit; a line that the edit removed becomes -1.
    /// </summary>
    public void AdjustLine(ref int line)
    {
        int firstMoved = LinesChangedAtLineStart ? LineNumStart : LineNumStart + 1;
        if (line < firstMoved)
            return;
        if (Delta < 0 && line < firstMoved - Delta)
            line = -1;
        else
            line += Delta;
    }
}
