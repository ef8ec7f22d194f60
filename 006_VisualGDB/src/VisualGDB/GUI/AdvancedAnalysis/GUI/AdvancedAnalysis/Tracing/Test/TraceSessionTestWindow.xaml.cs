/*
 * Drives a live TraceSession: both tool controls are initialized with it, and a GUIHost becomes
 * its host. The host routes data views and memory blocks to the static helpers of
 * TraceFileDumpWindow, and view activation to the two tool controls. ControllerImpl rebuilds its
 * AdornmentHosts list on the UI dispatcher whenever tracepoints change, disposing the previous
 * hosts first. Ctrl+T asks the session's edit controller to start adding a tracepoint at a fixed
 * source location.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Test
{
    public partial class TraceSessionTestWindow : Window
    {
        public ControllerImpl Controller { get; }

        public TraceSessionTestWindow(TraceSession session)
        {
            // The controller subscribes to tracepoint changes before any control exists; the
            // session's host is replaced only after both tool controls are initialized.
            Controller = new ControllerImpl(session);
            InitializeComponent();
            tcTracepoints.Initialize(session);
            tcData.Initialize(session);
            session.Host = new GUIHost(this);
        }

        public static void Run(TraceSession ts)
        {
            HostHelpers.ShowWindowDialog(new TraceSessionTestWindow(ts));
        }

        class GUIHost : ITracingGUIHost
        {
            TraceSessionTestWindow _Window;

            public GUIHost(TraceSessionTestWindow traceSessionTestWindow)
            {
                _Window = traceSessionTestWindow;
            }

            public void DisplayDataView(GalleRio.ITraceDataViewBase view)
            {
                TraceFileDumpWindow.DisplayDataView(view);
            }

            public void DisplayMemoryBlock(GalleRio.IViewableMemoryBlock block)
            {
                TraceFileDumpWindow.DoDisplayMemoryBlock(block);
            }

            public void DisplayView(ToolWindowActivationArgs e)
            {
                switch(e.Window)
                {
                    case Mode.Tracepoints:
                        _Window.tcTracepoints.Focus();
                        _Window.tcTracepoints.Controller.ApplyView(e);
                        break;
                    case Mode.TraceData:
                        _Window.tcData.Controller.ApplyView(e);
                        _Window.tcData.Focus();
                        break;
                    default:
                        break;
                }
            }

            public void GoToLocation(FileAndLine location, Alignment mode)
            {
            }

            public IReplaySessionHandle StartTraceViewingSession(ITracingSession session)
            {
                throw new NotSupportedException();
            }
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            public class AdornmentHost : IDisposable
            {
                TraceSession _Session;
                ILiveTracepoint _Tracepoint;
                OverLineAdornment _Adornments;

                public FrameworkElement OverLineElement => _Adornments?.OverLineControl;
                public FrameworkElement SideElement => _Adornments?.SourceLineControl;

                public AdornmentHost(TraceSession session, ITracepointInfo2 t)
                {
                    _Session = session;
                    _Tracepoint = t.LiveTracepoint;
                    // First() throws InvalidOperationException when the tracepoint has no stored
                    // entries, so every ITracepointInfo2 passed here needs at least one.
                    var sourceLocation = t.StoredTracepoints.First().SourceLocation;
                }

                public void Dispose()
                {
                    // The overline element is reported with true and the side element with false;
                    // both calls do nothing while _Adornments or its callback is null.
                    _Adornments?.RemovedCallback?.Invoke(OverLineElement, true);
                    _Adornments?.RemovedCallback?.Invoke(SideElement, false);
                }

                public override string ToString()
                {
                    return _Tracepoint.Tracepoint.Label;
                }
            }

            TraceSession _Session;
            AdornmentHost[] _AdornmentHosts;
            public AdornmentHost[] AdornmentHosts
            {
                get => _AdornmentHosts;
                set
                {
                    _AdornmentHosts = value;
                    // The notification is raised on every assignment, even when the same array is
                    // set again.
                    OnPropertyChanged(nameof(AdornmentHosts));
                }
            }

            /// <summary>
            /// The dispatcher is captured when the controller is constructed, so it belongs to the
            /// thread that creates the window.
            /// </summary>
            Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

            public ControllerImpl(TraceSession session)
            {
                _Session = session;
                session.Tracepoints.TracepointsChanged += Controller_TracepointsChanged;
            }

            private void Controller_TracepointsChanged(object sender, EventArgs e)
            {
                // BeginInvoke queues the rebuild asynchronously on that dispatcher, so
                // AdornmentHosts and its change notification are updated on that thread wherever
                // the event was raised.
                _Dispatcher.BeginInvoke(new Action(() =>
                {
                    // EnsureNotNull covers the first change, when no hosts exist yet; the old
                    // hosts are disposed before the new array replaces them.
                    foreach (var a in AdornmentHosts.EnsureNotNull())
                        a.Dispose();
                    // Null tracepoint entries are skipped; when AllTracepoints is null the
                    // property becomes null rather than an empty array.
                    AdornmentHosts = _Session.Session.Tracepoints.AllTracepoints?.WhereNotNull().ArraySelect(t => new AdornmentHost(_Session, t));
                }));
            }

            internal void CreateTestTracepoint()
            {
                _Session.EditController.BeginAddingNewTracepoints(new AddTracepointOptions(false, new SourceLocation2("/build/linux-WLUive/linux-5.15.0/fs/open.c", 1212)));
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Only the left Ctrl key is checked; marking the event handled ends its routing, so
            // the focused control never receives Ctrl+T.
            if (e.Key == Key.T && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                Controller.CreateTestTracepoint();
                e.Handled = true;
            }
        }
    }
}
