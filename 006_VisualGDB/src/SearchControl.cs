/*
 * Creatable COM class. Constructing it with new asks COM for the object registered under its Guid,
 * and the runtime forwards SetFocus and SetSearchParameters to that object, since the class has no
 * managed bodies.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FHidden)]
[ClassInterface(ClassInterfaceType.None)]
[Guid("C4EE31F3-4768-11D2-BE5C-00A0C9A83DA1")]
[ComVisible(true)]
public class SearchControl : ISearchControl, ISearchControlEvents
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    public virtual extern void SetFocus();

    /// <summary>
    /// searchText and both options are passed by reference, as a BSTR and as VARIANTs. The
    /// unattributed bool is marshaled as a VARIANT_BOOL on this COM call.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(2)]
    public virtual extern void SetSearchParameters([In] [MarshalAs(UnmanagedType.BStr)] ref string searchText, [In] bool enabled, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] ref object primaryOption, [In] [Optional] [MarshalAs(UnmanagedType.Struct)] ref object secondaryOption);
}
