/*
 * Hosts a raw device terminal in a WPF tool window. A single DeviceTerminalController holds the
 * connection, the terminal state and the WinForms terminal control; it is the DataContext, and
 * button handlers forward to it. Controller events come back here to refocus input, report errors
 * and swap the hosted control. The nested AuxiliaryControllerImpl drives the COM port and serial
 * settings popups and runs the board reset sequence. Changes from those popups and combo boxes are
 * persisted through SaveSettingsIfApplicable.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalleRio.CppEngine;
using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VisualGDB.Common_GUI.WPF;
using VisualTTY.DeviceTerminal;
using COMPortWrapper = VisualGDB.Common_GUI.WPF.COMPortSelector.COMPortWrapper;
using AdvancedSerialPortSettings = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings;
using MeldeTia.Tools;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    public partial class RawTerminalToolControl : System.Windows.Controls.UserControl, GalleRio.GUI.IWpfToolWindowWithFontCallbacks
    {
        /// <summary>
        /// Created at field initialization so the constructor can hand this same instance to
        /// AuxiliaryControllerImpl; both then act on one connection.
        /// </summary>
        private readonly DeviceTerminalController _Controller = new DeviceTerminalController();
        private VisualGDBProjectSettings2 _ProjectSettings;
        /// <summary>
        /// When true, the connection survives host window disabling and load start. It is set only
        /// in Initialize, and is false unless the settings are a DeviceTerminalSettingsEx.
        /// </summary>
        private bool _KeepOpenAfterExit;

        public AuxiliaryControllerImpl AuxiliaryController { get; }

        public int[] SuggestedBaudRates => HostHelpers.SuggestedBaudRateList;

        public RawTerminalToolControl()
        {
            // A get-only property can only be assigned in the constructor, and nothing signals a
            // later change, so it is set before InitializeComponent builds the XAML.
            AuxiliaryController = new AuxiliaryControllerImpl(_Controller);
            InitializeComponent();
            Unloaded += RawTerminalToolControl_Unloaded;
            // Plain XAML bindings resolve against the controller, not this control.
            DataContext = _Controller;
            _Controller.PropertyChanged += _Controller_PropertyChanged;
            _Controller.Exception += _Controller_Exception;
            _Controller.FocusInputField += _Controller_FocusInputField;
            // Later replacements of the terminal control arrive through PropertyChanged and are
            // rehosted there.
            winFormsHost.Child = _Controller.TerminalControl;
        }

        private void _Controller_FocusInputField(object sender, EventArgs e)
        {
            txtHexInput.Focus();
            // Moving the caret to the end makes the next typed hex digits append to what is
            // already there.
            txtHexInput.SelectionStart = txtHexInput.Text.Length;
            txtHexInput.SelectionLength = 0;
        }

        private void _Controller_Exception(object sender, DeviceTerminalController.ExceptionEventArgs e)
        {
            MessageDialogs.HandleException(e.Exception);
            // Marked handled only after the exception has been shown to the user.
            e.Handled = true;
        }

        private void _Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceTerminalController.TerminalControl))
            {
                var ctl = _Controller.TerminalControl;
                var prevChild = winFormsHost.Child;
                // The old child is unhooked before the swap so a discarded control no longer opens
                // this window's menu.
                if (prevChild != null)
                    prevChild.MouseClick -= Ctl_MouseClick;
                winFormsHost.Child = ctl;
                // The WinForms child takes the mouse input, so a right click opens the host's WPF
                // context menu by hand.
                ctl.MouseClick += Ctl_MouseClick;
            }
            else if (e.PropertyName == nameof(DeviceTerminalController.ConnectionState) && _Controller.ConnectionState == ConnectionState.Connected)
            {
                // Focus waits until ContextIdle so it runs after the layout and binding work
                // caused by the state change; the null checks cover a host or child gone by then.
                Dispatcher.BeginInvoke(new Action(() => { winFormsHost?.Child?.Focus(); }), DispatcherPriority.ContextIdle);
            }
        }

        private void Ctl_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                var ctx = winFormsHost.ContextMenu;
                if (ctx != null)
                    ctx.IsOpen = true;
            }
        }

        public event EventHandler<GalleRio.GUI.TitleChangedEventArgs> TitleChanged;

        public void Initialize(DeviceTerminalSettings settings, VisualGDBProjectSettings2 projectSettings, string boardResetSequence, IStringFormatter expander)
        {
            _Controller.AttachVariableExpander(expander);
            _Controller.ApplySettings(settings);
            _KeepOpenAfterExit = (settings as DeviceTerminalSettingsEx)?.KeepOpenAfterExit ?? false;
            _Controller.ShowVerticalScrollbar = HostHelpers.AppServices.AppSettings.Common.GUI.ShowVerticalScrollBarInRawTerminal;
            _Controller.TimingLabelFormat = HostHelpers.AppServices.AppSettings.Common.GUI.RawTerminalTimeLabelFormat;
            _ProjectSettings = projectSettings;
            // Raised after ApplySettings, so the title shows the connection name from the new
            // settings.
            TitleChanged?.Invoke(this, new GalleRio.GUI.TitleChangedEventArgs() { NewText = _Controller.ConnectionName});
            // A null or empty sequence leaves CanResetTarget false.
            AuxiliaryController.AttachResetSequence(boardResetSequence);
        }

        private void RawTerminalToolControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void OnShownViaMenuCommand()
        {
        }

        public void OnToolWindowActivating()
        {
        }

        public void OnWindowDisablingFromArbitraryThread()
        {
            // Only this path passes the control's Dispatcher to Disconnect; every other call
            // passes null.
            if (!_KeepOpenAfterExit)
                _Controller.Disconnect(null, Dispatcher);
        }

        public void SetLoadInProgressStatus(bool loadInProgress)
        {
            // Only the start of a load disconnects; its end (false) does nothing.
            if (loadInProgress && !_KeepOpenAfterExit)
                _Controller.Disconnect(null, null);
        }

        public bool Disconnect(string comPortFilter)
        {
            // Forwards the port filter and returns the controller's own result.
            return _Controller.Disconnect(comPortFilter, null);
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            _Controller.Disconnect(null, null);
        }

        private void ClearContents_Click(object sender, RoutedEventArgs e)
        {
            _Controller.ResetContents();
        }

        private void Reconnect_Click(object sender, RoutedEventArgs e)
        {
            _Controller.Reconnect(true);
        }

        private void SendFile_Click(object sender, RoutedEventArgs e)
        {
            _Controller.SendInputFromFile();
        }

        private void SaveOutput_Click(object sender, RoutedEventArgs e)
        {
            _Controller.SaveOutput();
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only single-character compositions are checked, so multi-character input passes
            // through unfiltered.
            if (e.Text.Length == 1 && _Controller.ShouldIgnoreHexCharacter(e.Text[0]))
                e.Handled = true;
        }

        private void TextBox_TextInput(object sender, TextCompositionEventArgs e)
        {

        }

        private void SendHexInput(object sender, RoutedEventArgs e)
        {
            _Controller.SendHexInput();
        }

        private void txtHexInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void txtHexInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Consuming Return keeps the text box from processing it after the hex line has
                // been sent.
                e.Handled = true;
                _Controller.SendHexInput();
            }
        }

        private void COMPortPopupOpened(object sender, EventArgs e)
        {
            AuxiliaryController.OnCOMPortPopupStateChanged(sender as System.Windows.Controls.Primitives.Popup, true);
        }

        private void COMPortPopupClosed(object sender, EventArgs e)
        {
            AuxiliaryController.OnCOMPortPopupStateChanged(sender as System.Windows.Controls.Primitives.Popup, false);
            // The COM port popup saves on every close; the settings popup saves only on a real
            // change.
            SaveSettingsIfApplicable();
        }

        private void ListBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // OriginalSource is the element actually clicked; its DataContext is the list item, so
            // clicks on empty space find no wrapper and are ignored.
            var wrp = (e.OriginalSource as System.Windows.FrameworkElement)?.DataContext as COMPortWrapper;
            if (wrp != null)
                AuxiliaryController.OnCOMPortSelectedInPopup(wrp);
        }

        private void COMSettingsPopupOpened(object sender, EventArgs e)
        {
            AuxiliaryController.OnSettingsPopupStateChanged(true);
        }

        private void COMSettingsPopupClosed(object sender, EventArgs e)
        {
            // Returns true on close only when the serial settings differ from the snapshot taken
            // at open.
            if (AuxiliaryController.OnSettingsPopupStateChanged(false))
                SaveSettingsIfApplicable();
        }

        private void SaveSettingsIfApplicable()
        {
            try
            {
                if (_ProjectSettings != null)
                {
                    // A .vkrnlsettings file is written directly. Otherwise the project owning the
                    // file is found and closed, and nothing happens if none matches. Any failure
                    // is logged, not shown.
                    if (_ProjectSettings.SavedFileName.EndsWith(".vkrnlsettings", StringComparison.InvariantCultureIgnoreCase))
                        _ProjectSettings.SaveOrThrow();
                    else
                        HostHelpers.AppServices.ProjectRegistry.FindProjectBySettingsFile(_ProjectSettings.SavedFileName)?.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Logger6.LogException(ex, "failed to save updated raw terminal settings");
            }
        }

        private void OnSettingsChanged(object sender, RoutedEventArgs e)
        {
            SaveSettingsIfApplicable();
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            _Controller.CopyAll();
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            _Controller.Paste();
        }

        public void Reconnect()
        {
            _Controller.Reconnect(true);
        }

        public void OnToolWindowClosed()
        {
            _Controller.Disconnect(null, null);
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            var cb = sender as ComboBox;
            var be = cb.GetBindingExpression(ComboBox.TextProperty);
            // Forces the bound text into its source now so the save below sees it; without a
            // binding only the save runs.
            be?.UpdateSource();
            SaveSettingsIfApplicable();
        }

        private void CancelReconnect_Click(object sender, RoutedEventArgs e)
        {
            // Switching off automatic reconnect is saved at once through the common
            // settings-changed path.
            _Controller.Settings.ReconnectAutomatically = false;
            OnSettingsChanged(sender, e);
        }

        private void ResetTarget_Click(object sender, RoutedEventArgs e)
        {
            // A missing stream, a missing sequence or a bad command is reported in a dialog
            // instead of escaping the click handler.
            try { AuxiliaryController.ResetTarget(); }
            catch (Exception ex) { MessageDialogs.HandleException(ex); }
        }

        public void OnToolWindowVisibilityChanged(bool isVisible)
        {
        }

        public void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider)
        {
            var s = codeVisualSettingsProvider.GetCodeVisualSettings();
            // The font changes only when one is provided and the user setting allows it; otherwise
            // the current font stays.
            if (s.CommandWindowFont != null && HostHelpers.AppServices.AppSettings.Common.GUI.UseCommandWindowFont)
                _Controller.ApplyFont(s.CommandWindowFont);
        }

        /// <summary>
        /// Extra view state beside the main controller: the live COM port list and selection, a
        /// serial settings snapshot for change detection, and the reset sequence with its
        /// interpreter.
        /// </summary>
        public class AuxiliaryControllerImpl : NotifyPropertyChangedImpl
        {
            private readonly DeviceTerminalController _BaseController;
            /// <summary>
            /// Enabled only while the COM port popup is open, re-reading the port list every 500
            /// ms.
            /// </summary>
            private DispatcherTimer _COMPortListRefreshTimer;
            private COMPortWrapper _SelectedCOMPort;
            private bool _HasCOMPorts;
            private System.Windows.Controls.Primitives.Popup _Popup;
            private AdvancedSerialPortSettings _COMPortSettings;
            /// <summary>
            /// XML text of the serial settings at popup open, compared on close to decide on a
            /// reconnect.
            /// </summary>
            private string _OriginalCOMPortSettings;
            private string _ResetSequence;

            public COMPortWrapper SelectedCOMPort
            {
                get { return _SelectedCOMPort; }
                set { if (_SelectedCOMPort == value) return; _SelectedCOMPort = value; OnPropertyChanged(nameof(SelectedCOMPort)); }
            }

            public bool HasCOMPorts
            {
                get { return _HasCOMPorts; }
                set { if (_HasCOMPorts == value) return; _HasCOMPorts = value; OnPropertyChanged(nameof(HasCOMPorts)); }
            }

            public bool ShowVerticalScrollBar
            {
                get { return HostHelpers.AppServices.AppSettings.Common.GUI.ShowVerticalScrollBarInRawTerminal; }
                set
                {
                    // Returning early avoids rewriting and saving the application settings when
                    // the value is unchanged.
                    if (value == ShowVerticalScrollBar)
                        return;

                    // Persisted globally at once, so it also becomes the default that Initialize
                    // reads for other terminals.
                    HostHelpers.AppServices.AppSettings.Common.GUI.ShowVerticalScrollBarInRawTerminal = value;
                    HostHelpers.AppServices.AppSettings.Save();
                    OnPropertyChanged(nameof(ShowVerticalScrollBar));

                    _BaseController.ShowVerticalScrollbar = value;
                }
            }

            public ObservableCollection<COMPortWrapper> COMPorts { get; } = new ObservableCollection<COMPortWrapper>();

            public AuxiliaryControllerImpl(DeviceTerminalController baseController)
            {
                _BaseController = baseController;
                _COMPortListRefreshTimer = new DispatcherTimer();
                _COMPortListRefreshTimer.Interval = TimeSpan.FromMilliseconds(500);
                _COMPortListRefreshTimer.Tick += _Timer_Tick;
                // Keeps HasCOMPorts in step with the list; e.g. removing the last port sets it to
                // false.
                COMPorts.CollectionChanged += (s, e) => { HasCOMPorts = COMPorts.Count > 0; };
            }

            private void _Timer_Tick(object sender, EventArgs e)
            {
                COMPortSelector.UpdateCOMPortCollection(COMPorts, false);
                // Reselection runs only while the timer is enabled, so a port choice made after it
                // stopped is not overridden.
                if (_COMPortListRefreshTimer.IsEnabled)
                {
                    // Compared in lower case so "COM3" matches "com3"; with no current port it
                    // matches only entries whose port name is null.
                    var lowerPort = _BaseController.COMPortName?.ToLower();
                    SelectedCOMPort = COMPorts.FirstOrDefault(c => c.Port.Port?.ToLower() == lowerPort);
                }
            }


            public void OnCOMPortPopupStateChanged(System.Windows.Controls.Primitives.Popup popup, bool opened)
            {
                _Popup = popup;
                _COMPortListRefreshTimer.IsEnabled = opened;
                if (opened)
                    _Timer_Tick(this, EventArgs.Empty);
            }

            public void OnCOMPortSelectedInPopup(COMPortWrapper wrp)
            {
                // The timer stops first so no refresh changes the selection while the popup closes
                // and the port changes.
                _COMPortListRefreshTimer.IsEnabled = false;
                if (_Popup != null)
                    _Popup.IsOpen = false;

                // A null wrapper passes a null port name on to ChangeCOMPort.
                _BaseController.ChangeCOMPort(wrp?.Port.Port);
            }

            public AdvancedSerialPortSettings COMPortSettings
            {
                get { return _COMPortSettings; }
                // Notifies on every assignment, even of the same object.
                set { _COMPortSettings = value; OnPropertyChanged(nameof(COMPortSettings)); }
            }

            public bool OnSettingsPopupStateChanged(bool opened)
            {
                if (opened)
                {
                    // A null settings object is serialized as a default one, so null and unchanged
                    // defaults compare equal on close.
                    _OriginalCOMPortSettings = BSPEngine.XmlTools.SaveObjectToString(_BaseController.COMPortSettings ?? new AdvancedSerialPortSettings(), new Type[0]);
                    // Exposes the controller's current settings for the popup to edit.
                    COMPortSettings = _BaseController.COMPortSettings;
                    return true;
                }
                else if (BSPEngine.XmlTools.SaveObjectToString(COMPortSettings ?? new AdvancedSerialPortSettings(), new Type[0]) != _OriginalCOMPortSettings)
                {
                    // Reconnecting puts the changed settings into effect; returning true makes the
                    // caller save them.
                    _BaseController.Reconnect(true);
                    return true;
                }
                else
                    return false;
            }

            public void ResetTarget()
            {
                var port = _BaseController.SerialPortStream;
                if (port == null)
                    throw new Exception("Cannot reset target. No active serial connection found.");

                var sequence = _ResetSequence;
                if (sequence == null)
                    throw new Exception("Cannot reset target. Reset sequence not defined.");

                Logger.Logger6.LogMessage("Executing target reset sequence: " + sequence);
                // Default pause for a bare WAIT; each WAIT:n also replaces it. For
                // "DTR;WAIT:50;!DTR;WAIT" both pauses last 50 ms.
                int delay = 100;

                // Commands are matched exactly: case-sensitive and untrimmed, so " DTR" is
                // rejected. Empty entries, such as after a trailing ';', are skipped.
                foreach (var i in sequence.Split(';'))
                {
                    string cmd = i;
                    if (cmd == "DTR")
                        port.SetControlLine(SerialPortStream.ControlLineAction.SetDtr);
                    else if (cmd == "!DTR")
                        port.SetControlLine(SerialPortStream.ControlLineAction.ClearDtr);
                    else if (cmd == "RTS")
                        port.SetControlLine(SerialPortStream.ControlLineAction.SetRts);
                    else if (cmd == "!RTS")
                        port.SetControlLine(SerialPortStream.ControlLineAction.ClearRts);
                    else if (string.IsNullOrEmpty(cmd))
                        continue;
                    else if (cmd.StartsWith("SEND:"))
                    {
                        // Text after "SEND:" that starts with a quote is a C-style string sent as
                        // ASCII; anything else is parsed as hex bytes.
                        var data = cmd.Substring(5).Trim();
                        if (data.StartsWith("\""))
                        {
                            data = SizeFormatter.ParseCString(data);
                            var bb = System.Text.Encoding.ASCII.GetBytes(data);
                            port.Write(bb, 0, bb.Length);
                        }
                        else
                        {
                            var bb = DeviceTerminalController.ParseHexString(data);
                            port.Write(bb, 0, bb.Length);
                        }
                    }
                    else if (cmd == "WAIT")
                        System.Threading.Thread.Sleep(delay);
                    else if (cmd.StartsWith("WAIT:"))
                        System.Threading.Thread.Sleep(delay = int.Parse(cmd.Substring(5)));
                    else
                        throw new Exception("Invalid command in reset sequence: " + cmd);
                }
            }

            public bool CanResetTarget
            {
                // A null or empty sequence both disable reset, matching the null and empty checks
                // in ResetTarget.
                get { return !string.IsNullOrEmpty(_ResetSequence); }
            }

            internal void AttachResetSequence(string boardResetSequence)
            {
                _ResetSequence = boardResetSequence;
                // Raised so controls bound to CanResetTarget refresh after a new sequence is
                // attached.
                OnPropertyChanged(nameof(CanResetTarget));
            }
        }
    }
}
