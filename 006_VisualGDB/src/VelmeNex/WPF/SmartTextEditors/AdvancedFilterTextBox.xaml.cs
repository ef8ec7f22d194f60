/*
 * Provides a filter box that feeds an IFilterController and turns filters the user settles on into
 * suggestions. Each text change records the controller's TextFilter and the time. A one-second
 * dispatcher timer, enabled only while the control is visible, adds that filter once it has been
 * unchanged longer than the suggestions' AutoAddTimeout. Pressing Enter adds it at once. Clearing
 * resets the controller's filter, and a remove button drops a suggestion. Two private converters
 * supply visibility for the hint text and for null-dependent elements.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;

namespace VelmeNex.WPF.SmartTextEditors
{
	/// <summary>
	/// Interaction logic for AdvancedFilterTextBox.xaml
	/// </summary>
	public partial class AdvancedFilterTextBox : UserControl, IAutoStretchingToolBarControl
	{
		public AdvancedFilterTextBox()
		{
			// The converters are registered before InitializeComponent so that the markup it loads
			// can resolve them by key.
			Resources["FilterHintVisibilityConverter"] = new FilterHintVisibilityConverter();
			Resources["VisibleWhenNull"] = new VisibleWhenNullConverter(false);
			Resources["VisibleWhenNotNull"] = new VisibleWhenNullConverter(true);
			InitializeComponent();
			// This constructor overload starts the timer immediately. The visibility handler below
			// then pauses it whenever the control is hidden.
			_FilterTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Normal, FilterTimerTick, Dispatcher);
			IsVisibleChanged += (s, e) => { _FilterTimer.IsEnabled = IsVisible; };
		}

		private void FilterTimerTick(object sender, EventArgs e)
		{
			// Exceptions from the controller or suggestions are suppressed so they never leave the
			// timer callback.
			try
			{
				var suggs = Controller?.Suggestions;
				if (suggs?.SuggestedFilters != null)
				{
					if (!string.IsNullOrEmpty(_LastKnownFilter))
					{
						// AutoAddTimeout is compared in milliseconds. With a timeout of 3000, a
						// filter last changed at time t is added on the first tick after t+3s.
						// Clearing it afterwards means each settled filter is added only once.
						if ((DateTime.Now - _LastKnownFilterTime).TotalMilliseconds > suggs.AutoAddTimeout)
						{
							suggs.AddSuggestion(_LastKnownFilter, SuggestionAddReason.TimeThreshold);
							_LastKnownFilter = null;
						}
					}
				}
			}
			catch
			{
			}
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
        }

        private readonly System.Windows.Threading.DispatcherTimer _FilterTimer;
		/// <summary>
		/// A null value means no filter is pending for auto-adding.
		/// </summary>
		private string _LastKnownFilter;
		private DateTime _LastKnownFilterTime;

		/// <summary>
		/// Read through IAutoStretchingToolBarControl by AutoStretchingToolBarPanel as the base
		/// width before stretching.
		/// </summary>
		public static readonly DependencyProperty DefaultWidthProperty = DependencyProperty.Register("DefaultWidth", typeof(double), typeof(AdvancedFilterTextBox), new PropertyMetadata(100.0));
		public double DefaultWidth
		{
			get { return (double)GetValue(DefaultWidthProperty); }
			set { SetValue(DefaultWidthProperty, value); }
		}

		public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register("HoverFill", typeof(Brush), typeof(AdvancedFilterTextBox), new PropertyMetadata(null, null));
		public Brush HoverFill
		{
			get { return (Brush)GetValue(HoverFillProperty); }
			set { SetValue(HoverFillProperty, value); }
		}

		public static readonly DependencyProperty HoverBorderProperty = DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(AdvancedFilterTextBox), new PropertyMetadata(null, null));
		public Brush HoverBorder
		{
			get { return (Brush)GetValue(HoverBorderProperty); }
			set { SetValue(HoverBorderProperty, value); }
		}

		public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register("Controller", typeof(IFilterController), typeof(AdvancedFilterTextBox), new PropertyMetadata(null));
		public IFilterController Controller
		{
			get { return (IFilterController)GetValue(ControllerProperty); }
			set { SetValue(ControllerProperty, value); }
		}

		public void FocusOnTextBox()
		{
			txtBox.Focus();
		}

		private void Clear_Click(object sender, RoutedEventArgs e)
		{
			var ctl = Controller;
			if (ctl != null)
				ctl.TextFilter = null;
		}

        private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Return)
				{
					// The controller is notified first. The pending filter is then added at once,
					// without waiting for the timer. _LastKnownFilter is not cleared here, so the
					// timer can add the same text later.
					Controller?.OnEnterPressed();
					var suggs = Controller?.Suggestions;
					if (suggs?.SuggestedFilters != null)
					{
						if (!string.IsNullOrEmpty(_LastKnownFilter))
						{
							suggs.AddSuggestion(_LastKnownFilter, SuggestionAddReason.ReturnPressed);
						}
					}
				}
			}
			catch
			{
			}
		}

		private void RemoveFilter_Click(object sender, RoutedEventArgs e)
		{
			var fe = sender as FrameworkElement;
			// The remove button's DataContext is the suggestion text. Any other data context is
			// ignored.
			var str = fe?.DataContext as string;
			if (str != null)
			{
				var suggs = Controller?.Suggestions;
				if (suggs?.SuggestedFilters != null)
					suggs.RemoveSuggestion(str);
			}
		}

		private void txtBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The value is taken from the controller rather than the box, so nothing is recorded
			// while no controller is set.
			_LastKnownFilter = Controller?.TextFilter;
			_LastKnownFilterTime = DateTime.Now;
		}

		/// <summary>
		/// Expects values[0] as the filter text and values[1] as whether the list is open. The hint
		/// shows only for empty text with the list closed. A wrong value count hides it, and a
		/// non-bool flag counts as closed.
		/// </summary>
		private class FilterHintVisibilityConverter : IMultiValueConverter
		{
			public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (values == null || values.Length != 2)
					return Visibility.Hidden;
				var str = values[0]?.ToString();
				var isListOpen = values[1] as bool? ?? false;
				if (string.IsNullOrEmpty(str) && !isListOpen)
					return Visibility.Visible;
				return Visibility.Hidden;
			}

			public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		private class VisibleWhenNullConverter : IValueConverter
		{
			private bool _Invert;
			public VisibleWhenNullConverter(bool invert)
			{
				_Invert = invert;
			}
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// With invert false, null gives Visible. With invert true, any non-null value
				// gives Visible. Otherwise the result is Hidden, which keeps the element's layout
				// space.
				if ((value == null) != _Invert)
					return Visibility.Visible;
				return Visibility.Hidden;
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}
	}
}
