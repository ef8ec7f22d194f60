/*
 * Tells whether a directory is relative or absolute, and if absolute, whether it is cached, mapped
 * or missing.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum MSBuildDirectoryState
	{
		Relative,
		AbsoluteCached,
		AbsoluteMapped,
		AbsoluteMissing,
	}
}
