/// <summary>
/// A project tree node that carries metadata (icon state, kind) for the tree view.
/// </summary>
public interface INodeMetadata
{
}
