/*
 * Selects which files pass a filter: all, none, or only own files.
 */
namespace VisualGDB.Backend.Embedded.Semihosting
{
	public enum FileFilter
	{
		All,
		None,
		OwnFilesOnly
	}
}
