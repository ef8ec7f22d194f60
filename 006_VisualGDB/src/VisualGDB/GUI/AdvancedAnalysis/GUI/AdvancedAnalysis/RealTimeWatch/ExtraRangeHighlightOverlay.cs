/*
 * Draws extra time ranges as an overlay on a real-time watch view. Each span gets a vertical line
 * at its start, another at its end, and a filled band between them, placed through the base
 * class's virtual-to-screen ratio. The HighlightedSpans property is mirrored into a private field,
 * so the overlay can unsubscribe from the old controller's Spans collection before subscribing to
 * the new one. Any property or collection change triggers a repaint, and hit testing is off so
 * mouse input reaches the elements below.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public class ExtraRangeHighlightOverlay : RealTimeScaledElementBase
	{
		public SpanHighlightingController HighlightedSpans
		{
			get { return (SpanHighlightingController)GetValue(HighlightedSpansProperty); }
			set { SetValue(HighlightedSpansProperty, value); }
		}
		public static readonly DependencyProperty HighlightedSpansProperty =
			DependencyProperty.Register("HighlightedSpans", typeof(SpanHighlightingController), typeof(ExtraRangeHighlightOverlay), new PropertyMetadata(null));

		/// <summary>
		/// Copy of the property value, kept so OnPropertyChanged still knows which collection to
		/// unsubscribe from after the value has been replaced.
		/// </summary>
		private SpanHighlightingController _HighlightedSpans;

		public ExtraRangeHighlightOverlay()
		{
			IsHitTestVisible = false;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if(e.Property == HighlightedSpansProperty)
			{
				// Detaching first means a replaced controller no longer causes repaints of this
				// overlay.
				if (_HighlightedSpans != null)
					_HighlightedSpans.Spans.CollectionChanged -= Spans_CollectionChanged;

				_HighlightedSpans = e.NewValue as SpanHighlightingController;

				if (_HighlightedSpans != null)
					_HighlightedSpans.Spans.CollectionChanged += Spans_CollectionChanged;

				InvalidateVisual();
			}
		}

		private void Spans_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			// Without a VisibleSpan the default span starts at 0.
			var visibleSpan = VisibleSpan?.Span ?? default(RealTimeSpan);

			if (_HighlightedSpans == null)
				return;

			foreach (var span in _HighlightedSpans.Spans)
			{
				var hs = span;

				// The ulong difference is cast to long, so a span starting before the view gives a
				// negative offset. For example, start 90 with visible start 100 gives -10 times
				// the ratio; it is then clamped to 0 and its start line is hidden.
				double screenX = (long)(hs.Span.Start - visibleSpan.Start) * _VirtualToScreenRatio;
				bool lineVisible = true;

				if (screenX < 0)
				{
					lineVisible = false;
					screenX = 0;
				}

				if (lineVisible && hs.Pen != null)
					drawingContext.DrawLine(hs.Pen, new Point(screenX, 0), new Point(screenX, ActualHeight));

				double screenX2 = (long)(hs.Span.Start + hs.Span.Size - visibleSpan.Start) * _VirtualToScreenRatio;

				// Nothing more is drawn when the span maps to zero or negative width, starts past
				// the right edge, or ends left of the view.
				if (screenX2 <= screenX || screenX > ActualWidth || screenX2 < 0)
					continue;

				bool lineVisible2 = false;
				// An end past the right edge is clamped to the edge; lineVisible2 set to true
				// marks that clamped end, and its line is not drawn.
				if (screenX2 > ActualWidth)
				{
					screenX2 = ActualWidth;
					lineVisible2 = true;
				}

				if (!lineVisible2 && hs.Pen != null)
					drawingContext.DrawLine(hs.Pen, new Point(screenX2, 0), new Point(screenX2, ActualHeight));

				if (hs.Brush != null)
					drawingContext.DrawRectangle(hs.Brush, null, new Rect(screenX, 0, screenX2 - screenX, ActualHeight));
			}
		}
	}
}
