/*
 * Loads a trace file into the file panel and hosts the tracepoint and data tool controls. A
 * GUIHost is attached to the panel's controller and routes its requests back to this window. Data
 * views open in separate windows. Memory blocks are dumped as hex after a randomized check of
 * partial reads. View activation focuses one of the two tool controls. Starting a viewing session
 * binds it to the host, initializes both tool controls with it and returns a handle whose disposal
 * releases the session.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Test
{
    public partial class TraceFileDumpWindow : Window
    {
        public ControllerImpl Controller { get; }

        public TraceFileDumpWindow(string traceFile)
        {
            // Controller is assigned before InitializeComponent, so it is already set while the
            // XAML-declared controls are built.
            Controller = new ControllerImpl();
            InitializeComponent();
            pnFile.LoadDocument(traceFile);
            // The host is attached only after the document is loaded; from then on the panel's
            // controller reaches this window's controls through it.
            pnFile.Controller.GUIHost = new GUIHost(this);
        }

        public static void DoDisplayMemoryBlock(GalleRio.IViewableMemoryBlock block)
        {
            // Reads the whole block at once; mask[i] tells whether byte i could be read, and
            // unreadable bytes print as ".." instead of two hex digits.
            var data = new byte[block.Size];
            var mask = new bool[data.Length];
            block.Read(0, data, mask, 0, data.Length);

            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (mask[i])
                    sb.Append($"{data[i]:x2} ");
                else
                    sb.Append($".. ");
            }

            // One million random sub-ranges are checked against the full read before the dump is
            // shown. The offset lies in [0, Size-1] and the length in [0, Size-offset-1], so with
            // Size 10 and offset 7 the length is 0, 1 or 2 and never runs past the end.
            var rnd = new Random();
            for(long i = 0;i<1000000;i++)
            {
                var offset = rnd.Next((int)block.Size);
                ValidatePartialRead(block, data, mask, offset, rnd.Next((int)(block.Size) - offset));
            }

            MessageDialogs.ShowInfo(sb.ToString());
        }

        static void ValidatePartialRead(GalleRio.IViewableMemoryBlock block, byte[] data, bool[] mask, long offset, int size)
        {
            // The read targets destination offset 123 rather than 0, so the comparison also checks
            // that Read honours its destination offset.
            var prefix = 123;
            var fakeData = new byte[prefix + size];
            var fakeMask = new bool[prefix + size];
            var actualSize = block.Read(offset, fakeData, fakeMask, prefix, size);
            // A short read is accepted only where the full read also had no data; any byte beyond
            // actualSize that the full mask marks readable throws.
            for (var i = actualSize; i < size; i++)
                if (mask[offset+i])
                    throw new Exception("Incomplete read where expected data");
            // Mask and data of every requested byte must equal the same bytes of the full read,
            // indexed relative to offset.
            for (var i = 0; i < size; i++)
            {
                if (fakeMask[prefix + i] != mask[offset + i])
                    throw new Exception($"Mask mismatch @{i}");
                if (fakeData[prefix + i] != data[offset + i])
                    throw new Exception($"Data mismatch @{i}");
            }
        }

        public static void DisplayDataView(GalleRio.ITraceDataViewBase view)
        {
            var tc = new ToolControls.TraceDataViewToolControl();
            // The as cast leaves Data null when the view does not implement ITraceIndexCollection.
            tc.Controller.Data = view as ITraceIndexCollection;
            // Each call opens a new topmost, non-modal window whose title follows the control's
            // TitleChanged event.
            var wnd = new Window { Content = tc, Width = 640, Height = 480 ,Topmost=true};
            tc.TitleChanged += (s, e) => wnd.Title = e.NewText;
            wnd.Show();
        }

        public static void Run(string traceFile)
        {
            HostHelpers.ShowWindowDialog(new TraceFileDumpWindow(traceFile));
        }

        public class GUIHost : ITracingGUIHost
        {
            TraceFileDumpWindow _Window;

            public GUIHost(TraceFileDumpWindow traceSessionTestWindow)
            {
                _Window = traceSessionTestWindow;
            }

            public void DisplayDataView(GalleRio.ITraceDataViewBase view)
            {
                TraceFileDumpWindow.DisplayDataView(view);
            }

            public void DisplayMemoryBlock(GalleRio.IViewableMemoryBlock block)
            {
                DoDisplayMemoryBlock(block);
            }

            public void DisplayView(ToolWindowActivationArgs e)
            {
                switch (e.Window)
                {
                    // Tracepoints are focused before the view is applied, trace data after; any
                    // other mode is ignored.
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
                // The as cast yields null for sessions that are not viewing sessions, and that
                // null is what both tool controls receive.
                var viewingSession = session as ITraceViewingSession;
                session.Host = this;
                _Window.tcTracepoints.Initialize(viewingSession);
                _Window.tcData.Initialize(viewingSession);
                return new ReplaySessionHandle(session);
            }

            class ReplaySessionHandle : IReplaySessionHandle
            {
                ITracingSession _Session;

                public bool IsActive { get; private set; }

                public event EventHandler Stopped;

                public ReplaySessionHandle(ITracingSession session)
                {
                    _Session = session;
                }

                public void Dispose()
                {
                    // Stopped subscribers are notified before the session is disposed and the
                    // field cleared.
                    IsActive = false;
                    Stopped?.Invoke(this, EventArgs.Empty);
                    ActionDisposable.DisposeAndClear(ref _Session);
                }

                public void MarkReplaced()
                {
                }
            }
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
        }
    }
}
