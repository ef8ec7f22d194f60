/*
 * A dispatcher timer that is enabled only while its control is both loaded and visible,
 * re-evaluated on visibility, load and unload events and once at construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VelmeNex.WPF
{
	public class VisibleControlTimer : DispatcherTimer
	{
		UserControl _Control;
		public VisibleControlTimer(UserControl control, int msec, EventHandler callback, DispatcherPriority priority = DispatcherPriority.Normal) : base(TimeSpan.FromMilliseconds(msec), priority, callback, control.Dispatcher)
		{
			control.IsVisibleChanged += (s, e) => UpdateState();
			control.Loaded += (s, e) => UpdateState();
			control.Unloaded += (s, e) => UpdateState();
			_Control = control;
			// Syncs the initial state, since a control that is already loaded and visible may
			// raise none of these events again.
			UpdateState();
		}

		private void UpdateState()
		{
			IsEnabled = _Control.IsLoaded && _Control.IsVisible;
		}

		public static VisibleControlTimer Create(UserControl control, int msec, EventHandler callback, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			return new VisibleControlTimer(control, msec, callback, priority);
		}

		public static VisibleControlTimer Create(UserControl control, int msec, Action callback, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			// Adapts a parameterless callback by ignoring the timer's sender and event arguments.
			return new VisibleControlTimer(control, msec, (s, e) => callback(), priority);
		}
	}
}
