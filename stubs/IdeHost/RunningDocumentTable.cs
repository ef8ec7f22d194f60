// Stands for the IDE's running document table (SVsRunningDocumentTable): the documents open in the
// IDE, each under a cookie with its moniker (path), owning hierarchy and item, document data and
// read and edit lock counts. The IDE's document windows register and release their documents here
// (the host's open-document service, for text files), and tell when they are shown and hidden;
// packages find, lock, rename and save them and advise sinks, which the table tells of first
// locks, last unlocks, renames, saves and the windows shown and hidden.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class RunningDocumentTable : IVsRunningDocumentTable
    {
        class Document
        {
            public string Moniker;
            public IVsHierarchy Hierarchy;
            public uint ItemId;
            public object Data;
            public uint Flags, ReadLocks, EditLocks;
        }

        const uint LockTypes = (uint)(_VSRDTFLAGS.RDT_ReadLock | _VSRDTFLAGS.RDT_EditLock);
        readonly Dictionary<uint, Document> _Documents = new Dictionary<uint, Document>();
        readonly Dictionary<uint, IVsRunningDocTableEvents> _Sinks = new Dictionary<uint, IVsRunningDocTableEvents>();
        uint _NextCookie = 1, _NextSink = 1;

        uint CookieOf(string moniker) => _Documents.FirstOrDefault(d => string.Equals(d.Value.Moniker, moniker, StringComparison.OrdinalIgnoreCase)).Key;

        void Notify(Action<IVsRunningDocTableEvents> call)
        {
            foreach (var sink in _Sinks.Values.ToArray())
                call(sink);
        }

        // Adds the locks of grfRDTLockType; the first lock of a kind is told to the sinks.
        void Lock(uint cookie, uint grfRDTLockType)
        {
            var document = _Documents[cookie];
            bool first = false;
            if ((grfRDTLockType & (uint)_VSRDTFLAGS.RDT_ReadLock) != 0)
                first |= document.ReadLocks++ == 0;
            if ((grfRDTLockType & (uint)_VSRDTFLAGS.RDT_EditLock) != 0)
                first |= document.EditLocks++ == 0;
            if (first)
                Notify(s => s.OnAfterFirstDocumentLock(cookie, grfRDTLockType & LockTypes, document.ReadLocks, document.EditLocks));
        }

        public int RegisterAndLockDocument(uint grfRDTLockType, string pszMkDocument, IVsHierarchy pHier, uint itemid, IntPtr punkDocData, out uint pdwCookie)
        {
            pdwCookie = CookieOf(pszMkDocument);
            if (pdwCookie == 0)
            {
                pdwCookie = _NextCookie++;
                _Documents[pdwCookie] = new Document
                {
                    Moniker = pszMkDocument,
                    Hierarchy = pHier,
                    ItemId = itemid,
                    Data = punkDocData == IntPtr.Zero ? null : Marshal.GetObjectForIUnknown(punkDocData),
                    Flags = grfRDTLockType & ~LockTypes,
                };
            }
            Lock(pdwCookie, grfRDTLockType);
            return VSConstants.S_OK;
        }

        // A document leaves the table when its last lock is released.
        public int UnlockDocument(uint grfRDTLockType, uint dwCookie)
        {
            Document document;
            if (!_Documents.TryGetValue(dwCookie, out document))
                return VSConstants.E_INVALIDARG;
            if ((grfRDTLockType & (uint)_VSRDTFLAGS.RDT_ReadLock) != 0 && document.ReadLocks > 0)
                document.ReadLocks--;
            if ((grfRDTLockType & (uint)_VSRDTFLAGS.RDT_EditLock) != 0 && document.EditLocks > 0)
                document.EditLocks--;
            if (document.ReadLocks + document.EditLocks == 0)
            {
                Notify(s => s.OnBeforeLastDocumentUnlock(dwCookie, grfRDTLockType & LockTypes, 0, 0));
                _Documents.Remove(dwCookie);
            }
            return VSConstants.S_OK;
        }

        public int FindAndLockDocument(uint dwRDTLockType, string pszMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData, out uint pdwCookie)
        {
            ppHier = null;
            pitemid = VSConstants.VSITEMID_NIL;
            ppunkDocData = IntPtr.Zero;
            pdwCookie = CookieOf(pszMkDocument);
            if (pdwCookie == 0)
                return VSConstants.S_FALSE;
            var document = _Documents[pdwCookie];
            Lock(pdwCookie, dwRDTLockType);
            ppHier = document.Hierarchy;
            pitemid = document.ItemId;
            if (document.Data != null)
                ppunkDocData = Marshal.GetIUnknownForObject(document.Data);
            return VSConstants.S_OK;
        }

        public int GetDocumentInfo(uint docCookie, out uint pgrfRDTFlags, out uint pdwReadLocks, out uint pdwEditLocks, out string pbstrMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData)
        {
            Document document;
            if (!_Documents.TryGetValue(docCookie, out document))
            {
                pgrfRDTFlags = pdwReadLocks = pdwEditLocks = 0;
                pbstrMkDocument = null;
                ppHier = null;
                pitemid = VSConstants.VSITEMID_NIL;
                ppunkDocData = IntPtr.Zero;
                return VSConstants.E_INVALIDARG;
            }
            pgrfRDTFlags = document.Flags;
            pdwReadLocks = document.ReadLocks;
            pdwEditLocks = document.EditLocks;
            pbstrMkDocument = document.Moniker;
            ppHier = document.Hierarchy;
            pitemid = document.ItemId;
            ppunkDocData = document.Data == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(document.Data);
            return VSConstants.S_OK;
        }

        // Gives the document a new moniker and, when pHier is given, a new owning hierarchy and item.
        public int RenameDocument(string pszMkDocumentOld, string pszMkDocumentNew, IntPtr pHier, uint itemidNew)
        {
            uint cookie = CookieOf(pszMkDocumentOld);
            if (cookie == 0)
                return VSConstants.E_INVALIDARG;
            var document = _Documents[cookie];
            uint changed = 0;
            if (document.Moniker != pszMkDocumentNew)
                changed |= (uint)__VSRDTATTRIB.RDTA_MkDocument;
            document.Moniker = pszMkDocumentNew;
            if (pHier != IntPtr.Zero)
            {
                var hierarchy = (IVsHierarchy)Marshal.GetObjectForIUnknown(pHier);
                if (hierarchy != document.Hierarchy)
                    changed |= (uint)__VSRDTATTRIB.RDTA_Hierarchy;
                if (itemidNew != document.ItemId)
                    changed |= (uint)__VSRDTATTRIB.RDTA_ItemID;
                document.Hierarchy = hierarchy;
                document.ItemId = itemidNew;
            }
            if (changed != 0)
                Notify(s => s.OnAfterAttributeChange(cookie, changed));
            return VSConstants.S_OK;
        }

        // Saves the document of the cookie, or else every document of the hierarchy (and item,
        // unless VSITEMID_ROOT or NIL), whose data says it is changed; each save is told to the sinks.
        public int SaveDocuments(uint grfSaveOpts, IVsHierarchy pHier, uint itemid, uint docCookie)
        {
            var cookies = _Documents.Where(d => docCookie != 0 && docCookie != VSConstants.VSCOOKIE_NIL ? d.Key == docCookie
                : d.Value.Hierarchy == pHier && (itemid == VSConstants.VSITEMID_ROOT || itemid == VSConstants.VSITEMID_NIL || d.Value.ItemId == itemid)).Select(d => d.Key).ToArray();
            foreach (uint cookie in cookies)
            {
                var data = _Documents[cookie].Data as IVsPersistDocData;
                int dirty;
                if (data == null || ErrorHandler.Failed(data.IsDocDataDirty(out dirty)) || dirty == 0)
                    continue;
                string newMoniker;
                int canceled;
                int hr = data.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out newMoniker, out canceled);
                if (ErrorHandler.Failed(hr))
                    return hr;
                if (canceled != 0)
                    return VSConstants.OLE_E_PROMPTSAVECANCELLED;
                Notify(s => s.OnAfterSave(cookie));
            }
            return VSConstants.S_OK;
        }

        // The document windows (WindowFrame) tell the table when they are shown and hidden; the
        // table tells its sinks.
        public void ShowWindow(uint cookie, IVsWindowFrame frame, bool first) => Notify(s => s.OnBeforeDocumentWindowShow(cookie, first ? 1 : 0, frame));

        public void HideWindow(uint cookie, IVsWindowFrame frame) => Notify(s => s.OnAfterDocumentWindowHide(cookie, frame));

        public int AdviseRunningDocTableEvents(IVsRunningDocTableEvents pSink, out uint pdwCookie)
        {
            pdwCookie = _NextSink++;
            _Sinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        public int UnadviseRunningDocTableEvents(uint dwCookie) => _Sinks.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;

        public int GetRunningDocumentsEnum(out IEnumRunningDocuments ppenum)
        {
            ppenum = new Cookies(_Documents.Keys.ToArray());
            return VSConstants.S_OK;
        }

        /// <summary>The cookies of the documents open when the enumeration was asked for.</summary>
        class Cookies : ArrayEnumerator<uint>, IEnumRunningDocuments
        {
            public Cookies(uint[] items) : base(items) { }

            public int Clone(out IEnumRunningDocuments ppenum)
            {
                ppenum = new Cookies(_Items) { _Next = _Next };
                return VSConstants.S_OK;
            }
        }

        // What the package does not ask of the table.
        public int LockDocument(uint grfRDTLockType, uint dwCookie) => VSConstants.E_NOTIMPL;
        public int NotifyDocumentChanged(uint dwCookie, uint grfDocChanged) => VSConstants.E_NOTIMPL;
        public int NotifyOnAfterSave(uint dwCookie) => VSConstants.E_NOTIMPL;
        public int NotifyOnBeforeSave(uint dwCookie) => VSConstants.E_NOTIMPL;
        public int RegisterDocumentLockHolder(uint grfRDLH, uint dwCookie, IVsDocumentLockHolder pLockHolder, out uint pdwLHCookie) { pdwLHCookie = 0; return VSConstants.E_NOTIMPL; }
        public int UnregisterDocumentLockHolder(uint dwLHCookie) => VSConstants.E_NOTIMPL;
        public int ModifyDocumentFlags(uint docCookie, uint grfFlags, int fSet) => VSConstants.E_NOTIMPL;
    }
}
