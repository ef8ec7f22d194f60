/*
 * Lists the names of all targets in a project that has several targets.
 */
namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	public interface IMultiTargetProject
	{
		string[] AllTargetNames { get; }
	}
}
