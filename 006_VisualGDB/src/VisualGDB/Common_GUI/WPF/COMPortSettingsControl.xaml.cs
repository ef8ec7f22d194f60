/*
 * A WPF control for editing a serial port settings object held in the Settings dependency
 * property, offering the shared baud rate list from HostHelpers. ShowBaudRateSelector and
 * MaximumSpeed are dependency properties that the markup can bind to. A combo box text edit or a
 * list box selection change raises SettingsChanged, so a host can react to edits without watching
 * the settings object itself.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
    public partial class COMPortSettingsControl : System.Windows.Controls.UserControl
    {
        public COMPortSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to true, so the baud rate selector is shown unless a host turns it off.
        /// </summary>
        public static readonly DependencyProperty ShowBaudRateSelectorProperty = DependencyProperty.Register("ShowBaudRateSelector", typeof(bool), typeof(COMPortSettingsControl), new PropertyMetadata(true));

        public static readonly DependencyProperty MaximumSpeedProperty = DependencyProperty.Register("MaximumSpeed", typeof(string), typeof(COMPortSettingsControl), new PropertyMetadata(null));

        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings), typeof(COMPortSettingsControl), new PropertyMetadata(null));

        public string MaximumSpeed
        {
            get => (string)GetValue(MaximumSpeedProperty);
            set => SetValue(MaximumSpeedProperty, value);
        }

        public bool ShowBaudRateSelector
        {
            get => (bool)GetValue(ShowBaudRateSelectorProperty);
            set => SetValue(ShowBaudRateSelectorProperty, value);
        }

        /// <summary>
        /// A plain read-only property, not a dependency property, that returns the shared
        /// HostHelpers list on each read.
        /// </summary>
        public int[] SuggestedBaudRates => HostHelpers.SuggestedBaudRateList;

        public VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings Settings
        {
            get => (VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings)GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }

        /// <summary>
        /// Raised with the originating child control as sender and its own event arguments, not
        /// with this control.
        /// </summary>
        public event EventHandler SettingsChanged;

        private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SettingsChanged?.Invoke(sender, e);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsChanged?.Invoke(sender, e);
        }
    }
}
