/*
 * Draws a scalar series as a step chart. Each record's value is held as a block from its timestamp
 * up to the next record's timestamp, and block height shows the value between the data source's
 * minimum and maximum. OnRender rebuilds _Bars on each pass, merging blocks narrower than two
 * minimum widths into one bar whose height is the time-weighted average of its records. The mouse
 * handlers hit-test the last layout: FilterMouseMoveCoordinate snaps to block edges, and
 * UpdateHint shows the value or average and stores the bar under the cursor in _HighlightedBar,
 * which OnRender outlines and OnMouseLeave clears.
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
    public class ScalarBlockBar : RealtimeWatchBarBase
    {
        const double MinimumObjectWidth = 4;          //  Even when some object is actually <MinimumObjectWidth pixels wide, we still draw it as a 4-pixel wide object

        /// <summary>
        /// Brush for the outline drawn around the highlighted block; white by default.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealtimeWatchBarBase), new PropertyMetadata(Brushes.White));
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }

        List<PlacedBlockBar> _Bars = new List<PlacedBlockBar>();
        /// <summary>
        /// Kept across renders. Because _Bars is rebuilt each time, OnRender matches it by logical
        /// start and end rather than by reference.
        /// </summary>
        PlacedBlockBar _HighlightedBar;

        /// <summary>
        /// A block in pixel coordinates, with its logical bounds stored separately because merging
        /// extends both.
        /// </summary>
        private class PlacedBlockBar
        {
            public double StartX, EndX;
            public ScalarRealtimeRecord OriginalRecord;

            //  For a record created by coalescing multiple contiguous records, this holds them all. We don't allow multiple,
            //  non-contiguous records in the same bar to avoid confusions due to uneven distribution.
            public List<ScalarRealtimeRecord> OriginalRecords;

            //  For combined records uses timestamps of the initial record and the last record of the ORIGINAL record 
            public ulong LogicalStart;
            public ulong LogicalEnd;

            /// <summary>
            /// Pixel edges are rounded to whole pixels and EndX is capped at presenterWidth.
            /// logicalStart must be at or after span.Start, since the subtraction is unsigned;
            /// OnRender ensures this with Math.Max.
            /// </summary>
            public PlacedBlockBar(ulong logicalStart, ulong logicalEnd, RealTimeSpan span, double ratio, double presenterWidth)
            {
                StartX = Math.Round((logicalStart - span.Start) * ratio);
                EndX = Math.Round(Math.Min((logicalEnd - span.Start) * ratio, presenterWidth));
                LogicalStart = logicalStart;
                LogicalEnd = logicalEnd;
            }

            public double Value
            {
                get
                {
                    if (OriginalRecords != null)
                    {
                        double sum = 0, timeSum = 0;
                        for (int i = 0; i < OriginalRecords.Count; i++)
                        {
                            // Weights each merged value by its duration, measured from its own
                            // timestamp (clipped to LogicalStart) to the next record's timestamp
                            // or, for the last record, to LogicalEnd. If the durations add up to 0,
                            // the result is NaN, and rendering treats NaN as a zero height.
                            var start = Math.Max(OriginalRecords[i].Timestamp, LogicalStart);
                            var end = i + 1 < OriginalRecords.Count ? OriginalRecords[i + 1].Timestamp : LogicalEnd;
                            var duration = end - start;
                            sum += OriginalRecords[i].Value * duration;
                            timeSum += duration;
                        }

                        // Example: records at 0 with value 10 and at 30 with value 20, merged over
                        // 0 to 100, give (10·30 + 20·70) / 100 = 17.
                        return sum / timeSum;
                    }

                    return OriginalRecord.Value;
                }
            }

            /// <summary>
            /// Inclusive on both edges; the first matching bar in _Bars wins.
            /// </summary>
            public bool ContainsCoordinate(double x)
            {
                return x >= StartX && x <= EndX;
            }
        }


        /// <summary>
        /// Snaps x to the logical start or end of the first block edge within SnapRadius pixels,
        /// checking each block's start before its end, then hands x to the base filter.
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
        /// Drops the highlight when the cursor leaves, re-rendering only if a highlight was set.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_HighlightedBar != null)
            {
                _HighlightedBar = null;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Merged bars show their time-weighted average and record count; a single record shows its
        /// OptionalValueMessage when present, otherwise its value to two decimals.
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
                        FloatingHint.Hint = new BasicFloatingHint(string.Format("{0:f2} (average of {1} values)", bar.Value, bar.OriginalRecords.Count));
                    else if (bar.OriginalRecord.OptionalValueMessage != null)
                        FloatingHint.Hint = new BasicFloatingHint(bar.OriginalRecord.OptionalValueMessage ?? "");
                    else
                        FloatingHint.Hint = new BasicFloatingHint(string.Format("{0:f2}", bar.OriginalRecord.Value));
                }
                else
                    FloatingHint.Hint = null;

                // Re-renders only when a different bar comes under the cursor, so movement within
                // one bar causes no redraw.
                if (bar != _HighlightedBar)
                {
                    _HighlightedBar = bar;
                    InvalidateVisual();
                }

                FloatingHint.HandleMouseEvent(e, false);
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            UpdateHint(e);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var dataSource = DataContext as IScalarRealtimeDataSource;
            var visibleSpan = VisibleSpan?.Span ?? new RealTimeSpan();
            if (dataSource == null || visibleSpan.Size == 0)
                return;

            _Bars.Clear();
            PlacedBlockBar previousPlacedBar = null;

            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            // Each block is emitted one iteration late: a record is placed only once the next
            // record's timestamp supplies its end.
            ScalarRealtimeRecord? previousRecord = null;
			double minVal = dataSource.MinimumValue, maxVal = dataSource.MaximumValue;

            var brush = dataSource.NormalBrush;

            // A synthetic record stamped at the span end is appended, so the last real record
            // still gets a block that reaches the right edge.
            foreach (var r in dataSource.GetRecords(visibleSpan.Start, visibleSpan.Size).Concat(new ScalarRealtimeRecord[] { new ScalarRealtimeRecord() { Timestamp = visibleSpan.Start + visibleSpan.Size } }))
            {
                // Records before the span only update previousRecord, so the last one before the
                // span start becomes the first block, clipped to begin at the span start.
                if (r.Timestamp < visibleSpan.Start || previousRecord == null)
                {
                    previousRecord = r;
                    continue;
                }

                var placedBar = new PlacedBlockBar(Math.Max(previousRecord.Value.Timestamp, visibleSpan.Start), r.Timestamp, visibleSpan, _VirtualToScreenRatio, ActualWidth)
                { 
                    OriginalRecord = previousRecord.Value
                };

                // If the new block would end less than 8 px after the previous bar starts, the
                // previous bar absorbs it, taking over its pixel and logical end and adding its
                // record.
                if (previousPlacedBar != null && placedBar.EndX - previousPlacedBar.StartX < MinimumObjectWidth * 2)
                {
                    previousPlacedBar.EndX = placedBar.EndX;
                    previousPlacedBar.LogicalEnd = placedBar.LogicalEnd;

                    if (previousPlacedBar.OriginalRecords == null)
                        previousPlacedBar.OriginalRecords = new List<ScalarRealtimeRecord>() { previousPlacedBar.OriginalRecord };
                    previousPlacedBar.OriginalRecords.Add(previousRecord.Value);
                }
                else
                {
                    // Only separate blocks get the minimum width; merged bars keep their combined
                    // extent.
                    if (placedBar.EndX < placedBar.StartX + MinimumObjectWidth)
                        placedBar.EndX = placedBar.StartX + MinimumObjectWidth;

                    _Bars.Add(previousPlacedBar = placedBar);
                }

                previousRecord = r;
                // Stops after the first block that ends past the span. The synthetic closing
                // record sits exactly at the span end and does not trigger this.
                if (r.Timestamp > visibleSpan.Start + visibleSpan.Size)
                    break;
            }

            foreach (var bar in _Bars)
            {
                if (bar.EndX >= bar.StartX)
                {
                    // Example: with minimum 0 and maximum 50, a value of 20 gives 0.4, so a 30 px
                    // high strip draws a 12 px block up from the bottom. Values outside the range
                    // are clamped to 0 or 1, and NaN becomes 0.
                    var normalizedValue = (bar.Value - minVal) / (maxVal - minVal);
                    if (normalizedValue < 0 || double.IsNaN(normalizedValue))
                        normalizedValue = 0;
                    if (normalizedValue > 1)
                        normalizedValue = 1;

                    Pen highlightPen = null;
                    // Outlined only when the bar covers the highlighted bar's logical range and
                    // has a non-zero height.
                    if(_HighlightedBar != null && bar.LogicalStart == _HighlightedBar.LogicalStart && 
                       bar.LogicalEnd == _HighlightedBar.LogicalEnd && normalizedValue != 0)
                        highlightPen = new Pen(Foreground, 1);

                    double height = ActualHeight * normalizedValue;
                    if (normalizedValue > 0 && height < 1)
                        height = 1; //  Always show something if >0

                    drawingContext.DrawRectangle(brush, highlightPen,
                        new Rect(bar.StartX, ActualHeight - height, bar.EndX - bar.StartX, height));
                }
            }

            base.OnRender(drawingContext);
        }
    }
}
