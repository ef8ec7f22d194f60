/// <summary>
/// A node of a project tree below its root, as a node factory creates it for a target, folder or file.
/// </summary>
public interface IChildItem
{
}
