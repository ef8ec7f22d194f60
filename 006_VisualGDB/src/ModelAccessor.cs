using System;

/// <summary>
/// A handle that a live watch variable keeps on an item of the debug symbol model (a type
/// descriptor of an array or of its elements) instead of the item itself: the item is reached
/// through GetItem&lt;T&gt;(), typed as the holder expects it, and a handle made from a loader resolves
/// the item on first use.
/// </summary>
public class ModelAccessor
{
	readonly Func<object> _Loader;
	object _Item;
	bool _Loaded;

	public ModelAccessor(object item)
	{
		_Item = item;
		_Loaded = true;
	}

	public ModelAccessor(Func<object> loader)
	{
		_Loader = loader ?? throw new ArgumentNullException(nameof(loader));
	}

	/// <summary>
	/// The model item, as <typeparamref name="T"/>. Throws when the item is of another kind; null
	/// when the handle holds none.
	/// </summary>
	public T GetItem<T>() where T : class
	{
		object item;
		lock (this)
		{
			if (!_Loaded)
			{
				_Item = _Loader();
				_Loaded = true;
			}
			item = _Item;
		}
		if (item == null)
			return null;
		return item as T ?? throw new InvalidCastException("The symbol model item is a " + item.GetType().Name + ", not a " + typeof(T).Name);
	}

	public override string ToString() => _Loaded ? (_Item?.ToString() ?? "(none)") : "(not loaded)";
}
