using System.Runtime.InteropServices;

/// <summary>
/// The Shell's FolderItem2 automation interface of a folder item (as the ShellFolderItem COM
/// class implements it): its verbs, invoking a verb, and the item's extended properties.
/// </summary>
[ComImport]
[Guid("EDC817AA-92B8-11D1-B075-00C04FC33AA5")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface FolderItem2
{
	[DispId(1610743823)]
	[return: MarshalAs(UnmanagedType.Interface)]
	FolderItemVerbs Verbs();

	[DispId(1610743824)]
	void InvokeVerb([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object verb);

	[DispId(1610809344)]
	void InvokeVerbEx([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object verb, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object args);

	[DispId(1610809345)]
	[return: MarshalAs(UnmanagedType.Struct)]
	object ExtendedProperty([In] [MarshalAs(UnmanagedType.BStr)] string propertyName);
}
