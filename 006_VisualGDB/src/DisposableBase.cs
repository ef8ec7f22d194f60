using System;

/// <summary>
/// Base of the classes that release native handles when disposed: derived classes override
/// Dispose, release what they hold and then call the base, which marks the object disposed.
/// </summary>
public abstract class DisposableBase : IDisposable
{
	public bool IsDisposed { get; private set; }

	public virtual void Dispose()
	{
		IsDisposed = true;
		GC.SuppressFinalize(this);
	}
}
