using System.Runtime.InteropServices;

/// <summary>
/// One query of ISourceIndexProvider.EnumerateItems, passed to the native index as an array
/// element: the path or name looked up (as UTF-16) and what kind of item it names. Built from a
/// LookupKey, with the path picked by SourceIndex.SelectLookupPath.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct LookupRequest
{
	[MarshalAs(UnmanagedType.LPWStr)]
	public string Name;
	public QueryKind Flags;
}
