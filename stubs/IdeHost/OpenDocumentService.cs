// Stands for the IDE's open-document service (SVsUIShellOpenDocument) for text files: opening a
// file in its standard or a given editor takes the document from the running document table when
// it is open there, else reads the file into a text buffer (TextBuffer) and registers that in the
// table, edit-locked, under the hierarchy and item that open it; either way it gives the
// document's window (WindowFrame), one a document while it is open.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Ole = Microsoft.VisualStudio.OLE.Interop;

namespace IdeHost
{
    public class OpenDocumentService : IVsUIShellOpenDocument
    {
        readonly RunningDocumentTable _Table;
        readonly Dictionary<uint, WindowFrame> _Windows = new Dictionary<uint, WindowFrame>();

        public OpenDocumentService(RunningDocumentTable table)
        {
            _Table = table;
        }

        WindowFrame Open(string path, IVsUIHierarchy hierarchy, uint item)
        {
            IVsHierarchy owner;
            uint ownerItem, cookie;
            IntPtr data;
            object docData = null;
            ErrorHandler.ThrowOnFailure(_Table.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_EditLock, path, out owner, out ownerItem, out data, out cookie));
            if (data != IntPtr.Zero)
            {
                docData = Marshal.GetObjectForIUnknown(data);
                Marshal.Release(data);
            }
            if (cookie == 0)
            {
                docData = new TextBuffer(path);
                IntPtr unknown = Marshal.GetIUnknownForObject(docData);
                try
                {
                    ErrorHandler.ThrowOnFailure(_Table.RegisterAndLockDocument((uint)_VSRDTFLAGS.RDT_EditLock, path, hierarchy as IVsHierarchy, item, unknown, out cookie));
                }
                finally
                {
                    Marshal.Release(unknown);
                }
            }
            WindowFrame frame;
            if (_Windows.TryGetValue(cookie, out frame) && !frame.IsClosed)
                _Table.UnlockDocument((uint)_VSRDTFLAGS.RDT_EditLock, cookie);
            else
                _Windows[cookie] = frame = new WindowFrame(_Table, cookie, docData);
            return frame;
        }

