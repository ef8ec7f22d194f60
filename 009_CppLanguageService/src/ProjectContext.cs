/*
 * Keeps a project's unique name and looks the project up again through the solution service on
 * each call, returning its automation object or, through the resolver, its VC project.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio;
using System;

internal class ProjectContext
{
	private DTE dte;

	private string uniqueName;

	public readonly string FullName;

	private IVcProjectResolver resolver;

	private readonly IVsSolution solution;

	public ProjectContext(IVcProjectResolver resolver, IVsSolution solution, Project project)
	{
		this.solution = solution;
		FullName = project.FullName;
		this.resolver = resolver;
		dte = project.DTE;
		// The Project itself is not stored, so each later lookup goes through the solution by this
		// name.
		uniqueName = project.UniqueName;
	}

	public IVCProject GetVcProject()
	{
		return resolver.GetVCProject(dte.Solution, GetDteProject());
	}

	public Project GetDteProject()
	{
		solution.GetProjectOfUniqueName(uniqueName, out IVsHierarchy pHier);
		if (pHier == null)
		{
			throw new Exception("Failed to get IVsProject for " + uniqueName);
		}
		// The root item's extension object must be a Project; anything else throws.
		pHier.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object pvar);
		if (!(pvar is Project result))
		{
			throw new Exception("Failed to get DTE.Project for " + uniqueName);
		}
		return result;
	}
}
