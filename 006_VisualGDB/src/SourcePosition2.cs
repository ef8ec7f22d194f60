/*
 * Pairs source coordinates with an extra character count, and builds positions at the start or the
 * end of a text line segment.
 */
using ZalmeZa;

public struct SourcePosition2
{
	public readonly SourceCoordinates Coordinates;
	int additionalChars;
	public SourcePosition2(SourceCoordinates c, int ofs) { this.Coordinates = c; this.additionalChars = ofs; }
	/// <summary>
	/// A line start is column 0 of the following line, so this takes LineNumber + 1 and keeps the
	/// newline index as the extra count.
	/// </summary>
	internal static SourcePosition2 AtLineStart(SourceText.LineSegment2 s) { return new SourcePosition2(new SourceCoordinates(s.LineNumber + 1, 0), s.NewlineIndex); }
	internal static SourcePosition2 AtLineEnd(SourceText.LineSegment2 s) { return new SourcePosition2(s, (s.Text == null ? 0 : s.Text.Length)); }
	/// <summary>
	/// Only the coordinates move; the extra count is carried over unchanged.
	/// </summary>
	public SourcePosition2 Advance(int count) { return new SourcePosition2(Coordinates.AddChars(count), additionalChars); }
	internal SourcePosition2(SourceText.LineSegment2 s, int addChars) { Coordinates = new SourceCoordinates(s.LineNumber, addChars); additionalChars = s.Start; }
	public bool IsValid { get { return Coordinates.Valid; } }
	/// <summary>The same as Coordinates, under the short name some callers use.</summary>
	public SourceCoordinates g => Coordinates;
	public override string ToString()
	{
		return string.Format("({0}, {1})", Coordinates.Line + 1, Coordinates.CharOffset + 1);
	}
	public static readonly SourcePosition2 Invalid = new SourcePosition2(SourceCoordinates.Invalid, 0);
}
