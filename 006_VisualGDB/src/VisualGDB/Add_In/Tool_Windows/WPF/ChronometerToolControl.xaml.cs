/*
 * Lists the timing events held by an IStopObserver in a tool window, and shows the latest delta as
 * an annotation above the matching source line in the editor. AttachTimestampManager creates a
 * nested Controller and makes it the DataContext. The controller turns the observer's
 * EventsUpdated into a QuickInfo change notification, scrolls the list to its end and asks the
 * editor to refresh annotations. The ScrollViewer can be found before or after a controller
 * exists: ListView_Loaded hands it to the current controller, and each new controller receives the
 * one already found.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using GalleRio.GUI;
    using VisualGDB.Backend;
    using VisualGDB.WPF.Adornments;

    public partial class ChronometerToolControl : UserControl, IWpfToolWindow
    {
        /// <summary>
        /// Kept so that event file paths can be mapped to local files when a location is opened.
        /// </summary>
        private DebugSession _Wrapper;
        /// <summary>
        /// Stays null until the ListView template has loaded, and is passed to every Controller
        /// created after that.
        /// </summary>
        private ScrollViewer _ScrollViewer = null;

        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public ChronometerToolControl()
        {
            InitializeComponent();
        }

        public void OnShownViaMenuCommand()
        {
        }

        public void OnToolWindowActivating()
        {
        }

        public void OnWindowDisablingFromArbitraryThread()
        {
            // This can be called from any thread, so the disposal and the clearing of DataContext
            // are posted to the control's dispatcher, and any exception during this teardown is
            // discarded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    (DataContext as Controller)?.Dispose();
                    DataContext = null;
                }
                catch
                { }
            }));
        }

        public void SetLoadInProgressStatus(bool loadInProgress)
        {
        }

        public void OnToolWindowClosed()
        {
        }

        public void OnToolWindowVisibilityChanged(bool isVisible)
        {
        }

        internal void AttachTimestampManager(DebugSession wrapper, IStopObserver timestampManager)
        {
            _Wrapper = wrapper;
            (DataContext as Controller)?.Dispose();
            // The previous controller is disposed first so that only one controller stays attached
            // to the annotation manager. The new one gets whatever ScrollViewer has been found so
            // far, which may be null.
            DataContext = new Controller(timestampManager, _ScrollViewer,wrapper);
        }

        private void OpenLocation_Clicked(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as ChronometerEvent;
            // Events without a file path cannot be opened, so clicks on them do nothing.
            if (item == null || item.FilePath == null)
                return;

            // The remote path recorded with the event is mapped to a local file, downloading it if
            // needed, and any failure while opening it is shown through the exception dialog.
            string fileName = _Wrapper?.SourceMapper?.MapRemotePath(item.FilePath, _Wrapper?.HostConnection, _Wrapper?.PathSettings, SourcePathMapper.SourceLookupMode.AllowDownload);
            try
            {
                HostHelpers.AppServices.ProjectRegistry.OpenFile(fileName, item.Line, -1, ExportFlags.Activate);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var gv = (sender as ListView).View as GridView;
                // Reverse().Skip(1) drops the last column, so the sum covers every other column.
                // For example, a 500-wide list with columns of 100 and 150 gives the last column
                // 500 - 32 - 250 = 218. A negative result is clamped to 0.
                double otherWidth = gv.Columns.Reverse().Skip(1).Sum(c => c.ActualWidth);
                gv.Columns.Last().Width = Math.Max(0, (sender as ListView).ActualWidth - 32 - otherWidth);
            }
            catch (Exception ex)
            {
                Logger.Logger6.ReportAsWarning(ex, "failed to resize Chronometer columns");
            }
        }

        private void resetContent_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as Controller)?.AllEvents?.Clear();
        }

        private void ListView_Loaded(object sender, RoutedEventArgs e)
        {
            var listView = sender as ListView;
            // The ListView template root is expected to be a Border that wraps the ScrollViewer.
            // Otherwise _ScrollViewer ends up null and auto-scrolling is skipped.
            var border = VisualTreeHelper.GetChild(listView, 0) as Border;
            _ScrollViewer = border?.Child as ScrollViewer;

            (DataContext as Controller)?.AttachScrollViewer(_ScrollViewer);
        }

        /// <summary>
        /// Binding source for the tool window and provider of the over-line annotation. It
        /// registers with the code annotation manager on construction, and Dispose must detach it
        /// again.
        /// </summary>
        class Controller : INotifyPropertyChanged, IOverLineAnnotationProvider, IAnnotationChangeNotifier, IDisposable
        {
            IStopObserver _TimestampManager;
            ScrollViewer _ScrollViewer;
            readonly ProjectContext4 _ProjectContext;

            public event PropertyChangedEventHandler PropertyChanged;
            public event Action OverLineAnnotationsChanged;
            /// <summary>
            /// This is the observer's own collection, so clearing it through the reset button
            /// empties the observer's events.
            /// </summary>
            public ObservableCollection<ChronometerEvent> AllEvents => _TimestampManager.Events;

            public Controller(IStopObserver timestampManager, ScrollViewer scrollViewer, DebugSession wrapper)
            {
                _TimestampManager = timestampManager;
                _ScrollViewer = scrollViewer;
                timestampManager.EventsUpdated += TimestampManager_EventsUpdated;
                _ProjectContext = wrapper.Project;

                (HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Attach(this);
            }

            private void TimestampManager_EventsUpdated(object sender, EventArgs e)
            {
                // QuickInfo depends on LastMeasurementDelay, so it is announced again on every
                // update.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QuickInfo)));

                // Scrolling and annotation refresh run on the ScrollViewer's dispatcher, so they
                // are skipped for this update if no ScrollViewer is attached yet. Each step has
                // its own try block, so a failed scroll still lets the annotations refresh.
                _ScrollViewer?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _ScrollViewer.ScrollToEnd();
                    }
                    catch
                    { }

                    try
                    {
                        OverLineAnnotationsChanged?.Invoke();
                    }
                    catch
                    { }
                }));

            }

            public bool ShowAbsoluteTime
            {
                get => _TimestampManager.ShowAbsoluteTime;
                set => _TimestampManager.ShowAbsoluteTime = value;
            }

            public bool ShowPhysicalTime
            {
                get => _TimestampManager.ShowPhysicalTime;
                set 
                {
                    _TimestampManager.ShowPhysicalTime = value;
                    // Bindings re-read QuickInfo so its text is formatted again after the setting
                    // changes.
                    PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(QuickInfo)));
                }
            }

            public bool IsSuspended
            {
                get => _TimestampManager.IsSuspended;
                set => _TimestampManager.IsSuspended = value;
            }

            public string QuickInfo
            {
                get
                {
                    // A zero delay yields an empty string, which hides the text.
                    if (_TimestampManager.LastMeasurementDelay == 0)
                        return "";
                    return _TimestampManager.FormatTimestampDelta(_TimestampManager.LastMeasurementDelay, false) + " since last event";
                }
            }

            public DisplayMode GetMode(string sourceFile) => DisplayMode.Fast;

            public void AttachScrollViewer(ScrollViewer scrollViewer)
            {
                _ScrollViewer = scrollViewer;
            }

            public OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string filePath, int firstLine, int lastLine)
            {
                var lastEvent = _TimestampManager.LastEventToShow;
                if (firstLine + 1 != lastEvent?.Line)
                    return null;

                // The event path is mapped without downloading and compared case-insensitively. A
                // null path or a mismatch means no adornment.
                if (lastEvent.FilePath == null || _ProjectContext.PathMapper.MapRemotePath(lastEvent.FilePath, _ProjectContext.DefaultHostContext, _ProjectContext.CommandTransformer, SourcePathMapper.SourceLookupMode.LocalOnly)?.ToLower() != filePath?.ToLower())
                    return null;

                var label = new CodeAnnotationLabel("<=" + _TimestampManager.FormatTimestampDelta(_TimestampManager.LastMeasurementDelay, false), null)
                {
                    Margin = new Thickness { Left = 5 }
                };

                // Clicking the label invokes the ToggleChronometer command.
                label.Clicked += () =>
                {
                    HostHelpers.AppServices.ProjectRegistry.InvokeCommand(AnnotationCommandIds.ToggleChronometer);
                };

                return new OverLineAdornment { SourceLineControl = label };
            }

            /// <summary>
            /// Detaching here undoes the Attach done in the constructor.
            /// </summary>
            public void Dispose()
            {
                (HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Detach(this);
            }
        }
    }
}
