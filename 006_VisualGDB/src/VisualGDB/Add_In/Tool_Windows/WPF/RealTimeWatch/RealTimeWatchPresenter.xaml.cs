/*
 * Hosts the timeline view of the watches and keeps its visible time span tied to their data. Bars
 * call OnDataUpdated, which only sets a flag. A 300 ms timer then acts on that flag: if
 * AutoZoomOut is on, it fits the span to the range from MinTime to MaxTime, and if AutoScrollRight
 * is on, it scrolls to MaxTime. Span changes from the current controller also pass through
 * Span_FilterNewSpan, which clamps them to that same data range.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using P = System.Windows;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Interaction logic for RealTimeWatchPresenter.xaml
    /// </summary>
    public partial class RealTimeWatchPresenter : RealTimeScaledControlBase
    {
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items",
            typeof(ObservableCollection<RealTimeWatchItem>),
            typeof(RealTimeWatchPresenter),
            new PropertyMetadata(new ObservableCollection<RealTimeWatchItem>() { new RealTimeWatchItem() { Text = null } }));

        /// <summary>
        /// Turning either auto mode on or off runs UpdateAutoSpan at once, rather than waiting for
        /// new data.
        /// </summary>
        public static readonly DependencyProperty AutoScrollRightProperty = DependencyProperty.Register("AutoScrollRight",
            typeof(bool), typeof(RealTimeWatchPresenter), new PropertyMetadata(false, (s, e) =>
            {
                (s as RealTimeWatchPresenter).UpdateAutoSpan();
            }));

        public static readonly DependencyProperty AutoZoomOutProperty = DependencyProperty.Register("AutoZoomOut",
            typeof(bool), typeof(RealTimeWatchPresenter), new PropertyMetadata(false, (s, e) =>
            {
                (s as RealTimeWatchPresenter).UpdateAutoSpan();
            }));

        public static readonly DependencyProperty TimeUnitProperty = DependencyProperty.Register("TimeUnit",
           typeof(IRealTimeTimeUnit), typeof(RealTimeWatchPresenter));


        DispatcherTimer _AutoMoveTimer;
        
        public bool AutoScrollRight { get => (bool)GetValue(AutoScrollRightProperty); set => SetValue(AutoScrollRightProperty, value); }
        public bool AutoZoomOut { get => (bool)GetValue(AutoZoomOutProperty); set => SetValue(AutoZoomOutProperty, value); }
        public ObservableCollection<RealTimeWatchItem> Items { get => (ObservableCollection<RealTimeWatchItem>)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

        public IRealTimeTimeUnit TimeUnit { get => (IRealTimeTimeUnit)GetValue(TimeUnitProperty); set => SetValue(TimeUnitProperty, value); }

        public RealTimeWatchPresenter()
        {
            InitializeComponent();
            SelectMode = true;

            // The timer runs from construction. Ticks with no span controller or no new data do
            // nothing.
            _AutoMoveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300), IsEnabled = true };
            _AutoMoveTimer.Tick += _AutoMoveTimer_Tick;
        }
        
        private void UpdateAutoSpan()
        {
            //note: this method is called on two conditions. 
            // - We can scroll now - we just set up the condition. If there is data to be ready, _DataUpdated=true; just call the handler to update right away
            // - We cannot scroll anymore - we need to disable the scrolling as soon as the data is updated.
            _DataUpdated=true;
            _AutoMoveTimer_Tick(this, EventArgs.Empty);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            VisibleSpan?.HandleMouseLeave();
        }

        ulong MinTime 
        { 
            // Considers only sources with no EmptyMessage. Min skips null values, so rows without
            // data are ignored, and with no values at all the result is 0. For example, sources
            // spanning 100–500 and 300–900 give 100.
            get => Items.Where(item => item.Data?.SelectedDataSource?.EmptyMessage == null).Min(item => item.Data?.SelectedDataSource?.MinTime) ?? 0 ;
        } 

        ulong MaxTime
        {
            // Uses the same filter as MinTime. The example sources give 900, and with no values it
            // falls back to 1000, so an empty view spans 0 to 1000.
            get => Items.Where(item => item.Data?.SelectedDataSource?.EmptyMessage == null).Max(item => item.Data?.SelectedDataSource?.MaxTime) ?? 1000;
        }

        bool _DataUpdated;
        void _AutoMoveTimer_Tick(object sender, EventArgs e)
        {
            if (VisibleSpan == null || !_DataUpdated)
                return;
  
            if (AutoZoomOut)
            {
                var min = MinTime;
                var max = MaxTime;
                // The second argument is a size. The 100–900 example gives a span starting at 100
                // with size 800.
                var newSpan = new RealTimeSpan(min, max - min);

                if (!VisibleSpan.Span.Equals(newSpan))
                    VisibleSpan.Span = newSpan;

                // The flag is cleared only when an auto mode acted. With both modes off it stays
                // set until one of them is enabled.
                _DataUpdated = false;
            }

            if(AutoScrollRight)
            {
                var end = MaxTime;
                VisibleSpan?.ScrollToEnd(end);

                _DataUpdated = false;
            }
        }

        protected override void OnSpanChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnSpanChanged(e);
            // Moves the FilterNewSpan subscription to the new controller, so only the current
            // controller is clamped.
            var src = e.OldValue as RealTimeSpanController;
            if (src != null)
                src.FilterNewSpan -= Span_FilterNewSpan;

            src = e.NewValue as RealTimeSpanController;
            if (src != null)
                src.FilterNewSpan += Span_FilterNewSpan;
        }

        /// <summary>
        /// Clamps a requested span to the data range: first its size, then its start, then its end.
        /// With min 100 and max 900, a request starting at 850 with size 200 keeps its size and
        /// passes the start check. It would end at 1050, so it is shifted to start at 700. When max
        /// is not above min, the request passes unchanged.
        /// </summary>
        private void Span_FilterNewSpan(RealTimeSpanController sender, ref RealTimeSpan span)
        {
            var min = MinTime;
            var max = MaxTime;
            if (max <= min)
                return;

            if (span.Size > max - min)
                span = new RealTimeSpan(span.Start, max - min);

            if (span.Start < min)
                span = new RealTimeSpan(min, span.Size);

            if (span.Start + span.Size > max)
                span = new RealTimeSpan(max - span.Size, span.Size);
        }

        public void OnDataUpdated()
        {
            // Only sets the flag, and the timer acts on it, so a burst of updates costs at most
            // one adjustment per tick.
            _DataUpdated = true;
        }

        public void AttachOverflowDataSource(IResourceOccupancyDataSource overflowEventDataSource)
        {
            highlightOverlay.AttachOverflowDataSource(overflowEventDataSource);
        }
    }
}
