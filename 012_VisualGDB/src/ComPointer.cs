using System;
using System.Runtime.InteropServices;

/// <summary>
/// Holds a COM pointer that an IDE call hands out (a, passed as an out argument) and releases it
/// when disposed, so the reference is not leaked when the caller does not need the object.
/// </summary>
internal sealed class ComPointer : IDisposable
{
	public IntPtr a;

	public void Dispose()
	{
		if (a != IntPtr.Zero)
		{
			Marshal.Release(a);
			a = IntPtr.Zero;
		}
	}
}
