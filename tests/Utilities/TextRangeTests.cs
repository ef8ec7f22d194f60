/*
 * Tests position and range arithmetic on source text. This covers SourceCoordinates ordering and
 * subtraction, TextRange.Compare against one fixed range, and half-open containment of positions.
 * It also covers turning an offset into a line and column, cutting a line after the token under
 * the cursor, moving a position past inserted text and mapping a position through an edit.
 */
using ZalmeZa;
using Xunit;

namespace Core.Tests.Utilities
{
    public class TextRangeTests
    {
        [Fact]
        public void PositionsOrderByLineThenColumnAndDeltasAddBack()
        {
            // Ordering goes by line first, so (2, 9) comes before (3, 4) despite its larger
            // column.
            var a = new SourceCoordinates(2, 9);
            var b = new SourceCoordinates(3, 4);
            var c = new SourceCoordinates(3, 7);
            Assert.True(a < b && b < c && c > a && a <= a && c >= b);
            Assert.True(a.CompareTo(b) < 0 && c.CompareTo(b) > 0 && b.CompareTo(new SourceCoordinates(3, 4)) == 0);
            // Subtracting and then adding back must return the original position, both across a
            // line change (a to b) and within one line (b to c).
            Assert.Equal(b, a + (b - a));
            Assert.Equal(c, b + (c - b));
            // A negative column makes a position invalid.
            Assert.False(new SourceCoordinates(5, -1).Valid);
            Assert.Equal("(invalid)", SourceCoordinates.Invalid.ToString());
        }

        /// <summary>
        /// Each row is placed against (2,0)-(3,0). Wholly before gives Stop and wholly after gives
        /// Start, while ending exactly at its start gives Resume and starting exactly at its end
        /// gives Idle. Overlapping either end gives Abort, an equal range gives Pause and a range
        /// inside it sharing its start gives Skip. Only Retry, from (1,0) to (4,0), contains it.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 1, 5, StepKind2.Stop)]
        [InlineData(1, 0, 2, 0, StepKind2.Resume)]
        [InlineData(1, 0, 2, 5, StepKind2.Abort)]
        [InlineData(1, 0, 4, 0, StepKind2.Retry)]
        [InlineData(2, 0, 3, 0, StepKind2.Pause)]
        [InlineData(2, 0, 2, 5, StepKind2.Skip)]
        [InlineData(2, 5, 3, 5, StepKind2.Abort)]
        [InlineData(3, 0, 4, 0, StepKind2.Idle)]
        [InlineData(3, 1, 4, 0, StepKind2.Start)]
        public void RangesAreComparedWithTheRangeFromLineTwoToLineThree(int startLine, int startChar, int endLine, int endChar, StepKind2 expected)
        {
            var other = TextRange.Create(2, 0, 3, 0);
            var range = TextRange.Create(startLine, startChar, endLine, endChar);
            Assert.Equal(expected, range.Compare(other));
            Assert.Equal(expected == StepKind2.Retry, range.Contains(other));
        }

        [Fact]
        public void APositionIsInsideFromTheStartUpToButNotIncludingTheEnd()
        {
            var range = TextRange.CreateSingleLine(4, 2, 6);
            Assert.True(range.ContainsPosition(new SourceCoordinates(4, 2)));
            Assert.False(range.ContainsPosition(new SourceCoordinates(4, 6)));
            Assert.False(TextRange.Empty.IsValid);
            Assert.Equal("(5, 3) - (5, 7)", range.DisplayText);
        }

        [Fact]
        public void TheEndOfATextWithoutAFinalNewlineIsOnItsLastLine()
        {
            Assert.Equal(new SourceCoordinates(1, 2), SourceRangeMapper.LocateOffset(new SourceText("a\ncd"), 4));
            Assert.Equal(new SourceCoordinates(1, 0), SourceRangeMapper.LocateOffset(new SourceText("a\n"), 2));
        }

        [Fact]
        public void ALineIsCutAfterTheTokenUnderTheCursorPastMultiByteText()
        {
            // With the cursor at 4, the line is cut to "éx.y", even though the leading é takes two
            // bytes in UTF-8.
            Assert.Equal("\u00e9x.y", new SourceText("\u00e9x.y.z").GetTrimmedLineSegment(0, 4, new Lexer(null, false)));
        }

        [Fact]
        public void InsertedTextThatStartsWithANewlineEndsAfterItsLastLine()
        {
            // Inserting "\n  " at (3, 5) moves to the next line, and the column becomes the two
            // spaces after the newline, giving (4, 2); the old column 5 no longer counts.
            Assert.Equal(new SourceCoordinates(4, 2), SpanEditor.AdvancePosition(new SourceCoordinates(3, 5), "\n  "));
        }

        [Fact]
        public void APositionInsideADeletedRangeMapsToTheEndOfTheEdit()
        {
            var change = new TextChange(new SourceCoordinates(0, 2), new SourceCoordinates(0, 8), new SourceCoordinates(0, 3));
            Assert.Equal(new SourceCoordinates(0, 3), TextBufferUtilities.MapCoordinates(new SourceCoordinates(0, 5), change));
        }
    }
}
