// Stands for the IDE's UI shell (SVsUIShell) as far as a project's load asks of it: the host shows
// no windows, so it has no tool window to find (the project then shows no load status bar in the
// solution's tool window).
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeHost
{
    public class UIShell : IVsUIShell
    {
        /// <summary>
        /// Fails for every slot and flag, even FTW_fForceCreate, with which the IDE creates the
        /// tool window it cannot find.
        /// </summary>
        public int FindToolWindow(uint grfFTW, ref Guid rguidPersistenceSlot, out IVsWindowFrame ppWindowFrame)
        {
            ppWindowFrame = null;
            return VSConstants.E_FAIL;
        }

        // What a project's load does not ask of the UI shell; the host has no windows or dialogs.
        public int GetToolWindowEnum(out IEnumWindowFrames ppenum) { ppenum = null; return VSConstants.E_NOTIMPL; }
        /// <summary>
        /// Each of these gives E_NOTIMPL with null or zero outputs. ShowMessageBox, for example,
        /// shows nothing and reports a result of 0, where the IDE returns the button that was
        /// pressed, and GetDialogOwnerHwnd gives no window.
        /// </summary>
        public int GetDocumentWindowEnum(out IEnumWindowFrames ppenum) { ppenum = null; return VSConstants.E_NOTIMPL; }
        public int FindToolWindowEx(uint grfFTW, ref Guid rguidPersistenceSlot, uint dwToolWinId, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int CreateToolWindow(uint grfCTW, uint dwToolWindowId, object punkTool, ref Guid rclsidTool, ref Guid rguidPersistenceSlot, ref Guid rguidAutoActivate, Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp, string pszCaption, int[] pfDefaultPosition, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int CreateDocumentWindow(uint grfCDW, string pszMkDocument, IVsUIHierarchy pUIH, uint itemid, IntPtr punkDocView, IntPtr punkDocData, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidCmdUI, Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp, string pszOwnerCaption, string pszEditorCaption, int[] pfDefaultPosition, out IVsWindowFrame ppWindowFrame) { ppWindowFrame = null; return VSConstants.E_NOTIMPL; }
        public int SetErrorInfo(int hr, string pszDescription, uint dwReserved, string pszHelpKeyword, string pszSource) => VSConstants.E_NOTIMPL;
        public int ReportErrorInfo(int hr) => VSConstants.E_NOTIMPL;
        public int GetErrorInfo(out string pbstrErrText) { pbstrErrText = null; return VSConstants.E_NOTIMPL; }
        public int ShowMessageBox(uint dwCompRole, ref Guid rclsidComp, string pszTitle, string pszText, string pszHelpFile, uint dwHelpContextID, OLEMSGBUTTON msgbtn, OLEMSGDEFBUTTON msgdefbtn, OLEMSGICON msgicon, int fSysAlert, out int pnResult) { pnResult = 0; return VSConstants.E_NOTIMPL; }
        public int GetAppName(out string pbstrAppName) { pbstrAppName = null; return VSConstants.E_NOTIMPL; }
        public int GetDialogOwnerHwnd(out IntPtr phwnd) { phwnd = IntPtr.Zero; return VSConstants.E_NOTIMPL; }
        public int EnableModeless(int fEnable) => VSConstants.E_NOTIMPL;
        public int CenterDialogOnWindow(IntPtr hwndDialog, IntPtr hwndParent) => VSConstants.E_NOTIMPL;
        public int GetDirectoryViaBrowseDlg(VSBROWSEINFOW[] pBrowse) => VSConstants.E_NOTIMPL;
        public int GetOpenFileNameViaDlg(VSOPENFILENAMEW[] pOpenFileName) => VSConstants.E_NOTIMPL;
        public int GetSaveFileNameViaDlg(VSSAVEFILENAMEW[] pSaveFileName) => VSConstants.E_NOTIMPL;
        public int GetURLViaDlg(string pszDlgTitle, string pszStaticLabel, string pszHelpTopic, out string pbstrURL) { pbstrURL = null; return VSConstants.E_NOTIMPL; }
        public int GetVSSysColor(VSSYSCOLOR dwSysColIndex, out uint pdwRGBval) { pdwRGBval = 0; return VSConstants.E_NOTIMPL; }
        public int OnModeChange(DBGMODE dbgmodeNew) => VSConstants.E_NOTIMPL;
        public int PostExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, ref object pvaIn) => VSConstants.E_NOTIMPL;
        public int PostSetFocusMenuCommand(ref Guid pguidCmdGroup, uint nCmdID) => VSConstants.E_NOTIMPL;
        public int RefreshPropertyBrowser(int dispid) => VSConstants.E_NOTIMPL;
        public int SaveDocDataToFile(VSSAVEFLAGS grfSave, object pPersistFile, string pszUntitledPath, out string pbstrDocumentNew, out int pfCanceled) { pbstrDocumentNew = null; pfCanceled = 0; return VSConstants.E_NOTIMPL; }
        public int SetForegroundWindow() => VSConstants.E_NOTIMPL;
        public int SetMRUComboText(ref Guid pguidCmdGroup, uint dwCmdID, string lpszText, int bAddToList) => VSConstants.E_NOTIMPL;
        public int SetMRUComboTextW(Guid[] pguidCmdGroup, uint dwCmdID, string pwszText, int bAddToList) => VSConstants.E_NOTIMPL;
        public int SetToolbarVisibleInFullScreen(Guid[] pguidCmdGroup, uint dwToolbarId, int fVisibleInFullScreen) => VSConstants.E_NOTIMPL;
        public int SetWaitCursor() => VSConstants.E_NOTIMPL;
        public int SetupToolbar(IntPtr hwnd, IVsToolWindowToolbar ptwt, out IVsToolWindowToolbarHost pptwth) { pptwth = null; return VSConstants.E_NOTIMPL; }
        public int ShowContextMenu(uint dwCompRole, ref Guid rclsidActive, int nMenuId, POINTS[] pos, Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget pCmdTrgtActive) => VSConstants.E_NOTIMPL;
        public int TranslateAcceleratorAsACmd(Microsoft.VisualStudio.OLE.Interop.MSG[] pMsg) => VSConstants.E_NOTIMPL;
        public int UpdateCommandUI(int fImmediateUpdate) => VSConstants.E_NOTIMPL;
        public int UpdateDocDataIsDirtyFeedback(uint docCookie, int fDirty) => VSConstants.E_NOTIMPL;
        public int AddNewBFNavigationItem(IVsWindowFrame pWindowFrame, string bstrData, object punk, int fReplaceCurrent) => VSConstants.E_NOTIMPL;
        public int GetCurrentBFNavigationItem(out IVsWindowFrame ppWindowFrame, out string pbstrData, out object ppunk) { ppWindowFrame = null; pbstrData = null; ppunk = null; return VSConstants.E_NOTIMPL; }
        public int GetNextBFNavigationItem(out IVsWindowFrame ppWindowFrame, out string pbstrData, out object ppunk) { ppWindowFrame = null; pbstrData = null; ppunk = null; return VSConstants.E_NOTIMPL; }
        public int GetPreviousBFNavigationItem(out IVsWindowFrame ppWindowFrame, out string pbstrData, out object ppunk) { ppWindowFrame = null; pbstrData = null; ppunk = null; return VSConstants.E_NOTIMPL; }
        public int RemoveAdjacentBFNavigationItem(RemoveBFDirection rdDir) => VSConstants.E_NOTIMPL;
        public int RemoveCurrentNavigationDupes(RemoveBFDirection rdDir) => VSConstants.E_NOTIMPL;
    }
}
