/// <summary>
/// How a project tree node is drawn: as a plain or normal item, as a folder, or marked as linked,
/// external or a reference.
/// </summary>
public enum ItemStyle
{
	Normal,
	Plain,
	Folder,
	c,
	Linked,
	External,
	References,
}
