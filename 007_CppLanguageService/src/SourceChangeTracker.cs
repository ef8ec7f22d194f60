/*
 * Maps positions between the text as first parsed and the text after later edits. It keeps a
 * linked list of surviving spans of original text. Each span records its original start and
 * length, plus a Shift from the current start of the previous span, or from the origin for the
 * first span. Current positions therefore come from summing shifts along the list. RecordEdit
 * splits, trims or removes spans in current coordinates, FindCurrent maps original to current,
 * FindOriginal maps back, and the range checks test whether a range stays inside one span. Any
 * exception while applying an edit marks the tracker inconsistent, after which every lookup fails
 * or throws.
 */
using System;
using System.Collections.Generic;
using ZalmeZa;

public class SourceChangeTracker
{
	/// <summary>
	/// Set when an edit throws; nothing in this class clears it.
	/// </summary>
	private bool _inconsistent;
	private LinkedList<EditSpan> _spans = new LinkedList<EditSpan>();
	/// <summary>
	/// Separate cursor caches for edits and lookups, so a lookup does not move the cursor an edit
	/// resumes from.
	/// </summary>
	private RangeFinder _editFinder = new RangeFinder();
	private RangeFinder _lookupFinder = new RangeFinder();

	public SourceChangeTracker()
	{
		// One span starting at the origin, with no shift and the Large length, stands for the
		// whole unedited file.
		_spans.AddFirst(new EditSpan() {Shift = PositionDelta.Zero, Start = ParseSession.Origin, Length = PositionDelta.Large});
	}

	/// <summary>
	/// Positions are in current coordinates; the edit replaces the text from start to oldEnd with
	/// text from start to newEnd.
	/// </summary>
	public void RecordEdit(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd) {ApplyEdit(new ParseSession(start), new ParseSession(oldEnd), new ParseSession(newEnd));}

	/// <summary>
	/// True when the range from..to, in current coordinates, touches no surviving span; see
	/// CheckUnchanged.
	/// </summary>
	public bool IsUnchanged(SourceCoordinates from, SourceCoordinates to) {return CheckUnchanged(new ParseSession(from), new ParseSession(to));}

	/// <summary>
	/// Takes the range in original coordinates.
	/// </summary>
	public bool IsRangeUntouched(SourceSpan range) {return CheckRangeUntouched(new ParseSession(range.Start), new ParseSession(range.End));}

