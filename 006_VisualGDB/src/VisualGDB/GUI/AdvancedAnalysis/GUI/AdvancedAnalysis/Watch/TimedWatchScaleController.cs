using System;
using System.Linq;
using System.Windows;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.Backend.AdvancedAnalysis;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VisualGDB.Backend;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    /// <summary>
    /// Groups all visual settings that can be adjusted for a time-based watch such as plot or Gantt chart.
    /// </summary>
    public class TimedWatchScaleController : NotifyPropertyChangedImpl, IDisposable
    {
        private RealTimeSpan _Span = new RealTimeSpan(0, 1000);

        /// <summary>
        /// Span that was most recently set via SetSpan and that should be visualized.
        /// </summary>
        public RealTimeSpan Span { get { return _Span; } }

        /// <summary>
        /// Floating tooltip controller
        /// </summary>
        public FloatingHintController Hint { get; } = new FloatingHintController();

        /// <summary>
        /// Size of the time interval that can extend the scale past currently visible data.
        /// </summary>
        public double PeekPastSpanFracton { get; set; }

        /// <summary>
        /// Implements PeekPastSpanFraction
        /// </summary>
        /// <param name="spanSize"></param>
        /// <returns></returns>
        ulong GetPeekWindowSize(ulong spanSize)
        {
            // Truncates toward zero, so a fraction of 0 (the default) disables peeking; 0.1 on a
            // 1000-tick span gives 100 ticks.
            return (ulong)(spanSize * PeekPastSpanFracton);
        }

        /// <summary>
        /// Adjusts Span with auto zoom-out and scrolling after receiving new data.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="size"></param>
        public void SetSpan(UInt64 start, UInt64 size, SpanSetReason reason)
        {
            // Clamping applies only when bounds are valid; with no data sources the requested span
            // is kept as given.
            var bounds = AggregateBounds;
            var newSpan = new RealTimeSpan(start, size);

            if (bounds.IsValid)
            {
                // Order matters: size is capped first so that the later start adjustments work on
                // the final size.
                if (newSpan.Size > bounds.Length)
                    newSpan = new RealTimeSpan(newSpan.Start, bounds.Length);

                if (newSpan.Start < bounds.Minimum)
                    newSpan = new RealTimeSpan(bounds.Minimum, newSpan.Size);

                // The right edge may reach past the last sample by the peek window, e.g. Maximum
                // 5000, size 1000, fraction 0.1 puts the right edge at 5100 and the start at 4100.
                if (newSpan.Start + newSpan.Size > bounds.Maximum + GetPeekWindowSize(newSpan.Size))
                    newSpan = new RealTimeSpan(bounds.Maximum + GetPeekWindowSize(newSpan.Size) - newSpan.Size, newSpan.Size);
            }

            // An unchanged span leaves the auto flags untouched and raises no notification.
            if (_Span.Equals(newSpan))
                return;

            // These edge tests use the clamped span, so a user move that hits the data edge counts
            // as being at that edge.
            bool atLeft = newSpan.Start == bounds.Minimum;
            bool atRight = newSpan.Limit >= bounds.Maximum;

            // User navigation away from the newest data suspends auto-scroll, and any view
            // narrower than all data suspends auto-zoom; the _Had flags remember what was
            // suspended so it can come back.
            if (reason != SpanSetReason.NewDataReceived)
            {
                if (!atRight && AutoScrollRight)
                {
                    _HadAutoScrollRight = true;
                    AutoScrollRight = false;
                }

                if (!atRight || !atLeft)
                {
                    if (AutoZoomOut)
                    {
                        _HadAutoZoomOut = true;
                        AutoZoomOut = false;
                    }
                }

                // Only mouse-driven changes restore the suspended modes; an explicit set never
                // re-enables them.
                if (reason != SpanSetReason.Explicit)
                {
                    if (atLeft && atRight && _HadAutoZoomOut)
                    {
                        _HadAutoZoomOut = false;
                        AutoZoomOut = true;
                    }

                    if (atRight && _HadAutoScrollRight)
                    {
                        AutoScrollRight = true;
                        _HadAutoScrollRight = false;
                    }
                }
            }

            _Span = newSpan;
            OnPropertyChanged("Span");
        }

        RealTimeSpan? _HighlightedSpan;

        /// <summary>
        /// RealTimeSpan (if any) that should be highlighted as it is being selecting with the mouse.
        /// </summary>
        public RealTimeSpan? HighlightedSpan
        {
            get { return _HighlightedSpan; }
            set
            {
                // HasSelection is captured first so its change notification is raised only when it
                // actually flips.
                var oldHasSelection = HasSelection;
                _HighlightedSpan = value;

                OnPropertyChanged("HighlightedSpan");
                if (oldHasSelection != HasSelection)
                {
                    OnPropertyChanged("HasSelection");
                }
            }
        }

        /// <summary>
        /// True if the user has selected a non-empty span.
        /// </summary>
        public bool HasSelection
        {
            get
            {
                return HighlightedSpan == null ? false : !(HighlightedSpan.Value.IsEmpty);
            }
        }

        long? _MouseDownBase;
        long _MouseDownStartVal;
        bool _MoveInProgress;

        bool EffectiveMoveMode { get { return _MoveMode || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift); } }

        /// <summary>
        /// Used to detect widget from which the mouse has left.
        /// </summary>
        public enum MouseLeaveScope
        {
            Presenter,  // Content itself
            Control     // Graph control that is a parent to the presenter
        }

        /// <summary>
        /// Updates FloatingHint and removes the tracker (if there is no actual selection)
        /// </summary>
        /// <param name="e"></param>
        /// <param name="scope"></param>
        public void HandleMouseLeave(MouseEventArgs e, MouseLeaveScope scope)
        {
            if (scope == MouseLeaveScope.Control)
                HideTrackerIfHasNoSelection();
            Hint.HandleMouseLeave(e);
        }

        void HideTrackerIfHasNoSelection()
        {
            // A zero-size span is the hover tracker rather than a selection, so only that one is
            // cleared.
            if ((HighlightedSpan?.Size) == 0)
                HighlightedSpan = null;
        }

        enum MouseEventKind
        {
            MouseDown,
            Other
        }

        /// <summary>
        /// Converts MousePosition into a timestamp relative to the start of Span. Updates the tooltip.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        long? TranslateMousePositionAndUpdateHint(MouseEventArgs e, Control cell, out bool forceMoveOnDrag, MouseEventKind kind = MouseEventKind.Other)
        {
            forceMoveOnDrag = false;
            // Null when no presenter is attached or the mouse is outside the scale; callers then
            // skip the event.
            long? pos = _ScalePresenter?.GetCoordinateFromMouseEvent(e);
            object hint = null;

            if (pos != null)
            {
                long coordinate = pos.Value;
                if (cell != null)
                {
                    var visualHit = VisualTreeHelper.HitTest(cell, e.GetPosition(cell));
                    var presenter = visualHit?.VisualHit as ITimedContentPresenter;
                    if (presenter != null)
                    {
                        // The presenter under the mouse may adjust the coordinate and ask for drag
                        // to pan instead of select.
                        presenter.FilterMouseCoordinate(e, ref coordinate, out forceMoveOnDrag);

                        hint = presenter?.GetFloatingHint(e);
                        if(kind == MouseEventKind.MouseDown)
                        {
                            var buttons = e as MouseButtonEventArgs;
                            if (buttons?.ChangedButton == MouseButton.Left && buttons?.ClickCount >= 2)
                                presenter.HandleMouseDoubleClick(e);
                        }
                    }
                }
                pos = coordinate;
            }

            Hint.Hint = hint;
            return pos;
        }

        /// <summary>
        /// Handles various mouse events over individual cells.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="cell"></param>
        public void PreviewMouseMove(MouseEventArgs e, Control cell)
        {
            // Drops a stale drag if the button was released outside this control and no MouseUp
            // arrived.
            if (_MouseDownBase != null && e.LeftButton != MouseButtonState.Pressed)
                _MouseDownBase = null;

            bool forceMoveOnDrag;
            var pos = TranslateMousePositionAndUpdateHint(e, cell, out forceMoveOnDrag);
            if (pos == null)
            {
                HideTrackerIfHasNoSelection();
                return;
            }
             
            e.Handled = true;

            if (_MoveInProgress && _MouseDownBase != null)
            {
                // The drag delta is measured against the span start captured at mouse down, so
                // repeated moves do not add up; Math.Max stops the start going below zero.
                var delta = _MouseDownBase.Value - pos.Value;
                SetSpan((UInt64)Math.Max(0, _MouseDownStartVal + delta), _Span.Size, SpanSetReason.MouseMove);
            }
            else
            {
                ulong curTick = (ulong)pos.Value + _Span.Start;

                if (_MouseDownBase != null)
                {
                    // Converts the mouse-down offset back to an absolute tick using the start
                    // recorded at mouse down.
                    var mouseDownTick = (ulong)(_MouseDownStartVal + _MouseDownBase.Value);
                    // The selection is normalised so that Start is always the earlier tick and
                    // Size is never negative.
                    if (pos.Value > _MouseDownBase.Value)
                        HighlightedSpan = new RealTimeSpan(mouseDownTick, curTick - mouseDownTick);
                    else
                        HighlightedSpan = new RealTimeSpan(curTick, mouseDownTick - curTick);
                }
                else if(HighlightedSpan == null || HighlightedSpan.Value.Size == 0)
                    HighlightedSpan = new RealTimeSpan(curTick, 0);
            }

            Hint.HandleMouseMove(e);
        }

        public void PreviewMouseDown(MouseButtonEventArgs e, Control cell)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            bool forceMoveOnDrag;
            var pos = TranslateMousePositionAndUpdateHint(e, cell, out forceMoveOnDrag, MouseEventKind.MouseDown);
            if (pos == null)
                return;

            e.Handled = true;
            _MouseDownBase = pos.Value;

            _MouseDownStartVal = (long)_Span.Start;
            _MoveInProgress = forceMoveOnDrag || EffectiveMoveMode;

            // A new click that is not a pan collapses the current selection to a zero-size tracker
            // at the click point.
            if (_HighlightedSpan != null && _HighlightedSpan.Value.Size != 0 && !_MoveInProgress)
            {
                HighlightedSpan = new RealTimeSpan(Span.Start + (UInt64)pos.Value, 0);
            }
        }


        public void PreviewMouseUp(MouseButtonEventArgs e, Control cell)
        {
            _MouseDownBase = null;
        }

        public void PreviewMouseWheel(MouseWheelEventArgs e, Control cell)
        {
            // Raised before the Shift check, so listeners are told even when Shift makes the wheel
            // do nothing here.
            OnVisibleSpanChangingExplicitly();

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                return;

            bool forceMoveOnDrag;
            var pos = TranslateMousePositionAndUpdateHint(e, cell, out forceMoveOnDrag);
            if (pos == null)
                return;

            double absolutePosition = pos.Value + (long)_Span.Start;
            // Each 100 units of wheel delta scales the span by 0.9: a standard notch of 120 zooms
            // in to about 88 %, and a negative delta zooms out.
            double scaleFactor = Math.Pow(0.9, e.Delta / 100.0);
            // The span never shrinks below 10 ticks.
            UInt64 newSpanSize = (UInt64)Math.Max(10, (long)_Span.Size * scaleFactor);
            // The ratio is recomputed from the rounded size so the tick under the cursor stays in
            // place.
            double newScaleFactor = (double)newSpanSize / (double)_Span.Size;

            // Example: span starting at 1000, cursor at offset 200 (absolute 1200), ratio 0.5
            // gives a new start of 1100, keeping 1200 at the same screen spot.
            double newSpanStart = absolutePosition - newScaleFactor * pos.Value;

            SetSpan((UInt64)Math.Max(0, (long)newSpanStart), newSpanSize, SpanSetReason.MouseWheel);

            e.Handled = true;
        }

        /// <summary>
        /// Invoked when the user is explicitly changing the visible span.
        /// </summary>
        public event EventHandler VisibleSpanChangingExplicitly;

        /// <summary>
        /// Invokes VisibleSpanChangingExplicitly
        /// </summary>
        public void OnVisibleSpanChangingExplicitly()
        {
            VisibleSpanChangingExplicitly?.Invoke(this, EventArgs.Empty);
        }

        IRealTimeTimeUnit _TimeUnit;

        /// <summary>
        /// Time unit of the main visualization grid.
        /// </summary>
        public IRealTimeTimeUnit TimeUnit
        {
            get { return _TimeUnit; }
            set
            {
                _TimeUnit = value;
                OnPropertyChanged("TimeUnit");
            }
        }

        bool _MoveMode;

        /// <summary>
        /// When set to TRUE, DragMove will be used by default, regardless of the key modifiers.
        /// </summary>
        public bool MoveMode
        {
            get { return _MoveMode; }
            set
            {
                _MoveMode = value;
                OnPropertyChanged("MoveMode");
            }
        }

        /// <summary>
        /// When set to true, the automatically zooms out as soon as new data is received.
        /// </summary>
        bool _AutoZoomOut;

        bool _HadAutoScrollRight;
        bool _HadAutoZoomOut;

        /// <summary>
        /// Timer for periodic processing of data updates
        /// </summary>
        readonly DispatcherTimer _AutoMoveTimer;

        public bool AutoZoomOut
        {
            get { return _AutoZoomOut; }
            set
            {
                _AutoZoomOut = value;
                OnPropertyChanged("AutoZoomOut");

                // Forcing a pass at once makes turning a mode on jump to the data straight away
                // instead of waiting for the next tick.
                _DataUpdated = true;
                _AutoMoveTimer_Tick(null, null);
            }
        }

        /// <summary>
        /// When set to true, the automatically scroll right as soon as new data is received.
        /// </summary>
        bool _AutoScrollRight;

        public bool AutoScrollRight
        {
            get { return _AutoScrollRight; }
            set
            {
                _AutoScrollRight = value;
                OnPropertyChanged("AutoScrollRight");

                _DataUpdated = true;
                _AutoMoveTimer_Tick(null, null);
            }
        }

        /// <summary>
        /// Aggregates TimeBounds across all data sources that belong to the current watch.
        /// </summary>
        TimeBounds AggregateBounds
        {
            get
            {
                // A default TimeBounds is the union identity; with no sources the result stays
                // invalid and SetSpan skips clamping.
                var aggregateBounds = new TimeBounds();
                if (_ActiveDataSources != null)
                    foreach (var source in _ActiveDataSources)
                        aggregateBounds = aggregateBounds.Union(source.Bounds);

                return aggregateBounds;
            }
        }

        /// <summary>
        /// True when new data has been received but the auto-processing timer has not completed yet.
        /// </summary>
        bool _DataUpdated;
        ITimedDataSource[] _ActiveDataSources;

        /// <summary>
        /// Only marks data as dirty; the span is recomputed later on the timer, which batches
        /// bursts of updates.
        /// </summary>
        public void OnDataUpdated(ITimedDataSource specificSource = null)
        {
            _DataUpdated = true;
        }

        public void OnActiveDataSourcesUpdated(ITimedDataSource[] allSources)
        {
            _DataUpdated = true;
            _ActiveDataSources = allSources;
        }

        void _AutoMoveTimer_Tick(object sender, EventArgs e)
        {
            if (!_DataUpdated)
            {
                return;
            }

            // The dirty flag is kept while both modes are off, so enabling one later still catches
            // up with the data.
            if (!AutoZoomOut && !AutoScrollRight)
                return;

            var allDataBounds = AggregateBounds;
            if(AutoZoomOut)
            {
                // Zoom-out adds the peek window past the newest data, and SetSpan's clamping keeps
                // it there.
                SetSpan(allDataBounds.Minimum, allDataBounds.Length + GetPeekWindowSize(allDataBounds.Length), SpanSetReason.NewDataReceived);
                _DataUpdated = false;
            }

            // When both modes are on, this runs after zoom-out, and with the full span it changes
            // nothing.
            if(AutoScrollRight)
            {
                // The right edge is placed a peek window past the newest data while the current
                // width is kept.
                var scrollRightRight = allDataBounds.Maximum + GetPeekWindowSize(Span.Size);
                SetSpan(scrollRightRight - Span.Size, Span.Size, SpanSetReason.NewDataReceived);
                _DataUpdated = false;
            }
        }

        /// <summary>
        /// Reasons for calling SetSpan.
        /// </summary>
        public enum SpanSetReason
        {
            MouseMove,
            MouseWheel,
            Explicit,
            NewDataReceived
        }

        public TimedWatchScaleController()
        {
            // The timer runs on the dispatcher thread that created the controller, so span updates
            // happen on the UI thread.
            _AutoMoveTimer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(300),
                IsEnabled = true
            };

            _AutoMoveTimer.Tick += _AutoMoveTimer_Tick;
        }

        public void Dispose()
        {
            // The Tick handler stays attached; stopping the timer is what ends the periodic
            // updates.
            _AutoMoveTimer.IsEnabled = false;
        }

        ITimedWatchScalePresenter _ScalePresenter;

        /// <summary>
        /// Attaches the presenter to the controller.
        /// </summary>
        /// <param name="presenter"></param>
        public void AttachScalePresenter(ITimedWatchScalePresenter presenter)
        {
            _ScalePresenter = presenter;
        }

        /// <summary>
        /// Optional resource occupancy data source
        /// </summary>
        public IResourceOccupancyDataSource OverflowDataSource
        {
            get; private set;
        }

        /// <summary>
        /// Raised when OverflowDataSource gets updated.
        /// </summary>
        public event EventHandler OverflowDataSourceChanged;

        /// <summary>
        /// Sets the current OverflowDataSource and raises the OverflowDataSourceChanged event.
        /// </summary>
        /// <param name="source"></param>
        public void AttachOverflowDataSource(IResourceOccupancyDataSource source)
        {
            OverflowDataSource = source;
            // Raised even when the same source is attached again.
            OverflowDataSourceChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
