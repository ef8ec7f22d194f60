/// <summary>
/// A command target that serves the commands of the selected project tree items.
/// </summary>
public interface ISelectionCommandTarget
{
}
