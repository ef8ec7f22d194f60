/*
 * Shows hints supplied by a FloatingHintController. Whenever HintController is assigned, the
 * overlay calls SetPresenter on the outgoing controller with two nulls, then passes itself and its
 * contentPresenter to the incoming controller. The three brush properties default to null and have
 * no change handler here, so setting them triggers nothing in this class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public partial class FloatingHintOverlay : UserControl
	{
		public FloatingHintOverlay()
		{
			InitializeComponent();
		}

		public FloatingHintController HintController
		{
			get { return (FloatingHintController)GetValue(HintControllerProperty); }
			set { SetValue(HintControllerProperty, value); }
		}
		public static readonly DependencyProperty HintControllerProperty = DependencyProperty.Register(
			"HintController", typeof(FloatingHintController), typeof(FloatingHintOverlay), new PropertyMetadata(null));

		public Brush HintBackground
		{
			get { return (Brush)GetValue(HintBackgroundProperty); }
			set { SetValue(HintBackgroundProperty, value); }
		}

		public static readonly DependencyProperty HintBackgroundProperty = DependencyProperty.Register(
			"HintBackground", typeof(Brush), typeof(FloatingHintOverlay), new PropertyMetadata(null));

		public Brush HintForeground
		{
			get { return (Brush)GetValue(HintForegroundProperty); }
			set { SetValue(HintForegroundProperty, value); }
		}

		public static readonly DependencyProperty HintForegroundProperty = DependencyProperty.Register(
			"HintForeground", typeof(Brush), typeof(FloatingHintOverlay), new PropertyMetadata(null));

		public Brush HintBorder
		{
			get { return (Brush)GetValue(HintBorderProperty); }
			set { SetValue(HintBorderProperty, value); }
		}

		public static readonly DependencyProperty HintBorderProperty = DependencyProperty.Register(
			"HintBorder", typeof(Brush), typeof(FloatingHintOverlay), new PropertyMetadata(null));

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// Only the controller property needs extra work; every other change is fully handled
			// by the base call.
			if(e.Property == HintControllerProperty)
			{
				FloatingHintController oldController = e.OldValue as FloatingHintController;

				// The outgoing controller is handed nulls before the new one is attached, so a
				// replaced controller is given no presenter from this overlay.
				if(oldController != null)
					oldController.SetPresenter(null, null);

				FloatingHintController newController = e.NewValue as FloatingHintController;

				// A null new value leaves the overlay with no controller attached.
				if(newController != null)
					newController.SetPresenter(this, contentPresenter);
			}
		}
	}
}
