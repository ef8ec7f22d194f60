/*
 * Draws a time ruler for the span held in VisibleSpan. Major lines with labels are spaced at a
 * power-of-ten step chosen from the span size, with finer minor ticks between them. When a
 * highlighted span exists, boxed labels mark its start and end. Time maps to pixels through
 * _VirtualToScreenRatio. The mouse handlers divide the pointer X by that same ratio and forward
 * span-relative positions to VisibleSpan, always in move mode, so dragging on the ruler pans the
 * view instead of selecting. Changing Typeface or FontSize rebuilds the layout, while changing
 * TimeUnit only repaints.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for RealTimeWatchScaleControl.xaml
    /// </summary>
    public partial class RealTimeWatchScaleControl : RealTimeScaledElementBase
    {
        #region Dependency Properties

        /// <summary>
        /// Identifies the Background dependency property.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty
            = DependencyProperty.Register("Background", typeof(Brush), typeof(RealTimeWatchScaleControl),
                                          new PropertyMetadata(System.Windows.Media.Brushes.White));

        /// <summary>
        /// Identifies the Foreground dependency property.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty
            = DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealTimeWatchScaleControl),
                                          new PropertyMetadata(System.Windows.Media.Brushes.Black));

        /// <summary>
        /// Identifies the Typeface dependency property.
        /// </summary>
        public static readonly DependencyProperty TypefaceProperty
            = DependencyProperty.Register("Typeface", typeof(Typeface), typeof(RealTimeWatchScaleControl),
                                          new PropertyMetadata(null,
                                                               (s, e) => (s as RealTimeWatchScaleControl).RebuildLayout()));

        /// <summary>
        /// Identifies the FontSize dependency property.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty
            = DependencyProperty.Register("FontSize", typeof(double), typeof(RealTimeWatchScaleControl),
                                          new PropertyMetadata(12.0, (s, e) => (s as RealTimeWatchScaleControl).RebuildLayout()));

        /// <summary>
        /// Identifies the TimeUnit dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeUnitProperty
            = DependencyProperty.Register("TimeUnit", typeof(IRealTimeTimeUnit), typeof(RealTimeWatchScaleControl),
                                          new PropertyMetadata(null, (s, e) => (s as RealTimeWatchScaleControl).InvalidateVisual()));

        #endregion

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public RealTimeWatchScaleControl()
        {
            this.InitializeComponent();
            this.MoveMode = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this scale should be top or bottom aligned
        /// </summary>
        public bool TopAligned { get; set; }

        /// <summary>
        /// Gets or sets the Background brush.
        /// </summary>
        public Brush Background
        {
            get { return (Brush)this.GetValue(BackgroundProperty); }
            set { this.SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Foreground brush.
        /// </summary>
        public Brush Foreground
        {
            get { return (Brush)this.GetValue(ForegroundProperty); }
            set { this.SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Typeface.
        /// </summary>
        public Typeface Typeface
        {
            get { return (Typeface)this.GetValue(TypefaceProperty); }
            set { this.SetValue(TypefaceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the font size.
        /// </summary>
        public double FontSize
        {
            get { return (double)this.GetValue(FontSizeProperty); }
            set { this.SetValue(FontSizeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the time unit to use for printing values on the scale.
        /// </summary>
        public IRealTimeTimeUnit TimeUnit
        {
            get { return (IRealTimeTimeUnit)this.GetValue(TimeUnitProperty); }
            set { this.SetValue(TimeUnitProperty, value); }
        }

        /// <summary>
        /// OnRender override where we paint the control.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            try
            {
                // This clip is paired with the Pop in finally, which also runs on the early return
                // below.
                drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, this.ActualWidth, this.ActualHeight)));
                var bgBrush = this.Background;
                var fgBrush = this.Foreground;
                var fgPen = new Pen(fgBrush, 1);
                // Without a VisibleSpan, the default zero-size span makes the method return before
                // even the background is painted.
                var visibleSpan = this.VisibleSpan?.Span ?? new RealTimeSpan();

                if (visibleSpan.Size == 0)
                {
                    return;
                }

                drawingContext.DrawRectangle(bgBrush, null, new Rect(0, 0, this.ActualWidth, this.ActualHeight));

                var scaleColor = fgBrush;
                var scalePen = fgPen;
                var typeFace = this.Typeface;
                var fontSize = this.FontSize;

                if (this.VisibleSpan?.HighlightedSpan != null)
                {
                    // The ticks are cloned and dimmed to half opacity while a highlight is shown,
                    // so the highlight labels stand out. Cloning leaves the shared Foreground
                    // brush unchanged.
                    scaleColor = fgBrush.Clone();
                    scaleColor.Opacity *= 0.5;
                    scalePen = new Pen(scaleColor, 1);
                }

                // The major step is 10^(round(log10(size)) - 1), which gives about 3 to 30 major
                // lines per window. Example: size 1000 gives step 100, and size 3500 gives step
                // 1000. For tiny spans the power rounds below 1 and truncates to 0, so Max raises
                // it to 1.
                long powerOf10 = Math.Max(1, (long)Math.Pow(10, Math.Round(Math.Log10(visibleSpan.Size)) - 1));
                long minorScaleSize = powerOf10;
                // Picks the finest of step/10, /5, /2 or /1 whose spacing is over 4 pixels.
                // Example: step 100 at 0.5 px per unit gives 10 units = 5 px, so minor ticks fall
                // every 10. A quotient that truncates to 0 measures 0 px and is never picked, so
                // minorScaleSize stays at least 1 and the minor loop always ends.
                foreach (int divisor in new[] { 10, 5, 2, 1 })
                {
                    long minorScaleActual = powerOf10 / divisor;
                    double minorScaleScreenSize = minorScaleActual * (double)this._VirtualToScreenRatio;
                    if (minorScaleScreenSize > 4)
                    {
                        minorScaleSize = minorScaleActual;
                        break;
                    }
                }

                // Rounds the start down to a step multiple. The loop begins one step earlier (not
                // below 0) and runs one step past the end, so lines and labels partly off either
                // edge are still drawn.
                var firstTimestamp = (long)visibleSpan.Start / powerOf10 * powerOf10;
                var lastMinorMarker = double.MinValue;
                for (long timestamp = Math.Max(0, firstTimestamp - powerOf10); timestamp < firstTimestamp + (long)visibleSpan.Size + powerOf10; timestamp += powerOf10)
                {
                    var drawMinor = false;
                    var x = (timestamp - (long)visibleSpan.Start) * this._VirtualToScreenRatio;
                    // A major line and its label are drawn only past the previous label's right
                    // edge plus 2 px, so labels never overlap. A suppressed major position gets
                    // just a minor tick at offset 0. With no Typeface, lastMinorMarker never
                    // advances and every major line is drawn.
                    if (x >= lastMinorMarker)
                    {
                        if (x >= 0)
                        {
                            drawingContext.DrawLine(scalePen, new Point(x, 0), new Point(x, this.ActualHeight));
                        }
                        if (typeFace != null)
                        {
                            var text = (this.TimeUnit ?? TicksTimeUnit.Short).FormatValue(timestamp);
                            var formattedText = new FormattedText(text, CultureInfo.CurrentCulture,
                                                    FlowDirection.LeftToRight, typeFace, fontSize,
                                                    scaleColor);

                            var textOrigin = new Point(x + 2, this.GetTextY(formattedText));
                            // Text is drawn only if some part of it falls inside the control's
                            // width.
                            if (textOrigin.X < this.ActualWidth && textOrigin.X + formattedText.Width >= 0)
                            {
                                drawingContext.DrawText(formattedText, textOrigin);
                            }

                            lastMinorMarker = textOrigin.X + formattedText.Width + 2;
                        }
                    }
                    else
                    {
                        drawMinor = true;
                    }

                    // Minor ticks are 5 px marks on the edge opposite the labels. They start at
                    // minorScaleSize to skip offset 0, where the major line sits, unless that line
                    // was suppressed.
                    for (long minorScale = drawMinor ? 0 : minorScaleSize; minorScale < powerOf10; minorScale += minorScaleSize)
                    {
                        var minorX = (timestamp + minorScale - (long)visibleSpan.Start) * this._VirtualToScreenRatio;
                        if (minorX >= 0)
                        {
                            if (this.TopAligned)
                            {
                                drawingContext.DrawLine(scalePen, new Point(minorX, this.ActualHeight - 5), new Point(minorX, this.ActualHeight));
                            }
                            else
                            {
                                drawingContext.DrawLine(scalePen, new Point(minorX, 0), new Point(minorX, 5));
                            }
                        }
                    }
                }

                if (this.VisibleSpan?.HighlightedSpan != null)
                {
                    var space = this.VisibleSpan.HighlightedSpan.Value;
                    // When the highlight starts before the window, the unsigned difference cast to
                    // long comes out negative, and FitX pins the line to 0.
                    var startX = (long)(space.Start - visibleSpan.Start) * this._VirtualToScreenRatio;
                    this.FitX(ref startX);
                    var startStr = new FormattedText((this.TimeUnit ?? TicksTimeUnit.Short).FormatValue((long)space.Start),
                                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeFace, fontSize,
                                        fgBrush);
                    // Each label box is the text width plus 10 px of padding.
                    var paddedXStart = startStr.Width + 10;
                    if (!space.IsEmpty)
                    {
                        // For a range, the start box sits left of the start line and the end box
                        // right of the end line, so both boxes stay outside the range.
                        this.DrawRangeLabel(drawingContext, fgPen, startX, startStr, paddedXStart, startX - paddedXStart);
                        var endX = (space.Start + space.Size - visibleSpan.Start) * this._VirtualToScreenRatio;
                        var endStr = new FormattedText((this.TimeUnit ?? TicksTimeUnit.Short).FormatValue((long)(space.Start + space.Size)),
                                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeFace, fontSize,
                                            fgBrush);
                        var paddedXEnd = endStr.Width + 10;
                        this.DrawRangeLabel(drawingContext, fgPen, endX, endStr, paddedXEnd, endX);
                    }
                    else
                    {
                        // A point highlight gets a single box centred on its line.
                        var textX = startX - paddedXStart / 2;
                        this.DrawRangeLabel(drawingContext, fgPen, startX, startStr, paddedXStart, textX);
                    }
                }
            }
            finally
            {
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// Labels sit 1 px from the top when TopAligned, otherwise 1 px above the bottom edge.
        /// </summary>
        private double GetTextY(FormattedText text)
        {
            if (this.TopAligned)
            {
                return 1;
            }

            return this.ActualHeight - text.Height - 1;
        }

        /// <summary>
        /// Pulls both the box and the line into view, then draws the line from the top down to the
        /// box. The box is filled with Background and outlined, and the text is centred inside it.
        /// </summary>
        private void DrawRangeLabel(DrawingContext drawingContext, Pen fgPen, double lineX, FormattedText text, double paddedTextWidth, double textX)
        {
            this.FitX(ref textX, paddedTextWidth);
            this.FitX(ref lineX);

            var textY = this.GetTextY(text);
            drawingContext.DrawLine(fgPen, new Point(lineX, 0), new Point(lineX, textY));
            var background = new Rect(textX, textY, paddedTextWidth, text.Height);
            drawingContext.DrawRectangle(this.Background, fgPen, background);
            drawingContext.DrawText(text, new Point(textX + (paddedTextWidth - text.Width) / 2, textY));
        }

        protected override bool DisplaysHighlightedSpan => true;

        /// <summary>
        /// Shifts x left until x + width fits, then raises any negative x to 0. Example: width 300,
        /// x 280, label width 50 gives 250. A box wider than the control ends at 0 and overflows to
        /// the right.
        /// </summary>
        private void FitX(ref double x, double width = 0)
        {
            if (x + width > this.ActualWidth)
            {
                x = this.ActualWidth - width;
            }

            if (x < 0)
            {
                x = 0;
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // The ratio check prevents dividing by zero before the first layout. Example: x = 150
            // px at 0.5 px per unit gives position 300.
            if (e.LeftButton == MouseButtonState.Pressed && this._VirtualToScreenRatio != 0)
            {
                var mousePosition = e.GetPosition(this).X;
                var relativePos = (long)(mousePosition / this._VirtualToScreenRatio);
                this.VisibleSpan?.HandleMouseDown(relativePos, moveMode: true);
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // Checks for a released button, because it is the release that ends the drag.
            if (e.LeftButton == MouseButtonState.Released && this._VirtualToScreenRatio != 0)
            {
                var mousePosition = e.GetPosition(this).X;
                var relativePos = (long)(mousePosition / this._VirtualToScreenRatio);
                this.VisibleSpan?.HandleMouseUp(relativePos);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed && this._VirtualToScreenRatio != 0)
            {
                var mousePosition = e.GetPosition(this).X;
                var relativePos = (long)(mousePosition / this._VirtualToScreenRatio);
                // Passing true keeps the controller in drag-to-pan mode, never in range selection.
                this.VisibleSpan?.HandleMouseMove(relativePos, true);
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var mousePosition = e.GetPosition(this).X;
            var millisPos = (long)(mousePosition / this._VirtualToScreenRatio);
            // The controller zooms around this position, keeping the time under the pointer in
            // place.
            this.VisibleSpan?.HandleMouseWheel(e.Delta, millisPos);
        }
    }
}