	private void ApplyEdit(ParseSession start, ParseSession oldEnd, ParseSession newEnd)
	{
		try
		{
			// The list is about to change, so the lookup cache must restart from the first span.
			_lookupFinder.Reset();
			// Each call throws if its end lies before start, so an edit with an end before its
			// start fails here, before any span changes.
			ParseSession.Subtract(oldEnd, start);
			ParseSession.Subtract(newEnd, start);
			// Finds the last span whose current start is strictly before start, or a null node if
			// the edit begins at or before the first span.
			RangeCursor cursor = _editFinder.SeekForward(_spans, start);
			if (cursor.Node != null && ParseSession.IsAfter(cursor.EndPosition, oldEnd))
			{
				EditSpan head = cursor.Node.Value;
				head.Length = ParseSession.Subtract(start, cursor.Position);
				// Taken before the tail is inserted, so it holds the next span's old current
				// position.
				RangeCursor following = cursor.Node.Next != null ? cursor.Next() : default(RangeCursor);
				PositionDelta consumed = ParseSession.Subtract(oldEnd, cursor.Position);
				EditSpan tail = new EditSpan() {Start = ParseSession.Offset(cursor.Node.Value.Start, consumed), Shift = ParseSession.Subtract(newEnd, cursor.Position), Length = ParseSession.Subtract(cursor.EndPosition, oldEnd)};
				cursor.Node.Value = head;
				LinkedListNode<EditSpan> added = _spans.AddAfter(cursor.Node, tail);
				if (added.Next != null && following.Node != null)
				{
					EditSpan next = added.Next.Value;
					// The next span's shift is now measured from the tail, which starts at newEnd.
					// It keeps its old distance from oldEnd, so it moves by newEnd minus oldEnd.
					next.Shift = ParseSession.Subtract(following.Position, oldEnd);
					added.Next.Value = next;
				}
				return;
			}

			RangeCursor current;
			// The edit starts at or before the first span, so removal begins at the first span and
			// the edit cache is cleared.
			if (cursor.Node == null)
			{
				current = new RangeCursor() {Node = _spans.First, Position = ParseSession.Offset(ParseSession.Origin, _spans.First.Value.Shift)};
				_editFinder.Reset();
			}
			else if (ParseSession.IsAtOrBefore(cursor.EndPosition, start))
				current = cursor.Next();
			else
			{
				// The edit begins inside this span, so the span is cut to end at start; the rest
				// of it lies inside the edited range, because the single-span case returned above.
				EditSpan truncated = cursor.Node.Value;
				truncated.Length = ParseSession.Subtract(start, cursor.Position);
				cursor.Node.Value = truncated;
				current = cursor.Next();
			}

			// Drops every span whose current end is at or before oldEnd, since the edit replaced
			// all of its text.
			while (current.Node != null && ParseSession.IsAtOrBefore(current.EndPosition, oldEnd))
			{
				// The list must keep its last span, so an edit that would consume it throws.
				if (current.Node.Next == null) throw new Exception("Unexpected end of range");
				RangeCursor next = current.Next();
				_spans.Remove(current.Node);
				current = next;
			}

			if (current.Node == null) throw new Exception("Unexpected null range");

			if (ParseSession.IsAtOrAfter(current.Position, oldEnd))
			{
				ParseSession shifted = ParseSession.Offset(newEnd, ParseSession.Subtract(current.Position, oldEnd));
				EditSpan span = current.Node.Value;
				span.Shift = ParseSession.Subtract(shifted, cursor.Position);
				current.Node.Value = span;
			}
			else
			{
				// The edit ends inside this span: its front is cut off, its original start
				// advances by the amount skipped, and it now starts exactly at newEnd.
				PositionDelta skipped = ParseSession.Subtract(oldEnd, current.Position);
				ParseSession previousEnd = current.EndPosition;
				EditSpan span = current.Node.Value;
				span.Length = ParseSession.Subtract(current.EndPosition, oldEnd);
				span.Start = ParseSession.Offset(span.Start, skipped);
				span.Shift = ParseSession.Subtract(newEnd, cursor.Position);
				if (current.Node.Next != null)
				{
					// The next span keeps its old gap after this span's end, so its shift becomes
					// the new length plus that gap.
					PositionDelta gap = ParseSession.Subtract(ParseSession.Offset(current.Position, current.Node.Next.Value.Shift), previousEnd);
					ParseSession nextPosition = ParseSession.Offset(ParseSession.Offset(current.Position, span.Length), gap);
					EditSpan nextSpan = current.Node.Next.Value;
					nextSpan.Shift = ParseSession.Subtract(nextPosition, current.Position);
					current.Node.Next.Value = nextSpan;
				}
				current.Node.Value = span;
			}
		}
		catch
		{
			// Spans may be half updated, so every later lookup refuses to map.
			_inconsistent = true;
			throw;
		}
	}

	public SourceSpan MapRange(SourceSpan range)
	{
		// Only a range inside one surviving span can be mapped as a block; its length is kept and
		// only the start moves.
		if (!IsRangeUntouched(range)) throw new ArgumentException("Failed to map source file range that was interrupted by custom edits");
		SourceCoordinates start = MapPosition(range.Start, MappingMode.Default, true, false);
		if (!start.Valid) throw new Exception("Failed to map edited range");
		return new SourceSpan(start, start + (range.End - range.Start));
	}

	public bool TryMapPosition(ref SourceCoordinates position, bool throwIfInconsistent = true, MappingMode mode = MappingMode.Default)
	{
		// Maps current coordinates back to original ones.
		ParseSession mapped = FindOriginal(new ParseSession(position), throwIfInconsistent, mode);
		if (!mapped.IsValid) return false;
		position = mapped.Coordinates;
		return true;
	}

	public SourceCoordinates MapPosition(SourceCoordinates position, MappingMode mode, bool throwIfInconsistent = true, bool includeEnd = false)
	{
		// Maps original coordinates to current ones; a position in removed text gives an invalid
		// result unless mode is Nearest.
		return FindCurrent(new ParseSession(position), mode, throwIfInconsistent, includeEnd).Coordinates;
	}

