/*
 * Declares a COM interface called through IUnknown: a Count, an open-state check for a path, and
 * an Open that fills a caller-supplied MatchGroup array.
 */
using System.Runtime.InteropServices;

/// <summary>
/// An IUnknown interface; declaration order defines the vtable.
/// </summary>
[Guid("9B79C231-5877-4AF5-87A9-94F487F80CC4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IArchiveReader
{
	int Count { get; }
	[return: MarshalAs(UnmanagedType.I1)]
	bool IsOpen([MarshalAs(UnmanagedType.LPWStr)] string path);
	/// <summary>
	/// The path goes as a UTF-16 string. groups is sized by the count argument and copied back as
	/// output.
	/// </summary>
	[return: MarshalAs(UnmanagedType.I1)]
	bool Open([MarshalAs(UnmanagedType.LPWStr)] string path, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] MatchGroup[] groups, int count);
}
