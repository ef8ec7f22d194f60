/*
 * A WPF tool window that shows real-time watch rows from a debugging backend, keeps named and
 * dynamic presets of those rows, converts raw ticks into time units, and reports measurement
 * overhead. OnSessionStarted moves all event subscriptions to the new backend. InitCompleted then
 * loads stored preferences into Presets and rebuilds Items through ApplyPreset, and
 * ReadyToSavePreferences writes them back only when _PresetsChanged is set. In live editing, a row
 * with no OriginalRequest sits at the end of Items, and new watches are inserted before it.
 * Backend events can arrive off the UI thread, so their handlers marshal work through Dispatcher,
 * and _LoadOrSaveInProgress stops the SelectedPreset setter from rebuilding rows during loads and
 * saves.
 */
using Microsoft.Win32;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Windows.Markup;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Media;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public partial class RealTimeWatchToolControl : UserControl, INotifyPropertyChanged,IWpfToolWindow
    {
        /// <summary>
        /// Worker thread for the current overhead fetch. RefetchOverheadReport starts a new one
        /// only when this one is no longer alive, so at most one fetch runs at a time.
        /// </summary>
        Thread _OverheadReportFetchThread;
        public ObservableCollection<RealTimeWatchPreset> Presets { get; } = new ObservableCollection<RealTimeWatchPreset>();
        /// <summary>
        /// Starts with the single empty entry row. Rows without an OriginalRequest serve as the
        /// insertion point for watches added later.
        /// </summary>
        public ObservableCollection<RealTimeWatchItem> Items { get; } = new ObservableCollection<RealTimeWatchItem>() { new RealTimeWatchItem() };
        bool _PresetSaveAsShown = false;
        /// <summary>
        /// Empty until a tick rate is known. ApplyRealTimeDivider then puts one NormalizedTimeUnit
        /// here, which TimeUnits appends after the raw units.
        /// </summary>
        IRealTimeTimeUnit[] _NormalizedTimeUnit = new IRealTimeTimeUnit[0];
        WatchControlVisualState _VisualState;
        int _SelectedPresetIndex;
        RealTimeWatchPreset _SelectedPreset;
        bool _CanEditWatches = true;
        string _CriticalError;
        IRealTimeWatchBackend _Backend;
        /// <summary>
        /// Replaced only through the DynamicPresets setter, which moves the PropertyChanged
        /// subscriptions from the old presets to the new ones.
        /// </summary>
        DynamicRealTimeWatchPreset[] _DynamicPresets;

        public RealTimeWatchToolControl()
        {
            InitializeComponent();
            // Any row change marks preferences dirty and flags the selected preset as unsaved.
            // ApplyPreset clears that flag again after its own rebuild, because its clear and add
            // steps also trigger this handler.
            Items.CollectionChanged += (s, e) => { _PresetsChanged = true; var p = SelectedPreset; if (p != null) p.IsUnsaved = true; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset))); };
            presenter.AutoZoomOut = true;
            Presets.CollectionChanged += (s, e) => _PresetsChanged = true;
            // Runs on the UI thread every 200 ms while OverheadPopupShown is true. Each tick only
            // starts a background fetch, so the UI thread does not wait on the backend.
            _OverheadUpdateTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(200) };
            _OverheadUpdateTimer.Tick += (s, e) => RefetchOverheadReport();
            _OverheadUpdateTimer.IsEnabled = false;
            (Resources["visibleSpan"] as RealTimeSpanController).VisibleSpanChangingExplicitly += RealTimeWatchToolControl_VisibleSpanChangingExplicitly;
        }

        /// <summary>
        /// Reads the backend's raw overhead figures on a worker thread and formats them with the
        /// selected time unit. The result is stored in CurrentOverheadReport, and the change
        /// notification is raised on the dispatcher. If the previous fetch is still running, the
        /// call returns at once, so slow backend calls do not pile up across 200 ms ticks.
        /// </summary>
        private void RefetchOverheadReport()
        {
            if (_OverheadReportFetchThread?.IsAlive == true)
                return;

            _OverheadReportFetchThread = new Thread(() =>
            {
                try
                {
                    // With no unit chosen yet, values are formatted as long ticks.
                    var u = _SelectedTimeUnit ?? TicksTimeUnit.Long;
                    var raw = _Backend?.OverheadReport;
                    if (raw == null)
                        return;

                    string overheadPct;

                    // Both totals zero means nothing has been measured, so "unknown" is shown. A
                    // zero app time shows only the absolute overhead, which avoids dividing by
                    // zero. Example: TotalOverhead 50 and TotalAppTime 1000 give the formatted 50
                    // followed by "(5%)", since 50*100/1000 = 5.
                    if (raw.TotalAppTime == 0 && raw.TotalOverhead == 0)
                        overheadPct = "unknown";
                    else if (raw.TotalAppTime == 0)
                        overheadPct = u.FormatValue(raw.TotalOverhead);
                    else
                        overheadPct = $"{u.FormatValue(raw.TotalOverhead)} ({raw.TotalOverhead * 100 / raw.TotalAppTime}%)";

                    // The property is assigned from the worker thread. Only the notification below
                    // is sent through the dispatcher.
                    CurrentOverheadReport = new OverheadReport()
                    {
                        CheckOverhead = raw.CheckOverhead != null ? u.FormatValue(raw.CheckOverhead.Value) : "not measured",
                        ReportingOverhead = raw.ReportingOverhead != null ? u.FormatValue(raw.ReportingOverhead.Value) : "not measured",
                        EstimatedTotalOverhead = overheadPct,
                        OverheadEstimationPeriod = raw.TotalOverheadTime,
                    };

                    // BeginInvoke queues the notification without blocking the worker, so bindings
                    // re-read the report on the UI thread.
                    Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentOverheadReport)));
                    }));

                }
                catch
                {
                }
            });
            _OverheadReportFetchThread.Start();
        }

        private void RealTimeWatchToolControl_VisibleSpanChangingExplicitly(object sender, EventArgs e)
        {
            // Once the user moves the visible span by hand, auto zoom and auto scroll are turned
            // off so the view stays where the user put it.
            presenter.AutoZoomOut = presenter.AutoScrollRight = false;
        }

        public double LargeFontSize => FontSize * 1.5;
        /// <summary>
        /// The backend's raw units come first (long ticks if there is no backend), followed by the
        /// normalized unit once calibrated. ApplyRealTimeDivider relies on the normalized unit
        /// being last.
        /// </summary>
        public IRealTimeTimeUnit[] TimeUnits => (_Backend?.RawTimeUnits ?? new[] { TicksTimeUnit.Long }).Concat(_NormalizedTimeUnit).ToArray();

        public Typeface Typeface => new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        /// <summary>
        /// The setter always marks presets as changed and re-raises CanSaveCurrentPreset, even when
        /// the same index is assigned again.
        /// </summary>
        public int SelectedPresetIndex
        {
            get => _SelectedPresetIndex;
            set
            {
                _SelectedPresetIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPresetIndex)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
                _PresetsChanged = true;
            }
        }

        /// <summary>
        /// True only for an index inside Presets whose preset has unsaved changes and is not the
        /// temporary "(previous items)" snapshot made by NewPreset_Click.
        /// </summary>
        public bool CanSaveCurrentPreset => _SelectedPresetIndex >= 0 && _SelectedPresetIndex < Presets.Count && Presets[_SelectedPresetIndex].IsUnsaved && !Presets[_SelectedPresetIndex].IsTemporary;

        string _NewPresetName;
        public string NewPresetName
        {
            get => _NewPresetName;
            set
            {
                _NewPresetName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewPresetName)));
            }
        }

        /// <summary>
        /// Selecting a different preset rebuilds all rows from it, unless a load or save is in
        /// progress.
        /// </summary>
        public RealTimeWatchPreset SelectedPreset
        {
            get => _SelectedPreset;
            set
            {
                // The reference check stops a repeat assignment from disposing the rows and
                // rebuilding them.
                if (_SelectedPreset == value)
                    return;
                _SelectedPreset = value;
                if (!_LoadOrSaveInProgress)
                    ApplyPreset(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
                // CanEditWatches depends on whether the selected preset is dynamic, so it must be
                // re-raised here.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEditWatches)));
            }
        }

        public bool PresetSaveAsShown
        {
            get => _PresetSaveAsShown;
            set
            {
                _PresetSaveAsShown = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PresetSaveAsShown)));
            }
        }

        public ICompletionPopupContentProvider CompletionItems => _Backend?.CompletionItems;

        public WatchControlVisualState VisualState
        {
            get => _VisualState;
            set
            {
                _VisualState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisualState)));
            }
        }

        /// <summary>
        /// Throws instead of returning null, so the caller gets a readable message when the session
        /// has no real-time watch support.
        /// </summary>
        IRealtimeDataProvider RealTimeWatchListControl_ParseExpression(RealtimeWatchRequest rq, bool quickReparse)
        {
            if (_Backend == null)
                throw new Exception("The current session does not support real-time watch");
            return _Backend.ParseExpression(rq, quickReparse);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Zero until calibrated. It is written into saved reports and used as the starting rate in
        /// the calibration dialog.
        /// </summary>
        long _TicksPerSecond;

        /// <summary>
        /// Called for each session, possibly with a null backend. The steps are: clear calibration,
        /// unhook all eight handlers from the previous backend before hooking the new one, swap the
        /// overflow data source in the same way, and re-raise every property that depends on the
        /// backend. Without the unhooking, an old session could still push events into this
        /// control.
        /// </summary>
        internal void OnSessionStarted(IRealTimeWatchBackend backend)
        {
            _TicksPerSecond = 0;
            _NormalizedTimeUnit = new IRealTimeTimeUnit[0];

            // Raised early so the old normalized unit disappears. It is raised again after the
            // swap, because RawTimeUnits comes from the new backend.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeUnits)));

            CriticalError = null;
            // This is Inactive for a disabled or missing backend. _Backend_InitCompleted later
            // sets Active after preferences load.
            VisualState = (backend != null && backend.RealTimeWatchEnabled) ? WatchControlVisualState.Active : WatchControlVisualState.Inactive;
            if (_Backend != null)
            {
                _Backend.SessionEnded -= _Backend_SessionEnded;
                _Backend.SessionStopped -= _Backend_SessionStopped;
                _Backend.SessionResumed -= _Backend_SessionResumed;
                _Backend.ReadyToSavePreferences -= _Backend_ReadyToSavePreferences;
                _Backend.TicksCalibrated -= _Backend_TicksCalibrated;
                _Backend.CriticalErrorDetected -= _Backend_CriticalErrorDetected;
                _Backend.InitCompleted -= _Backend_InitCompleted;
                _Backend.ReparseFailedWatches -= _Backend_ReparseFailedWatches;
            }
            _Backend = backend;
            if (_Backend != null)
            {
                _Backend.SessionEnded += _Backend_SessionEnded;
                _Backend.SessionStopped += _Backend_SessionStopped;
                _Backend.SessionResumed += _Backend_SessionResumed;
                _Backend.ReadyToSavePreferences += _Backend_ReadyToSavePreferences;
                _Backend.TicksCalibrated += _Backend_TicksCalibrated;
                _Backend.CriticalErrorDetected += _Backend_CriticalErrorDetected;
                _Backend.InitCompleted += _Backend_InitCompleted;
                _Backend.ReparseFailedWatches += _Backend_ReparseFailedWatches;
                // Pushes the period chosen earlier, so a value set between sessions carries over.
                _Backend.UtilizationMeasuringPeriod = _UtilizationMeasuringPeriod;
            }
            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated -= _OverflowDataSource_DataUpdated;
            _OverflowDataSource = _Backend?.OverflowEventDataSource;
            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated += _OverflowDataSource_DataUpdated;

            // The presenter gets the new source, or null, so overflow markers follow the current
            // session.
            presenter.AttachOverflowDataSource(_Backend?.OverflowEventDataSource);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeUnits)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverflowsDetected)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletionItems)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopOnOverflow)));
        }

        /// <summary>
        /// Retries parsing for rows that failed before (ParseErrorPseudoDataProvider with a stored
        /// request). nonStopOnly is passed through as quickReparse. It also decides threading: the
        /// retry is queued when nonStopOnly is true; otherwise the raising thread blocks until the
        /// UI thread finishes.
        /// </summary>
        private void _Backend_ReparseFailedWatches(object sender, bool nonStopOnly)
        {
            ThreadStart onDispatcher = () =>
            {
                try
                {
                    foreach (var i in Items)
                    {
                        if (i.Data is ParseErrorPseudoDataProvider && i.OriginalRequest != null)
                        {
                            try
                            {
                                // A failed retry leaves the error row in place for the next
                                // attempt.
                                var data = _Backend.ParseExpression(i.OriginalRequest, nonStopOnly);
                                if (data != null)
                                {
                                    i.Data = data;
                                    // A successful retry always selects the first data source.
                                    i.Data.SelectedSourceIndex = 0;
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                }
                catch
                {
                }
            };
            if (nonStopOnly)
                Dispatcher.BeginInvoke(onDispatcher);
            else
                Dispatcher.Invoke(onDispatcher);
        }

        public DynamicRealTimeWatchPreset[] DynamicPresets
        {
            get => _DynamicPresets;
            set
            {
                // Assigning the same array does nothing, so no rows are rebuilt.
                if (value == _DynamicPresets)
                    return;

                // The old presets are unhooked first, so a replaced preset no longer updates rows.
                foreach (var dp in _DynamicPresets.EnsureNotNull())
                    dp.PropertyChanged -= Dp_PropertyChanged;

                _DynamicPresets = value;
                foreach (var dp in value.EnsureNotNull())
                    dp.PropertyChanged += Dp_PropertyChanged;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DynamicPresets)));

                // A snapshot allows removal while iterating. Every dynamic row is dropped, then
                // only active presets add theirs back.
                foreach (var i in Items.ToArray())
                    if (i.RelatedDynamicPreset != null)
                        Items.Remove(i);

                foreach (var p in value.EnsureNotNull())
                    if (p.IsActive)
                        UpdateItemsFromDynamicPreset(p);
            }
        }

        private void Dp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A preset can change on any thread, so its rows are resynced on the UI thread.
            Dispatcher.BeginInvoke(new Action(() => UpdateItemsFromDynamicPreset((DynamicRealTimeWatchPreset)sender)));
        }

        /// <summary>
        /// Syncs one dynamic preset's rows by UserFriendlyName instead of rebuilding them. An
        /// inactive preset yields an empty watch list, which removes all of its rows. Example: rows
        /// named {a,b} and preset watches {b,c}: a is removed, b is left untouched with its
        /// collected data, and c is added through TryAddSavedWatch.
        /// </summary>
        private void UpdateItemsFromDynamicPreset(DynamicRealTimeWatchPreset preset)
        {
            try
            {
                var watches = (preset.IsActive ? preset.Watches : null) ?? new SavedRealTimeWatch[0];
                var currentNames = watches.ToLookup(w => w.Request.UserFriendlyName);
                // Lookups are used instead of dictionaries, so duplicate names do not throw.
                var previousNames = Items.Where(i => i.RelatedDynamicPreset == preset && i.OriginalRequest?.UserFriendlyName != null).ToLookup(i => i.OriginalRequest.UserFriendlyName);
                // Materialized before removing, because Items cannot change while it is being
                // enumerated.
                foreach (var i in Items.Where(i => i.OriginalRequest?.UserFriendlyName != null && i.RelatedDynamicPreset == preset && !currentNames.Contains(i.OriginalRequest.UserFriendlyName)).ToArray())
                    Items.Remove(i);
                foreach (var w in watches.Where(w => !previousNames.Contains(w.Request.UserFriendlyName)))
                    TryAddSavedWatch(w, preset);
            }
            catch (Exception ex)
            {
                Diagnostics2.TraceLog.LogError(ex, "Failed to update dynamic real-time watches");
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread with _LoadOrSaveInProgress set. It replaces Presets
        /// from stored preferences and clears the selection. Dynamic preset activation is restored
        /// by UniqueID. Rows are then rebuilt from the implicit preset, which holds the rows from
        /// the last save.
        /// </summary>
        private void _Backend_InitCompleted(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new ThreadStart(() =>
            {
                try
                {
                    _LoadOrSaveInProgress = true;
                    var prefs = _Backend.Preferences;
                    Presets.Clear();
                    var dynamicPresets = _Backend.DynamicPresets;
                    if (prefs?.Presets != null)
                        foreach (var p in prefs?.Presets)
                            Presets.Add(p);

                    SelectedPresetIndex = -1;
                    SelectedPreset = null;
                    bool presetMatched = false;

                    // Without a stored list, dynamic presets keep their own IsActive values.
                    if (prefs?.ActiveDynamicPresets != null && dynamicPresets != null)
                    {
                        foreach (var p in dynamicPresets)
                            p.IsActive = prefs.ActiveDynamicPresets.Contains(p.UniqueID);
                    }

                    // Setting DynamicPresets adds the active dynamic rows. ApplyPreset then clears
                    // Items and adds them again after the restored rows.
                    DynamicPresets = dynamicPresets?.ToArray() ?? new DynamicRealTimeWatchPreset[0];
                    if (!presetMatched)
                        ApplyPreset(prefs?.ImplicitPreset);
                    StopOnOverflow = prefs?.StopOnOverflow ?? false;
                    // Cleared after all the assignments above, which set it, so a load alone is
                    // never written back as a change.
                    _PresetsChanged = false;
                    VisualState = WatchControlVisualState.Active;
                }
                catch (Exception ex)
                {
                    ErrorReporter.LogException(ex);
                }
                finally
                {
                    // Reset in finally, so a failed load does not leave later preset selections
                    // unable to apply.
                    _LoadOrSaveInProgress = false;
                }
            }));
        }


        private void _OverflowDataSource_DataUpdated(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverflowsDetected)));
        }

        public bool TryConsumeEscape()
        {
            // Escape goes to the watch list first. The return value tells the host whether the key
            // was handled.
            if (itemList.TryConsumeEscape())
                return true;

            return false;
        }

        /// <summary>
        /// Overflows count as detected when a source exists and has no empty-state message.
        /// </summary>
        public bool OverflowsDetected => _OverflowDataSource != null ? _OverflowDataSource?.EmptyMessage == null : false;

        private void _Backend_CriticalErrorDetected(object sender, string error)
        {
            // Assigned directly on the raising thread, with no dispatcher hop.
            CriticalError = error;
        }

        private void _Backend_TicksCalibrated(object sender, long ticksPerSecond)
        {
            // Queued to the UI thread because ApplyRealTimeDivider changes cmbTimeUnit.
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                try
                {
                    ApplyRealTimeDivider(ticksPerSecond);
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Builds preferences only if something changed since the load. _Backend is read once into
        /// a local variable. Dynamic and temporary presets are left out of Presets. Non-dynamic
        /// rows become ImplicitPreset, and dynamic rows are kept only as the UniqueIDs of active
        /// presets.
        /// </summary>
        private void _Backend_ReadyToSavePreferences(object sender, EventArgs e)
        {
            var bk = _Backend;
            if (bk == null)
                return;

            if (_PresetsChanged)
                bk.Preferences = new RealTimeWatchPreferences()
                {
                    Presets = Presets.Where(p => !(p is DynamicRealTimeWatchPreset) && !p.IsTemporary).ToArray(),
                    ImplicitPreset = BuildPresetFromItems(),
                    ActiveDynamicPresets = DynamicPresets?.Where(dp => dp.IsActive).Select(dp => dp.UniqueID).ToArray(),
                    StopOnOverflow = StopOnOverflow,
                };
        }

        /// <summary>
        /// Disposes the old data providers before clearing, then adds the empty trailing row back
        /// and rebuilds the rows of the active dynamic presets. The applied preset counts as saved.
        /// </summary>
        private void ApplyPreset(RealTimeWatchPreset preset)
        {
            // Providers are disposed before Clear, while the rows are still reachable.
            foreach (var w in Items)
                w?.Data?.Dispose();

            Items.Clear();
            if (preset?.Watches != null)
                foreach (var w in preset.Watches)
                    TryAddSavedWatch(w);
            // The entry row is added after the saved watches. Dynamic watches added next are
            // inserted before it, because it is the first row without a request.
            Items.Add(new RealTimeWatchItem());
            foreach (var p in DynamicPresets.EnsureNotNull())
                if (p.IsActive)
                    UpdateItemsFromDynamicPreset(p);

            // Done last, because the Items changes above have marked the selected preset as
            // unsaved.
            if (preset != null)
                preset.IsUnsaved = false;
        }

        /// <summary>
        /// Parses one stored watch and inserts it at the first row without a request, which is
        /// usually the entry row, or at the end if there is none. A single source is selected at
        /// index 0. Otherwise the source is matched by DataSourceName, and with no match the
        /// provider's own index stays. With no backend, nothing is added. A parse exception adds an
        /// error row that keeps the request, so _Backend_ReparseFailedWatches can retry it.
        /// </summary>
        private void TryAddSavedWatch(SavedRealTimeWatch p, DynamicRealTimeWatchPreset dynamicPreset = null)
        {
            int idx = Items.Count;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].OriginalRequest == null)
                {
                    idx = i;
                    break;
                }
            }
            try
            {
                var data = _Backend?.ParseExpression(p.Request, false);
                if (data != null)
                {
                    if (data.SupportedSources.Length == 1)
                        data.SelectedSourceIndex = 0;
                    else
                    {
                        for (int j = 0; j < data.SupportedSources.Length; j++)
                        {
                            if (data.SupportedSources[j].Name == p.DataSourceName)
                            {
                                data.SelectedSourceIndex = j;
                                break;
                            }
                        }
                    }
                    Items.Insert(idx, new RealTimeWatchItem() { Text = data.OriginalExpression, Data = data, ConfiguredHeight = p.Height, OriginalRequest = p.Request, RelatedDynamicPreset = dynamicPreset });
                }
            }
            catch (Exception ex)
            {
                Items.Insert(idx, new RealTimeWatchItem() { Text = p.Request.UserFriendlyName, Data = new ParseErrorPseudoDataProvider(p.Request.UserFriendlyName, ex), ConfiguredHeight = p.Height, OriginalRequest = p.Request, RelatedDynamicPreset = dynamicPreset });
            }
        }

        public void AddExplicitWatch(RealtimeWatchRequest rq)
        {
            var data = _Backend?.ParseExpression(rq, false);
            // Inserted before the last row, keeping the entry row at the bottom. The row has no
            // RelatedDynamicPreset, so it is saved with user watches.
            if (data != null)
                Items.Insert(Items.Count - 1, new RealTimeWatchItem() { Text = data.OriginalExpression, Data = data, OriginalRequest = rq });
        }

        /// <summary>
        /// Snapshots the user's rows as a preset. Rows without data and rows owned by dynamic
        /// presets are skipped. The source is saved by name, so TryAddSavedWatch can find it again
        /// even if source order changes.
        /// </summary>
        private RealTimeWatchPreset BuildPresetFromItems(string name = null)
        {
            var p = new RealTimeWatchPreset()
            {
                Name = name,
                Watches = Items.Where(i => i.Data != null && i.RelatedDynamicPreset == null).Select(i => new SavedRealTimeWatch()
                {
                    Request = i.OriginalRequest,
                    Height = i.ConfiguredHeight,
                    DataSourceName = i.Data.SupportedSources[i.Data.SelectedSourceIndex].Name,
                }).ToArray()
            };

            return p;
        }

        void RemoveAllItems()
        {
            // The snapshot is disposed after Items is reset, so bound views have already dropped
            // the rows.
            var prev = Items.ToArray();
            Items.Clear();
            Items.Add(new RealTimeWatchItem());
            foreach (var p in prev)
                p.Data?.Dispose();
        }

        /// <summary>
        /// Shows a saved report offline. The stored calibration is applied if present, and all rows
        /// are replaced by the reader's items. The second Clear also removes the entry row, so no
        /// watches can be added. The live-mode UI is hidden and editing is disabled.
        /// </summary>
        internal void DisplayFixedReport(RealTimeWatchReportReader reader)
        {
            if (reader.TicksPerSecond != 0)
                ApplyRealTimeDivider(reader.TicksPerSecond);

            RemoveAllItems();
            Items.Clear();
            foreach (var item in reader.LoadItems())
                Items.Add(item);

            LiveModeGUIVisibility = Visibility.Collapsed;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveModeGUIVisibility)));
            CanEditWatches = false;
        }

        public Visibility LiveModeGUIVisibility { get; private set; }

        private void _Backend_SessionResumed(object sender, EventArgs e)
        {
            // Watches can be edited only while the target is stopped. Resuming locks them and
            // SessionStopped unlocks them.
            CanEditWatches = false;
        }

        private void _Backend_SessionStopped(object sender, EventArgs e)
        {
            CanEditWatches = true;
        }

        private void _Backend_SessionEnded(object sender, EventArgs e)
        {
            // The error is cleared so the next session does not start with a stale message.
            VisualState = WatchControlVisualState.Inactive;
            CriticalError = null;
        }

        /// <summary>
        /// Writes every row that has a selected data source, together with the current tick rate,
        /// so DisplayFixedReport can restore the calibration. The using block disposes the writer
        /// even if Write throws.
        /// </summary>
        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Title = "Save measured data";
                sfd.Filter = "Real-time watch report files|*.rtw";
                if (sfd.ShowDialog() == true)
                {
                    using (var writer = new RealTimeWatchReportWriter(sfd.FileName, _TicksPerSecond))
                    {
                        foreach (var i in Items)
                            if (i.Data?.SelectedDataSource != null)
                                writer.AddExpression(i.Text, i.Data.SelectedDataSource, i.Data.SupportedSources[i.Data.SelectedSourceIndex].Name);
                        writer.Write();
                    }

                    ErrorReporter.LogInfo("Real-time watch data saved. You can open the file via File->Open in Visual Studio to view it later.");
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.LogException(ex);
            }
        }

        /// <summary>
        /// Keeps the current rows as a temporary "(previous items)" preset, replacing any earlier
        /// temporary one, then starts an empty row list. The flag keeps preset-list changes from
        /// rebuilding rows until the snapshot is taken.
        /// </summary>
        private void NewPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    _LoadOrSaveInProgress = true;
                    _PresetsChanged = true;
                    var p = BuildPresetFromItems("(previous items)");
                    p.IsTemporary = true;
                    for (int i = 0; i < Presets.Count; i++)
                        if (Presets[i].IsTemporary)
                            Presets.RemoveAt(i--);
                    Presets.Add(p);
                    _PresetsChanged = true;
                }
                finally
                {
                    _LoadOrSaveInProgress = false;
                }
                // The SelectedPresetIndex setter does not rebuild rows, so ApplyPreset(null) is
                // called explicitly to clear them.
                SelectedPresetIndex = -1;
                ApplyPreset(null);
            }
            catch (Exception ex)
            {
                ErrorReporter.LogException(ex);
            }
        }

        /// <summary>
        /// Overwrites the selected preset with the current rows, keeping its name. The flag keeps
        /// any SelectedPreset change caused by replacing the list element from rebuilding Items.
        /// The index is assigned again to re-raise CanSaveCurrentPreset.
        /// </summary>
        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var idx = SelectedPresetIndex;
                if (idx >= 0 && idx < Presets.Count)
                {
                    try
                    {
                        _LoadOrSaveInProgress = true;
                        Presets[idx] = BuildPresetFromItems(Presets[idx].Name);
                        _PresetsChanged = true;
                        SelectedPresetIndex = idx;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
                    }
                    finally
                    {
                        _LoadOrSaveInProgress = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.LogException(ex);
            }
        }

        /// <summary>
        /// An empty name throws into the outer catch, which reports it. Otherwise the new preset is
        /// appended and selected, and the name box is cleared.
        /// </summary>
        private void SavePresetAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(NewPresetName))
                    throw new Exception("Please enter the new preset name");
                try
                {
                    _LoadOrSaveInProgress = true;
                    _PresetsChanged = true;
                    Presets.Add(BuildPresetFromItems(this.NewPresetName));
                    SelectedPresetIndex = Presets.Count - 1;
                    this.NewPresetName = "";
                    _PresetsChanged = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
                }
                finally
                {
                    _LoadOrSaveInProgress = false;
                }
            }
            catch (Exception ex)
            {
                ErrorReporter.LogException(ex);
            }
        }

        private void cmbPresets_DropDownOpened(object sender, EventArgs e)
        {
            // Opening the preset list hides the save-as box.
            PresetSaveAsShown = false;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the name box acts like the Save As button.
            if (e.Key == Key.Return)
                SavePresetAs_Click(sender, e);
        }

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves to the name box as soon as it becomes visible.
            if ((sender as TextBox).IsVisible)
                Keyboard.Focus(sender as TextBox);
        }

        /// <summary>
        /// Drops all collected samples from every row and the overflow source, keeping the watches
        /// themselves.
        /// </summary>
        private void ClearGraph_Click(object sender, RoutedEventArgs e)
        {
            foreach (var i in Items)
                i.Data?.DiscardCollectedData();
            _OverflowDataSource?.DiscardCollectedData();
        }

        /// <summary>
        /// True only when a span is highlighted and it is not empty.
        /// </summary>
        public bool TimeSpanSelected => (Resources["visibleSpan"] as RealTimeSpanController).HighlightedSpan?.IsEmpty == false;

        bool _LoadOrSaveInProgress;
        bool _PresetsChanged;
        /// <summary>
        /// Opens the calibration dialog with the highlighted span's length in ticks (0 if none) and
        /// the current rate. When the dialog is confirmed, the rate it computed is applied.
        /// </summary>
        private void Recalibrate_Click(object sender, RoutedEventArgs e)
        {
            var w = new CalibrationWindow();
            w.DataContext = new CalibrationHelper((ulong)((Resources["visibleSpan"] as RealTimeSpanController).HighlightedSpan?.Size ?? 0), _TicksPerSecond);
            if (Services.ShowModal(w) == true)
                ApplyRealTimeDivider((w.DataContext as CalibrationHelper).TicksPerSecond);
        }

        /// <summary>
        /// Stores the rate, rebuilds the single normalized unit, and selects the last TimeUnits
        /// entry, which is that normalized unit.
        /// </summary>
        private void ApplyRealTimeDivider(long ticksPerSecond)
        {
            _TicksPerSecond = ticksPerSecond;
            _NormalizedTimeUnit = new[] { new NormalizedTimeUnit() { TicksPerSecond = _TicksPerSecond } };
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeUnits)));
            cmbTimeUnit.SelectedIndex = TimeUnits.Length - 1;
        }

        public bool CanEditWatches
        {
            // Rows are editable only when the flag allows it and the selected preset is not
            // dynamic.
            get => _CanEditWatches && !(_SelectedPreset is DynamicRealTimeWatchPreset);
            set
            {
                _CanEditWatches = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEditWatches)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSelectPresets)));
            }
        }

        /// <summary>
        /// Unlike CanEditWatches, selecting presets ignores whether the selected preset is dynamic.
        /// </summary>
        public bool CanSelectPresets => _CanEditWatches;

        public string CriticalError
        {
            get => _CriticalError;
            set
            {
                _CriticalError = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CriticalError)));
            }
        }

        private void RealTimeSpanController_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raised so bindings re-read TimeSpanSelected whenever the span controller changes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeSpanSelected)));
        }

        IRealTimeTimeUnit _SelectedTimeUnit;

        /// <summary>
        /// Write-only. The stored report keeps the unit used at fetch time, so the new unit appears
        /// after the next fetch.
        /// </summary>
        public IRealTimeTimeUnit SelectedTimeUnit
        {
            set
            {
                _SelectedTimeUnit = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentOverheadReport)));
            }
        }

        public OverheadReport CurrentOverheadReport { get; set; }

        DispatcherTimer _OverheadUpdateTimer;
        IResourceOccupancyDataSource _OverflowDataSource;

        public bool OverheadPopupShown
        {
            set
            {
                // Showing the popup starts the 200 ms refresh timer, and hiding it stops the
                // timer.
                _OverheadUpdateTimer.IsEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentOverheadReport)));
            }
        }

        public class OverheadReport
        {
            public string CheckOverhead { get; set; }
            public string ReportingOverhead { get; set; }
            public string EstimatedTotalOverhead { get; set; }
            public string OverheadEstimationPeriod { get; set; }
        }

        /// <summary>
        /// Model for the calibration dialog. The user enters the real duration of SelectedTicks,
        /// and TicksPerSecond is derived from it. SelectedDivider indexes Dividers: 0 ns, 1 us, 2
        /// ms.
        /// </summary>
        private class CalibrationHelper : INotifyPropertyChanged
        {
            public long SelectedTicks { get; private set; }

            int _SelectedDivider;
            long _TicksPerSecond;

            public long TicksPerSecond
            {
                get => _TicksPerSecond;
                set
                {
                    _TicksPerSecond = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TicksPerSecond)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRealTime)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDivider)));
                }
            }

            public long SelectedRealTime
            {
                // Example: 48,000,000 ticks at 48,000,000 ticks per second is 1e9 ns; with divider
                // 2 that is divided by 1e6, giving 1000 ms. A rate of zero gives 0 instead of
                // dividing by zero.
                get => _TicksPerSecond == 0 ? 0L : ((long)(SelectedTicks * 1E9 / _TicksPerSecond / Math.Pow(10, SelectedDivider * 3)));
                set
                {
                    // Inverse of the getter. Example: 500 with divider 2 gives 500*1e6/1e9 = 0.5
                    // s, so 48,000,000 ticks give 96,000,000 ticks per second. A zero duration
                    // leaves the rate unchanged.
                    var time = value * Math.Pow(10, SelectedDivider * 3) / 1E9;
                    if (time != 0)
                        _TicksPerSecond = (long)(SelectedTicks / time);

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TicksPerSecond)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRealTime)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDivider)));
                }
            }
            public int SelectedDivider
            {
                get => _SelectedDivider; set
                {
                    _SelectedDivider = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TicksPerSecond)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRealTime)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDivider)));
                }
            }
            public string[] Dividers { get; set; } = new string[] { "ns", "us", "ms" };

            /// <summary>
            /// The span size is stored as a signed value for the arithmetic above.
            /// </summary>
            public CalibrationHelper(ulong selectedTicks, long ticksPerSecond)
            {
                _TicksPerSecond = ticksPerSecond;
                SelectedTicks = (long)selectedTicks;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Kept here so OnSessionStarted can push it to each new backend.
        /// </summary>
        ulong _UtilizationMeasuringPeriod;
        public ulong UtilizationMeasuringPeriod
        {
            get => _UtilizationMeasuringPeriod;
            set
            {
                _UtilizationMeasuringPeriod = value;
                if (_Backend != null)
                    _Backend.UtilizationMeasuringPeriod = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UtilizationMeasuringPeriod)));
            }
        }

        public bool StopOnOverflow
        {
            // Read through from the backend, and false when there is none.
            get => _Backend?.StopOnOverflow ?? false;
            set
            {
                if (_Backend != null)
                {
                    // Only a real change marks preferences dirty. With no backend, the value is
                    // dropped.
                    if (value != _Backend.StopOnOverflow)
                        _PresetsChanged = true;
                    _Backend.StopOnOverflow = value;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopOnOverflow)));
            }
        }

        private void UpdateUtilizationMeasuringPeriod_Click(object sender, RoutedEventArgs e)
        {
            // Uses the highlighted span size as the period. With no highlighted span, an error is
            // reported and nothing changes.
            var v = (Resources["visibleSpan"] as RealTimeSpanController).HighlightedSpan;
            if (!v.HasValue)
            {
                ErrorReporter.LogException(new Exception("Please select a time span first"));
                return;
            }
            UtilizationMeasuringPeriod = v.Value.Size;
        }


        #region IWpfToolWindow

        public void OnToolWindowActivating()
        {
           
        }

        public void OnWindowDisablingFromArbitraryThread()
        {
        
        }
        public void OnShownViaMenuCommand()
        {
        
        }
        /// <summary>
        /// Only the true case changes state. A finished load leaves the state for InitCompleted to
        /// set Active.
        /// </summary>
        public void SetLoadInProgressStatus(bool loadInProgress)
        {
            if (loadInProgress)
            {
                VisualState = WatchControlVisualState.Inactive;
            }
        }



        #endregion

    }
}
