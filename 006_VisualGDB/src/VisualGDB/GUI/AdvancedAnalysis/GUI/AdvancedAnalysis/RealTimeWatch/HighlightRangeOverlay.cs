/*
 * Draws the highlighted span from the shared VisibleSpan state as half-opacity boundary lines and
 * a filled band. When the band is wide enough, it also draws a centred duration label with
 * arrowheads and connecting lines. Separately, it draws dashed vertical markers at the records of
 * an overflow data source. That source is re-read from VisibleSpan whenever the attached scale
 * controller raises OverflowDataSourceChanged. The overlay then moves its DataUpdated subscription
 * to the new source and queues repaints through the Dispatcher.
 */
using System;
using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public class HighlightRangeOverlay : RealTimeScaledElementBase
	{
		public Brush Foreground
		{
			get { return (Brush)GetValue(ForegroundProperty); }
			set { SetValue(ForegroundProperty, value); }
		}
		/// <summary>
		/// Foreground and RangeFillBrush have no change callback, unlike Typeface and FontSize, so
		/// setting them does not by itself invalidate this visual.
		/// </summary>
		public static readonly DependencyProperty ForegroundProperty =
			DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealTimeScaledElementBase), new PropertyMetadata(Brushes.White));

		public Brush RangeFillBrush
		{
			get { return (Brush)GetValue(RangeFillBrushProperty); }
			set { SetValue(RangeFillBrushProperty, value); }
		}
		public static readonly DependencyProperty RangeFillBrushProperty =
			DependencyProperty.Register("RangeFillBrush", typeof(Brush), typeof(RealTimeScaledElementBase), new PropertyMetadata(Brushes.Yellow));

		public Typeface Typeface
		{
			get { return (Typeface)GetValue(TypefaceProperty); }
			set { SetValue(TypefaceProperty, value); }
		}
		public static readonly DependencyProperty TypefaceProperty =
			DependencyProperty.Register("Typeface", typeof(Typeface), typeof(HighlightRangeOverlay), new PropertyMetadata(null, (s, e) => (s as HighlightRangeOverlay).InvalidateVisual()));

		public double FontSize
		{
			get { return (double)GetValue(FontSizeProperty); }
			set { SetValue(FontSizeProperty, value); }
		}
		public static readonly DependencyProperty FontSizeProperty =
			DependencyProperty.Register("FontSize", typeof(double), typeof(HighlightRangeOverlay), new PropertyMetadata(12.0, (s, e) => (s as HighlightRangeOverlay).InvalidateVisual()));

		/// <summary>
		/// Falls back to short ticks when there is no VisibleSpan, so the duration label always has
		/// a unit to format with.
		/// </summary>
		public IRealTimeTimeUnit SafeTimeUnit
		{
			get { return VisibleSpan?.TimeUnit ?? TickTimeUnit.ShortTicks; }
		}

		/// <summary>
		/// Pixel depth and half-height of the arrowheads beside the duration label.
		/// </summary>
		const int ArrowSize = 5;

		public HighlightRangeOverlay()
		{
			IsHitTestVisible = false;
		}

		protected override bool DisplaysHighlightedSpan
		{
			get { return true; }
		}

		/// <summary>
		/// Builds a closed triangle with its tip at (x, y) and its base ArrowSize pixels away. With
		/// left true the base lies to the right, so the tip points left onto the start line; with
		/// left false it points right onto the end line.
		/// </summary>
		private static PathGeometry CreateTriangle(double x, double y, bool left)
		{
			var start = new Point(x, y);
			double multi = left ? 1 : -1;

			var segments = new LineSegment[]
				{
					new LineSegment(new Point(x + ArrowSize * multi, y - ArrowSize), true),
					new LineSegment(new Point(x + ArrowSize * multi, y + ArrowSize), true),
				};

			var figure = new PathFigure(start, segments, true);
			return new PathGeometry(new PathFigure[] { figure });
		}

		private IResourceOccupancyDataSource _OverflowDataSource;

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			var highlightedSpan = VisibleSpan?.HighlightedSpan;
			var visibleSpan = VisibleSpan?.Span ?? default(RealTimeSpan);

			// The brush is cloned before its opacity is changed, because the default Brushes.White
			// is frozen and changing it directly would throw.
			var foregroundBrush = Foreground.Clone();
			foregroundBrush.Opacity *= 0.5;

			// A zero visible size means there is no scale, so the highlighted range is skipped;
			// overflow markers are still processed below.
			if (highlightedSpan != null && visibleSpan.Size > 0)
			{
				var pen = new Pen(foregroundBrush, 1.0);

				double screenX = (long)(highlightedSpan.Value.Start - visibleSpan.Start) * _VirtualToScreenRatio;
				bool lineVisible = true;

				if (screenX < 0)
				{
					lineVisible = false;
					screenX = 0;
				}

				if (lineVisible)
					drawingContext.DrawLine(pen, new Point(screenX, 0), new Point(screenX, ActualHeight));

				// An empty highlighted span gets only its start line.
				if (!highlightedSpan.Value.IsEmpty)
				{
					double screenX2 = (long)(highlightedSpan.Value.Start + highlightedSpan.Value.Size - visibleSpan.Start) * _VirtualToScreenRatio;

					// Nothing more of the range is drawn when it lies entirely off screen or maps
					// to zero width.
					if (!(screenX2 <= screenX || screenX > ActualWidth || screenX2 < 0))
					{

					bool lineVisible2 = false;
					if (screenX2 > ActualWidth)
					{
						screenX2 = ActualWidth;
						lineVisible2 = true;
					}

					// Cloned for the same frozen-brush reason as the foreground brush.
					var fillBrush = RangeFillBrush.Clone();
					fillBrush.Opacity *= 0.5;

					if (!lineVisible2)
						drawingContext.DrawLine(pen, new Point(screenX2, 0), new Point(screenX2, ActualHeight));

					drawingContext.DrawRectangle(fillBrush, null, new Rect(screenX, 0, screenX2 - screenX, ActualHeight));

					double central = ActualHeight / 2;

					const int TextPadding = 5;

					if (Typeface != null)
					{
						var text = new FormattedText(SafeTimeUnit.FormatValue((long)highlightedSpan.Value.Size), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
							Typeface, FontSize, foregroundBrush);

						// The label needs padding on both sides inside the band. For a text width
						// of 40, paddedTextWidth is 50, so the band must be at least 60 pixels
						// wide.
						double paddedTextWidth = text.Width + TextPadding * 2;

						if (screenX2 - screenX - TextPadding * 2 >= paddedTextWidth)
						{
							if (lineVisible)
								drawingContext.DrawGeometry(foregroundBrush, null, CreateTriangle(screenX, central, true));
							if (!lineVisible2)
								drawingContext.DrawGeometry(foregroundBrush, null, CreateTriangle(screenX2, central, false));

							// Left edge of the padded text box, centred between the two
							// boundaries.
							double textStart = (screenX + screenX2) / 2 - paddedTextWidth / 2;

							drawingContext.DrawText(text, new Point(textStart + (paddedTextWidth - text.Width) / 2, central - text.Height / 2));
							// The horizontal lines run from each boundary to the gap left for the
							// text.
							drawingContext.DrawLine(pen, new Point(screenX, central), new Point(textStart, central));
							drawingContext.DrawLine(pen, new Point(textStart + paddedTextWidth, central), new Point(screenX2, central));
						}
					}
					}

				}
			}

			if (_OverflowDataSource != null)
			{
				// Overflow markers are 2-pixel dashed lines in the dimmed foreground brush.
				var pen = new Pen(foregroundBrush, 2) { DashStyle = DashStyles.Dash };
				double lastX = 0;

				foreach (var rec in _OverflowDataSource.GetRecords(visibleSpan.Start, visibleSpan.Size))
				{
					double screenX = (long)(rec.Start - visibleSpan.Start) * _VirtualToScreenRatio;

					if (screenX < 0 || screenX >= ActualWidth)
						continue;

					// A marker within 10 pixels of the last drawn one is skipped to thin dense
					// clusters. Because lastX starts at 0, markers within 10 pixels of the left
					// edge are skipped as well.
					if (screenX - lastX < 10)
						continue;

					lastX = screenX;

					drawingContext.DrawLine(pen, new Point(screenX, 0), new Point(screenX, ActualHeight));
				}
			}
		}

		/// <summary>
		/// Moves the OverflowDataSourceChanged subscription to the new controller, then calls the
		/// handler once so the current source is picked up immediately.
		/// </summary>
		protected override void OnScaleControllerChanged(TimedWatchScaleController oldController, TimedWatchScaleController newController)
		{
			base.OnScaleControllerChanged(oldController, newController);

			if (oldController != null)
				oldController.OverflowDataSourceChanged -= ScaleController_OverflowDataSourceChanged;

			if (newController != null)
			{
				newController.OverflowDataSourceChanged += ScaleController_OverflowDataSourceChanged;
				ScaleController_OverflowDataSourceChanged(newController, null);
			}
		}

		private void ScaleController_OverflowDataSourceChanged(object sender, EventArgs e)
		{
			// The source is taken from VisibleSpan rather than from the sender.
			var newSource = VisibleSpan?.OverflowDataSource;

			// When the source is unchanged, nothing is resubscribed and no repaint is queued.
			if (_OverflowDataSource == newSource)
				return;

			if (_OverflowDataSource != null)
				_OverflowDataSource.DataUpdated -= _OverflowDataSource_DataUpdated;

			_OverflowDataSource = newSource;

			if (_OverflowDataSource != null)
				_OverflowDataSource.DataUpdated += _OverflowDataSource_DataUpdated;

			// Repaints so markers for the new source appear, or markers for a removed source
			// disappear.
			_OverflowDataSource_DataUpdated(null, null);
		}

		private void _OverflowDataSource_DataUpdated(object sender, EventArgs e)
		{
			// Queued on the element's Dispatcher, so InvalidateVisual runs on the UI thread
			// whichever thread raised DataUpdated.
			this.Dispatcher.BeginInvoke(new ThreadStart(() =>
			{
				try
				{
					InvalidateVisual();
				}
				catch
				{
				}
			}));
		}
	}
}
