/*
 * Draws resource-occupancy records as horizontal bars across the visible span. On each render,
 * records from the data source are mapped to pixel ranges and widened to a minimum width. A record
 * that lands too close to the previous bar is either separated from it by a small gap or merged
 * with it into one aggregate bar. The resulting list is kept, and hints, double-click zooming and
 * snapping the pointer to bar edges all search it, so they reflect the last render.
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
	public class ResourceOccupancyBar : RealtimeWatchBarBaseWithFont
	{
		/// <summary>
		/// A bar as laid out on screen: either a single record, or a merged run of records when
		/// OriginalRecords is set.
		/// </summary>
		class PlacedBar
		{
			public double StartX;
			public double EndX;
			public ResourceOccupancyRecord OriginalRecord;
			public List<ResourceOccupancyRecord> OriginalRecords;

			public ulong LogicalStart { get { return OriginalRecords != null ? OriginalRecords[0].Start : OriginalRecord.Start; } }
			/// <summary>
			/// A single bar's logical bounds are its record's start and end; a merged bar runs from
			/// its first record's start to its last record's start.
			/// </summary>
			public ulong LogicalEnd { get { return OriginalRecords != null ? OriginalRecords[OriginalRecords.Count - 1].Start : OriginalRecord.End; } }

			public bool ContainsCoordinate(double x)
			{
				return x >= StartX && x <= EndX;
			}
		}

		/// <summary>
		/// Bars placed by the last completed render, in screen order.
		/// </summary>
		List<PlacedBar> _Bars = new List<PlacedBar>();


		public ResourceOccupancyBar()
		{
		}
		protected override void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
		{
			Point pt = e.GetPosition(this);
			double mx = pt.X;
			double radius = SnapRadius;

			foreach (var bar in _Bars)
			{
				// The first bar with an edge within SnapRadius pixels of the pointer wins, and its
				// start edge is checked before its end. For example, with a span start of 1000 and
				// a bar start tick of 1200, x becomes 200.
				if (Math.Abs(bar.StartX - mx) < radius)
				{
					x = (long)bar.LogicalStart - spanStart;
					break;
				}

				if (Math.Abs(bar.EndX - mx) < radius)
				{
					x = (long)bar.LogicalEnd - spanStart;
					break;
				}
			}

			base.FilterMouseMoveCoordinate(e, spanStart, ref x);
		}

		public override object GetFloatingHint(MouseEventArgs e)
		{
			if (VisibleSpan != null)
			{
				Point mousePoint = e.GetPosition(this);
				double mx = mousePoint.X;

				// A merged bar reports its record count; a single bar reports its tag, if any, and
				// its duration.
				var bar = _Bars.FirstOrDefault(b => b.ContainsCoordinate(mx));
				if (bar != null)
				{
					if (bar.OriginalRecords != null)
						return new BasicFloatingHint(string.Format("{0} occurences shown together", bar.OriginalRecords.Count), "Double-click to zoom in");

					string message = "";

					if(!string.IsNullOrEmpty(bar.OriginalRecord.Tag))
						message = bar.OriginalRecord.Tag + "\n";

					// A record longer than the visible span also shows the share on screen; for
					// example, a 500-tick record in a 100-tick span shows 20%.
					if (bar.OriginalRecord.Length > VisibleSpan?.Span.Size)
						return new BasicFloatingHint(message + string.Format("Duration: {0} ({1:f0}% shown)", SafeTimeUnit.FormatValue((long)bar.OriginalRecord.Length), VisibleSpan.Span.Size * 100.0 / (double)bar.OriginalRecord.Length), "Double-click to zoom out");
					else
						return new BasicFloatingHint(message + "Duration: " + SafeTimeUnit.FormatValue((long)bar.OriginalRecord.Length), null);
				}
			}

			return null;
		}

		public override void HandleMouseDoubleClick(MouseEventArgs e)
		{
			base.HandleMouseDoubleClick(e);

			Point mousePoint = e.GetPosition(this);
			double mx = mousePoint.X;

			var bar = _Bars.FirstOrDefault(b => b.ContainsCoordinate(mx));
			if (bar != null)
			{
				const double virtualTicksPerPixel = 4.0;
				if (bar.OriginalRecords != null)
				{
					// A merged list always holds at least two records, because it is created from
					// the previous record and then given the current one, so index 1 exists.
					ulong spaceBetween = bar.OriginalRecords[1].Start > bar.OriginalRecords[0].End
						? bar.OriginalRecords[1].Start - bar.OriginalRecords[0].End
						: 0;
					// For example, a 10-tick gap at an 800-pixel width gives 10 × 800 / 4 / 4 =
					// 500 ticks, centred on the first record's end.
					ulong addLength = (ulong)(spaceBetween * (ActualWidth / virtualTicksPerPixel / 4));

					VisibleSpan.OnVisibleSpanChangingExplicitly();
					// Records that touch or overlap leave no gap, so the view then covers all
					// merged records instead. Otherwise Math.Min keeps the start from underflowing
					// below zero when the first record ends near the origin.
					if (addLength == 0)
						VisibleSpan.SetSpan(bar.OriginalRecords[0].Start, bar.OriginalRecords.Max(r => r.End) - bar.OriginalRecords[0].Start, Watch.TimedWatchScaleController.SpanSetReason.Explicit);
					else
						VisibleSpan.SetSpan(bar.OriginalRecords[0].End - Math.Min(bar.OriginalRecords[0].End, addLength / 2), addLength, Watch.TimedWatchScaleController.SpanSetReason.Explicit);
                    
                }
                else if (bar.OriginalRecord.Length > VisibleSpan.Span.Size)
				{
					VisibleSpan.OnVisibleSpanChangingExplicitly();
					// A single record longer than the view is shown at twice its length, starting
					// half a length earlier and clamped at zero; for example, start 100 and length
					// 400 give a span of 0 to 800. Shorter records leave the view unchanged.
					VisibleSpan.SetSpan(bar.OriginalRecord.Start - Math.Min(bar.OriginalRecord.Start, bar.OriginalRecord.Length / 2), bar.OriginalRecord.Length * 2, Watch.TimedWatchScaleController.SpanSetReason.Explicit);
                }
			}
		}


		/// <summary>
		/// Minimum bar width in pixels, and also the gap below which neighbouring bars collide.
		/// </summary>
		const double MinimumObjectWidth = 4;

		protected override void OnRender(DrawingContext drawingContext)
		{
			IResourceOccupancyDataSource source = DataContext as IResourceOccupancyDataSource;
			RealTimeSpan span = VisibleSpan?.Span ?? new RealTimeSpan();
			// With no source or an empty span, nothing is drawn, not even the background, and the
			// bar list from the previous render is kept.
			if (source == null || span.Size == 0)
				return;

			var activeBrush = source.NormalBrush;
			var mergedBrush = source.MergedBrush;

			_Bars.Clear();
			PlacedBar previous = null;

			drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

			foreach (var rec in source.GetRecords(span.Start, span.Size))
			{
				// Records that end before the view are skipped, and the first record that starts
				// after the view ends the loop; this break treats the records as ordered by start.
				if (rec.End < span.Start)
					continue;

				if (rec.Start > span.Start + span.Size)
					break;

				PlacedBar curBar = new PlacedBar
				{
					StartX = Math.Round((Math.Max(rec.Start, span.Start) - span.Start) * _VirtualToScreenRatio),
					EndX = Math.Round(Math.Min((rec.End - span.Start) * _VirtualToScreenRatio, ActualWidth)),
					OriginalRecord = rec
				};

				// Narrow bars are widened to MinimumObjectWidth, and a bar at the right edge is
				// pushed left instead; for example, at width 100, StartX 98 becomes 96 to 100.
				if (curBar.EndX < curBar.StartX + MinimumObjectWidth)
				{
					curBar.EndX = curBar.StartX + MinimumObjectWidth;
					if (curBar.EndX > ActualWidth)
					{
						curBar.EndX = ActualWidth;
						curBar.StartX = curBar.EndX - MinimumObjectWidth;
					}
				}

				if (previous != null && curBar.StartX - previous.EndX < MinimumObjectWidth)
				{
					// If the previous bar is still single and the pair spans more than 16 pixels,
					// each side of the join loses 2 pixels and both bars stay separate; otherwise
					// the current record is folded into the previous bar, which becomes a merged
					// bar.
					if (previous.OriginalRecords == null && curBar.EndX - previous.StartX > MinimumObjectWidth * 4)
					{
						//Big enough to split in two
						previous.EndX -= 2;
						curBar.StartX += 2;
						_Bars.Add(previous = curBar);
					}
					else
					{
						previous.EndX = curBar.EndX;

						if (previous.OriginalRecords == null)
							previous.OriginalRecords = new List<ResourceOccupancyRecord>() { previous.OriginalRecord };
						previous.OriginalRecords.Add(rec);
					}
				}
				else
					_Bars.Add(previous = curBar);
			}


			foreach (var bar in _Bars)
			{
				if (bar.EndX < bar.StartX)
					continue;

				drawingContext.DrawRectangle(bar.OriginalRecords != null ? mergedBrush : activeBrush, null, new Rect(bar.StartX, 0, bar.EndX - bar.StartX, ActualHeight));
				// Labels go only on single bars with a tag, a typeface, a nonzero size and a text
				// brush, and only when the text fits with MinimumObjectWidth to spare; the text is
				// centred both ways.
				if (bar.OriginalRecords == null && bar.OriginalRecord.Tag != null && Typeface != null && FontSize != 0 && source.TextBrush != null)
				{
					var text = MakeFormattedText(bar.OriginalRecord.Tag, source.TextBrush);

					if (bar.EndX - bar.StartX - MinimumObjectWidth > text.Width)
						drawingContext.DrawText(text, new Point(bar.StartX + (bar.EndX - bar.StartX - text.Width) / 2, (ActualHeight - text.Height) / 2));
				}
			}

			base.OnRender(drawingContext);
		}
	}
}
