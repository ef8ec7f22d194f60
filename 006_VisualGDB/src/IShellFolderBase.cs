/// <summary>
/// The base of the shell folder item interface; the derived interface declares every member it calls.
/// </summary>
public interface IShellFolderBase
{
}
