/*
 * Extends IShellLink with resolving, icon location and saving, declared as a hidden dual COM
 * interface. Each call goes to the COM object under the dispatch id listed beside it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E")]
[ComVisible(true)]
public interface IShortcutLink : IShellLink
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743820)]
    void Resolve([In] int flags);
    /// <summary>
    /// Returns an int, and the icon's path comes back through the out parameter as a BSTR.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743821)]
    int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string path);
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743822)]
    void SetIconLocation([In] [MarshalAs(UnmanagedType.BStr)] string path, [In] int index);
    /// <summary>
    /// The file name is marshalled as a VARIANT, and C# callers may leave it out as an optional
    /// argument.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1610743823)]
    void Save([In] [Optional] [MarshalAs(UnmanagedType.Struct)] object fileName);
}
