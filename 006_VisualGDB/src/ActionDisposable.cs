using System;

/// <summary>
/// Runs an action when disposed, once; for scopes whose end is a single step (re-enabling what
/// the scope disabled, and the like).
/// </summary>
public class ActionDisposable : IDisposable
{
	Action _Action;

	public ActionDisposable(Action action)
	{
		_Action = action;
	}

	public void Dispose()
	{
		System.Threading.Interlocked.Exchange(ref _Action, null)?.Invoke();
	}

	/// <summary>
	/// Disposes each object that is not null.
	/// </summary>
	public static void DisposeAll(System.Collections.Generic.IEnumerable<IDisposable> items)
	{
		foreach (var item in items)
			item?.Dispose();
	}

	/// <summary>
	/// Disposes the object a field holds and clears the field; a second call finds it cleared and
	/// does nothing.
	/// </summary>
	public static void DisposeAndClear<T>(ref T item) where T : class, IDisposable
	{
		System.Threading.Interlocked.Exchange(ref item, null)?.Dispose();
	}
}
