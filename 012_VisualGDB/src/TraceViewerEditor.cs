/*
 * Provides two editor factories for tracing. One opens .vgdbtrace files in a trace viewer control.
 * The other creates a data view pane that subscribes to the trace points named by the string it is
 * loaded with. Both get the tracing host from the result of EnsureAddInIsInitialized(true) on the
 * package.
 */
using System;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;

[Guid("C8DBE982-7FC3-4327-BF1A-887D0086BAEE")]
public class TraceFileEditorFactory : ControlEditorFactory<TraceFileViewerPaneControl>
{
	public const string TraceFileExtension = ".vgdbtrace";
	public TraceFileEditorFactory(VisualGDBPackageCommon package) : base(package, TraceFileExtension)
	{
	}

	protected override void ConfigureControl(TraceFileViewerPaneControl pane)
	{
		// Base configuration runs before the tracing host is attached to the viewer's controller.
		base.ConfigureControl(pane);
		pane.Controller.GUIHost = package.EnsureAddInIsInitialized(true).tracingHost;
	}
}

[Guid("78B33314-D955-45CB-9646-41913F0BADF4")]
public class TraceToolWindowFactory : EditorFactoryBase
{
    public TraceToolWindowFactory(VisualGDBPackageCommon package) : base(package)
    {
    }


    protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider sp)
    {
        var proc = package.EnsureAddInIsInitialized(true).tracingHost;
        // Each pane gets a freshly created content control.
        return new TraceDataViewPane(ServiceProvider, proc, new TraceDataViewToolControl());
    }

    private class TraceDataViewPane : ControlDocumentPane<TraceDataViewToolControl>
    {
        readonly AddInController.TracingHost _TracingHost;
        /// <summary>
        /// Current trace point subscription. It is released both on reload and on close, so each
        /// pane holds at most one.
        /// </summary>
        System.IDisposable _Subscription;

        public TraceDataViewPane(IServiceProvider serviceProvider, AddInController.TracingHost tracingHost, TraceDataViewToolControl content) : base(serviceProvider, typeof(TraceToolWindowFactory), null, content)
        {
            _TracingHost = tracingHost;
        }

        protected override void LoadFile(string view)
        {
            // The view string passed as the file name selects which trace points to subscribe to.
            // A reload drops the subscription taken by the previous load first.
            ComReleaser.Release(ref _Subscription);
            _Subscription = _TracingHost.GUIProcessor.SubscribeToTracePoints(view, Control.Controller);
        }

        protected override void OnClose()
        {
            base.OnClose();
            ComReleaser.Release(ref _Subscription);
        }
    }
}
