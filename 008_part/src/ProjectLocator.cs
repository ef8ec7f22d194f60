using GalleRio;

/// <summary>
/// Finds the VC++ project object of a project loaded in the solution, so that a handle that only
/// remembers the project's name can reach the project currently loaded.
/// </summary>
public interface ProjectLocator
{
	IVCProject getVCProject(EnvDTE.Solution solution, EnvDTE.Project project);
}
