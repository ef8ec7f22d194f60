/// <summary>
/// State of a project tree item as the tree and its edit operations see it: whether the item
/// is backed by a definition, whether it may be edited or moved, and how a rename of its file
/// updates the references to it.
/// </summary>
public enum StatusValue
{
	/// <summary>The item is defined and available.</summary>
	Present,
	/// <summary>The item's definition or path could not be found.</summary>
	Missing,
	/// <summary>The item cannot be renamed, moved or deleted.</summary>
	Locked,
	/// <summary>The item is left out of build and edit operations.</summary>
	Exclude,
	/// <summary>References are updated after a rename without asking the user.</summary>
	RequestSilentUpdate,
	/// <summary>References are updated without asking, but the file itself is not renamed.</summary>
	RequestSilentUpdateWithoutRename,
}
