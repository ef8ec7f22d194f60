/*
 * Wraps one solution project by storing its unique name and DTE, then re-resolving the live
 * EnvDTE.Project through IVsSolution on every request instead of holding the project object. Both
 * the VC project lookup and the settings handles go through that lookup, so once the project can
 * no longer be found they throw.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio;

partial class ProjectHandle : IProjectConfiguration
{
    public readonly string ProjectFullName;
    ProjectLocator _MainComponent;
    private readonly Microsoft.VisualStudio.Shell.Interop.IVsSolution _VsSolution;
    public ProjectHandle(ProjectLocator mainComponent, IVsSolution vsSolution, EnvDTE.Project project)
    {
        _VsSolution = vsSolution;
        ProjectFullName = project.FullName;
        this._MainComponent = mainComponent;
        this._DTE = project.DTE;
        // Only the unique name is kept from the project; GetDteProject looks it up again by this
        // name each time.
        this._projectUniqueName = project.UniqueName;
    }
    public IVCProject GetVcProject()
    {
        return _MainComponent.getVCProject(_DTE.Solution, this.GetDteProject());
    }
    public EnvDTE.Project GetDteProject()
    {
        Microsoft.VisualStudio.Shell.Interop.IVsHierarchy ppHierarchy;
        _VsSolution.GetProjectOfUniqueName(_projectUniqueName, out ppHierarchy);
        if (ppHierarchy == null)
            throw new Exception("Failed to get IVsProject for "+_projectUniqueName);
        object dteProject;
        // uint.MaxValue - 1 is the hierarchy's root item id, and its ExtObject property is the
        // automation object for the whole project.
        ppHierarchy.GetProperty(uint.MaxValue - 1, (int)__VSHPROPID.VSHPROPID_ExtObject, out dteProject);
        var project = dteProject as EnvDTE.Project;
        if (project == null)
            throw new Exception("Failed to get DTE.Project for " + _projectUniqueName);
        return project;
    }
    /// <summary>
    /// The project's VisualGDB settings (the settings file of its active configuration); a writable
    /// handle saves them when disposed.
    /// </summary>
    public ProjectSettingsHandle OpenSettings(bool writable)
    {
        // Resolves the project afresh, so this throws just as GetDteProject does if the project is
        // gone.
        LaunchSettings launch = ProjectSettingsLocator.GetLaunchSettings(GetDteProject(), true);
        return new ProjectSettingsHandle(LaunchSettings.GetSettingsFileInfo(launch), writable);
    }
    /// <summary>The project's unique name in the solution (what solution configurations key it by).</summary>
    public string GetUniqueName()
    {
        return _projectUniqueName;
    }
    public ProjectSettingsHandle GetAccessor(bool writable)
    {
        // Forwards unchanged to OpenSettings.
        return OpenSettings(writable);
    }
    EnvDTE.DTE _DTE;
    string _projectUniqueName;
}
