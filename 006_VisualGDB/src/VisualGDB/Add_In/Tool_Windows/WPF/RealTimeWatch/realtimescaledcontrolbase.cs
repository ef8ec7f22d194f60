/*
 * A UserControl base that maps horizontal mouse positions onto the virtual axis of a
 * RealTimeSpanController. It keeps a virtual-to-screen ratio, recomputed from ActualWidth and the
 * span size when the controller is replaced, when it raises PropertyChanged, or when the control
 * resizes. Pixel X divided by this ratio gives the virtual coordinate passed to the controller's
 * mouse down, move, up and wheel handlers. Move mode, set explicitly or active while Shift is
 * held, and select mode decide whether button events reach the controller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class RealTimeScaledControlBase : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		public static readonly DependencyProperty VisibleSpanProperty = DependencyProperty.Register("VisibleSpan", typeof(RealTimeSpanController), typeof(RealTimeScaledControlBase));

		public bool SelectMode { get; set; } = true;

		/// <summary>
		/// Moves the subscription from the old controller to the new one so that only the current
		/// span triggers layouts, then lays out at once.
		/// </summary>
		virtual protected void OnSpanChanged(DependencyPropertyChangedEventArgs e)
		{
			RealTimeSpanController span = e.OldValue as RealTimeSpanController;
			if (span != null)
				span.PropertyChanged -= Span_PropertyChanged;

			span = e.NewValue as RealTimeSpanController;
			if (span != null)
				span.PropertyChanged += Span_PropertyChanged;

			RebuildLayout();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == VisibleSpanProperty)
				OnSpanChanged(e);
		}

		private void Span_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			RebuildLayout();
		}

		public RealTimeSpanController VisibleSpan
		{
			get { return (RealTimeSpanController)GetValue(VisibleSpanProperty); }
			set { SetValue(VisibleSpanProperty, value); }
		}

		/// <summary>
		/// Whether the move mode is currently active.
		/// </summary>
		bool EffectiveMoveMode => _MoveMode || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);

			if (e.LeftButton == MouseButtonState.Pressed && _VirtualToScreenRatio != 0)
				if (EffectiveMoveMode || SelectMode)
				{
					Point pos = e.GetPosition(this);
					// Example: a ratio of 0.2 pixels per unit (800 px over 4000 units) turns a
					// click at X=100 into x=500.
					long x = (long)(pos.X / _VirtualToScreenRatio);

					// Lets derived controls adjust the virtual coordinate before the controller
					// sees it.
					FilterMouseMoveCoordinate(e, ref x);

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

					FilterMouseMoveCoordinate(e, ref x);

					VisibleSpan?.HandleMouseMove(x, EffectiveMoveMode);
					e.Handled = true;
				}
		}

		virtual protected void FilterMouseMoveCoordinate(MouseEventArgs e, ref long x)
		{
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);

			// The wheel is forwarded in any mode, with the virtual position under the pointer as
			// the anchor.
			VisibleSpan?.HandleMouseWheel(e.Delta, (long)(e.GetPosition(this).X / _VirtualToScreenRatio));
		}

		/// <summary>
		/// Whether the control should be rendered in move mode
		/// (where mouse-down and mouse-move coordinates are interpreted as navigation requests instead
		/// of selection changes)
		/// </summary>
		public bool MoveMode
		{
			get
			{
				return _MoveMode;
			}
			set
			{
				_MoveMode = value;
				// A null cursor falls back to the inherited one.
				this.Cursor = value ? Cursors.Hand : null;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MoveMode)));
			}
		}

		private bool _MoveMode;

		/// <summary>
		/// Pixels per virtual unit; it stays 0 until a span of nonzero size has been laid out, and
		/// the button handlers ignore input while it is 0.
		/// </summary>
		double _VirtualToScreenRatio;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void RebuildLayout()
		{
			RealTimeSpan span = VisibleSpan?.Span ?? new RealTimeSpan();
			// A missing or zero-size span keeps the previous ratio rather than dividing by zero.
			if (span.Size == 0)
				return;

			// Example: 600 px wide with a span of 3000 units gives 0.2 pixels per unit.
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
