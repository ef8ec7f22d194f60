/*
 * Four action kinds; OutputMemoryUtilization comes first, so it is the default.
 */
namespace VisualGDB.MSBuild
{
	public enum MSBuildActionType
	{
		OutputMemoryUtilization, Other, UpdateDependencyDatabase, ResolveIncludeDirectories
	}
}
