/*
 * Presents the string array exposed by Entries as a list of items that can be inserted, removed,
 * replaced and renamed. Items are built lazily from Entries. After every change they are written
 * back as their titles, with null titles dropped, either through the deferred executor or directly
 * when the executor declines. ResetItems discards the item list, so the next access rebuilds it
 * from Entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// Editable list of strings stored in an underlying string array.
/// </summary>
internal abstract class StringListModel : ArgumentModel.ICommandSet, ArgumentModel.IListValues
{
	List<StringListItem> _Items;
	readonly IDeferredExecutor _Executor;

	protected abstract string[] Entries { get; set; }

	public StringListModel(IDeferredExecutor executor)
	{
		_Executor = executor;
	}

	public virtual string[] Names => null;

	void EnsureItemsLoaded()
	{
		if (_Items == null)
			_Items = Entries.EnsureNotNull().Select(s => new StringListItem(this, s)).ToList();
	}

	public IEnumerable<ArgumentModel.INamed> Commands
	{
		get
		{
			EnsureItemsLoaded();
			return _Items.ToArray();
		}
	}

	public ArgumentModel.INamed Find(ArgumentModel.INamed anchor, ExecutionMode mode, string text)
	{
		EnsureItemsLoaded();
		// The anchor's position decides where the new item goes: Parallel inserts after it, and
		// any other mode inserts before it.
		int index = -1;
		var anchorItem = anchor as StringListItem;
		if (anchorItem != null)
			index = _Items.IndexOf(anchorItem);

		var newItem = new StringListItem(this, text);
		// For example, an anchor at index 2 with Parallel inserts at index 3. Without a found
		// anchor, Parallel appends and any other mode puts the item first.
		if (index != -1)
		{
			if (mode == ExecutionMode.Parallel)
				index++;
			_Items.Insert(index, newItem);
		}
		else if (mode == ExecutionMode.Parallel)
			_Items.Add(newItem);
		else
			_Items.Insert(0, newItem);

		OnItemsChanged();
		return newItem;
	}

	public bool Contains(ArgumentModel.INamed item)
	{
		EnsureItemsLoaded();
		var listItem = item as StringListItem;
		// Removes the given item and stores the list. Returns false when the item is not in this
		// list.
		if (listItem != null && _Items.Remove(listItem))
		{
			OnItemsChanged();
			return true;
		}
		return false;
	}

	public void SetNames(string[] names)
	{
		_Items = names.EnsureNotNull().Select(s => new StringListItem(this, s)).ToList();
		OnItemsChanged();
	}

	void OnItemsChanged()
	{
		// The executor may take over the write. If TryInvoke returns false, the array is written
		// immediately.
		if (_Executor.TryInvoke(this, StoreItems))
			return;
		StoreItems();
	}

	void StoreItems()
	{
		Entries = _Items.EnsureNotNull().ArraySelect(item => item.Title).WhereNotNullArray();
	}

	internal void ResetItems()
	{
		_Items = null;
	}

	class StringListItem : ArgumentModel.INamed
	{
		string _Title;
		readonly StringListModel _Owner;

		public StringListItem(StringListModel owner, string title)
		{
			_Title = title;
			_Owner = owner;
		}

		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				_Title = value;
				// Renaming one item rewrites the whole array through the owner.
				_Owner.OnItemsChanged();
			}
		}
	}
}
