/// <summary>
/// An Arduino platform or tool that the package manager has resolved to an installed package.
/// </summary>
public interface IResolvedArduinoDependency
{
}