        /// <summary>
        /// The open flags, logical view, caption, existing document data and service provider are
        /// ignored here. The IDE's service honours them, for instance by reusing
        /// punkDocDataExisting rather than reading the file.
        /// </summary>
        public int OpenStandardEditor(uint grfOpenStandard, string pszMkDocument, ref Guid rguidLogicalView, string pszOwnerCaption, IVsUIHierarchy pHier, uint itemid, IntPtr punkDocDataExisting, Ole.IServiceProvider psp, out IVsWindowFrame ppWindowFrame)
        {
            ppWindowFrame = Open(pszMkDocument, pHier, itemid);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The editor type and physical view are ignored as well, so every document opens in the
        /// same text window that OpenStandardEditor gives. The IDE instead creates the requested
        /// editor.
        /// </summary>
        public int OpenSpecificEditor(uint grfOpenSpecific, string pszMkDocument, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, string pszOwnerCaption, IVsUIHierarchy pHier, uint itemid, IntPtr punkDocDataExisting, Ole.IServiceProvider pSPHierContext, out IVsWindowFrame ppWindowFrame)
        {
            ppWindowFrame = Open(pszMkDocument, pHier, itemid);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// grfIDO and the logical view are ignored, so IDO_ActivateIfOpen never brings the window
        /// forward here as it does in the IDE. A document counts as open only while this service's
        /// own frame for it is still open.
        /// </summary>
        public int IsDocumentOpen(IVsUIHierarchy pHierCaller, uint itemidCaller, string pszMkDocument, ref Guid rguidLogicalView, uint grfIDO, out IVsUIHierarchy ppHierOpen, uint[] pitemidOpen, out IVsWindowFrame ppWindowFrame, out int pfOpen)
        {
            IVsHierarchy owner;
            uint item, cookie;
            IntPtr data;
            _Table.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, pszMkDocument, out owner, out item, out data, out cookie);
            if (data != IntPtr.Zero)
                Marshal.Release(data);
            WindowFrame frame;
            pfOpen = cookie != 0 && _Windows.TryGetValue(cookie, out frame) && !frame.IsClosed ? 1 : 0;
            ppWindowFrame = pfOpen != 0 ? _Windows[cookie] : null;
            ppHierOpen = pfOpen != 0 ? owner as IVsUIHierarchy : null;
            if (pitemidOpen != null && pitemidOpen.Length > 0)
                pitemidOpen[0] = pfOpen != 0 ? item : VSConstants.VSITEMID_NIL;
            return VSConstants.S_OK;
        }

        // What the package does not ask of the service here: projects' documents, previewers and
        // editor factories.
        public int IsDocumentInAProject(string pszMkDocument, out IVsUIHierarchy ppUIH, out uint pitemid, out Ole.IServiceProvider ppSP, out int pDocInProj) { ppUIH = null; pitemid = 0; ppSP = null; pDocInProj = 0; return VSConstants.E_NOTIMPL; }
        public int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out Ole.IServiceProvider ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame) { ppSP = null; ppHier = null; pitemid = 0; ppWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int OpenStandardPreviewer(uint ospOpenDocPreviewer, string pszURL, VSPREVIEWRESOLUTION resolution, uint dwReserved) => VSConstants.E_NOTIMPL;
        public int GetStandardEditorFactory(uint dwReserved, ref Guid pguidEditorType, string pszMkDocument, ref Guid rguidLogicalView, out string pbstrPhysicalView, out IVsEditorFactory ppEF) { pbstrPhysicalView = null; ppEF = null; return VSConstants.E_NOTIMPL; }
        public int MapLogicalView(ref Guid rguidEditorType, ref Guid rguidLogicalView, out string pbstrPhysicalView) { pbstrPhysicalView = null; return VSConstants.E_NOTIMPL; }
        public int InitializeEditorInstance(uint grfIEI, IntPtr punkDocView, IntPtr punkDocData, string pszMkDocument, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, string pszOwnerCaption, string pszEditorCaption, IVsUIHierarchy pHier, uint itemid, IntPtr punkDocDataExisting, Ole.IServiceProvider pSPHierContext, ref Guid rguidCmdUI, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int IsSpecificDocumentViewOpen(IVsUIHierarchy pHierCaller, uint itemidCaller, string pszMkDocument, ref Guid rguidEditorType, string pszPhysicalView, uint grfIDO, out IVsUIHierarchy ppHierOpen, out uint pitemidOpen, out IVsWindowFrame ppWindowFrame, out int pfOpen) { ppHierOpen = null; pitemidOpen = 0; ppWindowFrame = null; pfOpen = 0; return VSConstants.E_NOTIMPL; }
        public int OpenDocumentViaProjectWithSpecific(string pszMkDocument, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, out Ole.IServiceProvider ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame) { ppSP = null; ppHier = null; pitemid = 0; ppWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int OpenCopyOfStandardEditor(IVsWindowFrame pWindowFrame, ref Guid rguidLogicalView, out IVsWindowFrame ppNewWindowFrame) { ppNewWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int GetFirstDefaultPreviewer(out string pbstrDefBrowserPath, out int pfIsInternalBrowser, out int pfIsSystemBrowser) { pbstrDefBrowserPath = null; pfIsInternalBrowser = pfIsSystemBrowser = 0; return VSConstants.E_NOTIMPL; }
        public int SearchProjectsForRelativePath(uint grfRPS, string pszRelPath, string[] pbstrAbsPath) => VSConstants.E_NOTIMPL;
        public int AddStandardPreviewer(string pszExePath, string pszDisplayName, int fUseDDE, string pszDDEService, string pszDDETopicOpenURL, string pszDDEItemOpenURL, string pszDDETopicActivate, string pszDDEItemActivate, uint aspAddPreviewerFlags) => VSConstants.E_NOTIMPL;
    }
}
