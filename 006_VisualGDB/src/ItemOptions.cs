/// <summary>
/// Makes the view models of a project tree's items. Container nodes hand their factory on to the
/// nodes they create, so that every level of the tree makes its children the same way. A project
/// kind derives from this class and maps the item kinds it knows.
/// </summary>
class ItemOptions
{
	/// <summary>
	/// Returns the view model for one item of the project's hierarchy, or null for an item of a
	/// kind that this factory does not show (such an item gets no node).
	/// </summary>
	public virtual hs2 CreateViewModel(ProjectBase project, HierarchyItem item)
	{
		return null;
	}
}
