using System;
using System.Threading;

/// <summary>
/// While a scope is open (from its creation to its disposal) the package is registering its
/// services, and IsActive is true; scopes may nest.
/// </summary>
public sealed class SuppressionScope : IDisposable
{
	static int _Depth;
	bool _Disposed;

	public SuppressionScope()
	{
		Interlocked.Increment(ref _Depth);
	}

	/// <summary>True while any scope is open.</summary>
	public static bool IsActive => Volatile.Read(ref _Depth) > 0;

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		Interlocked.Decrement(ref _Depth);
	}
}
