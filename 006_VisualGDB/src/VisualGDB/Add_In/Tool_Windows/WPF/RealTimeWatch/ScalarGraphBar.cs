/*
 * Plots a scalar series as a polyline across the visible span, with one vertex per record
 * timestamp and values mapped between the data source's minimum and maximum by MapValue. OnRender
 * rebuilds _Points on each pass. Records that land within two minimum widths of a point are folded
 * into it, and that point then plots their mean and gets a half-opacity box spanning their minimum
 * and maximum. The line is extended to a point beyond each side of the span and then cut at the
 * left and right edges. The mouse handlers work on the last layout: FilterMouseMoveCoordinate
 * snaps to point positions, and UpdateHint sets _HighlightedPoint, which OnRender marks with a
 * small square.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class ScalarGraphBar : RealtimeWatchBarBase
    {
        const double MinimumObjectWidth = 4;          //  Even when some object is actually <MinimumObjectWidth pixels wide, we still draw it as a 4-pixel wide object
        
        /// <summary>
        /// Pen colour for the highlight square around the point under the cursor; white by default.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(ScalarGraphBar), new PropertyMetadata(Brushes.White));
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }

        List<GraphPoint> _Points = new List<GraphPoint>();
        /// <summary>
        /// Survives re-renders and is matched to the new points by MappedX.
        /// </summary>
        GraphPoint _HighlightedPoint;

        /// <summary>
        /// One vertex at a record's timestamp. After merging it stands for several records, and
        /// MaxMappedX holds the X of the last one folded in.
        /// </summary>
        private class GraphPoint
        {
            public double MappedX;
            public ulong LogicalX;

            //  For cases where multiple original points are mapped to the same mapped position
            public ScalarRealtimeRecord OriginalRecord;
            public List<ScalarRealtimeRecord> OriginalRecords;

            /// <summary>
            /// Plain mean of the merged values, not weighted by time; MinValue and MaxValue give
            /// the vertical bounds of the envelope box.
            /// </summary>
            public double Value
            {
                get
                {
                    if (OriginalRecords == null)
                        return OriginalRecord.Value;
                    else
                        return OriginalRecords.Average(r => r.Value);
                }
            }

            public double MinValue
            {
                get
                {
                    if (OriginalRecords == null)
                        return OriginalRecord.Value;
                    else
                        return OriginalRecords.Min(r => r.Value);
                }
            }

            public double MaxValue
            {
                get
                {
                    if (OriginalRecords == null)
                        return OriginalRecord.Value;
                    else
                        return OriginalRecords.Max(r => r.Value);
                }
            }

            /// <summary>
            /// Set only when a point absorbs others; OnRender uses it as the right edge of the
            /// envelope box.
            /// </summary>
            internal double MaxMappedX;

            public override string ToString()
            {
                return string.Format("{0} - {1}", MappedX, MaxMappedX);
            }

            public bool ContainsCoordinate(double x)
            {
                // A point is hit within 10 px on either side. Overlapping zones resolve to the
                // leftmost point, because UpdateHint takes the first match.
                return Math.Abs(x - MappedX) <= 10;
            }
        }
        
        /// <summary>
        /// Snaps x to the logical timestamp of the first point within SnapRadius pixels of the
        /// cursor, then passes it to the base filter.
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
            var modifiedPosition = e.GetPosition(this);
            var mouseX = modifiedPosition.X;
            var radius = SnapRadius;

            foreach (var point in _Points)
            {
                if (Math.Abs(point.MappedX - mouseX) < radius)
                {
                    x = (long)point.LogicalX - spanStart;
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

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_HighlightedPoint != null)
            {
                _HighlightedPoint = null;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Merged points show their average and count; other points show OptionalValueMessage or
        /// the value. The highlight changes, and a redraw is requested, only when a different point
        /// is under the cursor.
        /// </summary>
        private void UpdateHint(MouseEventArgs e)
        {
            if (FloatingHint != null)
            {
                var mousePosition = e.GetPosition(this);
                var mouseX = mousePosition.X;
                var point = _Points.FirstOrDefault(b => b.ContainsCoordinate(mouseX));
                if (point != null)
                {
                    if (point.OriginalRecords != null)
                        FloatingHint.Hint = new BasicFloatingHint(string.Format("{0:f2} (average of {1} values)", point.Value, point.OriginalRecords.Count));
                    else if (point.OriginalRecord.OptionalValueMessage != null)
                        FloatingHint.Hint = new BasicFloatingHint(point.OriginalRecord.OptionalValueMessage ?? "");
                    else
                        FloatingHint.Hint = new BasicFloatingHint(string.Format("{0:f2}", point.OriginalRecord.Value));
                }
                else
                    FloatingHint.Hint = null;

                if (point != _HighlightedPoint)
                {
                    _HighlightedPoint = point;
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
            // Any exception while rendering ends the pass silently, keeping whatever was drawn
            // before it.
            try
            {
                var dataSource = DataContext as IScalarRealtimeDataSource;
                var visibleSpan = VisibleSpan?.Span ?? new RealTimeSpan();
                if (dataSource == null || visibleSpan.Size == 0)
                    return;

                _Points.Clear();
                GraphPoint previousPoint = null;

                drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
                ScalarRealtimeRecord? previousRecord = null;
                double minVal = dataSource.MinimumValue, maxVal = dataSource.MaximumValue;

                var brush = dataSource.NormalBrush;
                // Cloned so that halving the opacity for the envelope boxes leaves the data
                // source's brush unchanged.
                var lightBrush = brush.Clone();
                lightBrush.Opacity *= 0.5;

                // The closing record at ulong.MaxValue only serves as the successor of the last
                // real record, so that record gets a point; it is never placed itself.
                foreach (var r in dataSource.GetRecords(visibleSpan.Start, visibleSpan.Size).Concat(new ScalarRealtimeRecord[] { new ScalarRealtimeRecord() { Timestamp = ulong.MaxValue } }))
                {
                    // Each point is placed for previousRecord, so the last record before the span
                    // start becomes the first point and lies left of the edge.
                    if (r.Timestamp < visibleSpan.Start || previousRecord == null)
                    {
                        previousRecord = r;
                        continue;
                    }

                    var placedPoint = new GraphPoint()
                    {
                        OriginalRecord = previousRecord.Value,
                        LogicalX = previousRecord.Value.Timestamp,
                        MappedX = Math.Round(unchecked((long)(previousRecord.Value.Timestamp - visibleSpan.Start)) * _VirtualToScreenRatio)
                    };

                    // Records within 8 px of the current group's first point fold into it, so a
                    // group never spans 8 px or more.
                    if (previousPoint != null && placedPoint.MappedX - previousPoint.MappedX < MinimumObjectWidth * 2)
                    {
                        previousPoint.MaxMappedX = placedPoint.MappedX;

                        if (previousPoint.OriginalRecords == null)
                            previousPoint.OriginalRecords = new List<ScalarRealtimeRecord>() { previousPoint.OriginalRecord };
                        previousPoint.OriginalRecords.Add(previousRecord.Value);
                    }
                    else
                        _Points.Add(previousPoint = placedPoint);

                    // Stops after placing the first point past the span end, so the line has a
                    // vertex beyond each edge to cut against.
                    if (previousRecord.Value.Timestamp > visibleSpan.Start + visibleSpan.Size)
                        break;
                    previousRecord = r;
                }

                // With fewer than two points, no line, box or highlight is drawn.
                if (_Points.Count >= 2)
                {
                    var points = _Points.Select(p => new Point(p.MappedX, MapValue(p.Value, minVal, maxVal))).ToArray();

                    var length = points.Length - 1;
                    // Moves a point left of the view onto x = 0 along the first segment: from
                    // (-10, 50) to (10, 30), dx is 20 and dy is -20, so the new point is (0, 40).
                    if (points[0].X < 0)
                    {
                        var dx = points[1].X - points[0].X;
                        var dy = points[1].Y - points[0].Y;
                        points[0] = new Point(0, points[0].Y + dy * -points[0].X / dx);
                    }

                    // Likewise cuts the last segment at ActualWidth by interpolating from the
                    // second-to-last point.
                    if (points[length].X > ActualWidth)
                    {
                        var dx = points[length].X - points[length - 1].X;
                        var dy = points[length].Y - points[length - 1].Y;
                        points[length] = new Point(ActualWidth, points[length - 1].Y + dy * (ActualWidth - points[length - 1].X) / dx);
                    }

                    // An open figure of stroked line segments through all the points.
                    PathFigure pathFigure = new PathFigure(points.First(), points.Skip(1).Select(p => new LineSegment(p, true)), false);

                    for (int i = 0; i < _Points.Count; i++)
                    {
                        var point = _Points[i];
                        if (point.OriginalRecords != null)
                        {
                            // The envelope box runs from the group's first to its last X and from
                            // its highest to its lowest value, clipped to the view. It is drawn
                            // only if its left edge is past 0 and its bounds are in order.
                            var left = Math.Max(0, point.MappedX);
                            var right = Math.Min(point.MaxMappedX, ActualWidth);
                            var top = MapValue(point.MaxValue, minVal, maxVal);
                            var bottom = MapValue(point.MinValue, minVal, maxVal);


                            if (left > 0 && right >= left && bottom > 0 && bottom >= top)
                                drawingContext.DrawRectangle(lightBrush, null, new Rect(left, top, right - left, bottom - top));
                        }

                        // A 10 px square centred on the plotted point, clipped to the control,
                        // marks the highlighted point.
                        if (point.MappedX == _HighlightedPoint?.MappedX)
                        {
                            var left = Math.Max(points[i].X - 5, 0);
                            var right = Math.Min(points[i].X + 5, ActualWidth);
                            var top = Math.Max(points[i].Y - 5, 0);
                            var bottom = Math.Min(points[i].Y + 5, ActualHeight);

                            if (left > 0 && right >= left && bottom > 0 && bottom >= top)
                                drawingContext.DrawRectangle(null, new Pen(Foreground, 1), new Rect(new Point(left, top), new Point(right, bottom)));
                        }
                    }

                    // The line is drawn after the boxes, so it lies on top of them.
                    drawingContext.DrawGeometry(null, new Pen(brush, 2), new PathGeometry(new PathFigure[] { pathFigure }));
                }
                base.OnRender(drawingContext);
            }
            catch
            {
                return;
            }

        }

        /// <summary>
        /// Clamps the value to the range and flips it so larger values sit higher: with a range of
        /// 0 to 100 and a 200 px height, 25 maps to y = 150.
        /// </summary>
        private double MapValue(double val, double minValue, double maxValue)
        {
            val = Math.Max(minValue, val);
            val = Math.Min(maxValue, val);
            return ActualHeight - (val - minValue) / (maxValue - minValue) * ActualHeight;
        }
    }
}
