/*
 * Plots a scalar data source over the visible time span, either as a line graph or, for the binary
 * style, as a two-level step trace. OnRender turns each record into a point at its timestamp and
 * merges points closer than 8 pixels. The results go into _Points, which the mouse handlers use to
 * snap moves, pick the hovered point for the hint and highlight box, and redraw on change. Any
 * exception while rendering is discarded, keeping whatever was already drawn.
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
    public class ScalarGraphBar :RealtimeWatchBarBase
    {
        private const double MinimumObjectWidth = 4;

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(ScalarGraphBar),
            new PropertyMetadata(Brushes.White));

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// One plotted point: its pixel and logical x, plus either one record or the records merged
        /// into it. For merged points, Value is a plain mean, and MinValue and MaxValue give their
        /// range.
        /// </summary>
        private class GraphPoint
        {
            public double MappedX;
            public ulong LogicalX;
            public ScalarRealtimeRecord OriginalRecord;
            public List<ScalarRealtimeRecord> OriginalRecords;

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
            /// Pixel x of the last point merged into this one. It stays 0 for points that were
            /// never merged.
            /// </summary>
            internal double MaxMappedX;

            public override string ToString()
            {
                return string.Format("{0} - {1}", MappedX, MaxMappedX);
            }

            /// <summary>
            /// Hit radius is 10 pixels on either side and does not depend on SnapRadius.
            /// </summary>
            public bool ContainsCoordinate(double x)
            {
                return Math.Abs(x - MappedX) <= 10;
            }
        }

        private List<GraphPoint> _Points = new List<GraphPoint>();

        private GraphPoint _HighlightedPoint;

        /// <summary>
        /// Snaps to the first point within SnapRadius pixels, turning x into that point's time
        /// relative to spanStart. The base filter runs afterwards.
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
            Point point = e.GetPosition(this);
            double xRaw = point.X;
            double radius = SnapRadius;

            foreach (var p in _Points)
            {
                if (Math.Abs(p.MappedX - xRaw) < radius)
                {
                    x = (long)p.LogicalX - spanStart;
                    break;
                }
            }

            base.FilterMouseMoveCoordinate(e, spanStart, ref x);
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
        /// Picks the first point within 10 pixels and moves the highlight, redrawing when it
        /// changes. The returned text is the mean and count for merged points, otherwise the
        /// message when set, otherwise the value.
        /// </summary>
        public override object GetFloatingHint(MouseEventArgs e)
        {
            if (VisibleSpan != null)
            {
                Point point = e.GetPosition(this);
                double x = point.X;

                GraphPoint p = _Points.FirstOrDefault(b => b.ContainsCoordinate(x));
                if (p != _HighlightedPoint)
                {
                    _HighlightedPoint = p;
                    InvalidateVisual();
                }

                if (p != null)
                {
                    if (p.OriginalRecords != null)
                        return new BasicFloatingHint(string.Format("{0:f2} (average of {1} values)", p.Value, p.OriginalRecords.Count), null);
                    else if (p.OriginalRecord.OptionalValueMessage != null)
                        return new BasicFloatingHint(p.OriginalRecord.OptionalValueMessage ?? "", null);
                    else
                        return new BasicFloatingHint(string.Format("{0:f2}", p.OriginalRecord.Value), null);
                }

                // When no point is under the pointer, the span's shared hint is also cleared.
                VisibleSpan.Hint.Hint = null;
            }

            return null;
        }

        /// <summary>
        /// Builds the open step path for the binary style, drawing non-zero values at y = 0 (the
        /// top) and zero at the maximum height.
        /// </summary>
        class PathSegmentBuilder
        {
            private double _MaxBinaryHeight;
            private bool _Value;
            private Point _StartPoint;
            private List<PathSegment> _Segments = new List<PathSegment>();

            public PathSegmentBuilder(double maxBinaryHeight, GraphPoint firstPoint)
            {
                _MaxBinaryHeight = maxBinaryHeight;
                _Value = (firstPoint.Value != 0);
                _StartPoint = new Point(firstPoint.MappedX, _Value ? 0 : _MaxBinaryHeight);
            }

            /// <summary>
            /// When the level changes, adds a run at the old level up to mappedX and then an edge
            /// to the new level. Example: at level 1, AddPoint(50, false) adds (50, 0) and then
            /// (50, H) twice.
            /// </summary>
            public void AddPoint(double mappedX, bool val)
            {
                if (val != _Value)
                {
                    _Segments.Add(new LineSegment(new Point(mappedX, _Value ? 0 : _MaxBinaryHeight), true));
                    _Segments.Add(new LineSegment(new Point(mappedX, val ? 0 : _MaxBinaryHeight), true));
                }

                _Value = val;
                _Segments.Add(new LineSegment(new Point(mappedX, val ? 0 : _MaxBinaryHeight), true));
            }

            public Geometry Complete()
            {
                var figure = new PathFigure(_StartPoint, _Segments, false);
                return new PathGeometry(new[] { figure });
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            try
            {
                IScalarRealtimeDataSource source = DataContext as VisualGDB.Backend.AdvancedAnalysis.IScalarRealtimeDataSource;
                RealTimeSpan span = VisibleSpan?.Span ?? new RealTimeSpan();

                if (source == null || span.Size == 0)
                    return;

                bool isBinary = source.DisplayStyle == ScalarDataDisplayStyle.BinaryGraph;

                _Points.Clear();
                GraphPoint previousPoint = null;

                drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

                ScalarRealtimeRecord? previouRecord = null;
                var processedRecords = source.GetRecords(span.Start, span.Size);

                var minValue = source.MinimumValue;
                var maxValue = source.MaximumValue;

                var normalBrush = source.NormalBrush;

                // A half-opacity clone is used for the min–max bands so that the source's own
                // brush is left unchanged.
                var fainterBrush = normalBrush.Clone();
                fainterBrush.Opacity *= 0.5;

                // The low level of the binary trace sits 4 pixels above the bottom edge.
                double maxBinaryHeight = ActualHeight - 4;

                // The sentinel at ulong.MaxValue lets the last real record become a point. The
                // sentinel never becomes one itself, because the loop ends right after it.
                foreach (var record in processedRecords.Concat(new[] {new ScalarRealtimeRecord() {Timestamp = ulong.MaxValue}}))
                {
                    // Records before the span only replace the pending record, so the last of them
                    // becomes the first point, at a negative x.
                    if (record.Timestamp < span.Start || !previouRecord.HasValue)
                        previouRecord = record;
                    else
                    {
                        // The difference is cast to long so that a timestamp before span.Start
                        // maps to a negative pixel rather than a huge one.
                        GraphPoint point = new GraphPoint()
                        {
                            OriginalRecord = previouRecord.Value, LogicalX = previouRecord.Value.Timestamp, 
                            MappedX = Math.Round((long) (previouRecord.Value.Timestamp - span.Start) * _VirtualToScreenRatio)
                        };

                        // The step trace starts at the left edge. The line graph keeps the
                        // negative x and clips it later.
                        if (point.MappedX < 0 && isBinary)
                            point.MappedX = 0;

                        // Folds a point lying within 8 pixels of the last kept point into it.
                        // Example: a kept point at 20 and a new one at 26 are 6 < 8 apart, so they
                        // merge.
                        if (previousPoint != null && point.MappedX - previousPoint.MappedX < MinimumObjectWidth * 2)
                        {
                            previousPoint.MaxMappedX = point.MappedX;

                            if (previousPoint.OriginalRecords == null)
                                previousPoint.OriginalRecords = new List<ScalarRealtimeRecord>() { previousPoint.OriginalRecord };

                            previousPoint.OriginalRecords.Add(previouRecord.Value);
                        }
                        else
                        {
                            _Points.Add(previousPoint = point);
                        }

                        // Checked before advancing, so the first point past the span end is kept
                        // as the line's right anchor.
                        if (previouRecord.Value.Timestamp > span.Start + span.Size)
                            break;

                        previouRecord = record;
                    }
                }

                if (isBinary && _Points.Count > 0)
                {
                    var builder = new PathSegmentBuilder(maxBinaryHeight, _Points[0]);

                    foreach (var p in _Points.Skip(1))
                        builder.AddPoint(p.MappedX, p.Value != 0);

                    // A final step extends the last level to the right edge.
                    builder.AddPoint(ActualWidth, _Points[_Points.Count - 1].Value != 0);
                    drawingContext.DrawGeometry(null, new Pen(normalBrush, 2), builder.Complete());
                }
                else if (!isBinary && _Points.Count >= 2)
                {
                    Point[] linePoints = _Points.Select(p => new Point(p.MappedX, MapValue(p.Value, minValue, maxValue))).ToArray();
                    int lastIndex = linePoints.Length - 1;

                    // Moves the first point to x = 0 along the line toward the second point.
                    // Example: (-10, 100) and (30, 60) give x = 40 and y = -40, so the new y is
                    // 100 - 40 × 10 / 40 = 90.
                    if (linePoints[0].X < 0)
                    {
                        var x = linePoints[1].X - linePoints[0].X;
                        var y = linePoints[1].Y - linePoints[0].Y;

                        linePoints[0] = new Point(0, linePoints[0].Y + y * -linePoints[0].X / x);
                    }

                    // Likewise, the last point is pulled back to ActualWidth along the line from
                    // the point before it.
                    if (linePoints[lastIndex].X > ActualWidth)
                    {
                        var x = linePoints[lastIndex].X - linePoints[lastIndex - 1].X;
                        var y = linePoints[lastIndex].Y - linePoints[lastIndex - 1].Y;

                        linePoints[lastIndex] = new Point(ActualWidth, linePoints[lastIndex - 1].Y + y * (ActualWidth - linePoints[lastIndex - 1].X) / x);
                    }
                    var start = linePoints.First();
                    var lineSegs = linePoints.Skip(1).Select(p => new LineSegment(p, true));

                    var figure = new PathFigure(start, lineSegs, false);
                    var g = new PathGeometry(new[] {figure});

                    for (int i = 0; i < _Points.Count; i++)
                    {
                        var point = _Points[i];
                        // Merged points get a faint band from their minimum to their maximum
                        // across their pixel range. It is drawn only when left and bottom are
                        // positive and the size is not negative.
                        if (point.OriginalRecords != null)
                        {
                            double left = Math.Max(0, point.MappedX);
                            double right = Math.Min(point.MaxMappedX, ActualWidth);
                            double top = MapValue(point.MaxValue, minValue, maxValue);
                            double bottom = MapValue(point.MinValue, minValue, maxValue);

                            if (left > 0 && right >= left && bottom > 0 && bottom >= top)
                                drawingContext.DrawRectangle(fainterBrush, null, new Rect(left, top, right - left, bottom - top));
                        }

                        // Matched by MappedX because points are rebuilt on each render. The
                        // 10-pixel box is clamped to the control.
                        if (point.MappedX == _HighlightedPoint?.MappedX)
                        {
                            double left = Math.Max(linePoints[i].X - 5, 0);
                            double right = Math.Min(linePoints[i].X + 5, ActualWidth);
                            double top = Math.Max(linePoints[i].Y - 5, 0);
                            double bottom = Math.Min(linePoints[i].Y + 5, ActualHeight);

                            if (left > 0 && right >= left && bottom > 0 && bottom >= top)
                                drawingContext.DrawRectangle(null, new Pen(Foreground, 1), new Rect(new Point(left, top), new Point(right,bottom)));
                        }
                    }

                    // Drawn last, so the line sits over the bands and the highlight box.
                    drawingContext.DrawGeometry(null, new Pen(normalBrush, 2), g);
                }

                base.OnRender(drawingContext);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clamps the value to the limits and puts the maximum at the top. Example: limits 0–100,
        /// value 25 and height 200 give 200 - 0.25 × 200 = 150.
        /// </summary>
        private double MapValue(double val, double minValue, double maxValue)
        {
            val = Math.Max(minValue, val);
            val = Math.Min(maxValue, val);
            return ActualHeight - (((val - minValue) / (maxValue - minValue)) * ActualHeight);
        }
    }
}
