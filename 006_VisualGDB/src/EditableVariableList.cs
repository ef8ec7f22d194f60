using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The values of one or more list variables (of a makefile, say) edited as a single list: the
/// user edits the union of their values, new values go to the variable the derived class picks
/// for them, and a removed value is taken out of each variable that may lose it.
/// </summary>
public abstract class EditableVariableList
{
	readonly List<IListNode> _Nodes;

	protected EditableVariableList(IListNode[] nodes)
	{
		_Nodes = new List<IListNode>(nodes?.Where(n => n != null) ?? Enumerable.Empty<IListNode>());
	}

	/// <summary>False once the underlying file is gone or reloaded.</summary>
	public abstract bool IsValid { get; }

	/// <summary>The variables being edited.</summary>
	public IEnumerable<IListNode> Nodes => _Nodes;

	/// <summary>All values of all variables, each listed once, in order.</summary>
	public string[] Values => _Nodes.SelectMany<IListNode, string>(n => n.Values ?? new string[0]).Distinct().ToArray();

	/// <summary>The variable a new value goes to.</summary>
	protected abstract IListNode CreateChildItem(string value);

	/// <summary>Whether <paramref name="value"/> may be removed from <paramref name="node"/>; by default it may.</summary>
	protected virtual bool CanRemoveItem(IListNode node, string value) => true;

	/// <summary>Lets the user edit the values; leaves them unchanged when the edit is cancelled.</summary>
	protected abstract void EditList(ref string[] values);

	/// <summary>
	/// Lets the user edit the list and writes the changes to the variables. Returns whether
	/// anything changed.
	/// </summary>
	public bool Edit()
	{
		if (!IsValid)
			throw new InvalidOperationException("The variables being edited are no longer valid");
		string[] oldValues = Values;
		string[] newValues = oldValues;
		EditList(ref newValues);
		return newValues != null && Apply(oldValues, newValues);
	}

	/// <summary>
	/// Writes the difference between the old and new values to the variables.
	/// </summary>
	public bool Apply(string[] oldValues, string[] newValues)
	{
		var removed = new HashSet<string>(oldValues.Except(newValues));
		var added = newValues.Except(oldValues).ToArray();
		if (removed.Count == 0 && added.Length == 0)
			return false;

		var touched = new HashSet<IListNode>();
		if (removed.Count > 0)
		{
			foreach (var node in _Nodes)
			{
				var toRemove = new HashSet<string>((node.Values ?? new string[0]).Where(v => removed.Contains(v) && CanRemoveItem(node, v)));
				if (toRemove.Count > 0)
				{
					node.RemoveItems(toRemove);
					touched.Add(node);
				}
			}
		}

		foreach (var value in added)
		{
			var node = CreateChildItem(value);
			if (node == null)
				continue;
			if (!_Nodes.Contains(node))
				_Nodes.Add(node);
			node.AddItem(value);
			touched.Add(node);
		}

		foreach (var node in touched)
			node.Commit();
		return touched.Count > 0;
	}
}
