using System;
using System.Runtime.InteropServices;

/// <summary>
/// Holds a COM pointer that an IDE call hands out (Pointer, passed as an out argument), or that is made
/// for an object to pass to one, and releases it when disposed, so the reference is not leaked when the caller does not need the object.
/// </summary>
internal sealed class ComPointer : IDisposable
{
	public IntPtr Pointer;

	/// <summary>Empty: the pointer is filled in by the call it is passed to.</summary>
	public ComPointer()
	{
	}

	/// <summary>Holds the object's pointer for the given interface (one reference, released on Dispose).</summary>
	public ComPointer(object obj, Type interfaceType)
	{
		if (obj != null)
			Pointer = Marshal.GetComInterfaceForObject(obj, interfaceType);
	}

	public void Dispose()
	{
		if (Pointer != IntPtr.Zero)
		{
			Marshal.Release(Pointer);
			Pointer = IntPtr.Zero;
		}
	}
}
