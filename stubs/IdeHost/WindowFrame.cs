// Stands for a document window of the IDE (IVsWindowFrame), as the open-document service makes it:
// the host shows no windows, so the frame holds its document's data and cookie, tells the running
// document table when it is first shown and when it closes, and gives up its lock on the document
// then.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class WindowFrame : IVsWindowFrame
    {
        readonly RunningDocumentTable _Table;
        readonly uint _Cookie;
        readonly object _DocData;
        bool _Shown, _Closed;

        public WindowFrame(RunningDocumentTable table, uint cookie, object docData)
        {
            _Table = table;
            _Cookie = cookie;
            _DocData = docData;
        }

        public bool IsClosed => _Closed;

        public int Show()
        {
            _Table.ShowWindow(_Cookie, this, !_Shown);
            _Shown = true;
            return VSConstants.S_OK;
        }

        public int ShowNoActivate() => Show();

        public int IsVisible() => _Shown && !_Closed ? VSConstants.S_OK : VSConstants.S_FALSE;

        public int CloseFrame(uint grfSaveOptions)
        {
            if (_Closed)
                return VSConstants.S_OK;
            _Closed = true;
            _Table.HideWindow(_Cookie, this);
            return _Table.UnlockDocument((uint)_VSRDTFLAGS.RDT_EditLock, _Cookie);
        }

        public int GetProperty(int propid, out object pvar)
        {
            if (propid == (int)__VSFPROPID.VSFPROPID_DocData)
                pvar = _DocData;
            else if (propid == (int)__VSFPROPID.VSFPROPID_DocCookie)
                pvar = _Cookie;
            else
                pvar = null;
            return pvar != null ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
        }

        // What the package does not ask of a document window here: placing, hiding and its other
        // properties.
        public int Hide() => VSConstants.E_NOTIMPL;
        public int SetFramePos(VSSETFRAMEPOS dwSFP, ref Guid rguidRelativeTo, int x, int y, int cx, int cy) => VSConstants.E_NOTIMPL;
        public int GetFramePos(VSSETFRAMEPOS[] pdwSFP, out Guid pguidRelativeTo, out int px, out int py, out int pcx, out int pcy) { pguidRelativeTo = Guid.Empty; px = py = pcx = pcy = 0; return VSConstants.E_NOTIMPL; }
        public int SetProperty(int propid, object var) => VSConstants.E_NOTIMPL;
        public int GetGuidProperty(int propid, out Guid pguid) { pguid = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int SetGuidProperty(int propid, ref Guid rguid) => VSConstants.E_NOTIMPL;
        public int QueryViewInterface(ref Guid riid, out IntPtr ppv) { ppv = IntPtr.Zero; return VSConstants.E_NOTIMPL; }
        public int IsOnScreen(out int pfOnScreen) { pfOnScreen = 0; return VSConstants.E_NOTIMPL; }
    }
}
