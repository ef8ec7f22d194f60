/*
 * Draws the event records of an IRealtimeEventSource DataContext as 16-pixel icons along a time
 * axis. Events closer than MinimumObjectWidth pixels are merged into one multi-event icon. Each
 * render rebuilds _Points, and mouse handling then reads them: the cursor coordinate snaps to a
 * nearby icon's timestamp, and the floating hint shows the event message or the merged count.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Linq;
using VisualGDB.Utils;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class RealtimeEventBar : RealtimeWatchBarBase
    {
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealtimeEventBar), new PropertyMetadata(Brushes.White));

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public ImageSource EventImage { get; set; }
        public ImageSource MultiEventImage { get; set; }

        /// <summary>
        /// One icon on screen. OriginalRecords is set only once another event has been merged into
        /// it, and then it also holds OriginalRecord as its first item.
        /// </summary>
        class PlacedEvent
        {
            public double MappedX;
            public ulong LogicalX;
            public RealtimeEventRecord OriginalRecord;
            public List<RealtimeEventRecord> OriginalRecords;

            /// <summary>
            /// The hover test allows 10 pixels either side of the icon's x, which differs from the
            /// SnapRadius used for snapping.
            /// </summary>
            public bool ContainsCoordinate(double x) { return Math.Abs(x - MappedX) <= 10; }
        }

        const double MinimumObjectWidth = 24; //Must be large enough for the mouse hit test
        /// <summary>
        /// Filled by OnRender in the order the source returns records and read by the mouse
        /// handlers.
        /// </summary>
        List<PlacedEvent> _Points = new List<PlacedEvent>();
        private PlacedEvent _HighlightedPoint;

        /// <summary>
        /// Replaces x with the first point within SnapRadius, relative to spanStart. Example:
        /// LogicalX 5000 and spanStart 4000 give x = 1000. The base filter is still applied
        /// afterwards.
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
            var pos = e.GetPosition(this);
            double screenPoint = pos.X;
            double snapRadius = SnapRadius;

            foreach (var p in _Points)
                if (Math.Abs(p.MappedX - screenPoint) < snapRadius)
                {
                    x = (long) p.LogicalX - spanStart;
                    break;
                }

            base.FilterMouseMoveCoordinate(e, spanStart, ref x);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UpdateHint(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // A redraw happens only if something was highlighted, so the highlighted icon is
            // cleared.
            if (_HighlightedPoint != null)
            {
                _HighlightedPoint = null;
                InvalidateVisual();
            }
                
        }

        /// <summary>
        /// Everything here, including the highlight change, happens only when FloatingHint is set.
        /// Merged icons show a count such as "(3 events)", and single events show their message.
        /// </summary>
        private void UpdateHint(MouseEventArgs e)
        {
            if (FloatingHint != null)
            {
                var pos = e.GetPosition(this);
                double physicalX = pos.X;

                var eventUnderMouse = _Points.FirstOrDefault(b => b.ContainsCoordinate(physicalX));

                if (eventUnderMouse != null)
                {
                    if (eventUnderMouse.OriginalRecords != null)
                        FloatingHint.Hint = new BasicFloatingHint(string.Format("({0} events)", eventUnderMouse.OriginalRecords.Count), null);
                    else FloatingHint.Hint = new BasicFloatingHint(eventUnderMouse.OriginalRecord.Message, null);
                }
                else FloatingHint.Hint = null;

                // A redraw is requested only when the icon under the mouse changes.
                if (eventUnderMouse != _HighlightedPoint)
                {
                    _HighlightedPoint = eventUnderMouse;
                    InvalidateVisual();
                }

                //Despite its name, HandleMouseEvent() works for mouse move events too
                FloatingHint.HandleMouseEvent(e);
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // The hint is refreshed after the base wheel handling, using the current _Points.
            UpdateHint(e);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var src = DataContext as IRealtimeEventSource;
            var visibleSpan = VisibleSpan?.Span ?? new RealTimeSpan();
            if (src == null || visibleSpan.Size == 0)
                return;

            _Points.Clear();
            PlacedEvent previousEvent = null;

            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            foreach (var ev in src.GetRecords(visibleSpan.Start, visibleSpan.Size))
            {
                // Records before the span are skipped, and the first record past its end stops the
                // loop, so later records are never examined.
                if (ev.Timestamp < visibleSpan.Start)
                    continue;
                if (ev.Timestamp > visibleSpan.Start + visibleSpan.Size)
                    break;

                var point = new PlacedEvent { OriginalRecord = ev, LogicalX = ev.Timestamp, MappedX = Math.Round((long)(ev.Timestamp - visibleSpan.Start) * _VirtualToScreenRatio) };

                // Distance is measured from the first icon of a group, not the last merged event.
                // Example: events at 100, 110 and 130 px merge 110 into 100 (10 < 24), then 130
                // starts a new icon (30 ≥ 24).
                if (previousEvent != null && point.MappedX - previousEvent.MappedX < MinimumObjectWidth)
                {
                    if (previousEvent.OriginalRecords == null)
                        previousEvent.OriginalRecords = new List<RealtimeEventRecord> { previousEvent.OriginalRecord };
                    previousEvent.OriginalRecords.Add(ev);
                }
                else
                {
                    _Points.Add(previousEvent = point);
                }
            }

            foreach (var p in _Points)
                if (p.MappedX >= 0)
                    drawingContext.DrawImage(p.OriginalRecords == null ? EventImage : MultiEventImage, new Rect(p.MappedX, (ActualHeight - 16) / 2, 16, 16));

            // The base class renders after the icons, so its drawing appears on top.
            base.OnRender(drawingContext);
        }
    }
}
