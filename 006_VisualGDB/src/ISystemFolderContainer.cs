/// <summary>
/// A project item that holds system folders (include directories outside the project).
/// </summary>
public interface ISystemFolderContainer
{
}
