using System.Runtime.InteropServices;

/// <summary>
/// The Shell's FolderItem automation interface: one item of a Shell folder, as a folder's
/// ParseName and an item collection's Item return it. It is reached through IDispatch, so only
/// the members used here are declared, with the Shell's dispatch ids.
/// </summary>
[ComImport]
[Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface ParsedItem
{
	[DispId(0)]
	string Name
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}

	[DispId(1610743812)]
	string Path
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}

	[DispId(1610743816)]
	bool IsFolder { get; }

	[DispId(1610743817)]
	bool IsFileSystem { get; }
}
