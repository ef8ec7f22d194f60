namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
	/// <summary>
	/// The kind of files a project tree folder holds, as its Add Existing Item dialog offers them:
	/// the dialog's file filter (e.g. "Source files|*.c;*.cpp|All files|*.*") and its title.
	/// </summary>
	public class ItemIcon
	{
		public string FileFilter { get; }
		public string DialogTitle { get; }

		public ItemIcon(string fileFilter, string dialogTitle)
		{
			FileFilter = fileFilter;
			DialogTitle = dialogTitle;
		}
	}
}
