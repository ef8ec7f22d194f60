// Stands for the IDE's text buffer (IVsTextLines), the document data of a text editor: the text of
// one file (its name taken case-insensitively, as the IDE's are), read when the editor opens it. Its lines are read and replaced; each replacement is
// told to the sinks advised on its IVsTextLinesEvents connection point and leaves the buffer
// changed, and saving it (IVsPersistDocData.SaveDocData) writes the text back to the file. It has
// no markers, undo or language service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Ole = Microsoft.VisualStudio.OLE.Interop;

namespace IdeHost
{
    public class TextBuffer : IVsTextLines, IVsPersistDocData, Ole.IConnectionPointContainer, Ole.IConnectionPoint
    {
        readonly string _Path;
        readonly Dictionary<uint, IVsTextLinesEvents> _Sinks = new Dictionary<uint, IVsTextLinesEvents>();
        uint _NextSink = 1;
        string _Text;
        bool _Changed;
        Guid _LanguageService;

        public TextBuffer(string path)
        {
            // The text is read from disk as soon as the buffer is built, and LoadDocData is not
            // implemented. In the IDE, a buffer starts empty and is filled by LoadDocData. A file
            // that does not exist gives empty text here.
            _Path = Locate(path);
            _Text = File.Exists(_Path) ? File.ReadAllText(_Path) : "";
        }

        // The IDE's file names are case-insensitive (packages may key a document by its lower-case
        // path); here the file is found whatever the case of its path's parts.
        static string Locate(string path)
        {
            if (File.Exists(path) || !Path.IsPathRooted(path))
                return path;
            string found = Path.GetPathRoot(path);
            foreach (string part in path.Substring(found.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                found = Directory.Exists(found) ? Directory.EnumerateFileSystemEntries(found).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) : null;
                if (found == null)
                    return path;
            }
            return found;
        }

        // Where each line starts; a line ends before its "\n", and before the "\r" of a "\r\n".
        List<int> LineStarts()
        {
            // Only "\n" starts a new line here, and a lone "\r" stays inside its line, whereas the
            // IDE's buffer also breaks lines at a lone "\r". ReplaceLines counts new lines the
            // same way.
            var starts = new List<int> { 0 };
            for (int i = 0; i < _Text.Length; i++)
                if (_Text[i] == '\n')
                    starts.Add(i + 1);
            return starts;
        }

        int LengthOf(List<int> starts, int line)
        {
            if (line + 1 == starts.Count)
                return _Text.Length - starts[line];
            int end = starts[line + 1] - 1;
            return (end > starts[line] && _Text[end - 1] == '\r' ? end - 1 : end) - starts[line];
        }

        // The offset of a position; -1 for one outside the text.
        int Offset(int line, int index)
        {
            var starts = LineStarts();
            return line < 0 || line >= starts.Count || index < 0 || index > LengthOf(starts, line) ? -1 : starts[line] + index;
        }

        public int GetLineCount(out int piLineCount)
        {
            piLineCount = LineStarts().Count;
            return VSConstants.S_OK;
        }

