using System.Collections.Generic;

/// <summary>
/// One list of values (for example a makefile variable) as a list editor shows and edits it: the
/// editor adds, removes and replaces items, then calls Commit to write the list back.
/// </summary>
public interface IListNode
{
	IEnumerable<IListItem> Children { get; }

	/// <summary>
	/// How deep the list stands below the editor's root (0 for a top-level list).
	/// </summary>
	int Depth { get; }

	string[] Values { get; }

	IListItem AddItem(string text);

	void RemoveItems(HashSet<string> items);

	void ReplaceItems(string[] items);

	void Commit();
}
