using System.Collections.Generic;
using ZalmeZa;

/// <summary>
/// Records the edits made to a document since its over-line annotations were computed, so
/// positions can be mapped between the current text and the text the annotations refer to. An
/// edit replaced the text from a start to an old end by text ending at a new end; a position
/// inside a replaced region maps to the region's start or end, as the boundary asks.
/// </summary>
public class AnnotationRangeTracker
{
	public enum RangeBoundary
	{
		Start,
		End,
	}

	private struct Replacement
	{
		public SourceCoordinates Start, OldEnd, NewEnd;
	}

	private readonly List<Replacement> _Edits = new List<Replacement>();

	/// <summary>Records that the text from start to oldEnd was replaced by text ending at newEnd.</summary>
	public void OnLinesReplaced(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		lock (_Edits)
			_Edits.Add(new Replacement { Start = start, OldEnd = oldEnd, NewEnd = newEnd });
	}

	/// <summary>
	/// Maps a position through the recorded edits: forward from the annotated text to the current
	/// one, or back (forward false) from the current text to the annotated one.
	/// </summary>
	public void AdvanceCoordinates(ref SourceCoordinates position, bool forward, RangeBoundary boundary)
	{
		Replacement[] edits;
		lock (_Edits)
			edits = _Edits.ToArray();

		if (forward)
		{
			for (int i = 0; i < edits.Length; i++)
				position = Map(position, edits[i].Start, edits[i].OldEnd, edits[i].NewEnd, boundary);
		}
		else
		{
			for (int i = edits.Length - 1; i >= 0; i--)
				position = Map(position, edits[i].Start, edits[i].NewEnd, edits[i].OldEnd, boundary);
		}
	}

	/// <summary>Maps a position of the text before a replacement of [start, fromEnd) by [start, toEnd).</summary>
	private static SourceCoordinates Map(SourceCoordinates p, SourceCoordinates start, SourceCoordinates fromEnd, SourceCoordinates toEnd, RangeBoundary boundary)
	{
		if (p.CompareTo(start) < 0)
			return p;
		if (p.CompareTo(fromEnd) >= 0)
		{
			int line = p.Line - fromEnd.Line + toEnd.Line;
			int column = p.Line == fromEnd.Line ? p.CharOffset - fromEnd.CharOffset + toEnd.CharOffset : p.CharOffset;
			return new SourceCoordinates(line, column);
		}
		return boundary == RangeBoundary.Start ? start : toEnd;
	}
}