        public int GetLengthOfLine(int iLine, out int piLength)
        {
            var starts = LineStarts();
            piLength = iLine >= 0 && iLine < starts.Count ? LengthOf(starts, iLine) : 0;
            return iLine >= 0 && iLine < starts.Count ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int GetLastLineIndex(out int piLine, out int piIndex)
        {
            var starts = LineStarts();
            piLine = starts.Count - 1;
            piIndex = LengthOf(starts, piLine);
            return VSConstants.S_OK;
        }

        public int GetSize(out int piLength)
        {
            piLength = _Text.Length;
            return VSConstants.S_OK;
        }

        public int GetLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string pbstrBuf)
        {
            int start = Offset(iStartLine, iStartIndex), end = Offset(iEndLine, iEndIndex);
            pbstrBuf = start < 0 || end < start ? null : _Text.Substring(start, end - start);
            return pbstrBuf == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        public int ReplaceLines(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IntPtr pszText, int iNewLen, TextSpan[] pChangedSpan)
        {
            string text = iNewLen > 0 ? Marshal.PtrToStringUni(pszText, iNewLen) : "";
            int start = Offset(iStartLine, iStartIndex), end = Offset(iEndLine, iEndIndex);
            if (start < 0 || end < start)
                return VSConstants.E_INVALIDARG;
            _Text = _Text.Remove(start, end - start).Insert(start, text);
            _Changed = true;
            int breaks = text.Count(c => c == '\n');
            var change = new TextLineChange
            {
                iStartLine = iStartLine,
                iStartIndex = iStartIndex,
                iOldEndLine = iEndLine,
                iOldEndIndex = iEndIndex,
                iNewEndLine = iStartLine + breaks,
                iNewEndIndex = breaks == 0 ? iStartIndex + text.Length : text.Length - text.LastIndexOf('\n') - 1,
            };
            if (pChangedSpan != null && pChangedSpan.Length > 0)
                pChangedSpan[0] = new TextSpan { iStartLine = iStartLine, iStartIndex = iStartIndex, iEndLine = change.iNewEndLine, iEndIndex = change.iNewEndIndex };
            foreach (var sink in _Sinks.Values.ToArray())
                sink.OnChangeLineText(new[] { change }, 1);
            return VSConstants.S_OK;
        }

        public int InitializeContent(string pszText, int iLength)
        {
            _Text = pszText?.Substring(0, iLength) ?? "";
            return VSConstants.S_OK;
        }

        public int GetLanguageServiceID(out Guid pguidLangService)
        {
            pguidLangService = _LanguageService;
            return VSConstants.S_OK;
        }

        public int SetLanguageServiceID(ref Guid guidLangService)
        {
            _LanguageService = guidLangService;
            return VSConstants.S_OK;
        }

        public int IsDocDataDirty(out int pfDirty)
        {
            pfDirty = _Changed ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
        {
            // dwSave is ignored, so Save As and Save Copy As write to the same path with no
            // prompt. The text is always written as UTF-8 without a byte-order mark, whereas the
            // IDE keeps the encoding the file had.
            File.WriteAllText(_Path, _Text, new UTF8Encoding(false));
            _Changed = false;
            pbstrMkDocumentNew = _Path;
            pfSaveCanceled = 0;
            return VSConstants.S_OK;
        }

        // The one connection point: the sinks of the text's changes.
        public void FindConnectionPoint(ref Guid riid, out Ole.IConnectionPoint ppCP)
        {
            // Only IVsTextLinesEvents is offered. The IDE's buffer also has connection points for
            // other events, such as IVsTextBufferDataEvents.
            if (riid != typeof(IVsTextLinesEvents).GUID)
                throw new COMException("the text buffer has no connection point " + riid, unchecked((int)0x80040200));
            ppCP = this;
        }

        public void GetConnectionInterface(out Guid pIID) { pIID = typeof(IVsTextLinesEvents).GUID; }
        public void GetConnectionPointContainer(out Ole.IConnectionPointContainer ppCPC) { ppCPC = this; }

        public void Advise(object pUnkSink, out uint pdwCookie)
        {
            pdwCookie = _NextSink++;
            _Sinks[pdwCookie] = (IVsTextLinesEvents)pUnkSink;
        }

        /// <summary>
        /// An unknown cookie is ignored without an error here, whereas UnadviseTextLinesEvents
        /// below gives E_INVALIDARG for one.
        /// </summary>
        public void Unadvise(uint dwCookie) { _Sinks.Remove(dwCookie); }

        public int AdviseTextLinesEvents(IVsTextLinesEvents pSink, out uint pdwCookie)
        {
            Advise(pSink, out pdwCookie);
            return VSConstants.S_OK;
        }

        public int UnadviseTextLinesEvents(uint dwCookie) => _Sinks.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;

        // What the package does not ask of a text buffer: locks, state flags, positions, undo,
        // markers, line data, edit points and the document data's other calls.
        public void EnumConnectionPoints(out Ole.IEnumConnectionPoints ppEnum) { throw new NotSupportedException(nameof(EnumConnectionPoints)); }
        public void EnumConnections(out Ole.IEnumConnections ppEnum) { throw new NotSupportedException(nameof(EnumConnections)); }
        /// <summary>
        /// Each of these gives E_NOTIMPL with null or zero outputs, and the two connection-point
        /// enumerations throw NotSupportedException. The IDE's buffer implements them all, so, for
        /// example, GetStateFlags never reports a read-only buffer here and no position-to-line
        /// conversion is available.
        /// </summary>
        public int LockBuffer() => VSConstants.E_NOTIMPL;
        public int UnlockBuffer() => VSConstants.E_NOTIMPL;
        public int GetStateFlags(out uint pdwReadOnlyFlags) { pdwReadOnlyFlags = 0; return VSConstants.E_NOTIMPL; }
        public int SetStateFlags(uint dwReadOnlyFlags) => VSConstants.E_NOTIMPL;
        public int GetPositionOfLine(int iLine, out int piPosition) { piPosition = 0; return VSConstants.E_NOTIMPL; }
        public int GetPositionOfLineIndex(int iLine, int iIndex, out int piPosition) { piPosition = 0; return VSConstants.E_NOTIMPL; }
        public int GetLineIndexOfPosition(int iPosition, out int piLine, out int piColumn) { piLine = piColumn = 0; return VSConstants.E_NOTIMPL; }
        public int GetUndoManager(out Ole.IOleUndoManager ppUndoManager) { ppUndoManager = null; return VSConstants.E_NOTIMPL; }
        public int Reserved1() => VSConstants.E_NOTIMPL;
        public int Reserved2() => VSConstants.E_NOTIMPL;
        public int Reserved3() => VSConstants.E_NOTIMPL;
        public int Reserved4() => VSConstants.E_NOTIMPL;
        public int Reload(int fUndoable) => VSConstants.E_NOTIMPL;
        public int LockBufferEx(uint dwFlags) => VSConstants.E_NOTIMPL;
        public int UnlockBufferEx(uint dwFlags) => VSConstants.E_NOTIMPL;
        public int Reserved5() => VSConstants.E_NOTIMPL;
        public int Reserved6() => VSConstants.E_NOTIMPL;
        public int Reserved7() => VSConstants.E_NOTIMPL;
        public int Reserved8() => VSConstants.E_NOTIMPL;
        public int Reserved9() => VSConstants.E_NOTIMPL;
        public int Reserved10() => VSConstants.E_NOTIMPL;
        public int GetMarkerData(int iTopLine, int iBottomLine, MARKERDATA[] pMarkerData) => VSConstants.E_NOTIMPL;
        public int ReleaseMarkerData(MARKERDATA[] pMarkerData) => VSConstants.E_NOTIMPL;
        public int GetLineData(int iLine, LINEDATA[] pLineData, MARKERDATA[] pMarkerData) => VSConstants.E_NOTIMPL;
        public int ReleaseLineData(LINEDATA[] pLineData) => VSConstants.E_NOTIMPL;
        public int CopyLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IntPtr pszBuf, ref int pcchBuf) => VSConstants.E_NOTIMPL;
        public int CanReplaceLines(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, int iNewLen) => VSConstants.E_NOTIMPL;
        public int CreateLineMarker(int iMarkerType, int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IVsTextMarkerClient pClient, IVsTextLineMarker[] ppMarker) => VSConstants.E_NOTIMPL;
        public int EnumMarkers(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, int iMarkerType, uint dwFlags, out IVsEnumLineMarkers ppEnum) { ppEnum = null; return VSConstants.E_NOTIMPL; }
        public int FindMarkerByLineIndex(int iMarkerType, int iStartingLine, int iStartingIndex, uint dwFlags, out IVsTextLineMarker ppMarker) { ppMarker = null; return VSConstants.E_NOTIMPL; }
        public int GetPairExtents(TextSpan[] pSpanIn, TextSpan[] pSpanOut) => VSConstants.E_NOTIMPL;
        public int ReloadLines(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IntPtr pszText, int iNewLen, TextSpan[] pChangedSpan) => VSConstants.E_NOTIMPL;
        public int IVsTextLinesReserved1(int iLine, LINEDATA[] pLineData, int fAttributes) => VSConstants.E_NOTIMPL;
        public int GetLineDataEx(uint dwFlags, int iLine, int iStartIndex, int iEndIndex, LINEDATAEX[] pLineData, MARKERDATA[] pMarkerData) => VSConstants.E_NOTIMPL;
        public int ReleaseLineDataEx(LINEDATAEX[] pLineData) => VSConstants.E_NOTIMPL;
        public int CreateEditPoint(int iLine, int iIndex, out object ppEditPoint) { ppEditPoint = null; return VSConstants.E_NOTIMPL; }
        public int ReplaceLinesEx(uint dwFlags, int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IntPtr pszText, int iNewLen, TextSpan[] pChangedSpan) => VSConstants.E_NOTIMPL;
        public int CreateTextPoint(int iLine, int iIndex, out object ppTextPoint) { ppTextPoint = null; return VSConstants.E_NOTIMPL; }
        public int GetGuidEditorType(out Guid pClassID) { pClassID = Guid.Empty; return VSConstants.E_NOTIMPL; }
        public int SetUntitledDocPath(string pszDocDataPath) => VSConstants.E_NOTIMPL;
        public int LoadDocData(string pszMkDocument) => VSConstants.E_NOTIMPL;
        public int Close() => VSConstants.E_NOTIMPL;
        public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew) => VSConstants.E_NOTIMPL;
        public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew) => VSConstants.E_NOTIMPL;
        public int IsDocDataReloadable(out int pfReloadable) { pfReloadable = 0; return VSConstants.E_NOTIMPL; }
        public int ReloadDocData(uint grfFlags) => VSConstants.E_NOTIMPL;
    }
}
