/*
 * A zero-based line and character position, ordered by line and then character. Subtracting two
 * positions yields a TextDelta, and adding that delta back restores the position, which the edit
 * tracker relies on to move between documents; (-1, -1) marks an invalid point.
 */
using System;

namespace ZalmeZa
{
    /// <summary>
    /// Represents one point in the source (src file, log, etc). Both input and output coordinates are 0-based.
    /// </summary>
    [Serializable]
    public struct SourceCoordinates
    {
        public int Line;
        public int CharOffset;

        public SourceCoordinates(int line, int col)
        {
            Line = line;
            CharOffset = col;
        }
        
        /// <summary>
        /// Displayable form (for log and debug messages)
        /// </summary>
        public string OneBasedText
        {
            get
            {
                // Adds one to each part for display; the other members stay zero-based.
                return string.Format("({0}, {1})", Line + 1, this.CharOffset + 1);
            }
        }

        /// <summary>
        /// Valid is false when either part is -1, while ToString shows "(invalid)" only when both
        /// are.
        /// </summary>
        public static readonly SourceCoordinates Invalid = new SourceCoordinates(-1, -1);

        public static bool operator == (SourceCoordinates left, SourceCoordinates right)
        {
            return
                left.CharOffset == right.CharOffset &&
                left.Line == right.Line;
        }

        public static bool operator != (SourceCoordinates left, SourceCoordinates right)
        {
            return
                left.CharOffset != right.CharOffset ||
                left.Line != right.Line;
        }

       /// <summary>
       /// Orders the same way as the &lt; and &gt; operators: line first, with character as the
       /// tie-breaker.
       /// </summary>
       public  int CompareTo(SourceCoordinates right)
        {
            if (this.Line != right.Line)
                return this.Line.CompareTo(right.Line);
            return this.CharOffset.CompareTo(right.CharOffset);
        }
        
        public static bool operator < (SourceCoordinates left, SourceCoordinates right)
        {
            if (left.Line < right.Line) return true;
            if (left.Line > right.Line) return false;
            if (left.CharOffset < right.CharOffset) return true;
            return false;
        }

        public static bool operator > (SourceCoordinates left, SourceCoordinates right)
        {
            if (left.Line > right.Line) return true;
            if (left.Line < right.Line) return false;
            if (left.CharOffset > right.CharOffset) return true;
            return false;
        }

        /// <summary>
        /// &gt;= and &lt;= negate &lt; and &gt;, giving a total order by line and then character.
        /// </summary>
        public static bool operator >= (SourceCoordinates left, SourceCoordinates right)
        {
            return !(left < right);
        }

        public static bool operator <= (SourceCoordinates left, SourceCoordinates right)
        {
            return !(left > right);
        }

        /// <summary>
        /// Across lines, Chars holds left's absolute column rather than a difference: (5, 10) - (3,
        /// 4) gives {2 lines, char 10}, while (3, 9) - (3, 4) gives {0 lines, 5 chars}.
        /// </summary>
        public static TextDelta operator - (SourceCoordinates left, SourceCoordinates right)
        {
            if (left.Line == right.Line)
                return new TextDelta { Lines = 0, Chars = left.CharOffset - right.CharOffset };
            return new TextDelta { Lines = left.Line - right.Line, Chars = left.CharOffset };
        }

        /// <summary>
        /// Inverse of subtraction: a delta with lines sets the column to delta.Chars, so (3, 4) +
        /// {2 lines, char 10} returns (5, 10).
        /// </summary>
        public static SourceCoordinates operator + (SourceCoordinates left, TextDelta delta)
        {
            if (delta.Lines == 0)
                return new SourceCoordinates { Line = left.Line, CharOffset = left.CharOffset + delta.Chars};

            return new SourceCoordinates { Line = left.Line + delta.Lines, CharOffset = delta.Chars };
        }

        public enum SpanComparisonResult
        {
            SpanPreceeds = 0,
            SpanStartsAt = 1,
            SpanContains = 2,
            SpanPointsAt = 3,
            SpanEndsAt = 4,
            SpanFollows = 5
        }

        /// <summary>
        /// Equal coordinates give equal hashes, matching the == operator that Equals uses.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.Line << 16) ^ this.CharOffset;
        }

        public override bool  Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj == (object)this)
                return true;
            if (!(obj is SourceCoordinates))
                return false;
            return this == (SourceCoordinates)obj;
        }

        public override string ToString()
        {
            if (this.Line == -1 && this.CharOffset == -1)
                return "(invalid)";
            return string.Format("Line {0}, Char  {1}", this.Line, this.CharOffset);
        }

        public string ShortForm { get { return string.Format("({0}, {1})", this.Line, this.CharOffset); } }
        /// <summary>
        /// Either part being -1 makes the point invalid, not only the Invalid value itself.
        /// </summary>
        public bool Valid { get { return this.Line != -1 && this.CharOffset != -1; } }

        public SourceCoordinates AddChars(int chars) { return new SourceCoordinates(this.Line, this.CharOffset + chars); }
    }
}
