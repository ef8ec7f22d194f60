/// <summary>
/// One file of a DWARF line program's file table: its path and the index of the directory of the
/// table that the path is relative to (-1 when the entry gives none).
/// </summary>
internal struct AbsoluteFileReference
{
	public int FolderIndex;
	public string Path;

	public AbsoluteFileReference(int folderIndex, string path)
	{
		FolderIndex = folderIndex;
		Path = path;
	}

	public override string ToString() => FolderIndex + ":" + Path;
}
