/// <summary>
/// A project node that stands for a part of the project's configuration (a target, library or reference).
/// </summary>
public interface IProjectConfig
{
}
