/*
 * COM dual interface imported by its GUID and extending IShellFolderViewBase, for driving a shell
 * folder view: reading the selected items, selecting an item or one relative to the current one,
 * showing an item's popup menu and filtering the view.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("29EC8E6C-46D3-411F-BAAA-611A6C9CAC66")]
[ComVisible(true)]
public interface IShellFolderViewAutomation : IShellFolderViewBase
{
	/// <summary>
	/// Late-bound callers reach these methods by the DispIds given here, so each number must match
	/// the interface's type library.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743811)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IComObjectCollection SelectedItems();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743813)]
	void SelectItem([In] [MarshalAs(UnmanagedType.Struct)] ref object item, [In] int flags);

	/// <summary>
	/// The x and y arguments are marked optional and marshaled as VARIANTs, and the result comes
	/// back as a BStr.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743814)]
	[return: MarshalAs(UnmanagedType.BStr)]
	string PopupItemMenu([In] [MarshalAs(UnmanagedType.Interface)] ParsedItem item, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object x, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object y);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610809346)]
	void SelectItemRelative([In] int relative);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610874888)]
	void FilterView([In] [MarshalAs(UnmanagedType.BStr)] string filter);
}
