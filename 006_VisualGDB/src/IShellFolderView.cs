/*
 * Declares a COM dual interface for a shell folder view: reading the selected items, selecting an
 * item with flags, and popping up a menu for an item. The runtime wrapper forwards each call by
 * vtable slot or by DispId.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
[ComVisible(true)]
public interface IShellFolderView
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743811)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IComObjectCollection SelectedItems();

    /// <summary>
    /// item is passed by reference, as a pointer to a VARIANT.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743813)]
    void SelectItem([In] [MarshalAs(UnmanagedType.Struct)] ref object item, [In] int flags);

    /// <summary>
    /// x and y are optional VARIANTs. The result comes back as a BSTR and arrives as a managed
    /// string.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743814)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string PopupItemMenu([In] [MarshalAs(UnmanagedType.Interface)] ParsedItem item, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object x, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object y);
}
