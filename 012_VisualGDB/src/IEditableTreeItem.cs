/// <summary>
/// A project tree item that can be renamed, saved under another name and removed: the parts of
/// an item that the hierarchy's label editing, save and delete handling use.
/// </summary>
public interface IEditableTreeItem
{
	/// <summary>True when the item's label can be edited.</summary>
	bool CanEditLabel();

	/// <summary>The text to start editing the label with; null to start with the item's name.</summary>
	string GetEditLabel();

	/// <summary>Renames the item to the edited label.</summary>
	void Rename(string newName);

	/// <summary>Called after the item's document was saved to the given path.</summary>
	void OnSaved(string savedPath);

	/// <summary>The ways the item can be removed.</summary>
	DeleteItemOperations GetDeleteOperations();

	/// <summary>Removes the item from the project, and its file from disk when deleteFromDisk is set.</summary>
	void Remove(bool deleteFromDisk);
}
