using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A flat list with a text filter: holds all items, and exposes the views of those that pass the
/// item predicate and match the typed filter text.
/// </summary>
public class FilterableCollection<TItem, TView> : FilterControllerBase, VisualGDB.Common_GUI.IFilterableLinearCollection<TView>
{
	readonly Func<TItem, NameFilter, bool> _Matches;
	readonly Func<TItem, TView> _MakeView;
	List<KeyValuePair<TItem, TView>> _AllItems = new List<KeyValuePair<TItem, TView>>();
	TView[] _FilteredItems = new TView[0];

	/// <param name="matches">Tells whether an item matches the filter text.</param>
	/// <param name="makeView">Makes the shown object of an item; null shows the item itself.</param>
	public FilterableCollection(Func<TItem, NameFilter, bool> matches, Func<TItem, TView> makeView)
	{
		_Matches = matches;
		_MakeView = makeView ?? (item => (TView)(object)item);
	}

	/// <summary>
	/// An extra condition every shown item must meet, whatever the filter text.
	/// </summary>
	public Func<TItem, bool> ItemPredicate { get; set; }

	public TView[] FilteredItems
	{
		get => _FilteredItems;
		private set
		{
			_FilteredItems = value;
			OnPropertyChanged(nameof(FilteredItems));
		}
	}

	/// <summary>
	/// Replaces the items, keeping the filter text.
	/// </summary>
	public void UpdateItems(IEnumerable<TItem> items)
	{
		_AllItems = (items ?? Enumerable.Empty<TItem>()).Select(i => new KeyValuePair<TItem, TView>(i, _MakeView(i))).ToList();
		Refilter();
	}

	/// <summary>
	/// Replaces the items and clears the filter text.
	/// </summary>
	public void SetAllItemsAndResetFilter(IEnumerable<TItem> items)
	{
		_AllItems = (items ?? Enumerable.Empty<TItem>()).Select(i => new KeyValuePair<TItem, TView>(i, _MakeView(i))).ToList();
		if (TextFilter != null)
			TextFilter = null;
		else
			Refilter();
	}

	/// <summary>
	/// Reorders all items by their views (a stable sort) and shows them in the new order.
	/// </summary>
	public void SortItems(Comparison<TView> comparison)
	{
		_AllItems = _AllItems.OrderBy(p => p.Value, Comparer<TView>.Create(comparison)).ToList();
		Refilter();
	}

	/// <summary>
	/// Applies the predicate and the filter again, e.g. after the predicate's inputs changed.
	/// </summary>
	public void Refilter() => ApplyFilter();

	protected override void ApplyFilter()
	{
		base.ApplyFilter();
		var predicate = ItemPredicate;
		var filter = _ParsedFilter;
		FilteredItems = _AllItems
			.Where(p => predicate == null || predicate(p.Key))
			.Where(p => filter == null || _Matches == null || _Matches(p.Key, filter))
			.Select(p => p.Value)
			.ToArray();
	}
}
