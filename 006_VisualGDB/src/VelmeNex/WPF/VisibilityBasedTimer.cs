/*
 * Runs a callback on a control's dispatcher at a fixed period, but only while the control is
 * visible; the timer starts disabled and is switched on and off from Loaded and IsVisibleChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VelmeNex.WPF
{
	public class VisibilityBasedTimer
	{
		private DispatcherTimer _UpdateTimer;
		private readonly Action _TickHandler;

		public VisibilityBasedTimer(UserControl control, int period, Action tickHandler)
		{
			// With no control, a non-positive period or no handler, no timer is created and the
			// handler never runs.
			if (control != null && period > 0 && tickHandler != null)
			{
				_UpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(period), DispatcherPriority.Normal, HandleTick, control.Dispatcher);
				_UpdateTimer.IsEnabled = false;
				control.Loaded += (s, e) => _UpdateTimer.IsEnabled = control.IsVisible;
				control.IsVisibleChanged += (s, e) => _UpdateTimer.IsEnabled = control.IsVisible;
			}
			_TickHandler = tickHandler;
		}

		private void HandleTick(object sender, EventArgs e)
		{
			try
			{
				_TickHandler?.Invoke();
			}
			catch { }
		}

		public static VisibilityBasedTimer Set(UserControl control, int period, Action tickHandler)
		{
			// Only a null control or a zero period yields null; a negative period still returns an
			// instance that never ticks.
			if (control == null || period == 0)
				return null;

			return new VisibilityBasedTimer(control, period, tickHandler);
		}
	}
}
