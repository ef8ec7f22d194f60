/*
 * Window that reports a suspected deadlock, with a nested Controller as its data context.
 * Controller reads the deadlock-check timeout from app settings and exposes it as an on/off flag
 * plus a period in seconds. Changing either one writes the value back and saves settings at once.
 * A one-second dispatcher timer keeps the "last activity" text fresh until Dispose stops it. The
 * backtrace button asks the provider for a new stack trace and notifies the binding.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using VisualGDB;

namespace VisualGDB.Common_GUI.WPF
{
    public partial class DeadlockReportWindow : Window
    {
        public DeadlockReportWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenSupport_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://devtools-support.example/support/");
        }

        /// <summary>
        /// Does nothing if the DataContext is not a Controller.
        /// </summary>
        private void UpdateBacktrace_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as Controller)?.UpdateBacktrace();
        }

        public class Controller : System.ComponentModel.INotifyPropertyChanged, IDisposable
        {
            bool _Enabled;
            int _Period;
            DispatcherTimer _Timer;
            IDeadlockInfoProvider _Provider;

            public string Backtrace { get; private set; }
            /// <summary>
            /// Recomputed on every read, and f0 rounds to whole seconds: 12.6 elapsed shows as 13.
            /// </summary>
            public string LastResponseTime => string.Format("Last activity was {0:f0} seconds ago", _Provider.LastActivityTime.SecondsElapsed);

            public bool CheckForDeadlocks { get => _Enabled; set { _Enabled = value; Update(); } }
            /// <summary>
            /// Reads the live setting rather than a cached copy, and each assignment saves settings
            /// immediately.
            /// </summary>
            public bool IgnoreNonDravidorTraces
            {
                get => HostHelpers.AppServices.AppSettings.Common.Other.IgnoreDeadlocksWithNoDravidorFrames;
                set { HostHelpers.AppServices.AppSettings.Common.Other.IgnoreDeadlocksWithNoDravidorFrames = value; HostHelpers.AppServices.AppSettings.Save(); }
            }

            public Controller(System.Diagnostics.StackTrace trace, IDeadlockInfoProvider provider)
            {
                // The stored timeout is in milliseconds, and 0 means checking is off.
                _Enabled = HostHelpers.AppServices.AppSettings.Common.Other.DeadlockCheckTimeout != 0;
                // Integer division truncates, so 2500 ms gives a period of 2 seconds. A stored 0
                // also gives a period of 0.
                _Period = HostHelpers.AppServices.AppSettings.Common.Other.DeadlockCheckTimeout / 1000;
                _Provider = provider;
                Backtrace = "VisualKernel version " + VersionInfo.GetVersion() + "\r\n" + trace.ToString();

                _Timer = new System.Windows.Threading.DispatcherTimer();
                _Timer.Tick += _Timer_Tick;
                _Timer.Interval = TimeSpan.FromSeconds(1);
                // The timer starts ticking immediately and only stops when Dispose is called.
                _Timer.IsEnabled = true;
            }

            private void _Timer_Tick(object sender, EventArgs e)
            {
                // Only raises the notification; bound views then re-read LastResponseTime to get
                // the current elapsed time.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("LastResponseTime"));
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Set in seconds and persisted through Update. For example, 5 is stored as 5000 while
            /// checking is enabled.
            /// </summary>
            public int CheckPeriod { get => _Period; set { _Period = value; Update(); } }

            void Update()
            {
                // The period is shown in seconds and stored in milliseconds. When disabled, zero is
                // stored in place of the period, but _Period is kept so re-enabling restores it.
                if (_Enabled)
                    HostHelpers.AppServices.AppSettings.Common.Other.DeadlockCheckTimeout = _Period * 1000;
                else
                    HostHelpers.AppServices.AppSettings.Common.Other.DeadlockCheckTimeout = 0;
                // Settings are saved on every change to the flag or the period.
                HostHelpers.AppServices.AppSettings.Save();
            }

            public void Dispose()
            {
                _Timer.IsEnabled = false;
            }

            internal void UpdateBacktrace()
            {
                // If the provider returns null, the null-conditional call yields null, and the
                // text keeps only the version header line.
                Backtrace = "VisualKernel version " + VersionInfo.GetVersion() + "\r\n" + _Provider.GetUpdatedStackTrace()?.ToString();
                // Backtrace has a private setter that raises no notification, so this explicit
                // event is what makes bindings refresh.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Backtrace"));
            }
        }
    }
}
