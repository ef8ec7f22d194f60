/*
 * Shows a progress indicator that either cycles through eight animation frames or displays a fixed
 * image. The control passes its loaded state, visibility and FixedImage into a nested controller.
 * The controller runs a 200 ms dispatcher timer only while the control is visible, loaded and has
 * no fixed image. Each tick advances AnimationFrame and raises ProgressUpdated, which the control
 * re-exposes as its own event.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class ProgressIcon : UserControl
	{
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public ProgressIcon()
		{
			InitializeComponent();
			// Setting IsLoaded on load and unload lets the timer stop once the control leaves the
			// visual tree.
			Loaded += (s, e) => {Controller.IsLoaded = true; };
			Unloaded += (s, e) => { Controller.IsLoaded = false; };
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// The "is bool" test guards the cast, so a non-bool value never reaches the
			// controller.
			if (e.Property == IsVisibleProperty && e.NewValue is bool)
			    Controller.IsVisible = (bool)e.NewValue;
			else if (e.Property == FixedImageProperty)
				Controller.FixedImage = e.NewValue as ImageSource;
		}

		public static readonly DependencyProperty FixedImageProperty = DependencyProperty.Register(
			"FixedImage",
			typeof(ImageSource),
			typeof(ProgressIcon));

		public ImageSource FixedImage
		{
			get { return (ImageSource)GetValue(FixedImageProperty); }
			set { SetValue(FixedImageProperty, value); }
		}

		public event EventHandler ProgressUpdated { add { Controller.ProgressUpdated += value;} remove {Controller.ProgressUpdated -= value;} }

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ControllerImpl()
			{
				// Ticks are raised on the dispatcher of the thread that constructs the controller.
				_Timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(200), System.Windows.Threading.DispatcherPriority.Normal, UpdateTimer_Tick, System.Windows.Threading.Dispatcher.CurrentDispatcher);
				// Both flags start false, so the timer begins disabled.
				UpdateTimerState();
			}

			private void UpdateTimerState()
			{
				// All three conditions must hold, so setting FixedImage stops the animation even
				// while the control is visible and loaded.
				_Timer.IsEnabled = _IsVisible && _IsLoaded && FixedImage == null;
			}

			private void UpdateTimer_Tick(object sender, EventArgs e)
			{
				// The frame wraps from 7 back to 0, giving frames 0 through 7.
				AnimationFrame = (AnimationFrame + 1) % 8;
				ProgressUpdated?.Invoke(this, EventArgs.Empty);
			}

			public event EventHandler ProgressUpdated;

			public bool IsVisible
			{
				get { return _IsVisible; }
				set
				{
					_IsVisible = value;
					OnPropertyChanged("IsVisible");
					UpdateTimerState();
				}
			}

			public bool IsLoaded
			{
				get { return _IsLoaded; }
				set
				{
					_IsLoaded = value;
					OnPropertyChanged("IsLoaded");
					UpdateTimerState();
				}
			}

			int _AnimationFrame;
			public int AnimationFrame
			{
				get { return _AnimationFrame; }
				set
				{
					_AnimationFrame = value;
					OnPropertyChanged("AnimationFrame");
				}
			}

			ImageSource _FixedImage;

			public ImageSource FixedImage
			{
				get { return _FixedImage; }
				set
				{
					_FixedImage = value;
					OnPropertyChanged("FixedImage");
					// HasFixedImage is computed from FixedImage, so its change notification has to
					// be raised here.
					OnPropertyChanged("HasFixedImage");
					UpdateTimerState();
				}
			}

			public bool HasFixedImage => FixedImage != null;

			System.Windows.Threading.DispatcherTimer _Timer;
			bool _IsVisible, _IsLoaded;
		}
	}
}
