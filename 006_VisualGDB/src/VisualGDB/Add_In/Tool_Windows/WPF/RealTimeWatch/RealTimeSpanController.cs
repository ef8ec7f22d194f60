/*
 * Holds the visible time window of a real-time watch view and turns mouse gestures into panning,
 * zooming and highlight selection. Each gesture arrives as a position in time units relative to
 * the window start. HandleMouseDown records the press point and the window start at that moment.
 * HandleMouseMove then either drags the window by the distance moved, or builds a highlighted
 * range between the press point and the pointer. HandleMouseUp and HandleMouseLeave clear the
 * press state. Every new Span first passes through FilterNewSpan subscribers, which may rewrite it
 * by ref, and only then is PropertyChanged raised.
 */
using System;
using System.ComponentModel;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public struct RealTimeSpan
    {
        public readonly ulong Start;
        public readonly ulong Size;

        public RealTimeSpan(ulong start, ulong size)
        {
            Start = start;
            Size = size;
        }

        /// <summary>
        /// Returns true if span's size is zero
        /// </summary>
        public bool IsEmpty => (Size == 0);
    }

    /// <summary>
    /// Manages a visible timespan of a real-time watch view, and supports recovering this timespan from a configuration file.
    /// </summary>
    public class RealTimeSpanController : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private long? _MouseDownBase;
        private RealTimeSpan? _HighlightedSpan;
        private long _MouseDownStartVal;

        /// <summary>
        /// The default window starts at 0 and covers 1000 time units.
        /// </summary>
        private RealTimeSpan _Span = new RealTimeSpan(0, 1000);
        public RealTimeSpan Span
        {
            get => this._Span;
            set
            {
                // Handlers get the value by ref and may replace it. Each handler sees what the
                // previous one left, and the last result is the one stored.
                SpanFilter filter = FilterNewSpan;
                filter?.Invoke(this, ref value);
                this._Span = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Span)));
            }
        }

        /// <summary>
        /// Currently highlighted span, or null if neither the user nor another extension
        /// has specified a highlighted span. If the span is empty (length == 0), a point in time is displayed.
        /// </summary>
        public RealTimeSpan? HighlightedSpan
        {
            get => this._HighlightedSpan;
            set
            {
                this._HighlightedSpan = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HighlightedSpan)));
            }
        }

        /// <summary>
        /// Stores the press position and the window start, so later moves are measured from the
        /// press rather than from the last move. Outside move mode, an existing range highlight is
        /// replaced by a point highlight at the press position, and a new selection starts there.
        /// </summary>
        public void HandleMouseDown(long spanRelativePosition, bool moveMode)
        {
            this._MouseDownBase = spanRelativePosition;
            this._MouseDownStartVal = (long)this._Span.Start;
            if (this._HighlightedSpan != null && this._HighlightedSpan.Value.Size != 0 && !moveMode)
            {
                this.HighlightedSpan = new RealTimeSpan(this.Span.Start + (ulong)spanRelativePosition, 0);
            }
        }

        public void HandleMouseUp(long spanRelativePosition)
        {
            // Only the press state is cleared, so a range built during the drag stays highlighted.
            this._MouseDownBase = null;
        }

        public void HandleMouseLeave()
        {
            this._MouseDownBase = null;
            // A point highlight only marks the pointer, so it is dropped when the pointer leaves.
            // A range highlight stays.
            if (this.HighlightedSpan?.Size == 0)
            {
                this.HighlightedSpan = null;
            }
        }

        public void HandleMouseMove(long spanRelativePosition, bool spanMoveMode)
        {
            if (spanMoveMode)
            {
                if (this._MouseDownBase != null)
                {
                    // Moving the pointer right gives a negative diffPos, so the window start moves
                    // left and the content follows the pointer. Example: start 500, press at 100,
                    // move to 150: start becomes max(0, 500 - 50) = 450.
                    var diffPos = this._MouseDownBase.Value - spanRelativePosition;
                    this.Span = new RealTimeSpan((ulong)Math.Max(0, this._MouseDownStartVal + diffPos), this._Span.Size);
                }
            }
            else
            {
                // Absolute time under the pointer.
                var newEnd = (ulong)spanRelativePosition + this._Span.Start;
                if (this._MouseDownBase != null)
                {
                    var mouseDownEnd = (ulong)(this._MouseDownStartVal + this._MouseDownBase.Value);
                    // The range always runs from the earlier point to the later one, so Size is
                    // never negative. Example: start 500, press at 100 (absolute 600), pointer at
                    // 40 (absolute 540) gives a span of (540, 60).
                    if (spanRelativePosition > this._MouseDownBase.Value)
                    {
                        this.HighlightedSpan = new RealTimeSpan(mouseDownEnd, newEnd - mouseDownEnd);
                    }
                    else
                    {
                        this.HighlightedSpan = new RealTimeSpan(newEnd, mouseDownEnd - newEnd);
                    }
                }
                else if (this.HighlightedSpan == null || this.HighlightedSpan.Value.Size == 0)
                {
                    this.HighlightedSpan = new RealTimeSpan(newEnd, 0);
                }
            }
        }

        public void HandleMouseWheel(int delta, long relativePos)
        {
            this.OnVisibleSpanChangingExplicitly();
            var samplePos = relativePos + (long)this._Span.Start;
            // Zooms by 0.9 per 100 wheel units: positive delta shrinks the window and negative
            // delta widens it. The size never drops below 10.
            var scale = Math.Pow(0.9, delta / (double)100);
            var newSpan = (ulong)Math.Max(10, (long)this._Span.Size * scale);
            var spanChangeRation = newSpan / (double)this._Span.Size;
            // Keeps the time under the pointer at the same screen spot. Example: start 0, size
            // 1000, relativePos 500, delta 100 gives newSpan 900, ratio 0.9 and start 500 - 450 =
            // 50. Clamping at 0 can break this near the beginning.
            var startPos = samplePos - spanChangeRation * relativePos;
            this.Span = new RealTimeSpan((ulong)Math.Max(0, startPos), newSpan);
        }

        public void ScrollToEnd(ulong maxTime)
        {
            // Puts the window end at maxTime, keeping its size. Example: maxTime 5000 and size
            // 1000 give start 4000. When maxTime is below the size, the start is 0.
            this.Span = new RealTimeSpan(maxTime > this.Span.Size ? maxTime - this.Span.Size : 0, this.Span.Size);
        }

        public delegate void SpanFilter(RealTimeSpanController sender, ref RealTimeSpan span);
        public event SpanFilter FilterNewSpan;

        /// <summary>
        /// Only HandleMouseWheel calls this in the code shown. Drags and ScrollToEnd do not raise
        /// it.
        /// </summary>
        public void OnVisibleSpanChangingExplicitly()
        {
            this.VisibleSpanChangingExplicitly?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler VisibleSpanChangingExplicitly;
    }
}
