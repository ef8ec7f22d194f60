/*
 * Single-file action: compile, preprocess or assemble.
 */
namespace VisualGDB.ProjectEngine
{
	public enum SingleFileBuildMode
	{
		Compile,
		Preprocess,
		Assemble,
	}
}
