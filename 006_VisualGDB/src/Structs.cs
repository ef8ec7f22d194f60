/*
 * Plain data structs: a named file with path and bytes, a name-value pair, and a query entry
 * marshaled as BStr and 32-bit integer.
 */
using System.Runtime.InteropServices;

public struct SourceFileEntry
{
	public string Name;
	public string Path;
	public byte[] Content;
}

internal struct NamedValue
{
	public string Name;
	public ulong Value;
}

public struct QueryEntry
{
	[MarshalAs(UnmanagedType.BStr)]
	public string Text;
	[MarshalAs(UnmanagedType.I4)]
	public QueryKind Kind;
}
