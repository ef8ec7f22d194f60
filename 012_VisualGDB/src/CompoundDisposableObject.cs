using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Disposes several objects as one (in reverse order); null entries are skipped.</summary>
internal sealed class CompoundDisposableObject : IDisposable
{
	readonly IDisposable[] _Items;
	bool _Disposed;

	public CompoundDisposableObject(IEnumerable<IDisposable> items)
	{
		_Items = items?.Where(i => i != null).ToArray() ?? new IDisposable[0];
	}

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		for (int i = _Items.Length - 1; i >= 0; i--)
			_Items[i].Dispose();
	}
}
