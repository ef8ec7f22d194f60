/*
 * Modal window that shows a GDB console for a DebugSession before startup continues. The
 * constructor subscribes to the debugger's output, stop and command-intercept events to mirror
 * output into fastGDBConsole1 and track IsStopped, and Window_Unloaded removes those handlers.
 * Lines typed into the console go to ControllerImpl.HandleLineSent, which records them and
 * forwards them to GDB. DialogResult becomes true through Start or F5, and false through Cancel or
 * by accepting the prompt after the program exits.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;

namespace VisualGDB.Common_GUI.WPF.QuickDebug
{
    /// <summary>
    /// Interaction logic for InteractiveGDBStartupWindow.xaml
    /// </summary>
    public partial class InteractiveGDBStartupWindow : Window
    {
        private readonly DebugSession _Wrapper;

        public InteractiveGDBStartupWindow(DebugSession wrapper)
        {
            Controller = new ControllerImpl(wrapper);
            _Wrapper = wrapper;
            InitializeComponent();
            VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);

            wrapper.Debugger.OutputReceived += _GdbSessionObject_LineTransferred;
            wrapper.Debugger.StopReported += _GdbSessionObject_SessionStopped;
            wrapper.Debugger.CommandIntercepted += Session_SessionResuming;

            VisualGDB.Common_GUI.CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.ConfigurationManagerKey, WindowLocationKeys.ConfigurationWindowKey);
        }

        /// <summary>
        /// Public entry for lines that arrived outside the event subscription; these lines are
        /// passed without a tag.
        /// </summary>
        public void HandleStartupLine(ToggleState direction, TokenKind type, string line, DateTime timestamp)
        {
            GDBSessionToolControl.DoHandleGDBLineFromWorkerThread(type, direction, line, null, null, fastGDBConsole1, timestamp);
        }

        void _GdbSessionObject_LineTransferred(GdbSession session, ToggleState direction, TokenKind type, string line, object tag, DateTime timestamp)
        {
            GDBSessionToolControl.DoHandleGDBLineFromWorkerThread(type, direction, line, tag, null, fastGDBConsole1, timestamp);
        }

        /// <summary>
        /// The exit prompt is posted asynchronously to the window's dispatcher, so this handler
        /// returns at once and the dialog and DialogResult are handled on the UI thread.
        /// </summary>
        void _GdbSessionObject_SessionStopped(GdbSession session, StopRecord rec)
        {
            Controller.IsStopped = true;
            if (rec.Reason == GDBController.KnownStopReason.Exited)
                Dispatcher.BeginInvoke(new Action(() => { if (MessageDialogs.AskWarning("The debugged executable has exited. Do you want to close this window?")) DialogResult = false; }));
        }

        void Session_SessionResuming(GdbSession session, bool isStepMode)
        {
            Controller.IsStopped = false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // F5 closes the window with the same result as the Start button.
            if (e.Key == Key.F5)
                DialogResult = true;
        }

        public ControllerImpl Controller { get; }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Unsubscribes from the debugger events; any exception is swallowed so that unloading
        /// cannot fail here.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var session = _Wrapper.Debugger;
                if (session != null)
                {
                    session.OutputReceived -= _GdbSessionObject_LineTransferred;
                    session.StopReported -= _GdbSessionObject_SessionStopped;
                    session.CommandIntercepted -= Session_SessionResuming;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Holds the console view options and the history of commands entered in this window.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            private readonly DebugSession _Wrapper;

            public ControllerImpl(DebugSession wrapper)
            {
                _Wrapper = wrapper;
            }

            public bool UnescapeGDBOutput { get => _UnescapeGDBOutput; set { _UnescapeGDBOutput = value; OnPropertyChanged("UnescapeGDBOutput"); OnPropertyChanged("ViewMode"); } }
            public bool SaveEnteredCommands { get => _SaveEnteredCommands; set { _SaveEnteredCommands = value; OnPropertyChanged("SaveEnteredCommands"); } }

            List<string> _CustomCommands = new List<string>();

            /// <summary>
            /// Null when saving is turned off; otherwise a copy of every line entered so far.
            /// </summary>
            public string[] CustomCommandsToSave => SaveEnteredCommands ? _CustomCommands.ToArray() : null;

            bool _UnescapeGDBOutput = true;

            public bool IsStopped { get => _IsStopped; set { _IsStopped = value; OnPropertyChanged("IsStopped"); } }

            bool _IsStopped = true;
            bool _SaveEnteredCommands;

            /// <summary>
            /// When UnescapeGDBOutput is true the view shows raw GDB output, otherwise all
            /// commands; the UnescapeGDBOutput setter also notifies ViewMode.
            /// </summary>
            public GDBConsoleViewFilter ViewMode => _UnescapeGDBOutput ? GDBConsoleViewFilter.RawGDBOutput : GDBConsoleViewFilter.AllCommands;

            /// <summary>
            /// Every line is recorded whatever SaveEnteredCommands says. It is first offered to a
            /// pending command, and if that is refused it is queued to be sent when the debugger is
            /// ready.
            /// </summary>
            public void HandleLineSent(GDBSessionControl console, string line)
            {
                _CustomCommands.Add(line);

                if (!_Wrapper.Debugger.SendToPendingCommand(line))
                    _Wrapper.Debugger.SendCommandWhenReady(line, true, false);
            }
        }

        private void fastGDBConsole1_LineSent(GDBSessionControl console, string line)
        {
            Controller.HandleLineSent(console, line);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts keyboard focus in the command box so the user can type at once.
            Keyboard.Focus(fastGDBConsole1.commandTextBox);
        }
    }
}
