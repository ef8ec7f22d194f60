/*
 * Connects a Visual Studio project hierarchy to the project object held in q1, to source control,
 * to the build manager and to the editor. Most interface calls either forward to q1 or map a path
 * to an item id and back. Source-control changes work in two steps: RequestSccOperation runs the
 * query callbacks up front and returns a disposable that sends the matching "after" notification
 * when the caller disposes it. Build requests are stored in j1 before the solution build manager
 * starts, so the build side can collect them later with TakePendingBuildRequest. The nested types
 * cover the load-status info bar, error-list tasks, COM array marshaling and a line collection
 * whose edits are written back into an editor buffer.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ProjectEngine;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

[ComVisible(true)]
internal partial class ProjectHierarchy : qy2, IVsProject2, IVsProject, IVsGetCfgProvider, IPersistFileFormat, IPersist, IClangJalsaVioCompatibleProjectHost, IDeviceCatalog, dp1, IVsSccProject2, IVsProject3, ih3
{
    /// <summary>
    /// Passed as the flags argument to FindToolWindow when ShowLoadStatusBar looks up its host
    /// frame.
    /// </summary>
    private const uint FindToolWindowFlags = 0x800000;
    /// <summary>
    /// Property id read from that frame. The object it returns must expose AddInfoBar and
    /// RemoveInfoBar methods.
    /// </summary>
    private const int InfoBarHostPropertyId = -5033;

    public void ShowLoadStatusBar()
    {
        // The l1 flag is set on the calling thread, before any marshaling. ParseCanonicalName
        // reads it to decide whether unknown paths may still get item ids.
        if (q1.i_2().d)
            l1 = true;
        // Work is only done on the thread whose managed id is stored in h1. Any other caller
        // re-posts this same method through u1.BeginInvoke and returns at once.
        if (h1 != Thread.CurrentThread.ManagedThreadId)
        {
            u1.BeginInvoke(new Action(ShowLoadStatusBar), Array.Empty<object>());
            return;
        }
        try
        {
            var m = q1.i_2().b;
            // An info bar that already exists is reused when UpdateStatusMessage accepts the new
            // message. It refuses only a null message, and then the code below disposes the bar
            // and returns.
            if (t?.UpdateStatusMessage(m) ?? false)
                return;
            // Disposing runs the RemoveInfoBar callback captured at creation, so the old bar
            // leaves the frame before a new one is added.
            t?.Dispose();
            t = null;
            if (m == null)
                return;
            var o = q1<SVsUIShell, IVsUIShell>() ?? throw new Exception("Missing UI shell service");
            Guid n = new Guid("{3AE79031-E1BC-11D0-8F78-00A0C9110057}");
            IVsWindowFrame p;
            o.FindToolWindow(FindToolWindowFlags, ref n, out p);
            if (p == null)
                return;
            object o2;
            if (Microsoft.VisualStudio.ErrorHandler.Failed(p.GetProperty(InfoBarHostPropertyId, out o2)) || o2 == null)
                return;
            // Both methods are found by reflection on the property object. If either is missing,
            // no bar is shown.
            var p2 = o2.GetType().GetMethod("AddInfoBar");
            var o3 = o2.GetType().GetMethod("RemoveInfoBar");
            if (p2 == null || o3 == null)
                return;
            // The disposal callback passes the element itself to RemoveInfoBar, which ties its
            // removal to Dispose.
            t = new StatusBarElement(m, x => o3.Invoke(o2, new object[] { x }));
            p2.Invoke(o2, new object[] { t });
        }
        catch (Exception ex)
        {
            // Failures are only logged, so project loading continues without the bar.
            eo2.j1.n(ex, "failed to create a project load status bar");
        }
    }
    /// <summary>
    /// Asks the document tracker for permission before a file add, rename or remove. It returns a
    /// DeferredAction whose Dispose sends the matching OnAfter notification, so the caller should
    /// dispose it after doing the file operation. It returns null when there is no tracker, no
    /// paths, an operation kind it does not handle, or a logged non-cancel error.
    /// </summary>
    private IDisposable RequestSccOperation(fq1 h)
    {
        try
        {
            var p = q1<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (p == null)
                return null;
            // An empty or null path list returns null before the switch, and this holds for
            // renames too.
            if (h.e == null || h.e.Length == 0)
                return null;
            var l = h.e.Length;
            // Each path is reported to ReportDirectoryToScc before the query. That method
            // remembers what it has already reported, so repeated paths add no further queries.
            foreach (var m in h.e)
                ReportDirectoryToScc(m, p);
            switch (h.f)
            {
                case m91.o1:
                    var o = new VSQUERYADDFILERESULTS[1];
                    // A failed HRESULT or any result other than AddOK cancels the add by throwing
                    // OperationCanceledException.
                    if (Microsoft.VisualStudio.ErrorHandler.Failed(p.OnQueryAddFiles(this, l, h.e, new VSQUERYADDFILEFLAGS[l], o, null)) || o[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddOK)
                        throw new OperationCanceledException("Source Control Logic does not allow adding this file");
                    return new DeferredAction(() => p.OnAfterAddFiles(this, l, h.e));
                case m91.o4:
                    int q;
                    // A zero in q means the tracker refused the rename, and so does a failed
                    // HRESULT.
                    var n = p.OnQueryRenameFile(this, h.b(), h.c, 0, out q);
                    if (Microsoft.VisualStudio.ErrorHandler.Failed(n) || q == 0)
                    {
                        // Once IgnoreSourceControlRenamingErrors is true, a refusal is ignored
                        // without asking and the rename goes ahead.
                        if (global::f2.h2.s_2().Common.Other.IgnoreSourceControlRenamingErrors == false)
                        {
                            bool no2 = false;
                            // If the user declines, the rename is cancelled. If the user agrees
                            // and ticks the checkbox, no2 becomes true and the ignore setting is
                            // stored for later renames.
                            if (!oi2.y("Visual Studio's Source Control logic rejected renaming of " + Path.GetFileName(h.b()) + ". Do you want to proceed renaming it anyway?", "Ignore further source control errors", ref no2, VisualGDB.GUI.WPF.AdvancedMessageBox.MessageBoxImageType.Warning))
                                throw new OperationCanceledException("Source Control Logic does not allow renaming this file");
                            else if (no2)
                            {
                                global::f2.h2.s_2().Common.Other.IgnoreSourceControlRenamingErrors = true;
                                global::f2.h2.s_2().Save();
                            }
                        }
                    }
                    // Rename notifications use h.b() and h.c rather than the array in h.e.
                    return new DeferredAction(() => p.OnAfterRenameFile(this, h.b(), h.c, 0));
                case m91.q2:
                    var o2 = new VSQUERYREMOVEFILERESULTS[1];
                    var no = p.OnQueryRemoveFiles(this, l, h.e, new VSQUERYREMOVEFILEFLAGS[l], o2, null);
                    if (Microsoft.VisualStudio.ErrorHandler.Failed(no) || o2[0] != VSQUERYREMOVEFILERESULTS.VSQUERYREMOVEFILERESULTS_RemoveOK)
                        throw new OperationCanceledException("Source Control Logic does not allow removing this file");
                    // Remove works like add: any result other than RemoveOK cancels, and success
                    // defers OnAfterRemoveFiles.
                    return new DeferredAction(() => p.OnAfterRemoveFiles(this, l, h.e, new VSREMOVEFILEFLAGS[l]));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellations are rethrown so the caller drops the file operation. Every other
            // exception is logged below and ends with a null return.
            throw;
        }
        catch (Exception ex)
        {
            eo2.j1.n(ex, "failed to request an SCC-related operation");
        }
        return null;
    }
    private void ReportDirectoryToScc(string h, IVsTrackProjectDocuments2 p = null)
    {
        if (h == null)
            return;
        string n = tb3.n(h);
        // The value from tb3.n is the key into v. Keys already present are skipped, so each one is
        // queried at most once.
        if (n == null || v.Contains(n))
            return;
        // The key is added to v before the query runs, so a query that throws or is refused is not
        // retried later.
        v.Add(n);
        try
        {
            if (p == null)
                p = q1<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
            if (p != null)
            {
                string[] l = new string[] { n };
                var o = new VSQUERYADDDIRECTORYRESULTS[1];
                // OnAfterAddDirectories is sent only when the query succeeds and returns AddOK.
                if (!Microsoft.VisualStudio.ErrorHandler.Failed(p.OnQueryAddDirectories(this, l.Length, l, new VSQUERYADDDIRECTORYFLAGS[l.Length], o, null)) && o[0] == VSQUERYADDDIRECTORYRESULTS.VSQUERYADDDIRECTORYRESULTS_AddOK)
                    p.OnAfterAddDirectories(this, l.Length, l);
            }
        }
        catch (Exception ex)
        {
            eo2.j1.n(ex, "failed to report directory (" + n + ") to SCC");
        }
    }
    /// <summary>
    /// Interlocked.Exchange returns the stored request and clears j1 in one atomic step, so a
    /// request can be taken only once.
    /// </summary>
    public o2 TakePendingBuildRequest() => Interlocked.Exchange(ref j1, null);
    /// <summary>
    /// Reads j1 without clearing it.
    /// </summary>
    public o2 PeekPendingBuildRequest() => j1;
    /// <summary>
    /// Converts a build, clean or rebuild request into solution build flags. It stores the request
    /// in j1, then starts an update of this single project.
    /// </summary>
    private void OnBuildRequested(object _, o2 h)
    {
        var n = q1<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
        VSSOLNBUILDUPDATEFLAGS o = 0;
        switch (h.c)
        {
            case VirtualProjectBuildType.Build:
                o = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
                break;
            case VirtualProjectBuildType.Clean:
                o = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            case VirtualProjectBuildType.Rebuild:
                // Rebuild is sent as the build and clean flags combined.
                o = VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD | VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_CLEAN;
                break;
            default:
                throw new Exception("Invalid build type requested");
        }
        try
        {
            // j1 is set before StartUpdateProjectConfigurations, so the build started by that call
            // can find the request.
            j1 = h;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(n.StartUpdateProjectConfigurations(1, new IVsHierarchy[] { this }, (uint)o, 0));
        }
        catch
        {
            // If starting the build fails, the stored request is cleared before the exception goes
            // on.
            j1 = null;
            throw;
        }
    }
    public void SaveProjectElement()
    {
        var l = base.h2.v(q1.f_2());
        IVsSolution n = (IVsSolution)e3.GetService(typeof(SVsSolution));
        n.SaveSolutionElement(0, this, l);
    }
    /// <summary>
    /// For example, a path containing "://" counts as remote. A plain disk path or null does not.
    /// </summary>
    private static bool IsRemotePath(string u) => u?.Contains("://") ?? false;
    /// <summary>
    /// Adds a BuildUrlTask to the task list only when the message's document path is remote, and
    /// returns whether it did. The TaskProvider is created on first use.
    /// </summary>
    public bool AddBuildTask(p52 u, VSTASKPRIORITY v)
    {
        if (!IsRemotePath(u.h.a))
            return false;
        if (l == null)
            l = new Microsoft.VisualStudio.Shell.TaskProvider(eo);
        l.Tasks.Add(new BuildUrlTask(this, u));
        return true;
    }
    public void ClearBuildTasks()
    {
        if (l == null)
            return;
        try
        {
            l.SuspendRefresh();
            // RemoveAt(n--) moves the index back, so the element that slides into slot n is
            // checked as well. Refresh is suspended during the loop and resumed in finally even if
            // removal throws.
            for (int n = 0; n < l.Tasks.Count; n++)
                if (l.Tasks[n] is BuildUrlTask)
                {
                    l.Tasks.RemoveAt(n--);
                }
        }
        finally
        {
            l.ResumeRefresh();
        }
    }
    public void ReloadProjectState()
    {
        g3(q1.l_2());
    }
    protected override Type ComObjectType => q1?.v7();
    public override int GetGuidProperty(uint b, int a, out Guid c)
    {
        __VSHPROPID h = (__VSHPROPID)a;
        switch (h)
        {
            // The project id GUID comes from q1. Every other property is handled by the base
            // class.
            case __VSHPROPID.VSHPROPID_ProjectIDGuid:
                c = q1.t5();
                return 0;
        }
        return base.GetGuidProperty(b, a, out c);

    }
    /// <summary>
    /// Properties not listed here return null.
    /// </summary>
    protected override object GetProjectProperty(Microsoft.VisualStudio.Shell.Interop.__VSHPROPID a)
    {
        switch (a)
        {
            case __VSHPROPID.VSHPROPID_ConfigurationProvider: return c1;
            case __VSHPROPID.VSHPROPID_ExtObject: return new ha2(q1<EnvDTE.DTE, EnvDTE.DTE>(), this);
            case __VSHPROPID.VSHPROPID_ProjectDir: return Path.GetDirectoryName(q1.f_2());
            case __VSHPROPID.VSHPROPID_ProjectName: return Path.GetFileNameWithoutExtension(q1.f_2());
        }
        return null;
    }
    /// <summary>
    /// Reports whether a path belongs to this project. It checks three sources in order:
    /// ParseCanonicalName, giving intrinsic priority; a remote path recognized by q1.o_2(), giving
    /// external priority; and the path currently being opened by NavigateToDocument. Anything else
    /// returns S_OK with l = 0.
    /// </summary>
    public int IsDocumentInProject(string k, out int l, VSDOCUMENTPRIORITY[] m, out uint n)
    {
        l = 0;
        n = 0;
        try
        {
            qy2.h(ref k);
            // ParseCanonicalName may itself assign a new id to an unknown local path while l1 is
            // unset, so most local paths succeed at this step.
            if (ErrorHandler.Succeeded(ParseCanonicalName(k, out n)))
            {
                l = 1;
                if (m != null && m.Length > 0)
                    m[0] = VSDOCUMENTPRIORITY.DP_Intrinsic;
                return 0;
            }
            if (q1.o_2()?.x_2(k) ?? false)
            {
                l = 1;
                n = d1(new SourcedPath(k, ue3.f));
                if (m != null && m.Length > 0)
                    m[0] = VSDOCUMENTPRIORITY.DP_External;
                return 0;
            }
            else if (f.c == k)
            {
                l = 1;
                n = d1(f);
                return 0;
            }
            else
            {
                l = 0;
                return 0;
            }
        }
        finally
        {
            // Runs in finally, so every outcome is logged when that log is enabled.
            if (eo2.x.h())
                eo2.x.d(string.Format("IsDocumentInProject(\"{0}\", \"{1}\") -> {2}/{3}/{4}", q1.f_2(), k, l, m?.FirstOrDefault(), n));
        }
    }
    public int GetMkDocument(uint b, out string a)
    {
        // The node lookup through o1 is tried first and the n1 lookup second. E_INVALIDARG is
        // returned only when both give no path.
        a = o1(b, false)?.f_4().c;
        if (a != null)
            return 0;
        a = n1(b).c;
        if (a != null)
            return 0;
        // Returned when neither lookup yields a path for the item id.
        return VSConstants.E_INVALIDARG;
    }
    public int OpenItem(uint d, ref Guid e, nint f, out IVsWindowFrame g) => OpenItemInFrame(d, ref e, f, y9.m.c, out g, null);
    /// <summary>
    /// Opens an item in a frame through base.h2.p. Items without a node go through the n1 lookup
    /// and need a non-null path. Items with a node are opened only when their path kind is ue3.c or
    /// ue3.f, and any other kind returns E_INVALIDARG with a null frame.
    /// </summary>
    internal int OpenItemInFrame(uint a, ref Guid b, nint c, y9.m d, out IVsWindowFrame e, y9.b f = null)
    {
        var g = o1(a, false);
        SourcedPath m;
        if (g == null)
        {
            var k = n1(a);
            if (k.c == null)
            {
                e = null;
                return VSConstants.E_INVALIDARG;
            }
            e = base.h2.p(new q5(this, a), k, d, false, b, f);
            return 0;
        }
        else
            m = g.f_4();
        if (m.a != ue3.c && m.a != ue3.f)
        {
            e = null;
            return VSConstants.E_INVALIDARG;
        }
        else
        {
            e = base.h2.p(new q5(this, a), m, d, false, b, f);
            return 0;
        }
    }
    public int GetItemContext(uint a, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider b)
    {
        // The same y provider is returned for every item id.
        b = y;
        return 0;
    }
    public int GenerateUniqueItemName(uint a, string b, string c, out string d)
    {
        throw new NotSupportedException();
    }
    public int AddItem(uint e, VSADDITEMOPERATION a, string d, uint g, string[] b, IntPtr f, VSADDRESULT[] c)
    {
        throw new NotSupportedException();
    }
    public int GetCfgProvider(out IVsCfgProvider a)
    {
        a = c1;
        return 0;
    }
    /// <summary>
    /// Builds a new descriptor on every read, pairing this hierarchy with item id x1.
    /// </summary>
    public override q5 ProjectItemDescriptor
    {
        get
        {
            return new q5 { a = this, b = x1 };
        }
    }
    /// <summary>
    /// Uses q1 directly when it implements the project interface, otherwise the Project of q1's own
    /// host. The result is null when neither applies.
    /// </summary>
    IClangJalsaVioCompatibleProject IClangJalsaVioCompatibleProjectHost.Project => q1 as IClangJalsaVioCompatibleProject ?? ((q1 as IClangJalsaVioCompatibleProjectHost)?.Project);
    public override int SetSite(IOleServiceProvider a)
    {
        // The listener is created and subscribed only when a non-null site is given and the build
        // manager service is available. It is used for active configuration changes.
        var r = base.SetSite(a);
        if (a != null)
        {
            var s = q1<SVsSolutionBuildManager, IVsSolutionBuildManager>();
            if (s != null)
            {
                w1 = new SolutionUpdateListener(s);
                s.AdviseUpdateSolutionEvents(w1, out uint c);
            }
        }

        return r;
    }
    public override int Close()
    {
        // The info bar is disposed first, which removes it from its host frame. After that q1 is
        // disposed and the build tasks are cleared, then the base close runs.
        t?.Dispose();
        t = null;
        ((IDisposable)q1).Dispose();
        if (l != null)
        {
            l.SuspendRefresh();
            l.Tasks.Clear();
            l.ResumeRefresh();
            l.Dispose();
            l = null;
        }
        return base.Close();
    }
    public int GetClassID(out Guid a)
    {
        a = base.u;
        return 0;
    }
    /// <summary>
    /// False when q1 is not a qq3, so such projects never report as dirty.
    /// </summary>
    public bool HasUnsavedChanges => (q1 as qq3)?.s1_2() ?? false;
    public override za3 RemoteFileAccess => q1.o_2();
    /// <summary>
    /// The solution path comes from GetSolutionFilePath, called through global::f2.s1.
    /// </summary>
    public string SolutionFilePath => global::f2.s1<string>(GetSolutionFilePath);
    int IPersistFileFormat.IsDirty(out int a)
    {
        a = HasUnsavedChanges ? 1 : 0;
        return VSConstants.S_OK;
    }
    public int InitNew(uint a)
    {
        return VSConstants.S_OK;
    }
    /// <summary>
    /// The file path goes to q1 when it is a qq3. Source-control registration runs after that.
    /// </summary>
    public int Load(string a, uint b, int c)
    {
        (q1 as qq3)?.j4(a);
        RegisterWithSourceControl();
        return VSConstants.S_OK;
    }
    /// <summary>
    /// Registers with the SCC manager at most once, guarded by w, and only when q1 supplies SCC
    /// information through j7. Failures are logged, and w stays false so a later call can try
    /// again.
    /// </summary>
    private void RegisterWithSourceControl()
    {
        var r = (q1 as zk1)?.j7();
        if (r == null || w)
            return;
        try
        {
            var s = GetSccManager(false);
            if (s != null)
            {
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(s.RegisterSccProject(this, r.ProjectName, r.AuxPath, r.LocalPath, r.Provider));
                // Set only after RegisterSccProject succeeds.
                w = true;
            }
        }
        catch (Exception ex)
        {
            eo2.j1.n(ex, "failed to register project with Source Control");
        }
    }
    public int Save(string c, int b, uint a)
    {
        var d = (q1 as qq3);
        if (d == null)
            return qy2.v;
        // A nonzero b is passed on as true.
        d.k_6(c, b != 0);
        return VSConstants.S_OK;
    }
    public int SaveCompleted(string a)
    {
        return VSConstants.S_OK;
    }
    public int GetCurFile(out string b, out uint a)
    {
        b = q1.f_2();
        a = 0;
        return VSConstants.S_OK;
    }
    public int GetFormatList(out string a)
    {
        a = "";
        return VSConstants.S_OK;
    }
    public int RemoveItem(uint b, uint a, out int c) { c = 0; return qy2.u2; }
    public int ReopenItem(uint b, ref Guid f, string c, ref Guid e, nint d, out IVsWindowFrame a)
    {
        // The item x1 is reopened through k2 using the project file path. Other items go through
        // OpenItemInFrame.
        if (b == x1)
        {
            k2(q1.f_2(), 0, ref f, c, ref e, d, out a);
            return VSConstants.S_OK;
        }
        y9.b g = null;
        // Editor overrides are passed on only when an editor GUID or a physical view is given.
        if (f != default(Guid) || c != null)
            g = new y9.b { ig = f, c = c };
        return OpenItemInFrame(b, ref e, d, y9.m.c, out a, g);
    }
    public FileState GetDocumentEntry(SourcedPath h, bool r) => this.r.d(this, h, r);
    public fu GetDocumentFile(SourcedPath h) => r.b(this, h);
    /// <summary>
    /// Text is taken from base.h2.g first, and any exception there falls through to the file reads.
    /// A local path is then read from disk. A remote path is fetched by RemoteFileAccess.j_2 into
    /// the path v.a and read from there.
    /// </summary>
    public string ReadItemText(SourcedPath g)
    {
        try
        {
            string v = base.h2.g(g);
            if (v != null)
                return v;
        }
        catch { }
        if (g.a == ue3.c)
            return File.ReadAllText(g.c);
        if (RemoteFileAccess == null)
            throw new Exception("No remote file access manager to read " + g.c);
        // The object from global::f2.c1() supplies v.a and is disposed when the using block ends.
        using (var v = global::f2.c1())
        {
            RemoteFileAccess.j_2(g.c, v.a);
            return File.ReadAllText(v.a);
        }
    }
    public void RefreshMatchingItems(Func<IProjectNode2, bool> l)
    {
        // Each y9.d entry is paired with its node from o1. A null filter matches every entry, even
        // those without a node, while a given filter skips entries whose node is null.
        var m = base.h2.s.Select(d => new global::m<y9.d, IProjectNode2>(d, o1(d.a, false))).Where(h => l == null || (h.e != null && l(h.e))).ToArray();
        // Only entries whose l.b is nonzero are passed to base.h2.c.
        foreach (var h in m)
            if (h.l.b != 0)
                base.h2.c(this, h.l);
    }
    protected override void NotifyItemChanged(uint b, IProjectNode2 c, SourcedPath d, string a)
    {
        base.NotifyItemChanged(b, c, d, a);
        r.h(d, a);
    }
    public void NavigateToDocument(SourcedPath b, bool a)
    {
        try
        {
            // When a is true, f holds the path while rv2.a opens it, so IsDocumentInProject claims
            // that document during the call. The finally block always resets f.
            if (a)
                f = b;
            rv2.a(e3, b.c, default(TextSpan?));
        }
        finally
        {
            f = default(SourcedPath);
        }
    }
    public int SccGlyphChanged(int d, uint[] c, VsStateIcon[] a, uint[] b)
    {
        // Processes the first d entries of the three arrays in step, passing each triple to b1.
        for (int i = 0; i < d; i++)
            b1(c[i], a[i], b[i]);
        return VSConstants.S_OK;
    }
    /// <summary>
    /// Caches the SCC manager in u. If a is true, r1 is set before the lookup, so after one attempt
    /// with a true no further lookups are made even if it failed. With a false, the lookup is
    /// repeated while u is null.
    /// </summary>
    private IVsSccManager2 GetSccManager(bool a)
    {
        if (u == null && !r1)
            try
            {
                if (a)
                    r1 = true;
                u = q1<SVsSccManager, IVsSccManager2>();
            }
            catch (Exception ex)
            {
                eo2.j1.n(ex, "failed to get an instance of SVsSccManager");
            }
        return u;
    }
    protected override VsStateIcon GetStateIcon(IProjectNode2 k)
    {
        IVsSccManager2 h = GetSccManager(true);
        if (h == null)
            return VsStateIcon.STATEICON_NOSTATEICON;
        var j = k.f_4();
        // Only local paths of kind ue3.c get a source-control glyph.
        if (j.a != ue3.c)
            return VsStateIcon.STATEICON_NOSTATEICON;
        // The path is reported to ReportDirectoryToScc before the glyph is read.
        ReportDirectoryToScc(j.c);
        k.k_2();
        VsStateIcon[] n = new VsStateIcon[1];
        uint[] l = new uint[1];
        // Asks for the glyph of this single path. If the call fails, no state icon is shown.
        if (ErrorHandler.Succeeded(h.GetSccGlyph(1, new string[] { j.c }, n, l)))
            return n[0];
        return VsStateIcon.STATEICON_NOSTATEICON;
    }
    public int SetSccLocation(string d, string c, string e, string a)
    {
        eo2.j1.d("SetSccLocation(" + d + ", " + c + ", " + e + ", " + a + ")");

        // The SCC information is stored only when q1 is a zk1. S_OK is returned either way.
        if (q1 is zk1 b)
        {
            b.f3_2(new SccInformation { ProjectName = d, AuxPath = c, LocalPath = e, Provider = a });
        }
        return VSConstants.S_OK;
    }
    public int GetSccFiles(uint c, CALPOLESTR[] a, CADWORD[] b)
    {
        var d = o1(c, false)?.f_4();
        // A local item gives a one-element path array with one flag. The flag is the default enum
        // value, zero.
        if (d?.a == ue3.c)
        {
            a[0] = SccFileArrayMarshaler.CreateStringArray(new string[] { d.Value.c });
            b[0] = SccFileArrayMarshaler.CreateFlagsArray(new tagVsSccFilesFlags[1]);
        }
        else
        {
            // Other items get empty arrays: zero elements and a zero pointer.
            a[0] = SccFileArrayMarshaler.CreateStringArray(null);
            b[0] = SccFileArrayMarshaler.CreateFlagsArray(null);
        }
        return VSConstants.S_OK;
    }
    public int GetSccSpecialFiles(uint b, string c, CALPOLESTR[] a, CADWORD[] d)
    {
        // There is no support for bundling specific files in a project (like .Settings files with WinForms projects), so always return the same output...
        return qy2.v;
    }
    /// <summary>
    /// Maps a path to an item id. An id already known from t1 is returned first. Otherwise, while
    /// l1 is unset, d1 is asked for an id: any local path qualifies, but a remote path only if
    /// q1.o_2() recognizes it. A zero id ends in the qy2.u2 error code.
    /// </summary>
    public override int ParseCanonicalName(string pszName, out uint pgrfItem)
    {
        pgrfItem = 0;
        if (pszName == null)
            return qy2.u2;
        pgrfItem = t1(pszName);
        if (pgrfItem != 0)
            return 0;
        if (!l1)
        {
            bool s = IsRemotePath(pszName);
            // A local path gets kind ue3.c and an accepted remote path gets ue3.f, which matches
            // what IsDocumentInProject uses for external documents.
            if (!s || (q1.o_2()?.x_2(pszName) ?? false))
                pgrfItem = d1(new SourcedPath(pszName, s ? ue3.f : ue3.c));
        }
        if (pgrfItem == 0)
            return qy2.u2;
        return 0;
    }
    public int AddItemWithSpecific(uint itemidLoc, VSADDITEMOPERATION dwAddItemOperation, string pszItemName, uint cFilesToOpen, string[] rgpszFilesToOpen, IntPtr hwndDlgOwner, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, VSADDRESULT[] pResult)
    {
        throw new oz1();
    }
    public int OpenItemWithSpecific(uint itemid, uint grfEditorFlags, ref Guid rguidEditorType, string pszPhysicalView, ref Guid rguidLogicalView, nint punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
    {
        // The editor flags, editor type and physical view are packed into y9.b. The logical view
        // GUID is passed as the frame's view.
        return OpenItemInFrame(itemid, ref rguidLogicalView, punkDocDataExisting, y9.m.c, out ppWindowFrame, new y9.b { a = grfEditorFlags, ig = rguidEditorType, c = pszPhysicalView });
    }
    public int TransferItem(string a, string c, IVsWindowFrame b)
    {
        // Only a transfer to the same path that already has an item id is accepted. Any other
        // transfer is logged and throws oz1.
        if (a == c)
        {
            uint d = t1(a);
            if (d != 0)
                return VSConstants.S_OK;
        }
        eo2.x.d("Unsupported TransferItem(" + a + " => " + c + ")");
        throw new oz1();
    }
    /// <summary>
    /// Returns the document's lines as a collection. Adding, removing or replacing entries edits
    /// the underlying text buffer through TextLinesCollection.
    /// </summary>
    public ObservableCollection<string> GetDocumentLines(SourcedPath h)
    {
        var l = r.i(this, h, true, out uint n);
        var m = vi2.i(l);
        return new TextLinesCollection(l, m);
    }
    public void ApplyPendingEdit(s51 q)
    {
        t(q.b, q.a);
    }
    public void PromptSetStartupProject()
    {
        var n = q1<SVsSolutionBuildManager, IVsSolutionBuildManager>();
        if (ErrorHandler.Succeeded(n.get_StartupProject(out IVsHierarchy l)) && l != (IVsHierarchy)this && oi2.v("Do you also want to set " + tb3.i(q1.f_2()) + " as a startup project on the solution level?"))
            ErrorHandler.ThrowOnFailure(n.set_StartupProject(this));
    }
    private void OnSaveRequested(object a, EventArgs b)
    {
        SaveProjectElement();
    }
    private string GetSolutionFilePath()
    {
        var solution = q1<SVsSolution, IVsSolution>();
        ErrorHandler.ThrowOnFailure(solution.GetSolutionInfo(out string directory, out string file, out string options));
        return Path.Combine(directory, file);
    }
    /// <summary>
    /// A service provider stub that fails every QueryService call with E_FAIL and a zero pointer.
    /// </summary>
    private class ServiceProviderStub : IOleServiceProvider
    {
        private readonly ProjectHierarchy owner;

        public ServiceProviderStub(ProjectHierarchy u)
        {
            owner = u;
        }
        public int QueryService(ref Guid a, ref Guid b, out nint c)
        {
            c = IntPtr.Zero;
            return VSConstants.E_FAIL;
        }
    }
    /// <summary>
    /// Exposes the g member of the hierarchy's s as a, giving null when s is null.
    /// </summary>
    private class ProjectSiteAccessor : rp3.f
    {
        public ProjectSiteAccessor(ProjectHierarchy a)
        {
            c = a;
        }
        public ar2 a => ((qy2)c).s?.g;
    }
    /// <summary>
    /// The WPF element shown as the load-status info bar. Its visual is created on first request
    /// and shows the current message through DataContext.
    /// </summary>
    private class StatusBarElement : IVsUIWpfElement, IVsUIElement, IDisposable
    {
        private StatusOverlayTip element;
        private BasicStatusMessage message;
        private readonly Action<IVsUIElement> onDispose;

        public StatusBarElement(BasicStatusMessage m, Action<IVsUIElement> x)
        {
            message = m;
            onDispose = x;
        }
        /// <summary>
        /// The visual is created once and returned again on later calls.
        /// </summary>
        public int CreateFrameworkElement(out object v)
        {
            if (element == null)
                element = new StatusOverlayTip { DataContext = message };
            v = element;
            return VSConstants.S_OK;
        }
        /// <summary>
        /// Returns null until CreateFrameworkElement has run.
        /// </summary>
        public int GetFrameworkElement(out object x)
        {
            x = element;
            return VSConstants.S_OK;
        }

        public int get_DataSource(out IVsUISimpleDataSource x)
        {
            x = null;
            return VSConstants.S_OK;
        }

        public int put_DataSource(IVsUISimpleDataSource x)
        {
            return VSConstants.S_OK;
        }

        public int TranslateAccelerator(IVsUIAccelerator x)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int GetUIObject(out object x)
        {
            x = this;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Runs the callback from ShowLoadStatusBar, which calls RemoveInfoBar with this element.
        /// </summary>
        public void Dispose()
        {
            onDispose?.Invoke(this);
        }
        /// <summary>
        /// Returns false for null so the caller drops the bar. Otherwise it swaps the message and
        /// refreshes the visual if it exists.
        /// </summary>
        public bool UpdateStatusMessage(BasicStatusMessage m)
        {
            if (m == null)
                return false;
            message = m;
            if (element != null)
                element.DataContext = m;
            return true;
        }
    }
    /// <summary>
    /// Runs an action on Dispose. RequestSccOperation uses it for the OnAfter notifications.
    /// </summary>
    private class DeferredAction : IDisposable
    {
        private readonly Action action;

        public DeferredAction(Action x)
        {
            action = x;
        }
        public void Dispose()
        {
            try
            {
                // Exceptions are logged and not rethrown, so a failed notification does not break
                // the caller's dispose.
                action();
            }
            catch (Exception ex)
            {
                eo2.j1.n(ex, "failed to complete an SCC-related operation");
            }
        }
    }
    /// <summary>
    /// Task-list entry for a parsed build message. It cannot be edited, checked or deleted. Its
    /// error category is also exposed through IVsErrorItem.
    /// </summary>
    private class BuildMessageTask : Microsoft.VisualStudio.Shell.Task, IVsErrorItem
    {
        private readonly ProjectHierarchy project;
        private readonly p52 message;
        private __VSERRORCATEGORY category;

        public BuildMessageTask(ProjectHierarchy a, p52 p)
        {
            project = a;
            message = p;
            Text = p.e;
            Line = p.h.d.Line;
            Document = p.h.a;
            IsTextEditable = false;
            IsCheckedEditable = false;
            CanDelete = false;
            Category = TaskCategory.JalsaVio;
            // Errors get high priority and error category, and warnings get normal priority and
            // warning category.
            switch (p.c)
            {
                case ParsedBuildMessageType.Error:
                    Priority = TaskPriority.High;
                    category = __VSERRORCATEGORY.EC_ERROR;
                    break;
                case ParsedBuildMessageType.Warning:
                    Priority = TaskPriority.Normal;
                    category = __VSERRORCATEGORY.EC_WARNING;
                    break;
                // Message types other than error and warning keep the default priority and are
                // listed as messages.
                default:
                    category = __VSERRORCATEGORY.EC_MESSAGE;
                    break;
            }
        }
        protected override void OnNavigate(EventArgs e)
        {
            // The span starts and ends on the message's line, so the editor opens at that line.
            rv2.a(project.e3, message.h.a, new TextSpan { iStartLine = message.h.d.Line, iEndLine = message.h.d.Line });
        }
        public int GetHierarchy(out IVsHierarchy p)
        {
            p = project;
            return VSConstants.S_OK;
        }
        public int GetCategory(out uint c)
        {
            c = (uint)category;
            return VSConstants.S_OK;
        }
    }
    private class BuildErrorTask : ProjectHierarchy.BuildMessageTask
    {
        public BuildErrorTask(ProjectHierarchy a, p52 p) : base(a, p) { }
    }
    private class BuildUrlTask : ProjectHierarchy.BuildMessageTask
    {
        public BuildUrlTask(ProjectHierarchy u, p52 a) : base(u, a)
        {
            // Replaces the JalsaVio category set by the base constructor.
            Category = TaskCategory.BuildCompile;
        }
    }
    /// <summary>
    /// Only OnActiveProjectCfgChange does work here. All other solution update callbacks return
    /// S_OK and change nothing.
    /// </summary>
    private class SolutionUpdateListener : IVsUpdateSolutionEvents
    {
        private readonly IVsSolutionBuildManager buildManager;

        public SolutionUpdateListener(IVsSolutionBuildManager b)
        {
            buildManager = b;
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

        public int OnActiveProjectCfgChange(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy pIVsHierarchy)
        {
            // Hierarchies of other types are ignored.
            if (pIVsHierarchy is ProjectHierarchy proj)
            {
                IVsProjectCfg[] cfg = new IVsProjectCfg[1];
                try
                {
                    ErrorHandler.ThrowOnFailure(buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, proj, cfg));
                    // The active configuration must be an rp3.l, whose d() is then called. Any
                    // other type throws, and the error is logged in the catch block below.
                    if (cfg[0] is rp3.l gp)
                        gp.d();
                    else
                        throw new Exception(string.Format("Active project configuration ({0}) is of invalid type", cfg[0]));
                }
                catch (Exception ex)
                {
                    eo2.x.n(ex, "failed to apply active configuration change");
                }
            }
            return VSConstants.S_OK;
        }
    }
    /// <summary>
    /// Builds COM counted arrays in memory from the COM task allocator, as out-parameters are
    /// usually returned, for GetSccFiles.
    /// </summary>
    private static class SccFileArrayMarshaler
    {
        /// <summary>
        /// Allocates one pointer slot per string and fills it with a copy of the string in COM task
        /// memory. For example, two strings with 8-byte pointers take 16 bytes, with entries at
        /// offsets 0 and 8. A null array gives cElems 0 and a zero pointer.
        /// </summary>
        public static CALPOLESTR CreateStringArray(string[] a)
        {
            CALPOLESTR r = default(CALPOLESTR);
            if (a != null)
            {
                r.cElems = (uint)a.Length;
                int d = Marshal.SizeOf(typeof(IntPtr));
                r.pElems = Marshal.AllocCoTaskMem(a.Length * d);
                IntPtr e = r.pElems;
                foreach (string s in a)
                {
                    IntPtr t = Marshal.StringToCoTaskMemUni(s);
                    Marshal.WriteIntPtr(e, t);
                    // Moves the write position forward by one pointer size.
                    e = new IntPtr(e.ToInt64() + d);
                }
            }
            return r;
        }
        /// <summary>
        /// Same layout with 4-byte entries. The single default flag from GetSccFiles becomes 4
        /// bytes holding 0.
        /// </summary>
        public static CADWORD CreateFlagsArray(tagVsSccFilesFlags[] a)
        {
            CADWORD r = default(CADWORD);
            if (a != null)
            {
                r.cElems = (uint)a.Length;
                int d = Marshal.SizeOf(typeof(uint));
                r.pElems = Marshal.AllocCoTaskMem(a.Length * d);
                IntPtr e = r.pElems;
                foreach (tagVsSccFilesFlags s in a)
                {
                    Marshal.WriteInt32(e, (int)s);
                    e = new IntPtr(e.ToInt64() + d);
                }
            }
            return r;
        }
    }
    /// <summary>
    /// Observable list of lines tied to an IVsTextLines buffer. Each change to the list is repeated
    /// in the buffer.
    /// </summary>
    private class TextLinesCollection : ObservableCollection<string>
    {
        private readonly IVsTextLines textLines;

        public TextLinesCollection(IVsTextLines lines, string[] a) : base(a)
        {
            textLines = lines;
        }
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Listeners are notified before the buffer is changed. If a case below throws, the
            // list has already changed and the buffer has not.
            base.OnCollectionChanged(e);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // The added strings are passed to vi2.j together with the buffer and the
                    // insertion index.
                    vi2.j(textLines, e.NewStartingIndex, e.NewItems.OfType<string>().ToArray());
                    return;
                case NotifyCollectionChangedAction.Remove:
                    // The range starts at column 0 of the first removed line and ends at column 0
                    // of the line after the last one. For example, removing 2 lines at index 3
                    // gives the range (3,0) to (5,0) with an empty replacement.
                    zm1.g(textLines, new TextRange(new SourceCoordinates(e.OldStartingIndex, 0), new SourceCoordinates(e.OldStartingIndex + e.OldItems.Count, 0)), "");
                    return;
                case NotifyCollectionChangedAction.Replace:
                    // A replace must keep the number of lines. Each line's whole text, from column
                    // 0 to its length, is replaced by the new string.
                    if (e.OldItems.Count != e.NewItems.Count)
                        throw new Exception("Replacing lines with mismatching counts is not supported");
                    for (int j = 0; j < e.OldItems.Count; j++)
                        if (!ErrorHandler.Failed(textLines.GetLengthOfLine(e.OldStartingIndex + j, out int k)))
                            zm1.g(textLines, new TextRange(new SourceCoordinates(e.OldStartingIndex + j, 0), new SourceCoordinates(e.OldStartingIndex + j, k)), (string)e.NewItems[j]);
                    return;
                case NotifyCollectionChangedAction.Reset:
                    // Clearing the collection and moving items both throw after the change has
                    // already been applied to the list.
                    throw new Exception("Removing all lines from the text editor is not supported");
                case NotifyCollectionChangedAction.Move:
                    throw new Exception("Moving text editor lines is not supported");
            }
        }
    }
}
