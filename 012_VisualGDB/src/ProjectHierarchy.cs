/*
 * Connects a project model held in m_Manager to Visual Studio as a project hierarchy. It covers
 * loading and saving, mapping paths to item ids, opening documents, source-control queries and
 * glyphs, handing build requests to the build side, error-list tasks and an info bar that shows
 * load progress. Visual Studio calls in through the interface methods; paths become item ids
 * through ParseCanonicalName and GetOrAddItemId, and opening and saving go to documentManager.
 * State shared across calls includes m_ProgressLoadFlagSet, which limits on-demand item creation,
 * m_CurrentOperation, which holds the pending BuildLogger, m_TrackedDirectories and the cached
 * source-control manager. SetSite subscribes to solution build events, and each scope returned by
 * EnsureSCCLogicInvokedFor must be disposed after its file operation so the matching After
 * notification is sent.
 */
#pragma warning disable 0436

using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using static VisualGDB.GUI.WPF.AdvancedMessageBox;
using VisualGDB.ProjectEngine;
using VsOle = Microsoft.VisualStudio.OLE.Interop;

[ComVisible(true)]
internal partial class ProjectHierarchy : HierarchyBase, IVsProject2, IVsProject, IVsGetCfgProvider, IPersistFileFormat, VsOle.IPersist, IClangJalsaVioCompatibleProjectHost, IDeviceCatalog, IBuildRequestHost, IVsSccProject2, IVsProject3, ISolutionProjectHost
{
    /// <summary>
    /// Shows m_Manager's load status in an info bar, or refreshes it, and can be called from any
    /// thread. A call from another thread re-posts itself to the invoking thread and then returns.
    /// The queued call reads the status again, so it shows the latest message rather than the
    /// message current when it was queued.
    /// </summary>
    public void GetService4()
    {
        // Set on the calling thread before the thread check, so ParseCanonicalName sees a finished
        // load at once, even while the UI update is still queued. Nothing in this method clears
        // the flag.
        if (m_Manager.GetLoadStatus().IsFinished)
            m_ProgressLoadFlagSet = true;

        if (m_InvokingThreadID != Thread.CurrentThread.ManagedThreadId)
        {
            // The queued call passes the same thread check, so it runs the UI part below. This
            // call does nothing more.
            m_Invoker.BeginInvoke(new Action(GetService4), new object[0]);
            return;
        }

        try
        {
            var status = m_Manager.GetLoadStatus().Message;
            // An existing bar takes the new message in place. UpdateMessage returns false for a
            // null message, and that case falls through and removes the bar.
            if (m_StatusBar?.UpdateMessage(status) ?? false)
                return;

            // Disposing the bar runs its removal callback, which takes it off the host. With a
            // null status no new bar is made, so a cleared status leaves no bar.
            m_StatusBar?.Dispose();
            m_StatusBar = null;
            if (status == null)
                return;

            object infoBarHost = null;
            MethodInfo removeInfoBar = null;
            // A missing shell throws here. The catch below logs it, so the caller never sees the
            // exception.
            var store = GetService4<SVsUIShell, IVsUIShell>() ?? throw new Exception("Missing UI shell service");
            Guid toolid = new Guid("{3AE79031-E1BC-11D0-8F78-00A0C9110057}");
            IVsWindowFrame frame;
            // The frame comes back null when the tool window isn't found, and that case returns
            // quietly below.
            store.FindToolWindow(8388608u, ref toolid, out frame);

            // The info bar host is read as a frame property. A failed read or a null host means no
            // bar is shown.
            if (frame == null || !ErrorHandler.Succeeded(frame.GetProperty(-5033, out infoBarHost)) || infoBarHost == null)
                return;

            // AddInfoBar and RemoveInfoBar are looked up by reflection on the host's runtime type,
            // so a host that lacks either method gets no bar.
            var addInfoBar = infoBarHost.GetType().GetMethod("AddInfoBar");
            removeInfoBar = infoBarHost.GetType().GetMethod("RemoveInfoBar");
            if (addInfoBar == null || removeInfoBar == null)
                return;

            // The removal callback is bound to this same host, so disposing this element later
            // removes this bar and no other.
            m_StatusBar = new StatusOverlayElement(status, element => removeInfoBar.Invoke(infoBarHost, new object[] { element }));
            addInfoBar.Invoke(infoBarHost, new object[] { m_StatusBar });
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so a broken status bar never interrupts the
            // load.
            Diagnostics2.Log.LogException(ex, "failed to create a project load status bar");
        }
    }

