using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Lets go of an object held in a field exactly once: the field is cleared first (so a second
/// call finds nothing), then the object is disposed, or released when it is a COM object.
/// </summary>
internal static class ComReleaser
{
	public static void Release<T>(ref T item) where T : class
	{
		T held = Interlocked.Exchange(ref item, null);
		if (held == null)
			return;
		if (held is IDisposable disposable)
			disposable.Dispose();
		else if (Marshal.IsComObject(held))
			Marshal.ReleaseComObject(held);
	}
}
