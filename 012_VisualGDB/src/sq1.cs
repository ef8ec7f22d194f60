/// <summary>
/// A project tree item that can be renamed, saved under another name and removed: the parts of
/// an item that the hierarchy's label editing, save and delete handling use.
/// </summary>
public interface sq1
{
	/// <summary>True when the item's label can be edited.</summary>
	bool h_6();

	/// <summary>The text to start editing the label with; null to start with the item's name.</summary>
	string h_4();

	/// <summary>Renames the item to the edited label.</summary>
	void a_2(string newName);

	/// <summary>Called after the item's document was saved to the given path.</summary>
	void e_4(string savedPath);

	/// <summary>The ways the item can be removed.</summary>
	DeleteItemOperations d_2();

	/// <summary>Removes the item from the project, and its file from disk when deleteFromDisk is set.</summary>
	void e_2(bool deleteFromDisk);
}
