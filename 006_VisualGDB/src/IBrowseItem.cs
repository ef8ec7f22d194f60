/// <summary>
/// A selected item of the project tree, as handed to a node that checks or acts on a selection.
/// </summary>
public interface IBrowseItem
{
}
