/*
 * Chooses the file synchronization view, with None as the default.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages.Project
{
	public enum FileSynchronizationViewMode
	{
		None,
		CrossToolchainWithSysroot,
		Regular,
		DirectSSH
	}
}
