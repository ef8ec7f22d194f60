/*
 * Hosts the real-time watch tool window. It passes events from an IRealTimeWatchBackend into a
 * ControllerImpl, which owns the watch collection, the time scale and whether watches can be
 * edited. OnSessionStarted moves the event subscriptions to the new backend. On InitCompleted the
 * stored preferences fill Presets and the implicit preset is applied; on ReadyToSavePreferences
 * they are written back, but only if _PresetsChanged was set. Applying a preset clears the watch
 * list, recreates each saved watch and then adds the watches of every active dynamic preset, while
 * _LoadOrSaveInProgress stops the SelectedPreset setter from reapplying a preset during loads and
 * saves. A timer starts a background thread that formats the overhead report, and a nested helper
 * converts between ticks and real time for calibration.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Dravidor;
using MeldeTia;
using MeldeTia.Serialization;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF;
using VelmeNex.WPF.FilesAndLists;
using VelmeNex.WPF.SmartTextEditors;
using GalleRio;
using GalleRio.GUI;
using AlviVia;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    public partial class RealTimeWatchToolControl : UserControl, INotifyPropertyChanged, IWpfToolWindow
    {

        public RealTimeWatchToolControl()
        {
            // The controller is created before InitializeComponent, so it already exists when the
            // XAML tree is built.
            Controller = new ControllerImpl();
            InitializeComponent();
            // Any edit to the watch list marks the presets as changed and the selected preset as
            // unsaved, which can enable the save command.
            Controller.Watches.WatchesChanged += (s, e) =>
            {
                _PresetsChanged = true;
                var sp = SelectedPreset;
                if (sp != null)
                    sp.IsUnsaved = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
            };
            Presets.CollectionChanged += (s, e) => _PresetsChanged = true;
            // The timer stays disabled until OverheadPopupShown turns it on, so the report is
            // polled every 200 ms only while the popup is open.
            _OverheadUpdateTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(200) };
            _OverheadUpdateTimer.Tick += (s, e) => RefetchOverheadReport();
            _OverheadUpdateTimer.IsEnabled = false;
        }

        Thread _OverheadReportFetchThread;

        public ControllerImpl Controller { get; }
        /// <summary>
        /// Formats the backend's overhead report on a worker thread and raises the change
        /// notification through the Dispatcher. If the previous fetch thread is still running, the
        /// tick is skipped, so a slow backend never builds up a queue of threads.
        /// </summary>
        void RefetchOverheadReport()
        {
            if (_OverheadReportFetchThread?.IsAlive == true)
                return;
            
            _OverheadReportFetchThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    // Falls back to raw ticks when no time unit has been chosen yet.
                    var unit = Controller.ScaleController.TimeUnit ?? TickTimeUnit.FullTicks;
                    var report = _Backend?.OverheadReport;

                    // With no backend or no report, the last CurrentOverheadReport is kept as it
                    // was.
                    if (report == null)
                        return;

                    // There are three cases. Both totals zero gives "unknown". Zero app time shows
                    // the overhead alone, which avoids dividing by zero. Otherwise the percentage
                    // is appended: for example, an overhead of 50 against an app time of 1000
                    // gives "<50 formatted> (5%)".
                    var totalStr = report.TotalAppTime == 0 && report.TotalOverhead == 0 ? "unknown" : report.TotalAppTime == 0 ? unit.FormatValue(report.TotalOverhead) : $"{unit.FormatValue(report.TotalOverhead)} ({report.TotalOverhead * 100 / report.TotalAppTime}%)";

                    CurrentOverheadReport = new OverheadReport
                    {
                        CheckOverhead = report.CheckOverhead.HasValue ? unit.FormatValue(report.CheckOverhead.Value) : "not measured",
                        ReportingOverhead = report.ReportingOverhead.HasValue ? unit.FormatValue(report.ReportingOverhead.Value) : "not measured",
                        EstimatedTotalOverhead = totalStr,
                        OverheadEstimationPeriod = report.TotalOverheadTime,
                    };
                    // The notification is posted to the UI thread so that WPF bindings re-read the
                    // new report there.
                    Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentOverheadReport)))));
                }
                catch
                {
                }
            }));
            _OverheadReportFetchThread.Start();
        }

        /// <summary>
        /// Derived from the current font size, e.g. 12 gives 18.
        /// </summary>
        public double LargeFontSize => FontSize * 1.5;
        public Typeface Typeface => new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public bool CanSaveCurrentPreset
        {
            get
            {
                var sp = SelectedPreset;
                // Temporary presets, such as the "(previous items)" snapshot, can never be saved
                // in place, even when they are unsaved.
                return sp != null && sp.IsUnsaved && !sp.IsTemporary;
            }
        }

        public ObservableCollection<RealTimeWatchPreset> Presets { get; } = new ObservableCollection<RealTimeWatchPreset>();

        /// <summary>
        /// _LoadOrSaveInProgress stops SelectedPreset from reapplying a preset while code is
        /// rebuilding the preset list. _PresetsChanged decides whether preferences are written back
        /// to the backend at all.
        /// </summary>
        private bool _PresetSaveAsShown = false, _LoadOrSaveInProgress, _PresetsChanged;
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

        private RealTimeWatchPreset _SelectedPreset;

        /// <summary>
        /// Selecting a different preset replaces the watch list with that preset's watches. The
        /// exception is during a load or save, when the watch list is managed directly. The
        /// controller is told in every case, because dynamic presets make watches read-only.
        /// </summary>
        public RealTimeWatchPreset SelectedPreset
        {
            get => _SelectedPreset;
            set
            {
                // Reselecting the same preset does nothing, so it does not wipe the watches the
                // user has added since.
                if (_SelectedPreset == value)
                    return;
                _SelectedPreset = value;
                if (!_LoadOrSaveInProgress)
                    ApplyPreset(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPreset)));
                Controller.OnPresetSelected(value);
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

        IRealTimeWatchBackend _Backend;

        /// <summary>
        /// Connects the control to a new debug session, or to none when backend is null, which
        /// makes the window Inactive. AttachBackend resets the watches and the calibration.
        /// Handlers are then removed from the previous backend before being added to the new one,
        /// so events from an ended session no longer reach this control.
        /// </summary>
        internal void OnSessionStarted(IRealTimeWatchBackend backend)
        {
            Controller.AttachBackend(backend);
            Controller.VisualState = (backend != null && backend.RealTimeWatchEnabled) ? WatchControlVisualState.NotInitialized : WatchControlVisualState.Inactive;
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

                // The measuring period lives in this control, so a value chosen earlier is pushed
                // to each new backend.
                _Backend.UtilizationMeasuringPeriod = _UtilizationMeasuringPeriod;
            }

            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated -= _OverflowDataSource_DataUpdated;
            // The overflow source is rebound the same way, so OverflowsDetected follows the
            // current backend only.
            _OverflowDataSource = _Backend?.OverflowEventDataSource;
            if (_OverflowDataSource != null)
                _OverflowDataSource.DataUpdated += _OverflowDataSource_DataUpdated;

            Controller.ScaleController.AttachOverflowDataSource(_Backend?.OverflowEventDataSource);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverflowsDetected)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopOnOverflow)));
            // XAML elements that look up the default completion provider resource get the
            // backend's provider, or null when there is no backend.
            Resources[ModelTransformerKeys.DefaultCompletionProvider] = _Backend?.CompletionProvider;
        }

        private void _Backend_ReparseFailedWatches(object sender)
        {
            // Invoke is synchronous, so the raising thread waits until the watches have been
            // reparsed on the UI thread. Errors are swallowed so that this wait always ends.
            Dispatcher.Invoke(new System.Action(() =>
            {
                try
                {
                    Controller.Watches.ReparseFailedWatches();
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Setting new dynamic presets moves the PropertyChanged subscriptions to the new objects.
        /// It then removes the watches of every dynamic preset, old or new, and re-adds the watches
        /// of the active ones. Assigning the same array instance does nothing.
        /// </summary>
        public DynamicRealTimeWatchPreset[] DynamicPresets
        {
            get => _DynamicPresets;
            set
            {
                if (value == _DynamicPresets)
                    return;

                foreach (var p in _DynamicPresets.EnsureNotNull())
                    p.PropertyChanged -= Dp_PropertyChanged;

                _DynamicPresets = value;

                foreach (var p in value.EnsureNotNull())
                    p.PropertyChanged += Dp_PropertyChanged;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DynamicPresets)));

                // This clears any watch tied to any dynamic preset, not only to the ones being
                // replaced, so watches from removed presets do not remain.
                Controller.Watches.RemoveWhere(w => w.RelatedDynamicPreset != null);

                foreach (var p in value.EnsureNotNull())
                {
                    if (p.IsActive)
                        UpdateItemsFromDynamicPreset(p);
                }

            }
        }

        private void Dp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Queued on the UI thread because the preset may change from another thread, and the
            // watch collection is edited on the UI thread elsewhere.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                UpdateItemsFromDynamicPreset((DynamicRealTimeWatchPreset)sender);
            }));
        }

        /// <summary>
        /// Brings the watch list in line with one dynamic preset by matching request text. For
        /// example, if the preset's watches were {a, b} and are now {b, c}, then a is removed, b is
        /// left untouched with its collected data, and c is added. An inactive preset counts as
        /// empty, so all of its watches are removed.
        /// </summary>
        private void UpdateItemsFromDynamicPreset(DynamicRealTimeWatchPreset preset)
        {
            try
            {
                var currentWatches = (preset.IsActive ? preset.Watches : null) ?? new SavedRealTimeWatch[0];
                var currentNames = currentWatches.ToLookup(w => w.Request.Text);
                var previousNames = Controller.Watches.TopLevelItems.Where(i => i.RelatedDynamicPreset == preset && i.OriginalRequest?.Text != null).ToLookup(i => i.OriginalRequest.Text);

                // Only watches owned by this preset are removed, so manual watches with the same
                // text stay.
                Controller.Watches.RemoveWhere(i => i.OriginalRequest?.Text != null && i.RelatedDynamicPreset == preset && !currentNames.Contains(i.OriginalRequest.Text));
                foreach (var watch in currentWatches.Where(w => !previousNames.Contains(w.Request.Text)))
                    TryAddSavedWatch(watch, preset);
            }
            catch (Exception ex)
            {
                Logger.Logger6.ReportException(ex, "Failed to update dynamic real-time watches");
            }
        }

        /// <summary>
        /// Loads the saved presets and state once the backend is ready. The order matters. The flag
        /// is set first, so that clearing SelectedPreset does not apply anything. IsActive is
        /// assigned before DynamicPresets, so the setter adds watches only for active presets. The
        /// implicit preset is applied last; it resets the list and then re-adds the dynamic
        /// watches.
        /// </summary>
        private void _Backend_InitCompleted(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new ThreadStart(() =>
            {
                try
                {
                    _LoadOrSaveInProgress = true;
                    var preferences = _Backend.Preferences;
                    Presets.Clear();
                    var dynamicPresets = _Backend.DynamicPresets;

                    if (preferences?.Presets != null)
                    {
                        foreach (var p in preferences?.Presets)
                            Presets.Add(p);
                    }

                    SelectedPreset = null;
                    bool loadedPreset = false;
                    if (preferences?.ActiveDynamicPresets != null && dynamicPresets != null)
                        foreach (var p in dynamicPresets)
                            p.IsActive = preferences.ActiveDynamicPresets.Contains(p.UniqueID);

                    // ToArray always creates a new array, so the setter's reference check never
                    // skips this assignment.
                    DynamicPresets = dynamicPresets?.ToArray() ?? new DynamicRealTimeWatchPreset[0];

                    if (!loadedPreset)
                        ApplyPreset(preferences?.ImplicitPreset);

                    // Both this assignment and the Presets.Add calls above can set
                    // _PresetsChanged, so the flag is cleared afterwards: loading alone does not
                    // cause a save.
                    StopOnOverflow = preferences?.StopOnOverflow == true;
                    _PresetsChanged = false;
                    Controller.VisualState = WatchControlVisualState.Active;
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
                finally
                {
                    _LoadOrSaveInProgress = false;
                }
            }));
        }

        private void _OverflowDataSource_DataUpdated(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverflowsDetected)));
        }

        /// <summary>
        /// Overflows count as detected when an overflow source exists and reports no empty message.
        /// </summary>
        public bool OverflowsDetected => _OverflowDataSource != null && _OverflowDataSource.EmptyMessage == null;

        private void _Backend_CriticalErrorDetected(object sender, string error)
        {
            // Shown through the controller. SessionEnded clears it again.
            Controller.CriticalError = error;
        }

        /// <summary>
        /// Once the backend measures the tick rate, the normalized time unit is added and selected
        /// on the UI thread.
        /// </summary>
        private void _Backend_TicksCalibrated(object sender, long ticksPerSecond)
        {
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                try
                {
                    Controller.ApplyRealTimeDivider(ticksPerSecond);
                }
                catch
                {

                }
            }));

        }

        /// <summary>
        /// Writes preferences back only when presets, watches or StopOnOverflow changed since
        /// loading. Dynamic and temporary presets are left out. The implicit preset records the
        /// current manual watches, so the next InitCompleted restores them.
        /// </summary>
        private void _Backend_ReadyToSavePreferences(object sender, EventArgs e)
        {
            var be = _Backend;

            if (be == null)
                return;

            if (_PresetsChanged)
            {
                be.Preferences = new RealTimeWatchPreferences
                {
                    Presets = Presets.Where(p => !(p is DynamicRealTimeWatchPreset) && !p.IsTemporary).ToArray(),
                    ImplicitPreset = BuildPresetFromItems(null),
                    ActiveDynamicPresets = DynamicPresets?.Where(dp => dp.IsActive)?.Select(dp => dp.UniqueID)?.ToArray(),
                    StopOnOverflow = StopOnOverflow,
                };
            }
        }

        /// <summary>
        /// Replaces the watch list with the preset's watches; null leaves no manual watches.
        /// Dynamic-preset watches are re-added at the end, because Reset removed them.
        /// </summary>
        private void ApplyPreset(RealTimeWatchPreset preset)
        {
            Controller.Watches.Reset();
            if (preset?.Watches != null)
                foreach (var p in preset.Watches)
                    TryAddSavedWatch(p);
            // Cleared after the watches are added, so any IsUnsaved set by the WatchesChanged
            // handler while they were being added is undone.
            if (preset != null) 
                preset.IsUnsaved = false;
            foreach (var p in DynamicPresets.EnsureNotNull())
            {
                if (p.IsActive)
                    UpdateItemsFromDynamicPreset(p);
            }
        }

        /// <summary>
        /// Recreates one saved watch. One that fails is reported, and the caller goes on with the
        /// rest. Watches from dynamic presets are created without auto-expanding. The data source
        /// is index 0 when there is only one; otherwise it is the source whose name matches the
        /// saved name. If no name matches, the index CreateWatch chose is kept.
        /// </summary>
        private void TryAddSavedWatch(SavedRealTimeWatch p, DynamicRealTimeWatchPreset dynamicPreset = null)
        {
            try
            {
                var item = Controller.Watches.CreateWatch(p.Request, dynamicPreset != null ? NewAdvancedWatchFlags.DisableAutoExpand : NewAdvancedWatchFlags.None);
                var data = item?.Data;
                if (data != null)
                {
                    item.RelatedDynamicPreset = dynamicPreset;
                    item.RowHeight = p.Height;
                    if (data.SupportedSources.Length == 1)
                        data.SelectedSourceIndex = 0;
                    else
                    {
                        for (int i = 0; i < data.SupportedSources.Length; i++)
                            if (data.SupportedSources[i].Name == p.DataSourceName)
                            {
                                data.SelectedSourceIndex = i;
                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        public void AddExplicitWatch(RealtimeWatchRequest rq)
        {
            // Added without any dynamic preset, so the watch counts as manual and is included when
            // presets are built.
            Controller.Watches.CreateWatch(rq, NewAdvancedWatchFlags.None);
        }

        /// <summary>
        /// Captures only top-level watches that have data and are not owned by a dynamic preset,
        /// together with their row height and selected source name. A null name is used for the
        /// implicit preset.
        /// </summary>
        private RealTimeWatchPreset BuildPresetFromItems(string name = null) => new RealTimeWatchPreset
        {
            Name = name,
            Watches = Controller.Watches.TopLevelItems.Where(i => i.Data != null && i.RelatedDynamicPreset == null).Select(i => new SavedRealTimeWatch
            {
                Request = i.OriginalRequest,
                Height = i.RowHeight,
                DataSourceName = i.Data.SupportedSources[i.Data.SelectedSourceIndex].Name,
            }).ToArray(),
        };

        /// <summary>
        /// Shows a report loaded from a file instead of live data. A nonzero reportTime is used as
        /// the tick rate. Live-only controls are hidden, and the watches are made read-only.
        /// </summary>
        internal void DisplayFixedReport(WatchReportReader reader)
        {
            // A zero value leaves the current calibration in place.
            if (reader.reportTime != 0)
                Controller.ApplyRealTimeDivider(reader.reportTime);
            Controller.Watches.ShowPlaceholder = false;
            Controller.Watches.Reset();
            Controller.Watches.AddExistingItems(reader.GetWatchItems());
            LiveModeGUIVisibility = Visibility.Collapsed;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LiveModeGUIVisibility)));
            Controller.MakeWatchesEditable(false);
        }

        public Visibility LiveModeGUIVisibility { get; private set; } = Visibility.Visible;

        private void _Backend_SessionResumed(object sender, EventArgs e)
        {
            // While the target is running, watches cannot be edited; SessionStopped enables
            // editing again.
            Controller.MakeWatchesEditable(false);
        }

        private void _Backend_SessionStopped(object sender, EventArgs e)
        {
            Controller.MakeWatchesEditable(true);
        }

        private void _Backend_SessionEnded(object sender, EventArgs e)
        {
            Controller.VisualState = WatchControlVisualState.Inactive;
            Controller.CriticalError = null;
        }

        /// <summary>
        /// Writes each top-level watch that has a selected data source to a .rtw file, together
        /// with the current tick rate, so the data can be displayed later as a fixed report.
        /// </summary>
        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new SaveFileDialog();
                dlg.Title = "Save measured data";
                dlg.Filter = "Real-time watch report files|*.rtw";
                if (dlg.ShowDialog() == true)
                {
                    using (var rt = new ReportWriter2(dlg.FileName, Controller.TicksPerSecond))
                    {
                        foreach (var i in Controller.Watches.TopLevelItems)
                            if (i.Data?.SelectedDataSource != null)

                                rt.Add(i.Text, i.Data.SelectedDataSource, i.Data.SupportedSources[i.Data.SelectedSourceIndex].Name);

                        rt.Flush();
                    }

                    MessageDialogs.ShowInfo("Real-time watch data saved. You can open the file via File->Open in Visual Studio to view it later.");

                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        /// <summary>
        /// Saves the current watches as a temporary "(previous items)" preset, replacing any
        /// earlier temporary one, and then starts with an empty watch list.
        /// </summary>
        private void NewPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    _LoadOrSaveInProgress = true;
                    _PresetsChanged = true;
                    var np = BuildPresetFromItems("(previous items)");
                    np.IsTemporary = true;
                    // The index is decremented after RemoveAt so the element that moves into the
                    // freed slot is also checked. For example, in [A, T1, T2] both T1 and T2 are
                    // removed.
                    for (int i = 0; i < Presets.Count; i++)
                        if (Presets[i].IsTemporary)
                            Presets.RemoveAt(i--);

                    Presets.Add(np);
                    _PresetsChanged = true;
                }
                finally
                {
                    _LoadOrSaveInProgress = false;
                }

                SelectedPreset = null;
                // This call is explicit because the SelectedPreset setter returns early when
                // nothing was selected, and in that case the list would not be cleared.
                ApplyPreset(null);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        /// <summary>
        /// Overwrites the selected preset with the current manual watches, keeping its name and
        /// position. The flag keeps the setter from applying the new preset, which would rebuild
        /// the watch list it was just built from.
        /// </summary>
        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sp = SelectedPreset;
                if (sp == null)
                    return;
                var idx = Presets.IndexOf(sp);
                if (idx < 0 || idx >= Presets.Count)
                    return;
                try
                {
                    _LoadOrSaveInProgress = true;
                    var np = BuildPresetFromItems(Presets[idx].Name);
                    Presets[idx] = np;
                    _PresetsChanged = true;
                    SelectedPreset = np;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));
                }
                finally
                {
                    _LoadOrSaveInProgress = false;
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        /// <summary>
        /// Adds the current manual watches as a new named preset, selects it and closes the popup
        /// that holds the name box. An empty name is reported to the user as an error.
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
                    var np = BuildPresetFromItems(NewPresetName);
                    Presets.Add(np);
                    SelectedPreset = np;
                    NewPresetName = "";
                    _PresetsChanged = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSaveCurrentPreset)));

                    var popup = WPFTools.FindLogicalParent<Popup>(sender as DependencyObject);
                    if (popup?.IsOpen == true)
                        popup.IsOpen = false;
                }
                finally
                {
                    _LoadOrSaveInProgress = false;
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void cmbPresets_DropDownOpened(object sender, EventArgs e)
        {
            // Opening the preset list hides the save-as entry.
            PresetSaveAsShown = false;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the name box acts like the save-as button.
            if (e.Key == Key.Return)
                SavePresetAs_Click(sender, e);
        }

        private void TextBox_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Gives the name box keyboard focus as soon as it appears, so the user can type right
            // away.
            if ((sender as TextBox).IsVisible)
                Keyboard.Focus(sender as TextBox);
        }

        private void ClearGraph_Click(object sender, RoutedEventArgs e)
        {
            // Clears the collected samples of every watch and of the overflow source; the watches
            // themselves stay.
            foreach (var i in Controller.Watches.TopLevelItems)
                i.Data?.DiscardCollectedData();
            _OverflowDataSource?.DiscardCollectedData();
        }

        /// <summary>
        /// Opens the calibration dialog with the highlighted span length (0 when nothing is
        /// highlighted) and the current tick rate. The adjusted tick rate is applied only if the
        /// dialog returns true.
        /// </summary>
        private void Recalibrate_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CalibrationWindow() { DataContext = new CalibrationHelper(Controller.ScaleController.HighlightedSpan?.Size ?? 0, Controller.TicksPerSecond) };
            if (HostHelpers.ShowWindowDialog(dlg) == true)
                Controller.ApplyRealTimeDivider((dlg.DataContext as CalibrationHelper).TicksPerSecond);

        }

        /// <summary>
        /// Converts the ticks in the highlighted span into real time for the dialog and back again.
        /// The user can correct the tick rate by entering the real duration. Each setter notifies
        /// all three related properties, because each value depends on the others.
        /// </summary>
        class CalibrationHelper : INotifyPropertyChanged
        {
            int _SelectedDivider = 0;
            long _TicksPerSecond;

            public long SelectedTicks { get; private set; }

            public long TicksPerSecond
            {
                get => _TicksPerSecond; set
                {
                    _TicksPerSecond = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TicksPerSecond)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRealTime)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDivider)));
                }
            }

            /// <summary>
            /// Converts ticks to nanoseconds and then to the unit chosen by SelectedDivider. For
            /// example, 72,000 ticks at 72,000,000 ticks per second is 1,000,000 ns, 1,000 us or 1
            /// ms. It returns 0 until a tick rate is known.
            /// </summary>
            public long SelectedRealTime
            {
                get
                {
                    if (_TicksPerSecond == 0)
                        return 0;

                    return (long)(SelectedTicks * 1000000000.0 / _TicksPerSecond / Math.Pow(1000, SelectedDivider));
                }
                set
                {
                    // Works back to seconds and derives the tick rate. For example, entering 1
                    // with divider 2 gives 0.001 s, and 72,000 ticks / 0.001 s = 72,000,000 ticks
                    // per second. A zero entry leaves the rate unchanged.
                    var s = value * Math.Pow(1000, SelectedDivider) / 1000000000.0;
                    if (s != 0)
                        _TicksPerSecond = (long)(SelectedTicks / s);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TicksPerSecond)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRealTime)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDivider)));
                }
            }

            /// <summary>
            /// Changing the unit keeps the tick rate and only changes how SelectedRealTime is
            /// shown.
            /// </summary>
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


            /// <summary>
            /// The order matches the divider power: index 0 is ns, 1 is us and 2 is ms.
            /// </summary>
            public string[] Dividers { get; set; } = new[] { "ns", "us", "ms" };

            public CalibrationHelper(ulong selectedTicks, long ticksPerSecond)
            {
                _TicksPerSecond = ticksPerSecond;
                SelectedTicks = (long)selectedTicks;
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// Takes the measuring period from the highlighted time span. When nothing is highlighted,
        /// the user sees a message instead.
        /// </summary>
        private void UpdateUtilizationMeasuringPeriod_Click(object sender, RoutedEventArgs e)
        {
            var s = Controller.ScaleController.HighlightedSpan;
            if (s == null)
            {
                MessageDialogs.HandleException(new Exception("Please select a time span first"));
                return;
            }

            UtilizationMeasuringPeriod = s.Value.Size;
        }

        ulong _UtilizationMeasuringPeriod;
        DynamicRealTimeWatchPreset[] _DynamicPresets;

        DispatcherTimer _OverheadUpdateTimer;
        IResourceOccupancyDataSource _OverflowDataSource;

        public OverheadReport CurrentOverheadReport
        {
            get;
            set;
        }
        /// <summary>
        /// Write-only: it runs the polling timer only while the popup is open and refreshes the
        /// shown report right away.
        /// </summary>
        public bool OverheadPopupShown
        {
            set
            {
                _OverheadUpdateTimer.IsEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentOverheadReport)));
            }
        }

        /// <summary>
        /// Stored here as well as in the backend, so the value carries over to backends attached
        /// later.
        /// </summary>
        public ulong UtilizationMeasuringPeriod
        {
            get => _UtilizationMeasuringPeriod; set
            {
                _UtilizationMeasuringPeriod = value;
                if (_Backend != null)
                    _Backend.UtilizationMeasuringPeriod = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UtilizationMeasuringPeriod)));
            }
        }

        /// <summary>
        /// Reads false when there is no backend. A value set without a backend is dropped. A real
        /// change marks the presets as changed, so the setting is saved with them.
        /// </summary>
        public bool StopOnOverflow
        {
            get => _Backend?.StopOnOverflow == true; set
            {
                if (_Backend != null)
                {
                    if (value != _Backend.StopOnOverflow)
                        _PresetsChanged = true;

                    _Backend.StopOnOverflow = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopOnOverflow)));
            }
        }

        public void OnToolWindowActivating()
        {
        }

        public void OnWindowDisablingFromArbitraryThread()
        {
        }

        public void OnShownViaMenuCommand()
        {
        }

        public void SetLoadInProgressStatus(bool loadInProgress)
        {
            // Only true has an effect: the watches are greyed out while loading. The state is
            // restored by OnSessionStarted and InitCompleted.
            if (loadInProgress)
                Controller.VisualState = WatchControlVisualState.Inactive;
        }

        public void OnToolWindowClosed()
        {
        }

        public void OnToolWindowVisibilityChanged(bool isVisible)
        {
        }

        /// <summary>
        /// Holds the state bound by the view: the watch collection, which it creates watches for
        /// through IAdvancedWatchFactory; the time scale and its units; the current calibration;
        /// and whether watches and presets can be edited.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl, IAdvancedWatchFactory
        {
            public TimedWatchScaleController ScaleController { get; } = new TimedWatchScaleController { AutoZoomOut = true };

            public ControllerImpl()
            {
                // No backend exists yet, so the first unit is raw ticks.
                ScaleController.TimeUnit = TimeUnits?.FirstOrDefault();
                Watches = new AdvancedWatchCollection<RealTimeWatchItem>(this);
            }

            WatchControlVisualState _VisualState;
            string _CriticalError;

            public WatchControlVisualState VisualState
            {
                get => _VisualState; set
                {
                    _VisualState = value;
                    OnPropertyChanged(nameof(VisualState));
                }
            }

            public string CriticalError
            {
                get => _CriticalError;
                set
                {
                    _CriticalError = value;
                    OnPropertyChanged(nameof(CriticalError));
                }
            }

            IRealTimeWatchBackend _Backend;

            /// <summary>
            /// Built fresh on each read: the backend's raw units, or raw ticks without a backend,
            /// followed by the normalized unit once calibrated.
            /// </summary>
            public IRealTimeTimeUnit[] TimeUnits => (_Backend?.RawTimeUnits ?? new IRealTimeTimeUnit[] { TickTimeUnit.FullTicks }).Concat(_NormalizedTimeUnit).ToArray();
            public long TicksPerSecond => _TicksPerSecond;

            public AdvancedWatchCollection<RealTimeWatchItem> Watches { get; }

            long _TicksPerSecond;

            IRealTimeTimeUnit[] _NormalizedTimeUnit = new IRealTimeTimeUnit[0];

            /// <summary>
            /// Drops the previous session's calibration and watches before the new backend is used,
            /// then notifies the units and the completion provider.
            /// </summary>
            internal void AttachBackend(IRealTimeWatchBackend backend)
            {
                _TicksPerSecond = 0;
                _Backend = backend;
                _NormalizedTimeUnit = new IRealTimeTimeUnit[0];
                Watches.Reset();
                OnPropertyChanged(nameof(TimeUnits));
                OnPropertyChanged(nameof(CompletionProvider));
            }

            /// <summary>
            /// The normalized unit is appended last in TimeUnits, so LastOrDefault selects it as
            /// the active scale unit.
            /// </summary>
            public void ApplyRealTimeDivider(long ticksPerSecond)
            {
                _TicksPerSecond = ticksPerSecond;
                _NormalizedTimeUnit = new IRealTimeTimeUnit[] { new VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.NormalizedTimeUnit { TicksPerSecond = _TicksPerSecond } };
                OnPropertyChanged(nameof(TimeUnits));
                ScaleController.TimeUnit = TimeUnits.LastOrDefault();
            }

            /// <summary>
            /// Throws when there is no backend or the expression cannot be parsed. TryAddSavedWatch
            /// reports these errors; AddExplicitWatch passes them to its caller.
            /// </summary>
            public IAdvancedWatchItem CreateWatch(AdvancedWatchRequest request)
            {
                var be = _Backend ?? throw new Exception("Real-time watch backend is missing");

                var provider = be.ParseExpression(request, false) ?? throw new Exception("Failed to parse '" + request.Text + "'");

                return new RealTimeWatchItem(request, provider);
            }

            bool _AreWatchesNormallyEditable = false;
            RealTimeWatchPreset _SelectedPreset;

            /// <summary>
            /// Editing needs a stopped session and a selected preset that is not dynamic. Presets
            /// can be switched whenever the session allows editing.
            /// </summary>
            public bool CanEditWatches => _AreWatchesNormallyEditable && !(_SelectedPreset is DynamicRealTimeWatchPreset);

            public bool CanSelectPresets => _AreWatchesNormallyEditable;

            public IBasicCompletionProvider CompletionProvider => _Backend?.CompletionProvider;

            void PropagateEditableStateChange()
            {
                OnPropertyChanged(nameof(CanEditWatches));
                OnPropertyChanged(nameof(CanSelectPresets));
                // The placeholder row for typing a new watch is shown only when editing is
                // allowed.
                Watches.ShowPlaceholder = CanEditWatches;
            }

            public void MakeWatchesEditable(bool editable)
            {
                _AreWatchesNormallyEditable = editable;
                PropagateEditableStateChange();
            }

            internal void OnPresetSelected(RealTimeWatchPreset preset)
            {
                _SelectedPreset = preset;
                PropagateEditableStateChange();
            }
        }

        /// <summary>
        /// Holds the overhead figures as ready-formatted text for display.
        /// </summary>
        public class OverheadReport
        {
            public string CheckOverhead { get; set; }
            public string ReportingOverhead { get; set; }
            public string EstimatedTotalOverhead { get; set; }
            public string OverheadEstimationPeriod { get; set; }
        }
    }
}
