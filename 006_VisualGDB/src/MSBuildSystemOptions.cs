/// <summary>
/// Passed when a new project is to use MSBuild; passing null instead creates a Makefile-style
/// project.
/// </summary>
public class MSBuildSystemOptions
{
}
