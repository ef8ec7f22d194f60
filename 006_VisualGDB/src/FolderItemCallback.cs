/// <summary>
/// Called by the code engine (through IComFolderItems.SetCallback) when the item list changes.
/// </summary>
public delegate void FolderItemCallback();
