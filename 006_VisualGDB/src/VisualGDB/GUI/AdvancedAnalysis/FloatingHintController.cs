/*
 * Shows a hint object while the mouse moves over a control and places its presenter on a canvas
 * near the cursor, while mouse-leave hides it through EffectiveHint. Positioning only happens
 * after SetPresenter has supplied both elements.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelmeNex.WPF.Basics;

namespace VisualGDB.GUI.AdvancedAnalysis
{
	namespace GUI.AdvancedAnalysis.RealTimeWatch
	{
		public class FloatingHintController : NotifyPropertyChangedImpl
		{
			object _Hint;
			bool _HideHint;

			public object Hint {
				get { return _Hint; }
				// EffectiveHint is derived from Hint, so it is also raised to keep bindings in
				// step.
				set { _Hint = value; OnPropertyChanged("Hint"); OnPropertyChanged("EffectiveHint"); }
			}

			public bool HideHint {
				get { return _HideHint; }
				set { _HideHint = value; OnPropertyChanged("HideHint"); OnPropertyChanged("EffectiveHint"); }
			}

			public object EffectiveHint
			{
				get { return HideHint ? null : Hint;  }
			}


			public FrameworkElement _Control;
			public FrameworkElement _Presenter;

			public void HandleMouseMove(MouseEventArgs e)
			{
				HideHint = false;

				if (_Control != null && _Presenter != null)
				{	
					var location = e.GetPosition(_Control);

					// Caps X so the presenter's right edge stays inside the control, and at no
					// less than zero; for example, width 300, presenter 100, margin 5 and cursor
					// 250 give 195.
					Canvas.SetLeft(_Presenter, Math.Max(0, Math.Min(location.X, _Control.ActualWidth - _Presenter.ActualWidth - _Presenter.Margin.Left)));
					// Y is only capped from above, keeping the bottom edge inside the control.
					Canvas.SetTop(_Presenter, Math.Min(location.Y, _Control.ActualHeight - _Presenter.ActualHeight - _Presenter.Margin.Top));
				}
			}

			public void HandleMouseLeave(MouseEventArgs e)
			{
				HideHint = true;
			}

			internal void SetPresenter(FrameworkElement control, FrameworkElement contentPresenter)
			{
				_Control = control;
				_Presenter = contentPresenter;
			}
		}
	}
}
