/*
 * A WPF user control that keeps a list of serial ports in step with the system while it is
 * visible, and holds the chosen port as the string dependency property COMPort. The COMPorts
 * getter fills the list on first read. A 500 ms timer, switched on and off by visibility changes,
 * then refreshes that same collection in place through UpdateCOMPortCollection and recomputes
 * whether the chosen name is still listed. SelectedCOMPort and COMPortText both write through to
 * COMPort, and every COMPort change raises PropertyChanged for both so their bindings re-read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.WPF
{
    public partial class COMPortSelector : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        private DispatcherTimer _UpdateTimer;
        private ObservableCollection<COMPortWrapper> _COMPorts;

        public COMPortSelector()
        {
            InitializeComponent();
            // The timer starts disabled and is enabled only when IsVisible becomes true, so the
            // port list is not polled while the control is hidden.
            _UpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500), IsEnabled = false };
            _UpdateTimer.Tick += _UpdateTimer_Tick;
        }

        /// <summary>
        /// Updates the collection in place instead of replacing it, so bound views keep their
        /// existing items. For example, with the collection {COM1, COM3} and the system reporting
        /// {COM1, COM4}, COM3 is removed, the COM1 wrapper is kept and COM4 is appended. An
        /// enumeration failure is logged and swallowed, leaving the collection as it was at that
        /// point.
        /// </summary>
        public static void UpdateCOMPortCollection(ObservableCollection<COMPortWrapper> collection, bool useCygwinSyntax)
        {
            using (Logger.Logger6.BeginOperation("Updating COM port list...", 10))
            {
                try
                {
                    BSPEngine.COMPortInfo[] ports = DebugMethodHost.EnumerateCOMPorts();
                    // newPorts starts as every reported name; after the first loop it holds only
                    // the names the collection does not already contain.
                    HashSet<string> newPorts = MeldeTia.Tools.DataExtensions.ToHashSet(ports.Select(p => p.Port), null);

                    // Iterates over a snapshot because the loop removes items from the collection
                    // it walks.
                    foreach (COMPortWrapper wrapper in collection.ToArray())
                    {
                        if (!newPorts.Contains(wrapper.Port.Port))
                            collection.Remove(wrapper);
                        else
                            newPorts.Remove(wrapper.Port.Port);
                    }

                    foreach (BSPEngine.COMPortInfo port in ports)
                    {
                        if (newPorts.Contains(port.Port))
                            collection.Add(new COMPortWrapper(useCygwinSyntax, port));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Logger6.LogException(ex, "failed to enumerate COM ports");
                }
            }
        }

        private void _UpdateTimer_Tick(object sender, EventArgs e)
        {
            // The chosen name is saved before the refresh. If COMPort changes during the refresh,
            // the saved value is written back so a choice survives its port disappearing.
            string port = COMPort;
            UpdateCOMPortCollection(_COMPorts, UseCygwinSyntax);
            if (port != COMPort)
                BindingTarget.SetValueOrBind(this, COMPortProperty, port, SetValueOptions.Current);

            // Compares raw and displayed port names ignoring case. An empty or null choice is never flagged as
            // missing.
            bool isMissing = !string.IsNullOrEmpty(port) && _COMPorts.FirstOrDefault(p => p.Port.Port?.ToLower() == port?.ToLower() || p.ToString()?.ToLower() == port?.ToLower()) == null;
            // Lets the UI flag a selection that no longer matches any listed port, by raw name or
            // by display name.
            BindingTarget.SetValueOrBind(this, COMPortIsMissingProperty, isMissing, SetValueOptions.Current);
        }

        public bool COMPortIsMissing
        {
            get => (bool)GetValue(COMPortIsMissingProperty);
            set => SetValue(COMPortIsMissingProperty, value);
        }

        /// <summary>
        /// Built on first read using the UseCygwinSyntax value at that moment. Each wrapper keeps
        /// the syntax it was created with, so changing UseCygwinSyntax later does not rename
        /// existing entries.
        /// </summary>
        public ObservableCollection<COMPortWrapper> COMPorts
        {
            get
            {
                if (_COMPorts == null)
                {
                    _COMPorts = new ObservableCollection<COMPortWrapper>();
                    try
                    {
                        foreach (BSPEngine.COMPortInfo port in DebugMethodHost.EnumerateCOMPorts())
                            _COMPorts.Add(new COMPortWrapper(UseCygwinSyntax, port));
                    }
                    catch (Exception ex)
                    {
                        Logger.Logger6.LogException(ex, "failed to enumerate COM ports");
                    }
                }
                return _COMPorts;
            }
        }

        public string COMPort
        {
            get => (string)GetValue(COMPortProperty);
            set => SetValue(COMPortProperty, value);
        }

        /// <summary>
        /// Free-text path: the typed text goes straight into COMPort, so a name that is not in the
        /// list can be entered.
        /// </summary>
        public string COMPortText
        {
            get => COMPort;
            set
            {
                BindingTarget.SetValueOrBind(this, COMPortProperty, value?.ToString(), SetValueOptions.Current);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(COMPortText)));
            }
        }

        public bool UseCygwinSyntax
        {
            get => (bool)GetValue(UseCygwinSyntaxProperty);
            set => SetValue(UseCygwinSyntaxProperty, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public COMPortWrapper SelectedCOMPort
        {
            get
            {
                string val = COMPort;
                // Matches on the display string, so with Cygwin syntax COMPort holds "/dev/ttyS2"
                // rather than "COM3". Returns null when nothing matches, such as for a typed name.
                return COMPorts.FirstOrDefault(p => p.ToString() == val);
            }
            set
            {
                BindingTarget.SetValueOrBind(this, COMPortProperty, value?.ToString(), SetValueOptions.Current);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(COMPortText)));
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == COMPortProperty)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedCOMPort)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(COMPortText)));
            }
            else if (e.Property == UIElement.IsVisibleProperty && _UpdateTimer != null)
            {
                // The timer runs only while the control is visible. The null check covers property
                // changes that arrive before the constructor has created the timer.
                _UpdateTimer.IsEnabled = (e.NewValue as bool?) ?? false;
            }
        }

        public static readonly DependencyProperty COMPortIsMissingProperty = DependencyProperty.Register("COMPortIsMissing", typeof(bool), typeof(COMPortSelector), new PropertyMetadata(false));

        public static readonly DependencyProperty COMPortProperty = DependencyProperty.Register("COMPort", typeof(string), typeof(COMPortSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty UseCygwinSyntaxProperty = DependencyProperty.Register("UseCygwinSyntax", typeof(bool), typeof(COMPortSelector), new PropertyMetadata(false));

        /// <summary>
        /// Pairs a reported port with the naming syntax that was chosen when the wrapper was
        /// created.
        /// </summary>
        public class COMPortWrapper
        {
            public readonly bool UseCygwinSyntax;

            public BSPEngine.COMPortInfo Port { get; }

            public COMPortWrapper(bool useCygwinSyntax, BSPEngine.COMPortInfo port)
            {
                UseCygwinSyntax = useCygwinSyntax;
                Port = port;
            }

            public string SerialNumber
            {
                get
                {
                    if (Port.InstanceID != null)
                    {
                        // Returns null when there is no instance ID or no serial number is found.
                        string serialNumber = KnownDeviceList.GetSerialNumber(Port.InstanceID);
                        if (!string.IsNullOrEmpty(serialNumber))
                            return "USB S/N: " + serialNumber;
                    }
                    return null;
                }
            }

            public override string ToString()
            {
                // For example, "COM3" becomes "/dev/ttyS2". Names that do not start with "COM", or
                // whose remainder is not an integer, fall back to the raw port name.
                if (UseCygwinSyntax && (Port.Port?.StartsWith("COM") ?? false))
                {
                    if (int.TryParse(Port.Port.Substring(3), out int number))
                        return string.Format("/dev/ttyS{0}", number - 1);
                }
                return Port.Port;
            }
        }
    }
}
