/// <summary>
/// A project tree item that holds other items as a folder does.
/// </summary>
public interface IFolderItem
{
}
