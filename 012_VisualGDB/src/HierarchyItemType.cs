/// <summary>
/// Kind of an item of the project tree, as the hierarchy reports it to the IDE (physical file or
/// folder, virtual folder, sub-project, linked file).
/// </summary>
public enum HierarchyItemType
{
	File,
	NonproductFile,
	RealFolder,
	VirtualFolder,
	Subproject,
	LinkedFile,
}
