/*
 * Checks how RealTimeSpanController turns mouse input into the visible span and a highlighted
 * span. With a span of 1000 ticks starting at 1000, position 40 maps to tick 1040, so positions
 * act as tick offsets from Span.Start. Dragging without the pan flag selects, dragging with it
 * pans, the wheel zooms, and a FilterNewSpan handler can adjust every new span.
 */
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch;
using Xunit;

namespace Core.Tests.LiveWatch
{
    public class RealTimeSpanControllerTests
    {
        static RealTimeSpan Span(ulong start, ulong size) => new RealTimeSpan(start, size);

        [Fact]
        public void DraggingSelectsARangeInEitherDirectionAndAClickCollapsesIt()
        {
            var view = new RealTimeSpanController { Span = Span(1000, 1000) };
            view.HandleMouseMove(40, false);
            // Hovering without a press highlights a zero-size span at the cursor.
            Assert.Equal(Span(1040, 0), view.HighlightedSpan);

            view.HandleMouseDown(300, false);
            view.HandleMouseMove(100, false);
            // Dragging back from 300 to 100 selects 1100 to 1300; the start is always the smaller
            // end.
            Assert.Equal(Span(1100, 200), view.HighlightedSpan);
            view.HandleMouseMove(500, false);
            Assert.Equal(Span(1300, 200), view.HighlightedSpan);
            view.HandleMouseUp(500);
            view.HandleMouseMove(700, false);
            // After the button is released, moving no longer changes the selection.
            Assert.Equal(Span(1300, 200), view.HighlightedSpan);
            view.HandleMouseLeave();
            // Leaving the view keeps a selection of nonzero size.
            Assert.NotNull(view.HighlightedSpan);

            // A new click collapses the selection to a point, which leaving the view removes.
            view.HandleMouseDown(50, false);
            Assert.Equal(Span(1050, 0), view.HighlightedSpan);
            view.HandleMouseLeave();
            Assert.Null(view.HighlightedSpan);
        }

        [Fact]
        public void MovingPansTheViewAndTheWheelZoomsAroundTheCursor()
        {
            var view = new RealTimeSpanController { Span = Span(1000, 1000) };
            int explicitChanges = 0;
            view.VisibleSpanChangingExplicitly += (s, e) => explicitChanges++;

            view.HandleMouseDown(500, true);
            view.HandleMouseMove(200, true);
            // Panning is measured from the span at mouse-down: moving from 500 to 200 shifts the
            // start by 300 the other way, to 1300.
            Assert.Equal(Span(1300, 1000), view.Span);
            view.HandleMouseMove(2000, true);
            // Moving to 2000 would put the start at 1000 - 1500, below zero, so it is clamped to
            // 0.
            Assert.Equal(Span(0, 1000), view.Span);
            view.HandleMouseUp(2000);

            // One notch zooms in to about 88%, keeping the tick under the cursor in place.
            view.Span = Span(1000, 1000);
            view.HandleMouseWheel(120, 200);
            // Trace: the size goes from 1000 to 881, and tick 1200 under position 200 stays there,
            // since 1023 + 200 × 0.881 ≈ 1200.
            Assert.Equal(Span(1023, 881), view.Span);
            view.HandleMouseWheel(100000, 0);
            // A huge wheel delta stops at the smallest span of 10 ticks.
            Assert.Equal(10UL, view.Span.Size);
            // The two wheel events raised one explicit change each; setting Span directly and
            // panning raised none.
            Assert.Equal(2, explicitChanges);

            // Every new span passes the filter.
            view.FilterNewSpan += (RealTimeSpanController sender, ref RealTimeSpan span) => span = Span(span.Start, 50);
            view.ScrollToEnd(5000);
            // The start is the end minus the current size, 5000 - 10 = 4990, and the filter then
            // sets the size to 50 without moving the start.
            Assert.Equal(Span(4990, 50), view.Span);
            // With less data than one span, the view starts at 0.
            view.ScrollToEnd(20);
            // 20 minus the current size of 50 is below zero, so the start is clamped to 0.
            Assert.Equal(Span(0, 50), view.Span);
        }
    }
}
