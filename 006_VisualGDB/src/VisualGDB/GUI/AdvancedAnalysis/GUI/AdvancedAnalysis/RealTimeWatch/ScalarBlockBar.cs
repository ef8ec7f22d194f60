/*
 * Draws a scalar data source as a row of bars across the visible time span: either rectangles
 * whose height follows the value, or labelled hexagon blocks. OnRender rebuilds the shared _Bars
 * list on each pass. Each record becomes a bar that lasts until the next record, and bars too
 * narrow to show are merged into their neighbour. The mouse handlers search that list afterwards.
 * Moves snap to bar edges, hovering picks a bar for the hint and highlight, and a double click
 * passes the clicked record back to the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public class ScalarBlockBar : RealtimeWatchBarBaseWithFont
    {
        /// <summary>
        /// Narrowest bar in pixels. In hexagon mode OnRender adds 2 × HexPartWidth, giving 14.
        /// Twice the resulting width is the limit below which adjacent bars merge.
        /// </summary>
        private const double MinimumBarWidth = 4;
        /// <summary>
        /// Length of each slanted hexagon end, and also the margin kept free on each side of a
        /// label.
        /// </summary>
        private const double HexPartWidth = 5;

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealtimeWatchBarBase), 
            new PropertyMetadata(Brushes.White));

        /// <summary>
        /// Bars placed by the last OnRender. Hit tests, snapping and double clicks all read this
        /// list, so they match what was last drawn.
        /// </summary>
        private List<PlacedBlockBar> _Bars = new List<PlacedBlockBar>();

        private PlacedBlockBar _HighlightedBar;

        /// <summary>
        /// Cached hexagon pen and the brush it was built from. _FillBrush is that brush's colour at
        /// alpha 128 when the brush is solid, and null otherwise.
        /// </summary>
        private Pen _HexPen;
        private Brush _HexBrush;
        private Brush _FillBrush; 

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// If the pointer is within SnapRadius pixels of a bar's start or end, x becomes that
        /// edge's logical time relative to spanStart. The first matching bar wins, with its start
        /// checked before its end. The base filter still runs afterwards.
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
            Point point = e.GetPosition(this);
            double xRaw = point.X;
            double radius = SnapRadius;

            foreach (var bar in _Bars)
            {
                if (Math.Abs(bar.StartX - xRaw) < radius)
                {
                    x = (long) bar.LogicalStart - spanStart;
                    break;
                }

                if (Math.Abs(bar.EndX - xRaw) < radius)
                {
                    x = (long) bar.LogicalEnd - spanStart;
                    break;
                }
            }

            base.FilterMouseMoveCoordinate(e, spanStart, ref x);
        }

        /// <summary>
        /// Forwards a double click on an unmerged bar to an IScalarRealtimeDataSource2 source,
        /// passing that bar's record and the time under the pointer. Exceptions are logged rather
        /// than escaping the handler.
        /// </summary>
        public override void HandleMouseDoubleClick(MouseEventArgs e)
        {
            base.HandleMouseDoubleClick(e);

            IScalarRealtimeDataSource2 source = DataContext as VisualGDB.Backend.AdvancedAnalysis.IScalarRealtimeDataSource2;
            if (source != null)
            {
                try
                {
                    Point point = e.GetPosition(this);
                    double x = point.X;

                    RealTimeSpan visible = VisibleSpan?.Span ?? new RealTimeSpan();
                    // Without a span or a positive pixels-per-time ratio, a pixel cannot be
                    // converted into a usable time.
                    if (visible.Size == 0 || _VirtualToScreenRatio <= 0)
                        return;

                    // Example: with a ratio of 0.5 pixels per unit, x = 100 and a span starting at
                    // 1000, the timestamp is 100 / 0.5 + 1000 = 1200.
                    ulong timestamp = (ulong) (x / _VirtualToScreenRatio + visible.Start);

                    // Merged bars stand for several records, so only a single-record bar is
                    // reported. The first bar covering x is used.
                    foreach (var p in _Bars)
                        if (x >= p.StartX && x <= p.EndX && p.OriginalRecords == null)
                        {
                            source.HandleDoubleClick(new HandleDoubleClickArgs(p.OriginalRecord, timestamp));
                            break;
                        }
                }
                catch (Exception ex)
                {
                    MessageDialogs.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Redraws only when a highlight was actually set.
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
        /// When the bar under the pointer changes, _HighlightedBar is updated and a redraw is
        /// scheduled so the outline follows. Returns the bar's Text, or null when no bar is hit or
        /// no span is visible.
        /// </summary>
        public override object GetFloatingHint(MouseEventArgs e)
        {
            if (VisibleSpan != null)
            {
                Point point = e.GetPosition(this);
                double x = point.X;

                PlacedBlockBar bar = _Bars.FirstOrDefault(b => b.ContainsCoordinate(x));
                if (bar != _HighlightedBar)
                {
                    _HighlightedBar = bar;
                    InvalidateVisual();
                }

                if (bar != null)
                    return new BasicFloatingHint(bar.Text, null);

                return null;

            }

            return null;
        }

        /// <summary>
        /// One drawn bar: its pixel edges, the logical range it covers, and either one record or,
        /// once merged, every record folded into it.
        /// </summary>
        private class PlacedBlockBar
        {
            public double StartX;
            public double EndX;
            public ScalarRealtimeRecord OriginalRecord;
            public List<ScalarRealtimeRecord> OriginalRecords;
            public ulong LogicalStart;
            public ulong LogicalEnd;

            private bool _IsHex;

            /// <summary>
            /// Only EndX is clamped to presenterWidth. Callers pass logicalStart no earlier than
            /// span.Start, which keeps the unsigned subtraction from wrapping. Example: span start
            /// 1000, range 1000–1300 and ratio 0.5 give StartX 0 and EndX 150.
            /// </summary>
            public PlacedBlockBar(ulong logicalStart, ulong logicalEnd, RealTimeSpan span, double ratio, double presenterWidth, bool isHex)
            {
                StartX = Math.Round((logicalStart - span.Start) * ratio);
                EndX = Math.Round(Math.Min((logicalEnd - span.Start) * ratio, presenterWidth));
                LogicalStart = logicalStart;
                LogicalEnd = logicalEnd;
                _IsHex = isHex;
            }

            /// <summary>
            /// For merged bars this is a duration-weighted average. Each record is weighted by the
            /// time it stays current, up to the next record's timestamp or LogicalEnd for the last,
            /// counted from no earlier than LogicalStart.
            /// </summary>
            public double Value
            {
                get
                {
                    if (OriginalRecords != null)
                    {
                        double sum = 0;
                        double total = 0;

                        for (int i = 0; i < OriginalRecords.Count; i++)
                        {
                            // Example: with LogicalStart 100, LogicalEnd 160 and records at 100
                            // (value 2) and 130 (value 5), the durations are 30 and 30, so the
                            // average is 3.5. If every duration is zero, the result is NaN, and
                            // OnRender later treats NaN as zero height.
                            ulong recordStart = Math.Max(OriginalRecords[i].Timestamp, LogicalStart);
                            ulong recordEnd = i == OriginalRecords.Count - 1 ? LogicalEnd : OriginalRecords[i + 1].Timestamp;
                            double duration = recordEnd > recordStart ? recordEnd - recordStart : 0;
                            sum += OriginalRecords[i].Value * duration;
                            total += duration;
                        }

                        return sum / total;
                    }
                    else
                        return OriginalRecord.Value;
                }
            }

            /// <summary>
            /// Merged hexagon bars show only a record count, and merged rectangle bars show the
            /// weighted Value. Single records show their message when one is set.
            /// </summary>
            public string Text
            {
                get
                {
                    if (OriginalRecords != null)
                    {
                        if (_IsHex)
                            return $"({OriginalRecords.Count} records)";
                        else
                            return $"{Value:f2} (average of {OriginalRecords.Count} values)";
                    }
                    else if (OriginalRecord.OptionalValueMessage != null)
                        return OriginalRecord.OptionalValueMessage ?? "";
                    else
                        return $"{OriginalRecord.Value:f2}";
                }
            }

            public bool ContainsCoordinate(double x)
            {
                return x >= StartX && x <= EndX;
            }
        }

        /// <summary>
        /// Builds a closed six-point outline with points at the left and right middles and slanted
        /// ends HexPartWidth wide. OnRender draws bars narrower than its minimum as a line instead.
        /// </summary>
        private static PathGeometry CreateHexagon(double top, double left, double right, double bottom)
        {
            double middle = (top + bottom) / 2;

            Point start = new Point(left, middle);

            LineSegment[] segments = new LineSegment[]
            {
                new LineSegment(new Point(left + HexPartWidth, top), true),
                new LineSegment(new Point(right - HexPartWidth, top), true),
                new LineSegment(new Point(right, middle), true),
                new LineSegment(new Point(right - HexPartWidth, bottom), true),
                new LineSegment(new Point(left + HexPartWidth, bottom), true)
            };

            var figure = new PathFigure(start, segments, true);
            return new PathGeometry(new[] { figure });
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            IScalarRealtimeDataSource source = DataContext as VisualGDB.Backend.AdvancedAnalysis.IScalarRealtimeDataSource;
            RealTimeSpan span = VisibleSpan?.Span ?? new RealTimeSpan();

            if (source == null || span.Size == 0)
                return;

            bool isHex = source.DisplayStyle == ScalarDataDisplayStyle.Hexagon;
            double minimumBarWidth = MinimumBarWidth;
            if (isHex)
                minimumBarWidth += HexPartWidth * 2;

            _Bars.Clear();
            PlacedBlockBar previousBar = null;

            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            // The record that opens the pending bar. Each later record closes that bar at its own
            // timestamp.
            ScalarRealtimeRecord? previouRecord = null;
            var processedRecords = source.GetRecords(span.Start, span.Size);

            double minValue = source.MinimumValue;
            double maxValue = source.MaximumValue;
            var normalBrush = source.NormalBrush;

            ulong endTimestamp = span.Start + span.Size;

            // A sentinel at the span end closes the last real record's bar at the right edge.
            foreach (var record in processedRecords.Concat(new[] {new ScalarRealtimeRecord() {Timestamp = endTimestamp}}))
            {
                // Records before the span only replace the pending record, so the bar for the last
                // of them starts at span.Start.
                if (record.Timestamp < span.Start || !previouRecord.HasValue)
                    previouRecord = record;
                else
                {
                    // In hexagon mode, a record equal to the pending one is skipped, so a run of
                    // equal values becomes one block. The sentinel is never skipped, so the final
                    // block still closes.
                    if (isHex && previouRecord.HasValue && IsSameValue(previouRecord.Value, record) && record.Timestamp != endTimestamp)
                        continue;

                    PlacedBlockBar bar = new PlacedBlockBar(Math.Max(previouRecord.Value.Timestamp, span.Start), record.Timestamp, span, 
                        _VirtualToScreenRatio, ActualWidth, isHex) {OriginalRecord = previouRecord.Value};

                    // A new bar is folded into the previous one when the two together would be
                    // narrower than twice the minimum. Example: with a minimum of 4, a previous
                    // bar starting at pixel 10 and a new bar ending at 17 cover 7 < 8 pixels, so
                    // they merge.
                    if (previousBar != null && bar.EndX - previousBar.StartX < minimumBarWidth * 2)
                    {
                        previousBar.EndX = bar.EndX;
                        previousBar.LogicalEnd = bar.LogicalEnd;

                        if (previousBar.OriginalRecords == null)
                            previousBar.OriginalRecords = new List<ScalarRealtimeRecord>() {previousBar.OriginalRecord};

                        previousBar.OriginalRecords.Add(previouRecord.Value);
                    }
                    else
                    {
                        // Hexagon bars keep their real width; the narrow ones are drawn as a line
                        // later.
                        if (!isHex && bar.EndX < bar.StartX + minimumBarWidth)
                            bar.EndX = bar.StartX + minimumBarWidth;

                        _Bars.Add(previousBar = bar);
                    }

                    previouRecord = record;
                    // A record past the span end still closes the pending bar, clamped to the
                    // width. Nothing after it can be visible, so the loop stops.
                    if (record.Timestamp > span.Start + span.Size)
                        break;
                }
            }

            double normalizedY;
            int yReduction = 1;

            if (isHex)
            {
                // The pen is rebuilt only on first use or when the source's brush object changes.
                if (_HexPen == null || _HexBrush != normalBrush)
                {
                    _HexPen = new Pen(normalBrush, 1);
                    _HexBrush = normalBrush;
                    _FillBrush = null;

                    if (_HexBrush is SolidColorBrush solidBrush)
                        _FillBrush = new SolidColorBrush(Color.FromArgb(128, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B));
                }

                yReduction += 2;
            }

            double correctedHeight = ActualHeight - yReduction;

            foreach (PlacedBlockBar bar in _Bars)
            {
                // A bar whose StartX lies beyond the control, but whose EndX was clamped to
                // ActualWidth, ends before it starts and is skipped.
                if (bar.EndX < bar.StartX)
                    continue;

                if (isHex)
                {
                    // At this point previousBar is the last bar added, which gets a hexagon even
                    // when it is narrow.
                    if (bar.EndX - bar.StartX < minimumBarWidth && bar != previousBar)
                        drawingContext.DrawLine(_HexPen, new Point(bar.StartX, correctedHeight / 2), new Point(bar.EndX, correctedHeight / 2));
                    else
                    {
                        var geo = CreateHexagon(0, bar.StartX, bar.EndX, correctedHeight);

                        Brush fillBrush = null;
                        // Merged blocks get the translucent fill and no label. Single-record
                        // blocks get a centred label and no fill.
                        if (bar.OriginalRecords != null)
                            fillBrush = _FillBrush;
                        else
                        {
                            // Text that does not fit between the pointed ends becomes "...", and
                            // if even that does not fit, no text is drawn.
                            var availableSpace = bar.EndX - bar.StartX - HexPartWidth * 2;
                            var text = MakeFormattedText(bar.Text, Foreground);
                            if (text.Width > availableSpace)
                                text = MakeFormattedText("...", Foreground);

                            if (text.Width < availableSpace)
                                drawingContext.DrawText(text, new Point(bar.StartX + (bar.EndX - bar.StartX - text.Width) / 2, (correctedHeight - text.Height) / 2 ));
                        }

                        drawingContext.DrawGeometry(fillBrush, _HexPen, geo);
                    }
                }
                else
                {
                    // Example: limits 0 and 10 with a value of 2.5 give 0.25, which makes the bar
                    // a quarter of correctedHeight tall.
                    normalizedY = (bar.Value - minValue) / (maxValue - minValue);
                    if (normalizedY < 0 || double.IsNaN(normalizedY))
                        normalizedY = 0;
                    if (normalizedY > 1)
                        normalizedY = 1;

                    Pen outlinePen = null;

                    // Matched by logical range because _Bars holds new objects after each render.
                    // Zero-height bars get no outline.
                    if (_HighlightedBar != null && bar.LogicalStart == _HighlightedBar.LogicalStart && bar.LogicalEnd == _HighlightedBar.LogicalEnd 
                        && normalizedY != 0)
                        outlinePen = new Pen(Foreground, 1);

                    double barHeight = correctedHeight * normalizedY;
                    // Any non-zero value keeps at least one pixel of height.
                    if (normalizedY > 0 && barHeight < 1)
                        barHeight = 1;

                    drawingContext.DrawRectangle(normalBrush, outlinePen, new Rect(bar.StartX, correctedHeight - barHeight, bar.EndX - bar.StartX, barHeight));
                }
            }

            base.OnRender(drawingContext);
        }

        /// <summary>
        /// A change in either the value or the message ends a hexagon run.
        /// </summary>
        private bool IsSameValue(ScalarRealtimeRecord left, ScalarRealtimeRecord right)
        {
            return left.Value == right.Value && left.OptionalValueMessage == right.OptionalValueMessage;
        }
    }
}
