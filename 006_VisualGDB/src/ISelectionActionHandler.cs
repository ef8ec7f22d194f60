/// <summary>
/// A tree item that handles actions on a selection of several items.
/// </summary>
public interface ISelectionActionHandler
{
}
