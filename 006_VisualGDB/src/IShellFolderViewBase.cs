/// <summary>
/// The base of the shell folder view interface; the derived interface declares every member it calls.
/// </summary>
public interface IShellFolderViewBase
{
}
