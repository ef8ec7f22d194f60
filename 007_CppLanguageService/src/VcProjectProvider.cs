/*
 * Looks up a Visual Studio project again on each request rather than keeping the project object.
 * The constructor keeps only the project's unique name and its DTE. GetProject asks the solution
 * for the hierarchy by that name and reads its automation object. GetVcProject hands that object,
 * with the solution, to the loader.
 */
using System;

using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

using GalleRio;

class VcProjectProvider
{
    EnvDTE.DTE dte;
    string uniqueName;
    public readonly string FullName;
    VcProjectLoader loader;
    readonly IVsSolution solution;

    public VcProjectProvider(VcProjectLoader loader, IVsSolution solution, EnvDTE.Project project)
    {
        this.solution = solution;
        this.FullName = project.FullName;
        this.loader = loader;
        this.dte = project.DTE;
        this.uniqueName = project.UniqueName;
    }

    public IVCProject GetVcProject()
    {
        return this.loader.LoadProject(this.dte.Solution, this.GetProject());
    }

    public EnvDTE.Project GetProject()
    {
        IVsHierarchy hierarchy;
        this.solution.GetProjectOfUniqueName(this.uniqueName, out hierarchy);
        if (hierarchy == null)
            throw new Exception("Failed to get IVsProject for " + this.uniqueName);

        object val;
        // The root item id is negative, so it is cast to uint with unchecked; ExtObject read on
        // the root yields the project's automation object.
        hierarchy.GetProperty(unchecked((uint)VSConstants.VSITEMID.Root), (int)__VSHPROPID.VSHPROPID_ExtObject, out val);
        var prj = val as EnvDTE.Project;
        if (prj == null)
            throw new Exception("Failed to get DTE.Project for " + this.uniqueName);

        return prj;
    }
}
