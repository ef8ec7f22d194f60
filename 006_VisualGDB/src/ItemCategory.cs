/// <summary>
/// Category of an item in the project tree (used for its icon and for sorting it among its siblings).
/// </summary>
public enum ItemCategory
{
	General,
	Project,
	Folder,
	Target,
	Reference,
}
