using System;
using System.Collections.Generic;

/// <summary>
/// Callbacks waiting for a one-time event (a task finishing or being cancelled). Add registers
/// one and returns the subscription that removes it again; Close takes all registered ones and
/// refuses later registrations, so Add then returns null and the caller runs its callback itself.
/// </summary>
internal class ClosableCallbackList<T> where T : class
{
	readonly List<T> _Items = new List<T>();
	bool _Closed;

	class Subscription : IDisposable
	{
		ClosableCallbackList<T> _Owner;
		readonly T _Item;

		public Subscription(ClosableCallbackList<T> owner, T item)
		{
			_Owner = owner;
			_Item = item;
		}

		public void Dispose()
		{
			var owner = System.Threading.Interlocked.Exchange(ref _Owner, null);
			if (owner != null)
				lock (owner._Items)
					owner._Items.Remove(_Item);
		}
	}

	/// <summary>Registers item; null when the list was already closed.</summary>
	public IDisposable Add(T item)
	{
		lock (_Items)
		{
			if (_Closed)
				return null;
			_Items.Add(item);
		}
		return new Subscription(this, item);
	}

	/// <summary>Closes the list and returns what was registered, in order; empty on later calls.</summary>
	public T[] Close()
	{
		lock (_Items)
		{
			_Closed = true;
			T[] items = _Items.ToArray();
			_Items.Clear();
			return items;
		}
	}
}
