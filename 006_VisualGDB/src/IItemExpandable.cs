/// <summary>
/// A build item (target, resource directory, selection) that a file node can name as its category:
/// the item whose settings decide whether a file is built.
/// </summary>
public interface IItemExpandable
{
}
