/*
 * Declares a COM dual interface, so .NET code calls it early-bound through its vtable or
 * late-bound through IDispatch by the DispId numbers. Strings cross as BSTRs, objects as IDispatch
 * or interface pointers, and optional arguments as VARIANTs. It exposes item properties, lists
 * child items, parses names, creates folders, moves and copies items in, and looks up details.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// ComImport has the runtime bind to an existing COM type by this GUID and supply the
/// implementation; members must keep that type's vtable order, after IShellFolderBase's members, or
/// calls reach the wrong slot.
/// </summary>
[ComImport]
[DefaultMember("Title")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("A7AE5F64-C4D7-4D7F-9307-4D24EE54B841")]
[ComVisible(true)]
public interface IShellFolderItem : IShellFolderBase {
    /// <summary>
    /// The string result comes back as a BSTR and is converted to a managed string.
    /// </summary>
    [DispId(0)]
    string Name {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }
    /// <summary>
    /// IDispatch marshaling hands this result back as a late-bound object.
    /// </summary>
    [DispId(1610743809)]
    object Parent2 {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }
    [DispId(1610743810)]
    object Application {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743810)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }
    [DispId(1610743811)]
    IShellFolder Folder {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743811)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743812)]
    [return: MarshalAs(UnmanagedType.Interface)]
    IComObjectCollection Items();
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743813)]
    [return: MarshalAs(UnmanagedType.Interface)]
    ParsedItem ParseName([In] [MarshalAs(UnmanagedType.BStr)] string name);
    /// <summary>
    /// The optional options argument is marshaled as a VARIANT and may be left out by callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743814)]
    void NewFolder([In] [MarshalAs(UnmanagedType.BStr)] string name, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object options);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743815)]
    void MoveHere([In] [MarshalAs(UnmanagedType.Struct)] object item, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object options);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743816)]
    void CopyHere([In] [MarshalAs(UnmanagedType.Struct)] object item, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object options);
    /// <summary>
    /// column selects which detail text is returned for the item.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743817)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetDetailsOf([In] [MarshalAs(UnmanagedType.Struct)] object item, [In] int column);
    [DispId(1610809344)]
    ParsedItem Parent {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809344)]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
    [DispId(1610809345)]
    int Count {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610809345)]
        get;
    }
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809346)]
    void Synchronize();
    [DispId(1)]
    bool IsFolder {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        get;
    }
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610809348)]
    void DismissedWebViewBarricade();
    /// <summary>
    /// The only property here that has a setter.
    /// </summary>
    [DispId(2)]
    bool IsVisible {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        get;
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [param: In]
        set;
    }
}
