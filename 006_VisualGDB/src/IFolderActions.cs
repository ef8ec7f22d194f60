/// <summary>
/// A project tree node that takes the folder commands (add a file or folder below it).
/// </summary>
public interface IFolderActions
{
}
