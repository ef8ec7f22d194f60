/// <summary>
/// An embedded target node whose dependencies (components, libraries) the tree lists below it.
/// </summary>
public interface IEmbeddedTargetDependenciesNode
{
}
