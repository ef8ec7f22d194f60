/*
 * Opens remote source files in a standard code window by editing a local temporary copy.
 * CreateEditorInstance gets the remote access manager from the root of the project hierarchy and
 * wraps a new text buffer in a DocumentDataProxy. It then attaches that buffer to a new code
 * window. When the document is loaded, the proxy downloads the remote file into a temporary file
 * and loads it into the buffer. When the buffer is dirty, a save writes the temporary file and
 * then uploads it back to the remote path. SetSite must be called before CreateEditorInstance,
 * because the local registry is taken from the service provider it stores. The static
 * CreateInstance helpers build COM objects from a class ID and release the extra interface pointer
 * they receive.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace VisualGDB.Editors
{
	/// <summary>
	/// Editor Factory used to edit remote files via a local temporary copy
	/// </summary>
	[Guid("FCA54544-FA6E-4138-A1C2-77D5C859D2DF")]
    class RemoteSourceFileEditorFactory : ComHelperBase, IVsEditorFactory
    {
        private Microsoft.VisualStudio.Shell.ServiceProvider _ServiceProvider;
        private Microsoft.VisualStudio.OLE.Interop.IServiceProvider _Site;
        private readonly VSPackage.VisualGDBPackageCommon _Package;

		public RemoteSourceFileEditorFactory(VSPackage.VisualGDBPackageCommon pkg)
        {
            _Package = pkg;
        }

        /// <summary>
        /// Document data for one remote file; it keeps the remote path and its temporary copy, and
        /// passes buffer work on to the wrapped text buffer.
        /// </summary>
        private class DocumentDataProxy : IVsPersistDocData, IVsTextBufferProvider
		{
			public readonly IVsTextLines Buffer;
            private IRemoteFileAccessManager _AccessMgr;
            private string _FileURL;
            private string _TemporaryFile;

            public DocumentDataProxy(IRemoteFileAccessManager mgr, IVsTextLines textBuffer)
            {
                _AccessMgr = mgr;
                Buffer = textBuffer;
            }
            public int GetGuidEditorType(out Guid pClassID)
            {
                if (Buffer is IVsPersistDocData e)
                    return e.GetGuidEditorType(out pClassID);
                pClassID = Guid.Empty;
                return VSConstants.E_NOTIMPL;
            }

            public int IsDocDataDirty(out int pfDirty)
            {
                return (Buffer as IVsPersistDocData).IsDocDataDirty(out pfDirty);
            }

            public int SetUntitledDocPath(string pszDocDataPath)
            {
                return VSConstants.E_NOTIMPL;
            }

            public int LoadDocData(string pszMkDocument)
            {
                try
                {
                    // The temporary name takes the remote document's extension, so the buffer
                    // loads a file with the same extension as the remote one.
                    _TemporaryFile = Path.ChangeExtension(ServiceLocator.GetTemporaryFileName(), FileEditorResolver.GetFileExtension(pszMkDocument));
                    _AccessMgr.DownloadFile(pszMkDocument, _TemporaryFile);
                    ErrorHandler.ThrowOnFailure((Buffer as IVsPersistDocData).LoadDocData(_TemporaryFile));
                    (Buffer as IVsDocDataFileChangeControl).IgnoreFileChanges(1);
                    Guid nonLocalPathGUID = typeof(IRemoteFileAccessManager).GUID;
                    (Buffer as IVsUserData).SetData(ref nonLocalPathGUID, pszMkDocument);
                    // The remote path is recorded only after download and load succeed; until then
                    // SaveDocData throws.
                    _FileURL = pszMkDocument;
                }
                catch (Exception e)
                {
                    ErrorReporter2.ReportException(e);
                    return VSConstants.E_FAIL;
                }
                return 0;
            }

            public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
            {
                if (_FileURL == null)
                    throw new Exception("Cannot save a document without a valid URL");
                pfSaveCanceled = 0;
                pbstrMkDocumentNew = null;

        		// A save request is ignored when the buffer is not dirty; if the dirty check
        		// itself fails, the save goes ahead.
        		if (ErrorHandler.Succeeded(IsDocDataDirty(out int dirty)) && (dirty == 0))
                    return VSConstants.S_OK;//Ignore save requests if the buffer is not dirty

                // A silent save writes the buffer to its current file, the temporary copy. The upload
                // runs only when this succeeds, so a failed write is never sent.
                int result = (Buffer as IVsPersistDocData).SaveDocData(VSSAVEFLAGS.VSSAVE_SilentSave, out string _, out pfSaveCanceled);
                if (ErrorHandler.Failed(result))
                    return result;

                _AccessMgr.UploadFile(_TemporaryFile, _FileURL);
                return VSConstants.S_OK;
            }

            public int Close()
            {
                try
                {
                    // The temporary file is deleted on a best-effort basis; any error is swallowed
                    // so the buffer is still closed.
                    if (_TemporaryFile != null && File.Exists(_TemporaryFile))
                        File.Delete(_TemporaryFile);
                }
                catch { }
                    
                (Buffer as IVsPersistDocData).Close();
                return VSConstants.S_OK;
            }

            public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
            {
                return VSConstants.S_OK;
            }

            public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
            {
                // Only a rename to the same remote path is accepted; any other target path returns
                // E_NOTIMPL.
                if (_FileURL == pszMkDocumentNew)
                    return VSConstants.S_OK;
                return VSConstants.E_NOTIMPL;
            }

            public int IsDocDataReloadable(out int pfReloadable)
            {
                // Reload is not offered: the flag is 0 and the call returns E_NOTIMPL.
                pfReloadable = 0;
                return VSConstants.E_NOTIMPL;
            }

            public int ReloadDocData(uint grfFlags)
            {
                return VSConstants.E_NOTIMPL;
            }

            public int GetTextBuffer(out IVsTextLines ppTextBuffer)
            {
                ppTextBuffer = Buffer;
                return VSConstants.S_OK;
            }

            public int SetTextBuffer(IVsTextLines pTextBuffer)
            {
                return VSConstants.E_NOTIMPL;
            }

            public int LockTextBuffer(int fLock)
            {
                return VSConstants.E_NOTIMPL;
            }

            internal void SetLanguageServiceID(Guid guid)
            {
                ErrorHandler.Failed(Buffer.SetLanguageServiceID(ref guid));
            }
        }

		//Create COM instances in a "safe" way
		public static object CreateInstance(ILocalRegistry localRegistry, Guid clsid)
		{
			// An empty class ID, or a failed CreateInstance call, yields null.
			if(clsid != Guid.Empty)
			{
				IntPtr punkResult;
				Guid guid = VSConstants.IID_IUnknown;
				// Creates an in-process instance and asks for IUnknown.
				if(ErrorHandler.Succeeded(localRegistry.CreateInstance(clsid, null, ref guid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out punkResult)))
				{
					try
					{
						return Marshal.GetObjectForIUnknown(punkResult);
					}
					finally
					{
						// The wrapper from GetObjectForIUnknown keeps its own reference, so the
						// pointer returned by CreateInstance is released in every case, including
						// when wrapping throws.
						Marshal.Release(punkResult);
					}
				}
			}

			return null;
		}

		public static _Iface CreateInstance<_Iface>(ILocalRegistry localRegistry, Guid clsid) where _Iface : class
		{
			if (clsid != Guid.Empty)
			{
				IntPtr punkResult;
				// Requests the interface IID of _Iface directly; if the wrapped object still
				// cannot be cast to _Iface, the result is null.
				Guid guid =  typeof(_Iface).GUID;
				if (ErrorHandler.Succeeded(localRegistry.CreateInstance(clsid, null, ref guid, (uint)CLSCTX.CLSCTX_INPROC_SERVER, out punkResult)))
				{
					try
					{
						object res = Marshal.GetObjectForIUnknown(punkResult);
						return res as _Iface;
					}
					finally
					{
						Marshal.Release(punkResult);
					}
				}
			}

			return default(_Iface);
		}

		public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier,
			uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption,
			out Guid pguidCmdUI, out int pgrfCDW)
		{
            _Package.EnsureAddInIsInitialized(false);

            ppunkDocView = IntPtr.Zero;
			ppunkDocData = IntPtr.Zero;
			pbstrEditorCaption = String.Empty;
			pguidCmdUI = Guid.Empty;
			pgrfCDW = 0;

            DocumentDataProxy docData = null;
            if (punkDocDataExisting != IntPtr.Zero)
            {
                // An existing document data object is reused only when it is one of this factory's
                // own proxies; any other kind is refused as incompatible.
                docData = Marshal.GetObjectForIUnknown(punkDocDataExisting) as DocumentDataProxy;
                if (docData == null)
                    return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            }

			ILocalRegistry localRegistry = _ServiceProvider.GetService(typeof(SLocalRegistry)) as ILocalRegistry;

            if (docData == null)
            {
                // The hierarchy must be a HierarchyBase whose root is available; otherwise opening
                // fails with an exception rather than an HRESULT.
                var accessManager = (pvHier as HierarchyBase)?.HierarchyRoot;
                if (accessManager == null)
                    throw new Exception("RemoteSourceFileEditorFactory requires an instance of IRemoteFileAccessManager");

                IVsTextBuffer buffer = CreateInstance(localRegistry, typeof(VsTextBufferClass).GUID) as IVsTextBuffer;
                (buffer as IObjectWithSite)?.SetSite(_Site);
                docData = new DocumentDataProxy(accessManager, (IVsTextLines)buffer);
            }
			
			// A new code window is made for every request, even when existing document data is
			// reused.
			IVsCodeWindow codeWindow = CreateInstance(localRegistry, typeof(VsCodeWindowClass).GUID) as IVsCodeWindow;
			(codeWindow as IObjectWithSite)?.SetSite(_Site);

			ppunkDocView = Marshal.GetIUnknownForObject(codeWindow);			
			ppunkDocData = Marshal.GetIUnknownForObject(docData);
            // The view pointer is obtained before the buffer is attached; if SetBuffer fails, the
            // call throws instead of returning an error code.
            ErrorHandler.ThrowOnFailure(codeWindow.SetBuffer(docData.Buffer));
			// The standard text editor's command UI GUID is returned, so the code window uses that
			// command UI.
			pguidCmdUI = VSConstants.GUID_TextEditorFactory;
			return VSConstants.S_OK;
		}

		public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
		{
			_Site = psp;
			_ServiceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider(psp);
			return VSConstants.S_OK;
		}

		public int Close()
		{
			return VSConstants.S_OK;
		}

		public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
		{
            pbstrPhysicalView = null;
			// Every logical view is accepted and mapped to the default physical view.
			return VSConstants.S_OK;
		}
	}
}
