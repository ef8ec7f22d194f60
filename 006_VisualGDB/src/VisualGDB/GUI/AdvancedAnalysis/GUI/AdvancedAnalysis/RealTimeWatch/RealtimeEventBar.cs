/*
 * Plots event records from an IRealtimeEventSource DataContext as 16-pixel icons along the visible
 * span. An event closer than MinimumObjectWidth pixels to the current group's first event joins
 * that group, which is drawn as one multi-event icon. Each render rebuilds _Points, and the mouse
 * handlers reuse it: snapping the pointer's coordinate to a nearby event and building a floating
 * hint with the event's message or the group's event count. Because _Points is filled only in
 * OnRender, hit testing reflects the last drawn frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public class RealtimeEventBar : RealtimeWatchBarBase
    {
        /// <summary>
        /// Pixel distance below which a later event is merged into the current group.
        /// </summary>
        const double MinimumObjectWidth = 24;

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), typeof(RealtimeEventBar), new PropertyMetadata(Brushes.White));

        private List<PlacedEvent> _Points = new List<PlacedEvent>();
		private PlacedEvent _HighlightedPoint;

		public ImageSource EventImage { get; set; }
        public ImageSource MultiEventImage { get; set; }

        /// <summary>
        /// Replaces x with the event's offset from spanStart when the pointer lies within
        /// SnapRadius of it. The first match in list order, left to right, wins.
        /// </summary>
        protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
        {
			Point p = e.GetPosition(this);
			double mouseX = p.X;

			foreach (var pp in _Points)
				if (Math.Abs(pp.MappedX - mouseX) < SnapRadius)
				{
					x = (long)pp.LogicalX - spanStart;
					break;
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

		public override object GetFloatingHint(MouseEventArgs e)
		{
			if (VisibleSpan != null)
			{
				var p = e.GetPosition(this);
				double x = p.X;
				// Uses the fixed 10-pixel test of ContainsCoordinate, not SnapRadius.
				var pp = _Points.FirstOrDefault(b => b.ContainsCoordinate(x));

				// Repaints only when the group under the pointer changes.
				if (pp != _HighlightedPoint)
				{
					_HighlightedPoint = pp;
					InvalidateVisual();
				}

				if (pp != null)
				{
					// A non-null OriginalRecords marks a merged group, so the hint shows the count
					// instead of a message.
					if (pp.OriginalRecords != null)
						return new BasicFloatingHint(string.Format("({0} events)", pp.OriginalRecords.Count), null);

					return new BasicFloatingHint(pp.OriginalRecord.Message, null);
				}
			}

			return null;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
            var dataSource = DataContext as IRealtimeEventSource;
            RealTimeSpan visibleSpan = VisibleSpan?.Span ?? default(RealTimeSpan);

            // Returns before clearing _Points, so the previous frame's hit-test entries remain in
            // place.
            if (dataSource == null || visibleSpan.Size == 0)
                return;

            _Points.Clear();

            PlacedEvent previousObject = null;

            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

            foreach (var rec in dataSource.GetRecords(visibleSpan.Start, visibleSpan.Size))
			{
                // Records before the visible start are skipped, and the loop stops at the first
                // record past the end, so later records are not examined.
                if (rec.Timestamp < visibleSpan.Start)
                    continue;
                if (rec.Timestamp > visibleSpan.Start + visibleSpan.Size)
                    break;

                var placedObject = new PlacedEvent() { OriginalRecord = rec, LogicalX = rec.Timestamp, MappedX = Math.Round((long)(rec.Timestamp - visibleSpan.Start) * _VirtualToScreenRatio) };

                // The comparison is against the group's first event, because previousObject is not
                // moved. For example, events at 0, 20 and 30 pixels form a group of 0 and 20, and
                // 30 starts a new icon since 30 − 0 ≥ 24.
                if (previousObject != null && placedObject.MappedX - previousObject.MappedX < MinimumObjectWidth)
                {
                    // The list is created lazily and seeded with the first record, so every
                    // grouped event stays listed.
                    if (previousObject.OriginalRecords == null)
                        previousObject.OriginalRecords = new List<RealtimeEventRecord>() { previousObject.OriginalRecord };

                    previousObject.OriginalRecords.Add(rec);
                }
                else
                    _Points.Add(previousObject = placedObject);
            }

            foreach (var pt in _Points)
            {
                if (pt.MappedX < 0)
                    continue;

                // A 16 × 16 icon is centred vertically, with its left edge at MappedX.
                drawingContext.DrawImage(pt.OriginalRecords == null ? EventImage : MultiEventImage, new Rect(pt.MappedX, (ActualHeight - 16) / 2, 16, 16));
            }

            // The base class draws after the icons, so its output appears on top of them.
            base.OnRender(drawingContext);
		}

		/// <summary>
		/// One drawn icon. MappedX is its rounded pixel position and LogicalX the first event's
		/// timestamp; OriginalRecords is set only for merged groups.
		/// </summary>
		private class PlacedEvent
		{
			public double MappedX;
			public ulong LogicalX;
            public RealtimeEventRecord OriginalRecord;
            public List<RealtimeEventRecord> OriginalRecords;

			public bool ContainsCoordinate(double x)
			{
                // Matches pointers within 10 pixels on either side of the icon's position.
                return Math.Abs(x - MappedX) <= 10;
			}
		}
	}
}
