/// <summary>
/// Category of an item in the project tree (used for its icon and for sorting it among its
/// siblings); tree nodes report it as their Source (SourceNodeBase) or Category. Some node
/// classes name the same categories by what the node shows: a plain file or target node is
/// None or Normal, a source or filter folder is SourceFolder or IconsFolder.
/// </summary>
public enum ItemCategory
{
	General,
	Project,
	Folder,
	Target,
	Reference,

	None = General,
	Normal = General,
	SourceFolder = Folder,
	IconsFolder = Folder,
}
