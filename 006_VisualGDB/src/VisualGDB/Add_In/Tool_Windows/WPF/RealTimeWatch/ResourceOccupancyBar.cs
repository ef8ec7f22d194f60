/*
 * Draws a horizontal strip of occupancy intervals from an IResourceOccupancyDataSource over the
 * current visible span, and lets the user inspect and zoom them with the mouse. OnRender rebuilds
 * _Bars from scratch on every pass. It turns each record into pixel bounds, enforces a minimum
 * width, and merges records that would sit too close together. The mouse handlers then hit-test
 * whatever _Bars holds from the last render. FilterMouseMoveCoordinate snaps the cursor to bar
 * edges, UpdateHint fills the floating hint for the bar under the cursor, and a double-click
 * changes VisibleSpan so merged or oversized records can be seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class ResourceOccupancyBar : RealtimeWatchBarBase
    {
        const double MinimumObjectWidth = 4;          //  Even when some object is actually <MinimumObjectWidth pixels wide, we still draw it as a 4-pixel wide object

        /// <summary>
        /// Changing the typeface forces a re-render because tag text is measured and drawn only in
        /// OnRender; with a null typeface no tag text is drawn at all.
        /// </summary>
        public static readonly DependencyProperty TypefaceProperty = DependencyProperty.Register("Typeface", typeof(Typeface), typeof(ResourceOccupancyBar), new PropertyMetadata(null, delegate (DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as ResourceOccupancyBar).InvalidateVisual(); }));
        public Typeface Typeface { get { return (Typeface)GetValue(TypefaceProperty); } set { SetValue(TypefaceProperty, value); } }
 
        /// <summary>
        /// Defaults to 12; like Typeface it invalidates the visual so labels are measured again.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(ResourceOccupancyBar), new PropertyMetadata(12.0, delegate(DependencyObject s, DependencyPropertyChangedEventArgs e) { (s as ResourceOccupancyBar).InvalidateVisual(); }));
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }

        /// <summary>
        /// Filled only by OnRender and read by the mouse handlers, so hit-testing reflects the
        /// layout of the last render, in left-to-right order.
        /// </summary>
        List<PlacedBar> _Bars = new List<PlacedBar>();
        /// <summary>
        /// One drawn rectangle in pixel coordinates, backed either by a single record or, once
        /// merged, by the list of records it stands for.
        /// </summary>
        private class PlacedBar
        {
            public double StartX, EndX;
            public ResourceOccupancyRecord OriginalRecord;

            //  For a record created by coalescing multiple contiguous records, this holds them all. We don't allow multiple,
            //  non-contiguous records in the same bar to avoid confusions due to uneven distribution.
            public List<ResourceOccupancyRecord> OriginalRecords;
            
            /// <summary>
            /// Uses the first merged record's start when the bar was merged, otherwise the single
            /// record's start; LogicalEnd likewise takes the last merged record's end. Both are
            /// unclipped logical positions, unlike StartX and EndX.
            /// </summary>
            public ulong LogicalStart { get { return OriginalRecords != null ? OriginalRecords[0].Start : OriginalRecord.Start; } }
            public ulong LogicalEnd { get { return OriginalRecords != null ? OriginalRecords[OriginalRecords.Count - 1].End : OriginalRecord.End; } }

            /// <summary>
            /// Both edges are inclusive, so a point on a shared edge matches the first such bar in
            /// _Bars.
            /// </summary>
            public bool ContainsCoordinate(double x)
            {
                return x >= StartX && x <= EndX;
            }
        }

        /// <summary>
        /// Snaps the cursor to a bar edge when it lies within SnapRadius pixels of one, replacing x
        /// with that edge's logical position relative to spanStart. Bars are checked in order, and
        /// each bar's start before its end, so the first match wins; with no match x passes
        /// unchanged to the base filter.
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
            var modifiedPosition = e.GetPosition(this);
            var mouseX = modifiedPosition.X;
            var radius = SnapRadius;

            foreach (var bar in _Bars)
            {
                if (Math.Abs(bar.StartX - mouseX) < radius)
                {
                    x = (long)bar.LogicalStart - spanStart;
                    break;
                }
                else if (Math.Abs(bar.EndX - mouseX) < radius)
                {
                    x = (long)bar.LogicalEnd - spanStart;
                    break;
                }
            }

            base.FilterMouseMoveCoordinate(e, spanStart, ref x);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UpdateHint(e);
        }

        /// <summary>
        /// Does nothing when no FloatingHint is attached. Merged bars report their record count and
        /// suggest zooming in; single records show their tag, if any, on its own line above the
        /// duration.
        /// </summary>
        private void UpdateHint(MouseEventArgs e)
        {
            if (FloatingHint != null)
            {
                var mousePosition = e.GetPosition(this);
                var mouseX = mousePosition.X;
                var bar = _Bars.FirstOrDefault(b => b.ContainsCoordinate(mouseX));
                if (bar != null)
                {
                    if (bar.OriginalRecords != null)
                        FloatingHint.Hint = new BasicFloatingHint(string.Format("{0} occurences shown together", bar.OriginalRecords.Count), "Double-click to zoom in");
                    else
                    {
                        string startMessage = "";
                        if (!string.IsNullOrEmpty(bar.OriginalRecord.Tag))
                            startMessage = bar.OriginalRecord.Tag + "\n";

                        // A record longer than the visible span cannot be fully shown. Its hint
                        // gives the shown percentage and offers zoom out. With no span, the plain
                        // duration hint is shown instead.
                        if (VisibleSpan != null && bar.OriginalRecord.Length > (ulong)(VisibleSpan?.Span.Size ?? 0))
                            FloatingHint.Hint = new BasicFloatingHint(startMessage + string.Format("Duration: {0} ({1:f0}% shown)",
                                SafeTimeUnit.FormatValue((long)bar.OriginalRecord.Length),
                                VisibleSpan.Span.Size * 100.0 / bar.OriginalRecord.Length), "Double-click to zoom out");
                        else
                            FloatingHint.Hint = new BasicFloatingHint(startMessage + "Duration: " +
                             SafeTimeUnit.FormatValue((long)bar.OriginalRecord.Length), null);
                    }
                }
                else
                    FloatingHint.Hint = null;

                // Called even when the hint was cleared, so the hint sees every mouse event over
                // the bar.
                FloatingHint.HandleMouseEvent(e, false);
            }
        }

        /// <summary>
        /// Wheel zooming changes the span, so the hint is refreshed after it too.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            UpdateHint(e);
        }

        /// <summary>
        /// A left double-click over a bar changes VisibleSpan: merged bars are zoomed into, and a
        /// single record longer than the current span is zoomed out to. Other clicks only reach the
        /// base handler.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
        
            if (e.ChangedButton == MouseButton.Left && e.ClickCount >= 2)
            {
                if (VisibleSpan != null)
                {
                    var mousePosition = e.GetPosition(this);

                    var mouseX = mousePosition.X;
                    var bar = _Bars.FirstOrDefault(b => b.ContainsCoordinate(mouseX));
                    if (bar != null)
                    {
                        if (bar.OriginalRecords != null)
                        {
                            //  Zoom into the original records: it should be roughly 1/4th of the space between pixels after rescaling
                            var firstStart = bar.OriginalRecords[1].Start;
                            var firstEnd = bar.OriginalRecords[0].End;

                            // Holds the logical gap between the end of the first merged record and
                            // the start of the second, or 0 if they touch or overlap.
                            var pixelWidth = firstStart > firstEnd ? (firstStart - firstEnd) : 0;
                            // ActualWidth / 16 scales the gap so that it spans about a quarter of
                            // a quarter of the new view. For example, a gap of 100 ticks at 800 px
                            // width gives a span of 5000 ticks.
                            // With no gap between the first two records, the view covers all merged records instead.
                            var newSize = pixelWidth > 0 ? (ulong)(pixelWidth * (ActualWidth / 4 / 4)) : bar.OriginalRecords.Max(rec => rec.End) - bar.LogicalStart;

                            // Called before each assignment of Span in this class.
                            VisibleSpan.OnVisibleSpanChangingExplicitly();
                            // Centres the new span on the end of the first merged record; Math.Min
                            // keeps the start from going below zero. For example, an end of 3000
                            // and a size of 5000 give a start of 500, while an end of 1000 gives a
                            // start of 0.
                            VisibleSpan.Span = new RealTimeSpan(bar.OriginalRecords[0].End - Math.Min(bar.OriginalRecords[0].End, newSize / 2), newSize);
                        }
                        else
                        {
                            // A single record that fits inside the span ignores the double-click.
                            if (bar.OriginalRecord.Length > VisibleSpan.Span.Size)
                            {
                                VisibleSpan.OnVisibleSpanChangingExplicitly();
                                // The new span is twice the record length, centred on the record's
                                // start and clamped at zero: a record at 1000 of length 600 gives
                                // 700 to 1900, and one at 200 gives 0 to 1200.
                                VisibleSpan.Span = new RealTimeSpan(bar.OriginalRecord.Start - Math.Min(bar.OriginalRecord.Start, bar.OriginalRecord.Length / 2), bar.OriginalRecord.Length * 2);
                            }
                        }

                        // _Bars keeps the previous layout until the next render, but the hint text
                        // is rebuilt against the new span size.
                        UpdateHint(e);
                    }
                }
            }
        }

        /// <summary>
        /// Without a data source or with an empty span nothing is drawn, not even the background.
        /// Otherwise the background is filled, records are laid out into _Bars, and each bar is
        /// drawn with the merged or normal brush plus, where it fits, its centred tag.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var dataSource = DataContext as IResourceOccupancyDataSource;
            var visibleSpan = VisibleSpan?.Span ?? new RealTimeSpan();
            if (dataSource == null || visibleSpan.Size == 0)
                return;

            var normalBrush = dataSource.NormalBrush;
            var mergedBrush = dataSource.MergedBrush;

            // Cleared before layout so bars from a previous span never take part in hit-testing.
            _Bars.Clear();
            PlacedBar previousPlacedBar = null;

            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            foreach (var r in dataSource.GetRecords(visibleSpan.Start, visibleSpan.Size))
            {
                // Records ending before the span are skipped. The break below relies on records
                // arriving in ascending start order, since nothing after the first record starting
                // past the span end is read.
                if (r.End < visibleSpan.Start)
                    continue;

                if (r.Start > visibleSpan.Start + visibleSpan.Size)
                    break;

                // StartX clamps the record start to the span start before scaling by
                // _VirtualToScreenRatio, and EndX is capped at ActualWidth, so only the visible
                // part is placed.
                var placedBar = new PlacedBar() { StartX = (Math.Max(r.Start, visibleSpan.Start) - visibleSpan.Start) * _VirtualToScreenRatio,
                     EndX = Math.Min((r.End - visibleSpan.Start) * _VirtualToScreenRatio, ActualWidth),
                     OriginalRecord = r};

                // Very short records are widened to MinimumObjectWidth so they stay visible and
                // clickable.
                if (placedBar.EndX < placedBar.StartX + MinimumObjectWidth)
                    placedBar.EndX = placedBar.StartX + MinimumObjectWidth;

                // Neighbours closer than MinimumObjectWidth are either split apart or merged. If
                // the previous bar is still single and the two together exceed 16 px, each loses 2
                // px at the touching side and both stay separate: 10–14 and 16–30 become 10–12 and
                // 18–30. Otherwise the previous bar grows over the new one: 10–14 and 16–22 become
                // one bar, 10–22, holding both records.
                if (previousPlacedBar != null && placedBar.StartX - previousPlacedBar.EndX < MinimumObjectWidth)
                {
                    if (previousPlacedBar.OriginalRecords == null && placedBar.EndX - previousPlacedBar.StartX > 16)
                    {
                        previousPlacedBar.EndX -= 2;
                        placedBar.StartX += 2;
                        _Bars.Add(previousPlacedBar = placedBar);
                    }
                    else
                    {
                        previousPlacedBar.EndX = placedBar.EndX;
                        // The first record of a merge is moved into the list, so OriginalRecords
                        // holds every merged record in order.
                        if (previousPlacedBar.OriginalRecords == null)
                            previousPlacedBar.OriginalRecords = new List<ResourceOccupancyRecord>() { previousPlacedBar.OriginalRecord };
                        previousPlacedBar.OriginalRecords.Add(r);
                    }
                }
                else
                {
                    _Bars.Add(previousPlacedBar = placedBar);
                }
            }

            foreach (var bar in _Bars)
            {
                if (bar.EndX >= bar.StartX)
                {
                    drawingContext.DrawRectangle(bar.OriginalRecords != null ? mergedBrush : normalBrush, null,
                        new Rect(bar.StartX, 0, bar.EndX - bar.StartX, ActualHeight));

                    // Only unmerged bars get a label, and only when both a typeface and a text
                    // brush are set.
                    if (bar.OriginalRecords == null && bar.OriginalRecord.Tag != null && Typeface != null && dataSource.TextBrush != null)
                    {
                        FormattedText text = new FormattedText(bar.OriginalRecord.Tag, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, FontSize, dataSource.TextBrush);
                        // The label is drawn only if it fits with MinimumObjectWidth to spare, and
                        // it is centred both ways in the bar.
                        if (bar.EndX - bar.StartX - MinimumObjectWidth > text.Width)
                        {
                            drawingContext.DrawText(text, new Point(bar.StartX + (bar.EndX - bar.StartX - text.Width) / 2, (ActualHeight - text.Height) / 2));
                        }
                    }
                }
            }

            base.OnRender(drawingContext);
        }
    }
}
