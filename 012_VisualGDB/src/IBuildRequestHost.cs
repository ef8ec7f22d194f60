/// <summary>
/// A project hierarchy that the build service can ask to build its projects.
/// </summary>
public interface IBuildRequestHost
{
}
