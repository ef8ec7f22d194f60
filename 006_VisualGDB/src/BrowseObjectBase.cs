/// <summary>
/// What a project tree node hands to the Properties window when it is selected
/// (IProjectNode2.Validate). Nodes without properties give null; the others give an ItemSet with
/// the browse object, the names shown above the grid and the extra property pages.
/// </summary>
public abstract class BrowseObjectBase
{
}
