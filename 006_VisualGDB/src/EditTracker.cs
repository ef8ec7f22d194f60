/*
 * Maps positions between an original document and its edited form using an ordered linked list of
 * unchanged runs. Each Segment holds a run's original start and length, plus its edited start as
 * an offset from the previous run; text between runs is new. Replace splits, trims or drops runs
 * and re-bases the next run's offset, so each edit must be reported in current edited coordinates,
 * in order. MapPoint, MapRange and IsRangeUnchanged take original coordinates and sum offsets from
 * the head, while TryMapPoint and IsUnchanged take edited ones through a cached cursor. A failed
 * Replace flags the tracker inconsistent for good.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Represents a change layer on top of unchanged document ranges.
/// </summary>
public class EditTracker
{
    /// <summary>
    /// Represents a single position in the source document
    /// </summary>
    private struct Position
    {
        public Position(ZalmeZa.SourceCoordinates coordinates)
        {
            this.Coordinates = coordinates;
        }

        public static readonly Position Origin = new Position(new ZalmeZa.SourceCoordinates(0, 0));
        public readonly ZalmeZa.SourceCoordinates Coordinates;

        /// <summary>
        /// Calculates the distance between two source coordinates
        /// </summary>
        public static Distance Subtract(Position left, Position right)
        {
            // Throws when left precedes right; ApplyReplace also calls it only to reject an end
            // that lies before start.
            if (left.Coordinates < right.Coordinates)
                throw new InvalidOperationException("Cannot subtract larger position from smaller position");

            return new Distance(left.Coordinates - right.Coordinates);
        }
        public static Position Add(Position position, Distance distance) { return new Position(position.Coordinates + distance.Delta); }
        public bool IsValid { get { return Coordinates.Valid; } }
        public static bool IsGreaterOrEqual(Position left, Position right) { return left.Coordinates >= right.Coordinates; }
        public static bool IsLessOrEqual(Position left, Position right) { return left.Coordinates <= right.Coordinates; }
        public static bool IsLessThan(Position left, Position right) { return left.Coordinates < right.Coordinates; }
        public static bool IsGreaterThan(Position left, Position right) { return left.Coordinates > right.Coordinates; }
        public override string ToString() { return Coordinates.ToString(); }
        public static readonly Position Invalid = new Position(ZalmeZa.SourceCoordinates.Invalid);
    }
    private struct Distance
    {
        public TextDelta Delta;
        public Distance(TextDelta delta) { this.Delta = delta; }
        public static readonly Distance Zero = new Distance();
        public override string ToString() { return Delta.ToString(); }
        public static readonly Distance Max = new Distance(new TextDelta() { Lines = 1073741822 });
    }
    private struct RangeCursor
    {
        /// <summary>
        /// Origin is the edited position where Node's run starts, summed from the head; a null Node
        /// means no run was found.
        /// </summary>
        public Position Origin; public System.Collections.Generic.LinkedListNode<Segment> Node;
        public Position End { get { return Position.Add(Origin, Node.Value.OriginalLength); } }
        /// <summary>
        /// The next run's EditedLength is measured from this run's edited start; past the tail this
        /// yields an empty cursor.
        /// </summary>
        public RangeCursor Next() { if (Node == null) return new RangeCursor(); if (Node.Next == null) return new RangeCursor(); return new RangeCursor { Origin = Position.Add(Origin, Node.Next.Value.EditedLength), Node = Node.Next }; }
    }
    private struct Segment
    {
        public Position Start;
        /// <summary>
        /// EditedLength is the offset to this run's edited start from the previous run's edited
        /// start, or from (0, 0) for the first run. OriginalLength is the run's length, equal in
        /// both documents.
        /// </summary>
        public Distance EditedLength, OriginalLength;
    }

    /// <summary>
    /// Set when ApplyReplace throws and never cleared; afterwards lookups return false or Invalid,
    /// or throw.
    /// </summary>
    private bool isInconsistent;
    /// <summary>
    /// ApplyReplace never removes the tail node, so First stays non-null for every lookup.
    /// </summary>
    LinkedList<Segment> segments = new LinkedList<Segment>();
    RangeLocator forwardLocator = new RangeLocator();
    RangeLocator backwardLocator = new RangeLocator();

    public EditTracker()
    {
        segments.AddFirst(new Segment { EditedLength = Distance.Zero, Start = Position.Origin, OriginalLength = Distance.Max });
    }
    /// <summary>
    /// All positions are in the edited document as it stands before this edit: start to oldEnd is
    /// replaced, and the new text ends at newEnd.
    /// </summary>
    public void Replace(ZalmeZa.SourceCoordinates start, ZalmeZa.SourceCoordinates oldEnd, ZalmeZa.SourceCoordinates newEnd)
    {
        ApplyReplace(new Position(start), new Position(oldEnd), new Position(newEnd));
    }

    public bool IsUnchanged(ZalmeZa.SourceCoordinates start, ZalmeZa.SourceCoordinates end)
    {
        return IsUnchangedCore(new Position(start), new Position(end));
    }
    
    public bool IsRangeUnchanged(TextRange range)
    {
        return IsRangeUnchangedCore(new Position(range.Start), new Position(range.End));
    }
    
    private void ApplyReplace(Position start, Position oldEnd, Position newEnd)
    {
        try
        {
            // The edit can remove or move the node that the cached query cursor points at.
            backwardLocator.Reset();

            // Both ends must not precede the start
            Position.Subtract(oldEnd, start);
            Position.Subtract(newEnd, start);

            // op is the last run whose edited start is strictly before start; it is empty when
            // start is at or before the first run's start.
            var op = forwardLocator.LocateForward(segments, start);
            // The edit lies inside op's run, which is split around it. On a fresh tracker,
            // replacing (2, 4)-(2, 9) with text ending at (3, 1) adds a run starting at original
            // (2, 9) with EditedLength {3 lines, char 1}, so original (2, 12) maps to (3, 4).
            if (op.Node != null && Position.IsGreaterThan(op.End, oldEnd))
            {
                // cur is a struct copy, so op.End below still gives the pre-split end until cur is
                // stored back.
                var cur = op.Node.Value;
                cur.OriginalLength = Position.Subtract(start, op.Origin);
                var nextUnchanged = op.Node.Next != null ? op.Next() : new RangeCursor();
                var lenBeyondNext = Position.Subtract(oldEnd, op.Origin);
                // The tail piece starts at oldEnd's original position, appears at newEnd, and
                // keeps the rest of the run after oldEnd.
                var addedAfter = new Segment {
                    Start = Position.Add(op.Node.Value.Start, lenBeyondNext), EditedLength = Position.Subtract(newEnd, op.Origin), OriginalLength = Position.Subtract(op.End, oldEnd)
                };

                op.Node.Value = cur;
                var nextP = segments.AddAfter(op.Node, addedAfter);

                if (nextP.Next != null && nextUnchanged.Node != null) {
                    var beyondNext = nextP.Next.Value;
                    // The following run moves by the same shift as oldEnd, so its offset from
                    // newEnd equals its old offset from oldEnd.
                    beyondNext.EditedLength = Position.Subtract(nextUnchanged.Origin, oldEnd);
                    nextP.Next.Value = beyondNext;
                }

                return;
            }

            RangeCursor current;
            // Start precedes every run, so the scan begins at the head, and op.Origin stays (0, 0)
            // for the offsets set below.
            if (op.Node == null)
            {
                current = new RangeCursor { Node = segments.First, Origin = Position.Add(Position.Origin, segments.First.Value.EditedLength) };
                // The loop below may remove the head node; on the other paths the cursor rests on
                // op, which this edit neither removes nor moves.
                forwardLocator.Reset();
            }
            else if (Position.IsLessOrEqual(op.End, start))
            {
                current = op.Next();
            }
            else
            {
                var truncated = op.Node.Value;
                truncated.OriginalLength = Position.Subtract(start, op.Origin);
                op.Node.Value = truncated;
                current = op.Next();
            }

            // Drops runs lying wholly inside the replaced span; Next is taken first because it
            // needs the removed node's offset to reach its successor.
            while(current.Node != null && Position.IsLessOrEqual(current.End, oldEnd))
            {
                if (current.Node.Next == null)
                    throw new Exception("Unexpected end of range");
                var nextUnchanged = current.Next();
                segments.Remove(current.Node);
                current = nextUnchanged;
            }

            if (current.Node == null)
                throw new Exception("Unexpected null range");

            // This run begins at or after oldEnd and only moves, to newEnd plus its old distance
            // from oldEnd; it is re-based on op because runs in between may be gone.
            if(Position.IsGreaterOrEqual(current.Origin, oldEnd))
            {
                var shiftedOrigin = Position.Add(newEnd, Position.Subtract(current.Origin, oldEnd));
                var segment = current.Node.Value;
                segment.EditedLength = Position.Subtract(shiftedOrigin, op.Origin);
                current.Node.Value = segment;
            }
            else
            {
                // The run begins inside the replaced span, so its covered front is dropped and it
                // starts at newEnd.
                var overlap = Position.Subtract(oldEnd, current.Origin);
                var previousEnd = current.End;
                var segment = current.Node.Value;
                segment.OriginalLength = Position.Subtract(current.End, oldEnd);
                segment.Start = Position.Add(segment.Start, overlap);
                segment.EditedLength = Position.Subtract(newEnd, op.Origin);

                if (current.Node.Next != null) {
                    // Keeps the gap between this run's end and the next run, re-expressed as an
                    // offset from this run's start.
                    var nextOffset = Position.Subtract(Position.Add(current.Origin, current.Node.Next.Value.EditedLength), previousEnd);
                    var nextOrigin = Position.Add(Position.Add(current.Origin, segment.OriginalLength), nextOffset);
                    var afterUnchanged = current.Node.Next.Value;
                    afterUnchanged.EditedLength = Position.Subtract(nextOrigin, current.Origin);
                    current.Node.Next.Value = afterUnchanged;
                }

                current.Node.Value = segment;
            }
        }
        catch
        {
            // Any failure, including the ordering checks above, may leave the list half-updated,
            // so later lookups refuse to answer.
            isInconsistent = true;
            throw;
        }
    }

    /// <summary>
    /// Takes original coordinates; the range must lie in one unchanged run, so its length carries
    /// over and only the start is mapped.
    /// </summary>
    public TextRange MapRange(TextRange range)
    {
        if (!IsRangeUnchanged(range))
            throw new ArgumentException("Failed to map source file range that was interrupted by custom edits");

        var mapped = MapPoint(range.Start, Bias.Leading);
        if (!mapped.Valid)
            throw new Exception("Failed to map edited range");

        return new TextRange(mapped, mapped + (range.End - range.Start));
    }

    /// <summary>
    /// Maps an edited position back to the original document, the reverse of MapPoint.
    /// </summary>
    public bool TryMapPoint(ref ZalmeZa.SourceCoordinates point, bool throwOnErrors = true, Bias bias = Bias.Leading)
    {
        var r = ResolvePoint(new Position(point), throwOnErrors, bias);
        if (!r.IsValid)
            return false;
        point = r.Coordinates;
        return true;
    }

    /// <summary>
    /// Maps original to edited; rangeMode also accepts a point at a run's end, as range ends need.
    /// </summary>
    public ZalmeZa.SourceCoordinates MapPoint(ZalmeZa.SourceCoordinates point, Bias bias, bool throwOnErrors=true, bool rangeMode=false)
    {
        return MapPointCore(new Position(point), bias, throwOnErrors, rangeMode).Coordinates;
    }

    /// <summary>
    /// After the split above, edited (2, 7) lies in new text between the run ending at (2, 4) and
    /// the one starting at (3, 1): Leading gives Invalid, and Trailing gives (2, 9).
    /// </summary>
    private Position ResolvePoint(Position current, bool throwOnErrors = true, Bias locateAt = Bias.Leading)
    {
        if(isInconsistent)
        {
            if (throwOnErrors)
                throw new Exception("Change tracker has an inconsistent state.");
            return Position.Invalid;
        }

        var r = backwardLocator.LocateBackward(segments, current);
        while (true)
        {
            // A null Node means the point precedes the first run; an origin past the point means
            // it lies in new text before this run.
            if (r.Node == null || Position.IsGreaterThan(r.Origin, current))
            {
                if (locateAt == Bias.Trailing)
                    return r.Node != null ? r.Node.Value.Start : segments.First.Value.Start;
                return Position.Invalid;
            }

            if (Position.IsGreaterOrEqual(current, r.Origin) && Position.IsLessThan(current, r.End))
            {
                return Position.Add(r.Node.Value.Start, Position.Subtract(current, r.Origin));
            }

            if(r.Node.Next == null)
            {
                if (locateAt == Bias.Trailing)
                    return Position.Add(r.Node.Value.Start, r.Node.Value.OriginalLength);
                return Position.Invalid;
            }

            r = r.Next();
        }
    }

    /// <summary>
    /// Takes edited coordinates. It returns true only when start is at or past the end of the run
    /// that holds or precedes it and end stays at or before the next run's edited start, or, with
    /// no such run, at or before the first run's.
    /// </summary>
    private bool IsUnchangedCore(Position start, Position end)
    {
        if (isInconsistent)
            return false;

        var r = backwardLocator.LocateBackward(segments, start);
        if (r.Node == null)
        {
            var first = segments.First;
            return Position.IsGreaterOrEqual(Position.Add((default(Position)), first.Value.EditedLength), end); ;
        }

        var next = r.Next();
        if (Position.IsGreaterOrEqual(start, r.End))
        {
            if (next.Node == null || Position.IsLessOrEqual(end, next.Origin))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks from the head on each call, building each run's edited start in unchangedS.
    /// </summary>
    private Position MapPointCore(Position current, Bias locateAt, bool throwOnErrors = true, bool rangeMode = false )
    {
        if (isInconsistent)
        {
            if (throwOnErrors)
                throw new Exception("Change tracker has an inconsistent state.");
            return Position.Invalid;
        }

        var unchangedS = Position.Origin;
        foreach (var segment in segments)
        {
            unchangedS = Position.Add(unchangedS, segment.EditedLength);
            var segmentEnd = Position.Add(segment.Start, segment.OriginalLength);
            if (Position.IsGreaterOrEqual(current, segment.Start))
            {
                if(Position.IsLessThan(current, segmentEnd) || (rangeMode && Position.IsLessOrEqual(current, segmentEnd)))
                {
                    var offset = Position.Subtract(current, segment.Start);
                    return Position.Add(unchangedS, offset);
                }
            }
            // A run starting past the point means the point was in replaced text: after the split
            // above, original (2, 6) gives Invalid, or (3, 1) with Trailing.
            if (Position.IsGreaterThan(segment.Start, current))
            {
                if (locateAt == Bias.Trailing)
                    return unchangedS;
                return Position.Invalid;
            }
        }

        return Position.Invalid;
    }

    private bool IsRangeUnchangedCore(Position start, Position end)
    {
        if (isInconsistent)
            return false;

        var unchangedS = Position.Origin;
        foreach (var segment in segments)
        {
            unchangedS = Position.Add(unchangedS, segment.EditedLength);
            var segmentEnd = Position.Add(segment.Start, segment.OriginalLength);
            if (Position.IsGreaterOrEqual(start, segment.Start))
            {
                if(Position.IsLessThan(start, segmentEnd))
                    return Position.IsLessOrEqual(end, segmentEnd);
            }
            if (Position.IsGreaterThan(segment.Start, start))
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Where to locate a searched position if it doesn't exist
    /// </summary>
    public enum Bias
    {
        /// <summary>
        /// Leading yields Invalid for a point with no counterpart; Trailing snaps to the next run's
        /// start or, in ResolvePoint, to the last run's end.
        /// </summary>
        Leading = 0,
        Trailing = 1
    }

    /// <summary>
    /// Caches the last located segment to speed up subsequent lookups
    /// </summary>
    private class RangeLocator
    {
        private RangeCursor cursor;

        /// <summary>
        /// Returns the last run whose edited start is strictly before position, else an empty
        /// cursor.
        /// </summary>
        public RangeCursor LocateForward(LinkedList<Segment> segments, Position position)
        {
            // Walks only forward, so it restarts from the head when nothing is cached or the cache
            // is not before the target.
            if (!this.cursor.Origin.IsValid || this.cursor.Node == null || Position.IsGreaterOrEqual(this.cursor.Origin, position))
            { this.cursor.Node = segments.First; this.cursor.Origin = Position.Add(Position.Origin, this.cursor.Node.Value.EditedLength); }

            while (this.cursor.Node.Next != null && Position.IsLessThan(Position.Add(this.cursor.Origin, this.cursor.Node.Next.Value.EditedLength), position))
            { this.cursor.Node = this.cursor.Node.Next; this.cursor.Origin = Position.Add(this.cursor.Origin, this.cursor.Node.Value.EditedLength); }

            if (Position.IsGreaterOrEqual(this.cursor.Origin, position))
                return new RangeCursor();
            return this.cursor;
        }

        /// <summary>
        /// Like LocateForward, but also accepts a run starting exactly at position.
        /// </summary>
        public RangeCursor LocateBackward(LinkedList<Segment> segments, Position position)
        {
            if (!this.cursor.Origin.IsValid || this.cursor.Node == null || Position.IsGreaterThan(this.cursor.Origin, position))
            { this.cursor.Node = segments.First; this.cursor.Origin = Position.Add(Position.Origin, this.cursor.Node.Value.EditedLength); }
            while (this.cursor.Node.Next != null && Position.IsLessOrEqual(Position.Add(this.cursor.Origin, this.cursor.Node.Next.Value.EditedLength), position))
            { this.cursor.Node = this.cursor.Node.Next; this.cursor.Origin = Position.Add(this.cursor.Origin, this.cursor.Node.Value.EditedLength); }

            if (Position.IsGreaterThan(this.cursor.Origin, position))
                return new RangeCursor();
            return this.cursor;
        }

        public void Reset()
        {
            this.cursor.Node = null;
        }
    }
}
