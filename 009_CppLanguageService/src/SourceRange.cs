using System;
using ZalmeZa;

/// <summary>
/// A span of source text between two 0-based points; the end is exclusive. A range whose ends are
/// not both valid stands for "no range".
/// </summary>
public struct SourceRange : IEquatable<SourceRange>
{
	public SourceCoordinates Start;
	public SourceCoordinates End;

	public SourceRange(SourceCoordinates start, SourceCoordinates end)
	{
		Start = start;
		End = end;
	}

	/// <summary>
	/// The range that covers nothing; IsValid() is false for it.
	/// </summary>
	public static readonly SourceRange Invalid = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);

	/// <summary>
	/// Returned where no range could be found; the same value as Invalid.
	/// </summary>
	public static readonly SourceRange Empty = Invalid;

	/// <summary>
	/// An empty range that starts and ends at one point (an insertion point).
	/// </summary>
	public static SourceRange FromPoint(SourceCoordinates point)
	{
		return new SourceRange(point, point);
	}

	public static SourceRange FromBounds(int startLine, int startChar, int endLine, int endChar)
	{
		return new SourceRange(new SourceCoordinates(startLine, startChar), new SourceCoordinates(endLine, endChar));
	}

	/// <summary>The start of the range, under the name that line lookups use.</summary>
	public SourceCoordinates LineStartOffset => Start;
	/// <summary>The (exclusive) end of the range, under the name that line lookups use.</summary>
	public SourceCoordinates LineEndOffset => End;

	public bool IsValid()
	{
		return Start.Valid && End.Valid;
	}

	/// <summary>
	/// True when the point lies between the ends, both ends included, so a caret right after the
	/// last character still counts as inside.
	/// </summary>
	public bool Contains(SourceCoordinates point)
	{
		return IsValid() && point >= Start && point <= End;
	}

	/// <summary>
	/// The distance from Start to End, so that Start + GetLength() == End.
	/// </summary>
	public TextDelta GetLength()
	{
		return End - Start;
	}

	public SourceCoordinates StartSourceCoordinates { get { return Start; } }
	public SourceCoordinates EndSourceCoordinates { get { return End; } }

	public bool Equals(SourceRange other)
	{
		return Start == other.Start && End == other.End;
	}

	public override bool Equals(object obj)
	{
		return obj is SourceRange && Equals((SourceRange)obj);
	}

	public override int GetHashCode()
	{
		return Start.GetHashCode() * 31 ^ End.GetHashCode();
	}

	public override string ToString()
	{
		return IsValid() ? Start.ShortForm + "-" + End.ShortForm : "(invalid)";
	}
}
