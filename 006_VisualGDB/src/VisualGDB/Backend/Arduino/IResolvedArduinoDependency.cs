/// <summary>
/// A package an Arduino project depends on that the package manager has resolved to an
/// installable entry: a platform or a tool.
/// </summary>
public interface IResolvedArduinoDependency
{
}
