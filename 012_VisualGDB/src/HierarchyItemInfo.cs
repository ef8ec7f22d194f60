/// <summary>
/// The project behind a project hierarchy of the add-in, as the solution events and the project
/// context tracker see it.
/// </summary>
internal interface HierarchyItemInfo
{
	/// <summary>The handle the build and debug code use for the project, or null if it has none.</summary>
	ProjectHandle GetProjectHandle();
}
