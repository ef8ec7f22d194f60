/*
 * Base for the elements that draw one watch's data on the timeline, with the data source taken
 * from the DataContext. The source's DataUpdated event only marks a rebuild as pending and tells
 * the presenter that new data arrived. A 300 ms timer, running while the element is loaded, clears
 * the mark and calls RebuildLayout, so several updates between ticks lead to one rebuild. A
 * DataContext change rebuilds at once and moves the subscription to the new source.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class RealtimeWatchBarBase : RealTimeScaledElementBase
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background",
            typeof(Brush), typeof(RealtimeWatchBarBase), new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty FloatingHintProperty = DependencyProperty.Register("FloatingHint",
            typeof(FloatingHintOverlay), typeof(RealtimeWatchBarBase), new PropertyMetadata(null));

        public static readonly DependencyProperty TimeUnitProperty = DependencyProperty.Register("TimeUnit",
            typeof(IRealTimeTimeUnit), typeof(RealtimeWatchBarBase), new PropertyMetadata(null, (s, e) => (s as RealtimeWatchBarBase).InvalidateVisual()));

        public static readonly DependencyProperty WatchPresenterProperty = DependencyProperty.Register("WatchPresenter",
            typeof(RealTimeWatchPresenter), typeof(RealtimeWatchBarBase), new PropertyMetadata(null, (s, e) => (s as RealtimeWatchBarBase).OnPresenterChanged(e)));

        /// <summary>
        /// Tick interval to snap the mouse if it's not over the actual data
        /// </summary>
        public double SnapRadius { get; set; } = 5;

        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public FloatingHintOverlay FloatingHint { get => (FloatingHintOverlay)GetValue(FloatingHintProperty); set => SetValue(FloatingHintProperty, value); }

        public RealTimeWatchPresenter WatchPresenter { get => (RealTimeWatchPresenter)GetValue(WatchPresenterProperty); set => SetValue(WatchPresenterProperty, value); }

        /// <summary>
        /// The presenter is copied into a plain field, which Source_DataUpdated reads.
        /// </summary>
        private void OnPresenterChanged(DependencyPropertyChangedEventArgs e)
        {
            _WatchPresenter = e.NewValue as RealTimeWatchPresenter;
        }

        public IRealTimeTimeUnit TimeUnit { get => (IRealTimeTimeUnit)GetValue(TimeUnitProperty); set => SetValue(TimeUnitProperty, value); }
        /// <summary>
        /// Falls back to TicksTimeUnit.Short when no TimeUnit is set, so drawing code always has a
        /// unit.
        /// </summary>
        public IRealTimeTimeUnit SafeTimeUnit { get => TimeUnit ?? TicksTimeUnit.Short; }  

        DispatcherTimer _Timer;

        public RealtimeWatchBarBase()
        {
            DataContextChanged += RealtimeWatchBarBase_DataContextChanged;
            _Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300), IsEnabled = false };
            _Timer.Tick += _Timer_Tick;
            // The timer ticks only between Loaded and Unloaded. Updates marked while the element
            // is unloaded are rebuilt on the first tick after the next Loaded.
            Loaded += (s, e) => _Timer.Start();
            Unloaded += (s, e) => _Timer.Stop();
        }

        int _UpdatePending;
        private void _Timer_Tick(object sender, EventArgs e)
        {
            // Reads and clears the mark in one atomic step. An update marked after the swap stays
            // pending for the next tick instead of being wiped.
            int p = Interlocked.Exchange(ref _UpdatePending, 0);
            if (p != 0)
                RebuildLayout();
        }

        RealTimeWatchPresenter _WatchPresenter;


        private void RealtimeWatchBarBase_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RebuildLayout();
            var src = e.OldValue as IRealTimeWatchDataSource;
            if (src != null)
                src.DataUpdated -= Source_DataUpdated;

            src = e.NewValue as IRealTimeWatchDataSource;
            if (src != null)
                src.DataUpdated += Source_DataUpdated;
        }

        private void Source_DataUpdated(object sender, EventArgs e)
        {
            _UpdatePending = 1;
            _WatchPresenter?.OnDataUpdated();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            FloatingHint?.HandleMouseEvent(e, false);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            FloatingHint?.HandleMouseEvent(e, true);
        }
    }
}
