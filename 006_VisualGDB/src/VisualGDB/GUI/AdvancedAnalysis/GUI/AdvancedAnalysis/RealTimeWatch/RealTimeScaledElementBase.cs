/*
 * Base element for views drawn against a shared time scale. Assigning VisibleSpan moves the
 * PropertyChanged subscription from the old scale controller to the new one, then recomputes the
 * pixels-per-tick ratio and the cursor. Later controller changes and resizes call RebuildLayout,
 * which refreshes the ratio and requests a redraw. Subclasses override the hint, double-click,
 * drag and coordinate-filter hooks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public class RealTimeScaledElementBase : FrameworkElement, ITimedContentPresenter
	{
		public static readonly DependencyProperty VisibleSpanProperty = DependencyProperty.Register(
			"VisibleSpan", typeof(Watch.TimedWatchScaleController), typeof(RealTimeScaledElementBase));

		public Watch.TimedWatchScaleController VisibleSpan
		{
			get { return (Watch.TimedWatchScaleController)GetValue(VisibleSpanProperty); }
			set { SetValue(VisibleSpanProperty, value); }
		}

		/// <summary>
		/// Screen pixels per tick of the visible span; for example, a 1000-pixel width over a
		/// 250-tick span gives 4.
		/// </summary>
		protected double _VirtualToScreenRatio;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if(e.Property == VisibleSpanProperty)
				OnScaleControllerChanged(e.OldValue as Watch.TimedWatchScaleController, e.NewValue as Watch.TimedWatchScaleController);
		}

		protected virtual void OnScaleControllerChanged(Watch.TimedWatchScaleController oldController, Watch.TimedWatchScaleController newController)
		{
			if(oldController != null)
				oldController.PropertyChanged -= Span_PropertyChanged;

			if (newController != null)
				newController.PropertyChanged += Span_PropertyChanged;

			RebuildLayout();
			ApplyMoveMode();
		}

		protected virtual bool DisplaysHighlightedSpan
		{
			get { return false; }
		}

		void Span_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Highlight and selection changes are ignored unless the subclass draws the
			// highlighted span; any other property triggers a rebuild.
			if(e?.PropertyName == nameof(Watch.TimedWatchScaleController.HighlightedSpan) || e?.PropertyName == nameof(Watch.TimedWatchScaleController.HasSelection))
			{
				if(!DisplaysHighlightedSpan)
					return;		//Optimization - redrawing everything for every selection change is too expensive in large test suites.
			}

			RebuildLayout();

			// Only a MoveMode change can alter the cursor, so it is recomputed just then.
			if (e?.PropertyName == nameof(Watch.TimedWatchScaleController.MoveMode))
				ApplyMoveMode();
		}

		void ApplyMoveMode()
		{
			// The hand cursor appears when the subclass forces drag-to-move or the controller is
			// in move mode; null restores the inherited cursor.
			Cursor = (ForceMoveOnDrag || VisibleSpan?.MoveMode == true) ? Cursors.Hand : null;
		}


		protected virtual void FilterMouseMoveCoordinate(System.Windows.Input.MouseEventArgs e, long spanStart, ref long x)
		{
		}

		protected virtual bool ForceMoveOnDrag { get { return false; } }

		public void FilterMouseCoordinate(MouseEventArgs e, ref long x, out bool forceMoveOnDrag)
		{
			// With no controller, the span start given to the filter is 0.
			FilterMouseMoveCoordinate(e, (long?)VisibleSpan?.Span.Start ?? 0, ref x);
			forceMoveOnDrag = ForceMoveOnDrag;
		}
		
		protected void RebuildLayout()
		{
			RealTimeSpan span = VisibleSpan?.Span ?? new RealTimeSpan();

			// A zero-size span, which includes the default span used when no controller is set,
			// gets a ratio of 1 rather than a division by zero.
			if (span.Size == 0)
				_VirtualToScreenRatio = 1;
			else
				_VirtualToScreenRatio = ActualWidth / span.Size;

			InvalidateVisual();
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			RebuildLayout();
		}


		public virtual object GetFloatingHint(MouseEventArgs e)
		{
			return null;
		}


		public virtual void HandleMouseDoubleClick(MouseEventArgs e)
		{
		}
	}
}
