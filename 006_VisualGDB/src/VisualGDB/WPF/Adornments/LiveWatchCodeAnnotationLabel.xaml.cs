/*
 * Shows a live watch node's current value as a "= value" label and briefly flags it when the value
 * changes. The constructor subscribes to the memory manager's GUI update event, sets the first
 * value without highlighting, and attaches the label to the node. Dispose undoes these three
 * steps. Each update re-reads the node's string value and touches the label only when the text
 * differs. The button opens the live watch tool window and navigates to the node.
 */
using System;
using VisualGDBExtensibility.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using static VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes;
using System.Windows.Controls;
using System.Windows;

namespace VisualGDB.WPF.Adornments
{
    /// <summary>
    /// Interaction logic for LiveWatchCodeAnnotationLabel.xaml
    /// </summary>
    internal partial class LiveWatchCodeAnnotationLabel : UserControl, IDisposable
    {
        /// <summary>
        /// Text shown by the control; only UpdateValue assigns it.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
           DependencyProperty.Register("Label", typeof(string), typeof(LiveWatchCodeAnnotationLabel));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }


        /// <summary>
        /// True from a value change until the configured timeout elapses; false by default.
        /// </summary>
        public static readonly DependencyProperty HasRecentlyChangedProperty =
           DependencyProperty.Register("HasRecentlyChanged", typeof(bool), typeof(LiveWatchCodeAnnotationLabel), new PropertyMetadata(false));

        public bool HasRecentlyChanged
        {
            get { return (bool)GetValue(HasRecentlyChangedProperty); }
            set { SetValue(HasRecentlyChangedProperty, value); }
        }

        LiveWatchNodeAdapter _Node;
        ILiveMemoryManager _VarMgr;
        System.Windows.Threading.DispatcherTimer _RecentHighlightTimer;
        /// <summary>
        /// Null until the first UpdateValue, and FormatValue never returns null, so the first call
        /// always sets Label.
        /// </summary>
        string _LastKnownValue;
        DateTime _LastChangeTime;
        public LiveWatchCodeAnnotationLabel(LiveWatchNodeAdapter node, ILiveMemoryManager varMgr)
        {
            InitializeComponent();
            // Polls every 100 ms so the highlight can be cleared once the timeout has passed.
            _RecentHighlightTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(100), System.Windows.Threading.DispatcherPriority.Normal, UpdateRecentHighlight, Dispatcher);
            _Node = node;
            _VarMgr = varMgr;
            _VarMgr.UpdateLiveVariableGUI += _VarMgr_LiveVariablesUpdated_GUI;
            // The initial value is passed as initial so that it is not shown as a change.
            UpdateValue(true);

            _Node.AttachAnnotationLabel(this, true);
        }

        private void _VarMgr_LiveVariablesUpdated_GUI(object sender, LiveVariablesUpdatedEventArgs e)
        {
            UpdateValue(false);
        }
        private void UpdateRecentHighlight(object sender, EventArgs e)
        {
            // The timeout is in milliseconds. For example, with a timeout of 1000 and a change at
            // time t, the first tick after t+1 s clears the flag and stops the timer until the
            // next change.
            if((DateTime.Now - _LastChangeTime).TotalMilliseconds > HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.RecentlyChangedTimeout)
            {
                HasRecentlyChanged = false;
                _RecentHighlightTimer.IsEnabled = false;
            }
        }

        private void UpdateValue(bool initial)
        {
            string val = FormatValue();
            if (_LastKnownValue == val)
                return;
            Label = _LastKnownValue = val;
            // A timeout of zero or less disables highlighting, although _LastChangeTime is still
            // updated below.
            if(HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.RecentlyChangedTimeout > 0 && !initial)
            {
                HasRecentlyChanged = true;
                if (!_RecentHighlightTimer.IsEnabled)
                    _RecentHighlightTimer.IsEnabled = true;
            }
            _LastChangeTime = DateTime.Now;
        }

        /// <summary>
        /// A failure while reading the value becomes the label text instead of propagating into the
        /// update event.
        /// </summary>
        private string FormatValue()
        {
            try
            {
                return "= " + _Node.StringValue;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void Dispose()
        {
            // Errors during cleanup are swallowed so that disposing never throws.
            try
            {
                _VarMgr.UpdateLiveVariableGUI -= _VarMgr_LiveVariablesUpdated_GUI;
                _RecentHighlightTimer.IsEnabled = false;
                _Node.AttachAnnotationLabel(this, false);
            }
            catch { }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if the registry is null or the command result is not a
            // LiveWatchToolControl.
            var wnd = HostHelpers.AppServices.ProjectRegistry?.InvokeCommand(AnnotationCommandIds.LiveWatch) as LiveWatchToolControl;
            wnd?.GoToTopLevelGlobalVariable(_Node);
        }
    }
}
