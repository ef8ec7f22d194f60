/*
 * Tracks documents in the Visual Studio running document table that belong to one hierarchy, and
 * opens, reads, renames, saves and closes documents through that table. The constructor subscribes
 * the instance to table events, and Dispose must be called to unsubscribe. The event handlers fill
 * and prune the documents dictionary, keyed by document cookie, which OpenDocuments exposes as a
 * snapshot. Most other methods look a document up by moniker with FindAndLockDocument, then act on
 * the returned cookie, item id or document data pointer. OnFileRenamed ties the pieces together:
 * it updates the table, replaces the dictionary entry and retitles matching window frames.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

public class RunningDocumentTracker : IDisposable, IVsRunningDocTableEvents
{
    /// <summary>
    /// Required: the constructor throws if the shell does not supply it.
    /// </summary>
    private IVsRunningDocumentTable runningDocumentTable;
    /// <summary>
    /// Fetched without a null check, so OpenDocument depends on the shell providing this service.
    /// </summary>
    private IVsUIShellOpenDocument openDocumentService;
    private Microsoft.VisualStudio.OLE.Interop.IServiceProvider oleServiceProvider;
    private readonly Microsoft.VisualStudio.Shell.ServiceProvider serviceProvider;
    private uint adviseCookie;
    private readonly HierarchyBase hierarchy;
    /// <summary>
    /// Holds only documents whose hierarchy is the tracker's own hierarchy object.
    /// OnBeforeDocumentWindowShow adds entries, OnFileRenamed replaces them, and
    /// OnAfterDocumentWindowHide removes them.
    /// </summary>
    private Dictionary<uint, DocumentEntry> documents = new Dictionary<uint, DocumentEntry>();

    public RunningDocumentTracker(Microsoft.VisualStudio.OLE.Interop.IServiceProvider oleServiceProvider, HierarchyBase hierarchy)
    {
        this.oleServiceProvider = oleServiceProvider;
        this.hierarchy = hierarchy;
        serviceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider(oleServiceProvider);
        runningDocumentTable = serviceProvider.GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
        if (runningDocumentTable == null)
            throw new NullReferenceException("Failed to get the running document table");
        // From here on the table calls back into the IVsRunningDocTableEvents methods below, until
        // Dispose unadvises with this cookie.
        runningDocumentTable.AdviseRunningDocTableEvents(this, out adviseCookie);
        openDocumentService = serviceProvider.GetService(typeof(SVsUIShellOpenDocument)) as IVsUIShellOpenDocument;
    }

    public DocumentEntry[] OpenDocuments
    {
        // Copies the values, so callers can iterate the result while events change the dictionary.
        get { return documents.Values.ToArray(); }
    }

    public void Dispose()
    {
        runningDocumentTable.UnadviseRunningDocTableEvents(adviseCookie);
        // Marks the cookie as spent once unadvised.
        adviseCookie = uint.MaxValue;
    }

    public uint GetDocumentCookie(string path)
    {
        using (ComPointer docData = new ComPointer())
        {
            IVsHierarchy docHierarchy;
            uint itemId, docCookie;
            // Throws when the lookup fails, unlike TryGetDocumentCookie, which returns null
            // instead.
            ErrorHandler.ThrowOnFailure(runningDocumentTable.FindAndLockDocument(0u, path, out docHierarchy, out itemId, out docData.Pointer, out docCookie));
            return docCookie;
        }
    }

    public uint? TryGetDocumentCookie(string path)
    {
        using (ComPointer docData = new ComPointer())
        {
            IVsHierarchy docHierarchy;
            uint itemId, docCookie;
            if (ErrorHandler.Failed(runningDocumentTable.FindAndLockDocument(0u, path, out docHierarchy, out itemId, out docData.Pointer, out docCookie)))
                return null;
            return docCookie;
        }
    }

    public bool IsDocumentOpen(string path)
    {
        // A failed lookup gives null, which becomes 0 here, so a cookie of 0 and a failure both
        // count as not open.
        return TryGetDocumentCookie(path).GetValueOrDefault() != 0u;
    }

    public string ReadDocumentText(DocumentLocator document)
    {
        using (ComPointer docData = new ComPointer())
        {
            IVsHierarchy docHierarchy;
            uint itemId, docCookie;
            // document.a is passed as the moniker, and the call throws if the lookup fails.
            ErrorHandler.ThrowOnFailure(runningDocumentTable.FindAndLockDocument(0u, document.a, out docHierarchy, out itemId, out docData.Pointer, out docCookie));
            // A document that the table does not hold yields a zero pointer, and the method
            // returns null rather than throwing.
            if (docData.Pointer == IntPtr.Zero)
                return null;

            object docDataObject = Marshal.GetObjectForIUnknown(docData.Pointer);
            IVsTextLines lines = docDataObject as IVsTextLines;
            // Some document data objects are not text buffers themselves but hand one out through
            // IVsTextBufferProvider, so that is tried second.
            if (lines == null)
                (docDataObject as IVsTextBufferProvider)?.GetTextBuffer(out lines);
            if (lines == null)
                return null;

            int lineCount;
            ErrorHandler.ThrowOnFailure(lines.GetLineCount(out lineCount));
            int lastLineLength;
            // The last line's length marks the end of the text. For example, three lines with a
            // last line of 5 characters give the range (0,0) to (2,5).
            ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(lineCount - 1, out lastLineLength));
            string text;
            ErrorHandler.ThrowOnFailure(lines.GetLineText(0, 0, lineCount - 1, lastLineLength, out text));
            if (text == null)
                throw new Exception("Failed to fetch contents for " + document.a);
            return text;
        }
    }

    public IVsWindowFrame OpenDocument(ItemKey item, DocumentLocator document, OpenMode mode = OpenMode.Default, bool provisional = true, Guid logicalView = default(Guid), EditorOptions options = null)
    {
        // The provisional state can only be set through IVsUIShellOpenDocument3. Without it, the
        // document opens in the normal way.
        IVsUIShellOpenDocument3 openDocument3 = openDocumentService as IVsUIShellOpenDocument3;
        IVsNewDocumentStateContext stateContext = null;
        if (openDocument3 != null && provisional)
        {
            Guid reason = typeof(RunningDocumentTracker).GUID;
            // Uses state 1 with this class's GUID as the reason. The finally block restores the
            // previous state, so the change covers only this call, early returns included.
            stateContext = openDocument3.SetNewDocumentState(1u, ref reason);
        }

        try
        {
            using (ComPointer docData = new ComPointer())
            {
                IVsHierarchy existingHierarchy;
                uint existingItemId, existingCookie;
                // The existing document data, if any, is passed on to the editor so it reuses the
                // loaded document.
                ErrorHandler.ThrowOnFailure(runningDocumentTable.FindAndLockDocument(0u, document.a, out existingHierarchy, out existingItemId, out docData.Pointer, out existingCookie));

                IVsWindowFrame frame;
                string caption;
                if (mode == OpenMode.ReuseOpenWindow)
                {
                    int isOpen;
                    uint[] openItemIds = new uint[1];
                    IVsUIHierarchy openHierarchy;
                    // When a window already shows this item, it is returned as is: no editor is
                    // opened, and no Show, caption or attribute change happens.
                    if (ErrorHandler.Succeeded(openDocumentService.IsDocumentOpen(item.Host, item.Id, document.a, ref logicalView, 2u, out openHierarchy, openItemIds, out frame, out isOpen)) && isOpen != 0 && frame != null)
                        return frame;
                }

                // Local documents get the file name as caption, plus either the caller's chosen
                // editor or the best standard editor. Every other kind opens in
                // RemoteSourceFileEditorFactory with a caption from FileEditorResolver.
                if (document.d == DocumentKind.Local)
                {
                    caption = Path.GetFileName(document.a);
                    if (options != null)
                        ErrorHandler.ThrowOnFailure(openDocumentService.OpenSpecificEditor(options.Flags, document.a, ref options.EditorType, options.PhysicalView, ref logicalView, caption, item.Host, item.Id, docData.Pointer, oleServiceProvider, out frame));
                    else
                        ErrorHandler.ThrowOnFailure(openDocumentService.OpenStandardEditor((uint)__VSOSEFLAGS.OSE_ChooseBestStdEditor, document.a, ref logicalView, caption, item.Host, item.Id, docData.Pointer, oleServiceProvider, out frame));
                }
                else
                {
                    Guid editorType = typeof(VisualGDB.Editors.RemoteSourceFileEditorFactory).GUID;
                    caption = FileEditorResolver.GetDisplayName(document.a);
                    ErrorHandler.ThrowOnFailure(openDocumentService.OpenSpecificEditor(0u, document.a, ref editorType, null, ref logicalView, caption, item.Host, item.Id, docData.Pointer, oleServiceProvider, out frame));
                }

                if (frame != null)
                {
                    if (document.d == DocumentKind.Remote)
                    {
                        string fileName = FileEditorResolver.GetDisplayName(document.a);
                        Guid? languageService = null;
                        // Only .ino names, matched case-insensitively (so "Sketch.INO" counts),
                        // get the C++ language service forced onto their text buffer.
                        if (fileName.EndsWith(".ino", StringComparison.InvariantCultureIgnoreCase))
                            languageService = typeof(CppLanguageService.CppLanguageServiceObject).GUID;

                        if (languageService.HasValue)
                        {
                            object frameDocData;
                            ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out frameDocData));
                            IVsTextLines lines = null;
                            (frameDocData as IVsTextBufferProvider)?.GetTextBuffer(out lines);
                            if (lines != null)
                            {
                                Guid languageServiceId = languageService.Value;
                                lines.SetLanguageServiceID(ref languageServiceId);
                            }
                        }
                    }

                    object cookieValue;
                    ErrorHandler.ThrowOnFailure(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out cookieValue));
                    // The frame's document cookie is stored as an item attribute on the host,
                    // tying the hierarchy item to the open document.
                    int docCookie = Convert.ToInt32(cookieValue);
                    item.Host.SetItemAttribute(item.Id, docCookie);

                    // Default mode activates the window. ReuseOpenWindow, when no window was
                    // already open, shows it without taking focus.
                    if (mode == OpenMode.Default)
                        frame.Show();
                    else
                        frame.ShowNoActivate();
                }

                return frame;
            }
        }
        finally
        {
            if (stateContext != null)
                stateContext.Restore();
        }
    }

    /// <summary>
    /// A return of 0 is S_OK. The lock, save and attribute events need no action here.
    /// </summary>
    public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
    {
        return 0;
    }

    public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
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

    public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
    {
        // Only the first show of a window is recorded, so showing the same window again does not
        // touch the dictionary.
        if (fFirstShow != 0)
        {
            using (ComPointer docData = new ComPointer())
            {
                uint flags, readLocks, editLocks;
                string moniker;
                IVsHierarchy docHierarchy;
                uint itemId;
                ErrorHandler.ThrowOnFailure(runningDocumentTable.GetDocumentInfo(docCookie, out flags, out readLocks, out editLocks, out moniker, out docHierarchy, out itemId, out docData.Pointer));
                // Compares object references, so documents of other hierarchies are ignored. A
                // repeated cookie overwrites the earlier entry.
                if ((object)docHierarchy == (object)hierarchy)
                    documents[docCookie] = new DocumentEntry(moniker, itemId, docCookie);
            }
        }
        return 0;
    }

    /// <summary>
    /// Points the table's entry for the document at a new item id in this tracker's hierarchy and
    /// records that id in the entry.
    /// </summary>
    public void UpdateItemId(DocumentEntry entry, uint itemId)
    {
        if (entry.ItemId == itemId)
            return;

        // For uint.MaxValue the table is left alone and only the stored id changes.
        if (itemId != uint.MaxValue)
        {
            using (ComPointer hierarchyPointer = new ComPointer(hierarchy, typeof(IVsHierarchy)))
            {
                // Renaming to the same path only re-parents the document, moving it to this
                // hierarchy and the given item id.
                ErrorHandler.ThrowOnFailure(runningDocumentTable.RenameDocument(entry.FilePath, entry.FilePath, hierarchyPointer.Pointer, itemId));
            }
        }
        entry.ItemId = itemId;
    }

    public void OnFileRenamed(string oldPath, string newPath, uint itemId)
    {
        // The language service is told first. Any failure there is logged and swallowed, so the
        // table rename below still runs.
        try
        {
            GalleRio.CppEngine.ICppLanguageService languageService = ServiceLocator.d.GetAddIn().GetCppLanguageService();
            languageService.ReplaceBackendForRenamedFile(oldPath, newPath);
        }
        catch (Exception ex)
        {
            Diagnostics2.DocumentTableLog.h(ex, "failed to pass file rename notification to Clang IntelliSense");
        }

        using (ComPointer docData = new ComPointer())
        {
            IVsHierarchy docHierarchy;
            uint oldItemId, docCookie;
            // Only a document open under the old path is renamed. Otherwise the method does
            // nothing more.
            if (ErrorHandler.Succeeded(runningDocumentTable.FindAndLockDocument(0u, oldPath, out docHierarchy, out oldItemId, out docData.Pointer, out docCookie)))
            {
                using (ComPointer hierarchyPointer = new ComPointer(hierarchy, typeof(IVsHierarchy)))
                {
                    // The result of this call is not checked.
                    runningDocumentTable.RenameDocument(oldPath, newPath, hierarchyPointer.Pointer, itemId);
                }
                // FilePath is readonly, so the entry is replaced under the same cookie instead of
                // being edited.
                documents[docCookie] = new DocumentEntry(newPath, itemId, docCookie);
                RenameWindowFrames(docData.Pointer, Path.GetFileName(newPath));
            }
        }
    }

    /// <summary>
    /// Sets the owner caption of every document window whose document data is the same COM object
    /// as docData.
    /// </summary>
    public void RenameWindowFrames(IntPtr docData, string caption)
    {
        IVsUIShell uiShell = hierarchy.GetService4<SVsUIShell, IVsUIShell>();
        IEnumWindowFrames frames;
        ErrorHandler.ThrowOnFailure(uiShell.GetDocumentWindowEnum(out frames));
        IVsWindowFrame[] frameBuffer = new IVsWindowFrame[1];
        uint fetched;
        // Fetches one frame at a time and stops on any non-zero result or when nothing was
        // fetched.
        while (frames.Next(1u, frameBuffer, out fetched) == 0 && fetched == 1u)
        {
            IVsWindowFrame frame = frameBuffer[0];
            object frameDocData;
            int hr = frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocData, out frameDocData);
            if (ErrorHandler.Succeeded(hr))
            {
                // IUnknown pointers are compared because COM identity is defined by IUnknown. The
                // call adds a reference, which the finally block releases.
                IntPtr unknown = Marshal.GetIUnknownForObject(frameDocData);
                try
                {
                    if (unknown == docData)
                        ErrorHandler.ThrowOnFailure(frame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, caption));
                }
                finally
                {
                    if (unknown != IntPtr.Zero)
                        Marshal.Release(unknown);
                }
            }
        }
    }

    public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
    {
        // Removes the entry for the cookie. A cookie that was never tracked is simply ignored.
        documents.Remove(docCookie);
        return 0;
    }

    /// <summary>
    /// Saves every document the table enumerates, not just those of this tracker's hierarchy, one
    /// cookie at a time.
    /// </summary>
    public void SaveAllDocuments()
    {
        IEnumRunningDocuments runningDocuments;
        ErrorHandler.ThrowOnFailure(runningDocumentTable.GetRunningDocumentsEnum(out runningDocuments));
        while (true)
        {
            uint[] cookies = new uint[1];
            uint fetched;
            int hr = runningDocuments.Next(1u, cookies, out fetched);
            if (ErrorHandler.Failed(hr) || fetched < 1u)
                break;

            using (ComPointer docData = new ComPointer())
            {
                uint flags, readLocks, editLocks;
                string moniker;
                IVsHierarchy docHierarchy;
                uint itemId;
                // Documents whose info cannot be read are skipped, and the loop goes on with the
                // next cookie.
                if (ErrorHandler.Failed(runningDocumentTable.GetDocumentInfo(cookies[0], out flags, out readLocks, out editLocks, out moniker, out docHierarchy, out itemId, out docData.Pointer)))
                    continue;
                // The save result is stored in hr but never checked, so one failed save does not
                // stop the rest.
                hr = runningDocumentTable.SaveDocuments(0u, docHierarchy, itemId, cookies[0]);
            }
        }
    }

    internal void CloseProjectDocument(string path, HierarchyBase projectHierarchy, IVsSolution solution)
    {
        using (ComPointer docData = new ComPointer())
        {
            IVsHierarchy docHierarchy;
            uint itemId, docCookie;
            if (ErrorHandler.Succeeded(runningDocumentTable.FindAndLockDocument(0u, path, out docHierarchy, out itemId, out docData.Pointer, out docCookie)))
            {
                // A document held by a different hierarchy is left open. Closing is done through
                // the solution with flags 30.
                if ((object)docHierarchy != (object)projectHierarchy)
                    return;
                ErrorHandler.ThrowOnFailure(solution.CloseSolutionElement(30u, projectHierarchy, docCookie));
            }
        }
    }

    public void SaveDocument(IVsHierarchy docHierarchy, DocumentEntry entry)
    {
        // Uses the cookie and item id stored in the entry, so the entry must be current.
        // UpdateItemId keeps the item id up to date.
        ErrorHandler.ThrowOnFailure(runningDocumentTable.SaveDocuments(0u, docHierarchy, entry.ItemId, entry.DocCookie));
    }

    /// <summary>
    /// One tracked open document. ItemId can change through UpdateItemId, while the path stays
    /// fixed.
    /// </summary>
    public class DocumentEntry
    {
        public readonly string FilePath;
        public uint ItemId;
        public uint DocCookie;

        public DocumentEntry(string filePath, uint itemId, uint docCookie)
        {
            FilePath = filePath;
            DocCookie = docCookie;
            ItemId = itemId;
        }

        public override string ToString()
        {
            return FilePath;
        }
    }

    /// <summary>
    /// Values passed unchanged to OpenSpecificEditor when OpenDocument opens a local document with
    /// explicit options.
    /// </summary>
    public class EditorOptions
    {
        public string PhysicalView;
        public Guid EditorType;
        public uint Flags;
    }

    /// <summary>
    /// Picks between a normal activating open and reusing an existing window, or showing without
    /// activation.
    /// </summary>
    public enum OpenMode
    {
        Default = 0,
        ReuseOpenWindow = 1,
    }
}
