using System;
using System.Collections.Generic;

/// <summary>
/// Disposes a group of objects together, in the order they were given.
/// </summary>
public class CompositeDisposable : IDisposable
{
	private IDisposable[] _items;

	public CompositeDisposable(IEnumerable<IDisposable> items)
	{
		_items = new List<IDisposable>(items).ToArray();
	}

	public void Dispose()
	{
		var items = System.Threading.Interlocked.Exchange(ref _items, null);
		if (items != null)
			ActionDisposable.DisposeAll(items);
	}
}