	private ParseSession FindOriginal(ParseSession position, bool throwIfInconsistent = true, MappingMode mode = MappingMode.Default)
	{
		if (_inconsistent)
		{
			if (throwIfInconsistent) throw new Exception("Change tracker has an inconsistent state.");
			return ParseSession.Invalid;
		}
		// Starts at the last span whose current start is at or before the position.
		RangeCursor cursor = _lookupFinder.SeekBackward(_spans, position);
		while (true)
		{
			if (cursor.Node == null || ParseSession.IsAfter(cursor.Position, position))
			{
				// The position lies in text added by edits before this span. Nearest gives the
				// original start of this span, or of the first span when no span starts at or
				// before the position.
				if (mode == MappingMode.Nearest) return cursor.Node != null ? cursor.Node.Value.Start : _spans.First.Value.Start;
				return ParseSession.Invalid;
			}
			if (ParseSession.IsAtOrAfter(position, cursor.Position) && ParseSession.IsBefore(position, cursor.EndPosition))
				return ParseSession.Offset(cursor.Node.Value.Start, ParseSession.Subtract(position, cursor.Position));
			if (cursor.Node.Next == null)
			{
				// Past the end of the last span, Nearest clamps to that span's original end.
				if (mode == MappingMode.Nearest) return ParseSession.Offset(cursor.Node.Value.Start, cursor.Node.Value.Length);
				return ParseSession.Invalid;
			}
			cursor = cursor.Next();
		}
	}

	private bool CheckUnchanged(ParseSession from, ParseSession to)
	{
		if (_inconsistent) return false;
		RangeCursor cursor = _lookupFinder.SeekBackward(_spans, from);
		// No span starts at or before from, so the result is true only if to is at or before the
		// first span's current start.
		if (cursor.Node == null)
		{
			LinkedListNode<EditSpan> first = _spans.First;
			return ParseSession.IsAtOrAfter(ParseSession.Offset(default(ParseSession), first.Value.Shift), to);
		}
		RangeCursor next = cursor.Next();
		// True only when from..to lies in the gap after this span's end and before the next span's
		// start, so the range holds no original text.
		if (ParseSession.IsAtOrAfter(from, cursor.EndPosition))
		{
			if (next.Node == null || ParseSession.IsAtOrBefore(to, next.Position)) return true;
		}
		return false;
	}

	private ParseSession FindCurrent(ParseSession position, MappingMode mode, bool throwIfInconsistent = true, bool includeEnd = false)
	{
		if (_inconsistent)
		{
			if (throwIfInconsistent) throw new Exception("Change tracker has an inconsistent state.");
			return ParseSession.Invalid;
		}
		ParseSession mapped = ParseSession.Origin;
		// Spans are walked in order, summing shifts to get each one's current start; this relies
		// on original starts ascending along the list.
		foreach (EditSpan span in _spans)
		{
			mapped = ParseSession.Offset(mapped, span.Shift);
			ParseSession end = ParseSession.Offset(span.Start, span.Length);
			if (ParseSession.IsAtOrAfter(position, span.Start))
			{
				// The span end counts as inside only when includeEnd is set.
				if (ParseSession.IsBefore(position, end) || includeEnd && ParseSession.IsAtOrBefore(position, end))
					return ParseSession.Offset(mapped, ParseSession.Subtract(position, span.Start));
			}
			// The position fell between surviving spans, in removed text; Nearest maps it to the
			// current start of the next span.
			if (ParseSession.IsAfter(span.Start, position))
			{
				if (mode == MappingMode.Nearest) return mapped;
				return ParseSession.Invalid;
			}
		}
		return ParseSession.Invalid;
	}

	private bool CheckRangeUntouched(ParseSession start, ParseSession end)
	{
		if (_inconsistent) return false;
		foreach (EditSpan span in _spans)
		{
			ParseSession spanEnd = ParseSession.Offset(span.Start, span.Length);
			// Untouched means start and end fall in the same span, with end allowed to equal the
			// span's end.
			if (ParseSession.IsAtOrAfter(start, span.Start) && ParseSession.IsBefore(start, spanEnd))
				return ParseSession.IsAtOrBefore(end, spanEnd);
			if (ParseSession.IsAfter(span.Start, start)) return false;
		}
		return false;
	}

	private struct ParseSession
	{
		public readonly SourceCoordinates Coordinates;

		public ParseSession(SourceCoordinates coordinates)
		{
			Coordinates = coordinates;
		}

		public static PositionDelta Subtract(ParseSession left, ParseSession right)
		{
			// Subtraction only goes forward, so a negative difference throws instead of producing
			// a delta.
			if (left.Coordinates < right.Coordinates) throw new InvalidOperationException("Cannot subtract larger position from smaller position");
			return new PositionDelta(left.Coordinates - right.Coordinates);
		}

		public static ParseSession Offset(ParseSession position, PositionDelta delta)
		{
			return new ParseSession(position.Coordinates + delta.Delta);
		}

