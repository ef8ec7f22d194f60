/// <summary>
/// A request to show a project file in the project tree, optionally starting to rename it there.
/// </summary>
public class FileEditArgs
{
	public DocumentLocator Document;
	public bool StartRename;
}
