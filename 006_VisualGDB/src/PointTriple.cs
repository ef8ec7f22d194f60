/*
 * Value types for spans of source text: TextRange pairs two SourceCoordinates, and PointTriple
 * adds an anchor point to a start and end. TextRange.Compare classifies how two ranges lie
 * relative to each other, and Contains and RangeExtensions build on its results.
 */
using ZalmeZa;

public struct TextRange
{
    public TextRange(SourceCoordinates start, SourceCoordinates end) { this.Start = start; this.End = end; }
    public static TextRange FromPoint(SourceCoordinates point) { return new TextRange(point, point); }

    public static TextRange Create(int startLine, int startChar, int endLine, int endChar) { return new TextRange(new SourceCoordinates(startLine, startChar), new SourceCoordinates(endLine, endChar)); }

    public static TextRange CreateSingleLine(int line, int startChar, int endChar) { return new TextRange(new SourceCoordinates(line, startChar), new SourceCoordinates(line, endChar)); }

    public readonly SourceCoordinates Start, End;
    public bool IsValid { get { return this.Start.Valid && this.End.Valid; } }
    public override string ToString() { return string.Format("{0} - {1}", this.Start, this.End); }
    public string DisplayText { get { return this.Start.OneBasedText + " - " + this.End.OneBasedText; } }
    /// <summary>
    /// Half-open: Start is inside and End is not, so an empty range contains no point.
    /// </summary>
    public bool ContainsPosition(SourceCoordinates point) { return point >= this.Start && point < this.End; }

    /// <summary>
    /// Both ends are invalid, so IsValid is false.
    /// </summary>
    public static readonly TextRange Empty = new TextRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);

    public static bool IsEqualTo(TextRange left, TextRange right) { return left.Start == right.Start && left.End == right.End; }

    public static bool IsNotEqualTo(TextRange left, TextRange right) { return left.Start != right.Start || left.End != right.End; }

    /// <summary>
    /// Returns Retry when this strictly covers other, Pause when they are equal, and Skip when this
    /// lies within other. It returns Stop or Start when this is wholly before or after, Resume or
    /// Idle when they only touch at one end, and Abort when they partly overlap.
    /// </summary>
    public StepKind2 Compare(TextRange other)
    {
        int startComparison = this.Start.CompareTo(other.Start), endComparison = this.End.CompareTo(other.End);
        if (startComparison < 0)
        {
            if (endComparison >= 0)
                return StepKind2.Retry;
            int endToStart = this.End.CompareTo(other.Start);
            if (endToStart == 0)
                return StepKind2.Resume;
            if (endToStart < 0)
                return StepKind2.Stop;
            return StepKind2.Abort;
        }
        else if (startComparison == 0)
        {
            if (endComparison == 0)
                return StepKind2.Pause;
            else if (endComparison < 0)
                return StepKind2.Skip;
            else
                return StepKind2.Retry;
        }
        else
        {
            if (endComparison <= 0)
                return StepKind2.Skip;
            int startToEnd = this.Start.CompareTo(other.End);
            if (startToEnd == 0)
                return StepKind2.Idle;
            else if (startToEnd > 0)
                return StepKind2.Start;
            else
                return StepKind2.Abort;
        }
    }

    /// <summary>
    /// True only when this covers other and the two are not equal.
    /// </summary>
    public bool Contains(TextRange other)
    {
        return this.Compare(other) == StepKind2.Retry;
    }

    /// <summary>
    /// Uses SourceCoordinates subtraction, so for multi-line ranges Chars is End's column.
    /// </summary>
    public TextDelta Length { get { return this.End - this.Start; } }
}

public struct PointTriple
{
    public readonly SourceCoordinates Start, End, Anchor;
    public TextRange Range { get { return new TextRange(Start, End); } }
    /// <summary>
    /// Also requires the anchor to be on the same line.
    /// </summary>
    public bool IsSingleLine { get { return Start.Line == End.Line && Start.Line == this.Anchor.Line; } }

    public PointTriple(SourceCoordinates start, SourceCoordinates end, SourceCoordinates anchor) { this.Start = start; this.End = end; this.Anchor = anchor; }
}
