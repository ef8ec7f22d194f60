/*
 * Draws a hint that follows the mouse over another control. The host forwards mouse moves and
 * mouse-outs to HandleMouseEvent, which sets HideHint and moves the content presenter on a canvas
 * to the cursor. Hint, HideHint and the brushes are dependency properties so the XAML can bind to
 * them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	/// <summary>
	/// Interaction logic for FloatingHintOverlay.xaml
	/// </summary>
	public partial class FloatingHintOverlay : UserControl
	{
		public static readonly DependencyProperty HintBackgroundProperty = DependencyProperty.Register("HintBackground", typeof(Brush), typeof(FloatingHintOverlay));
		public static readonly DependencyProperty HintForegroundProperty = DependencyProperty.Register("HintForeground", typeof(Brush), typeof(FloatingHintOverlay));
		public static readonly DependencyProperty HintBorderProperty = DependencyProperty.Register("HintBorder", typeof(Brush), typeof(FloatingHintOverlay));
		public static readonly DependencyProperty HintProperty = DependencyProperty.Register("Hint", typeof(Object), typeof(FloatingHintOverlay));
		public static readonly DependencyProperty HideHintProperty = DependencyProperty.Register("HideHint", typeof(bool), typeof(FloatingHintOverlay), new PropertyMetadata(false));

		public Brush HintBackground
		{
			get { return (Brush)this.GetValue(HintBackgroundProperty); }
			set { this.SetValue(HintBackgroundProperty, value); }
		}

		public Brush HintForeground
		{
			get { return (Brush)this.GetValue(HintForegroundProperty); }
			set { this.SetValue(HintForegroundProperty, value); }
		}

		public Brush HintBorder
		{
			get { return (Brush)this.GetValue(HintBorderProperty); }
			set { this.SetValue(HintBorderProperty, value); }
		}

		public FloatingHintOverlay()
		{
			InitializeComponent();
		}

		public void HandleMouseEvent(MouseEventArgs e, bool isMouseOut)
		{
			if (isMouseOut)
			{
				HideHint = true;
				return;
			}

			HideHint = false;
			var pos = e.GetPosition(this);

			// Follows the cursor, but keeps the presenter plus its left margin inside the
			// overlay's width and never goes left of 0. For example, width 300, presenter 100,
			// margin 5 and cursor x=250 give 195.
			Canvas.SetLeft(contentPresenter, Math.Max(0, Math.Min(pos.X, this.ActualWidth -  contentPresenter.ActualWidth - contentPresenter.Margin.Left)));
			// Vertical position is limited the same way against the bottom edge only, with no
			// floor at 0.
			Canvas.SetTop(contentPresenter, Math.Min(pos.Y, this.ActualHeight - contentPresenter.ActualHeight - contentPresenter.Margin.Top));
		}

		public object Hint
		{
			get { return this.GetValue(HintProperty); }
			set { this.SetValue(HintProperty, value); }
		}

		public bool HideHint
		{
			get { return (bool) this.GetValue(HideHintProperty); }
			set { this.SetValue(HideHintProperty, value); }
		}
	}
}