		public bool IsValid {get {return Coordinates.Valid;}}

		public static bool IsAtOrAfter(ParseSession left, ParseSession right) {return left.Coordinates >= right.Coordinates;}

		public static bool IsAtOrBefore(ParseSession left, ParseSession right) {return left.Coordinates <= right.Coordinates;}

		public static bool IsBefore(ParseSession left, ParseSession right) {return left.Coordinates < right.Coordinates;}

		public static bool IsAfter(ParseSession left, ParseSession right) {return left.Coordinates > right.Coordinates;}

		public override string ToString()
		{
			return Coordinates.ToString();
		}

		public static readonly ParseSession Origin = new ParseSession(new SourceCoordinates(0, 0));
		public static readonly ParseSession Invalid = new ParseSession(SourceCoordinates.Invalid);
	}

	private struct PositionDelta
	{
		public CoordinateOffset Delta;
		public static readonly PositionDelta Zero = new PositionDelta(default(CoordinateOffset));
		public static readonly PositionDelta Large = new PositionDelta(new CoordinateOffset() {Lines = 1073741822});

		public PositionDelta(CoordinateOffset delta)
		{
			Delta = delta;
		}

		public override string ToString()
		{
			return Delta.ToString();
		}
	}

	private struct RangeCursor
	{
		public ParseSession Position;
		public LinkedListNode<EditSpan> Node;

		/// <summary>
		/// Current end of the span; Node must not be null.
		/// </summary>
		public ParseSession EndPosition {get {return ParseSession.Offset(Position, Node.Value.Length);}}

		public RangeCursor Next()
		{
			if (Node == null || Node.Next == null) return default(RangeCursor);
			// The next span's current start is this span's current start plus the next span's
			// shift.
			return new RangeCursor() {Position = ParseSession.Offset(Position, Node.Next.Value.Shift), Node = Node.Next};
		}
	}

	private class RangeFinder
	{
		private RangeCursor _cached;

		public RangeCursor SeekForward(LinkedList<EditSpan> spans, ParseSession position)
		{
			// The cache can only move forward, so it restarts from the first span when empty or
			// already at or past the position.
			if (!_cached.Position.IsValid || _cached.Node == null || ParseSession.IsAtOrAfter(_cached.Position, position))
			{
				_cached.Node = spans.First;
				_cached.Position = ParseSession.Offset(ParseSession.Origin, _cached.Node.Value.Shift);
			}
			while (_cached.Node.Next != null && ParseSession.IsBefore(ParseSession.Offset(_cached.Position, _cached.Node.Next.Value.Shift), position))
			{
				_cached.Node = _cached.Node.Next;
				_cached.Position = ParseSession.Offset(_cached.Position, _cached.Node.Value.Shift);
			}
			// Gives a null cursor when not even the first span starts strictly before the
			// position.
			if (ParseSession.IsAtOrAfter(_cached.Position, position)) return default(RangeCursor);
			return _cached;
		}

		public RangeCursor SeekBackward(LinkedList<EditSpan> spans, ParseSession position)
		{
			if (!_cached.Position.IsValid || _cached.Node == null || ParseSession.IsAfter(_cached.Position, position))
			{
				_cached.Node = spans.First;
				_cached.Position = ParseSession.Offset(ParseSession.Origin, _cached.Node.Value.Shift);
			}
			// Stops at the last span starting at or before the position, where SeekForward
			// requires strictly before.
			while (_cached.Node.Next != null && ParseSession.IsAtOrBefore(ParseSession.Offset(_cached.Position, _cached.Node.Next.Value.Shift), position))
			{
				_cached.Node = _cached.Node.Next;
				_cached.Position = ParseSession.Offset(_cached.Position, _cached.Node.Value.Shift);
			}
			if (ParseSession.IsAfter(_cached.Position, position)) return default(RangeCursor);
			return _cached;
		}

		public void Reset()
		{
			// Clearing the node makes the next seek restart from the first span.
			_cached.Node = null;
		}
	}

	public enum MappingMode
	{
		Default = 0,
		/// <summary>
		/// Nearest returns a nearby surviving position instead of Invalid.
		/// </summary>
		Nearest = 1,
	}

	/// <summary>
	/// Start is in original coordinates, Shift runs from the previous span's current start to this
	/// span's, and Length is the same in both coordinate spaces.
	/// </summary>
	private struct EditSpan
	{
		public ParseSession Start;
		public PositionDelta Shift;
		public PositionDelta Length;
	}
}