    /// <summary>
    /// Asks the document-tracking service whether an add, rename or delete may go ahead. It returns
    /// a scope whose Dispose sends the matching After notification, so the caller should dispose it
    /// only once the operation is done. It returns null when the service is absent, Files is empty,
    /// the operation is none of the three, or an error is logged. A rejection throws
    /// OperationCanceledException.
    /// </summary>
    private IDisposable EnsureSCCLogicInvokedFor(FileOperationRequest req)
    {
        try
        {
            var trackingService = GetService4<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (trackingService == null)
                return null;

            // This check also applies to renames, so a rename request with no Files entries
            // returns null before its query is made.
            if (req.Files == null || req.Files.Length == 0)
                return null;

            // The file count is passed as the count argument of every query and every After call
            // below.
            int asyncLabel = req.Files.Length;
            int err;
            // Each file's directory is announced before any file query. m_TrackedDirectories makes
            // sure each directory is announced only once.
            foreach (string f in req.Files)
                TryReportDirectoryCreatedInFront(f, trackingService);

            if (req.Operation == SccFileOperation.Add)
            {
                VSQUERYADDFILERESULTS[] res = new VSQUERYADDFILERESULTS[1];
                // One result slot is allocated, and the whole batch is accepted only when the call
                // succeeds and res[0] is AddOK.
                if (ErrorHandler.Failed(trackingService.OnQueryAddFiles(this, asyncLabel,
                    req.Files, new VSQUERYADDFILEFLAGS[asyncLabel], res, null)) || res[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK)
                    throw new OperationCanceledException("Source Control Logic does not allow adding this file");

                // The closure captures this request's file array and count, so the After call
                // reports the same files that were queried.
                return new SccOperationScope(() => { trackingService.OnAfterAddFiles(this, asyncLabel, req.Files); });
            }

            if (req.Operation == SccFileOperation.Rename)
            {
                int canContinue;
                err = trackingService.OnQueryRenameFile(this, req.GetOldName(), req.NewName, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags, out canContinue);
                // A failed call and a zero canContinue are treated the same way, as a rejection.
                if (ErrorHandler.Failed(err) || canContinue == 0)
                {
                    // With the ignore setting on, a rejection falls through silently and the
                    // rename proceeds.
                    if (!ServiceLocator.SettingsStore.GetSettings().Common.Other.IgnoreSourceControlRenamingErrors)
                    {
                        bool userChoice = false;
                        // Declining the prompt cancels the rename. Accepting it lets the rename
                        // proceed whether or not the checkbox was ticked.
                        if (!ErrorReporter2.AskWithCheckbox("Visual Studio's Source Control logic rejected renaming of " + Path.GetFileName(req.GetOldName()) + ". Do you want to proceed renaming it anyway?", "Ignore further source control errors", ref userChoice, MessageBoxImageType.Question))
                            throw new OperationCanceledException("Source Control Logic does not allow renaming this file");

                        // Ticking the checkbox saves the ignore setting, so later rejections skip
                        // both this prompt and the dialog.
                        if (userChoice)
                        {
                            ServiceLocator.SettingsStore.GetSettings().Common.Other.IgnoreSourceControlRenamingErrors = true;
                            ServiceLocator.SettingsStore.GetSettings().Save();
                        }
                    }
                }
                // The After notification is returned even when source control rejected the rename
                // and the user chose to go ahead.
                return new SccOperationScope(() => { trackingService.OnAfterRenameFile(this, req.GetOldName(), req.NewName, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags); });
            }

            if (req.Operation == SccFileOperation.Delete)
            {
                VSQUERYREMOVEFILERESULTS[] res = new VSQUERYREMOVEFILERESULTS[1];
                err = trackingService.OnQueryRemoveFiles(this, asyncLabel, req.Files,
                    new VSQUERYREMOVEFILEFLAGS[asyncLabel], res, null);
                // As with adds, only the first result entry decides whether the whole removal is
                // allowed.
                if (ErrorHandler.Failed(err) || res[0] != VSQUERYREMOVEFILERESULTS.VSQUERYREMOVEFILERESULTS_RemoveOK)
                    throw new OperationCanceledException("Source Control Logic does not allow removing this file");

                return new SccOperationScope(() => { trackingService.OnAfterRemoveFiles(this, asyncLabel, req.Files, new VSREMOVEFILEFLAGS[asyncLabel]); });
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellations are rethrown so the caller can abort. Every other exception is only
            // logged.
            throw;
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.LogException(ex, "failed to request an SCC-related operation");
        }

        // Reached for operations other than add, rename and delete, and after a logged failure.
        // The caller then gets no scope.
        return null;
    }

    /// <summary>
    /// Announces a file's containing directory to the tracking service, at most once per directory
    /// for this project. The directory is added to m_TrackedDirectories before the query, so a
    /// failed or rejected query is not retried. For example, with a.c and b.c in the same folder,
    /// only the first call queries the service.
    /// </summary>
    private void TryReportDirectoryCreatedInFront(string fileName, IVsTrackProjectDocuments2 trackingService = null)
    {
        if (fileName == null)
            return;

        string dir = FileEditorResolver.GetContainingDirectory(fileName);
        if (dir == null || m_TrackedDirectories.Contains(dir))
            return;

        m_TrackedDirectories.Add(dir);

        try
        {
            // Callers that already hold the tracking service pass it in. A null argument makes the
            // method fetch the service itself.
            if (trackingService == null)
                trackingService = GetService4<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();

            if (trackingService != null)
            {
                int err;
                string[] parr = new string[] { dir };
                VSQUERYADDDIRECTORYRESULTS[] resarr = new VSQUERYADDDIRECTORYRESULTS[1];
                // OnAfterAddDirectories is called only when the query succeeds and accepts the
                // directory.
                if (!ErrorHandler.Failed(trackingService.OnQueryAddDirectories(this, parr.Length, parr, new VSQUERYADDDIRECTORYFLAGS[parr.Length], resarr, null))
                    && resarr[0] == VSQUERYADDDIRECTORYRESULTS.VSQUERYADDDIRECTORYRESULTS_AddOK)
                    err = trackingService.OnAfterAddDirectories(this, parr.Length, parr);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged with the directory and not rethrown, because this announcement
            // is best-effort.
            Diagnostics2.Log.LogException(ex, "failed to report directory (" + dir + ") to SCC");
        }
    }

    /// <summary>
    /// Removes the pending request and returns it in one atomic step. A second call returns null,
    /// so each request is taken once.
    /// </summary>
    public BuildLogger TakePendingBuildRequest()
    {
        return Interlocked.Exchange(ref m_CurrentOperation, null);
    }

    /// <summary>
    /// Returns the pending request without removing it, so a later TakePendingBuildRequest still
    /// gets it.
    /// </summary>
    public BuildLogger GetPendingBuildRequest()
    {
        return m_CurrentOperation;
    }

    /// <summary>
    /// Starts a solution-level update of this project only, with the BuildLogger stored so the
    /// build side can take it through TakePendingBuildRequest. A rebuild sets both the build and
    /// clean operation flags.
    /// </summary>
    private void StartBuildOperation(object hierarchyToBuild, BuildLogger Op)
    {
        var bm = GetService4<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
        VSSOLNBUILDUPDATEFLAGS flags;
        switch (Op.BuildType)
        {
            case VirtualProjectBuildType.Build:
                flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
                break;
            case VirtualProjectBuildType.Clean:
                flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            case VirtualProjectBuildType.Rebuild:
                flags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD | VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            default:
                // An unknown build type throws before m_CurrentOperation is touched, so any
                // pending request stays in place.
                throw new Exception("Invalid build type requested");
        }

        try
        {
            // The request is stored before the update starts, so it can be found as soon as the
            // build begins. A previous pending request is replaced.
            Interlocked.Exchange(ref m_CurrentOperation, Op);
            ErrorHandler.ThrowOnFailure(bm.StartUpdateProjectConfigurations(1, new IVsHierarchy[] { this }, (uint)flags, 0));
        }
        catch
        {
            Interlocked.Exchange(ref m_CurrentOperation, null);     //If start fails, there will be no Done event
            throw;
        }
    }

    /// <summary>
    /// Finds the running-document cookie of the project file and asks the solution to save that
    /// element. OnSaveRequested routes here.
    /// </summary>
    public void SaveProjectInSolution()
    {
        uint id = base.documentManager.GetDocumentCookie(m_Manager.GetProjectFile());
        IVsSolution solution = (IVsSolution)siteServiceProvider.GetService(typeof(SVsSolution));
        solution.SaveSolutionElement(0, this, id);
    }

    private static bool IsUrl(string VCProjectPath)
    {
        // True for any path containing "://" and false for null. For example, "C:\\src\\a.c" is
        // false, because it contains ":\\" and not "://".
        return VCProjectPath?.Contains("://") ?? false;
    }

    /// <summary>
    /// Adds only messages whose file path contains "://", as CategorizedBuildTask entries. For any
    /// other file it returns false and adds nothing. The task provider is created on first use.
    /// </summary>
    public bool AddErrorTask(global::ParsedBuildMessage msg, VSTASKPRIORITY prio)
    {
        if (!IsUrl(msg.Location.File))
            return false;

        if (m_SourceTaskProvider == null)
            m_SourceTaskProvider = new TaskProvider(package);

        m_SourceTaskProvider.Tasks.Add(new CategorizedBuildTask(this, msg));
        return true;
    }

    /// <summary>
    /// Removes only CategorizedBuildTask entries and leaves other tasks in the list. Refresh is
    /// suspended during the loop and resumed in finally, even if removal throws.
    /// </summary>
    public void ClearErrorTasks()
    {
        if (m_SourceTaskProvider == null)
            return;

        try
        {
            m_SourceTaskProvider.SuspendRefresh();
            // Stepping i back after RemoveAt checks the item that shifted into the freed slot. For
            // example, with [C, X, C]: i=0 removes C and continues at 0 with X, then i=1 removes
            // C, leaving [X].
            for (int i = 0; i < m_SourceTaskProvider.Tasks.Count; i++)
                if (m_SourceTaskProvider.Tasks[i] is CategorizedBuildTask)
                    m_SourceTaskProvider.Tasks.RemoveAt(i--);
        }
        finally
        {
            m_SourceTaskProvider.ResumeRefresh();
        }
    }

    public void ReloadSettings()
    {
        // Rebuilds the tree from the manager's current root item.
        RebuildRoot(m_Manager.GetRootItem());
    }

    protected override Type SupportedType
    {
        // Null when no manager is attached.
        get { return m_Manager?.GetPropertyPageType(); }
    }

    public override int GetGuidProperty(uint itemid, int propid, out Guid guid)
    {
        // Only the project id GUID is answered here, from the manager. Every other GUID property
        // goes to the base class.
        __VSHPROPID id = (__VSHPROPID)propid;
        if (id == __VSHPROPID.VSHPROPID_ProjectIDGuid)
        {
            guid = m_Manager.GetProjectGuid();
            return VSConstants.S_OK;
        }

        return base.GetGuidProperty(itemid, propid, out guid);
    }

    /// <summary>
    /// The project directory and name come from the project file path. For example,
    /// "C:\\p\\app.proj" gives "C:\\p" and "app". Each ExtObject request creates a new
    /// ProjectAdapter, and unlisted properties return null.
    /// </summary>
    protected override object GetPropertyValue(__VSHPROPID id)
    {
        switch (id)
        {
            case __VSHPROPID.VSHPROPID_ProjectDir:
                return Path.GetDirectoryName(m_Manager.GetProjectFile());
            case __VSHPROPID.VSHPROPID_Name:
                return Path.GetFileNameWithoutExtension(m_Manager.GetProjectFile());
            case __VSHPROPID.VSHPROPID_ExtObject:
                return new ProjectAdapter(GetService4<EnvDTE.DTE, EnvDTE.DTE>(), this);
            case __VSHPROPID.VSHPROPID_ConfigurationProvider:
                return m_CfgProvider;
        }

        return null;
    }

    /// <summary>
    /// Checks three sources in order. A path ParseCanonicalName resolves is reported with standard
    /// priority. A known remote file gets an item id and can-add-as-external priority. The file
    /// being opened by ShowFileInEditor is also claimed. Anything else is reported as not found,
    /// still with S_OK. The finally block traces the outcome whichever way the method returns.
    /// </summary>
    public int IsDocumentInProject(string pszMkDocumentParam, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pItemId)
    {
        pfFound = 0;
        pItemId = 0;
        try
        {
            // The path is normalized in place, so the lookups and the trace all use the normalized
            // form.
            NormalizeUncPath(ref pszMkDocumentParam);
            // Before the load finishes, ParseCanonicalName can itself create an item for an
            // unknown local path, so this first branch may succeed for new files.
            int res = ParseCanonicalName(pszMkDocumentParam, out pItemId);
            if (ErrorHandler.Succeeded(res))
            {
                pfFound = 1;

                if (pdwPriority != null && pdwPriority.Length > 0)
                    pdwPriority[0] = VSDOCUMENTPRIORITY.DP_Standard;

                return VSConstants.S_OK;
            }

            if (m_Manager.GetRemoteFileAccessManager()?.IsKnownRemoteFile(pszMkDocumentParam) ?? false)
            {
                pfFound = 1;
                pItemId = GetOrAddItemId(new DocumentLocator(pszMkDocumentParam, DocumentKind.Remote));
                if (pdwPriority != null && pdwPriority.Length > 0)
                    pdwPriority[0] = VSDOCUMENTPRIORITY.DP_CanAddAsExternal;
                return VSConstants.S_OK;
            }

            // m_DocumentBeingOpened holds a path only while ShowFileInEditor runs with
            // treatAsProjectItem set. This lets the editor's own query for that file find it
            // during opening.
            if (m_DocumentBeingOpened.Path == pszMkDocumentParam)
            {
                pfFound = 1;
                pItemId = GetOrAddItemId(m_DocumentBeingOpened);
                return VSConstants.S_OK;
            }

            pfFound = 0;
            return VSConstants.S_OK;
        }
        finally
        {
            if (Diagnostics2.Trace.IsTraceActive())
                Diagnostics2.Trace.LogTrace(string.Format("IsDocumentInProject(\"{0}\", \"{1}\") -> {2}/{3}/{4}", m_Manager.GetProjectFile(), pszMkDocumentParam, pfFound, pdwPriority?.FirstOrDefault(), pItemId));
        }
    }

    /// <summary>
    /// Tries the item's locator first and falls back to GetItemName. It returns E_INVALIDARG only
    /// when both give a null path.
    /// </summary>
    public int GetMkDocument(uint itemId, out string documentPath)
    {
        documentPath = GetItem(itemId, false)?.GetLocator().Path;
        if (documentPath != null)
            return VSConstants.S_OK;

        documentPath = GetItemName(itemId).Path;
        if (documentPath != null)
            return VSConstants.S_OK;

        return VSConstants.E_INVALIDARG;
    }

    /// <summary>
    /// The project will call OpenItemWithSpecific if the caller specifies a view type or a refer to a specific logical view in the GUID parameter corresponding to the type of document to open. Otherwise, it calls OpenItem.
    /// </summary>
    public int OpenItem(uint uItemId, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        return OpenDocumentWindow(uItemId, ref rguidLogicalView, punkDocDataExisting, RunningDocumentTracker.OpenMode.Default, out ppWindowFrame, null);
    }

    /// <summary>
    /// An id with no ProjectItem2 opens by its name when one exists. An item opens only when its
    /// locator is local or remote, and any other kind gets E_INVALIDARG with a null frame.
    /// </summary>
    internal int OpenDocumentWindow(uint uItemId, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, RunningDocumentTracker.OpenMode mode, out IVsWindowFrame ppWindowFrame, RunningDocumentTracker.EditorOptions options = null)
    {
        ProjectItem2 item = GetItem(uItemId, false);
        DocumentLocator path;

        if (item == null)
        {
            DocumentLocator file = GetItemName(uItemId);
            if (file.Path != null)
            {
                ppWindowFrame = base.documentManager.OpenDocument(new ItemKey(this, uItemId), file, mode, false, rguidLogicalView, options);
                return VSConstants.S_OK;
            }

            ppWindowFrame = null;
            return VSConstants.E_INVALIDARG;
        }

        path = item.GetLocator();
        if (path.Kind != DocumentKind.Local && path.Kind != DocumentKind.Remote)
        {
            ppWindowFrame = null;
            return VSConstants.E_INVALIDARG;
        }

        ppWindowFrame = base.documentManager.OpenDocument(new ItemKey(this, uItemId), path, mode, false, rguidLogicalView, options);
        return VSConstants.S_OK;
    }

    public int GetItemContext(uint itemId, out VsOle.IServiceProvider psp)
    {
        // The same context object is returned for every item id. A return value of 0 is S_OK.
        psp = m_ItemContext;
        return 0;
    }

    public int GenerateUniqueItemName(uint itemIdLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
    {
        // Creating items through Visual Studio's add-item paths is refused by throwing instead of
        // returning an error code.
        throw new NotSupportedException();
    }

    public int AddItem(uint parentId, VSADDITEMOPERATION op, string linkStr, uint existingItemId, string[] filesToOpen, IntPtr dlgOwner, VSADDRESULT[] vsaddResult)
    {
        throw new NotSupportedException();
    }

    public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
    {
        // The same configuration provider is also returned through
        // VSHPROPID_ConfigurationProvider.
        ppCfgProvider = m_CfgProvider;
        return VSConstants.S_OK;
    }

    public override ItemKey ItemFactory
    {
        // Identifies the root item of this hierarchy.
        get { return new ItemKey { Host = this, Id = RootItemId }; }
    }

    IClangJalsaVioCompatibleProject IClangJalsaVioCompatibleProjectHost.Project
    {
        get
        {
            // The manager can be the jalsavio project itself or a host that exposes one.
            // Otherwise the result is null.
            IClangJalsaVioCompatibleProject proj = m_Manager as IClangJalsaVioCompatibleProject;
            if (proj == null)
            {
                IClangJalsaVioCompatibleProjectHost host = m_Manager as IClangJalsaVioCompatibleProjectHost;
                if (host == null)
                    return null;

                proj = host.Project;
            }

            return proj;
        }
    }

    public override int SetSite(VsOle.IServiceProvider psp)
    {
        // Subscribes to solution build events only when a site is given. The listener reacts only
        // to active configuration changes.
        var res = base.SetSite(psp);

        if (psp != null)
        {
            var bm = GetService4<SVsSolutionBuildManager, IVsSolutionBuildManager>();
            if (bm != null)
            {
                m_BuildMgrEvents = new SolutionUpdateListener(bm);
                uint cookie;
                bm.AdviseUpdateSolutionEvents(m_BuildMgrEvents, out cookie);
            }
        }

        return res;
    }

    /// <summary>
    /// Removes the status bar, disposes the manager and clears the task list with refresh
    /// suspended, so the list updates once. The task provider is disposed before the base close
    /// runs.
    /// </summary>
    public override int Close()
    {
        m_StatusBar?.Dispose();
        m_StatusBar = null;
        ((IDisposable)m_Manager).Dispose();

        if (m_SourceTaskProvider != null)
        {
            m_SourceTaskProvider.SuspendRefresh();
            m_SourceTaskProvider.Tasks.Clear();
            m_SourceTaskProvider.ResumeRefresh();
            m_SourceTaskProvider.Dispose();
            m_SourceTaskProvider = null;
        }
        return base.Close();
    }

    public int GetClassID(out Guid projectCATID)
    {
        // Reports typeGuid as the class id and returns S_OK.
        projectCATID = typeGuid;
        return 0;
    }

    public bool HasUnsavedChanges
    {
        // False when the manager doesn't support persistence.
        get { return (m_Manager as IPersistableProject)?.HasUnsavedChanges() ?? false; }
    }

    public override IRemoteFileAccessManager HierarchyRoot
    {
        // May be null. ReadFileText checks for this before a remote read.
        get { return m_Manager.GetRemoteFileAccessManager(); }
    }

    public string SolutionFilePath
    {
        // Runs GetSolutionFilePath on the main thread through ServiceLocator, so callers on other
        // threads get the path too.
        get { return ServiceLocator.InvokeOnMainThread<string>(new ServiceLocator.DeferredAction<string>(GetSolutionFilePath)); }
    }

    int IPersistFileFormat.IsDirty(out int pfIsDirty)
    {
        // Reports the manager's unsaved state as 1 or 0.
        pfIsDirty = HasUnsavedChanges ? 1 : 0;
        return 0;
    }

    public int InitNew(uint flags)
    {
        // No setup is needed for a new project. It returns S_OK.
        return 0;
    }

    /// <summary>
    /// Loads through the manager when it supports persistence, then tries to register with source
    /// control. It returns S_OK either way.
    /// </summary>
    public int Load(string pszFilename, uint grfMode, int fReadOnly)
    {
        (m_Manager as IPersistableProject)?.Load(pszFilename);
        TryRegisterWithSCC();

        return 0;
    }

    /// <summary>
    /// Registers with the source-control manager once, and only when the manager supplies SCC
    /// information. GetSCCManager(false) leaves a failed lookup open to retry. m_SCCRegistered is
    /// set only after registration succeeds, so a failed attempt is tried again on the next Load.
    /// </summary>
    private void TryRegisterWithSCC()
    {
        SccInformation ctx = (m_Manager as ISccInfoProvider)?.GetSccInformation();
        if (ctx == null || m_SCCRegistered)
            return;

        try
        {
            IVsSccManager2 sessionMgr = GetSCCManager(false);
            if (sessionMgr != null)
            {
                ErrorHandler.ThrowOnFailure(sessionMgr.RegisterSccProject(this, ctx.ProjectName, ctx.AuxPath, ctx.LocalPath, ctx.Provider));
                m_SCCRegistered = true;
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.LogException(ex, "failed to register project with Source Control");
        }
    }

    /// <summary>
    /// Passes a nonzero fRemember as true. A manager without persistence gets NotImplementedCode.
    /// </summary>
    public int Save(string pszSaveAsFileName, int fRemember, uint nFormatIndex)
    {
        var vc = m_Manager as IPersistableProject;
        if (vc == null)
            return NotImplementedCode;

        vc.Save(pszSaveAsFileName, fRemember != 0);
        return 0;
    }

    public int SaveCompleted(string pszFileName)
    {
        return VSConstants.S_OK;
    }

    public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
    {
        // The format index is always 0, matching the empty format list.
        ppszFilename = m_Manager.GetProjectFile();
        pnFormatIndex = 0;
        return VSConstants.S_OK;
    }

    public int GetFormatList(out string ppszFormatList)
    {
        ppszFormatList = "";
        return VSConstants.S_OK;
    }

    public int RemoveItem(uint dwReserved, uint itemId, out int pfResult)
    {
        // Removing items is always refused, with pfResult set to 0.
        pfResult = 0;
        return FailCode;
    }

    /// <summary>
    /// The root id reopens the project file itself in the given editor and returns S_OK. Other
    /// items get explicit editor options only when the caller named an editor type or a physical
    /// view. Otherwise the default editor choice applies.
    /// </summary>
    public int ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr docDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        if (itemid == RootItemId)
        {
            OpenItemEditor(m_Manager.GetProjectFile(), 0, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, docDataExisting, out ppWindowFrame);
            return VSConstants.S_OK;
        }

        RunningDocumentTracker.EditorOptions specifiedEditor = null;
        if (rguidEditorType != Guid.Empty || pszPhysicalView != null)
            specifiedEditor = new RunningDocumentTracker.EditorOptions { EditorType = rguidEditorType, PhysicalView = pszPhysicalView };

        return OpenDocumentWindow(itemid, ref rguidLogicalView, docDataExisting, RunningDocumentTracker.OpenMode.Default, out ppWindowFrame, specifiedEditor);
    }

    public IEditableBuffer GetTextBufferForFile(DocumentLocator file, bool create)
    {
        // Asks the shared buffer store for the file's editable buffer. With create set, it may
        // open a new one.
        return m_TextBuffers.GetEditableBuffer(this, file, create);
    }

    public DocumentEntry GetDocumentData(DocumentLocator file)
    {
        return m_TextBuffers.CreateDocumentEntry(this, file);
    }

    /// <summary>
    /// Reads the text of an open document first. If that throws or returns null, it reads from
    /// disk: a local file directly, a remote one by downloading it into a temporary file that is
    /// read and then disposed. A remote read with no access manager throws.
    /// </summary>
    public string ReadFileText(DocumentLocator file)
    {
        try
        {
            string text = base.documentManager.ReadDocumentText(file);
            if (text != null)
                return text;
        }
        catch
        {
        }

        if (file.Kind == DocumentKind.Local)
            return File.ReadAllText(file.Path);

        if (HierarchyRoot == null)
            throw new Exception("No remote file access manager to read " + file.Path);

        using (var tempFile = HostHelpers.CreateTempFile())
        {
            HierarchyRoot.DownloadFile(file.Path, tempFile.FilePath);
            return File.ReadAllText(tempFile.FilePath);
        }
    }

    // The project's side of the hierarchy (ProjectBase.FileLoader), under the names the project
    // code uses: its files' editable text (GetTextBufferForFile's buffer) and saved copy
    // (GetDocumentData's), their text, saving the open documents of the tree nodes a predicate
    // picks, opening a file and its lines in the editor.
    FileState FileStateProvider.GetFileState(SourcedPath file, bool create) => m_TextBuffers.GetFileState(this, Locate(file), create);

    /// <summary>
    /// Yields null when no document entry is made for the file.
    /// </summary>
    ContentSnapshot FileStateProvider.GetSnapshot(SourcedPath file) => GetDocumentData(Locate(file)) is DocumentEntry entry ? new ContentSnapshot(RunningDocumentCache.FileLines(entry.Lines)) : null;

    string IDeviceCatalog.GetName(SourcedPath path) => ReadFileText(Locate(path));

    /// <summary>
    /// A null predicate selects every open document. Otherwise only ProjectNodeItem entries whose
    /// node passes the predicate are selected.
    /// </summary>
    void IDeviceCatalog.Filter(Func<IProjectNode2, bool> predicate) => NotifyMatchingItems(predicate == null ? null : new Func<ProjectItem2, bool>(item => item is ProjectNodeItem node && predicate(node.Node)));

    void IDeviceCatalog.Select(SourcedPath path, bool flag) => ShowFileInEditor(Locate(path), flag);

    string IDeviceCatalog.Label => GetUniqueProjectName();

    ObservableCollection<string> IDeviceCatalog.GetNames(SourcedPath path) => CreateTextLinesCollection(Locate(path));

    /// <summary>
    /// Only a Remote origin maps to a remote locator. Every other origin becomes local.
    /// </summary>
    static DocumentLocator Locate(SourcedPath path) => new DocumentLocator(path.Path, path.Origin == PathKind.Remote ? DocumentKind.Remote : DocumentKind.Local);

    /// <summary>
    /// Saves each open document that passes the filter. A null filter includes documents with no
    /// project item. The matches are gathered into an array first, so saving can't change the
    /// sequence being walked. Entries with a zero document cookie are skipped.
    /// </summary>
    public void NotifyMatchingItems(Func<ProjectItem2, bool> filter)
    {
        var documents = base.documentManager.OpenDocuments
            .Select(d => new ContextItemPair<RunningDocumentTracker.DocumentEntry, ProjectItem2>(d, GetItem(d.ItemId, false)))
            .Where(p => filter == null || p.Item != null && filter(p.Item))
            .ToArray();

        foreach (var doc in documents)
        {
            if (doc.Context.DocCookie != 0)
                base.documentManager.SaveDocument(this, doc.Context);
        }
    }

    protected override void OnItemSaved(uint itemId, ProjectItem2 item, DocumentLocator file, string newPath)
    {
        base.OnItemSaved(itemId, item, file, newPath);
        // Runs after the base handling, so the buffer is closed only once the save has been
        // processed, using the new path.
        m_TextBuffers.CloseBuffer(file, newPath);
    }

    /// <summary>
    /// While the file opens, m_DocumentBeingOpened lets IsDocumentInProject claim it. The finally
    /// block clears it even when opening throws. No selection span is given.
    /// </summary>
    public void ShowFileInEditor(DocumentLocator file, bool treatAsProjectItem)
    {
        try
        {
            if (treatAsProjectItem)
                m_DocumentBeingOpened = file;

            DocumentOpener.OpenTextView(siteServiceProvider, file.Path, default(TextSpan?));
        }
        finally
        {
            m_DocumentBeingOpened = default(DocumentLocator);
        }
    }

    public int SccGlyphChanged(int cAffectedNodes, uint[] rgitemidAffectedNodes, VsStateIcon[] rgsiNewGlyphs, uint[] rgdwNewSccStatus)
    {
        // The item ids, glyphs and status arrays are read in step, up to cAffectedNodes entries.
        for (int i = 0; i < cAffectedNodes; i++)
            NotifyIconChanged(rgitemidAffectedNodes[i], rgsiNewGlyphs[i], rgdwNewSccStatus[i]);

        return VSConstants.S_OK;
    }

    /// <summary>
    /// Caches the source-control manager. With rememberQuery set, the query is marked done before
    /// the lookup, so a missing service or an exception is not retried. GetStateIcon passes true,
    /// so per-item icon requests don't repeat a failed lookup. With false, a later call may look
    /// again.
    /// </summary>
    private IVsSccManager2 GetSCCManager(bool rememberQuery)
    {
        if (m_SccManager == null && !m_SccManagerQueried)
        {
            try
            {
                if (rememberQuery)
                    m_SccManagerQueried = true;

                m_SccManager = GetService4<SVsSccManager, IVsSccManager2>();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.LogException(ex, "failed to get an instance of SVsSccManager");
            }
        }

        return m_SccManager;
    }

    /// <summary>
    /// Gives glyphs only to local files. Each file's directory is announced and the item state
    /// refreshed before the single-file glyph query. A failed query shows no icon.
    /// </summary>
    protected override VsStateIcon GetStateIcon(ProjectItem2 item)
    {
        IVsSccManager2 sccManager = GetSCCManager(true);
        if (sccManager == null)
            return VsStateIcon.STATEICON_NOSTATEICON;

        DocumentLocator file = item.GetLocator();
        if (file.Kind != DocumentKind.Local)
            return VsStateIcon.STATEICON_NOSTATEICON;

        TryReportDirectoryCreatedInFront(file.Path, null);
        item.RefreshState();

        VsStateIcon[] icons = new VsStateIcon[1];
        uint[] status = new uint[1];
        if (ErrorHandler.Succeeded(sccManager.GetSccGlyph(1, new string[] { file.Path }, icons, status)))
            return icons[0];

        return VsStateIcon.STATEICON_NOSTATEICON;
    }

    /// <summary>
    /// Logs the values and stores them in the manager when it accepts SCC information. It returns
    /// S_OK in every case.
    /// </summary>
    public int SetSccLocation(string pszSccProjectName, string pszSccAuxPath, string pszSccLocalPath, string pszSccProvider)
    {
        Diagnostics2.Log.LogTrace("SetSccLocation(" + pszSccProjectName + ", " + pszSccAuxPath + ", " + pszSccLocalPath + ", " + pszSccProvider + ")");
        var provider = m_Manager as ISccInfoProvider;
        if (provider != null)
            provider.SetSccInformation(new SccInformation { ProjectName = pszSccProjectName, AuxPath = pszSccAuxPath, LocalPath = pszSccLocalPath, Provider = pszSccProvider });

        return 0;
    }

    /// <summary>
    /// A local item reports its one path with a single default flag. Other items report empty
    /// arrays with a zero count. The arrays are allocated in CoTaskMem for the caller.
    /// </summary>
    public int GetSccFiles(uint itemId, VsOle.CALPOLESTR[] rgpszFiles, VsOle.CADWORD[] rgdwFlags)
    {
        DocumentLocator? file = GetItem(itemId, false)?.GetLocator();
        if (file.HasValue && file.Value.Kind == DocumentKind.Local)
        {
            rgpszFiles[0] = SccMarshalHelper.MarshalStrings(new string[] { file.Value.Path });
            rgdwFlags[0] = SccMarshalHelper.MarshalFlags(new tagVsSccFilesFlags[1]);
        }
        else
        {
            rgpszFiles[0] = SccMarshalHelper.MarshalStrings(null);
            rgdwFlags[0] = SccMarshalHelper.MarshalFlags(null);
        }

        return 0;
    }

    public int GetSccSpecialFiles(uint itemId, string pszFilename, VsOle.CALPOLESTR[] rgpszFiles, VsOle.CADWORD[] rgdwFlags)
    {
        return NotImplementedCode;
    }

    /// <summary>
    /// Known paths resolve to their existing id. Until the load is flagged finished, an unknown
    /// local path, or a URL the remote manager knows, gets a new item id. An unknown URL, and any
    /// unknown path after the load, fails. For example, "C:\\x\\a.c" gets a new local item during
    /// the load but fails afterwards.
    /// </summary>
    public override int ParseCanonicalName(string name, out uint itemId)
    {
        if (name == null)
        {
            itemId = 0;
            return FailCode;
        }

        itemId = GetItemIdForPath(name);
        if (itemId != 0)
            return VSConstants.S_OK;

        if (!m_ProgressLoadFlagSet)
        {
            bool isUrl = IsUrl(name);
            if (!isUrl || (m_Manager.GetRemoteFileAccessManager()?.IsKnownRemoteFile(name) ?? false))
                itemId = GetOrAddItemId(new DocumentLocator(name, isUrl ? DocumentKind.Remote : DocumentKind.Local));
        }

        if (itemId == 0)
            return FailCode;

        return VSConstants.S_OK;
    }

    public int AddItemWithSpecific(uint parentId, VSADDITEMOPERATION op, string linkStr, uint existingItemId, string[] filesToOpen, IntPtr dlgOwner, uint flags, ref Guid editorType, string physicalView, ref Guid logicalView, VSADDRESULT[] vsaddResult)
    {
        throw new UnsupportedOperationException();
    }

    public int OpenItemWithSpecific(uint itemID, uint grfEditorFlags, ref Guid editorType, string physicalView, ref Guid logicalView, IntPtr docDataExisting, out IVsWindowFrame windowFrame)
    {
        // Passes the caller's editor flags, editor type and physical view through as explicit
        // editor options.
        return OpenDocumentWindow(itemID, ref logicalView, docDataExisting, RunningDocumentTracker.OpenMode.Default, out windowFrame, new RunningDocumentTracker.EditorOptions { Flags = grfEditorFlags, EditorType = editorType, PhysicalView = physicalView });
    }

    /// <summary>
    /// Succeeds only when the old and new paths are the same and already map to an item. Every
    /// other transfer is traced and throws.
    /// </summary>
    public int TransferItem(string oldMkDoc, string newMkDoc, IVsWindowFrame frame)
    {
        if (oldMkDoc == newMkDoc)
        {
            uint id = GetItemIdForPath(oldMkDoc);
            if (id != 0)
                return VSConstants.S_OK;
        }

        Diagnostics2.Trace.LogTrace("Unsupported TransferItem(" + oldMkDoc + " => " + newMkDoc + ")");
        throw new UnsupportedOperationException();
    }

    /// <summary>
    /// Opens the file's text lines, creating them if needed, and wraps a snapshot of its lines.
    /// Later edits to the collection are written back into the buffer.
    /// </summary>
    public ObservableCollection<string> CreateTextLinesCollection(DocumentLocator file)
    {
        IVsTextLines lines;
        uint id;
        lines = m_TextBuffers.OpenTextLines(this, file, true, out id);
        string[] text = LineEndings.SplitLines(lines);
        return new TextLinesCollection(lines, text);
    }

    public void ApplyFileEdit(FileEditArgs args)
    {
        // Passes the document and the start-rename choice from the edit arguments on to
        // ExpandAndStartRename.
        ExpandAndStartRename(args.Document, args.StartRename);
    }

    /// <summary>
    /// Asks only when the startup project can be read and is a different project. If the user
    /// agrees it sets this one, and a failure to set throws.
    /// </summary>
    public void PromptSetStartupProject()
    {
        var bm = GetService4<SVsSolutionBuildManager, IVsSolutionBuildManager>();
        IVsHierarchy startupProject;
        if (ErrorHandler.Succeeded(bm.get_StartupProject(out startupProject)) && (object)startupProject != this
            && ErrorReporter2.AskYesNo("Do you also want to set " + FileEditorResolver.GetFileDisplayName(m_Manager.GetProjectFile()) + " as a startup project on the solution level?", new object[0]))
            ErrorHandler.ThrowOnFailure(bm.set_StartupProject(this));
    }

    private void OnSaveRequested(object sender, EventArgs e)
    {
        // Saving the project goes through the solution, so it is saved the same way as other
        // solution elements.
        SaveProjectInSolution();
    }

    private string GetSolutionFilePath()
    {
        var solution = GetService4<SVsSolution, IVsSolution>();
        string solutionDir, solutionFile, userOptsFile;
        ErrorHandler.ThrowOnFailure(solution.GetSolutionInfo(out solutionDir, out solutionFile, out userOptsFile));
        // Joins the solution directory and file name reported by the solution service.
        return Path.Combine(solutionDir, solutionFile);
    }

    /// <summary>
    /// A service provider that answers every query with E_FAIL and a null pointer. The parent is
    /// stored but not queried.
    /// </summary>
    private class HierarchyServiceProvider : VsOle.IServiceProvider
    {
        private readonly ProjectHierarchy parent;

        public HierarchyServiceProvider(ProjectHierarchy parent)
        {
            this.parent = parent;
        }

        public int QueryService(ref Guid Serviceguid, ref Guid guid, out IntPtr obj)
        {
            obj = IntPtr.Zero;
            return VSConstants.E_FAIL;
        }
    }

    /// <summary>
    /// Supplies configuration pages from the root item's page provider. It yields null while there
    /// is no root item object.
    /// </summary>
    private class ActiveConfigurationSource : ConfigProvider.IConfigSource
    {
        private readonly ProjectHierarchy project;

        public ActiveConfigurationSource(ProjectHierarchy project)
        {
            this.project = project;
        }

        public ProjectPageSource Pages
        {
            get { return project.RootItemObject?.pageProvider; }
        }
    }

    /// <summary>
    /// An info-bar element that shows a BasicStatusMessage through a StatusOverlayTip. The WPF
    /// element is created on first request. UpdateMessage swaps the data context in place, and
    /// Dispose runs the removal callback passed in.
    /// </summary>
    private class StatusOverlayElement : IVsUIWpfElement, IVsUIElement, IDisposable
    {
        private BasicStatusMessage m_Message;
        private object m_Element;
        private readonly Action<IVsUIElement> m_OnDispose;

        public StatusOverlayElement(BasicStatusMessage message, Action<IVsUIElement> onDispose)
        {
            m_Message = message;
            m_OnDispose = onDispose;
        }

        public int CreateFrameworkElement(out object element)
        {
            // Created once. Later calls return the same element, so message updates reach the
            // visible instance.
            if (m_Element == null)
                m_Element = new StatusOverlayTip { DataContext = m_Message };

            element = m_Element;
            return VSConstants.S_OK;
        }

        public int GetFrameworkElement(out object element)
        {
            // Null until CreateFrameworkElement has run.
            element = m_Element;
            return VSConstants.S_OK;
        }

        public int get_DataSource(out IVsUISimpleDataSource ppDataSource)
        {
            ppDataSource = null;
            return VSConstants.S_OK;
        }

        public int put_DataSource(IVsUISimpleDataSource pDataSource)
        {
            return VSConstants.S_OK;
        }

        public int TranslateAccelerator(IVsUIAccelerator pAccel)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int GetUIObject(out object ppUnk)
        {
            ppUnk = this;
            return VSConstants.S_OK;
        }

        public void Dispose()
        {
            m_OnDispose?.Invoke(this);
        }

        /// <summary>
        /// Returns false for a null message, which tells GetService4 to drop this bar. Otherwise it
        /// rebinds any element already created.
        /// </summary>
        public bool UpdateMessage(BasicStatusMessage message)
        {
            if (message == null)
                return false;

            m_Message = message;
            if (m_Element != null)
                ((System.Windows.FrameworkElement)m_Element).DataContext = message;

            return true;
        }
    }

    /// <summary>
    /// Runs a completion action when disposed, so a using block sends the After notification once
    /// its file operation is done. Failures are logged, so Dispose doesn't throw.
    /// </summary>
    private class SccOperationScope : IDisposable
    {
        private readonly Action m_Completion;

        public SccOperationScope(Action completion)
        {
            m_Completion = completion;
        }

        public void Dispose()
        {
            try
            {
                m_Completion();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.LogException(ex, "failed to complete an SCC-related operation");
            }
        }
    }

    /// <summary>
    /// An error-list entry built from a parsed build message, with text, line and file taken from
    /// it. Entries can't be edited, checked or deleted. The category is BuildCompile unless a
    /// subclass changes it.
    /// </summary>
    private class BuildMessageTask : TaskListItem, IVsErrorItem
    {
        public readonly ProjectHierarchy Project;
        public readonly global::ParsedBuildMessage Message;
        private __VSERRORCATEGORY m_VSCategory;

        public BuildMessageTask(ProjectHierarchy Project, global::ParsedBuildMessage Message)
        {
            this.Project = Project;
            this.Message = Message;
            Text = Message.Body;
            Line = Message.Location.Position.Line;
            Document = Message.Location.File;
            // An error or warning type sets the matching priority and list category. Any other
            // type keeps the default priority and is listed as a message.
            IsTextEditable = IsCheckedEditable = CanDelete = false;
            Category = TaskCategory.BuildCompile;
            switch (Message.MessageType)
            {
                case ParsedBuildMessageType.Error:
                    Priority = TaskPriority.High;
                    m_VSCategory = __VSERRORCATEGORY.EC_ERROR;
                    break;
                case ParsedBuildMessageType.Warning:
                    Priority = TaskPriority.Normal;
                    m_VSCategory = __VSERRORCATEGORY.EC_WARNING;
                    break;
                default:
                    m_VSCategory = __VSERRORCATEGORY.EC_MESSAGE;
                    break;
            }
        }

        protected override void OnNavigate(EventArgs e)
        {
            // The span starts and ends on the message's line, so the editor opens at that line.
            DocumentOpener.OpenTextView(Project.siteServiceProvider, Message.Location.File, new TextSpan { iStartLine = Message.Location.Position.Line, iEndLine = Message.Location.Position.Line });
        }

        public int GetHierarchy(out IVsHierarchy ppHier)
        {
            ppHier = Project;
            return VSConstants.S_OK;
        }

        public int GetCategory(out uint pCategory)
        {
            // Reports the error, warning or message category chosen in the constructor.
            pCategory = (uint)m_VSCategory;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Keeps the BuildCompile category set by the base constructor.
    /// </summary>
    private class PlainBuildTask : BuildMessageTask
    {
        public PlainBuildTask(ProjectHierarchy Project, global::ParsedBuildMessage Message) : base(Project, Message) { }
    }

    /// <summary>
    /// Moves the entry to the CodeSense category. AddErrorTask creates this type, and
    /// ClearErrorTasks removes by it.
    /// </summary>
    private class CategorizedBuildTask : BuildMessageTask
    {
        public CategorizedBuildTask(ProjectHierarchy Project, global::ParsedBuildMessage Message) : base(Project, Message)
        {
            Category = TaskCategory.CodeSense;
        }
    }

    /// <summary>
    /// Reacts only to active configuration changes. Every other update event returns S_OK without
    /// acting.
    /// </summary>
    private class SolutionUpdateListener : IVsUpdateSolutionEvents
    {
        private readonly IVsSolutionBuildManager m_BuildManager;

        public SolutionUpdateListener(IVsSolutionBuildManager buildManager)
        {
            m_BuildManager = buildManager;
        }

        public int UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            return VSConstants.S_OK;
        }

        public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            return VSConstants.S_OK;
        }

        public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            return VSConstants.S_OK;
        }

        public int UpdateSolution_Cancel()
        {
            return VSConstants.S_OK;
        }

        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            // Only projects of this type are handled. The active configuration must be a
            // ConfigProvider.ProjectConfig, and its settings are then shown.
            var project = pIVsHierarchy as ProjectHierarchy;
            if (project != null)
            {
                IVsProjectCfg[] cfgs = new IVsProjectCfg[1];
                try
                {
                    ErrorHandler.ThrowOnFailure(m_BuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, project, cfgs));
                    var cfg = cfgs[0] as ConfigProvider.ProjectConfig;
                    if (cfg != null)
                        cfg.ShowProjectSettings();
                    else
                        throw new Exception(string.Format("Active project configuration ({0}) is of invalid type", cfgs[0]));
                }
                catch (Exception ex)
                {
                    // Lookup failures and wrong configuration types are traced and not rethrown,
                    // so the event still returns S_OK.
                    Diagnostics2.Trace.LogException(ex, "failed to apply active configuration change");
                }
            }

            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Builds COM counted arrays in CoTaskMem. A null input gives a zero count and a null pointer.
    /// </summary>
    private static class SccMarshalHelper
    {
        public static VsOle.CALPOLESTR MarshalStrings(string[] arr)
        {
            VsOle.CALPOLESTR calpolestr2;
            calpolestr2 = default(VsOle.CALPOLESTR);
            if (arr != null)
            {
                calpolestr2.cElems = (uint)arr.Length;
                // Each string pointer takes the native pointer size, and the write position steps
                // by that size. For example, one string on a 64-bit process uses 8 bytes.
                int num = Marshal.SizeOf(typeof(IntPtr));
                calpolestr2.pElems = Marshal.AllocCoTaskMem(arr.Length * num);
                IntPtr ptr2 = calpolestr2.pElems;
                foreach (string str in arr)
                {
                    // Each string is copied into its own CoTaskMem block, and its address is
                    // written into the array.
                    IntPtr val = Marshal.StringToCoTaskMemUni(str);
                    Marshal.WriteIntPtr(ptr2, val);
                    ptr2 = new IntPtr(ptr2.ToInt64() + num);
                }
            }
            return calpolestr2;
        }

        public static VsOle.CADWORD MarshalFlags(tagVsSccFilesFlags[] enumerable)
        {
            VsOle.CADWORD cadword2;
            cadword2 = default(VsOle.CADWORD);
            if (enumerable != null)
            {
                cadword2.cElems = (uint)enumerable.Length;
                // Each flag is written as a 32-bit value. For example, new tagVsSccFilesFlags[1]
                // gives one zero flag in 4 bytes.
                int num = Marshal.SizeOf(typeof(uint));
                cadword2.pElems = Marshal.AllocCoTaskMem(enumerable.Length * num);
                IntPtr ptr2 = cadword2.pElems;
                foreach (tagVsSccFilesFlags tagVsSccFilesFlags in enumerable)
                {
                    Marshal.WriteInt32(ptr2, (int)tagVsSccFilesFlags);
                    ptr2 = new IntPtr(ptr2.ToInt64() + num);
                }
            }
            return cadword2;
        }
    }

    /// <summary>
    /// A list of strings that mirrors each change onto the wrapped text buffer, one item per line.
    /// base.OnCollectionChanged runs first, so observers are notified before the buffer is updated,
    /// or before an unsupported change throws.
    /// </summary>
    private class TextLinesCollection : ObservableCollection<string>
    {
        private readonly IVsTextLines lines;

        public TextLinesCollection(IVsTextLines lines, string[] initial) : base(initial)
        {
            this.lines = lines;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    throw new Exception("Removing all lines from the text editor is not supported");
                case NotifyCollectionChangedAction.Move:
                    throw new Exception("Moving text editor lines is not supported");

                case NotifyCollectionChangedAction.Add:
                    // New lines are inserted into the buffer at the index where they were added to
                    // the list.
                    LineEndings.InsertLines(lines, e.NewStartingIndex, e.NewItems.OfType<string>().ToArray(), 0, null);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    {
                        // The range runs from the start of the first removed line to the start of
                        // the line after the last one. For example, removing 2 lines at index 3
                        // clears (3,0) to (5,0), including their line breaks.
                        TextSpanExtensions.ReplaceText(lines, new SourceRange(new SourceCoordinates(e.OldStartingIndex, 0), new SourceCoordinates(e.OldStartingIndex + e.OldItems.Count, 0)), "");
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    {
                        // A replacement must swap the same number of lines. Each line is rewritten
                        // from column 0 to its current length, which keeps its line break. Lines
                        // whose length can't be read are skipped.
                        if (e.OldItems.Count != e.NewItems.Count)
                            throw new Exception("Replacing lines with mismatching counts is not supported");

                        for (int i = 0; i < e.OldItems.Count; i++)
                        {
                            int len;
                            if (ErrorHandler.Failed(lines.GetLengthOfLine(e.OldStartingIndex + i, out len)))
                                continue;

                            TextSpanExtensions.ReplaceText(lines, new SourceRange(new SourceCoordinates(e.OldStartingIndex + i, 0), new SourceCoordinates(e.OldStartingIndex + i, len)), (string)e.NewItems[i]);
                        }
                        break;
                    }
            }
        }
    }
}
