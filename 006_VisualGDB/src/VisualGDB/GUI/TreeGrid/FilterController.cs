using System;
using System.Linq;

/// <summary>
/// Filters the nodes of an InputNodeTree: each node of type T is judged by the name filter (while
/// filter text is typed) and by the flag filter (e.g. "favorites only"); the stricter result wins.
/// Nodes of other types stay visible when a descendant does.
/// </summary>
public class FilterController<T> : FilterControllerBase where T : GridNode
{
	readonly InputNodeTree _Tree;
	readonly Func<T, NameFilter, GridNode.FilterResult> _NameFilter;
	readonly Func<T, GridNode.FilterResult> _FlagFilter;
	readonly bool _ExpandToMatches;

	readonly Action _FilterApplied;

	/// <param name="expandToMatches">Expands the nodes that hold matches, so that the matches
	/// can be seen.</param>
	/// <param name="filterApplied">Runs after each filtering of the tree (e.g. to show how many
	/// rows match).</param>
	public FilterController(InputNodeTree tree, Func<T, NameFilter, GridNode.FilterResult> nameFilter, Func<T, GridNode.FilterResult> flagFilter = null, bool expandToMatches = false, Action filterApplied = null)
	{
		_Tree = tree;
		_NameFilter = nameFilter;
		_FlagFilter = flagFilter;
		_ExpandToMatches = expandToMatches;
		_FilterApplied = filterApplied;
	}

	/// <summary>
	/// Filters the tree again, e.g. after the flags the flag filter reads have changed or nodes
	/// were added.
	/// </summary>
	public void Reapply() => ApplyFilter();

	protected override void ApplyFilter()
	{
		base.ApplyFilter();
		using (_Tree.SuspendRowUpdates())
		{
			foreach (var root in _Tree.Nodes.ToArray())
			{
				if (_ParsedFilter == null && _FlagFilter == null)
					GridNode.ResetFilter(root);
				else
					Apply(root);
			}
		}
		_FilterApplied?.Invoke();
	}

	static int Rank(GridNode.FilterResult r)
	{
		switch (r)
		{
			case GridNode.FilterResult.Shown: return 0;
			case GridNode.FilterResult.AncestorMatch: return 1;
			case GridNode.FilterResult.ConditionallyVisible:
			case GridNode.FilterResult.Hidden2: return 2;
			case GridNode.FilterResult.Hidden: return 3;
			default: return 4;
		}
	}

	GridNode.FilterResult Evaluate(GridNode node)
	{
		if (!(node is T typed))
			return _ParsedFilter == null ? GridNode.FilterResult.Shown : GridNode.FilterResult.ConditionallyVisible;

		var result = GridNode.FilterResult.Shown;
		if (_ParsedFilter != null && _NameFilter != null)
			result = _NameFilter(typed, _ParsedFilter);
		if (_FlagFilter != null)
		{
			var flagResult = _FlagFilter(typed);
			if (Rank(flagResult) > Rank(result))
				result = flagResult;
		}
		return result;
	}

	bool Apply(GridNode node)
	{
		var result = Evaluate(node);
		bool visible;
		switch (result)
		{
			case GridNode.FilterResult.Hidden:
			case GridNode.FilterResult.Rejected:
				node.IsHiddenByFilter = true;
				return false;
			case GridNode.FilterResult.Shown:
			case GridNode.FilterResult.AncestorMatch:
				bool anyChild = ApplyToChildren(node);
				if (_ExpandToMatches && anyChild && result == GridNode.FilterResult.AncestorMatch)
					node.IsCollapsed = false;
				visible = true;
				break;
			default:
				visible = ApplyToChildren(node);
				if (visible && _ExpandToMatches && result == GridNode.FilterResult.ConditionallyVisible)
					node.IsCollapsed = false;
				break;
		}
		node.IsHiddenByFilter = !visible;
		return visible;
	}

	bool ApplyToChildren(GridNode node)
	{
		bool any = false;
		foreach (var child in node.Nodes.ToArray())
			any |= Apply(child);
		return any;
	}
}
