/*
 * COM interface over a set of folder items: title, parent, count, item and state details through
 * out parameters, cloning, a native callback, and bulk copy into an array.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The GUID is the interface ID that COM matches in QueryInterface, and as an IUnknown-based
/// interface its vtable follows declaration order, so members must not be reordered.
/// </summary>
[Guid("D5D72796-B853-4AE1-87AE-1B49388E7061")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComFolderItems
{
    string Title
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }

    StatusCode ParentFolder
    {
        get;
    }

    void GetItemInfo([Out] [MarshalAs(UnmanagedType.BStr)] out string name, out int first, out int second);

    IComFolderItems Clone();

    void SetCallback([In] [MarshalAs(UnmanagedType.FunctionPtr)] FolderItemCallback callback);

    void GetFolderState([Out] [MarshalAs(UnmanagedType.BStr)] out string name, out int first, out int second, [Out] [MarshalAs(UnmanagedType.BStr)]
        out string secondName, out int third, out int fourth);

    void GetFlags([Out] out string first, [Out] out string second, [Out] out bool firstFlag,
        [Out] out bool secondFlag);

    int ItemCount
    {
        get;
    }

    void CopyItems([Out] [MarshalAs(UnmanagedType.LPArray)] IComFolderItems[] items, int count);
}
