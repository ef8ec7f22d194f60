/*
 * Pairs a dependency's relative path with a long timestamp.
 */
namespace VisualGDB.Backend.Subsystems.Project
{
	public struct  ProjectDependency
	{
		public string RelativePath;
		public long Timestamp;
	}
}
