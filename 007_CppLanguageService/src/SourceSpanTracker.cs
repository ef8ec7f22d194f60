/*
 * Keeps a source span's two endpoints current while text edits are applied, so the span can be
 * rebuilt afterwards. The constructor orders the endpoints and records whether they were reversed,
 * ApplyEdit shifts or invalidates each endpoint for one edit, and GetSpan restores the original
 * orientation.
 */
using System.Linq;

internal class SourceSpanTracker
{
    public readonly TrackedPoint[] Endpoints;
    public readonly bool IsReversed;

    public SourceSpanTracker(SourceSpan span)
    {
        ZalmeZa.SourceCoordinates start, end;
        // Whichever of span.i and span.c is not greater becomes the start; IsReversed lets GetSpan
        // return them in their original order.
        if (span.i <= span.c)
        {
            start = span.i;
            end = span.c;
        }
        else
        {
            end = span.i;
            start = span.c;
            IsReversed = true;
        }
        Endpoints = new TrackedPoint[]
        {
            new TrackedPoint { Point = start, IsStart = true },
            new TrackedPoint { Point = end, IsStart = false }
        };
    }

    public SourceSpan GetSpan()
    {
        if (Endpoints.Length < 2)
            return SourceSpan.d;
        if (IsReversed)
            return new SourceSpan(Endpoints[1].Point, Endpoints[0].Point);
        return new SourceSpan(Endpoints[0].Point, Endpoints[1].Point);
    }

    /// <summary>
    /// Lines move by the '\n' count, and the column restarts at 0 plus the length after the last
    /// newline with '\r' trimmed. Example: (3,5) with "ab\r\ncd" gives (4,2), "xy" gives (3,7), and
    /// empty or null text leaves it unchanged.
    /// </summary>
    public static ZalmeZa.SourceCoordinates AdvanceCoordinates(ZalmeZa.SourceCoordinates coordinates, string text)
    {
        if (text == null)
            text = "";

        int newLines = text.Count(c => c == '\n');
        int lastNewLine = text.LastIndexOf('\n');
        int tailLength = 0;
        if (lastNewLine == text.Length - 1)
            tailLength = 0;
        else
            tailLength = text.Substring(lastNewLine + 1).Trim(new char[] { '\r' }).Length;

        if (newLines > 0)
        {
            coordinates.Line += newLines;
            coordinates.CharOffset = 0;
        }
        coordinates.CharOffset += tailLength;
        return coordinates;
    }

    public void ApplyEdit(ISourceText edit)
    {
        ZalmeZa.SourceCoordinates start = edit.f;
        ZalmeZa.SourceCoordinates oldEnd = edit.b;
        ZalmeZa.SourceCoordinates newEnd = edit.c;

        // TrackedPoint is a struct, so endpoints are changed in place through the array. An
        // endpoint inside the replaced range becomes Invalid and is skipped on every later edit.
        for (int i = 0; i < Endpoints.Length; i++)
        {
            if (!Endpoints[i].Point.Valid)
                continue;

            bool shift;
            switch (TextSpanExtensions.CompareToSpan(Endpoints[i].Point, start, oldEnd))
            {
                case ZalmeZa.SourceCoordinates.SpanComparisonResult.After:
                case ZalmeZa.SourceCoordinates.SpanComparisonResult.AtEnd:
                    shift = true;
                    break;
                case ZalmeZa.SourceCoordinates.SpanComparisonResult.AtStart:
                    // An end endpoint at the edit start moves and a start endpoint stays, so text
                    // inserted exactly at either endpoint falls inside the span.
                    shift = !Endpoints[i].IsStart;
                    break;
                case ZalmeZa.SourceCoordinates.SpanComparisonResult.Inside:
                    Endpoints[i].Point = ZalmeZa.SourceCoordinates.Invalid;
                    shift = false;
                    break;
                default:
                    shift = false;
                    break;
            }

            if (!shift)
                continue;

            bool sameLine = Endpoints[i].Point.Line == oldEnd.Line;
            Endpoints[i].Point.Line += newEnd.Line - oldEnd.Line;
            if (!sameLine)
                continue;

            int delta = Endpoints[i].Point.CharOffset - oldEnd.CharOffset;
            Endpoints[i].Point.CharOffset = newEnd.CharOffset + delta;
        }
    }

    public struct TrackedPoint
    {
        public ZalmeZa.SourceCoordinates Point;
        public bool IsStart;
    }
}
