/*
 * Draws the time ruler: background, major tick lines with formatted labels, minor tick marks and,
 * when a span is highlighted, boxed labels at its start and end. The control registers itself as
 * the scale presenter of whichever TimedWatchScaleController is attached. It also turns mouse
 * positions into offsets within the visible span for that controller. Tick spacing comes from the
 * visible span's size and the base class's ratio, and the time unit may adjust it through
 * IRealTimeTimeUnit2. TopAligned moves labels to the top and minor marks to the bottom edge.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public partial class RealTimeWatchScaleControl : RealTimeScaledElementBase, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch.ITimedWatchScalePresenter
	{
        /// <summary>
        /// A plain property, so changing it does not redraw the control by itself.
        /// </summary>
        public bool TopAligned { get; set; }
        protected override bool ForceMoveOnDrag { get { return true; } }

		public Brush Background
		{
			get { return (Brush)GetValue(BackgroundProperty); }
			set { SetValue(BackgroundProperty, value); }
		}
		public static readonly DependencyProperty BackgroundProperty =
			DependencyProperty.Register("Background", typeof(Brush), typeof(RealTimeWatchScaleControl), new PropertyMetadata(Brushes.White));

		public Brush Foreground
		{
			get { return (Brush)GetValue(ForegroundProperty); }
			set { SetValue(ForegroundProperty, value); }
		}
		public static readonly DependencyProperty ForegroundProperty =
			DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealTimeWatchScaleControl), new PropertyMetadata(Brushes.Black));

		public Typeface Typeface
		{
			get { return (Typeface)GetValue(TypefaceProperty); }
			set { SetValue(TypefaceProperty, value); }
		}
		public static readonly DependencyProperty TypefaceProperty =
			DependencyProperty.Register("Typeface", typeof(Typeface), typeof(RealTimeWatchScaleControl), new PropertyMetadata(null, (s, e) => (s as RealTimeWatchScaleControl).RebuildLayout()));

		public double FontSize
		{
			get { return (double)GetValue(FontSizeProperty); }
			set { SetValue(FontSizeProperty, value); }
		}
		public static readonly DependencyProperty FontSizeProperty =
			DependencyProperty.Register("FontSize", typeof(double), typeof(RealTimeWatchScaleControl), new PropertyMetadata(12.0, (s, e) => (s as RealTimeWatchScaleControl).RebuildLayout()));

		public RealTimeWatchScaleControl()
		{
			InitializeComponent();
			Cursor = Cursors.Hand;
		}

		protected override void OnScaleControllerChanged(TimedWatchScaleController oldController, TimedWatchScaleController newController)
		{
			base.OnScaleControllerChanged(oldController, newController);

			oldController?.AttachScalePresenter(null);
			newController?.AttachScalePresenter(this);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			try
			{
				// The clip keeps labels and lines that extend past the control's bounds from being
				// drawn outside it. Every exit, including the early return below, reaches the
				// finally block's Pop.
				drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));

				var bgBrush = Background;
				var fgBrush = Foreground;
				var fgPen = new Pen(fgBrush, 1.0);

				var visibleSpan = VisibleSpan?.Span ?? default(RealTimeSpan);

				if (visibleSpan.Size == 0)
					return;

				drawingContext.DrawRectangle(bgBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));

				Brush textFgBrush = fgBrush;
				Pen tinyScaleLinesPen = fgPen;

				var typeface = Typeface;
				var fontSize = FontSize;

				var highlightedSpan = VisibleSpan?.HighlightedSpan;

				// While a range is highlighted, tick labels and lines are dimmed to half opacity
				// so the range labels stand out.
				if (highlightedSpan != null)
				{
					textFgBrush = fgBrush.Clone();
					textFgBrush.Opacity *= 0.5;

					tinyScaleLinesPen = new Pen(textFgBrush, 1.0);
				}

				var visibleTimeUnit = VisibleSpan?.TimeUnit ?? TickTimeUnit.ShortTicks;

				// Major spacing is one decade below the rounded magnitude of the visible size. For
				// example, size 5000 gives log10 3.7, which rounds to 4, so the spacing is 1000.
				// For size 3 the result 0.1 truncates to 0 and is raised to 1.
				long tickSize = (long)Math.Round(Math.Log10(visibleSpan.Size));
				tickSize = Math.Max((long)Math.Pow(10, tickSize - 1), 1);

				long tinyTickSize = tickSize;

				// Divisors are tried from finest to coarsest; the first minor spacing wider than 4
				// pixels is used. For example, tickSize 1000 at 0.05 pixels per unit gives 100 ×
				// 0.05 = 5, so minor ticks fall every 100. If none qualifies, tinyTickSize stays
				// equal to tickSize and no minor marks are drawn.
				foreach (var divideBy in new int[] { 10, 5, 2, 1 })
				{
					long nextSmallerTickSize = tickSize / divideBy;

					if (nextSmallerTickSize * _VirtualToScreenRatio > 4.0)
					{
						tinyTickSize = nextSmallerTickSize;
						break;
					}
				}

				// Rounds the start down to a multiple of tickSize; for example, start 12345 with
				// spacing 1000 gives 12000.
				long init = (long)visibleSpan.Start / tickSize * tickSize;

				var markerPositioner = visibleTimeUnit as IRealTimeTimeUnit2;
				// The time unit may replace the start, major spacing and minor spacing together.
				markerPositioner?.FilterTickValues(ref init, ref tickSize, ref tinyTickSize);

				// A major tick that would fall before the end of the previous label plus its
				// 2-pixel gap is skipped, along with its label.
				double lastLabelX = double.MinValue;

				// Starts one tick before init, but not below 0, and runs one tick past the visible
				// end, so labels cut off at either edge are still drawn.
				for (long i = Math.Max(0, init - tickSize); i < init + (long)visibleSpan.Size + tickSize; i += tickSize)
				{
					bool wasAlreadyOddMarkerBeforeFrom = false;
					double screenX = (i - (long)visibleSpan.Start) * _VirtualToScreenRatio;

					if (screenX >= lastLabelX)
					{
						if (screenX >= 0)
							drawingContext.DrawLine(tinyScaleLinesPen, new Point(screenX, 0), new Point(screenX, ActualHeight));

						if (typeface != null)
						{
							var text = new FormattedText(visibleTimeUnit.FormatValue(i), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
								typeface, fontSize, textFgBrush);

							var point = new Point(screenX + 2, GetTextY(text));
							// The label is drawn only when it overlaps the control horizontally,
							// but lastLabelX advances either way.
							if (point.X < ActualWidth && point.X + text.Width >= 0)
								drawingContext.DrawText(text, point);

							lastLabelX = point.X + text.Width + 2;
						}
					}
					else
						wasAlreadyOddMarkerBeforeFrom = true;

					// When the major tick was skipped, j starts at 0 so that position still gets a
					// minor mark.
					for(long j = wasAlreadyOddMarkerBeforeFrom ? 0 : tinyTickSize; j < tickSize; j += tinyTickSize)
					{
						screenX = (i + j - (long)visibleSpan.Start) * _VirtualToScreenRatio;

						if (screenX >= 0)
						{
							if (TopAligned)
								drawingContext.DrawLine(tinyScaleLinesPen, new Point(screenX, ActualHeight - 5), new Point(screenX, ActualHeight));
							else
								drawingContext.DrawLine(tinyScaleLinesPen, new Point(screenX, 0), new Point(screenX, 5));
						}
					}
				}

				if (highlightedSpan != null && typeface != null)
				{
					// The start line is clamped into view before either label is placed.
					double fromX = (long)(highlightedSpan.Value.Start - visibleSpan.Start) * _VirtualToScreenRatio;
					FitX(ref fromX);

					var textFrom = new FormattedText((VisibleSpan?.TimeUnit ?? TickTimeUnit.ShortTicks).FormatValue((long)highlightedSpan.Value.Start), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
								typeface, fontSize, fgBrush);

					double paddedTextFrom = textFrom.Width + 10;

					if (!highlightedSpan.Value.IsEmpty)
					{
						// For a non-empty range, the start label's box ends at the start line and
						// the end label's box begins at the end line. DrawRangeLabel pushes either
						// box back inside the control.
						DrawRangeLabel(drawingContext, fgPen, fromX, textFrom, paddedTextFrom, fromX - paddedTextFrom);

						double toX = (long)(highlightedSpan.Value.Start + highlightedSpan.Value.Size - visibleSpan.Start) * _VirtualToScreenRatio;
						var textTo = new FormattedText((VisibleSpan?.TimeUnit ?? TickTimeUnit.ShortTicks).FormatValue((long)(highlightedSpan.Value.Start + highlightedSpan.Value.Size)), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
								typeface, fontSize, fgBrush);

						double paddedTextTo = textTo.Width + 10;

						DrawRangeLabel(drawingContext, fgPen, toX, textTo, paddedTextTo, toX);
					}
					else
					{
						// An empty range gets a single label centred on its line.
						double fromXPadded = fromX - paddedTextFrom / 2;

						DrawRangeLabel(drawingContext, fgPen, fromX, textFrom, paddedTextFrom, fromXPadded);
					}
				}
			}
			finally
			{
				drawingContext.Pop();
			}
		}

		/// <summary>
		/// Keeps the text 1 pixel from the top, or 1 pixel from the bottom when not top-aligned.
		/// </summary>
		private double GetTextY(FormattedText text)
		{
			if (TopAligned)
				return 1;

			return ActualHeight - text.Height - 1;
		}

		/// <summary>
		/// Clamps the box and the line into the control. It then draws the line from the top down
		/// to the label and a box filled with Background and outlined in the pen. The text is
		/// centred horizontally in the padded box.
		/// </summary>
		private void DrawRangeLabel(DrawingContext drawingContext, Pen fgPen, double lineX, FormattedText text, double paddedTextWidth, double textX)
		{
			FitX(ref textX, paddedTextWidth);
			FitX(ref lineX);

			double textY = GetTextY(text);

			drawingContext.DrawLine(fgPen, new Point(lineX, 0), new Point(lineX, textY));
			
			Rect textRectangle = new Rect(textX, textY, paddedTextWidth, text.Height);
			drawingContext.DrawRectangle(Background, fgPen, textRectangle);
			drawingContext.DrawText(text, new Point(textX + (paddedTextWidth - text.Width) / 2, textY));
        }

        protected override bool DisplaysHighlightedSpan
		{
			get { return true; }
		}

		/// <summary>
		/// The right edge is checked before the left, so content wider than the control ends up at
		/// 0. For example, width 100 in an 80-pixel control gives -20, which becomes 0.
		/// </summary>
		private void FitX(ref double x, double width = 0)
		{
			if (x + width > ActualWidth)
				x = ActualWidth - width;

			if (x < 0)
				x = 0;
		}

		/// <summary>
		/// Returns an offset in virtual units from the visible span's start, not an absolute
		/// position. For example, x 150 at ratio 0.5 gives 300. Returns null when the ratio is
		/// zero, which avoids a division by zero, or when the pointer lies outside horizontally.
		/// </summary>
		public long? GetCoordinateFromMouseEvent(MouseEventArgs e)
		{
			if (_VirtualToScreenRatio == 0)
				return null;

			var p = e.GetPosition(this);
			double screenX = p.X;

			if (screenX < 0 || screenX > ActualWidth)
				return null;

			return (long)(screenX / _VirtualToScreenRatio);
		}
	}
}
