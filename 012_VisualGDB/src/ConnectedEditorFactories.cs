/*
 * Lets Visual Studio open documents in editors built on WPF controls. SetSite must run before
 * CreateEditorInstance, because the service provider it stores is handed to each new pane. For
 * every open request, CreateEditorInstance asks the concrete factory for a WindowPane through
 * CreateWindowPane2. It then returns that one pane as both the document view and the document
 * data. ControlEditorFactory fills in CreateWindowPane2: it builds a TControl, lets subclasses
 * configure it, and wraps it in a pane that loads and closes documents through the control.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;

public abstract class EditorFactoryBase : VisualGDB.ComHelperBase, IVsEditorFactory
{
	private Microsoft.VisualStudio.Shell.ServiceProvider _ServiceProvider;
	protected Microsoft.VisualStudio.OLE.Interop.IServiceProvider oleServiceProvider;
	/// <summary>
	/// Package passed in by the constructor; CreateEditorInstance calls EnsureAddInIsInitialized on
	/// it before any editor is built.
	/// </summary>
	protected readonly VisualGDB.VSPackage.VisualGDBPackageCommon package;

	protected Microsoft.VisualStudio.Shell.ServiceProvider ServiceProvider { get => _ServiceProvider; private set => _ServiceProvider = value; }

	public EditorFactoryBase(VisualGDB.VSPackage.VisualGDBPackageCommon pkg)
	{
		package = pkg;
	}

	public int Close()
	{
		return VSConstants.S_OK;
	}

	protected abstract Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider sp);

	public virtual int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier,
		uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption,
		out Guid pguidCmdUI, out int pgrfCDW)
	{
		package.EnsureAddInIsInitialized(false);

		ppunkDocView = IntPtr.Zero;
		ppunkDocData = IntPtr.Zero;
		// The command UI GUID comes from the concrete factory type, not the base class, so each
		// derived factory reports its own.
		pguidCmdUI = GetType().GUID;
		pgrfCDW = 0;
		pbstrEditorCaption = null;

		// Returns E_INVALIDARG unless at least one of CEF_OPENFILE or CEF_SILENT is set.
		if ((grfCreateDoc & ((uint)(__VSCREATEEDITORFLAGS.CEF_OPENFILE | __VSCREATEEDITORFLAGS.CEF_SILENT))) == 0)
			return VSConstants.E_INVALIDARG;

		// The pane always brings its own document data, so sharing an already open document data
		// object is refused.
		if (punkDocDataExisting != IntPtr.Zero)
			return VSConstants.VS_E_INCOMPATIBLEDOCDATA;

		Microsoft.VisualStudio.Shell.WindowPane wp = CreateWindowPane2(ServiceProvider);

		// The same pane object is returned twice, once as view and once as data; each
		// GetIUnknownForObject call yields its own COM reference.
		ppunkDocView = Marshal.GetIUnknownForObject(wp);
		ppunkDocData = Marshal.GetIUnknownForObject(wp);

		pbstrEditorCaption = "";
		return VSConstants.S_OK;
	}


	public virtual int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
	{
		pbstrPhysicalView = null;
		// Only the primary logical view is supported; it maps to a null physical view name.
		if (rguidLogicalView == VSConstants.LOGVIEWID_Primary)
			return VSConstants.S_OK;
		return VSConstants.E_NOTIMPL;
	}

	public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
	{
		oleServiceProvider = psp;
		ServiceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider(psp);
		return VSConstants.S_OK;
	}
}

public abstract class ControlEditorFactory<TControl> : EditorFactoryBase where TControl : System.Windows.UIElement, GalleRio.GUI.IViewerPaneControl, new()
{
	string _EditorType;

	protected ControlEditorFactory(VisualGDB.VSPackage.VisualGDBPackageCommon pkg, string editorType) : base(pkg)
	{
		_EditorType = editorType;
	}

	/// <summary>
	/// TControl needs a parameterless constructor, so every document gets a fresh control;
	/// ConfigureControl runs before the pane wraps it.
	/// </summary>
	protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider sp)
	{
		TControl ctrl = new TControl();
		ConfigureControl(ctrl);
		// typeof(TControl) becomes the pane's editor type, so GetClassID reports the control's
		// GUID, and the editorType string is passed on as the pane's file filter.
		return new ControlWindowPane(sp, _EditorType, ctrl);
	}

	protected virtual void ConfigureControl(TControl ctrl)
	{
	}


	class ControlWindowPane : ControlDocumentPane<TControl>
	{
		public ControlWindowPane(IServiceProvider sp, string editorType, TControl wnd) : base(sp, typeof(TControl), editorType, wnd)
		{
		}

		protected override void LoadFile(string fileName)
		{
			Control.LoadDocument(fileName);
		}

		protected override void OnClose()
		{
			// The pane is closed first and the control second, so the control's Close runs after
			// the pane's own close handling.
			base.OnClose();
			Control.Close();
		}
	}
}
