/// <summary>
/// A node that a project subsystem adds to the tree of a project of another kind.
/// </summary>
public interface IProjectNodeExtension
{
}
