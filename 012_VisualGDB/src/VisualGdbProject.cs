/*
 * Connects a project backend to the Visual Studio hierarchy, persistence, configuration,
 * source-control and task-list interfaces, and hands most real work to Backend and the ProjectBase
 * base class. IDE calls such as IsDocumentInProject, GetMkDocument and OpenItem resolve an item id
 * first through project items and then through external documents registered on demand. Handlers
 * with event signatures turn backend state into IDE state: load status becomes an info bar, build
 * messages become task-list entries, and change notifications go through ApplyBackendChanges. File
 * operations are checked with source control in query-then-after pairs, where the "after" half is
 * deferred to a disposable returned to the caller. State shared across methods includes the lazily
 * created task provider, the pending automatic build request, the SCC manager stored at load, and
 * the document currently being shown.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio.CppEngine;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Builder;
using VisualGDB.Common_GUI.WPF;
using File = System.IO.File;
using OLE = Microsoft.VisualStudio.OLE.Interop;

[ComVisible(true)]
internal partial class VisualGdbProject : ProjectBase, IVsProject2, IVsProject, IVsGetCfgProvider, IPersistFileFormat, OLE.IPersist, IClangJalsaVioCompatibleProjectHost, IProjectFileSource, IVsSccProject2, IVsProject3
{
    /// <summary>
    /// Stored by RegisterWithSourceControl when the SCC service is found; while null,
    /// GetSccStatusIcon shows no glyph, and once set it stops any further registration attempt.
    /// </summary>
    IVsSccManager2 m_SccProjectManager;

    /// <summary>
    /// Shows, refreshes or removes the load-status info bar. A failed load status is latched into
    /// m_LoadFailed before the thread check, so the flag is set even when the first call comes from
    /// a background thread; everything after that check runs on the thread whose id is
    /// BuildThreadId.
    /// </summary>
    void ShowProjectLoadStatusBar(object sender, EventArgs e)
    {
        if (Backend.GetLoadStatus().Failed)
            m_LoadFailed = true;

        // Any other thread reposts the whole call with the same sender and arguments through
        // PackageWindow.BeginInvoke and returns, so the UI work below never runs off that thread;
        // the repost re-reads the load status when it runs.
        if (BuildThreadId != Thread.CurrentThread.ManagedThreadId)
        {
            // ReSharper disable once PossiblyMistakenUseOfParamsMethod
            PackageWindow.BeginInvoke(new Action(() => ShowProjectLoadStatusBar(sender, e)));
            return;
        }

        try
        {
            var status = Backend.GetLoadStatus().Message;
            // An existing bar takes a new non-null message in place and nothing else changes. A
            // null message makes UpdateMessage return false, and a missing bar gives null, which
            // is not true; both fall through to rebuild or remove the bar.
            if (OverlayFormTool?.UpdateMessage(status) == true)
                return;

            // Disposing the old element runs its remove callback, which takes it off its host
            // before a replacement is added, so at most one bar from this project is shown.
            OverlayFormTool?.Dispose();
            OverlayFormTool = null;
            // A null status leaves no bar at all once the old one has been removed.
            if (status != null)
            {
                var shell = this.SSC<SVsUIShell, IVsUIShell>() ?? throw new Exception("Missing UI shell service");
                var guid = new Guid("{3AE79031-E1BC-11D0-8F78-00A0C9110057}");

                // The frame is looked up with the flags and GUID as given; a null frame, a failed
                // property fetch or a null host skips the bar without raising an error.
                shell.FindToolWindow(8388608u, ref guid, out var windowFrame);
                if (windowFrame != null && Microsoft.VisualStudio.ErrorHandler.Succeeded(windowFrame.GetProperty(-5033, out var infoBarHost)) && infoBarHost != null)
                {
                    // AddInfoBar and RemoveInfoBar are found by reflection on the host's runtime
                    // type; if either is missing, nothing is shown and OverlayFormTool stays null,
                    // so the next call tries again.
                    var infoBarMethod = infoBarHost.GetType().GetMethod("AddInfoBar");
                    var deleteMethod = infoBarHost.GetType().GetMethod("RemoveInfoBar");

                    if (infoBarMethod != null && deleteMethod != null)
                    {
                        // The remove callback captures this infoBarHost and deleteMethod, so
                        // disposing the element later removes it from the same host it was added
                        // to.
                        OverlayFormTool = new StatusOverlayElement(status, element => deleteMethod.Invoke(infoBarHost, new object[] { element }));
                        infoBarMethod.Invoke(infoBarHost, new object[] { OverlayFormTool });
                        return;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure, including a missing UI shell service, is logged and not rethrown, so
            // the event that invoked this handler is not interrupted.
            Log.Errors.LogException(exception, "failed to create a project load status bar");
        }
    }

    /// <summary>
    /// Asks the document-tracking service whether a file operation may proceed and returns a
    /// disposable whose Dispose sends the matching OnAfter notification. Null comes back when the
    /// service or the file list is missing, for an operation kind with no case, or after an
    /// unexpected error is logged. A refusal is thrown as OperationCanceledException. The file
    /// change belongs between this call and the Dispose of its result.
    /// </summary>
    private IDisposable RequestSccSourceFileOperation(FileOperation request)
    {
        try
        {
            var tag = this.SSC<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (tag == null)
                return null;
            if (request.Files == null || request.Files.Length == 0)
                return null;
            var length = request.Files.Length;
            // Each file's directory is reported first; the service already fetched is passed along
            // so TryReportDirectoryToSourceControl does not look it up again.
            foreach (var path in request.Files)
                TryReportDirectoryToSourceControl(path, tag);
            switch (request.Operation)
            {
                case FileOperationKind.AddFile:
                    // OnQueryAddFiles writes one summary result into numArray; a failed HRESULT or
                    // any summary other than AddOK cancels the whole batch.
                    var numArray = new VSQUERYADDFILERESULTS[1];
                    if (Microsoft.VisualStudio.ErrorHandler.Failed(tag.OnQueryAddFiles(this, length, request.Files, new VSQUERYADDFILEFLAGS[length], numArray, null))
                                || numArray[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK)
                        throw new OperationCanceledException("Source Control Logic does not allow adding this file");
                    // The lambda captures length and request.Files now, so the OnAfterAddFiles
                    // call made at Dispose reports the same list that was queried.
                    return new ScopedSccOperation(() => tag.OnAfterAddFiles(this, length, request.Files));
                case FileOperationKind.RenameFile:
                    // Rename checks the single old/new pair from GetOldFile() and NewFile;
                    // pfRenameCanContinue of 0 is treated as a veto, the same as a failed HRESULT.
                    if (Microsoft.VisualStudio.ErrorHandler.Failed(tag.OnQueryRenameFile(this, request.GetOldFile(), request.NewFile, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags, out var pfRenameCanContinue)) || pfRenameCanContinue == 0)
                        throw new OperationCanceledException("Source Control Logic does not allow renaming this file");
                    return new ScopedSccOperation(() => tag.OnAfterRenameFile(this, request.GetOldFile(), request.NewFile, VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags));
                case FileOperationKind.RemoveFile:
                    var rgResults = new VSQUERYREMOVEFILERESULTS[1];
                    // As with adding, the single summary result decides for all files: anything
                    // other than RemoveOK cancels.
                    if (Microsoft.VisualStudio.ErrorHandler.Failed(tag.OnQueryRemoveFiles(this, length, request.Files, new VSQUERYREMOVEFILEFLAGS[length], rgResults, null))
                                || rgResults[0] != VSQUERYREMOVEFILERESULTS.VSQUERYREMOVEFILERESULTS_RemoveOK)
                        throw new OperationCanceledException("Source Control Logic does not allow removing this file");

                    // ReSharper disable once PossiblyMistakenUseOfParamsMethod
                    return new ScopedSccOperation(() => tag.OnAfterRemoveFiles(this, length, request.Files, new VSREMOVEFILEFLAGS[length]));
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a source-control veto reaches the caller; only other exceptions are
            // logged and turned into a null result.
            throw;
        }
        catch (Exception exception)
        {
            Log.Errors.LogException(exception, "failed to request an SCC-related operation");
        }

        return null;
    }

    /// <summary>
    /// Reports the key that PathHelper.NormalizeDirectoryPath derives from a path to source control
    /// at most once per project. The key is added to ReportedDirectoriesToSourceControl before the
    /// query, so a key that is refused, or whose query throws, is never retried. Two files giving
    /// the same key cause one OnQueryAddDirectories call.
    /// </summary>
    private void TryReportDirectoryToSourceControl(string originalFile, IVsTrackProjectDocuments2 service = null)
    {
        if (originalFile == null)
            return;
        var key = PathHelper.NormalizeDirectoryPath(originalFile);
        if (key == null || ReportedDirectoriesToSourceControl.Contains(key))
            return;
        ReportedDirectoriesToSourceControl.Add(key);
        try
        {
            // The optional parameter lets RequestSccSourceFileOperation share its lookup;
            // GetSccStatusIcon passes none, so the service is fetched here.
            service = service ?? this.SSC<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (service == null)
                return;
            var rgpszMkDocuments = new[] { key };
            var rgResults = new VSQUERYADDDIRECTORYRESULTS[1];
            if (Microsoft.VisualStudio.ErrorHandler.Failed(service.OnQueryAddDirectories(this, rgpszMkDocuments.Length, rgpszMkDocuments, new VSQUERYADDDIRECTORYFLAGS[rgpszMkDocuments.Length], rgResults, null))
                        || rgResults[0] != VSQUERYADDDIRECTORYRESULTS.VSQUERYADDDIRECTORYRESULTS_AddOK)
                return;
            // Sent only after the query succeeded and returned AddOK for the single directory.
            service.OnAfterAddDirectories(this, rgpszMkDocuments.Length, rgpszMkDocuments);
        }
        catch (Exception exception)
        {
            Log.Errors.LogException(exception, "failed to report directory (" + key + ") to SCC");
        }
    }

    /// <summary>
    /// Atomically takes and clears the request stored by RequestAutoBackendBuild, so a request is
    /// handed out at most once even if two threads ask; later calls get null until another build is
    /// requested.
    /// </summary>
    public BuildRequest TakeBuildRequest()
    {
        return Interlocked.Exchange(ref AutoBatchedModificationRequest, null);
    }

    /// <summary>
    /// Maps the backend's declared action to solution build flags and starts an update of this
    /// project only. Rebuild combines the BUILD and CLEAN flags; any other type throws before the
    /// pending request is touched.
    /// </summary>
    private void RequestAutoBackendBuild(object sender, BuildRequest request)
    {
        var manager = this.SSC<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
        VSSOLNBUILDUPDATEFLAGS buildUpdateFlags;
        switch (request.DeclaredBackendAction)
        {
            case BuildType.Build:
                buildUpdateFlags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
                break;
            case BuildType.Clean:
                buildUpdateFlags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            case BuildType.Rebuild:
                buildUpdateFlags = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD | VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            default:
                throw new Exception("Invalid build type requested");
        }

        try
        {
            // The request is stored before the update starts so it can be picked up through
            // TakeBuildRequest during the build; if starting fails, the field is cleared so the
            // request is not handed to a later, unrelated build.
            AutoBatchedModificationRequest = request;
            // The count 1U matches the one-element hierarchy array holding this project.
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(manager.StartUpdateProjectConfigurations(1U, new IVsHierarchy[] { this }, (uint)buildUpdateFlags, 0));
        }
        catch
        {
            AutoBatchedModificationRequest = null;
            throw;
        }
    }

    /// <summary>
    /// Saves the project file through the solution, identifying it by the running-document cookie
    /// that Editors returns for the backend's project file path.
    /// </summary>
    public void SaveProjectElement()
    {
        var docCookie = Editors.GetDocumentCookie(Backend.GetProjectFilePath());

        var solution = (IVsSolution)m_ServiceProvider.GetService(typeof(SVsSolution));

        solution.SaveSolutionElement(0, this, docCookie);
    }

    /// <summary>
    /// Adds a message to the task list only when its file path contains "://"; a null file or a
    /// path without it returns false and adds nothing. The task provider is created on first use.
    /// </summary>
    public bool AddBuildTask(ParsedBuildMessage message, VSTASKPRIORITY priority)
    {
        if (message.File?.Contains("://") != true)
            return false;

        if (m_TaskProvider == null)
            m_TaskProvider = new TaskProvider(m_PackageServiceProvider);

        m_TaskProvider.Tasks.Add(new ProjectBuildMessageTask(this, message));
        return true;
    }

    /// <summary>
    /// Removes only ProjectBuildMessageTask entries, leaving BuildErrorTask entries from
    /// UpdateBuildErrorTasks. The index is stepped back after each RemoveAt so the element that
    /// shifted into slot i is checked: with [P, P, B], i=0 removes the first P, returns to 0,
    /// removes the second, then keeps B. ResumeRefresh runs in finally even if removal throws.
    /// </summary>
    public void ClearNavigableTasks()
    {
        if (m_TaskProvider == null)
            return;

        try
        {
            m_TaskProvider.SuspendRefresh();
            for (int i = 0; i < m_TaskProvider.Tasks.Count; i++)
                if (m_TaskProvider.Tasks[i] is ProjectBuildMessageTask)
                    m_TaskProvider.Tasks.RemoveAt(i--);
        }
        finally
        {
            m_TaskProvider.ResumeRefresh();
        }
    }

    /// <summary>
    /// Replaces every BuildErrorTask entry with new ones for the given messages, leaving
    /// ProjectBuildMessageTask entries alone. A null array with no provider yet returns early;
    /// otherwise the provider is created, old error tasks are removed and the new ones added within
    /// one suspended refresh.
    /// </summary>
    private void UpdateBuildErrorTasks(object sender, ParsedBuildMessage[] messages)
    {
        if (m_TaskProvider == null && messages == null)
            return;

        if (m_TaskProvider == null)
            m_TaskProvider = new TaskProvider(m_PackageServiceProvider);

        try
        {
            m_TaskProvider.SuspendRefresh();
            for (int i = 0; i < m_TaskProvider.Tasks.Count; i++)
                if (m_TaskProvider.Tasks[i] is BuildErrorTask)
                    m_TaskProvider.Tasks.RemoveAt(i--);

            foreach (var message in messages.EnsureNotNull())
                m_TaskProvider.Tasks.Add(new BuildErrorTask(this, message));
        }
        finally
        {
            m_TaskProvider.ResumeRefresh();
        }

        // The Error List is activated whenever any task remains, which includes project build
        // message tasks left from earlier, not only the errors just added; a failed activation is
        // logged as a diagnostic only.
        if (m_TaskProvider.Tasks.Count > 0)
        {
            try
            {
                var dte = this.SSC<EnvDTE.DTE, EnvDTE80.DTE2>();
                dte.ToolWindows.ErrorList.Parent.Activate();
            }
            catch (Exception exception)
            {
                Log.Diagnostics.LogException(exception, "Failed to activate error pane");
            }
        }
    }

    /// <summary>
    /// Pulls the pending changes from Backend and applies them to the hierarchy.
    /// </summary>
    private void OnBackendChanged(object sender, EventArgs e)
    {
        ApplyBackendChanges(Backend.GetChanges());
    }

    /// <summary>
    /// Null while Backend is null.
    /// </summary>
    protected override Type ProjectType => Backend?.GetProjectType();

    /// <summary>
    /// Only the project id GUID is answered from Backend; every other property and item goes to the
    /// base implementation.
    /// </summary>
    public override int GetGuidProperty(uint itemid, int propid, out Guid pguid)
    {
        if ((__VSHPROPID)propid == __VSHPROPID.VSHPROPID_ProjectIDGuid)
        {
            pguid = Backend.GetProjectGuid();
            return VSConstants.S_OK;
        }

        return base.GetGuidProperty(itemid, propid, out pguid);
    }

    /// <summary>
    /// Four properties are answered here and any other gives null. ProjectDir and Name both come
    /// from the project file path: "C:\work\demo.proj" gives "C:\work" and "demo". ExtObject builds
    /// a new BrowseObjectProvider on every request.
    /// </summary>
    protected override object GetObjectProperty(__VSHPROPID propId)
    {
        switch (propId)
        {
            case __VSHPROPID.VSHPROPID_ConfigurationProvider:
                return m_ConfigurationProvider;
            case __VSHPROPID.VSHPROPID_ExtObject:
                return new BrowseObjectProvider(this.SSC<EnvDTE.DTE, EnvDTE.DTE>(), this);
            case __VSHPROPID.VSHPROPID_ProjectDir:
                return Path.GetDirectoryName(Backend.GetProjectFilePath());
            case __VSHPROPID.VSHPROPID_Name:
                return Path.GetFileNameWithoutExtension(Backend.GetProjectFilePath());
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves a path in three steps: a project item found by normalized path (intrinsic
    /// priority), then a remote file known to Backend's remote access (registered as external,
    /// CanAddAsExternal), then the document ShowDocument is navigating to. Otherwise pfFound is 0,
    /// pitemid keeps FindItemByPath's 0, and S_OK is still returned.
    /// </summary>
    public int IsDocumentInProject(string pszMkDocument, out int pfFound, VSDOCUMENTPRIORITY[] pdwPriority, out uint pitemid)
    {
        // The path is normalized in place, so the remote and shown-document checks below compare
        // against the normalized form too.
        ProjectBase.NormalizePath(ref pszMkDocument);
        pitemid = FindItemByPath(pszMkDocument);
        if (pitemid != 0)
        {
            pfFound = 1;
            if (pdwPriority != null)
                pdwPriority[0] = VSDOCUMENTPRIORITY.DP_Intrinsic;
            return VSConstants.S_OK;
        }

        // A null remote file access counts as not found.
        if (Backend.GetRemoteFileAccess()?.IsKnownRemoteFile(pszMkDocument) ?? false)
        {
            pfFound = 1;
            pitemid = RegisterExternalDocument(new DocumentReference(pszMkDocument, DocumentLocation.Remote));
            if (pdwPriority != null)
                pdwPriority[0] = VSDOCUMENTPRIORITY.DP_CanAddAsExternal;
            return VSConstants.S_OK;
        }

        // m_DocumentBeingShown is only set during ShowDocument's navigation, so this case claims
        // that file only while it opens; pdwPriority is left untouched here.
        if (m_DocumentBeingShown.Path == pszMkDocument)
        {
            pfFound = 1;
            pitemid = RegisterExternalDocument(m_DocumentBeingShown);
            return VSConstants.S_OK;
        }

        pfFound = 0;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Project items are tried first, then registered external documents; E_INVALIDARG when neither
    /// yields a path.
    /// </summary>
    public int GetMkDocument(uint itemid, out string pbstrMkDocument)
    {
        pbstrMkDocument = GetItem(itemid, false)?.GetReference().Path;
        if (pbstrMkDocument != null)
            return VSConstants.S_OK;

        pbstrMkDocument = GetExternalDocument(itemid).Path;
        if (pbstrMkDocument != null)
            return VSConstants.S_OK;

        return VSConstants.E_INVALIDARG;
    }

    public int OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        return OpenItemInternal(itemid, ref rguidLogicalView, punkDocDataExisting, EditorService.OpenKind.Default, out ppWindowFrame, null);
    }

    /// <summary>
    /// Opens an item id either as a registered external document or as a project item whose
    /// reference is Local or Remote. Unknown ids and items at any other location return
    /// E_INVALIDARG with a null frame. The optional options carry editor flags, editor type and
    /// physical view from OpenItemWithSpecific.
    /// </summary>
    internal int OpenItemInternal(uint itemid, ref Guid logicalView, IntPtr punkDocDataExisting, EditorService.OpenKind kind, out IVsWindowFrame frame, OpenOptions options = null)
    {
        var item = GetItem(itemid, false);
        if (item == null)
        {
            var externalDocument = GetExternalDocument(itemid);
            if (externalDocument.Path != null)
            {
                frame = Editors.OpenDocument(new ItemIdentity(this, itemid), externalDocument, kind, false, logicalView, options);
                return VSConstants.S_OK;
            }

            frame = null;
            return VSConstants.E_INVALIDARG;
        }

        var document = item.GetReference();
        if (document.Location != DocumentLocation.Local && document.Location != DocumentLocation.Remote)
        {
            frame = null;
            return VSConstants.E_INVALIDARG;
        }

        frame = Editors.OpenDocument(new ItemIdentity(this, itemid), document, kind, false, logicalView, options);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The same provider is returned for every item id.
    /// </summary>
    public int GetItemContext(uint itemid, out OLE.IServiceProvider ppSP)
    {
        ppSP = m_ItemContextProvider;
        return VSConstants.S_OK;
    }

    public int GenerateUniqueItemName(uint itemidLoc, string pszExt, string pszSuggestedRoot, out string pbstrItemName)
    {
        throw new NotSupportedException();
    }

    public int AddItem(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, VSADDRESULT[] pResult)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the same object as the ConfigurationProvider hierarchy property.
    /// </summary>
    public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
    {
        ppCfgProvider = m_ConfigurationProvider;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// A new identity is built on each read, always pointing at the root item.
    /// </summary>
    public override ItemIdentity ProjectContext => new ItemIdentity { Project = this, ItemId = ProjectBase.RootItemId };

    /// <summary>
    /// Uses Backend itself when it implements the project interface; otherwise goes one level
    /// through Backend as a host; null when it is neither.
    /// </summary>
    IClangJalsaVioCompatibleProject IClangJalsaVioCompatibleProjectHost.Project
    {
        get
        {
            var project = Backend as IClangJalsaVioCompatibleProject;
            if (project == null)
            {
                var host = Backend as IClangJalsaVioCompatibleProjectHost;
                if (host == null)
                    return null;
                project = host.Project;
            }
            return project;
        }
    }

    /// <summary>
    /// After base siting, a SolutionBuildEventSink is advised on the build manager so active
    /// configuration changes reach the configuration objects; the advise cookie is discarded. A
    /// null provider or a missing build manager skips the subscription.
    /// </summary>
    public override int SetSite(OLE.IServiceProvider psp)
    {
        int result = base.SetSite(psp);
        if (psp != null)
        {
            var buildManager = this.SSC<SVsSolutionBuildManager, IVsSolutionBuildManager>();
            if (buildManager != null)
            {
                m_UpdateSolutionEvents = new SolutionBuildEventSink(buildManager);
                buildManager.AdviseUpdateSolutionEvents(m_UpdateSolutionEvents, out _);
            }
        }
        return result;
    }

    /// <summary>
    /// Removes the info bar and disposes Backend before closing the base. Tasks are cleared under
    /// suspended refresh, then the provider is disposed and nulled, so a later AddBuildTask or
    /// UpdateBuildErrorTasks would build a fresh one.
    /// </summary>
    public override int Close()
    {
        OverlayFormTool?.Dispose();
        OverlayFormTool = null;
        ((IDisposable)Backend).Dispose();
        if (m_TaskProvider != null)
        {
            m_TaskProvider.SuspendRefresh();
            m_TaskProvider.Tasks.Clear();
            m_TaskProvider.ResumeRefresh();
            m_TaskProvider.Dispose();
            m_TaskProvider = null;
        }
        return base.Close();
    }

    public int GetClassID(out Guid pClassID)
    {
        pClassID = m_ClassId;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Only a ProjectFileStore backend can report changes; any other backend always reads as
    /// unmodified.
    /// </summary>
    public bool HasUnsavedChanges => (Backend as ProjectFileStore)?.IsModified() ?? false;

    public override IRemoteFileAccessManager FileAccessManager => Backend.GetRemoteFileAccess();

    /// <summary>
    /// GetSolutionPath is run through ContentHelpers.InvokeOnMainThread, so this property can be
    /// read from any thread.
    /// </summary>
    public string SolutionPath => ContentHelpers.InvokeOnMainThread(new ContentHelpers.ContentProvider<string>(GetSolutionPath));

    /// <summary>
    /// Maps HasUnsavedChanges to the COM flag: 1 when modified, 0 otherwise.
    /// </summary>
    int IPersistFileFormat.IsDirty(out int pfIsDirty)
    {
        pfIsDirty = HasUnsavedChanges ? 1 : 0;
        return VSConstants.S_OK;
    }

    public int InitNew(uint nFormatIndex)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The file is loaded only when Backend is a ProjectFileStore; source-control registration and
    /// the S_OK result follow for every backend.
    /// </summary>
    public int Load(string pszFilename, uint grfMode, int fReadOnly)
    {
        (Backend as ProjectFileStore)?.LoadProjectFile(pszFilename);
        RegisterWithSourceControl();
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Registers the project with the SCC manager once. It returns early when Backend has no SCC
    /// information or a manager is already stored; the manager is stored before RegisterSccProject,
    /// so a registration that fails and is logged is not attempted again on a later load.
    /// </summary>
    private void RegisterWithSourceControl()
    {
        var sccInformation = (Backend as SccProjectSource)?.GetSccInformation();
        if (sccInformation == null || m_SccProjectManager != null)
            return;

        try
        {
            m_SccProjectManager = this.SSC<SVsSccManager, IVsSccManager2>();
            if (m_SccProjectManager != null)
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_SccProjectManager.RegisterSccProject(this, sccInformation.ProjectName, sccInformation.AuxPath, sccInformation.LocalPath, sccInformation.Provider));
        }
        catch (Exception exception)
        {
            Log.Errors.LogException(exception, "failed to register project with Source Control");
        }
    }

    /// <summary>
    /// Non-store backends return NotImplementedResult; otherwise the nonzero COM flag fRemember is
    /// passed to the store as a bool.
    /// </summary>
    public int Save(string pszFilename, int fRemember, uint nFormatIndex)
    {
        var store = Backend as ProjectFileStore;
        if (store == null)
            return ProjectBase.NotImplementedResult;

        store.SaveProjectFile(pszFilename, fRemember != 0);
        return VSConstants.S_OK;
    }

    public int SaveCompleted(string pszFilename)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The backend's project file path is reported with format index 0, matching the single empty
    /// entry from GetFormatList.
    /// </summary>
    public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
    {
        ppszFilename = Backend.GetProjectFilePath();
        pnFormatIndex = 0;
        return VSConstants.S_OK;
    }

    public int GetFormatList(out string ppszFormatList)
    {
        ppszFormatList = "";
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Removing items is refused for every item: pfResult is 0 and FailedResult is returned.
    /// </summary>
    public int RemoveItem(uint dwReserved, uint itemid, out int pfResult)
    {
        pfResult = 0;
        return ProjectBase.FailedResult;
    }

    /// <summary>
    /// The root item reopens the project file itself with the requested editor type and views; any
    /// other item falls back to OpenItem, which uses only the logical view.
    /// </summary>
    public int ReopenItem(uint itemid, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        if (itemid == ProjectBase.RootItemId)
        {
            ReopenDocumentWithEditor(Backend.GetProjectFilePath(), 0u, ref rguidEditorType, pszPhysicalView, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
            return VSConstants.S_OK;
        }

        return OpenItem(itemid, ref rguidLogicalView, punkDocDataExisting, out ppWindowFrame);
    }

    public EditorDocumentResult CreateEditorDocument(DocumentReference document, bool openInEditor)
    {
        return EditorFiles.CreateDocument(this, document, openInEditor);
    }

    /// <summary>
    /// Editor text is preferred; an exception or a null from Editors falls through to reading the
    /// file. Local documents are read from disk; others are downloaded into a temp file through
    /// FileAccessManager, read, and the temp file disposed. Without an access manager a non-local
    /// document throws.
    /// </summary>
    public string ReadDocumentText(DocumentReference document)
    {
        try
        {
            var text = Editors.GetDocumentText(document);
            if (text != null)
                return text;
        }
        catch
        {
        }

        if (document.Location == DocumentLocation.Local)
            return File.ReadAllText(document.Path);

        if (FileAccessManager == null)
            throw new Exception("No remote file access manager to read " + document.Path);

        using (var tempFile = ContentHelpers.CreateTempFile())
        {
            FileAccessManager.DownloadFile(document.Path, tempFile.Path);
            return File.ReadAllText(tempFile.Path);
        }
    }

    /// <summary>
    /// Pairs every open editor document with its project item. A null filter selects all of them,
    /// including documents with no project item; with a filter, only documents that have an item
    /// are offered to it. The list is copied by ToArray before processing, and entries with cookie
    /// 0 are skipped.
    /// </summary>
    public void ApplyToDocuments(Func<DocumentItem, bool> filter)
    {
        var documents = Editors.OpenDocuments
                               .Select(entry => new DocumentPair<EditorService.DocumentEntry, DocumentItem>(entry, GetItem(entry.ItemId, false)))
                               .Where(pair => filter == null || pair.Second != null && filter(pair.Second))
                               .ToArray();

        foreach (var pair in documents)
            if (pair.First.Cookie != 0)
                Editors.ProcessDocument(this, pair.First);
    }

    /// <summary>
    /// Base renaming runs first, then EditorFiles is told the new path for the same document.
    /// </summary>
    protected override void OnDocumentRenamed(uint itemId, DocumentItem item, DocumentReference document, string newPath)
    {
        base.OnDocumentRenamed(itemId, item, document, newPath);
        EditorFiles.OnDocumentRenamed(document, newPath);
    }

    /// <summary>
    /// When treatAsExternal is set, m_DocumentBeingShown lets IsDocumentInProject claim the path
    /// while the editor opens it; the finally resets it even if navigation throws, so the claim
    /// never outlives this call.
    /// </summary>
    public void ShowDocument(DocumentReference document, bool treatAsExternal)
    {
        try
        {
            if (treatAsExternal)
                m_DocumentBeingShown = document;
            EditorNavigator.NavigateTo(m_ServiceProvider, document.Path, null);
        }
        finally
        {
            m_DocumentBeingShown = default(DocumentReference);
        }
    }

    /// <summary>
    /// Applies each node's new glyph and status in order; the three arrays are read at indexes 0
    /// through cAffectedNodes-1.
    /// </summary>
    public int SccGlyphChanged(int cAffectedNodes, uint[] rgitemidAffectedNodes, VsStateIcon[] rgsiNewGlyphs, uint[] rgdwNewSccStatus)
    {
        for (int i = 0; i < cAffectedNodes; i++)
            UpdateSccGlyph(rgitemidAffectedNodes[i], rgsiNewGlyphs[i], rgdwNewSccStatus[i]);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// No icon without a stored SCC manager or for a non-local document. Otherwise the document's
    /// directory is reported first, once per key, then the glyph for that one path is queried; a
    /// failed query gives no icon.
    /// </summary>
    protected override VsStateIcon GetSccStatusIcon(DocumentItem item)
    {
        var manager = m_SccProjectManager;
        if (manager == null)
            return VsStateIcon.STATEICON_NOSTATEICON;

        var document = item.GetReference();
        if (document.Location != DocumentLocation.Local)
            return VsStateIcon.STATEICON_NOSTATEICON;

        var icons = new VsStateIcon[1];
        var sccStatus = new uint[1];
        TryReportDirectoryToSourceControl(document.Path);
        if (Microsoft.VisualStudio.ErrorHandler.Succeeded(manager.GetSccGlyph(1, new[] { document.Path }, icons, sccStatus)))
            return icons[0];

        return VsStateIcon.STATEICON_NOSTATEICON;
    }

    /// <summary>
    /// The location is stored only when Backend is an SccProjectSource; S_OK is returned either
    /// way.
    /// </summary>
    public int SetSccLocation(string pszSccProjectName, string pszSccAuxPath, string pszSccLocalPath, string pszProvider)
    {
        if (Backend is SccProjectSource source)
            source.SetSccInformation(new SccInformation { ProjectName = pszSccProjectName, AuxPath = pszSccAuxPath, LocalPath = pszSccLocalPath, Provider = pszProvider });
        return VSConstants.S_OK;
    }

    /// <summary>
    /// A local document yields one path and one zero flag as CoTaskMem arrays; any other location
    /// yields empty arrays with null pointers. The caller owns and frees the blocks, as usual for
    /// these COM counted arrays.
    /// </summary>
    public int GetSccFiles(uint itemid, OLE.CALPOLESTR[] pCaStringsOut, OLE.CADWORD[] pCaFlagsOut)
    {
        var document = GetItem(itemid, true).GetReference();
        if (document.Location == DocumentLocation.Local)
        {
            pCaStringsOut[0] = SccMarshalHelper.ToCoTaskMemStringArray(new[] { document.Path });
            // new tagVsSccFilesFlags[1] gives one zero-valued flag, matching the single path
            // above.
            pCaFlagsOut[0] = SccMarshalHelper.ToCoTaskMemFlagsArray(new tagVsSccFilesFlags[1]);
        }
        else
        {
            pCaStringsOut[0] = SccMarshalHelper.ToCoTaskMemStringArray(null);
            pCaFlagsOut[0] = SccMarshalHelper.ToCoTaskMemFlagsArray(null);
        }
        return VSConstants.S_OK;
    }

    public int GetSccSpecialFiles(uint itemid, string pszSccFile, OLE.CALPOLESTR[] pCaStringsOut, OLE.CADWORD[] pCaFlagsOut)
    {
        return ProjectBase.NotImplementedResult;
    }

    public override int ParseCanonicalName(string pszName, out uint pitemid)
    {
        pitemid = FindItemByPath(pszName);
        if (pitemid != 0)
            return VSConstants.S_OK;

        if (!m_LoadFailed)
            pitemid = RegisterExternalDocument(new DocumentReference(pszName, pszName.Contains("://") ? DocumentLocation.Remote : DocumentLocation.Local));

        if (pitemid == 0)
            return ProjectBase.FailedResult;

        return VSConstants.S_OK;
    }

    public int AddItemWithSpecific(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, VSADDRESULT[] pResult)
    {
        throw new UnsupportedOperationException();
    }

    /// <summary>
    /// The editor flags, editor type and physical view are bundled into OpenOptions for the editor
    /// service.
    /// </summary>
    public int OpenItemWithSpecific(uint itemid, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        return OpenItemInternal(itemid, ref rguidLogicalView, punkDocDataExisting, EditorService.OpenKind.Default, out ppWindowFrame,
                                new OpenOptions { Flags = grfEditorFlags, EditorType = rguidEditorType, PhysicalView = pszPhysicalView });
    }

    /// <summary>
    /// Only a no-op transfer is accepted: same old and new path, and the path already a project
    /// item. Anything else is logged and throws.
    /// </summary>
    public int TransferItem(string pszMkDocumentOld, string pszMkDocumentNew, IVsWindowFrame punkWindowFrame)
    {
        if (pszMkDocumentOld == pszMkDocumentNew)
        {
            if (FindItemByPath(pszMkDocumentOld) != 0)
                return VSConstants.S_OK;
        }

        Log.Diagnostics.LogMessage("Unsupported TransferItem(" + pszMkDocumentOld + " => " + pszMkDocumentNew + ")");
        throw new UnsupportedOperationException();
    }

    /// <summary>
    /// Forwards the event's item and kind to the base change handling.
    /// </summary>
    private void OnProjectEvent(object sender, ProjectEventArgs e)
    {
        OnProjectItemChanged(e.Item, e.Kind);
    }

    private void OnSaveRequested(object sender, EventArgs e)
    {
        SaveProjectElement();
    }

    /// <summary>
    /// Combines the solution directory and file name reported by IVsSolution; a failed
    /// GetSolutionInfo throws. SolutionPath calls this on the main thread.
    /// </summary>
    private string GetSolutionPath()
    {
        var solution = this.SSC<SVsSolution, IVsSolution>();
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(solution.GetSolutionInfo(out var solutionDirectory, out var solutionFile, out _));
        return Path.Combine(solutionDirectory, solutionFile);
    }

    #region Editor Helpers

    /// <summary>
    /// Loads the document's text buffer and returns its lines as a collection whose later edits are
    /// written back into that same buffer.
    /// </summary>
    public ObservableCollection<string> CreateDocumentLines(DocumentReference filePath)
    {
        IVsTextLines lines = EditorFiles.LoadTextFileContents(this, filePath, true, out _);
        var contents = TextLinesHelper.GetLineList(lines);
        var collection = new TextLinesCollection(lines, contents);
        return collection;
    }

    /// <summary>
    /// Keeps an IVsTextLines buffer in step with edits to this collection; each change is written
    /// to the buffer after the base has raised CollectionChanged.
    /// </summary>
    class TextLinesCollection : ObservableCollection<string>
    {
        public TextLinesCollection(IVsTextLines lines, string[] initialContents) :
            base(initialContents)
        {
            this.Lines = lines;
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    // Removing n lines at index k deletes from (k,0) to (k+n,0): removing 2 lines
                    // at index 3 replaces (3,0)-(5,0) with an empty string.
                    TextEditor.ReplaceText(Lines, new TextRange(new SourceCoordinates(e.OldStartingIndex, 0),
                        new SourceCoordinates(e.OldStartingIndex + e.OldItems.Count, 0)), "");
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // New items are inserted as lines starting at NewStartingIndex.
                    TextLinesHelper.InsertLinesIntoBuffer(Lines, e.NewStartingIndex,
                        e.NewItems.OfType<string>().ToArray(), 0, null);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    // Replace works line by line, so old and new counts must match.
                    if (e.OldItems.Count != e.NewItems.Count)
                        throw new Exception("Replacing lines with mismatching counts is not supported");
                    // Each line is rewritten from column 0 to its current length, so its line
                    // break is kept; a line whose length cannot be read is skipped.
                    for (int i=0;i<e.OldItems.Count;i++)
                        if (!Microsoft.VisualStudio.ErrorHandler.Failed(Lines.GetLengthOfLine(e.OldStartingIndex + i, out var length)))
                            TextEditor.ReplaceText(Lines, new TextRange(new SourceCoordinates(e.OldStartingIndex + i, 0), new SourceCoordinates(e.OldStartingIndex + i, length)),
                                (string) e.NewItems[i]);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    throw new Exception("Moving text editor lines is not supported");

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    throw new Exception("Removing all lines from the text editor is not supported");
            }
        }

        /// <summary>
        /// The buffer every collection change is written to.
        /// </summary>
        public IVsTextLines Lines { get; }
    }
    #endregion

    /// <summary>
    /// Answers every service query with E_FAIL and a null pointer.
    /// </summary>
    private class ServiceProviderAdapter : OLE.IServiceProvider
    {
        readonly VisualGdbProject m_Project;

        public ServiceProviderAdapter(VisualGdbProject project)
        {
            m_Project = project;
        }

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            return VSConstants.E_FAIL;
        }
    }

    private class ProjectHostAdapter : ProjectHosting.ProjectHostBase
    {
        readonly VisualGdbProject m_Project;

        public ProjectHostAdapter(VisualGdbProject project)
        {
            m_Project = project;
        }

        /// <summary>
        /// Exposes Backend's configurations, or null while Backend is null.
        /// </summary>
        public BuildConfigurationSource ConfigurationSource => m_Project.Backend?.Configurations;
    }

    /// <summary>
    /// The element placed in the info bar. The WPF StatusOverlayTip is created on the first
    /// CreateFrameworkElement and reused after that; GetFrameworkElement returns null before then.
    /// Dispose runs the remove callback supplied by ShowProjectLoadStatusBar.
    /// </summary>
    private class StatusOverlayElement : IVsUIWpfElement, IVsUIElement, IDisposable
    {
        BasicStatusMessage m_Message;
        readonly Action<IVsUIElement> m_Remove;
        FrameworkElement m_Element;

        public StatusOverlayElement(BasicStatusMessage message, Action<IVsUIElement> remove)
        {
            m_Message = message;
            m_Remove = remove;
        }

        public int CreateFrameworkElement(out object ppUnkElement)
        {
            if (m_Element == null)
                m_Element = new StatusOverlayTip { DataContext = m_Message };
            ppUnkElement = m_Element;
            return VSConstants.S_OK;
        }

        public int GetFrameworkElement(out object ppUnkElement)
        {
            ppUnkElement = m_Element;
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
            m_Remove?.Invoke(this);
        }

        /// <summary>
        /// Returns false for null so the caller removes the bar. A new message is stored even
        /// before the element exists, so a later CreateFrameworkElement binds the latest one.
        /// </summary>
        public bool UpdateMessage(BasicStatusMessage message)
        {
            if (message == null)
                return false;

            m_Message = message;
            if (m_Element != null)
                m_Element.DataContext = message;
            return true;
        }
    }

    /// <summary>
    /// Defers the OnAfter source-control notification until Dispose; each Dispose runs the
    /// completion, and any exception from it is logged, not thrown.
    /// </summary>
    private class ScopedSccOperation : IDisposable
    {
        readonly Action m_Completion;

        public ScopedSccOperation(Action completion)
        {
            m_Completion = completion;
        }

        public void Dispose()
        {
            try
            {
                m_Completion();
            }
            catch (Exception exception)
            {
                Log.Errors.LogException(exception, "failed to complete an SCC-related operation");
            }
        }
    }

    private class BuildMessageTask : Task, IVsErrorItem
    {
        readonly VisualGdbProject m_Project;
        readonly ParsedBuildMessage m_Message;
        readonly __VSERRORCATEGORY m_Category;

        public BuildMessageTask(VisualGdbProject project, ParsedBuildMessage message)
        {
            m_Project = project;
            m_Message = message;
            Text = message.EffectiveMessage;
            Line = message.Line - 1;
            Document = message.File;
            IsTextEditable = false;
            IsCheckedEditable = false;
            CanDelete = false;
            Category = (TaskCategory)30;

            // Any type other than error, fatal error or warning keeps the default priority and is
            // listed as a message.
            switch (message.Type)
            {
                case BuildMessageType.Error:
                case BuildMessageType.FatalError:
                    Priority = TaskPriority.High;
                    m_Category = __VSERRORCATEGORY.EC_ERROR;
                    break;
                case BuildMessageType.Warning:
                    Priority = TaskPriority.Normal;
                    m_Category = __VSERRORCATEGORY.EC_WARNING;
                    break;
                default:
                    m_Category = __VSERRORCATEGORY.EC_MESSAGE;
                    break;
            }
        }

        protected override void OnNavigate(EventArgs e)
        {
            // Navigation opens the message's file at the same 0-based line used for the task.
            EditorNavigator.NavigateTo(m_Project.m_ServiceProvider, m_Message.File, new TextSpan { iStartLine = m_Message.Line - 1, iEndLine = m_Message.Line - 1 });
        }

        public int GetHierarchy(out IVsHierarchy ppProject)
        {
            ppProject = m_Project;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Returns the error category chosen in the constructor: error, warning or message.
        /// </summary>
        public int GetCategory(out uint pCategory)
        {
            pCategory = (uint)m_Category;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// A separate type so UpdateBuildErrorTasks can remove its own entries by type without touching
    /// ProjectBuildMessageTask entries.
    /// </summary>
    private class BuildErrorTask : BuildMessageTask
    {
        public BuildErrorTask(VisualGdbProject project, ParsedBuildMessage message)
            : base(project, message)
        {
        }
    }

    /// <summary>
    /// A separate type so ClearNavigableTasks removes only these entries; the category set by the
    /// base constructor is overwritten here.
    /// </summary>
    private class ProjectBuildMessageTask : BuildMessageTask
    {
        public ProjectBuildMessageTask(VisualGdbProject project, ParsedBuildMessage message)
            : base(project, message)
        {
            Category = (TaskCategory)10;
        }
    }

    /// <summary>
    /// Only OnActiveProjectCfgChange does work; the other solution build callbacks return S_OK.
    /// </summary>
    private class SolutionBuildEventSink : IVsUpdateSolutionEvents
    {
        readonly IVsSolutionBuildManager m_BuildManager;

        public SolutionBuildEventSink(IVsSolutionBuildManager buildManager)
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

        /// <summary>
        /// For any VisualGdbProject hierarchy, the active configuration is looked up and, if it
        /// implements IConfigurationNotifier, told it was activated; exceptions from that call are
        /// swallowed and S_OK is always returned.
        /// </summary>
        public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            if (pIVsHierarchy is VisualGdbProject project)
            {
                var configurations = new IVsProjectCfg[1];
                int result = m_BuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, project, configurations);
                if (Microsoft.VisualStudio.ErrorHandler.Succeeded(result))
                {
                    try
                    {
                        (configurations[0] as ProjectHosting.IConfigurationNotifier)?.OnActivated();
                    }
                    catch
                    {
                    }
                }
            }
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Builds COM counted arrays in CoTaskMem; a null input gives a zero count and a null pointer.
    /// Strings get one pointer-sized slot each, pointing to its own Unicode CoTaskMem copy: in a
    /// 64-bit process, two strings use a 16-byte block plus two string blocks. Flags take 4 bytes
    /// each.
    /// </summary>
    private static class SccMarshalHelper
    {
        public static OLE.CALPOLESTR ToCoTaskMemStringArray(string[] strings)
        {
            var result = default(OLE.CALPOLESTR);
            if (strings != null)
            {
                result.cElems = (uint)strings.Length;
                int pointerSize = Marshal.SizeOf(typeof(IntPtr));
                result.pElems = Marshal.AllocCoTaskMem(strings.Length * pointerSize);
                IntPtr cursor = result.pElems;
                foreach (var str in strings)
                {
                    Marshal.WriteIntPtr(cursor, Marshal.StringToCoTaskMemUni(str));
                    // The cursor is advanced through ToInt64 so the same arithmetic works with
                    // both 4- and 8-byte pointers.
                    cursor = new IntPtr(cursor.ToInt64() + pointerSize);
                }
            }
            return result;
        }

        public static OLE.CADWORD ToCoTaskMemFlagsArray(tagVsSccFilesFlags[] flags)
        {
            var result = default(OLE.CADWORD);
            if (flags != null)
            {
                result.cElems = (uint)flags.Length;
                int elementSize = Marshal.SizeOf(typeof(uint));
                result.pElems = Marshal.AllocCoTaskMem(flags.Length * elementSize);
                IntPtr cursor = result.pElems;
                foreach (var flag in flags)
                {
                    Marshal.WriteInt32(cursor, (int)flag);
                    cursor = new IntPtr(cursor.ToInt64() + elementSize);
                }
            }
            return result;
        }
    }
}
