/*
 * Draws a highlight over a time-scaled view: a line at each end of the highlighted span and a
 * half-opaque fill between them. When there is room and a Typeface is set, it also draws arrows
 * and the span length as text between the ends. Pixel positions come from the base class's
 * VisibleSpan and _VirtualToScreenRatio. Dashed vertical lines mark the start times of records
 * from an attached overflow data source. Attaching a source subscribes to its DataUpdated event,
 * and each update queues a redraw on the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VisualGDB.Utils;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class HighlightRangeOverlay : RealTimeScaledElementBase
    {
        /// <summary>
        /// Hit testing is off so that mouse input goes to the elements beneath the overlay.
        /// </summary>
        public HighlightRangeOverlay() { IsHitTestVisible = false; }

        /// <summary>
        /// Lines, arrows and text are all drawn with a half-opacity copy of this brush.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealTimeScaledElementBase), new PropertyMetadata(Brushes.White));

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Drawn at half opacity as the fill between the two ends of the highlighted span.
        /// </summary>
        public static readonly DependencyProperty RangeFillBrushProperty = DependencyProperty.Register("RangeFillBrush", typeof(Brush), typeof(RealTimeScaledElementBase), new PropertyMetadata(Brushes.Yellow));

        public Brush RangeFillBrush
        {
            get { return (Brush)GetValue(RangeFillBrushProperty); }
            set { SetValue(RangeFillBrushProperty, value); }
        }

        public static readonly DependencyProperty TypefaceProperty = DependencyProperty.Register("Typeface", typeof(Typeface), typeof(HighlightRangeOverlay), new PropertyMetadata(null, (s, e) => (s as HighlightRangeOverlay).InvalidateVisual()));

        public Typeface Typeface
        {
            get { return (Typeface)GetValue(TypefaceProperty); }
            set { SetValue(TypefaceProperty, value); }
        }

        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(HighlightRangeOverlay), new PropertyMetadata(12.0, (s, e) => (s as HighlightRangeOverlay).InvalidateVisual()));

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public static readonly DependencyProperty TimeUnitProperty = DependencyProperty.Register("TimeUnit", typeof(IRealTimeTimeUnit), typeof(HighlightRangeOverlay), new PropertyMetadata(null, (s, e) => (s as HighlightRangeOverlay).InvalidateVisual()));

        public IRealTimeTimeUnit TimeUnit
        {
            get { return (IRealTimeTimeUnit)GetValue(TimeUnitProperty); }
            set { SetValue(TimeUnitProperty, value); }
        }

        /// <summary>
        /// Falls back to TicksTimeUnit.Short when TimeUnit is null, so the size label can always be
        /// formatted.
        /// </summary>
        public IRealTimeTimeUnit SafeTimeUnit { get { return TimeUnit ?? TicksTimeUnit.Short; } }


        protected override bool DisplaysHighlightedSpan => true;


        /// <summary>
        /// Arrow half-height and depth in pixels, also used as the margin on each side of the size
        /// text.
        /// </summary>
        const int ArrowSize = 5;

        /// <summary>
        /// Builds a closed triangle with its tip at (x, y) and its base ArrowSize pixels to one
        /// side; left puts the base to the right. Example: x=100, y=20, left gives the points
        /// (100,20), (105,15) and (105,25).
        /// </summary>
        private static PathGeometry CreateTriangle(double x, double y, bool left)
        {
            var start = new Point(x, y);
            double direction = left ? 1 : -1;

            var segments = new LineSegment[]
            {
                new LineSegment(new Point(x + ArrowSize * direction, y - ArrowSize), true),
                new LineSegment(new Point(x + ArrowSize * direction, y + ArrowSize), true),
            };

            var path = new PathFigure(start, segments, true);
            return new PathGeometry(new PathFigure[] { path });
        }

        /// <summary>
        /// Set and replaced only by AttachOverflowDataSource; null means no overflow markers are
        /// drawn.
        /// </summary>
        private IResourceOccupancyDataSource _OverflowDataSource;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var highlightedSpan = VisibleSpan?.HighlightedSpan;
            var visibleSpan = VisibleSpan?.Span ?? new RealTimeSpan();
            // A clone is modified because the default Brushes.White is frozen, and setting Opacity
            // on a frozen brush throws.
            var semiTransparentForeground = Foreground.Clone();
            semiTransparentForeground.Opacity *= 0.5;

            if (highlightedSpan != null && visibleSpan.Size != 0)
            {
                var pen = new Pen(semiTransparentForeground, 1);
                // Offset from the visible start, scaled to pixels. A start left of the view gives
                // a negative value, which is clamped to 0, and no start line is drawn because 0 is
                // not the real edge.
                double xStart = (long) (highlightedSpan.Value.Start - visibleSpan.Start) * _VirtualToScreenRatio;
                bool xStartTrimmed = false;
                if (xStart < 0)
                {
                    xStartTrimmed = true;
                    xStart = 0;
                }

                if (!xStartTrimmed)
                    drawingContext.DrawLine(pen, new Point(xStart, 0), new Point(xStart, ActualHeight));

                // Example: visible start 1000, highlight start 1200, size 300 and ratio 0.5 give
                // xStart 100 and xEnd 250.
                double xEnd = (long)(highlightedSpan.Value.Start + highlightedSpan.Value.Size - visibleSpan.Start) * _VirtualToScreenRatio;
                // An empty span draws only its start line. Nothing more of the range is drawn when
                // it is entirely outside the view or has no width after scaling.
                if (!highlightedSpan.Value.IsEmpty && !(xEnd <= xStart || xStart > ActualWidth || xEnd < 0))
                {
                    bool xEndTrimmed = false;
                    // An end past the right edge is clamped to the width, and its end line is
                    // suppressed.
                    if (xEnd > ActualWidth)
                    {
                        xEnd = ActualWidth;
                        xEndTrimmed = true;
                    }

                    var fillBrush = RangeFillBrush.Clone();
                    fillBrush.Opacity *= 0.5;

                    if (!xEndTrimmed)
                        drawingContext.DrawLine(pen, new Point(xEnd, 0), new Point(xEnd, ActualHeight));

                    drawingContext.DrawRectangle(fillBrush, null, new Rect(xStart, 0, xEnd - xStart, ActualHeight));

                    double middle = ActualHeight / 2;

                    if (Typeface != null)
                    {
                        var sizeText = new FormattedText(SafeTimeUnit.FormatValue((long)highlightedSpan.Value.Size), System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, Typeface, FontSize, semiTransparentForeground);

                        // Text width plus an ArrowSize gap on each side.
                        double textSizeWithMargins = sizeText.Width + 2 * ArrowSize;

                        // Arrows and text are drawn only if the range also fits both arrows.
                        // Example: text 40 wide needs 40+10+10 = 60 pixels.
                        if (xEnd - xStart >= textSizeWithMargins + 2 * ArrowSize)
                        {
                            if (!xStartTrimmed)
                                drawingContext.DrawGeometry(semiTransparentForeground, null, CreateTriangle(xStart, middle, true));

                            if (!xEndTrimmed)
                                drawingContext.DrawGeometry(semiTransparentForeground, null, CreateTriangle(xEnd, middle, false));

                            // Left edge of the text block, centred between the two ends.
                            double textStart = (xStart + xEnd) / 2 - textSizeWithMargins / 2;

                            // The text sits inside the block after its margin and is centred
                            // vertically on the middle line.
                            drawingContext.DrawText(sizeText, new Point(textStart + (textSizeWithMargins - sizeText.Width) / 2, middle - sizeText.Height / 2));

                            var linePen = new Pen(semiTransparentForeground, 1);
                            // Horizontal lines join each end to the gap left for the text.
                            drawingContext.DrawLine(linePen, new Point(xStart, middle), new Point(textStart, middle));
                            drawingContext.DrawLine(linePen, new Point(textStart + textSizeWithMargins, middle), new Point(xEnd, middle));
                        }
                    }
                }
            }

            if (_OverflowDataSource != null)
            {
                var pen = new Pen(semiTransparentForeground, 2);
                pen.DashStyle = DashStyles.Dash;
                // Starting at 0 also drops markers closer than 10 pixels to the left edge.
                double previousLineX = 0;

                foreach (var data in _OverflowDataSource.GetRecords(visibleSpan.Start, visibleSpan.Size))
                {
                    double xPos = (long)(data.Start - visibleSpan.Start) * _VirtualToScreenRatio;

                    // Off-screen markers and those within 10 pixels of the last drawn one are
                    // skipped. Example: records at 5, 12, 18 and 30 pixels draw lines only at 12
                    // and 30.
                    if (xPos < 0 || xPos >= this.ActualWidth || xPos - previousLineX < 10)
                        continue;

                    previousLineX = xPos;
                    drawingContext.DrawLine(pen, new Point(xPos, 0), new Point(xPos, ActualHeight));
                }
            }
        }

        /// <summary>
        /// Attaching the same source again does nothing. The old source is unsubscribed first, so
        /// it stops causing redraws, and passing null just detaches.
        /// </summary>
        public void AttachOverflowDataSource(IResourceOccupancyDataSource overflowEventDataSource)
        {
            if (_OverflowDataSource == overflowEventDataSource)
                return;
            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated -= _OverflowDataSource_DataUpdated;

            _OverflowDataSource = overflowEventDataSource;
            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated += _OverflowDataSource_DataUpdated;
        }

        /// <summary>
        /// The redraw is queued through Dispatcher.BeginInvoke so it runs on this element's
        /// dispatcher whatever thread raises DataUpdated. Any exception from InvalidateVisual is
        /// swallowed.
        /// </summary>
        void _OverflowDataSource_DataUpdated(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    InvalidateVisual();
                }
                catch { }
            }));
        }
    }
}
