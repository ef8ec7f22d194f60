using System;

/// <summary>
/// A range of a line given by its start column and length: the expression before "." or "->"
/// that a code completion list was made for.
/// </summary>
[Serializable]
public struct ColumnSpan
{
	public int Offset;
	public int Length;
	bool _Valid;

	public ColumnSpan(SourceRange span)
	{
		Offset = span.Start.CharOffset;
		Length = span.End.Line == span.Start.Line ? span.End.CharOffset - span.Start.CharOffset : 0;
		_Valid = span.End.Line == span.Start.Line && Length > 0;
	}

	/// <summary>True for a range made of a one-line span.</summary>
	public bool IsValid()
	{
		return _Valid;
	}
}
