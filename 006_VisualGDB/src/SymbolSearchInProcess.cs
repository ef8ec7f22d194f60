/*
 * Declares two IUnknown-only COM interfaces. One returns, for a frame index, a function name, an
 * address and load options. The other exposes a waitable handle and a reset, and fetches search
 * results and a version. Strings come back as BStr out parameters.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CppEngine;

/// <summary>
/// IUnknown-based, so there is no late binding; calls go only through the vtable, and member order
/// must match the native slot order.
/// </summary>
[Guid("AD82F770-4D22-409B-96F9-D034B4C18EB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IItemQuery
{
	int Id { get; }
	void Query(int frameIndex, [MarshalAs(UnmanagedType.BStr)] out string functionName, out uint functionAddress, out LoadOptions options);
}

[Guid("CAE7C493-163A-45D2-9E0E-7256443F44AD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IWaitHandleSource2
{
	void Reset();
	/// <summary>
	/// Because it is a SafeWaitHandle, callers can wait on it with standard .NET wait primitives.
	/// </summary>
	SafeWaitHandle WaitHandle { get; }
	/// <summary>
	/// Fills five out values in one call, giving the search phase together with the method, file,
	/// line and position found.
	/// </summary>
	void Lookup(out SymbolSearchPhase phase, [MarshalAs(UnmanagedType.BStr)] out string methodName, [MarshalAs(UnmanagedType.BStr)] out string fileName, out int line, out int symbolPosition);
	void Fetch(out VersionTriple version);
}
