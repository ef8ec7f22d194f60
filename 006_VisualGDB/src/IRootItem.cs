/// <summary>
/// The root item of a project tree.
/// </summary>
public interface IRootItem
{
}
