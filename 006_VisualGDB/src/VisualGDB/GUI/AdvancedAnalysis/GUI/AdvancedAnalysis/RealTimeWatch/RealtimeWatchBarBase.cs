/*
 * Adds a background brush, a time-unit fallback and data-driven redrawing to the scaled element. A
 * data source's DataUpdated event only sets a pending flag; a 300 ms dispatcher timer clears the
 * flag and rebuilds, so a burst of updates causes at most one rebuild per tick. The subscription
 * follows DataContext changes while the element is loaded; it is made on Loaded and dropped on
 * Unloaded, together with starting and stopping the timer. The font-bearing subclass redraws when
 * its typeface or size changes, and it builds formatted text for derived renderers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public class RealtimeWatchBarBase : RealTimeScaledElementBase
	{
		public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(
			"Background", typeof(Brush), typeof(RealtimeWatchBarBase), new PropertyMetadata(Brushes.White));

		public Brush Background
		{
			get { return (Brush)GetValue(BackgroundProperty); }
			set { SetValue(BackgroundProperty, value); }
		}

		public IRealTimeTimeUnit SafeTimeUnit
		{
			// If there is no controller or no unit, values are formatted in short ticks.
			get { return VisibleSpan?.TimeUnit ?? TickTimeUnit.ShortTicks; }
		}


		/// <summary>
		/// Pixel distance within which a derived bar snaps the pointer to an edge.
		/// </summary>
		public double SnapRadius { get; set; } = 5;


		private System.Windows.Threading.DispatcherTimer _Timer;
		/// <summary>
		/// Nonzero when a data update has arrived since the last timer tick.
		/// </summary>
		private int _UpdatePending;

		public RealtimeWatchBarBase()
		{
			DataContextChanged += RealtimeWatchBarBase_DataContextChanged;
			// The timer starts enabled at construction, so it can tick before the first Loaded.
			_Timer = new System.Windows.Threading.DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(300),
				IsEnabled = true
			};
			_Timer.Tick += _Timer_Tick;
			Loaded += RealtimeWatchBarBase_Loaded;
			Unloaded += RealtimeWatchBarBase_Unloaded;
		}

		void _Timer_Tick(object sender, EventArgs e)
		{
			// Exchange reads and clears the flag in one step, so an update that arrives during the
			// rebuild leaves the flag set for the next tick.
			if (System.Threading.Interlocked.Exchange(ref _UpdatePending, 0) != 0)
				RebuildLayout();
		}

		private void RealtimeWatchBarBase_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			RebuildLayout();

			// Before loading, no subscription is made here; the Loaded handler subscribes to
			// whatever DataContext is current at that point.
			if(IsLoaded)
			{
				IRealTimeWatchDataSource oldSource = e.OldValue as IRealTimeWatchDataSource;
				if (oldSource != null)
					oldSource.DataUpdated -= Source_DataUpdated;

				IRealTimeWatchDataSource newSource = e.NewValue as IRealTimeWatchDataSource;
				if (newSource != null)
					newSource.DataUpdated += Source_DataUpdated;
			}
		}

		void RealtimeWatchBarBase_Unloaded(object sender, RoutedEventArgs e)
		{
			IRealTimeWatchDataSource source = DataContext as IRealTimeWatchDataSource;
			if (source != null)
				source.DataUpdated -= Source_DataUpdated;
			_Timer.Stop();
		}

		void RealtimeWatchBarBase_Loaded(object sender, RoutedEventArgs e)
		{
			IRealTimeWatchDataSource source = DataContext as IRealTimeWatchDataSource;
			if (source != null)
				source.DataUpdated += Source_DataUpdated;
			_Timer.Start();
		}


		void Source_DataUpdated(object sender, EventArgs e)
		{
			_UpdatePending = 1;
		}
	}

	public class RealtimeWatchBarBaseWithFont : RealtimeWatchBarBase
	{
		public static readonly DependencyProperty TypefaceProperty = DependencyProperty.Register(
			"Typeface", typeof(Typeface), typeof(RealtimeWatchBarBaseWithFont), new PropertyMetadata(null, (s, e) => (s as RealtimeWatchBarBaseWithFont).InvalidateVisual()));

		public Typeface Typeface
		{
			get { return (Typeface)GetValue(TypefaceProperty); }
			set { SetValue(TypefaceProperty, value); }
		}

		public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
			"FontSize", typeof(double), typeof(RealtimeWatchBarBaseWithFont), new PropertyMetadata(12.0, (s, e) => (s as RealtimeWatchBarBaseWithFont).InvalidateVisual()));

		public double FontSize
		{
			get { return (double)GetValue(FontSizeProperty); }
			set { SetValue(FontSizeProperty, value); }
		}

		protected System.Windows.Media.FormattedText MakeFormattedText(string text, Brush brush)
		{
			// Returns null when no typeface is set, so callers check Typeface before measuring
			// text.
			if (Typeface == null)
				return null;

			return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, FontSize, brush);
		}
	}
}
