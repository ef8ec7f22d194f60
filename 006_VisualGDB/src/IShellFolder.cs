/// <summary>
/// Declares a dual COM interface for a folder object. Managed code can read its title, parent and
/// items, parse a name into an item, create subfolders, move or copy items into it, and read
/// per-column detail text. Calls go through the runtime's COM wrappers: strings travel as BSTR, and
/// objects travel as IDispatch or VARIANT. Because this is a ComImport interface, the order of the
/// members below fixes their vtable slots, so reordering, inserting or removing members breaks
/// calls into the COM object.
/// </summary>
[System.Runtime.InteropServices.ComImport]
[System.Runtime.InteropServices.Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
[System.Runtime.InteropServices.TypeLibType(System.Runtime.InteropServices.TypeLibTypeFlags.FDual | System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
[System.Reflection.DefaultMember("Title")]
[System.Runtime.InteropServices.ComVisible(true)]
public interface IShellFolder {
    /// <summary>
    /// DispId 0 makes Title the COM default value, matching DefaultMember on the interface, so
    /// late-bound callers that read the object itself get this string.
    /// </summary>
    [System.Runtime.InteropServices.DispId(0)]
    string Title {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(0)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        get;
    }
    /// <summary>
    /// Parent comes back as an IDispatch pointer, so managed callers receive a plain object and
    /// need late binding or a cast to reach its members.
    /// </summary>
    [System.Runtime.InteropServices.DispId(1610743809)]
    object Parent {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1610743809)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        get;
    }
    /// <summary>
    /// Self is also returned through IDispatch as an untyped object.
    /// </summary>
    [System.Runtime.InteropServices.DispId(1610743810)]
    object Self {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1610743810)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        get;
    }
    /// <summary>
    /// Current is typed as this interface, so the runtime hands back the pointer already wrapped as
    /// IShellFolder.
    /// </summary>
    [System.Runtime.InteropServices.DispId(1610743811)]
    IShellFolder Current {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1610743811)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        get;
    }
    /// <summary>
    /// Items is a method rather than a property, so each call goes back to the COM object.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [System.Runtime.InteropServices.DispId(1610743812)]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
    IComObjectCollection Items();
    /// <summary>
    /// The name goes in as a BSTR, and the matching item comes back as an interface pointer.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [System.Runtime.InteropServices.DispId(1610743813)]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
    ParsedItem ParseName([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string name);
    /// <summary>
    /// Options is an optional VARIANT; in a ComImport interface a C# caller may omit it, and
    /// Type.Missing is then passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [System.Runtime.InteropServices.DispId(1610743814)]
    void NewFolder([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string name, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object options);
    /// <summary>
    /// The item is marshaled as a VARIANT, so its runtime type decides how it reaches the COM
    /// object; the same holds for CopyHere.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [System.Runtime.InteropServices.DispId(1610743815)]
    void MoveHere([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object item, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object options);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [System.Runtime.InteropServices.DispId(1610743816)]
    void CopyHere([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object item, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object options);
    /// <summary>
    /// Returns one column of detail text for the given item, with the column chosen by integer
    /// index.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [System.Runtime.InteropServices.DispId(1610743817)]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
    string GetDetailsOf([System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object item, [System.Runtime.InteropServices.In] int column);
}
