/// <summary>
/// Passed to IProjectService.Create to ask for a project built by MSBuild; null asks for the
/// service's default build system.
/// </summary>
public class MSBuildSystemOptions
{
}
