/*
 * Tracks documents of one project hierarchy in the Visual Studio running document table and opens,
 * renames, saves and closes them through it. The constructor subscribes this object to the table's
 * events. Window show and hide events keep a map from document cookie to entry for documents whose
 * hierarchy is the tracked project: an entry is added on first show and removed on hide. Path
 * lookups go through FindAndLockDocument with a DocDataHandle that is disposed on every exit path,
 * and Dispose ends the event subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VisualGDB.Editors;
using GalleRio.CppEngine;

public class DocumentTracker : IDisposable, IVsRunningDocTableEvents
{
    /// <summary>
    /// Running document table used for every lookup, rename, save and enumeration; the constructor
    /// throws if it cannot be obtained, so it is never null afterwards.
    /// </summary>
    private IVsRunningDocumentTable _table;
    /// <summary>
    /// Obtained with an "as" cast, so it is null if the shell does not provide the service;
    /// OpenDocument uses it without a check.
    /// </summary>
    private IVsUIShellOpenDocument _uiShellOpenDocument;
    private Microsoft.VisualStudio.OLE.Interop.IServiceProvider _oleServiceProvider;
    private readonly ServiceProvider _serviceProvider;
    private uint _tableCookie;
    private readonly ProjectHierarchy _project;
    /// <summary>
    /// Keyed by running document table cookie; holds only documents whose hierarchy is the same
    /// object as _project, as filtered in OnBeforeDocumentWindowShow.
    /// </summary>
    private Dictionary<uint, DocumentEntry> _docs = new Dictionary<uint, DocumentEntry>();

    public DocumentTracker(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, ProjectHierarchy project)
    {
        this._oleServiceProvider = serviceProvider;
        this._project = project;
        // The managed ServiceProvider wraps the OLE provider, so it must be built before the
        // GetService calls below.
        this._serviceProvider = new ServiceProvider(serviceProvider);
        this._table = this._serviceProvider.GetService(typeof (SVsRunningDocumentTable)) as IVsRunningDocumentTable;
        if (this._table == null)
            throw new NullReferenceException("Failed to get the running document table");
        // Once this call succeeds, table events can reach this object, and _tableCookie is the
        // value Dispose hands back to unsubscribe.
        this._table.AdviseRunningDocTableEvents(this, out this._tableCookie);
        this._uiShellOpenDocument = this._serviceProvider.GetService(typeof (SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
    }

    /// <summary>
    /// Returns a copied array, so callers can iterate it while window events add or remove entries
    /// in _docs.
    /// </summary>
    public DocumentEntry[] Documents => Enumerable.ToArray<DocumentEntry>((IEnumerable<DocumentEntry>) this._docs.Values);

    public void Dispose()
    {
        this._table.UnadviseRunningDocTableEvents(this._tableCookie);
        // After this line, a second Dispose call would pass uint.MaxValue to the table rather than
        // the real subscription cookie.
        this._tableCookie = uint.MaxValue;
    }

    public uint GetDocumentCookie(string path)
    {
        DocDataHandle lockedDocument = new DocDataHandle();
        try
        {
            uint pdwCookie;
            // Any failing HRESULT becomes an exception here, unlike TryGetDocumentCookie, which
            // turns failure into null.
            ErrorHandler.ThrowOnFailure(this._table.FindAndLockDocument(0U, path, out IVsHierarchy _, out uint _, out lockedDocument.Data, out pdwCookie));
            return pdwCookie;
        }
        finally
        {
            lockedDocument.Dispose();
        }
    }

    /// <summary>
    /// Attempts to return the document cookie corresponding to the specified file (see RDT docs for more info on the document cookie).
    /// </summary>
    /// <returns>Document cookie or null if the file is not open.</returns>
    public uint? TryGetDocumentCookie(string path)
    {
        uint? nullable;
        using (DocDataHandle lockedDocument = new DocDataHandle())
        {
            // Only a failing HRESULT yields null; a successful call returns whatever cookie the
            // table reports.
            if (ErrorHandler.Failed(this._table.FindAndLockDocument(0U, path, out IVsHierarchy _, out uint _, out lockedDocument.Data, out uint pdwCookie)))
                return new uint?();
            nullable = new uint?(pdwCookie);
        }
        return nullable;
    }

    /// <summary>
    /// Determines if a document cookie value is valid (i.e. document is currently open).
    /// </summary>
    /// <param name="path">Path to an existing file in the local file system.</param>
    public bool IsDocumentLocked(string path)
    {
        uint? documentCookie = this.TryGetDocumentCookie(path);
        uint num = 0;
        // A null cookie becomes 0 through GetValueOrDefault and so gives false. For example,
        // cookie 5 gives true, while cookie 0 or a path that is not open gives false.
        return documentCookie.GetValueOrDefault() > num && documentCookie.HasValue;
    }

    /// <summary>
    /// Simple, synchronous way to determine if the document is opened in VS and get the contents.
    /// </summary>
    public string GetDocumentText(DocumentRequest info)
    {
        using (DocDataHandle lockedDocument = new DocDataHandle())
        {
            ErrorHandler.ThrowOnFailure(this._table.FindAndLockDocument(0U, info.FilePath, out IVsHierarchy _, out uint _, out lockedDocument.Data, out uint _));
            // No document data means the file is not open in the editor, so there is no buffer to
            // read.
            if (lockedDocument.Data == IntPtr.Zero)
                return null;
            object docData = Marshal.GetObjectForIUnknown(lockedDocument.Data);
            IVsTextLines buffer = docData as IVsTextLines;
            // Document data is either the text buffer itself or a provider that hands out the
            // buffer; anything else leaves buffer null.
            if (buffer == null)
                (docData as IVsTextBufferProvider)?.GetTextBuffer(out buffer);
            if (buffer == null)
                return null;
            int pcLines;
            ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out pcLines));
            int piLength;
            ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(pcLines - 1, out piLength));
            string pbstrText;
            ErrorHandler.ThrowOnFailure(buffer.GetLineText(0, 0, pcLines - 1, piLength, out pbstrText));
            return pbstrText ?? throw new Exception("Failed to fetch contents for " + info.FilePath);
        }
    }

    public IVsWindowFrame OpenDocument(
        HierarchyItem task,
        DocumentRequest info,
        OpenDocumentMode editor = OpenDocumentMode.Activate,
        bool suppressNewDocumentStateContext = true,
        Guid logicalView = default(Guid),
        EditorOptions specialEditor = null)
    {
        IVsUIShellOpenDocument3 shellOpenDocument3 = this._uiShellOpenDocument as IVsUIShellOpenDocument3;
        IVsNewDocumentStateContext documentStateContext = null;
        // The non-short-circuit & evaluates both sides, but neither side has side effects. The
        // new-document state is set only when the shell supports IVsUIShellOpenDocument3 and the
        // caller asked for it; the finally block restores it.
        if (shellOpenDocument3 != null & suppressNewDocumentStateContext)
        {
            Guid reason = typeof (DocumentTracker).GUID;
            documentStateContext = shellOpenDocument3.SetNewDocumentState(1U, ref reason);
        }
        try
        {
            using (DocDataHandle lockedDocument = new DocDataHandle())
            {
                ErrorHandler.ThrowOnFailure(this._table.FindAndLockDocument(0U, info.FilePath, out IVsHierarchy _, out uint _, out lockedDocument.Data, out uint _));
                IVsWindowFrame frame;
                // With ReuseOpen, an existing frame for this item is returned as is: it is not
                // shown and the cookie mapping is not updated.
                if (editor == OpenDocumentMode.ReuseOpen && ErrorHandler.Succeeded(this._uiShellOpenDocument.IsDocumentOpen((IVsUIHierarchy) task.Hierarchy, task.ItemID, info.FilePath, ref logicalView, 2U, out IVsUIHierarchy _, new uint[1], out frame, out int isOpen)) && isOpen != 0 && frame != null)
                    return frame;
                if (info.Kind == FileSystemObjectKind.File)
                {
                    string fileName = Path.GetFileName(info.FilePath);
                    // EditorOptions.LogicalViewId fills the editor-type argument of
                    // OpenSpecificEditor, while the logicalView parameter still sets the view.
                    if (specialEditor != null)
                        ErrorHandler.ThrowOnFailure(this._uiShellOpenDocument.OpenSpecificEditor(specialEditor.Flags, info.FilePath, ref specialEditor.LogicalViewId, specialEditor.PhysicalView, ref logicalView, fileName, (IVsUIHierarchy) task.Hierarchy, task.ItemID, lockedDocument.Data, this._oleServiceProvider, out frame));
                    else
                        ErrorHandler.ThrowOnFailure(this._uiShellOpenDocument.OpenStandardEditor(536870912U, info.FilePath, ref logicalView, fileName, (IVsUIHierarchy) task.Hierarchy, task.ItemID, lockedDocument.Data, this._oleServiceProvider, out frame));
                }
                else
                {
                    // Any kind other than File is opened with the remote source file editor
                    // factory, and its caption name comes from SourceFileHelper instead of Path.
                    Guid rClsidEditorFactory = typeof (RemoteSourceFileEditorFactory).GUID;
                    string fileName = SourceFileHelper.GetFileName(info.FilePath);
                    ErrorHandler.ThrowOnFailure(this._uiShellOpenDocument.OpenSpecificEditor(0U, info.FilePath, ref rClsidEditorFactory, (string) null, ref logicalView, fileName, (IVsUIHierarchy) task.Hierarchy, task.ItemID, lockedDocument.Data, this._oleServiceProvider, out frame));
                }
                if (frame != null)
                {
                    if (info.Kind != FileSystemObjectKind.File)
                    {
                        string path = SourceFileHelper.GetFileName(info.FilePath);
                        Guid? nullable = new Guid?();
                        // Only non-local paths ending in ".ino", in any letter case, get the C++
                        // language service. For example, "Sketch.INO" gets it and "main.cpp" keeps
                        // whatever the buffer already has.
                        if (path.EndsWith(".ino", StringComparison.InvariantCultureIgnoreCase))
                            nullable = new Guid?(typeof (CppLanguageService.CppLanguageServiceObject).GUID);
                        if (nullable.HasValue)
                        {
                            ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out object pvar));
                            IVsTextLines textLines = null;
                            (pvar as IVsTextBufferProvider)?.GetTextBuffer(out textLines);
                            if (textLines != null)
                            {
                                Guid languageServiceId = nullable.Value;
                                textLines.SetLanguageServiceID(ref languageServiceId);
                            }
                        }
                    }
                    ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out object pvar1));
                    // The frame reports its document cookie as an object; it is converted to int
                    // so the hierarchy can map its item to the open document.
                    int int32 = Convert.ToInt32(pvar1);
                    task.Hierarchy.OnCookieMappingChanged(task.ItemID, int32);
                    // ReuseOpen reaches this point only when no open frame was found, and then the
                    // frame is shown without taking focus.
                    if (editor == OpenDocumentMode.Activate)
                        frame.Show();
                    else
                        frame.ShowNoActivate();
                }
                return frame;
            }
        }
        finally
        {
            // Runs on every exit, including the early return of an already open frame and thrown
            // exceptions, so the shell's new-document state is always put back.
            if (documentStateContext != null)
                documentStateContext?.Restore();
        }
    }

    public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
    {
        return 0;
    }

    public int OnBeforeLastDocumentUnlock(
        uint docCookie,
        uint dwRDTLockType,
        uint dwReadLocksRemaining,
        uint dwEditLocksRemaining)
    {
        return 0;
    }

    public int OnAfterSave(uint docCookie)
    {
        return 0;
    }

    public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
    {
        return 0;
    }

    public int OnBeforeDocumentWindowShow(
        uint docCookie,
        int fFirstShow,
        IVsWindowFrame pFrame)
    {
        // Only the first show of a window records the document; later shows of the same window
        // leave the map as it is.
        if (fFirstShow != 0)
        {
            using (DocDataHandle lockedDocument = new DocDataHandle())
            {
                ErrorHandler.ThrowOnFailure(this._table.GetDocumentInfo(docCookie, out uint _, out uint _, out uint _, out string pbstrMkDocument, out IVsHierarchy ppHier, out uint pitemid, out lockedDocument.Data));
                // Reference comparison, so only documents owned by this exact project object enter
                // the map; a repeated cookie overwrites the older entry.
                if ((object) ppHier == (object) this._project)
                    this._docs[docCookie] = new DocumentEntry(pbstrMkDocument, pitemid, docCookie);
            }
        }
        return 0;
    }

    public void ChangeDocumentCookie(DocumentEntry doc, uint newItemId)
    {
        // An unchanged item ID makes no table call at all.
        if (doc.ItemId == newItemId)
            return;
        // For uint.MaxValue the table is not touched and only the entry's ItemId changes.
        // Otherwise the document is renamed to its own path so that the table ties it to the new
        // item.
        if (newItemId != uint.MaxValue)
        {
            using (DocDataHandle hierarchyHandle = new DocDataHandle((object) this._project, typeof (IVsHierarchy)))
                ErrorHandler.ThrowOnFailure(this._table.RenameDocument(doc.FilePath, doc.FilePath, hierarchyHandle.Data, newItemId));
        }
        doc.ItemId = newItemId;
    }

    public void OnFileRenamed(string oldPath, string newPath, uint newItemId)
    {
        try
        {
            // The language service is told first. Any failure there is logged and swallowed, so
            // the table rename still happens.
            ICppLanguageService languageService = LanguageService.GlobalState.GetOverriddenHandler().TryGetCppLanguageService();
            languageService.ReplaceBackendForRenamedFile(oldPath, newPath);
        }
        catch (Exception ex)
        {
            DiagnosticLogs.Default.Warning(ex, "failed to pass file rename notification to Clang IntelliSense");
        }

        using (DocDataHandle lockedDocument = new DocDataHandle())
        {
            // A file that is not open in the table needs no table or caption update.
            if (!ErrorHandler.Succeeded(this._table.FindAndLockDocument(0U, oldPath, out IVsHierarchy _, out uint _, out lockedDocument.Data, out uint pdwCookie)))
                return;
            using (DocDataHandle hierarchyHandle = new DocDataHandle((object) this._project, typeof (IVsHierarchy)))
                this._table.RenameDocument(oldPath, newPath, hierarchyHandle.Data, newItemId);
            // The entry is replaced under the same cookie with the new path, because FilePath is
            // read-only on DocumentEntry.
            this._docs[pdwCookie] = new DocumentEntry(newPath, newItemId, pdwCookie);
            this.UpdateWindowCaption(lockedDocument.Data, Path.GetFileName(newPath));
        }
    }

    public void UpdateWindowCaption(IntPtr punkDocData, string newCaption)
    {
        IVsUIShell service = this._project.GetService<SVsUIShell, IVsUIShell>();
        ErrorHandler.ThrowOnFailure(service.GetDocumentWindowEnum(out IEnumWindowFrames ppenum));
        IVsWindowFrame[] rgelt = new IVsWindowFrame[1];
        uint pceltFetched;
        // Fetches one frame at a time and stops at the first non-S_OK result or when no frame is
        // returned.
        while (ppenum.Next(1U, rgelt, out pceltFetched) == 0 && pceltFetched == 1U)
        {
            IVsWindowFrame vsWindowFrame = rgelt[0];
            if (ErrorHandler.Succeeded(vsWindowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out object pvar)))
            {
                // Frames are matched by COM identity of their document data against the pointer
                // passed in. The extra reference from GetIUnknownForObject is released in the
                // finally block.
                IntPtr iunknownForObject = Marshal.GetIUnknownForObject(pvar);
                try
                {
                    // Every frame showing the same document data gets the caption, not only the
                    // first one.
                    if (iunknownForObject == punkDocData)
                        ErrorHandler.ThrowOnFailure(vsWindowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, newCaption));
                }
                finally
                {
                    if (iunknownForObject != IntPtr.Zero)
                        Marshal.Release(iunknownForObject);
                }
            }
        }
    }

    public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
    {
        // Removing a cookie that was never recorded is a no-op.
        this._docs.Remove(docCookie);
        return 0;
    }

    public void SaveAllDocuments()
    {
        ErrorHandler.ThrowOnFailure(this._table.GetRunningDocumentsEnum(out IEnumRunningDocuments ppenum));
        while (true)
        {
            uint[] rgelt = new uint[1];
            int hr = ppenum.Next(1U, rgelt, out uint pceltFetched);
            // The loop ends when the enumerator fails or returns no further cookie.
            if (ErrorHandler.Failed(hr) || pceltFetched < 1U)
                break;
            using (DocDataHandle docData = new DocDataHandle())
            {
                // A document whose info cannot be read is skipped, and the loop moves on to the
                // next cookie.
                if (ErrorHandler.Failed(this._table.GetDocumentInfo(rgelt[0], out uint _, out uint _, out uint _, out string _, out IVsHierarchy ppHier, out uint pitemid, out docData.Data)))
                    continue;
                hr = this._table.SaveDocuments(0U, ppHier, pitemid, rgelt[0]);
            }
        }
    }

    internal void CloseProjectDocument(string path, ProjectHierarchy project, IVsSolution sln)
    {
        DocDataHandle lockedDocument = new DocDataHandle();
        try
        {
            // Nothing is closed when the path is not in the table or belongs to a different
            // hierarchy object than the given project.
            if (!ErrorHandler.Succeeded(this._table.FindAndLockDocument(0U, path, out IVsHierarchy ppHier, out uint _, out lockedDocument.Data, out uint pdwCookie)) || (object) ppHier != (object) project)
                return;
            ErrorHandler.ThrowOnFailure(sln.CloseSolutionElement(30U, (IVsHierarchy) project, pdwCookie));
        }
        finally
        {
            lockedDocument.Dispose();
        }
    }

    public void SaveDocument(IVsHierarchy hierarchy, DocumentEntry doc)
    {
        // Relies on the entry's ItemId and DocCookie still matching the table, which
        // ChangeDocumentCookie and OnFileRenamed keep up to date.
        ErrorHandler.ThrowOnFailure(this._table.SaveDocuments(0U, hierarchy, doc.ItemId, doc.DocCookie));
    }

    /// <summary>
    /// One open project document. FilePath is fixed at construction, while ItemId and DocCookie can
    /// be changed in place.
    /// </summary>
    public class DocumentEntry
    {
        public readonly string FilePath;
        public uint ItemId;
        public uint DocCookie;

        public DocumentEntry(string path, uint itemId, uint docCookie)
        {
            this.FilePath = path;
            this.DocCookie = docCookie;
            this.ItemId = itemId;
        }

        public override string ToString()
        {
            return this.FilePath;
        }
    }

    /// <summary>
    /// Settings for OpenDocument's specific-editor path. Flags and PhysicalView are passed straight
    /// to OpenSpecificEditor.
    /// </summary>
    public class EditorOptions
    {
        public string PhysicalView;
        public Guid LogicalViewId;
        public uint Flags;

        public EditorOptions()
        {
        }
    }

    /// <summary>
    /// Activate opens or shows the document and gives it focus. ReuseOpen returns an already open
    /// frame, or opens the document and shows it without focus.
    /// </summary>
    public enum OpenDocumentMode
    {
        Activate,
        ReuseOpen,
    }
}
