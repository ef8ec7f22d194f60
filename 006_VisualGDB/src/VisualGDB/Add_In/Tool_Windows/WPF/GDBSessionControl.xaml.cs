/*
 * A WPF control that shows a GDB console view above a command entry box. Worker threads push
 * console lines in through AppendLineFromWorkerThread, which marshals redraws to the dispatcher
 * thread and caps them per 100 ms timer tick, and each tick flushes whatever refresh was deferred.
 * Commands come from the entry box on Enter or a committed suggestion, or from keys typed into the
 * console. They are raised through LineSent and recorded in a CommandHistory that Up and Down walk
 * through. Dependency properties forward the view filter and auto-scroll suspension to the console
 * view.
 */
using VelmeNex.WPF.SmartTextEditors;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    public partial class GDBSessionControl : UserControl, INotifyPropertyChanged, ConsoleView, IContentExporter
    {
        public static readonly DependencyProperty SendButtonEnabledProperty =
            DependencyProperty.Register("SendButtonEnabled",
            typeof(bool),
            typeof(GDBSessionControl),
            new PropertyMetadata(true));

        /// <summary>
        /// The change callback copies the new filter into the console view. It runs only when the
        /// value changes, so the console keeps its own starting mode until ViewMode is first set.
        /// </summary>
        public static readonly DependencyProperty ViewModeProperty =
            DependencyProperty.Register("ViewMode",
            typeof(GDBConsoleViewFilter),
            typeof(GDBSessionControl),
            new PropertyMetadata(GDBConsoleViewFilter.UserCommandsOnly, (s, e) =>
            {
                (s as GDBSessionControl).gdbConsoleTextBox1.ViewMode = (GDBConsoleViewFilter)e.NewValue;
            }));

        public bool SendButtonEnabled
        {
            get { return (bool)GetValue(SendButtonEnabledProperty); }
            set { SetValue(SendButtonEnabledProperty, value); }
        }

        /// <summary>
        /// The two suspend flags are independent, and both callbacks recompute auto-scroll from the
        /// pair, so either flag alone can stop scrolling.
        /// </summary>
        public static readonly DependencyProperty SuspendAutoScrollProperty = DependencyProperty.Register("SuspendAutoScroll", typeof(bool), typeof(GDBSessionControl), new PropertyMetadata(false, (s, e) => (s as GDBSessionControl).UpdateSuspendAutoScroll()));
        public static readonly DependencyProperty SuspendAutoScroll2Property = DependencyProperty.Register("SuspendAutoScroll2", typeof(bool), typeof(GDBSessionControl), new PropertyMetadata(false, (s, e) => (s as GDBSessionControl).UpdateSuspendAutoScroll()));


        public static readonly DependencyProperty SendPanelBackgroundProperty = DependencyProperty.Register("SendPanelBackground", typeof(Brush), typeof(GDBSessionControl), new PropertyMetadata());

        readonly CommandHistory _History = new CommandHistory();

        public Brush SendPanelBackground
        {
            get { return (Brush)GetValue(SendPanelBackgroundProperty); }
            set { SetValue(SendPanelBackgroundProperty, value); }
        }

        /// <summary>
        /// A DispatcherTimer fires on the thread that created it, so timer1_Tick can touch the
        /// console view directly.
        /// </summary>
        public GDBSessionControl()
        {
            InitializeComponent();
            _Timer = new DispatcherTimer();
            _Timer.Interval = TimeSpan.FromMilliseconds(100);
            _Timer.Tick += timer1_Tick;
            _Timer.IsEnabled = true;
        }

        /// <summary>
        /// Auto-scroll stays on only when neither flag is set. For example, SuspendAutoScroll false
        /// with SuspendAutoScroll2 true gives AutoScrollToEnd false.
        /// </summary>
        void UpdateSuspendAutoScroll()
        {
            gdbConsoleTextBox1.AutoScrollToEnd = !SuspendAutoScroll && !SuspendAutoScroll2;
        }

        public GDBConsoleViewFilter ViewMode
        {
            get { return (GDBConsoleViewFilter)GetValue(ViewModeProperty); }
            set { SetValue(ViewModeProperty, value); }
        }

        public bool SuspendAutoScroll
        {
            get { return (bool)GetValue(SuspendAutoScrollProperty); }
            set { SetValue(SuspendAutoScrollProperty, value); }
        }

        public bool SuspendAutoScroll2
        {
            get { return (bool)GetValue(SuspendAutoScroll2Property); }
            set { SetValue(SuspendAutoScroll2Property, value); }
        }

        public delegate void SendEventHandler(GDBSessionControl console, string line);
        public event SendEventHandler LineSent;

        public event PropertyChangedEventHandler PropertyChanged;

        public void AppendLineFromWorkerThread(TokenKind type, ToggleState direction, string rawLine, string parsedLine, bool isInternalCommand, DateTime timestamp)
        {
            // Lines whose kind is the default TokenKind value are dropped without being appended
            // or counted.
            if(type == default(TokenKind))
                return;

            gdbConsoleTextBox1.AppendLine(type, direction, rawLine, parsedLine, isInternalCommand, timestamp);

            // The post-increment means calls that find the counter at 0 through 9 refresh at once.
            // The eleventh call in a tick finds 10, so it only marks a refresh as pending and
            // leaves it for the next tick.
            if (_UpdateEventsSinceLastTick++ >= kMaxUpdatesPerTick)
            {
                _EditorUpdatePending = true;
                return;
            }

            // HandleDocumentChanges must run on the dispatcher thread. BeginInvoke queues it
            // without blocking the worker thread that is producing lines.
            if (Thread.CurrentThread != Dispatcher.Thread)
                Dispatcher.BeginInvoke(new ThreadStart(() => gdbConsoleTextBox1.HandleDocumentChanges(false)));
            else
                gdbConsoleTextBox1.HandleDocumentChanges(false);
        }

        public List<GDBConsoleTextBox.GDBLine> ExportContents()
        {
            return gdbConsoleTextBox1.ExportContents();
        }

        /// <summary>
        /// A reset always asks for a full refresh, passing true, and it is not counted against the
        /// per-tick limit.
        /// </summary>
        public void ResetContentFromWorkerThread()
        {
            gdbConsoleTextBox1.ResetContent();
            if (Thread.CurrentThread != Dispatcher.Thread)
                Dispatcher.BeginInvoke(new ThreadStart(() => gdbConsoleTextBox1.HandleDocumentChanges(true)));
            else
                gdbConsoleTextBox1.HandleDocumentChanges(true);
        }

        int _UpdateEventsSinceLastTick;
        bool _EditorUpdatePending;

        const int kMaxUpdatesPerTick = 10;

        /// <summary>
        /// Each tick starts a new budget of immediate refreshes. A single refresh here covers every
        /// append that was deferred since the last tick.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            _UpdateEventsSinceLastTick = 0;
            if (_EditorUpdatePending)
                gdbConsoleTextBox1.HandleDocumentChanges(false);
            _EditorUpdatePending = false;
        }

        /// <summary>
        /// Char 3 is Ctrl+C. With no selection it is sent as an interrupt line, and with a
        /// selection it falls through to the Control check and returns, so the console keeps its
        /// copy behaviour. Any other character typed with Control held is ignored. Other characters
        /// except Enter and Backspace (8) are appended to the command, and focus moves to the entry
        /// box so typing carries on there.
        /// </summary>
        private void gdbConsoleTextBox1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar == 3 && !gdbConsoleTextBox1.HasSelection)
            {
                LineSent?.Invoke(this, "\x3");
                return;
            }

            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
                return;

            if (e.KeyChar != '\r' && e.KeyChar != 8)
                CommandText += e.KeyChar.ToString();

            commandTextBox.FocusOnEditBox(SmartTextBox.CaretAction.GoToEnd);
        }

        public void SetSearchedText(string text, bool caseInsensitive, bool showOnlyMatchingLines)
        {
            gdbConsoleTextBox1.SetTextToHighlight(text, caseInsensitive, showOnlyMatchingLines);
        }

        public void FindNext(bool searchUp)
        {
            gdbConsoleTextBox1.FindNext(searchUp);
        }

        /// <summary>
        /// The timing bar is the console view's margins, so showing the bar means un-hiding them.
        /// </summary>
        public bool ShowTimingBar
        {
            get { return !gdbConsoleTextBox1.MarginsHidden; }
            set { gdbConsoleTextBox1.MarginsHidden = !value; }
        }

        DispatcherTimer _Timer;

        string _CommandText;
        public string CommandText
        {
            get { return _CommandText; }
            set
            {
                _CommandText = value;
                // Raising PropertyChanged lets a binding refresh the entry box text after code
                // changes it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CommandText"));
            }
        }

        /// <summary>
        /// With an empty command, History.Current is sent again if there is one, and otherwise
        /// nothing happens. After the send the text is stored in the history and the box is
        /// cleared.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(CommandText))
                if (_History.Current != null)
                    CommandText = _History.Current;
                else
                    return;


            LineSent?.Invoke(this, CommandText);
            _History.Add(CommandText);
            CommandText = "";
        }

        private void commandTextBox_SuggestionCommitted(object sender, SmartTextBox.SuggestionCommittedEventArgs e)
        {
            // Only a suggestion committed with a newline sends the command, and only while sending
            // is enabled.
            if (e.CommitChar == '\n' && SendButtonEnabled)
                Button_Click(null, null);
        }

        /// <summary>
        /// Return is always marked handled so no newline enters the box. When sending is enabled it
        /// sends the command and closes any completion popup. Up moves -1 and Down +1 through the
        /// history. A null result leaves the text unchanged, and selecting all lets the next
        /// keystroke replace a recalled command.
        /// </summary>
        private void commandTextBox_PreviewEditKeyDown(object sender, SmartTextBox.PreviewEditKeyEventArgs e)
        {
            int move = 0;
            if (e.Key == Key.Return)
            {
                if(SendButtonEnabled)
                {
                    Button_Click(null, null);
                    commandTextBox.CancelCompletionSession();
                }
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Up)
                move = -1;
            else if (e.Key == Key.Down)
                move = 1;
            else
                return;

            var newText = _History.Move(move);
            if (newText != null)
            {
                CommandText = newText;
                commandTextBox.FocusOnEditBox(SmartTextBox.CaretAction.SelectAll);
            };
            e.Handled = true;
        }

        public event GDBConsoleTextBox.CtrlFHandler HandlerCtrlF;

        /// <summary>
        /// Returns false when no handler is attached.
        /// </summary>
        bool gdbConsoleTextBox1_HandleCtrlF()
        {
            return HandlerCtrlF?.Invoke() ?? false;
        }

        /// <summary>
        /// The console font changes only when the settings carry a command window font and the
        /// common GUI option to use it for the GDB console is on. Otherwise the current font stays.
        /// </summary>
        public void ApplyVisualSettings(GalleRio.CppEngine.CodeVisualSettings settings)
        {
            if (settings.CommandWindowFont != null)
            {
                if (HostHelpers.AppServices.AppSettings.Common.GUI.UseCommandWindowFontForGDBConsole)
                    gdbConsoleTextBox1.Font = settings.CommandWindowFont;
            }
        }
    }
}
