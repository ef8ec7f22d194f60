using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;
using VsOle = Microsoft.VisualStudio.OLE.Interop;

/// <summary>
/// The state of a project hierarchy: the project it shows (its manager), the text buffers it
/// edits, its configuration provider and the bookkeeping of build, source control and info bar.
/// </summary>
internal partial class ProjectHierarchy
{
    readonly HierarchyItemInfo m_Manager;
    readonly RunningDocumentCache m_TextBuffers;
    readonly ConfigProvider m_CfgProvider;
    readonly VsOle.IServiceProvider m_ItemContext;

    /// <summary>
    /// The thread that created the hierarchy and a control living on it; load status changes
    /// reported from other threads are marshalled back through the control.
    /// </summary>
    readonly int m_InvokingThreadID;
    readonly Control m_Invoker;

    StatusOverlayElement m_StatusBar;
    bool m_ProgressLoadFlagSet;
    TaskProvider m_SourceTaskProvider;
    DocumentLocator m_DocumentBeingOpened;
    BuildLogger m_CurrentOperation;
    IVsSccManager2 m_SccManager;
    bool m_SccManagerQueried;
    bool m_SCCRegistered;
    readonly HashSet<string> m_TrackedDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
    SolutionUpdateListener m_BuildMgrEvents;

    public ProjectHierarchy(HierarchyItemInfo manager, Guid projectTypeGuid, VisualGDBPackageCommon package, RunningDocumentCache textBuffers)
        : base(manager.GetRootItem(), manager.GetImageList(), projectTypeGuid, null, package)
    {
        m_Manager = manager;
        m_TextBuffers = textBuffers;
        m_ItemContext = new HierarchyServiceProvider(this);
        m_CfgProvider = new ConfigProvider(this, new ActiveConfigurationSource(this));

        m_InvokingThreadID = Thread.CurrentThread.ManagedThreadId;
        m_Invoker = new Control();
        // Reading the handle creates it on this thread, so BeginInvoke can post back here.
        IntPtr handle = m_Invoker.Handle;

        manager.LoadStatusChanged += (sender, e) => GetService4();
        GetService4();

        // The builds the project's tree asks for (the project, a target, one file, programming the
        // device) run as the IDE's build of this hierarchy, with the request pending for the job.
        if (manager is ProjectBase project)
        {
            project.BuildRequested += OnBuildRequested;
            project.FileLoader = this;
        }
        if (manager is CMakeProject cmakeProject)
            cmakeProject.BuildRequested += OnBuildRequested;
        if (manager is KernelProject kernelProject)
            kernelProject.Progress += OnBuildRequested;
    }

    /// <summary>
    /// The up-to-date check is the whole project's and cannot tell whether the requested target or
    /// file is, so the request is built as out of date (the build tool still skips what is current).
    /// </summary>
    void OnBuildRequested(object sender, BuildEventArgs e) => StartBuildOperation(sender, new BuildLogger(e, true));

    /// <summary>The project this hierarchy shows.</summary>
    public HierarchyItemInfo ItemInfo => m_Manager;

    /// <summary>
    /// The name the solution knows the project by (the build output and automation use it); the
    /// project file's name while the solution cannot tell.
    /// </summary>
    public string GetUniqueProjectName()
    {
        var solution = GetService4<SVsSolution, IVsSolution>();
        if (solution != null && Microsoft.VisualStudio.ErrorHandler.Succeeded(solution.GetUniqueNameOfProject(this, out string name)) && !string.IsNullOrEmpty(name))
            return name;
        return Path.GetFileNameWithoutExtension(m_Manager.GetProjectFile());
    }

    /// <summary>The configuration provider the IDE gets through GetCfgProvider.</summary>
    public ConfigProvider ConfigProvider => m_CfgProvider;
}
