namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
	/// <summary>
	/// The icon of a project tree folder.
	/// </summary>
	public enum ItemIcon
	{
		Folder,
		File,
	}
}
