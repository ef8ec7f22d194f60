using System;
using System.Runtime.InteropServices;

/// <summary>
/// What the code engine library reports when it is initialized: its interface version and, when
/// initialization fails, a message (a UTF-16 string owned by the library).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct EngineInitInfo
{
	public int Version;
	public IntPtr ErrorMessage;

	public string GetErrorMessage() => ErrorMessage == IntPtr.Zero ? null : Marshal.PtrToStringUni(ErrorMessage);
}
