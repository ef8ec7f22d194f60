/*
 * A FrameworkElement base that converts mouse positions to virtual span coordinates for a
 * RealTimeSpanController and redraws when the span changes. Unlike the control base, MoveMode is a
 * dependency property that switches the cursor, the ratio is exposed to derived renderers, and the
 * coordinate filter receives the span start. Changes to HighlightedSpan cause a redraw only for
 * elements that display it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class RealTimeScaledElementBase : FrameworkElement
	{
		#region Dependency properties

		public static readonly DependencyProperty VisibleSpanProperty = DependencyProperty.Register("VisibleSpan", typeof(RealTimeSpanController), typeof(RealTimeScaledElementBase));

		public static readonly DependencyProperty MoveModeProperty = DependencyProperty.Register("MoveMode", typeof(bool), typeof(RealTimeScaledElementBase), new PropertyMetadata(false, (s, e) => {(s as RealTimeScaledElementBase).OnMoveModeChanged(e); }));

		/// <summary>
		/// Shows a hand cursor in move mode; null restores the inherited cursor.
		/// </summary>
		void OnMoveModeChanged(DependencyPropertyChangedEventArgs e)
		{
			bool v = (bool)e.NewValue;
			_MoveMode = v;
			Cursor = v ? Cursors.Hand : null;
		}

		#endregion

		public RealTimeSpanController VisibleSpan
		{
			get
			{
				return (RealTimeSpanController)GetValue(VisibleSpanProperty);
			}
			set
			{
				SetValue(VisibleSpanProperty, value);
			}
		}

		override protected void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == VisibleSpanProperty)
				OnSpanChanged(e);
		}

		void OnSpanChanged(DependencyPropertyChangedEventArgs e)
		{
			RealTimeSpanController span = e.OldValue as RealTimeSpanController;
			if (span != null)
				span.PropertyChanged -= Span_PropertyChanged;

			span = e.NewValue as RealTimeSpanController;
			if (span != null)
				span.PropertyChanged += Span_PropertyChanged;

			RebuildLayout();
		}

		/// <summary>
		/// Derived elements that draw the highlighted span return true so that highlight changes
		/// redraw them.
		/// </summary>
		virtual protected bool DisplaysHighlightedSpan => false;

		private void Span_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// A HighlightedSpan change rebuilds only when DisplaysHighlightedSpan is true; any
			// other property, or null arguments, always rebuilds.
			if (e?.PropertyName != nameof(RealTimeSpanController.HighlightedSpan) || DisplaysHighlightedSpan)
				RebuildLayout();
		}

		/// <summary>
		/// Whether the move mode is currently active.
		/// </summary>
		bool EffectiveMoveMode => MoveMode || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);

			if (e.LeftButton == MouseButtonState.Pressed && _VirtualToScreenRatio != 0)
				if (EffectiveMoveMode || SelectMode)
				{
					Point pos = e.GetPosition(this);
					long x = (long)(pos.X / _VirtualToScreenRatio);

					// Passes the span start, or 0 with no controller, so that overrides can relate
					// the offset to absolute positions.
					FilterMouseMoveCoordinate(e, (long)(VisibleSpan?.Span.Start ?? 0), ref x);

					VisibleSpan?.HandleMouseDown(x, EffectiveMoveMode);
					e.Handled = true;
				}
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);

			if (e.LeftButton == MouseButtonState.Released && _VirtualToScreenRatio != 0)
				if (EffectiveMoveMode || SelectMode)
					VisibleSpan?.HandleMouseUp((long)(e.GetPosition(this).X / _VirtualToScreenRatio));
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (_VirtualToScreenRatio != 0)
				if (e.LeftButton == MouseButtonState.Pressed && EffectiveMoveMode || SelectMode)
				{
					Point pos = e.GetPosition(this);
					long x = (long)(pos.X / _VirtualToScreenRatio);

					FilterMouseMoveCoordinate(e, (long)(VisibleSpan?.Span.Start ?? 0), ref x);

					VisibleSpan?.HandleMouseMove(x, EffectiveMoveMode);
					e.Handled = true;
				}
		}

		virtual protected void FilterMouseMoveCoordinate(MouseEventArgs e, long spanStart, ref long x)
		{
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);

			// The wheel is forwarded in any mode, anchored at the pointer's virtual position.
			VisibleSpan?.HandleMouseWheel(e.Delta, (long)(e.GetPosition(this).X / _VirtualToScreenRatio));
		}

		public bool SelectMode { get; set; } = true;

		/// <summary>
		/// Whether the control should be rendered in move mode
		/// (where mouse-down and mouse-move coordinates are interpreted as navigation requests instead
		/// of selection changes)
		/// </summary>
		public bool MoveMode
		{
			get
			{
				return (bool)GetValue(MoveModeProperty);
			}
			set
			{
				SetValue(MoveModeProperty, value);
			}
		}

		private bool _MoveMode;

		/// <summary>
		/// Pixels per virtual unit, readable by derived elements for drawing; it is 0 until the
		/// first rebuild.
		/// </summary>
		protected double _VirtualToScreenRatio;

		protected void RebuildLayout()
		{
			RealTimeSpan span = VisibleSpan?.Span ?? new RealTimeSpan();

			// A missing or zero-size span falls back to 1 pixel per unit instead of keeping the
			// old value.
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
	}
}
