/*
 * Subscribes to Visual Studio solution events and re-raises them as plain .NET events for solution
 * open and close, project open and close, and opened items. Initialize registers the sink, replays
 * each project already loaded so that subscribers hear about earlier projects, then raises
 * SolutionOpened. Dispose unregisters with the cookie that Initialize stored.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;

class SolutionEventSink : IProjectEvents, IVsSolutionEvents, IDisposable
{
    /// <summary>
    /// Registration cookie from AdviseSolutionEvents; zero means not registered, and Dispose relies
    /// on that.
    /// </summary>
    private uint cookie;
    readonly IVsSolution svc;
    public SolutionEventSink( IVsSolution s) {svc=s;}
    public void Initialize ()
    {
        svc.AdviseSolutionEvents(this,out cookie);
        // Copied to a local because GetProjectEnum takes the GUID by ref, and a static readonly
        // field cannot be passed by ref here.
        var ph = ProjectTypeGuid;
        IEnumHierarchies hh;
        if (ErrorHandler.Succeeded(svc.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref ph, out hh)) && hh!=null)
        {
            // Next fills this one-slot array, so projects are fetched one at a time. The loop ends
            // on a failed call, zero fetched or a null slot, and each project is replayed with
            // fAdded 0.
            IVsHierarchy[] h=new IVsHierarchy[1];
            uint fetched;
            while (ErrorHandler.Succeeded(hh.Next(1,h,out fetched)) && fetched==1 && h[0]!=null) this.OnAfterOpenProject(h[0],0);
            // SolutionOpened is raised here only when the project enumeration was obtained.
            var oas = this.SolutionOpened;
            if (oas!=null) oas();
        }
    }



    public event Action SolutionOpened;
    public event Action SolutionClosed;
    public event Action<IVsHierarchy,Project> ProjectOpened;
    public event Action<Project> DteProjectOpened;
    public event Action<HierarchyItemInfo> ItemOpened;
    public event Action<IVsHierarchy, bool> ProjectOpenFinished, ProjectClosing;

    // The language service watches the solution under its own names: a hierarchy is opened when its
    // opening has finished, closed when it is about to close, and the solution's opening and
    // closing start and end its work.
    event Action<IVsHierarchy, bool> IProjectEvents.HierarchyOpened { add { ProjectOpenFinished += value; } remove { ProjectOpenFinished -= value; } }
    event Action<IVsHierarchy, bool> IProjectEvents.HierarchyClosed { add { ProjectClosing += value; } remove { ProjectClosing -= value; } }
    event Action IProjectEvents.Initialized { add { SolutionOpened += value; } remove { SolutionOpened -= value; } }
    event Action IProjectEvents.Shutdown { add { SolutionClosed += value; } remove { SolutionClosed -= value; } }
    public int OnAfterCloseSolution(object pUnkReserved)
    {
        var h = this.SolutionClosed; if (h != null) h();
        return VSConstants.S_OK;
    }

    public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
    {
        return VSConstants.S_OK;
    }
    /// <summary>
    /// A ProjectHierarchy yields ItemOpened. A hierarchy matching ProjectTypeGuid whose
    /// extensibility object is a DTE Project yields ProjectOpened, then DteProjectOpened. The
    /// finally block raises ProjectOpenFinished on every exit, including the early return,
    /// non-matching types and thrown exceptions, which still propagate afterward.
    /// </summary>
    public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded) {
        try
        {
            var vkp = pHierarchy as ProjectHierarchy; 
            if (vkp != null) { var h = this.ItemOpened; if (h != null) h(vkp.ItemInfo); return VSConstants.S_OK; }

            Guid g; pHierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out g);
            if (g == ProjectTypeGuid)
            {
                object o = null;
                pHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out o);
                var proj = o as Project;
                if (proj != null)
                {
                    var opened = this.ProjectOpened; if (opened != null) opened(pHierarchy, proj);
                    var h = this.DteProjectOpened; if (h != null) h(proj);
                }
            }
            return VSConstants.S_OK;
        }
        finally { var h = this.ProjectOpenFinished; if (h!=null) h(pHierarchy, fAdded!=0);}            
    }

    public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
    {
        var h = this.SolutionOpened; if (h !=null) h();
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The COM integer flag becomes the bool passed to ProjectClosing.
    /// </summary>
    public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved) {var h = this.ProjectClosing; if (h!=null) h(pHierarchy, fRemoved!=0); return VSConstants.S_OK;}

    public int OnBeforeCloseSolution(object pUnkReserved)
    {
        return VSConstants.S_OK;
    }

    public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// These query handlers leave pfCancel unchanged and return S_OK, so closes and unloads are
    /// never vetoed.
    /// </summary>
    public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
    {
        return VSConstants.S_OK;
    }

    public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
    {
        return VSConstants.S_OK;
    }

    public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Zeroing the cookie makes a second Dispose, or one without a prior Initialize, do nothing.
    /// </summary>
    public void Dispose()
    {
        if (this.cookie != 0) {svc.UnadviseSolutionEvents(this.cookie); this.cookie=0;}
    }

    /// <summary>
    /// Serves as the enumeration GUID in Initialize and as the type match in OnAfterOpenProject.
    /// </summary>
    public static readonly Guid ProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");
}
